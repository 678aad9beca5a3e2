using System;

namespace lorriRo.Forms
{
    /// <summary>
    /// Current and preview MapDataState packed by StateDef.MergeStatuses. None means both are
    /// current; NotCurrentUpToDate masks the current data's bits.
    /// </summary>
    [Flags]
    public enum MapDataStates : byte
    {
        None = 0,
        NotCurrentUpToDate = 3,
    }
}
