using System.IO;

namespace lorriRo
{
    /// <summary>
    /// Extra data stored after the items of a data file or sector tree (for example the ICAO code
    /// table of the airport file). It is written and read whole.
    /// </summary>
    public interface IDataSerializer
    {
        ushort SerializationFormat { get; set; }

        void Serialize(BinaryWriter writer);

        void Deserialize(BinaryReader reader);
    }
}
