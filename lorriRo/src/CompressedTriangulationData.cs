using System;

namespace lorriRo
{
    /// <summary>
    /// The stored triangulation of one hydro shape part, kept as the bytes read from the shape
    /// file. In the shape's compressed block each part has a little-endian UInt16 byte count
    /// followed by that many bytes, the parts in the order of the part list.
    /// </summary>
    public class CompressedTriangulationData : GeoShape.IRecyclableContent
    {
        public byte[] Data { get; private set; }

        /// <summary>
        /// Reads the block of the part at position and moves position past it; pointCount is the
        /// part's point count. Returns null when the buffer ends before the block does.
        /// </summary>
        public static CompressedTriangulationData Deserialize(int pointCount, byte[] bytes, ref int position)
        {
            if (bytes == null || position + 2 > bytes.Length)
                return null;
            int count = bytes[position] | (bytes[position + 1] << 8);
            if (position + 2 + count > bytes.Length)
                return null;
            var data = new byte[count];
            Array.Copy(bytes, position + 2, data, 0, count);
            position += 2 + count;
            return new CompressedTriangulationData() { Data = data };
        }

        public void Recycle()
        {
            Data = null;
        }
    }
}
