using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// A full record of a <see cref="DataFile{H,D}"/>. It writes itself after the file's preamble and
    /// makes the header that stands for it in memory.
    /// </summary>
    public interface IDataFileItem<H, D>
    {
        Coordinate Location { get; }

        H CreateHeader();

        /// <summary>
        /// Confirms a match on the full record. hdrMatchResult is what the header already found;
        /// items that keep no more text than their header return it.
        /// </summary>
        ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult = ResultMatchType.Exact);

        void Serialize(BinaryWriter writer);
    }
}
