using System.IO;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// The in-memory header of one record of a <see cref="DataFile{H,D}"/>: enough to search by
    /// id, text and location, and the file position from which the full item is read.
    /// </summary>
    public interface IDataFileHeader<H, D>
    {
        Coordinate Location { get; }

        /// <summary> Position of the item in the file; a negative value means there is no item. </summary>
        int FilePosition { get; set; }

        /// <summary> Length of the id this header matches on. </summary>
        int IdLength { get; }

        /// <summary> Matches an id packed by NavDB.StaticString.ConvertString4ToUint32. </summary>
        bool IsExactIdMatch(uint idCode);

        /// <summary>
        /// Matches text given as the bytes of NavDB.StaticString.ConvertStringToByteArray. With idOnly
        /// only the identifiers are compared; otherwise names and places too.
        /// </summary>
        ResultMatchType IsTextMatch(byte[] searchText, bool idOnly = true);

        /// <summary> Reads the item this header stands for; the reader is already at FilePosition. </summary>
        D DeserializeItem(int dataVersion, BinaryReader reader);
    }
}
