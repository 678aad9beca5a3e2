using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// An entry of the history menu (an airport, a chart, a sketch). Entries are saved one after the
    /// other in History.dat, each starting with its own prefix, and may come back unloaded.
    /// </summary>
    public interface IHistoryItem : IEquivalence
    {
        bool IsLoaded { get; }

        /// <summary> True when the item should not be added to the history now. </summary>
        bool IgnoreAdd { get; }

        /// <summary> Loads what an unloaded entry stands for; returns the loaded entry. </summary>
        IHistoryItem Load();

        void Serialize(StreamWriter writer);
    }
}
