/*
 * Holds one destination's index entry in a data file's header table: a coarse location, plus a
 * 32-bit word that packs the category byte and the record's file position. Serialize and
 * Deserialize handle these two parts in the same order. The nested Serializer passes them to the
 * data file code, and DeserializeItem reads the full Destination record the header points to.
 * Headers never match by ID or text, so they are picked by category and location.
 */
using System.IO;

namespace lorriRo.Data
{
    public partial class Destination
    {
        public struct Header : IDataFileHeader<Header, Destination>, IHasBoundingRegion, IHasByteSize
        {
            /// <summary>
            /// Kept at coarse precision; Location converts to and from a full Coordinate on every
            /// get and set.
            /// </summary>
            Coordinate.CoarseCoordinate CLoc;

            /// <summary>
            /// Example: Lodging (0x02) at file position 0x001234 is stored as 0x02001234. Positions
            /// must fit in 24 bits, up to 16,777,215.
            /// </summary>
            uint _filePosCats; // top 8 bits: Categories, bottom 24 bits: FilePosition

            public Categories Categories
            {
                get { return (Categories)(byte)(_filePosCats >> 24); }
                // Rebuilds the word from the current FilePosition, so the low 24 bits stay and
                // only the top byte changes.
                set { _filePosCats = ((uint)this.FilePosition) | ((uint)((byte)value) << 24); }
            }
            /// <summary>Bottom 24 bits</summary>
            public int FilePosition
            {
                get { return ((int)_filePosCats) & ((1 << 24) - 1); }
                // The 0xFF000000 mask keeps the category byte while the low bits take the new
                // position.
                set { _filePosCats = (_filePosCats & 0xFF000000) | ((uint)value); }
            }
            public Coordinate Location
            {
                get { return CLoc.GetCoord(); }
                set { CLoc = new Coordinate.CoarseCoordinate(value); }
            }

            #region IID


            public int IdLength { get { return 4; } }

            #endregion

            public override string ToString()
            {
                return "Dest[" + this.Categories.ToString() + " @ " + this.Location.ToString() + " => " + this.FilePosition.ToString() + "]";
            }
            public void Serialize(BinaryWriter writer)
            {
                // Location goes first, then the packed word; Deserialize reads them back in this
                // order.
                CLoc.Serialize(writer);
                writer.Write(_filePosCats);
            }
            public static Destination.Header Deserialize(BinaryReader reader)
            {
                return new Destination.Header()
                {
                    CLoc = Coordinate.CoarseCoordinate.Deserialize(reader),
                    _filePosCats = reader.ReadUInt32(),
                };
            }
            /// <summary>
            /// Destination headers never report an ID or text match; Controller.FindDestinations
            /// filters headers by category bits and location instead.
            /// </summary>
            bool IDataFileHeader<Header, Destination>.IsExactIdMatch(uint idCode) { return false; }
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)  { return ResultMatchType.None; }
            ResultMatchType IDataFileHeader<Header,Destination>.IsTextMatch(byte[] searchText, bool idOnly) { return ResultMatchType.None; }
            Destination IDataFileHeader<Header, Destination>.DeserializeItem(int dataVersion, BinaryReader reader)
            {
                return Destination.Deserialize(reader, dataVersion, this);
            }

            public class Serializer : ISerializer<Header>
            {
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                ushort _serializationFormat = 1;

                public BinaryReader Reader { get; set; }

                public Destination.Header Deserialize(BinaryReader reader) { return Destination.Header.Deserialize(reader); }

                public void Serialize(Destination.Header hdr, BinaryWriter writer) { hdr.Serialize(writer); }
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                // The box reaches 3 by 3 minutes around the stored location.
                return GeoRectangle.FromCenterExtents(this.Location, Coordinate.FromMinutes(3, 3));
            }
            long IHasByteSize.GetByteSize()
            {
                return 8;
            }
        }
    }
}
