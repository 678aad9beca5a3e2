using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// Writes and reads one kind of record of a data file or sector tree.
    /// </summary>
    public interface ISerializer<T>
    {
        /// <summary> Format version of the stored records; the owner sets it from the file. </summary>
        ushort SerializationFormat { get; set; }

        /// <summary> The reader open on the file the records come from. </summary>
        BinaryReader Reader { get; set; }

        T Deserialize(BinaryReader reader);

        void Serialize(T item, BinaryWriter writer);
    }
}
