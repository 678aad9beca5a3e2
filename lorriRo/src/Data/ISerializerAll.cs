using System.Collections.Generic;
using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// A header serializer that reads a whole header block in one pass. The list comes sized with
    /// the record count as its capacity.
    /// </summary>
    public interface ISerializerAll<T>
    {
        void DeserializeAll(BinaryReader reader, List<T> items);
    }
}
