/*
 * Stores and reads per-airport NOTAM lists in a DataFile keyed by a four-character airport ID
 * packed into a uint. AirportNotamData opens the database on first use, under a lock, and sets
 * DatabaseTimeStampUtc from the file's write time; DatabaseAge measures against that stamp. Each
 * record has an 8-byte AptNotamHeader holding the packed ID and a file position. DeserializeItem
 * passes the header's ID to AptNotamList.Deserialize, which reads a count and then that many
 * AptNotam entries. The airport ID is kept only in the header, so a list gets its AirportID from
 * the header, not from the item bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static lorriRo.NavDB;

using lorriRo.Data;

namespace lorriRo.Adsb
{
    public class AirportNOTAM
    {
        /// <summary>
        /// Passed as the format version to the NOTAM DataFile opened here and to the one opened in
        /// AirportNotamDB.
        /// </summary>
        public static int DataFileFormatVersion = 200000;
        private static object s_DataLock = new object();

        public static readonly string DatabaseFilepath = Constants.DataDir + @"AirportNotam.DB";
        private static DataFile<AptNotamHeader, AptNotamList> s_NotamData;

        public static DataFile<AptNotamHeader, AptNotamList> AirportNotamData
        {
            get
            {
                // The outer test skips the lock once the file is loaded. The inner test stops a
                // thread that waited on the lock from opening the file a second time. The property
                // returns null while the file does not exist.
                if (s_NotamData == null && File.Exists(DatabaseFilepath))
                    lock (s_DataLock)
                        if (s_NotamData == null && File.Exists(DatabaseFilepath))
                        {
                            s_NotamData = new DataFile<AptNotamHeader, AptNotamList>(DatabaseFilepath, new AptNotamHeader.Serializer(), null, DataFileFormatVersion, false, null, null, false);
                            // Set to agree with AptNotamHeader, whose IdLength is 4 and whose IDs
                            // are four characters packed into a uint.
                            s_NotamData.Uses4CharacterID = true;
                            RefreshDatabaseTimeStamp();
                        }
                return s_NotamData;
            }
        }

        public static DateTime? DatabaseTimeStampUtc;
        /// <summary>
        /// Converts the file's local write time to UTC by adding the gap between Time.UtcNow and
        /// Time.Now. For example, at UTC+9 the gap is -9 h, so a local stamp of 12:00 becomes
        /// 03:00. On failure the previous timestamp is kept and only a warning is logged.
        /// </summary>
        public static void RefreshDatabaseTimeStamp()
        {
            try
            {
                var fileDate = File.GetLastWriteTime(DatabaseFilepath);
                var offsetTime = Time.UtcNow - Time.Now;
                fileDate += offsetTime;
                DatabaseTimeStampUtc = fileDate;
            }
            catch (Exception ex)
            {
                Log.Warn("Can't read File Info for AirportNotam.DB file: {0}, {1}", DatabaseFilepath, ex);
            }
        }

        /// <summary>
        /// Zero when no stamp has been read, so a missing timestamp reports the same age as a
        /// database that has just been written.
        /// </summary>
        public static TimeSpan DatabaseAge
        {
            get
            {
                if (DatabaseTimeStampUtc.HasValue)
                    return Time.UtcNow - DatabaseTimeStampUtc.Value;
                return new TimeSpan();
            }
        }

        /// <summary>
        /// Airport File DataFile のヘッダー
        /// </summary>
        public struct AptNotamHeader : IDataFileHeader<AptNotamHeader, AptNotamList>, IHasBoundingRegion, IHasByteSize
        {
            /// <summary>
            /// Stored unsigned but exposed as int. The casts keep the bit pattern, so a position
            /// above int.MaxValue reads back as a negative number.
            /// </summary>
            uint _filePosition;
            /// <summary>
            /// File Postion for this Airport NOTAMs record
            /// </summary>
            public int FilePosition { get { return (int)_filePosition; } set { _filePosition = (uint)value; } }
            /// <summary>
            /// Internal so that AptNotamList.CreateHeader can set the key directly.
            /// </summary>
            internal uint _airportID;

            public string AirportID { get { return StaticString.ConvertUint32ToString(_airportID); } }

            public int IdLength { get { return 4; } }

            public override string ToString()
            {
                return "NOTAM[" + AirportID + ", " + FilePosition.ToString() + "]";
            }

            #region IDataFileHeader<AptNotamHeader,AptNotamList> Members

            bool IDataFileHeader<AptNotamHeader, AptNotamList>.IsExactIdMatch(uint idCode)
            {
                return idCode == _airportID;
            }

            /// <summary>
            /// Writes a 4-byte ID and then a 4-byte position, the 8 bytes that GetByteSize reports.
            /// Deserialize must read them in the same order.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_airportID);
                writer.Write(FilePosition);
            }

            public static AptNotamHeader Deserialize(BinaryReader reader)
            {
                return new AptNotamHeader()
                {
                    _airportID = reader.ReadUInt32(),
                    FilePosition = reader.ReadInt32()
                };
            }

            /// <summary>
            /// Converts the search bytes with ConvertBytes4ToUint32 and compares the result with
            /// the stored code. Only an equal code is a match, which is reported as Exact; idOnly
            /// is ignored.
            /// </summary>
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
            {
                var searchID4 = StaticString.ConvertBytes4ToUint32(searchText);
                if (searchID4 == this._airportID)
                    return ResultMatchType.Exact;
                return ResultMatchType.None;
            }

            /// <summary>
            /// Interface callers reach this explicit copy, which gives the same result as the
            /// public IsTextMatch.
            /// </summary>
            ResultMatchType IDataFileHeader<AptNotamHeader, AptNotamList>.IsTextMatch(byte[] searchText, bool idOnly)
            {
                var searchID4 = StaticString.ConvertBytes4ToUint32(searchText);
                if (searchID4 == this._airportID)
                    return ResultMatchType.Exact;
                return ResultMatchType.None;
            }

            /// <summary>
            /// NOTAM headers carry no position, so the location and bounding region are Null
            /// values.
            /// </summary>
            Coordinate IDataFileHeader<AptNotamHeader, AptNotamList>.Location
            {
                get { return Coordinate.Null; }
            }

            #endregion

            #region IHasBoundingRegion Members

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                return GeoRectangle.Null;
            }

            #endregion

            #region IHasByteSize Members

            long IHasByteSize.GetByteSize()
            {
                return 8;
            }

            #endregion


            #region IDataFileHeader<AptNotamHeader,AptNotamList> Members


            /// <summary>
            /// dataVersion is unused. The header's airport ID is supplied because the item bytes do
            /// not contain it.
            /// </summary>
            public AptNotamList DeserializeItem(int dataVersion, BinaryReader reader)
            {
                return AptNotamList.Deserialize(this.AirportID, reader);
            }

            #endregion

            /// <summary>
            /// Adapter that delegates to the header's own Serialize and Deserialize.
            /// SerializationFormat and Reader are not read by these methods.
            /// </summary>
            public class Serializer : ISerializer<AptNotamHeader>
            {
                ushort _serializationFormat = 1;
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }

                public BinaryReader Reader { get; set; }
                #region ISerializer<AptNotamHeader> Members

                public AptNotamHeader Deserialize(BinaryReader reader)
                {
                    return AptNotamHeader.Deserialize(reader);
                }

                public void Serialize(AptNotamHeader fbo, System.IO.BinaryWriter writer)
                {
                    fbo.Serialize(writer);
                }

                #endregion
            }
        }

        /// <summary>
        /// Airport File DataFile に書き込むアイテムリスト
        /// </summary>
        public class AptNotamList : IDataFileItem<AptNotamHeader, AptNotamList>
        {
            public string AirportID;
            public List<AptNotam> Notams = new List<AptNotam>();

            /// <summary>
            /// Packs AirportID into the header key. AirportID needs four characters to match
            /// IdLength.
            /// </summary>
            public AptNotamHeader CreateHeader()
            {
                return new AptNotamHeader() { _airportID = NavDB.StaticString.ConvertString4ToUint32(AirportID) };
            }

            #region IDataFileItem<AptNotamHeader,AptNotamList> Members

            /// <summary>
            /// Item contents never match a text search; matching relies only on the header ID.
            /// </summary>
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return ResultMatchType.None;
            }

            /// <summary>
            /// The layout is an Int32 count followed by each NOTAM through BinSerialize, which
            /// Deserialize reads back in the same order.
            /// </summary>
            void IDataFileItem<AptNotamHeader, AptNotamList>.Serialize(BinaryWriter writer)
            {
                writer.Write(Notams.Count);
                foreach (var notam in Notams)
                {
                    notam.BinSerialize(writer);
                }
            }


            public static AptNotamList Deserialize(string airportID, BinaryReader reader)
            {
                var list = new AptNotamList();

                list.AirportID = airportID;
                var count = reader.ReadInt32();
                // Presizes the list to the stored count. A negative count makes the List
                // constructor throw.
                list.Notams = new List<AptNotam>(count);
                for (int i = 0; i < count; i++)
                {
                    var notam = new AptNotam();
                    notam.BinDeserialize(reader);
                    list.Notams.Add(notam);
                }
                return list;
            }

            Coordinate IDataFileItem<AptNotamHeader, AptNotamList>.Location
            {
                get { return Coordinate.Null; }
            }
            #endregion
        };

        /// <summary>
        /// airportCode is not written by BinSerialize, so it stays null after BinDeserialize.
        /// </summary>
        public class AptNotam : Utilities.IBinSerializable
        {
            public string airportCode;
            public System.DateTime CreatedDate;
            public System.DateTime UpdateDate;
            public string NotamID;
            public string NotamText;

            #region IBinSerializable Members
            public override string ToString()
            {
                return "NOTAM[" + NotamID + "]";
            }

            /// <summary>
            /// BinaryWriter length-prefixes strings and throws on a null string, so NotamID and
            /// NotamText must be set. Dates are stored as raw ticks, so DateTimeKind is lost and
            /// reads back as Unspecified.
            /// </summary>
            public void BinSerialize(BinaryWriter writer)
            {
                writer.Write(NotamID);
                writer.Write(CreatedDate.Ticks);
                writer.Write(UpdateDate.Ticks);
                writer.Write(NotamText);
            }

            public void BinDeserialize(BinaryReader reader)
            {
                NotamID = reader.ReadString();
                CreatedDate = new DateTime(reader.ReadInt64());
                UpdateDate = new DateTime(reader.ReadInt64());
                NotamText = reader.ReadString();
            }
            #endregion
        };
    }
}
