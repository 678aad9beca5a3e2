namespace lorriRo.Forms
{
    /// <summary>
    /// Data state of one state's map data. It must fit in 2 bits: StateDef.MergeStatuses packs
    /// the current state in bits 0-1 and the preview state in bits 2-3.
    /// </summary>
    public enum MapDataState : byte
    {
        Current = 0,
        UpdatAvailable = 1,
        UpdateMandatory = 2,
    }
}
