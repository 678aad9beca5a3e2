/*
 * Holds the navigation database layer: a lazily checked install flag, a small expiring object
 * cache, and the record types for center frequencies, navaids, special-use airspace and fixes.
 * Each record type is split into a compact Header, which is what searches scan, and a full item
 * that its DataFile builds from a header on demand. Find runs text and location queries over these
 * files plus airports, custom locations and airways, wraps every hit as a GeoSearchable, and then
 * ranks, filters and trims the list for the search screens. NavaidLayer draws navaids from a
 * sector tree, and fixes from FixInfo.DataFile, onto the map. StaticString packs header strings
 * into one shared native byte buffer so headers stay small value types. DeserializeFromBinary
 * writes into that buffer without setting it up, so Initialize or Create must run before any
 * header string is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using lorriRo.Data;
using lorriRo.SKExtensions;
using SkiaSharp;
using Platform=lorriRo.Platform;
using Path=lorriRo.Utilities.Paths;

namespace lorriRo
{
    public class NavDB
    {
        private static bool? _isDatabaseInstalled = null;
        /// <summary>
        /// The getter caches the file check in _isDatabaseInstalled. The setter is asymmetric:
        /// assigning true does not force true but clears the cache so the next read checks the disk
        /// again, while assigning false pins the answer to false without any disk access.
        /// </summary>
        public static bool IsDatabaseInstalled
        {
            get
            {
                // The first read, or the first read after a true assignment, runs the file check
                // and logs the answer; later reads return the cached value.
                if (_isDatabaseInstalled == null)
                {
                    _isDatabaseInstalled = _DetermineIfDatabaseIsInstalled();
                    Log.Info("NavDB.IsDatabaseInstalled = {0}", _isDatabaseInstalled);
                }
                return _isDatabaseInstalled.Value;
            }
            set
            {
                if (value)
                {
                    // Logs only when a known false is being discarded, i.e. a caller is asking for
                    // a re-check after the database was judged absent.
                    if (_isDatabaseInstalled != null && _isDatabaseInstalled == false)
                        Log.Warn("NavDB.IsDatabaseInstalled() - set to True.");

                    // Null rather than true, so installation is still confirmed against the file
                    // on the next read instead of being taken on trust.
                    _isDatabaseInstalled = null;
                }
                else
                    _isDatabaseInstalled = false;
            }
        }

        /// <summary>
        /// Uses the existence of the airport layer's high-resolution database file as the single
        /// test for the whole database; no other file is checked here.
        /// </summary>
        static bool _DetermineIfDatabaseIsInstalled()
        {
            var test = MapLayers.AirportLayer.HiRezDBFilePath;
            if (!Path.FileExists(test))
            {
                Log.Warn("MISSING MANDATORY FILE: {0}", test);
                return false;
            }
            return true;
        }

        #region  Cache management functions

        /// <summary>
        /// A class that helps clean up infrequently used cached items by removing them from the cache if they
        /// have expired (it's been too long since last access).
        /// </summary>
        public class Cache
        {
            /// <summary>
            /// Wraps a cached object with a sliding deadline. Reading or writing Value pushes
            /// Expiration forward by slidingExpirationSeconds from Time.Now, while QuietValue reads
            /// without extending the deadline.
            /// </summary>
            private class CachedItem
            {
                public string Key;
                public int slidingExpirationSeconds;
                public DateTime Expiration;
                public DateTime LastAccessed;

                /// <summary>
                /// Backing store for Value, read directly by QuietValue so that peeking does not
                /// count as an access.
                /// </summary>
                internal Object _Value;

                /// <summary>
                /// The seconds are stored before Value is assigned because the Value setter calls
                /// Accessed, which reads slidingExpirationSeconds; with the two lines swapped, the
                /// first deadline would be now plus zero seconds.
                /// </summary>
                public CachedItem(string key, Object value, int slidingExpirationSeconds)
                {
                    this.slidingExpirationSeconds = slidingExpirationSeconds;
                    Key = key;
                    Value = value;
                }

                public Object Value
                {
                    get
                    {
                        Accessed();
                        return _Value;
                    }
                    set
                    {
                        Accessed();
                        _Value = value;
                    }
                }
                /// <summary>
                /// Used by QuietGet for inspection that should not keep an entry alive.
                /// </summary>
                public Object QuietValue { get { return _Value; } }

                /// <summary>
                /// Example: with 30 seconds, an access at time T sets Expiration to T + 30 s, and
                /// another access at T + 20 s moves it to T + 50 s. An entry only expires after
                /// that many seconds pass without an access.
                /// </summary>
                private void Accessed()
                {
                    Expiration = Time.Now.AddSeconds(slidingExpirationSeconds);
                    LastAccessed = Time.Now;
                }
            }


            /// <summary>
            /// One process-wide dictionary shared by every caller; keys are usually built with
            /// GenerateKey so different queries do not collide.
            /// </summary>
            static Dictionary<string, CachedItem> cachedItems= new Dictionary<string, CachedItem>();
            private static lorriRo.Application.Timer _cleanupTimer;
            /// <summary>
            /// The static constructor starts a named timer, created with a period argument of
            /// 10000, that calls FlushCache; it runs on first use of Cache, so expiry sweeps only
            /// begin once something touches the cache.
            /// </summary>
            static Cache()
            {
                _cleanupTimer = new lorriRo.Application.Timer("NavDB.Cache.Cleaner", 10000, _TimeToClean);
            }

            /// <summary>
            /// Timer callback; the sender and event arguments are ignored and every tick runs a
            /// full expiry sweep.
            /// </summary>
            static void _TimeToClean(object sender, EventArgs e)
            {
                FlushCache();
            }


            /// <summary>
            /// Drops every entry at once, whatever its expiration.
            /// </summary>
            public static void Clear()
            {
                cachedItems.Clear();
            }


            /// <summary>
            /// Joins the name and each argument with commas, writing nothing for a null argument.
            /// Example: GenerateKey("Apt", "ABC", null, 5) gives "Apt,ABC,,5", so a null and an
            /// empty string produce the same key.
            /// </summary>
            static public string GenerateKey(string name, params object[] arguments)
            {
                StringBuilder keyName = new StringBuilder();
                keyName.Append(name);
                foreach (Object o in arguments)
                {
                    keyName.Append(",");
                    if (o != null)
                        keyName.Append(o.ToString());
                }
                return keyName.ToString();
            }

            /// <summary>
            /// Returns a fixed constant; nothing here measures memory.
            /// </summary>
            static public uint AvailableBytes()
            {
                return 64000000;
            }

            /// <summary>
            /// Removing an absent key is a no-op.
            /// </summary>
            static public void Remove(string key)
            {
                Lock.Execute(cachedItems, "NavDB.Cache.Remove", ()=>
                {
                    if(cachedItems.ContainsKey(key))
                        cachedItems.Remove(key);
                }, 300);
            }

            /// <summary>
            /// Adding an existing key replaces the old entry with a fresh CachedItem, so the
            /// sliding deadline restarts from now.
            /// </summary>
            static public void Add(string key, Object value, int slidingExpirationSeconds)
            {
                Lock.Execute(cachedItems, "NavDB.Cache.Add", () =>
                {
                    if (cachedItems.ContainsKey(key))
                        cachedItems.Remove(key);
                    cachedItems.Add(key, new CachedItem(key, value, slidingExpirationSeconds));
                }, 300);
            }

            /// <summary>
            /// Reading through Value refreshes the entry's deadline. Callers need ContainsKey
            /// first: for an absent key TryGetValue leaves item null and reading its Value throws a
            /// NullReferenceException.
            /// </summary>
            static public object Get(string key)
            {
                CachedItem item; 
                cachedItems.TryGetValue(key, out item);
                return item.Value;
            }

            /// <summary>
            /// Does not touch the entry's deadline, so a ContainsKey check alone does not keep an
            /// item alive.
            /// </summary>
            static public bool ContainsKey(string key)
            {
                return cachedItems.ContainsKey(key);
            }

            /// <summary>
            /// Tests the CachedItem wrapper, not the stored object, so an entry added with a null
            /// value stays. Keys are gathered first and removed afterwards, because removing from a
            /// Dictionary while enumerating it throws.
            /// </summary>
            static public void ClearNullEntries()
            {
                List<String> stale = new List<string>();
                foreach (KeyValuePair<string, CachedItem> keyValuePair in cachedItems)
                {
                    if (keyValuePair.Value == null)
                        stale.Add(keyValuePair.Key);
                }
                foreach (string key in stale)
                    cachedItems.Remove(key);
            }

            /// <summary>
            /// Same lookup as Get but through QuietValue, so the deadline is left alone; the same
            /// rule about absent keys applies.
            /// </summary>
            static public object QuietGet(string key)
            {
                CachedItem item;
                cachedItems.TryGetValue(key, out item);
                return item.QuietValue;
            }

            /// <summary>
            /// Runs under Lock.Execute on the dictionary. Expired keys are collected first and
            /// removed in a second pass, since the dictionary cannot be changed while its Values
            /// are being enumerated.
            /// </summary>
            static public void FlushCache()
            {
                Lock.Execute(cachedItems, "NavDB.Cache.FlushCache", ()=>
                {
                    List<string> stale = new List<string>();
                    foreach (CachedItem c in cachedItems.Values)
                    {
                        // Strictly earlier than now: an entry whose deadline equals the sweep time
                        // survives until the next tick.
                        if (c.Expiration < Time.Now)
                            stale.Add(c.Key);
                    }
                    if (stale.Count > 0)
                    {
                        foreach (string key in stale)
                            cachedItems.Remove(key);
                    }
                }, 300);                
            }
        }

        #endregion

        #region Center Frequencies

        /// <summary>
        /// One center facility with its list of frequencies. The searchable Header keeps only the
        /// IDs, name and location, and the full record is read from the data file when a
        /// SearchResult is built.
        /// </summary>
        public class CenterFreqInfo : IDataFileItem<CenterFreqInfo.Header, CenterFreqInfo>, IReferencePoint
        {
            public string CenterID = "";
            public string LocationName = "";
            public Coordinate Location { get; set; }
            public string CenterName = "";
            public string AltLocationName = "";
            public string FacilityType = "";
            /// <summary>
            /// Filled by Deserialize with capacity set to the stored count.
            /// </summary>
            public List<CenterFreq> Frequencies = new List<CenterFreq>();

            /// <summary>
            /// The path is fixed when the type loads; the format version is passed to DataFile,
            /// which is given it alongside the path.
            /// </summary>
            public static string DataFilePath = Constants.NavDBDir + "CenterFreq.DB";
            public static DataFile<Header, CenterFreqInfo> DataFile;
            public static int DataFileFormatVersion = 100005;

            /// <summary>
            /// The static constructor runs on first use of the type and tries to open the file
            /// without forcing, so the file only opens here when AutoInitializeDataFiles is set.
            /// </summary>
            static CenterFreqInfo()
            {
                Initialize(false);
            }

            /// <summary>
            /// Does nothing once DataFile exists, so repeated calls are cheap; forced bypasses the
            /// auto-initialize setting. A failure is logged and DataFile stays null, so later code
            /// that reads DataFile sees null rather than an exception.
            /// </summary>
            public static void Initialize(bool forced)
            {
                try
                {
                    if (null == DataFile)
                    {
                        if (forced || Constants.AutoInitializeDataFiles)
                            DataFile = new DataFile<Header, CenterFreqInfo>(DataFilePath, new HeaderSerializer(), null, DataFileFormatVersion);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("CenterFreqInfo.DataFile - Failed to load!  Might be corrupted: {0}, {1}", DataFilePath, ex);
                }                
            }
            /// <summary>
            /// The full item adds nothing to the header's verdict and returns the header's match
            /// result unchanged.
            /// </summary>
            ResultMatchType IDataFileItem<Header, CenterFreqInfo>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            Coordinate IDataFileItem<Header, CenterFreqInfo>.Location { get { return Location; } }

            string IReferencePoint.ID { get { return CenterID; } }
            Coordinate IReferencePoint.Location
            {
                get { return Location; }
                set { Location = value; }
            }

            /// <summary>
            /// Lazily yields only frequencies whose text begins with "1"; each Frequency must be
            /// non-null or StartsWith throws.
            /// </summary>
            public IEnumerable<CenterFreq> GAFrequencies
            {
                get
                {
                    foreach (CenterFreq cf in Frequencies)
                    {
                        if (cf.Frequency.StartsWith("1"))
                            yield return cf;
                    }
                }
            }
            /// <summary>
            /// Same "1" prefix test as GAFrequencies, but stops at the first hit instead of
            /// building a sequence.
            /// </summary>
            public bool HasGAFreq
            {
                get
                {
                    foreach (CenterFreq cf in Frequencies)
                    {
                        if (cf.Frequency.StartsWith("1"))
                            return true;
                    }
                    return false;
                }
            }

            Header IDataFileItem<Header, CenterFreqInfo>.CreateHeader()
            {
                return Header.Create(this);
            }

            /// <summary>
            /// Field order must match Serialize exactly: six strings and the location, then an
            /// Int32 count followed by that many CenterFreq records. Example: a count of 2 reads
            /// two CenterFreq blocks, and a count of 0 yields an empty list.
            /// </summary>
            static public CenterFreqInfo Deserialize(BinaryReader reader)
            {
                CenterFreqInfo info = new CenterFreqInfo();
                info.CenterID = reader.ReadString();
                info.LocationName = reader.ReadString();
                info.Location = Coordinate.FromDeserialization(reader);
                info.CenterName = reader.ReadString();
                info.AltLocationName = reader.ReadString();
                info.FacilityType = reader.ReadString();
                Int32 cfCount = reader.ReadInt32();
                info.Frequencies = new List<CenterFreq>(cfCount);
                for (Int32 i = 0; i < cfCount; i++)
                    info.Frequencies.Add(CenterFreq.Deserialize(reader));                
                return info;
            }

            /// <summary>
            /// Writes the same order Deserialize reads; the location goes out through
            /// SerializeBaseUnits, which Coordinate.FromDeserialization reads back.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(CenterID);
                writer.Write(LocationName);
                Location.SerializeBaseUnits(writer);
                writer.Write(CenterName);
                writer.Write(AltLocationName);
                writer.Write(FacilityType);
                writer.Write(Frequencies.Count);
                foreach (CenterFreq cf in Frequencies)
                    cf.Serialize(writer);
            }

            /// <summary>
            /// Search hit for a center; every Object* member reads from the full item, so building
            /// one always reads the record from the data file.
            /// </summary>
            public class SearchResult : GeoSearchable
            {
                static public SearchResult Create(Header centerFreq, DistanceBearing distanceDirectionTo)
                {
                    return new SearchResult(centerFreq, distanceDirectionTo);
                }

                private CenterFreqInfo _centerFreq;

                public override string ObjectName
                {
                    get { return _centerFreq.LocationName; }
                }

                public override bool ObjectCodeMatches(string code)
                {
                    return _centerFreq.CenterID == code;
                }

                public override bool ObjectNameMatches(string name)
                {
                    return _centerFreq.LocationName == name;
                }

                public override string ObjectCity
                {
                    get { return ""; }
                }

                public override string ObjectState
                {
                    get { return ""; }
                }

                public override string ObjectType
                {
                    get { return ""; }
                }

                public override string ObjectCode
                {
                    get { return _centerFreq.CenterID; }
                }

                public override Coordinate ObjectLocation
                {
                    get { return _centerFreq.Location; }
                }

                /// <summary>
                /// Reads the full record from CenterFreqInfo.DataFile when the result is built, so
                /// the data file must be loaded before any SearchResult is made.
                /// </summary>
                public SearchResult(Header hdr, DistanceBearing distanceDirectionTo)
                {
                    _centerFreq = DataFile.DeserializeItem(hdr);
                    DistanceDirectionTo = distanceDirectionTo;
                }

                public CenterFreqInfo CenterFreq
                {
                    get { return _centerFreq; }
                    set { _centerFreq = value; }
                }

            }

            /// <summary>
            /// Compact per-record index entry; the strings are StaticStrings pointing into the
            /// shared buffer, which keeps the struct small.
            /// </summary>
            public struct Header : IDataFileHeader<Header, CenterFreqInfo>, IHasBoundingRegion, IHasByteSize
            {
                public StaticString CenterID;
                public StaticString LocationName;
                public Coordinate Location { get; set; }
                public StaticString LocationID;
                public int FilePosition { get; set; }
                /// <summary>
                /// Measured on LocationID, the concatenation of CenterID and LocationName, not on
                /// CenterID alone.
                /// </summary>
                public int IdLength { get { return LocationID.Length; } }

                /// <summary>
                /// LocationID joins the two strings with no separator, so "ABC" and "Town" give
                /// "ABCTown"; IsTextMatch compares search text against this joined form.
                /// </summary>
                static public Header Create(CenterFreqInfo info)
                {
                    return new Header
                    {
                        CenterID = StaticString.Create(info.CenterID),
                        LocationName = StaticString.Create(info.LocationName),
                        Location = info.Location,
                        LocationID = StaticString.Create(info.CenterID+info.LocationName)
                    };                    
                }

                public override string ToString()
                {
                    return "CenterFreq[(" + CenterID + ") " + LocationName + ", " + Location + " @" + FilePosition + "]";
                }
                /// <summary>
                /// Always false, so no numeric ID lookup ever matches a center header.
                /// </summary>
                bool IDataFileHeader<Header, CenterFreqInfo>.IsExactIdMatch(UInt32 idCode)
                {
                    return false;
                }

                /// <summary>
                /// In id-only mode a byte-for-byte match with CenterID or LocationID is Exact, and
                /// so is any search longer than 3 bytes that matches LocationName at least exactly.
                /// Otherwise the LocationName result is taken, then any match against CenterID or
                /// LocationName sets Partial, which overrides even an Exact name result.
                /// </summary>
                public ResultMatchType IsTextMatch(Byte[] searchText, bool idOnly)
                {
                    ResultMatchType match = ResultMatchType.None;
                    if (idOnly)
                    {
                        // Uses the byte[] == StaticString operator, which compares lengths and
                        // then each byte in the shared buffer.
                        if (searchText == CenterID || searchText == LocationID)
                            match = ResultMatchType.Exact;
                        if (searchText.Length > 3 && Utilities.MatchText(searchText, false, LocationName) >= ResultMatchType.Exact)
                            match = ResultMatchType.Exact;
                    }
                    else
                    {
                        ResultMatchType locNameMatch = Utilities.MatchText(searchText, false, LocationName);
                        if (locNameMatch != ResultMatchType.None)
                            match = locNameMatch;
                        if (Utilities.MatchText(searchText, false, CenterID, LocationName) != ResultMatchType.None)
                            match = ResultMatchType.Partial;
                    }
                    return match;
                }

                /// <summary>
                /// Writes four fields: CenterID, LocationName, location and file position.
                /// Deserialize must read the same four in the same order.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    CenterID.SerializeToBinary(writer);
                    LocationName.SerializeToBinary(writer);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(FilePosition);
                }

                static public Header Deserialize(BinaryReader reader)
                {
                    return new Header
                    {
                        CenterID = StaticString.DeserializeFromBinary(reader),
                        LocationName = StaticString.DeserializeFromBinary(reader),
                        Location = Coordinate.FromDeserialization(reader),
                        FilePosition = reader.ReadInt32(),
                    };
                }
                /// <summary>
                /// 48 covers the fixed part, and each string adds the bytes it holds beyond 4.
                /// Example: a 3-character CenterID and a 10-character LocationName give 48 + 0 + 6
                /// = 54.
                /// </summary>
                public Int64 GetByteSize()
                {
                    // 12 for Already Counted + (2 SS = 4 * 12 = 48
                    Int32 byteSize = 48;
                    if (CenterID.Length > 4)
                        byteSize += CenterID.Length - 4;
                    if (LocationName.Length > 4)
                        byteSize += LocationName.Length - 4;
                    return byteSize;
                }

                /// <summary>
                /// A center is indexed as a single point, so its bounding region is a zero-size
                /// rectangle at Location.
                /// </summary>
                public GeoRectangle GetBoundingRegion()
                {
                    return new GeoRectangle(Location, Location);
                }

                /// <summary>
                /// The dataVersion argument is not used; every version is read with the same
                /// layout.
                /// </summary>
                public CenterFreqInfo DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    return CenterFreqInfo.Deserialize(reader);
                }
            }

            /// <summary>
            /// This class is nested as an optimization.  It prevents the object graph from visiting
            /// outside this assembly.
            /// </summary>
            public class DataSerializer : ISerializer<CenterFreqInfo>
            {
                UInt16 _serializationFormat = 1;
                /// <summary>
                /// Defaults to 1; the value is only stored and returned here.
                /// </summary>
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                public System.IO.BinaryReader Reader { get; set; }

                public CenterFreqInfo Deserialize(BinaryReader reader)
                {
                    return CenterFreqInfo.Deserialize(reader);
                }

                public void Serialize(CenterFreqInfo c, BinaryWriter writer)
                {
                    c.Serialize(writer);
                }
            }

            /// <summary>
            /// This class is nested as an optimization.  It prevents the object graph from visiting
            /// outside this assembly.
            /// </summary>
            public class HeaderSerializer : ISerializer<CenterFreqInfo.Header>
            {
                UInt16 _serializationFormat = 1;
                /// <summary>
                /// Defaults to 1; the value is only stored and returned here.
                /// </summary>
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                public System.IO.BinaryReader Reader { get; set; }

                public CenterFreqInfo.Header Deserialize(BinaryReader reader)
                {
                    return CenterFreqInfo.Header.Deserialize(reader);
                }

                public void Serialize(CenterFreqInfo.Header hdr, BinaryWriter writer)
                {
                    hdr.Serialize(writer);
                }

            }

        }

        #endregion

        #region ARTCC Boundaries
        public class ArtccBoundaries
        {
            public ArtccBoundaries()
            {
            }
            
        }
        #endregion

        #region Center Frequency

        /// <summary>
        /// One frequency entry. The three band flags are independent booleans and are not checked
        /// for consistency here.
        /// </summary>
        public class CenterFreq
        {
            public string Frequency = "";
            public bool IsLow;
            public bool IsHigh;
            public bool IsUltraHigh;
            public string AssociatedAirportCode = "";
            public string SpecialUseName = "";
            public bool IsMilitary;

            /// <summary>
            /// Reads the six fields Serialize writes, in the same order; AssociatedAirportCode is
            /// not part of this stream and keeps its empty default.
            /// </summary>
            static internal CenterFreq Deserialize(BinaryReader reader)
            {
                return new CenterFreq
                {
                    Frequency = reader.ReadString(),
                    IsLow = reader.ReadBoolean(),
                    IsHigh = reader.ReadBoolean(),
                    IsUltraHigh = reader.ReadBoolean(),
                    SpecialUseName = reader.ReadString(),
                    IsMilitary = reader.ReadBoolean()
                };
            }

            /// <summary>
            /// The order here is the stream format and must stay in step with Deserialize.
            /// </summary>
            internal void Serialize(BinaryWriter writer)
            {
                writer.Write(Frequency);
                writer.Write(IsLow);
                writer.Write(IsHigh);
                writer.Write(IsUltraHigh);
                writer.Write(SpecialUseName);
                writer.Write(IsMilitary);
            }
        }

        #endregion

        #region Find - searches across all the database types

        /// <summary>
        /// Static search facade. Its s_* fields keep state between calls (last text search, last
        /// airport lookup, popup callback, small caches), so concurrent or re-entrant searches
        /// share that state.
        /// </summary>
        public static class Find
        {
            /// <summary>
            /// Holds the onSelection callback from the last popup; the menu items call
            /// _MakeSelection, which reads it, so only the most recent popup's callback is live.
            /// </summary>
            static Action<GeoSearchable.ResultsList> s_OnSelectionCallback;
            /// <summary>
            /// Memo of the last trimmed search text; FilteredSearchByText returns s_LastResults
            /// unchanged when the same text comes again.
            /// </summary>
            static string s_LastResultsSearchString;
            static GeoSearchable.ResultsList s_LastResults = new GeoSearchable.ResultsList();
            /// <summary>
            /// Filled on the first empty-code lookup in AirportByCode and kept after that.
            /// </summary>
            static Airport.Header s_DefaultAirport;
            static Airport.Header s_LastAirport;
            static string s_LastAirportCode;
            static Regex _regLat = null;
            static Regex _regLon = null;
            /// <summary>
            /// Code-to-header cache for AirportByCode; cleared whole once it reaches 120 entries
            /// rather than evicting single entries.
            /// </summary>
            public static Dictionary<string, Airport.Header> _airportHeaders = new Dictionary<string, Airport.Header>();
            /// <summary>
            /// Extra radius that AirportsByLocationWithExtension may widen into, in 2 nm steps,
            /// when the pixel radius finds nothing.
            /// </summary>
            public static Distance AirportSearchMaxExtendedDistance = Distance.FromNauticalMiles(4);
            /// <summary>
            /// Small cache for NavaidById, cleared whole at 12 entries.
            /// </summary>
            static Dictionary<string, NavaidInfo> s_Cache = new Dictionary<string, NavaidInfo>();
            /// <summary>
            /// Cache for FixByName, cleared whole once it holds more than 120 entries.
            /// </summary>
            static Dictionary<string, FixInfo> s_FixCache = new Dictionary<string, FixInfo>();
            public static bool IsServerMode = false;

            /// <summary>
            /// Stored in the low byte of AirportSearchFilterFlags. The order matters: code tests
            /// type &lt;= FilteredAirports to mean "either airport mode".
            /// </summary>
            public enum ResultsType : byte
            {
                AllAirports = 0,
                FilteredAirports = 1,
                NavaidsVORs = 2,
                Intersections = 3,
                CustomWaypoints = 4,
                Airways = 5,
                AllTypes = 6,
            }

            /// <summary>
            /// Reads and writes one persisted int: bits 0–7 hold the ResultsType and bits 8–11 the
            /// airport filters. Example: 0x0B06 means AllTypes with the runway, fuel and plates
            /// filters on and the lighted-runway filter off.
            /// </summary>
            public static class Filter
            {
                /// <summary>
                /// Tests a single bit. Example: with flags 0x0B06, GetFlag(9) computes (0x0B06
                /// &gt;&gt; 9) &amp; 1 = 1.
                /// </summary>
                public static bool GetFlag(int index)
                {
                    return ((CurrentState.PersistentState.AirportSearchFilterFlags >> index) & 1) != 0;
                }

                /// <summary>
                /// Returns early when the bit already has the requested value, so the persistent
                /// state is only written on a real change.
                /// </summary>
                public static void SetFlag(int index, bool val)
                {
                    if (GetFlag(index) == val)
                        return;
                    int mask = 1 << index;
                    int flags = CurrentState.PersistentState.AirportSearchFilterFlags;
                    if (val)
                        flags |= mask;
                    else
                        flags &= ~mask;
                    CurrentState.PersistentState.AirportSearchFilterFlags = flags;
                }

                public static int SearchScopeFlags()
                {
                    return CurrentState.PersistentState.AirportSearchFilterFlags;
                }

                /// <summary>
                /// Any stored low byte above 6 falls back to FilteredAirports instead of producing
                /// an undefined enum value.
                /// </summary>
                public static ResultsType ResultsType
                {
                    get
                    {
                        int type = CurrentState.PersistentState.AirportSearchFilterFlags & 0xFF;
                        if (type > 6)
                            return ResultsType.FilteredAirports;
                        return (ResultsType)type;
                    }
                    // Also switches fix searching on exactly when Intersections is chosen. The
                    // mask keeps bits 8–15 and replaces the low byte, so with 0x0B06, assigning
                    // NavaidsVORs gives 0x0B02.
                    set
                    {
                        NavaidLayer.IsCurrentlySearchingForFixes = value == ResultsType.Intersections;
                        CurrentState.PersistentState.AirportSearchFilterFlags = (CurrentState.PersistentState.AirportSearchFilterFlags & 0xFF00) | (byte)value;
                    }
                }

                /// <summary>
                /// Bit 8 of the persisted flags.
                /// </summary>
                public static bool FilterAirportsByRunwayLengthType
                {
                    get { return GetFlag(8); }
                    set { SetFlag(8, value); }
                }

                /// <summary>
                /// Bit 9 of the persisted flags.
                /// </summary>
                public static bool FilterAirportsByFuel
                {
                    get { return GetFlag(9); }
                    set { SetFlag(9, value); }
                }

                /// <summary>
                /// Bit 10 of the persisted flags.
                /// </summary>
                public static bool FilterAirportsByLightedRunway
                {
                    get { return GetFlag(10); }
                    set { SetFlag(10, value); }
                }

                /// <summary>
                /// Bit 11 of the persisted flags.
                /// </summary>
                public static bool FilterAirportsByHasPlates
                {
                    get { return GetFlag(11); }
                    set { SetFlag(11, value); }
                }
            }

            /// <summary>
            /// Result for a point entered as latitude and longitude; code and name are both "LL"
            /// followed by the coordinate's small string, and the type is "LL".
            /// </summary>
            public class LatLonSearchResult : GeoSearchable
            {
                private Coordinate _location;

                public LatLonSearchResult(Coordinate location)
                {
                    _location = location;
                }

                public override string ObjectCity { get { return ""; } }
                public override string ObjectCode { get { return "LL" + _location.ToSmallString(); } }
                public override bool ObjectCodeMatches(string code) { return ObjectCode == code; }
                public override Coordinate ObjectLocation { get { return _location; } }
                public override string ObjectName { get { return "LL" + _location.ToSmallString(); } }
                public override bool ObjectNameMatches(string name) { return name == ObjectName; }
                public override string ObjectState { get { return ""; } }
                public override string ObjectType { get { return "LL"; } }
            }

            /// <summary>
            /// Runs the modal search keyboard and interprets how it closed. On OK with results it
            /// either opens a choice popup or returns the results. On Retry it asks for a lat/lon.
            /// On empty text, no results or an invalid coordinate it calls itself again, reopening
            /// the keyboard with the text entered so far. onSelection receives the same list that
            /// is returned, except on the popup path.
            /// </summary>
            public static GeoSearchable.ResultsList ObjectsByText(IForm parentForm, string initialSearch, bool airportsOnly, bool returnToNearest, Action<GeoSearchable.ResultsList> onSelection, bool isMuliEntryAllowed, bool includeAirways, Coordinate centerLoc, Coordinate nextLoc)
            {
                // The filter is forced to airports-only or all types while the keyboard is open
                // and restored right after it closes, so the user's stored choice survives this
                // call.
                ResultsType priorResultsType = Filter.ResultsType;
                if (airportsOnly)
                    Filter.ResultsType = ResultsType.AllAirports;
                else
                    Filter.ResultsType = ResultsType.AllTypes;

                lorriRo.Forms.IObjectSearchKeyboard keyboard = UI.Instance.ObjectSearchKeyboard_GetOrCreate(parentForm, returnToNearest, airportsOnly, initialSearch ?? "", isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
                iDialogResult dialogResult = keyboard.ShowDialog();
                GeoSearchable.ResultsList results = keyboard.LastSearchResults;
                // Restored before acting on the result, so the recursive calls below start again
                // from the user's own setting.
                Filter.ResultsType = priorResultsType;
                NavaidLayer.IsCurrentlySearchingForFixes = false;

                if (dialogResult == iDialogResult.OK)
                {
                    lorriRo.Forms.SearchRequest request = keyboard.LastSearchRequest;
                    // Reopens the keyboard with returnToNearest forced to false after the message;
                    // the loop ends only when the user enters text, finds results or cancels.
                    if (request.SearchText.Length < 1)
                    {
                        iMessageBox.ShowModal((IForm)null, "You must enter at least 1 character into the search box to conduct a search.", "Search Field Too Short", iMessageBox.Buttons.OK);
                        return ObjectsByText(parentForm, request.SearchText, airportsOnly, false, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
                    }
                    // Same retry loop for a search that found nothing, keeping the entered text.
                    if (results.Count == 0)
                    {
                        iMessageBox.ShowModal(CurrentState.AppForm, "No results match your search criteria.", "No Results Found", iMessageBox.Buttons.OK);
                        return ObjectsByText(parentForm, request.SearchText, airportsOnly, false, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
                    }
                    // A popup appears only for a single code (no space, which would mean a
                    // multi-entry route) with several matches and a callback to call. The popup
                    // route returns an empty list and skips onSelection here; the choice arrives
                    // later through _MakeSelection.
                    if (onSelection != null && !request.SearchText.Contains(' ') && results.Count > 1)
                    {
                        PopupMenu menu = new PopupMenu("Make Selection", Coordinate.Null, default(Point), (IForm)null);
                        foreach (GeoSearchable result in results)
                        {
                            string iconFile;
                            // Icons are picked by ObjectType: "Apt", "CL" and "Airway" get their
                            // own images and every other type, navaids and fixes included, shows
                            // the VOR image.
                            if (result.ObjectType == "Apt")
                                iconFile = "Airport.png";
                            else if (result.ObjectType == "CL")
                                iconFile = "CustomLocation.png";
                            else if (result.ObjectType == "Airway")
                                iconFile = "Airway.png";
                            else
                                iconFile = "VOR.png";

                            // Airports are labelled "[code] name"; other types "name (type)".
                            if (result.ObjectType == "Apt")
                                menu.AddItem<GeoSearchable>("[" + result.ObjectCode + "] " + result.ObjectName, Constants.ImagesDir + iconFile, result, _MakeSelection, (Bitmap)null);
                            else
                                menu.AddItem<GeoSearchable>(result.ObjectName + " (" + result.ObjectType + ")", Constants.ImagesDir + iconFile, result, _MakeSelection, (Bitmap)null);
                        }
                        // Stored in a static field so the menu handler can reach the caller's
                        // callback after this method has returned.
                        s_OnSelectionCallback = onSelection;
                        menu.Show();
                        return new GeoSearchable.ResultsList(0);
                    }
                }
                else if (dialogResult == iDialogResult.Retry)
                {
                    // Retry is how the keyboard asks for a coordinate entry instead of a text
                    // search.
                    Coordinate geoLoc = UI.Instance.GetLatLon_FromForm(null, Coordinate.Null);
                    if (geoLoc.IsValid)
                    {
                        results.Add(new LatLonSearchResult(geoLoc));
                        // With no callback the coordinate's context options are shown, deferred to
                        // the next tick, presumably so the keyboard can close first.
                        if (onSelection == null)
                        {
                            Platform.Instance.ExecuteOnNextTick(() =>
                            {
                                UI.Instance.ShowContextOptions(geoLoc, "nav", false);
                            });
                        }
                    }
                    else
                        return ObjectsByText(parentForm, keyboard.SearchText, airportsOnly, returnToNearest, onSelection, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
                }
                // Detaches the keyboard from its owner form once it is no longer needed.
                keyboard.Owner = null;
                if (onSelection != null)
                    onSelection(results);
                return results;
            }

            /// <summary>
            /// Menu handler: wraps the chosen item in a one-item list and passes it to the stored
            /// callback; exceptions from the callback are logged instead of reaching the menu code.
            /// </summary>
            static void _MakeSelection(Coordinate coord, Point mouseLoc, GeoSearchable result)
            {
                GeoSearchable.ResultsList results = new GeoSearchable.ResultsList();
                results.Add(result);
                try
                {
                    s_OnSelectionCallback(results);
                }
                catch (Exception ex)
                {
                    Log.Error("NavDB.Find._MakeSelection() - exception: {0}, {1}", result, ex);
                }
            }

            /// <summary>
            /// Normalises the text, reuses the previous answer for a repeated text, and otherwise
            /// runs the full search and memoises it. The memo key is only the text, so a repeat
            /// with a different location, airway flag or sort mode still gets the earlier results.
            /// </summary>
            public static void FilteredSearchByText(string searchText, bool includeAirways, Coordinate loc, Coordinate nextLoc, GeoSearchable.ResultsList results, bool alphaSort = false)
            {
                if (String.IsNullOrEmpty(searchText))
                    return;

                // A short entry ending in a space asks for navaids only. Example: "ABC " (4 chars)
                // sets the flag, then is trimmed to "ABC".
                bool searchForAllNavaids = searchText.Length <= 4 && searchText.EndsWith(" ");
                if (Char.IsWhiteSpace(searchText[0]) || Char.IsWhiteSpace(searchText[searchText.Length - 1]))
                    searchText = searchText.Trim();
                // After trimming, a lone trailing character separated by a space is cut off.
                // Example: "ABC D" becomes "ABC".
                if (searchText.Length >= 2 && Char.IsWhiteSpace(searchText[searchText.Length - 2]))
                    searchText = searchText.Substring(0, searchText.Length - 2);

                if (s_LastResultsSearchString == searchText)
                {
                    results.AddRange(s_LastResults);
                    return;
                }

                // One- and two-character searches are first limited to the area around loc;
                // _FilteredSearchByText widens the search when that finds nothing.
                bool limitToSearchArea = searchText.Length < 3;
                _FilteredSearchByText(searchText, searchForAllNavaids, limitToSearchArea, includeAirways, loc, nextLoc, results, alphaSort);
                s_LastResultsSearchString = searchText;
                s_LastResults.Clear();
                s_LastResults.AddRange(results);
            }

            /// <summary>
            /// Searches each enabled source in a fixed order, fills in distances, sorts, promotes
            /// custom waypoints and the nearest hits, keeps exact code matches ahead of the rest
            /// for short texts, and finally cuts the list to maxResults. results is appended to, so
            /// the caller should pass an empty list.
            /// </summary>
            public static void _FilteredSearchByText(string searchText, bool searchForAllNavaids, bool limitToSearchArea, bool includeAirways, Coordinate loc, Coordinate nextLoc, GeoSearchable.ResultsList results, bool alphaSort)
            {
                ResultsType resultsType = Filter.ResultsType;
                // More than 3 characters counts as full-text: airports and navaids are then
                // searched by name as well as by code.
                bool isFullText = searchText.Length > 3;
                int maxResults = 40;
                bool allTypes = resultsType == ResultsType.AllTypes;
                GeoRectangle? searchArea = null;
                // A 100 nm box around loc for one- and two-character texts. It is also what makes
                // searchArea.Value safe in the two-character area check further down.
                if (limitToSearchArea || searchText.Length == 2)
                    searchArea = new GeoRectangle(loc, Distance.FromNauticalMiles(100));

                // The navaid-only request overrides the stored filter for this call.
                if (searchForAllNavaids)
                {
                    resultsType = ResultsType.NavaidsVORs;
                    allTypes = false;
                }

                // Short texts query airports first, within searchArea if one is set.
                if (allTypes || resultsType <= ResultsType.FilteredAirports)
                {
                    if (!isFullText)
                        _AppendSearchResults(results, AirportsByText(searchText, false, searchArea));
                    // A two-character airport search that found nothing in the box is repeated
                    // without any area limit.
                    if (!isFullText && searchText.Length == 2 && results.Count == 0)
                        _AppendSearchResults(results, AirportsByText(searchText, false, null));
                }

                bool customWaypointsFirst = false;
                if (allTypes || resultsType == ResultsType.CustomWaypoints)
                {
                    // Recording the count first reveals whether custom waypoints were the first
                    // results found; if so they are later moved ahead of everything else.
                    int priorCount = results.Count;
                    _AppendSearchResults(results, lorriRo.Data.CustomLocation.Controller.Instance.GetByText(searchText, searchArea));
                    if (priorCount == 0 && results.Count > 0)
                        customWaypointsFirst = true;
                }

                if (allTypes || resultsType <= ResultsType.FilteredAirports)
                {
                    // Full-text airport search for longer texts, or for 3 characters when nothing
                    // has been found yet; the 3-character case is limited to 200 nm around loc.
                    if (isFullText || (searchText.Length > 2 && results.Count == 0))
                    {
                        if (searchText.Length > 3)
                            _AppendSearchResults(results, AirportsByText(searchText, true, null));
                        else
                            _AppendSearchResults(results, AirportsByText(searchText, true, new GeoRectangle(loc, Distance.FromNauticalMiles(200))));
                    }
                }

                if (allTypes || resultsType == ResultsType.NavaidsVORs)
                {
                    // The navaid-only request searches everywhere; otherwise navaids follow
                    // searchArea.
                    if (searchForAllNavaids)
                        _AppendSearchResults(results, NavaidsByText(searchText, isFullText, null));
                    else
                        _AppendSearchResults(results, NavaidsByText(searchText, isFullText, searchArea));
                }

                // Fixes are always searched with fullText true here, limited by searchArea when it
                // is set.
                if (allTypes || resultsType == ResultsType.Intersections)
                    _AppendSearchResults(results, FixesByText(searchText, true, searchArea));

                if ((includeAirways && allTypes) || resultsType == ResultsType.Airways)
                {
                    // Airways need a location hint only for texts under 3 characters; longer texts
                    // match by ID alone.
                    if (searchText.Length >= 3)
                        _AppendSearchResults(results, AirwaysByText(searchText, Coordinate.Null, Coordinate.Null));
                    else
                        _AppendSearchResults(results, AirwaysByText(searchText, loc, nextLoc));
                }

                // Nothing found in the limited area: the whole search runs again unlimited and
                // alphabetically sorted, and this call ends there, since the recursive call has
                // already ranked and trimmed the list.
                if (limitToSearchArea && results.Count < 1)
                {
                    _FilteredSearchByText(searchText, searchForAllNavaids, false, includeAirways, loc, nextLoc, results, true);
                    return;
                }

                Coordinate currentLoc = CurrentState.PersistentState.CurrentLocation;
                Distance distToCurrentLoc = loc.FindDistance(currentLoc);
                // 30000 feet decides whose position the distances are measured from: loc when loc
                // is far from the aircraft, the aircraft's own position when they are close.
                bool isNearCurrentLoc = distToCurrentLoc.Feet < 30000;
                // For a far loc every result gets a distance from loc with a zero bearing,
                // computed in squared units and converted, and the list is sorted by that
                // distance.
                if (!alphaSort && !isNearCurrentLoc)
                {
                    foreach (GeoSearchable result in results)
                    {
                        Distance dist = Utilities.Geo.Convert_DistanceSquaredUnits_ToDistance(Utilities.Geo.FindDistance_SquaredUnits(loc, result.ObjectLocation));
                        result.DistanceDirectionTo = new DistanceBearing(dist, Angle.Zero);
                    }
                    results.Sort(GeoSearchable.DefaultComparer<GeoSearchable>.Instance);
                }

                // Fills only distances still unset, measured from the aircraft position with a
                // real bearing; far-loc results already hold the loc distance set above.
                foreach (GeoSearchable result in results)
                {
                    if (result.DistanceDirectionTo.IsNull)
                        result.DistanceDirectionTo = new DistanceBearing(currentLoc, result.ObjectLocation);
                }

                // The near case sorts only after the aircraft-based distances exist, since
                // DefaultComparer falls back to codes when a distance is not valid.
                if (!alphaSort && isNearCurrentLoc)
                    results.Sort(GeoSearchable.DefaultComparer<GeoSearchable>.Instance);
                if (alphaSort)
                    results.Sort(GeoSearchable.AlphaComparer<GeoSearchable>.Instance);

                // Custom waypoints found by text go in front of everything else
                if (customWaypointsFirst)
                {
                    // Moves custom waypoints to the front while keeping their relative order:
                    // insertIndex counts how many have been placed.
                    int insertIndex = 0;
                    for (int i = 0; i < results.Count; i++)
                    {
                        lorriRo.Data.CustomLocation.SearchResult cwp = results[i] as lorriRo.Data.CustomLocation.SearchResult;
                        if (cwp != null)
                        {
                            if (i != insertIndex)
                            {
                                results.RemoveAt(i);
                                results.Insert(insertIndex, cwp);
                            }
                            insertIndex++;
                        }
                    }
                }

                // Move the closest two and the nearest ten to the front of the list
                int closestIndex = -1;
                // The second-closest slot is filled only when a closer result pushes the current
                // closest down, since the other branch compares against a long.MinValue starting
                // value.
                int secondClosestIndex = -1;
                long closestDist = long.MaxValue;
                long secondClosestDist = long.MinValue;
                // Capacity 11 leaves room for one insert before the list is cut back to 10.
                GeoSearchable.ResultsList nearest = new GeoSearchable.ResultsList(11);
                List<long> nearestDists = new List<long>(11);
                for (int i = 0; i < results.Count; i++)
                {
                    GeoSearchable result = results[i];
                    // Distances stay in squared units because only their order matters here.
                    long dist = Utilities.Geo.FindDistance_SquaredUnits(loc, result.ObjectLocation);
                    // Anything that is not an airport whose code contains the search text is
                    // ranked as four times farther (twice as far in real distance), so matching
                    // airports win ties with nearby navaids or fixes.
                    if (!result.ObjectCode.Contains(searchText) || result.ObjectType != "Apt")
                        dist *= 4;

                    if (dist < closestDist)
                    {
                        secondClosestIndex = closestIndex;
                        secondClosestDist = closestDist;
                        closestDist = dist;
                        closestIndex = i;
                    }
                    else if (dist < secondClosestDist)
                    {
                        secondClosestDist = dist;
                        secondClosestIndex = i;
                    }

                    // Only results under a fixed squared-distance cutoff take part in the
                    // nearest-ten list.
                    if (dist < 15461882265600L)
                    {
                        // Insertion sort into nearest, kept in ascending distance with
                        // nearestDists as its parallel list.
                        int insertAt = -1;
                        for (int j = 0; j < nearest.Count; j++)
                        {
                            if (dist < nearestDists[j])
                            {
                                insertAt = j;
                                break;
                            }
                        }
                        if (insertAt >= 0)
                        {
                            nearest.Insert(insertAt, result);
                            nearestDists.Insert(insertAt, dist);
                            // Drops the eleventh entry so the list never holds more than 10.
                            if (nearest.Count > 10)
                            {
                                nearest.RemoveAt(10);
                                nearestDists.RemoveAt(10);
                            }
                        }
                        else if (nearest.Count < 10)
                        {
                            nearest.Add(result);
                            nearestDists.Add(dist);
                        }
                    }
                }

                // Reorders only when the closest is not already first. The closest goes to index 0
                // and the second closest to index 1, and the nearest list follows them without
                // those two.
                if (closestIndex > 0)
                {
                    GeoSearchable closest = results[closestIndex];
                    GeoSearchable secondClosest = secondClosestIndex >= 0 ? results[secondClosestIndex] : null;
                    results.RemoveAt(closestIndex);
                    results.Insert(0, closest);
                    nearest.Remove(closest);
                    if (secondClosest != null)
                    {
                        results.Remove(secondClosest);
                        results.Insert(1, secondClosest);
                        nearest.Remove(secondClosest);
                    }
                    // The nearest block starts after the one or two promoted results.
                    int insertIndex = secondClosest != null ? 2 : 1;
                    foreach (GeoSearchable near in nearest)
                        results.Remove(near);
                    results.InsertRange(insertIndex, nearest);
                }

                // For texts under 7 characters that were unlimited or shorter than 3, exact code
                // matches are pulled ahead of the other results.
                if (searchText.Length < 7)
                {
                    if (!searchArea.HasValue || searchText.Length < 3)
                    {
                        // A snapshot of the ranked list, so the non-exact results can be added
                        // back after the exact ones.
                        GeoSearchable[] allResults = results.ToArray();
                        _FilterToExactMatches(results, searchText);
                        if (!searchForAllNavaids)
                        {
                            // Two-character texts always have searchArea set (see its
                            // declaration), so .Value is safe here; exact matches outside the 100
                            // nm box are dropped.
                            if (searchText.Length == 2)
                            {
                                for (int i = results.Count - 1; i >= 0; i--)
                                {
                                    GeoSearchable result = results[i];
                                    if (!searchArea.Value.ContainsCoord(result.ObjectLocation))
                                        results.RemoveAt(i);
                                }
                            }
                            // Adds back the remaining results in their ranked order after the
                            // exact matches, stopping once the count passes maxResults; results
                            // dropped by the area check above come back here.
                            foreach (GeoSearchable result in allResults)
                            {
                                if (!results.Contains(result))
                                    results.Add(result);
                                if (results.Count > maxResults)
                                    break;
                            }
                        }
                    }
                }

                // Final cut to maxResults (40), keeping the front of the ranked list.
                int excess = results.Count - maxResults;
                if (excess > 0)
                    results.RemoveRange(maxResults, excess);
            }

            /// <summary>
            /// Keeps only results whose code equals the text or its short form, removing from the
            /// end so the indexes stay valid.
            /// </summary>
            static void _FilterToExactMatches(GeoSearchable.ResultsList results, string searchText)
            {
                // A four-letter code starting with 'K' is also tried without it. Example: "KABC"
                // also matches "ABC"; any other text is used as is.
                string shortCode = searchText.Length == 4 && searchText[0] == 'K' ? searchText.Substring(1) : searchText;
                for (int i = results.Count - 1; i >= 0; i--)
                {
                    GeoSearchable result = results[i];
                    if (!result.ObjectCodeMatches(searchText) && !result.ObjectCodeMatches(shortCode))
                        results.RemoveAt(i);
                }
            }

            /// <summary>
            /// Reduces the list to at most one result: the first whose code, short code or name
            /// matches. For three-character texts a later airport may replace it, and with
            /// favorAirport the first airport match ends the scan. With no match the list ends up
            /// empty.
            /// </summary>
            static void _FilterToExactMatch(GeoSearchable.ResultsList results, string searchText, bool favorApt)
            {
                GeoSearchable match = null;
                string shortCode = searchText.Length == 4 && searchText[0] == 'K' ? searchText.Substring(1) : searchText;
                bool matchIsApt = false;
                foreach (GeoSearchable result in results)
                {
                    if (result.ObjectCodeMatches(searchText) || result.ObjectCodeMatches(shortCode) || result.ObjectNameMatches(searchText))
                    {
                        // A three-character text lets a later match replace the current one when
                        // the current one is an airport, or when favorAirport is set and the new
                        // one is an airport.
                        if (match == null || (searchText.Length == 3 && (matchIsApt || (favorApt && result.ObjectType == "Apt"))))
                        {
                            match = result;
                            if (favorApt && match.ObjectType == "Apt")
                                break;
                            matchIsApt = match.ObjectType == "Apt";
                        }
                    }
                }
                results.Clear();
                if (match != null)
                {
                    results.Clear();
                    results.Add(match);
                }
            }

            /// <summary>
            /// Nearby objects around loc within 50 nm, up to 50 results, using the stored type
            /// filter; the results are sorted by distance from loc.
            /// </summary>
            public static GeoSearchable.ResultsList FilteredSearchByLocation(Coordinate loc)
            {
                GeoSearchable.ResultsList results = new GeoSearchable.ResultsList();
                Distance searchDist = Distance.FromNauticalMiles(50);
                int maxResults = 50;
                bool allTypes = Filter.ResultsType == ResultsType.AllTypes;

                if (allTypes || Filter.ResultsType <= ResultsType.FilteredAirports)
                    _AppendSearchResults(results, AirportsByLocation(loc, searchDist, maxResults, false, false));
                if (allTypes || Filter.ResultsType == ResultsType.CustomWaypoints)
                    _AppendSearchResults(results, lorriRo.Data.CustomLocation.Controller.Instance.GetByLocation(loc, searchDist, maxResults, false));
                if (allTypes || Filter.ResultsType == ResultsType.NavaidsVORs)
                    _AppendSearchResults(results, NavaidsByLocation(loc, searchDist, maxResults, false));
                if (allTypes || Filter.ResultsType == ResultsType.Intersections)
                {
                    maxResults += 10;
                    // Fixes are searched within 30 nm and up to 400 results when they are the
                    // chosen type, and within 8 nm, adding 10 to the limit, when mixed with other
                    // types.
                    Distance fixDist = Filter.ResultsType == ResultsType.Intersections ? Distance.FromNauticalMiles(30) : Distance.FromNauticalMiles(8);
                    if (Filter.ResultsType == ResultsType.Intersections)
                        maxResults = 400;
                    _AppendSearchResults(results, FixesByLocation(loc, fixDist, maxResults));
                }

                foreach (GeoSearchable result in results)
                {
                    if (result.DistanceDirectionTo.IsNull)
                        result.DistanceDirectionTo = new DistanceBearing(loc, result.ObjectLocation);
                }
                // Sort uses GeoSearchable.CompareTo, so the results are ordered by the distances
                // set just above.
                results.Sort();

                int excess = results.Count - maxResults;
                if (excess > 0)
                    results.RemoveRange(maxResults, excess);
                return results;
            }

            /// <summary>
            /// A null list from a source is treated as empty.
            /// </summary>
            static void _AppendSearchResults<T>(GeoSearchable.ResultsList geoSearchables, List<T> addedResults) where T : GeoSearchable
            {
                if (addedResults != null)
                {
                    foreach (T result in addedResults)
                        geoSearchables.Add(result);
                }
            }

            /// <summary>
            /// Defers opening the results view to the next tick.
            /// </summary>
            public static void ShowNearestResults(Coordinate loc)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    _ShowNearestResults(loc);
                });
            }

            static void _ShowNearestResults(Coordinate loc)
            {
                ShowNearbySearchResults(loc, false, null);
            }

            /// <summary>
            /// Opens the results view for loc; _OnSearchResultsFormClosed handles how it closes.
            /// </summary>
            public static void ShowNearbySearchResults(Coordinate loc, bool includeAirways = false, GeoSearchable.ResultsList searchResults = null)
            {
                Log.Info("ShowSearchResults: {0}, {1}", loc, searchResults);
                ((IForm)UI.Instance.ObjectSearchResultsView_GetOrCreate(CurrentState.AppForm, loc, _OnSearchResultsFormClosed, includeAirways, searchResults)).Show();
            }

            /// <summary>
            /// Retry opens a text search near the query point, or near the aircraft when the form
            /// has none; a single result shows airport info or context options directly. OK with a
            /// selection recenters the map on it at zoom 14 and shows its context options.
            /// </summary>
            static void _OnSearchResultsFormClosed(lorriRo.Forms.IObjectSearchResultsView frm, iDialogResult dialogResult)
            {
                Airport.SearchResult aptResult = null;
                GeoSearchable selected = null;
                if (dialogResult == iDialogResult.Retry)
                {
                    Coordinate queryLoc = frm.QueryCoordinate.IsValid ? frm.QueryCoordinate : CurrentState.PersistentState.CurrentLocation;
                    // No callback is passed, so ObjectsByText returns the results here and shows
                    // no choice popup.
                    GeoSearchable.ResultsList results = ObjectsByText(CurrentState.AppForm, "", false, true, null, false, frm.IncludeAirways, queryLoc, Coordinate.Null);
                    if (results.Count == 1)
                    {
                        GeoSearchable result = results[0];
                        Airport.SearchResult apt = result as Airport.SearchResult;
                        if (apt != null)
                        {
                            UI.Instance.DisplayAirportInfo(apt.Airport);
                            return;
                        }
                        UI.Instance.ShowContextOptions(result.ObjectLocation, result, false);
                        return;
                    }
                }
                else if (dialogResult == iDialogResult.OK && frm.SelectedObject != null)
                {
                    selected = frm.SelectedObject;
                    aptResult = frm.SelectedObject as Airport.SearchResult;
                    if (selected != null)
                    {
                        lorriRo.Application.MapModeController.SetToLastFullAviationMapMode();
                        Coordinate loc = selected.ObjectLocation;
                        CurrentState.AviationMap.TrackingAirplane = false;
                        CurrentState.AviationMap.SetModifiedCenterLocationAndZoom(loc, 14);
                        CurrentState.AviationMap.SetMapChanged("ShowNearestAirport");
                        // Airports pass their header as the context item; anything else passes the
                        // string "nav".
                        object contextItem = aptResult != null ? (object)aptResult.Airport : "nav";
                        UI.Instance.ShowContextOptions(loc, contextItem, false);
                    }
                }
            }

            /// <summary>
            /// True when fixes are shown and enabled on the map, in any IFR mode, or while a
            /// georeferenced plate is on screen. In VFR mode it also holds at zoom 17 or lower with
            /// the fixes setting on, and at zoom 14 or lower in any case.
            /// </summary>
            public static bool ShouldIncludeFixes
            {
                get
                {
                    Charts.GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
                    bool isPlateShowing = plateLayer != null && plateLayer.IsOnScreen && plateLayer.IsShowing && !plateLayer.IsTempHidden;
                    if ((CurrentState.Settings.ShowFixesOnMap && NavaidLayer.AreFixesShown) || AviationMap.Instance.IsIFRMode || isPlateShowing)
                        return true;
                    if (CurrentState.Settings.ShowFixesOnMap && AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR && AviationMap.Instance.ZoomLevel <= 17)
                        return true;
                    return AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR && AviationMap.Instance.ZoomLevel <= 14;
                }
            }

            /// <summary>
            /// Objects near a point: airports only, or every kind of object. searchFuturePossibleWaypoints
            /// also looks at the fixes, so that a pending missed-approach fix can be returned; with
            /// filterDuplicates an object found twice (same code at the same place) is listed once.
            /// </summary>
            public static GeoSearchable.ResultsList ObjectsByLocation(Coordinate geoPoint, PixelCount pixelRadius, int count = 6, bool airportsOnly = false,
                bool filterDuplicates = false, bool searchFuturePossibleWaypoints = false)
            {
                // Airports are always included; airportsOnly turns off navaids and custom
                // waypoints, and searchFuturePossibleWaypoints lets one fix be found even when
                // fixes are not shown.
                GeoSearchable.ResultsList results = ObjectsByLocation(geoPoint, pixelRadius, count, true, !airportsOnly, !airportsOnly, searchFuturePossibleWaypoints);
                if (filterDuplicates)
                {
                    // Scans from the end and removes an item when an earlier one has the same code
                    // and location, so the first occurrence is the one kept.
                    for (int i = results.Count - 1; i > 0; i--)
                    {
                        for (int j = 0; j < i; j++)
                        {
                            if (results[j].ObjectCode == results[i].ObjectCode && results[j].ObjectLocation == results[i].ObjectLocation)
                            {
                                results.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
                return results;
            }

            /// <summary>
            /// Searches each enabled source within pixelRadius, converted to a distance at
            /// geoPoint, then sorts by distance and cuts to maxResults.
            /// </summary>
            public static GeoSearchable.ResultsList ObjectsByLocation(Coordinate geoPoint, PixelCount pixelRadius, int maxResults, bool includeAirports, bool includeNavaids, bool includeCWP, bool includeOneFix)
            {
                bool includeFixes = ShouldIncludeFixes;
                bool searchFixes = includeFixes || includeOneFix;
                GeoSearchable.ResultsList results = new GeoSearchable.ResultsList();

                if (includeAirports)
                {
                    foreach (Airport.SearchResult apt in AirportsByLocation(geoPoint, pixelRadius, maxResults))
                        results.Add(apt);
                }
                if (includeNavaids)
                {
                    foreach (NavaidInfo.SearchResult navaid in NavaidsByLocation(geoPoint, pixelRadius, maxResults, false))
                        results.Add(navaid);
                }
                if (searchFixes)
                {
                    // Fixes are offered when nothing else was hit, when zoomed out to 13 or lower,
                    // outside VFR mode, or while a plate is showing.
                    bool showFixes = results.Count == 0 || AviationMap.Instance.ZoomLevel <= 13 || AviationMap.Instance.MapModeType != AviationMap.ModeType.VFR ||
                        (Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowingPlate);
                    // A pending missed-approach fix makes the fix query run even when fixes would
                    // otherwise stay hidden.
                    if (showFixes || CurrentState.App.MissedFix != null)
                    {
                        // When only the one-fix search is active a single fix is fetched.
                        int maxFixes = includeFixes ? maxResults : 1;
                        // With no airports or navaids hit, fixes are searched in a fixed 42-pixel
                        // radius instead of pixelRadius.
                        PixelCount fixRadius = results.Count == 0 ? new PixelCount(42) : pixelRadius;
                        List<FixInfo.SearchResult> fixes = FixesByLocation(geoPoint, fixRadius, maxFixes);
                        bool foundMissedFix = false;
                        if (CurrentState.App.MissedFix != null)
                        {
                            foreach (FixInfo.SearchResult fix in fixes)
                            {
                                // The missed fix is picked out by exact location; once found, no
                                // other fixes are added.
                                if (fix.ObjectLocation == CurrentState.App.MissedFix.Location)
                                {
                                    foundMissedFix = true;
                                    results.Add(fix);
                                    break;
                                }
                            }
                        }
                        if (showFixes && !foundMissedFix)
                        {
                            foreach (FixInfo.SearchResult fix in fixes)
                                results.Add(fix);
                        }
                    }
                }
                if (includeCWP)
                {
                    // Custom locations get a 30-pixel wider radius than the other sources.
                    Distance cwpDist = ConvertPixelsToDist(geoPoint, new PixelCount(pixelRadius.Value + 30));
                    foreach (lorriRo.Data.CustomLocation.SearchResult cwp in lorriRo.Data.CustomLocation.Controller.Instance.GetByLocation(geoPoint, cwpDist, maxResults, false))
                        results.Add(cwp);
                }
                results.Sort();
                if (results.Count > maxResults)
                    results.RemoveRange(maxResults, results.Count - maxResults);
                return results;
            }

            /// <summary>
            /// Resolves a space-separated list of codes into results in order, measuring each from
            /// the previous resolved point. Codes before startIndex are treated as already resolved
            /// and only advance the reference point. A code that cannot be resolved is stored as a
            /// null result, so the entry keeps its position.
            /// </summary>
            public static void FindObjectListByCode(string textSearch, int startIndex, GeoSearchable.ResultsList results)
            {
                // Double spaces give empty codes; they are skipped but still count toward
                // codeIndex.
                string[] codes = textSearch.Trim().Split(' ');
                Coordinate priorLoc = lorriRo.Data.AircraftState.Current.Location;
                int codeIndex = -1;
                // The incremental mode allows only one new code beyond the existing results;
                // otherwise everything is rebuilt. Example: 2 results with 4 codes restarts from
                // zero, while 2 results with 3 codes only resolves the third.
                if (startIndex > 0 && codes.Length > results.Count + 1)
                {
                    results.Clear();
                    startIndex = 0;
                }
                foreach (string code in codes)
                {
                    codeIndex++;
                    // The first and last codes favour airports, since ObjectByCode passes that
                    // choice to _FilterToExactMatch.
                    bool isFirst = codeIndex == 0;
                    bool isLast = codeIndex + 1 == codes.Length;
                    if (codeIndex < startIndex)
                    {
                        if (codeIndex < results.Count)
                            priorLoc = results[codeIndex].ObjectLocation;
                    }
                    else if (!String.IsNullOrEmpty(code))
                    {
                        int commaIndex = code.IndexOf(',');
                        // Anything after the first comma is dropped. Example: "ABC,xyz" looks up
                        // "ABC".
                        string id = commaIndex > 0 ? code.Substring(0, commaIndex) : code;
                        GeoSearchable result = null;
                        // An entry longer than 5 characters containing "/" is read as
                        // latitude/longitude, for example "3730N/12220W" or "37.5/-122.3". A parse
                        // failure is logged and the entry becomes a null result.
                        if (id.Length > 5 && id.Contains("/"))
                        {
                            try
                            {
                                string[] parts = id.Split('/');
                                double lat = 0;
                                double lon = 0;
                                // A hemisphere letter at the end of the first part selects the
                                // degrees-minutes-seconds parser; otherwise both parts are parsed
                                // as decimal degrees.
                                if (parts[0].EndsWith("N") || parts[0].EndsWith("S"))
                                {
                                    Coordinate coord = GetCoordFromDMS(parts[0], parts[1]);
                                    result = new LocationResult("Coordinate", coord, new DistanceBearing(priorLoc, coord));
                                }
                                else if (Utilities.TryParse(parts[0], ref lat) && Utilities.TryParse(parts[1], ref lon))
                                {
                                    Coordinate coord = Coordinate.FromDegrees(lat, lon);
                                    result = new LocationResult("Coordinate", coord, new DistanceBearing(priorLoc, coord));
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warn("Parse Lat/Lon Failed: {0}, {1}", id, ex.Message);
                            }
                        }
                        else
                            result = ObjectByCode(id, Filter.ResultsType, isFirst || isLast, true, priorLoc);

                        // Each found point becomes the origin for the next code's distance and
                        // bearing.
                        if (result != null)
                        {
                            results.Add(result);
                            priorLoc = result.ObjectLocation;
                        }
                        else
                            results.AddNullResult(id);
                    }
                }
                // Marks the list as a route-style entry whenever at least one code resolved.
                results.IsMultiEntry = results.Count > 0;
            }

            /// <summary>
            /// The two regexes are built on the first call and reused after that.
            /// </summary>
            static Coordinate GetCoordFromDMS(string latStr, string lonStr)
            {
                if (_regLat == null)
                {
                    // Latitude takes 1–2 degree digits and longitude 1–3, each followed by
                    // optional 2-digit minutes and seconds, up to 4 decimal digits, and the
                    // hemisphere. Greedy matching means "373015N" reads as 37°, 30', 15".
                    _regLat = new Regex(@"^(?<deg>\d{1,2})(?<min>\d{1,2})?(?<sec>\d{1,2})?(?<dec>\d{1,4})?(?<hem>[NS])");
                    _regLon = new Regex(@"^(?<deg>\d{1,3})(?<min>\d{1,2})?(?<sec>\d{1,2})?(?<dec>\d{1,4})?(?<hem>[EW])");
                }
                Match latMatch = _regLat.Match(latStr);
                Match lonMatch = _regLon.Match(lonStr);
                double lat = GetCoordFromDMSRegexResult(latMatch);
                double lon = GetCoordFromDMSRegexResult(lonMatch);
                return Coordinate.FromDegrees(lat, lon);
            }

            /// <summary>
            /// Adds minutes/60 and seconds/3600, and a decimal group extends the seconds. Example:
            /// "373015N" gives 37 + 0.5 + 0.0041667 = 37.5041667, and "1222000W" gives -122.3333.
            /// An input that does not match leaves "deg" empty and int.Parse throws, which
            /// FindObjectListByCode catches and logs.
            /// </summary>
            static double GetCoordFromDMSRegexResult(Match match)
            {
                double degrees = int.Parse(match.Groups["deg"].Value);
                if (!String.IsNullOrEmpty(match.Groups["min"].Value))
                    degrees += int.Parse(match.Groups["min"].Value) / 60d;
                if (!String.IsNullOrEmpty(match.Groups["sec"].Value))
                {
                    string seconds = match.Groups["sec"].Value;
                    if (!String.IsNullOrEmpty(match.Groups["dec"].Value))
                        seconds = seconds + "." + match.Groups["dec"].Value;
                    degrees += double.Parse(seconds, CultureInfo.InvariantCulture) / 3600d;
                }
                string hemisphere = match.Groups["hem"].Value;
                if (hemisphere == "S" || hemisphere == "W")
                    degrees = -degrees;
                return degrees;
            }

            /// <summary>
            /// Looks the code up in each enabled source, measures every hit from priorLoc (or the
            /// aircraft when priorLoc is null), sorts by distance, reduces to one exact match and
            /// returns it, or null when nothing matches.
            /// </summary>
            public static GeoSearchable ObjectByCode(string code, ResultsType type, bool favorAirport, bool allowCustomWP, Coordinate priorLoc)
            {
                if (String.IsNullOrEmpty(code))
                    return null;
                if (priorLoc.IsNull)
                    priorLoc = CurrentState.Aircraft.Location;

                GeoSearchable.ResultsList results = new GeoSearchable.ResultsList();
                bool allTypes = type == ResultsType.AllTypes;
                if (allTypes || type == ResultsType.NavaidsVORs)
                {
                    foreach (NavaidInfo.SearchResult navaid in NavaidsByText(code, false, null))
                        results.Add(navaid);
                }
                if (allTypes || type == ResultsType.Intersections)
                {
                    foreach (FixInfo.SearchResult fix in FixesByText(code, false, null))
                        results.Add(fix);
                }
                if (allTypes || type <= ResultsType.FilteredAirports)
                {
                    foreach (Airport.SearchResult apt in AirportsByText(code, false, null))
                        results.Add(apt);
                }
                if (allowCustomWP)
                {
                    if (allTypes || type == ResultsType.CustomWaypoints)
                    {
                        foreach (lorriRo.Data.CustomLocation.SearchResult cwp in lorriRo.Data.CustomLocation.Controller.Instance.GetByText(code, null))
                            results.Add(cwp);
                    }
                }
                if (allTypes || type == ResultsType.Airways)
                {
                    foreach (ArincDB.AirwayDef.SearchResult airway in AirwaysByText(code, priorLoc, Coordinate.Null))
                        results.Add(airway);
                    // When nothing else matched a code such as "V25", airways are searched again
                    // with no location and a 6000-minute radius.
                    if (results.Count == 0 && code.Length >= 2 && code[0] == 'V' && Char.IsDigit(code[1]))
                    {
                        foreach (ArincDB.AirwayDef.SearchResult airway in AirwaysByText(code, Coordinate.Null, Coordinate.Null, 6000, true))
                            results.Add(airway);
                    }
                }

                foreach (GeoSearchable result in results)
                    result.DistanceDirectionTo = new DistanceBearing(priorLoc, result.ObjectLocation);
                results.Sort();

                // A lone result is returned without the exact-match check; with several, only a
                // code or name match survives.
                if (results.Count > 1)
                    _FilterToExactMatch(results, code, favorAirport);
                if (results.Count <= 0)
                    return null;
                return results[0];
            }

            /// <summary>
            /// Linear scan over every SUA header for the ID, reading the full record only for the
            /// hit.
            /// </summary>
            public static SuaInfo SuaById(int id)
            {
                _OnSearchBegin();
                SuaInfo sua = null;
                foreach (SuaInfo.Header hdr in SuaInfo.DataFile.Headers)
                {
                    if (hdr.ID == id)
                    {
                        sua = SuaInfo.DataFile.DeserializeItem(hdr);
                        break;
                    }
                }
                _OnSearchCompleted();
                return sua;
            }

            /// <summary>
            /// Resolves an airport code to its header through a memo of the last lookup, a
            /// 120-entry cache, the data file, and then the ICAO code table. An empty code returns
            /// a fixed default airport.
            /// </summary>
            public static Airport.Header AirportByCode(string airportCode)
            {
                // Without the airport file the Null header is returned.
                if (Airport.DataFile == null)
                    return Airport.Header.Null;
                // A repeat of the previous code returns the previous header without any lookup.
                if (airportCode == s_LastAirportCode)
                    return s_LastAirport;
                if (String.IsNullOrEmpty(airportCode))
                {
                    // The default airport is resolved once, through this same method, and reused
                    // after that.
                    if (s_DefaultAirport.IsNull)
                        s_DefaultAirport = AirportByCode("KTKI");
                    return s_DefaultAirport;
                }

                Airport.Header header;
                if (!_airportHeaders.TryGetValue(airportCode, out header))
                {
                    header = Airport.DataFile.GetHeader(airportCode);
                    // Codes not in the data file are tried in the ICAO table; when that also fails
                    // the Null header is still cached, so later misses stay cheap.
                    if (header.IsNull)
                        Airport.ICAO_Codes.TryGetValue("Find.AptByCode", airportCode, out header);
                    // The cache is cleared whole once it reaches 120 entries.
                    if (_airportHeaders.Count >= 120)
                        _airportHeaders.Clear();
                    _airportHeaders[airportCode] = header;
                }
                s_LastAirportCode = airportCode;
                s_LastAirport = header;
                return header;
            }

            /// <summary>
            /// Uses the map's horizontal feet-per-pixel at coord. Example: 50 ft per pixel and a
            /// 20-pixel radius give 1000 ft.
            /// </summary>
            public static Distance ConvertPixelsToDist(Coordinate coord, PixelCount pixelRadius)
            {
                return Distance.FromFeet(CurrentState.AviationMap.ApproxDistancePerPixelX(coord).Feet * pixelRadius.Value);
            }

            public static List<Airport.SearchResult> AirportsByLocationWithExtension(Coordinate coord, PixelCount pixelRadius, int maxResults, bool onlyVisible)
            {
                return AirportsByLocationWithExtension(coord, pixelRadius, maxResults, onlyVisible, AirportSearchMaxExtendedDistance);
            }

            /// <summary>
            /// Searches the pixel radius and, while nothing is found, widens it in 2 nm steps until
            /// extendedDistance is used up. Example: a 1 nm start with 4 nm extension tries 3 nm
            /// and then 5 nm.
            /// </summary>
            public static List<Airport.SearchResult> AirportsByLocationWithExtension(Coordinate coord, PixelCount pixelRadius, int maxResults, bool onlyVisible, Distance extendedDistance)
            {
                // The visibility filter applies only in Vector mode; elsewhere all found airports
                // are kept.
                if (AviationMap.Instance.MapModeType != AviationMap.ModeType.Vector)
                    onlyVisible = false;

                Distance searchDist = ConvertPixelsToDist(coord, pixelRadius);
                List<Airport.SearchResult> results = AirportsByLocation(coord, searchDist, maxResults, false, false);
                _FilterOutHeliports(results);

                // Widen the search until something is found or the extension is used up
                Distance maxDist = searchDist + extendedDistance;
                while (results.Count == 0 && searchDist < maxDist)
                {
                    searchDist += Distance.FromNauticalMiles(2);
                    results = AirportsByLocation(coord, searchDist, maxResults, false, false);
                }

                if (onlyVisible)
                {
                    for (int i = results.Count - 1; i >= 0; i--)
                    {
                        if (!MapLayers.AirportLayer.IsAirportVisible((string)results[i].Airport.AirportCode))
                            results.RemoveAt(i);
                    }
                }
                return results;
            }

            public static List<Airport.SearchResult> AirportsByLocation(Coordinate coord, PixelCount pixelRadius, int maxResults)
            {
                return AirportsByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults, false, false);
            }

            /// <summary>
            /// Point-and-radius airport query through the data file with filters for heliports,
            /// lighting and weather, capped at 1–70 results. Exceptions are logged and an empty
            /// list is returned.
            /// </summary>
            public static List<Airport.SearchResult> AirportsByLocation(Coordinate searchPoint, Distance distance, int maxResults, bool onlyAptsWithWeatherCapability, bool onlyAptsWithLightedRunways)
            {
                try
                {
                    // Example: 0 becomes 1 and 100 becomes 70.
                    maxResults = MathUtil.Clamp(maxResults, 1, 70);
                    _OnSearchBegin();
                    // Every query reaches one nautical mile past the requested distance.
                    distance.InNauticalMiles += 1d;
                    // Heliports are dropped unless the current aircraft profile is a helicopter.
                    bool filterHeliports = !AircraftProfile.IsCurrentHelo;
                    List<Airport.SearchResult> results = Airport.DataFile.FindByLocation<Airport.SearchResult>(searchPoint, distance, (Airport.Header hdr) =>
                    {
                        if (filterHeliports && hdr.IsHeliport)
                            return false;
                        if (onlyAptsWithLightedRunways && !hdr.IsLighted)
                            return false;
                        if (onlyAptsWithWeatherCapability && !hdr.HasWeatherCapability)
                            return false;
                        return true;
                    }, maxResults, Airport.SearchResult.Create);
                    _OnSearchCompleted();
                    return results;
                }
                catch (Exception ex)
                {
                    Log.Error("NavDB.Find.AirportsByLocation() - failed with exception: {0}", ex);
                    return new List<Airport.SearchResult>();
                }
            }

            /// <summary>
            /// Area airport query using the same heliport and weather filters, with a fixed cap of
            /// 200 results; errors return an empty list.
            /// </summary>
            public static List<Airport.SearchResult> AirportsByArea(GeoRectangle searchArea, int maxResults, bool onlyAptsWithWeatherCapability, bool onlyAptsWithLightedRunways)
            {
                try
                {
                    onlyAptsWithLightedRunways = false;
                    _OnSearchBegin();
                    bool filterHeliports = !AircraftProfile.IsCurrentHelo;
                    List<Airport.SearchResult> results = Airport.DataFile.FindByArea<Airport.SearchResult>(searchArea, (Airport.Header hdr) =>
                    {
                        if (filterHeliports && hdr.IsHeliport)
                            return false;
                        if (onlyAptsWithLightedRunways && !hdr.IsLighted)
                            return false;
                        if (onlyAptsWithWeatherCapability && !hdr.HasWeatherCapability)
                            return false;
                        return true;
                    }, 200, Airport.SearchResult.Create);
                    _OnSearchCompleted();
                    return results;
                }
                catch (Exception ex)
                {
                    Log.Error("NavDB.Find.AirportsByLocation() - failed with exception: {0}", ex);
                    return new List<Airport.SearchResult>();
                }
            }

            /// <summary>
            /// Removes from the end so indexes stay valid; a helicopter profile keeps every entry.
            /// </summary>
            static void _FilterOutHeliports(List<Airport.Header> aptList)
            {
                if (!AircraftProfile.IsCurrentHelo)
                {
                    for (int i = aptList.Count - 1; i >= 0; i--)
                    {
                        if (aptList[i].IsHeliport)
                            aptList.RemoveAt(i);
                    }
                }
            }

            static void _FilterOutHeliports(List<Airport.SearchResult> aptList)
            {
                if (!AircraftProfile.IsCurrentHelo)
                {
                    for (int i = aptList.Count - 1; i >= 0; i--)
                    {
                        Airport.Header apt = aptList[i].Airport;
                        if (apt.IsHeliport)
                            aptList.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Text match over airport headers, with heliports filtered out and an optional area. A
            /// four-character text with no hits falls back to the ICAO table, and at most 120
            /// headers become full results.
            /// </summary>
            public static List<Airport.SearchResult> AirportsByText(string searchText, bool fullText, GeoRectangle? searchArea = null)
            {
                _OnSearchBegin();
                List<Airport.Header> headers = Airport.DataFile.FindTextMatches(searchText, !fullText);
                _FilterOutHeliports(headers);
                if (searchArea.HasValue)
                {
                    GeoRectangle area = searchArea.Value;
                    for (int i = headers.Count - 1; i >= 0; i--)
                    {
                        Airport.Header hdr = headers[i];
                        if (!area.ContainsCoord(hdr.Location))
                            headers.RemoveAt(i);
                    }
                }
                Airport.Header icaoHeader;
                // The ICAO fallback ignores searchArea.
                if (headers.Count == 0 && searchText.Length == 4 && Airport.ICAO_Codes.TryGetValue("Find.AptByText", searchText, out icaoHeader))
                    headers.Add(icaoHeader);

                List<Airport.SearchResult> results = Airport.DataFile.HydrateList<Airport.SearchResult>(headers, 120, Airport.SearchResult.Create);
                _OnSearchCompleted();
                return results;
            }

            /// <summary>
            /// Scans every airport header, so it costs a full pass; codes shorter than 2 characters
            /// return an empty list.
            /// </summary>
            public static List<Airport.Header> AirportsByState(string stateCode)
            {
                List<Airport.Header> results = new List<Airport.Header>();
                if (String.IsNullOrEmpty(stateCode) || stateCode.Length < 2)
                    return results;
                foreach (Airport.Header hdr in Airport.DataFile.Headers)
                {
                    if (hdr.MatchState(stateCode))
                        results.Add(hdr);
                }
                _FilterOutHeliports(results);
                return results;
            }

            /// <summary>
            /// Loads the navaid by unique ID through a 12-entry cache that is cleared whole once
            /// full; a null from the data file is cached too.
            /// </summary>
            public static NavaidInfo NavaidById(string uniqueId)
            {
                NavaidInfo navaid;
                if (!s_Cache.TryGetValue(uniqueId, out navaid))
                {
                    navaid = NavaidInfo.DataFile.GetItem(uniqueId);
                    if (s_Cache.Count >= 12)
                        s_Cache.Clear();
                    s_Cache.Add(uniqueId, navaid);
                }
                return navaid;
            }

            public static List<NavaidInfo.SearchResult> NavaidsByLocation(Coordinate coord, PixelCount pixelRadius, int maxResults, bool vorsOnly)
            {
                return NavaidsByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults, vorsOnly);
            }

            /// <summary>
            /// Returns an empty list without a navaid file; the result cap is a fixed 200, so
            /// maxResults is not used in this overload.
            /// </summary>
            public static List<NavaidInfo.SearchResult> NavaidsByLocation(Coordinate searchPoint, Distance dist, int maxResults, bool vorsOnly)
            {
                _OnSearchBegin();
                if (NavaidInfo.DataFile == null)
                    return new List<NavaidInfo.SearchResult>();
                List<NavaidInfo.SearchResult> results = NavaidInfo.DataFile.FindByLocation<NavaidInfo.SearchResult>(searchPoint, dist, (NavaidInfo.Header hdr) =>
                {
                    if (vorsOnly && !hdr.IsVor)
                        return false;
                    return true;
                }, 200, NavaidInfo.SearchResult.Create);
                _OnSearchCompleted();
                return results;
            }

            /// <summary>
            /// Matches navaid headers by text, optionally limited to an area, and turns at most 70
            /// of them into full results.
            /// </summary>
            public static List<NavaidInfo.SearchResult> NavaidsByText(string searchText, bool fullText, GeoRectangle? searchArea = null)
            {
                _OnSearchBegin();
                if (NavaidInfo.DataFile == null)
                    return new List<NavaidInfo.SearchResult>(0);
                List<NavaidInfo.Header> headers = NavaidInfo.DataFile.FindTextMatches(searchText, !fullText);
                if (searchArea.HasValue)
                {
                    GeoRectangle area = searchArea.Value;
                    for (int i = headers.Count - 1; i >= 0; i--)
                    {
                        NavaidInfo.Header hdr = headers[i];
                        // A navaid whose facility ID equals the search text exactly is kept even
                        // outside the area.
                        if (!area.ContainsCoord(hdr.Location) && (string)hdr.FacilityId != searchText)
                            headers.RemoveAt(i);
                    }
                }
                List<NavaidInfo.SearchResult> results = NavaidInfo.DataFile.HydrateList<NavaidInfo.SearchResult>(headers, 70, NavaidInfo.SearchResult.Create);
                _OnSearchCompleted();
                return results;
            }

            /// <summary>
            /// Loads a fix by name through a cache that is cleared whole once it holds more than
            /// 120 entries.
            /// </summary>
            public static FixInfo FixByName(string nameID)
            {
                FixInfo fix;
                if (!s_FixCache.TryGetValue(nameID, out fix))
                {
                    fix = FixInfo.DataFile.GetItem(nameID);
                    if (s_FixCache.Count > 120)
                        s_FixCache.Clear();
                    s_FixCache.Add(nameID, fix);
                }
                return fix;
            }

            public static List<FixInfo.SearchResult> FixesByLocation(Coordinate coord, PixelCount pixelRadius, int maxResults)
            {
                return FixesByLocation(coord, ConvertPixelsToDist(coord, pixelRadius), maxResults);
            }

            public static List<FixInfo.SearchResult> FixesByLocation(Coordinate searchPoint, Distance distance, int maxResults)
            {
                _OnSearchBegin();
                if (FixInfo.DataFile == null)
                    return new List<FixInfo.SearchResult>();
                // No filter is passed, so every fix within the distance counts, up to maxResults.
                List<FixInfo.SearchResult> results = FixInfo.DataFile.FindByLocation<FixInfo.SearchResult>(searchPoint, distance, (Func<FixInfo.Header, bool>)null, maxResults, FixInfo.SearchResult.Create);
                _OnSearchCompleted();
                return results;
            }

            /// <summary>
            /// Appends the airway matches to an existing list instead of returning a new one.
            /// </summary>
            public static void AirwaysByText(string searchText, Coordinate prevLoc, Coordinate nextLoc, GeoSearchable.ResultsList results)
            {
                List<ArincDB.AirwayDef.SearchResult> airways = AirwaysByText(searchText, prevLoc, nextLoc);
                if (airways != null)
                {
                    foreach (ArincDB.AirwayDef.SearchResult airway in airways)
                        results.Add(airway);
                }
            }

            /// <summary>
            /// Airway headers that pass near loc, optionally limited to IDs starting with one of up
            /// to two prefix letters. Distances are in coarse minutes and compared squared to avoid
            /// square roots.
            /// </summary>
            public static List<ArincDB.AirwayDef.Header> AirwayHeadersByLocation(Coordinate loc, int maxMinutesDist, string prefixes)
            {
                List<ArincDB.AirwayDef.Header> results = new List<ArincDB.AirwayDef.Header>();
                if (ArincDB.Airway.DataFile == null)
                {
                    Log.Error("Missing Airway file: {0}", ArincDB.Airway.DatabaseFilepath);
                    return results;
                }

                Coordinate.CoarseCoordinate searchLoc = new Coordinate.CoarseCoordinate(loc);
                // Example: a 40-minute radius compares against 1600.
                int maxMinutesSquared = maxMinutesDist * maxMinutesDist;
                bool filterByPrefix = false;
                bool hasSecondPrefix = false;
                char firstPrefix = '\0';
                char secondPrefix = '\0';
                // Only the first two characters of prefixes are used, so "VT" accepts IDs starting
                // with 'V' or 'T'.
                if (prefixes != null)
                {
                    filterByPrefix = true;
                    firstPrefix = prefixes[0];
                    hasSecondPrefix = prefixes.Length > 1;
                    if (hasSecondPrefix)
                        secondPrefix = prefixes[1];
                }

                foreach (ArincDB.AirwayDef.Header airway in ArincDB.Airway.DataFile.Headers)
                {
                    if (filterByPrefix)
                    {
                        char airwayType = airway.ID[0];
                        if (airwayType != firstPrefix && (!hasSecondPrefix || airwayType != secondPrefix))
                            continue;
                    }
                    // The coarse bounding box rejects most airways before any point is examined.
                    if (airway.CoarseBounds.ContainsCoord(searchLoc))
                    {
                        Coordinate.CoarseCoordinate prevPoint = default(Coordinate.CoarseCoordinate);
                        foreach (Coordinate.CoarseCoordinate point in airway.PathLocations())
                        {
                            // Any path point within the radius includes the airway at once.
                            if (point.FindMinutesSquaredTo(searchLoc) < maxMinutesSquared)
                            {
                                results.Add(airway);
                                break;
                            }
                            // A segment counts as spanning when its two points' latitude (or
                            // longitude) minutes have opposite signs; the first point is compared
                            // with the zeroed default, whose product is 0, so it never spans.
                            bool spansLat = prevPoint.LtMinutes * point.LtMinutes < 0;
                            bool spansLon = prevPoint.LgMinutes * point.LgMinutes < 0;
                            if (spansLat || spansLon)
                            {
                                // Spanning in both directions goes straight to the
                                // distance-to-line test.
                                bool checkLine = spansLat && spansLon;
                                bool isNear = false;
                                if (!checkLine && spansLat)
                                {
                                    // When both ends lie within the radius in longitude the
                                    // segment counts as near; when only one does, the line test
                                    // decides.
                                    int prevLonDiff = Math.Abs(searchLoc.LgMinutes - prevPoint.LgMinutes);
                                    int lonDiff = Math.Abs(searchLoc.LgMinutes - point.LgMinutes);
                                    if (prevLonDiff < maxMinutesDist || lonDiff < maxMinutesDist)
                                    {
                                        if (prevLonDiff < maxMinutesDist && lonDiff < maxMinutesDist)
                                            isNear = true;
                                        else
                                            checkLine = true;
                                    }
                                }
                                if (!checkLine && spansLat)
                                {
                                    int prevLatDiff = Math.Abs(searchLoc.LtMinutes - prevPoint.LtMinutes);
                                    int latDiff = Math.Abs(searchLoc.LtMinutes - point.LtMinutes);
                                    if (prevLatDiff < maxMinutesDist || latDiff < maxMinutesDist)
                                    {
                                        if (prevLatDiff < maxMinutesDist && latDiff < maxMinutesDist)
                                            isNear = true;
                                        else
                                            checkLine = true;
                                    }
                                }
                                if (checkLine && !isNear)
                                {
                                    // Finds the segment point closest to loc and measures it in
                                    // coarse minutes against the same squared radius.
                                    MathUtil.DistanceFromLineCalculator lineCalc = new MathUtil.DistanceFromLineCalculator(prevPoint.GetCoord(), point.GetCoord(), Coordinate1.FromMinutes(maxMinutesDist), true);
                                    Coordinate closestPoint = lineCalc.FindClosestPoint(loc);
                                    if (searchLoc.FindMinutesSquaredTo(new Coordinate.CoarseCoordinate(closestPoint)) < maxMinutesSquared)
                                        isNear = true;
                                }
                                if (isNear)
                                {
                                    results.Add(airway);
                                    break;
                                }
                            }
                            // The current point becomes the start of the next segment.
                            prevPoint = point;
                        }
                    }
                }
                return results;
            }

            /// <summary>
            /// The default radius is 40 minutes, with direct-path amplification on.
            /// </summary>
            public static List<ArincDB.AirwayDef.SearchResult> AirwaysByText(string searchText, Coordinate prevLoc, Coordinate nextLoc)
            {
                return AirwaysByText(searchText, prevLoc, nextLoc, 40, true);
            }

            /// <summary>
            /// Matches airways by ID prefix, or takes every airway when searchText is null. With a
            /// prior location and a short or null text, only airways near that location are
            /// considered. Each hit records its entry point, a relevance from its approximate path
            /// length between the locations, and the indexes used for routing; the list is sorted
            /// by the airway comparer.
            /// </summary>
            public static List<ArincDB.AirwayDef.SearchResult> AirwaysByText(string searchText, Coordinate prevCoord, Coordinate nextCoord, int minutesRadius, bool amplifyDirectPath = true)
            {
                List<ArincDB.AirwayDef.SearchResult> results = new List<ArincDB.AirwayDef.SearchResult>();
                if (ArincDB.Airway.DataFile == null)
                    return results;

                List<ArincDB.AirwayDef.Header> headers;
                Coordinate.CoarseCoordinate prevLoc = new Coordinate.CoarseCoordinate(prevCoord);
                Coordinate.CoarseCoordinate nextLoc = new Coordinate.CoarseCoordinate(nextCoord);
                bool hasPrevLoc = prevLoc.IsValid;
                // The proximity mode applies only to short or null texts; longer texts scan every
                // airway header.
                if (hasPrevLoc && (searchText == null || searchText.Length <= 2))
                {
                    // Defaults to 'V' and 'T' airways; HighIFR mode uses 'J' and 'Q', or just the
                    // letter of the first J or Q airway already in the route.
                    string prefixes = "VT";
                    if (AviationMap.Instance.MapModeType == AviationMap.ModeType.HighIFR)
                    {
                        prefixes = "JQ";
                        foreach (Waypoint wpt in CurrentState.FlightPlan.Route)
                        {
                            if (wpt.AirwayOwner != null)
                            {
                                char airwayType = wpt.AirwayOwner.ID[0];
                                if (airwayType == 'J' || airwayType == 'Q')
                                {
                                    prefixes = airwayType.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    // A two-character text limits the prefix to its own first letter.
                    if (searchText != null && searchText.Length > 1)
                        prefixes = searchText[0].ToString();
                    headers = AirwayHeadersByLocation(prevCoord, minutesRadius, prefixes);
                }
                else
                    headers = ArincDB.Airway.DataFile.Headers;

                byte[] searchBytes = searchText == null ? null : StaticString.ConvertStringToByteArray(searchText);
                bool partialIsExact;
                DistanceBearing entryDistBearing = new DistanceBearing(Distance.Zero, Angle.Zero);
                int requiredIndex = -1;
                foreach (ArincDB.AirwayDef.Header airway in headers)
                {
                    if (searchText == null || airway.ID.PartiallyMatches(searchBytes, out partialIsExact))
                    {
                        bool include = true;
                        int entryIndex = -1;
                        if (hasPrevLoc)
                        {
                            if (nextLoc.IsValid)
                            {
                                int startIndex, endIndex;
                                // When the default path between the two locations starts and ends
                                // at the same index the airway leads nowhere useful and is
                                // skipped.
                                airway.FindDefaultPath(prevLoc, nextLoc, out startIndex, out endIndex);
                                if (startIndex == endIndex)
                                    include = false;
                                // The path end index is recorded so the caller knows which point
                                // the route must reach.
                                requiredIndex = endIndex;
                            }
                            if (include)
                            {
                                // The path point closest to the previous location becomes the
                                // entry point and entryIndex.
                                int minDist = int.MaxValue;
                                Coordinate.CoarseCoordinate closestPoint = default(Coordinate.CoarseCoordinate);
                                int index = 0;
                                foreach (Coordinate.CoarseCoordinate point in airway.PathLocations())
                                {
                                    int dist = point.FindMinutesSquaredTo(prevLoc);
                                    if (dist < minDist)
                                    {
                                        minDist = dist;
                                        closestPoint = point;
                                        entryIndex = index;
                                    }
                                    index++;
                                }
                                if (minDist < int.MaxValue)
                                    entryDistBearing = new DistanceBearing(prevCoord, closestPoint.GetCoord());
                            }
                        }
                        if (include)
                        {
                            int pathStart, pathEnd;
                            airway.FindDefaultPath(prevLoc, nextLoc, out pathStart, out pathEnd);
                            int nauticalMiles;
                            airway.FindApproxNauticalMilesOfPath(prevLoc, nextLoc, pathStart, pathEnd, out nauticalMiles, amplifyDirectPath);
                            ArincDB.AirwayDef.SearchResult result = new ArincDB.AirwayDef.SearchResult(airway, entryDistBearing);
                            // Relevance is the approximate nautical miles along the path, which
                            // the comparer uses for ordering.
                            result.Relevance = nauticalMiles;
                            result.EntryIndex = entryIndex;
                            result.RequiredIndex = requiredIndex;
                            results.Add(result);
                        }
                    }
                }
                results.Sort(ArincDB.AirwayDef.SearchResult.Comparer.Instance);
                return results;
            }

            /// <summary>
            /// Text match over fix headers with an optional area, turning at most 70 into full
            /// results. Texts longer than 3 characters are rechecked on the full item: Exact is
            /// required when fullText is false, and Partial is enough when it is true.
            /// </summary>
            public static List<FixInfo.SearchResult> FixesByText(string searchText, bool fullText, GeoRectangle? searchArea = null)
            {
                _OnSearchBegin();
                List<FixInfo.Header> headers = FixInfo.DataFile.FindTextMatches(searchText, !fullText);
                if (searchArea.HasValue)
                {
                    GeoRectangle area = searchArea.Value;
                    for (int i = headers.Count - 1; i >= 0; i--)
                    {
                        if (!area.ContainsCoord(headers[i].Location))
                            headers.RemoveAt(i);
                    }
                }
                List<FixInfo.SearchResult> results = FixInfo.DataFile.HydrateList<FixInfo.SearchResult>(headers, 70, FixInfo.SearchResult.Create);
                ResultMatchType minMatch = fullText ? ResultMatchType.Partial : ResultMatchType.Exact;
                if (searchText.Length > 3)
                {
                    for (int i = results.Count - 1; i >= 0; i--)
                    {
                        if (results[i].Fix.IsTextMatch(searchText, !fullText, ResultMatchType.Partial) < minMatch)
                            results.RemoveAt(i);
                    }
                }
                _OnSearchCompleted();
                return results;
            }

            /// <summary>
            /// Searches only the active flight plan route, not the database.
            /// </summary>
            public static List<Waypoint> WaypointsByLocation(Coordinate searchLoc, PixelCount pixelRadius)
            {
                return CurrentState.FlightPlan.Route.FindWaypoints(searchLoc, ConvertPixelsToDist(searchLoc, pixelRadius));
            }

            /// <summary>
            /// For four-letter codes: the four-letter weather station table, the ICAO airport
            /// table, AirportByCode, then the three-letter table with the same code. Other codes:
            /// the three-letter station table, AirportByCode, then the ICAO table. The first
            /// non-null location wins, and Coordinate.Null is returned when none hits.
            /// </summary>
            public static Coordinate WeatherStationOrAirportLocationByICAO_Code(string icaoCode)
            {
                Coordinate loc = Coordinate.Null;
                bool isFourLetterCode = icaoCode.Length == 4;
                if (isFourLetterCode)
                {
                    loc = Weather.ReportingStationsKludge.GetLocation4(icaoCode);
                    if (loc.IsNull)
                        loc = AirportLocationByICAO_Code(icaoCode);
                }
                if (loc.IsNull)
                {
                    if (!isFourLetterCode)
                        loc = Weather.ReportingStationsKludge.GetLocation3(icaoCode);
                    if (loc.IsNull)
                    {
                        Airport.Header apt = AirportByCode(icaoCode);
                        if (apt.IsValid)
                            loc = apt.Location;
                        else if (isFourLetterCode)
                            loc = Weather.ReportingStationsKludge.GetLocation3(icaoCode);
                        else
                            loc = AirportLocationByICAO_Code(icaoCode);
                    }
                }
                return loc;
            }

            /// <summary>
            /// Looks only in the ICAO code table.
            /// </summary>
            static Coordinate AirportLocationByICAO_Code(string icaoCode)
            {
                Airport.Header apt;
                if (Airport.ICAO_Codes.TryGetValue("Find.AptByICAO", icaoCode, out apt))
                    return apt.Location;
                return Coordinate.Null;
            }

            /// <summary>
            /// Every Find query, whatever it searches, is timed under the same "AirportSearch"
            /// debug event.
            /// </summary>
            static void _OnSearchBegin()
            {
                DebugTimer.StartEvent("AirportSearch");
            }

            static void _OnSearchCompleted()
            {
                DebugTimer.EndEvent("AirportSearch");
            }
        }

        #endregion

        #region Searchable: The real meat of the database: the fundamental classes of airports, navaids, etc.

        /// <summary>
        /// All searchable items subclass GeoSearchable, which provides the basic API for the rest of the software to use them in a
        /// relatively safe way regardless of their actual type.
        /// </summary>
        public abstract class GeoSearchable : IComparable, IComparable<GeoSearchable>
        {

            public abstract string ObjectCode { get; }
            public abstract string ObjectName { get; }
            public abstract string ObjectType { get; }
            public abstract string ObjectCity { get; }
            public abstract string ObjectState { get; }

            /// <summary>
            /// By default the short name is just the code; subclasses may override it.
            /// </summary>
            public virtual string ObjectShortName { get { return ObjectCode; } }
            /// <summary>
            /// Joins city and state with ", " even when either is empty.
            /// </summary>
            public virtual string ObjectCityState { get { return ObjectCity + ", " + ObjectState; } }
            public abstract Coordinate ObjectLocation { get; }

            public abstract bool ObjectCodeMatches(string name);
            public abstract bool ObjectNameMatches(string name);

            /// <summary>
            /// DistanceDirection from the current Aircraft Location to this GeoSearchable point.
            /// The distance will be set if the result was obtained via a find function, else
            /// it could be null.
            /// </summary>
            public DistanceBearing DistanceDirectionTo = DistanceBearing.Null;

            /// <summary>
            /// Includes the distance only when one has been set.
            /// </summary>
            public override string ToString()
            {
                if (DistanceDirectionTo.IsValid)
                    return "GeoItem[" + ObjectType + ", " + ObjectCode + ", " + ObjectName + ", " + ObjectLocation + " @ " + DistanceDirectionTo + "]";
                return "GeoItem[" + ObjectType + ", " + ObjectCode + ", " + ObjectName + ", " + ObjectLocation + "]";
            }

            /// <summary>
            /// Since all GeoSearchable items compare identically by distance, we can properly compare this object against
            /// anything that's also a GeoSearchable.
            /// </summary>
            public int CompareTo(GeoSearchable otherSearchResult)
            {
				// Only this item's distance validity is tested: when valid, both sides compare in
				// quarter-feet, and otherwise they compare by code with string.CompareTo, which is
				// culture-sensitive.
				if (DistanceDirectionTo.IsValid)
				{
					Distance myDist = DistanceDirectionTo.Distance;
					return myDist._QuarterFeet.CompareTo(otherSearchResult.DistanceDirectionTo.Distance._QuarterFeet);
				}
                return ObjectCode.CompareTo(otherSearchResult.ObjectCode);
            }
            /// <summary>
            /// Non-generic form used by List.Sort() with no comparer; same rules as CompareTo, and
            /// any non-GeoSearchable argument throws ArgumentException.
            /// </summary>
            int IComparable.CompareTo(object obj)
            {
                if (obj is GeoSearchable)
                {
                    GeoSearchable otherSearchResult = (GeoSearchable)obj;
                    if (DistanceDirectionTo.IsValid)
                    {
                        Distance myDist = DistanceDirectionTo.Distance;
                        return myDist._QuarterFeet.CompareTo(otherSearchResult.DistanceDirectionTo.Distance._QuarterFeet);
                    }
                    return ObjectCode.CompareTo(otherSearchResult.ObjectCode);
                }
                throw new ArgumentException("Object is not GeoSearchable");
            }

            /// <summary>
            /// Same rules as CompareTo, as a reusable comparer for sorting typed lists.
            /// </summary>
            public class DefaultComparer<T> : IComparer<T> where T:GeoSearchable
			{
				public int Compare(T g1, T g2)
				{
					if (g1.DistanceDirectionTo.IsValid)
					{
						Distance myDist = g1.DistanceDirectionTo.Distance;
						return myDist._QuarterFeet.CompareTo(g2.DistanceDirectionTo.Distance._QuarterFeet);
					}
					return g1.ObjectCode.CompareTo(g2.ObjectCode);
				}

				public static DefaultComparer<T> Instance = new DefaultComparer<T>();
			}

			/// <summary>
			/// Orders by code; items with the same code put an airport first, otherwise order by
			/// type. Example: an airport and a navaid both coded "ABC" list the airport first.
			/// </summary>
			public class AlphaComparer<T> : IComparer<T> where T : GeoSearchable
			{
				public int Compare(T g1, T g2)
				{
					string s1 = g1.ObjectCode;
					string s2 = g2.ObjectCode;

					if (s1 == s2)
					{
						// The same object compares as equal before the type checks.
						if (g1.Equals(g2))
							return 0;

                        // Favor an airport for the same ICAO code

                        if (g1.ObjectType == "Apt")
                            return -1;
                        if (g2.ObjectType == "Apt")
                            return 1;
						return g1.ObjectType.CompareTo(g2.ObjectType);
					}

					return s1.CompareTo(s2);

				}

				public static AlphaComparer<T> Instance = new AlphaComparer<T>();
			}


            /// <summary>
            /// ResultsList - a list with extra feature allowing you to also store null results
            /// from things like an imcomplete search.
            /// </summary>
            public class ResultsList : List<GeoSearchable>
            {
                /// <summary>
                /// Created on the first AddNullResult, so lists without unresolved entries carry no
                /// extra list.
                /// </summary>
                List<NullResult> _nullResults = null;
                public Boolean IsMultiEntry = false;

                public ResultsList() { }
                public ResultsList(int capacity) : base(capacity) { }

                public GeoSearchable LastItem
                {
                    get { return Count > 0 ? this[Count - 1] : null; }
                }

                public override string ToString()
                {
                    return "Results[" + Count + (_nullResults != null ? "(" + _nullResults.Count + ")" : "") + "]";
                }

                /// <summary>
                /// Hides List.Clear instead of overriding it, so a Clear called through a
                /// List&lt;GeoSearchable&gt; reference skips resetting the null results and
                /// IsMultiEntry.
                /// </summary>
                new public void Clear()
                {
                    base.Clear();
                    if (_nullResults != null)
                        _nullResults.Clear();
                    IsMultiEntry = false;
                }

                /// <summary>
                /// Removes whichever entry holds the last virtual position: a null result whose
                /// VirtualIndex is last, or else the last real result.
                /// </summary>
                public void RemoveLast()
                {
                    int lastVirtualIndex = VirtualCount - 1;
                    if (lastVirtualIndex < 0)
                        return;

                    if (_nullResults != null && _nullResults.Count > 0)
                    {
                        int nullResultIndex = _nullResults.Count - 1;
                        if (_nullResults[nullResultIndex].VirtualIndex == lastVirtualIndex)
                        {
                            _nullResults.RemoveAt(nullResultIndex);
                            return;
                        }
                    }
                    RemoveAt(Count-1);
                }

                /// <summary>
                /// Number of positions the user typed: found results plus unresolved ones.
                /// </summary>
                public int VirtualCount { get { return Count + (_nullResults != null ? _nullResults.Count : 0); } }

                /// <summary>
                /// A null result takes the next virtual position, Count plus existing null results,
                /// so it stays in typed order with the real results.
                /// </summary>
                public void AddNullResult(string code)
                {
                    if (_nullResults == null)
                        _nullResults = new List<NullResult>();
                    int nextVirtualIndex = Count + _nullResults.Count;
                    NullResult nullResult = new NullResult(code, nextVirtualIndex);
                    _nullResults.Add(nullResult);
                }

                /// <summary>
                /// Replays the typed order. Example: "KABC XYZ DEF" with XYZ unresolved stores
                /// [KABC, DEF] and a null at position 1, and yields KABC, XYZ, DEF.
                /// </summary>
                public IEnumerable<GeoSearchable> GetMultiEntryResults()
                {
                    if (_nullResults == null || _nullResults.Count == 0)
                    {
                        foreach (GeoSearchable result in this)
                            yield return result;
                        yield break;
                    }

                    // Merge the _results and _nullResults into a virtual index where
                    // nullResults might have the same virtual index as a _result.

                    for (int virtualIndex = 0, listIndex = 0, nullResultIndex=0, maxVirtualIndex = Count + _nullResults.Count;
                            virtualIndex < maxVirtualIndex; virtualIndex++)
                    {
                        // Null results are consumed in order, each emitted when its VirtualIndex
                        // is reached; every other position takes the next real result.
                        NullResult nullResult = nullResultIndex < _nullResults.Count ? _nullResults[nullResultIndex] : null;
                        if (nullResult != null && virtualIndex == nullResult.VirtualIndex)
                        {
                            nullResultIndex++;
                            yield return nullResult;
                        }
                        else
                        {
                            yield return base[listIndex++];
                        }
                    }
                }
            }

            /// <summary>
            /// These are virtual results that make up the ResultList multi entry feature.  For example, a user could
            /// enter "KPAO BUU" in the search field.  If BUU wasn't found, there would be a null search result.
            /// </summary>
            public class NullResult : GeoSearchable
            {
                /// <summary>
                /// Placeholder for a code that resolved to nothing; type "NULL" and a null location
                /// let the UI show the entry without a position.
                /// </summary>
                private string _objectCode;
                public override string ObjectCode { get { return _objectCode; } }
                public override bool ObjectCodeMatches(string code) { return _objectCode == code; }
                public override string ObjectName { get { return _objectCode; } }
                public override bool ObjectNameMatches(string name) { return _objectCode == name; }
                public override string ObjectType { get { return "NULL"; } }
                public override string ObjectCity { get { return ""; } }
                public override string ObjectState { get { return ""; } }
                public override Coordinate ObjectLocation { get { return Coordinate.Null; } }
                /// <summary>
                /// Position in the typed list, set by AddNullResult.
                /// </summary>
                public int VirtualIndex { get; private set; }
                public NullResult(string code, int virtualIndex)
                {
                    _objectCode = code;
                    VirtualIndex = virtualIndex;
                }
            }
        }


        /// <summary>
        /// WayPoints are user defined and so cannot be persisted in a file, so all Find... functions
        /// cannot find a waypoints. This is the default.
        /// 
        /// You can, used FindByLocation and FindByText to do your search, then search the flight plan for waypoints and
        /// then combine them together in whatever order you please, but don't try to persist that file, it will always be
        /// a snapshot in time.
        /// </summary>
        public class LocationResult : GeoSearchable
        {
            private String _name;
            private Coordinate _location;

			/// <summary>
			/// The distance and bearing are given by the caller rather than computed here.
			/// </summary>
			public LocationResult(String name, Coordinate loc, DistanceBearing distBearing)
			{
                _name = name;
                _location = loc;
                DistanceDirectionTo = distBearing;
            }

			public override string ObjectCity
            {
                get { return ""; }
            }

            /// <summary>
            /// The code is the coordinate's short string form.
            /// </summary>
            public override string ObjectCode
            {
                get { return _location.ToSmallString(); }
            }

            public override Coordinate ObjectLocation
            {
                get { return _location; }
            }

            public override string ObjectName
            {
                get { return _name; }
            }

            public override string ObjectState
            {
                get { return ""; }
            }

            public override string ObjectType
            {
                get { return "Lat/Lng"; }
            }

            public override bool ObjectCodeMatches(string name) { return name == ObjectCity; }
            public override bool ObjectNameMatches(string name) { return name == _name; }
        }

        public interface IReferencePoint
        {
            string ID { get; }
            Coordinate Location { get; set; }
        }

        public class NullRefPoint : IReferencePoint
        {
            public static readonly NullRefPoint Instance = new NullRefPoint();
            public string ID { get { return null; } }
            public Coordinate Location
            {
                get { return Coordinate.Null; }
                set { }
            }
        }




        /// <summary>
        /// Only one static method may be used in this class: DeserializeFromBinary, which reads the object fully
        /// and must always match the order that Write(BinaryWriter writer) will read and write it.
        /// </summary>
        public class NavaidInfo : IDataFileItem<NavaidInfo.Header, NavaidInfo>, IReferencePoint
        {
            public string LocationID;
            public string uniqueId;
            public string FacilityId;
            
            /// <summary>
            /// Index into s_TypeCodes, so each navaid holds one byte instead of its own type
            /// string.
            /// </summary>
            byte _typeCodeStrIndex;
            /// <summary>
            /// Shared intern list of type-code strings, filled as navaids are deserialized.
            /// </summary>
            static List<string> s_TypeCodes = new List<string>();

            /// Don't reorder - must be consistent with Serialize/Deserialize!
            public string TypeCodeStr
            {
                get { return s_TypeCodes[_typeCodeStrIndex]; }
                set {
                    // IndexOf returns -1 for a new string, which the byte cast turns into 255;
                    // that marks it as new and it is appended. Example: the first string ever
                    // stored gets index 0.
                    _typeCodeStrIndex = (byte)s_TypeCodes.IndexOf(value);
                    if (_typeCodeStrIndex == 255)
                    {
                        _typeCodeStrIndex = (byte)s_TypeCodes.Count;
                        s_TypeCodes.Add(value);
                    }
                    // The enum type code is parsed from the string every time it is set.
                    _typeCode = ParseNavaidTypeCode(value);
                }
            }

            NavaidType _typeCode;
            public NavaidType TypeCode { get { return _typeCode; } }
            public DateTime EffectiveDate;
            public string Name;
            public string City;
            public string State;
            public string ClassCode;
            public string Hours;
            public Coordinate Location;
            public Int32 Elevation;
            public string MagneticVariation;
            public string RadioCallName;
            public bool SimulVoiceFeature;
            public bool AutomaticVoiceId;
            public string MonitoringCategory;
            public string TACANChannel;
            public string Frequency;
            public string FanMarkerType;
            public string FanMarkerBearing;
            public string ProtectedFreqAltitude;
            public Boolean ZmarkerAvail;
            public string WeatherPhoneNumber;
            public string FssIdent;
            public string FssName;
            public string FssHours;

            /// <summary>
            /// Relies on NavaidType declaring all the VOR kinds between VOR and VORTAC.
            /// </summary>
            public bool IsVor { get { return TypeCode >= NavaidType.VOR && TypeCode <= NavaidType.VORTAC ; } }
            bool _IsHydrated = false;
            /// <summary>
            /// Only stored here; nothing in this class sets it.
            /// </summary>
            public bool IsHydrated { get { return _IsHydrated; } set { _IsHydrated = value; } }

            static AlphaBitmap s_ImgVOR, s_ImgVORTAC, s_ImgVORDME, s_ImgNavaid, s_ImgFix, s_ImgNDB, s_ImgCustomLoc;

            /// <summary>
            /// Loads every icon on the first call and reuses them after that; unknown types get the
            /// generic navaid icon.
            /// </summary>
            public static AlphaBitmap GetNavaidIcon(NavaidType typeCode)
            {
                if (s_ImgVOR == null)
                {
                    s_ImgVOR = new AlphaBitmap(Constants.ImagesDir + "VOR_Icon.png", Constants.ImagesDir + "VOR_Icon_mask.png");
                    s_ImgVORTAC = new AlphaBitmap(Constants.ImagesDir + "VORTAC_Icon.png", Constants.ImagesDir + "VORTAC_Icon_mask.png");
                    s_ImgVORDME = new AlphaBitmap(Constants.ImagesDir + "VORDME_Icon.png", Constants.ImagesDir + "VORDME_Icon_mask.png");
                    s_ImgNavaid = new AlphaBitmap(Constants.ImagesDir + "Navaid_Icon.png", Constants.ImagesDir + "Navaid_Icon_mask.png");
                    s_ImgFix = new AlphaBitmap(Constants.ImagesDir + "Fix.png", Constants.ImagesDir + "Fix_mask.png");
                    s_ImgNDB = new AlphaBitmap(Constants.ImagesDir + "NDB.png", Constants.ImagesDir + "NDB_mask.png");
                    s_ImgCustomLoc = AlphaBitmap.CreateWithMask(Constants.ImagesDir + "CustomLocation.png");
                }

                switch (typeCode)
                {
                    case NavaidType.VORTAC:
                        return s_ImgVORTAC;
                    case NavaidType.VORDME:
                        return s_ImgVORDME;
                    case NavaidType.VOT:
                        // VOT reuses the VOR/DME image.
                        return s_ImgVORDME;		// same icon
                    case NavaidType.VOR:
                        return s_ImgVOR;
                    case NavaidType.NDB:
                        return s_ImgNDB;
                    case NavaidType.FIX:
                        return s_ImgFix;        // typically won't be used
                    case NavaidType.CustomLocation:
                        return s_ImgCustomLoc;
                }

                return s_ImgNavaid;
            }

            /// These strings are what the FAA uses, and we're storing the DB using
            /// byte encodings, thus this parser sits at the front door and ensures 
            /// valid type codes hit the database.
            public static NavaidType ParseNavaidTypeCode(string typeCode)
            {
                // Order matters: "VORTAC", "VOR/DME" and "VOT" are tested before the "VOR" prefix.
                // Example: "VOR/DME" gives VORDME, while "VOR-X" gives VOR; any text containing
                // "NDB" gives NDB.
                if (typeCode == "VORTAC")
                    return NavaidType.VORTAC;
                if (typeCode == "VOR/DME")
                    return NavaidType.VORDME;
                if (typeCode == "VOT")
                    return NavaidType.VOT;
                if (typeCode.StartsWith("VOR"))
                    return NavaidType.VOR;
                if (typeCode.StartsWith("Fix"))
                    return NavaidType.FIX;
                if (typeCode.Contains("NDB"))
                    return NavaidType.NDB;
                if (typeCode == "CL")
                    return NavaidType.CustomLocation;
                return NavaidType._Undefined_;
            }

            string IReferencePoint.ID { get { return LocationID; } }
            Coordinate IReferencePoint.Location
            {
                get { return Location; }
                set { Location = value; }
            }

            public static string DataFilePath = Constants.NavDBDir + "Navaids2.DB";
            public static DataFile<Header, NavaidInfo> DataFile;
            public static int DataFileFormatVersion = 100005;

            /// <summary>
            /// The static constructor opens the file on first use of the type only when
            /// auto-initialize is on.
            /// </summary>
            static NavaidInfo()
            {
                Initialize(false);
            }

            /// <summary>
            /// Like the other record types: it only creates DataFile when it is null, and logs and
            /// leaves it null on failure.
            /// </summary>
            public static void Initialize(bool forced)
            {
                try
                {
                    if (null == DataFile)
                    {
                        if (forced || Constants.AutoInitializeDataFiles)
                            DataFile = new DataFile<Header, NavaidInfo>(DataFilePath, new Header.Serializer(), null, DataFileFormatVersion);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("NavaidInfo.DataFile - Failed to load!  Might be corrupted: {0}, {1}", DataFilePath, ex);
                }
            }
            ResultMatchType IDataFileItem<Header, NavaidInfo>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            Coordinate IDataFileItem<Header, NavaidInfo>.Location { get { return Location; } }

            Header IDataFileItem<Header, NavaidInfo>.CreateHeader()
            {
                return Header.Create(this);
            }

            /// <summary>
            /// Identity fields (IDs, name, city, location) come from the header; the rest is read
            /// in the exact order Serialize writes it.
            /// </summary>
            static public NavaidInfo Deserialize(Header header, BinaryReader reader)
            {
                NavaidInfo navaid = new NavaidInfo();
                navaid.FacilityId = header.FacilityId;
                navaid.LocationID = header.LocationID;
                navaid.Name = header.Name;
                navaid.City = header.City;
                navaid.Location = header.Location;

                navaid.uniqueId = reader.ReadString();
                navaid.TypeCodeStr = reader.ReadString();
                // Stored as DateTime ticks and rebuilt through Time.CreateDateTime.
                navaid.EffectiveDate = Time.CreateDateTime(reader.ReadInt64(), "Navaid.Deserialize");
                navaid.State = reader.ReadString();
                navaid.ClassCode = reader.ReadString();
                navaid.Hours = reader.ReadString();
                navaid.Elevation = reader.ReadInt32();
                navaid.MagneticVariation = reader.ReadString();
                navaid.RadioCallName = reader.ReadString();
                navaid.SimulVoiceFeature = reader.ReadBoolean();
                navaid.AutomaticVoiceId = reader.ReadBoolean();
                navaid.MonitoringCategory = reader.ReadString();
                navaid.TACANChannel = reader.ReadString();
                navaid.Frequency = reader.ReadString();
                navaid.FanMarkerType = reader.ReadString();
                navaid.FanMarkerBearing = reader.ReadString();
                navaid.ProtectedFreqAltitude = reader.ReadString();
                navaid.ZmarkerAvail = reader.ReadBoolean();
                navaid.WeatherPhoneNumber = reader.ReadString();
                navaid.FssIdent = reader.ReadString();
                navaid.FssName = reader.ReadString();
                navaid.FssHours = reader.ReadString();
                navaid.LocationID = header.LocationID;
                return navaid;
            }

            /// <summary>
            /// Writes only the fields that are not in the header; the header's own Serialize stores
            /// the rest.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(uniqueId);
                writer.Write(TypeCodeStr);
                writer.Write(EffectiveDate.Ticks);
                writer.Write(State);
                writer.Write(ClassCode);
                writer.Write(Hours);
				writer.Write(Elevation);
                writer.Write(MagneticVariation);
                writer.Write(RadioCallName);
                writer.Write(SimulVoiceFeature);
                writer.Write(AutomaticVoiceId);
                writer.Write(MonitoringCategory);
                writer.Write(TACANChannel);
                writer.Write(Frequency);
                writer.Write(FanMarkerType);
                writer.Write(FanMarkerBearing);
                writer.Write(ProtectedFreqAltitude);
                writer.Write(ZmarkerAvail);
                writer.Write(WeatherPhoneNumber);
                writer.Write(FssIdent);
                writer.Write(FssName);
                writer.Write(FssHours);
            }

			#region SearchResult
			/// <summary>
			/// Search hit for a navaid; the full record is read from the data file when it is
			/// built.
			/// </summary>
			public class SearchResult : GeoSearchable
			{
				static public SearchResult Create(Header navaid, DistanceBearing distanceDirectionTo)
				{
					return new SearchResult(navaid, distanceDirectionTo);
				}

				private NavaidInfo _navaid;
				/// <summary>
				/// This should call the overridden value ObjectName in GeoSearchable, but calling the base member object passes through the
				/// virtual indirection anyway, thus we can call it directly.
				/// </summary>
				public override string ObjectName { get { return _navaid.Name; } }
                /// <summary>
                /// The code used for matching is the facility ID, not LocationID.
                /// </summary>
                public override bool ObjectCodeMatches(string code) { return _navaid.FacilityId == code; }
                public override bool ObjectNameMatches(string name) { return _navaid.Name == name; }
                public override string ObjectCity { get { return _navaid.City; } }
                public override string ObjectState { get { return _navaid.State; } }
                /// <summary>
                /// The type is the stored type string, so ObjectsByText shows these with the VOR
                /// icon.
                /// </summary>
                public override string ObjectType { get { return _navaid.TypeCodeStr; } }
				public override string ObjectCode { get { return _navaid.FacilityId; } }
				public override Coordinate ObjectLocation { get { return _navaid.Location; } }

                /// <summary>
                /// Needs NavaidInfo.DataFile loaded, because the item is read from it here.
                /// </summary>
                public SearchResult(Header hdr, DistanceBearing distanceDirectionTo)
                {
                    _navaid = DataFile.DeserializeItem(hdr);
                    DistanceDirectionTo = distanceDirectionTo;
                }

				public NavaidInfo Navaid
				{
					get { return _navaid; }
					set { _navaid = value; }
				}
			}
			#endregion

			#region Header
	        /// <summary>
	        /// Compact searchable navaid index entry; the StaticString fields live in the shared
	        /// buffer.
	        /// </summary>
	        public struct Header : IDataFileHeader<Header, NavaidInfo>, IHasBoundingRegion, IHasByteSize
	        {
				#region Members
				public StaticString FacilityId;
				public StaticString Name;
				public StaticString City;
                public bool IsVor;
                public Coordinate Location { get; set; }
				public StaticString LocationID;
				// Note: do not alter unless you are prepared to wipe out old saved databases + UI
				// as these indexes are used to query the database.

                public int FilePosition { get; set; }
                /// <summary>
                /// Uses the name's length.
                /// </summary>
                public int IdLength { get { return Name.Length; } }

				#endregion

				#region Create & ToString
				static public Header Create(NavaidInfo info)
				{
					return new Header
					{
						FacilityId = StaticString.Create(info.FacilityId),
						Name = StaticString.Create(info.Name),
						City = StaticString.Create(info.City),
						IsVor = info.IsVor,
						Location = info.Location,
						LocationID = StaticString.Create(info.LocationID)
					};
				}

			    public override string ToString()
				{
					return "Navaid[(" + FacilityId + ") " + Name + ", " + City + ", " + Location + " @" + FilePosition + "]";
				}

                bool IDataFileHeader<Header, NavaidInfo>.IsExactIdMatch(UInt32 idCode)
			    {
			        return false;
			    }

			    /// <summary>
			    /// Same scheme as the center header: facility or location ID bytes give Exact in
			    /// id-only mode, names longer than 3 can also be Exact, and in free mode any
			    /// facility-ID or city match sets Partial.
			    /// </summary>
			    public ResultMatchType IsTextMatch(Byte[] searchText, bool idOnly)
				{
                    ResultMatchType match = ResultMatchType.None;
                    if (idOnly)
                    {
                        if (searchText == FacilityId || searchText == LocationID)
                            match = ResultMatchType.Exact;
                        if (searchText.Length > 3 && Utilities.MatchText(searchText, false, Name)>=ResultMatchType.Exact)
                            match = ResultMatchType.Exact;
                    }
                    else
                    {
                        ResultMatchType locNameMatch = Utilities.MatchText(searchText, false, Name);
                        if (locNameMatch != ResultMatchType.None)
                            match = locNameMatch;
                        if (Utilities.MatchText(searchText, false, FacilityId, City) != ResultMatchType.None)
                            match = ResultMatchType.Partial;
                    }
                    return match;
				}
				#endregion

				#region Serialization
				/// <summary>
				/// LocationID is not written; Deserialize rebuilds it from the location.
				/// </summary>
				public void Serialize(BinaryWriter writer)
				{
					FacilityId.SerializeToBinary(writer);
					Name.SerializeToBinary(writer);
                    City.SerializeToBinary(writer);
                    writer.Write(IsVor);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(FilePosition);
				}

				static public Header Deserialize(BinaryReader reader)
				{
					var hdr = new Header
					{
						FacilityId = StaticString.DeserializeFromBinary(reader),
						Name = StaticString.DeserializeFromBinary(reader),
						City = StaticString.DeserializeFromBinary(reader),
                        IsVor = reader.ReadBoolean(),
                        Location = Coordinate.FromDeserialization(reader),
                        FilePosition = reader.ReadInt32()
					};
					// The location's unique ID serves as LocationID after loading, whatever was
					// assigned when the header was created.
					hdr.LocationID = StaticString.Create(hdr.Location.GetUniqueID());
					return hdr;
				}
				#endregion

                /// <summary>
                /// 48 fixed plus characters beyond 4 per string. Example: facility 3, name 12 and
                /// city 7 characters give 48 + 0 + 8 + 3 = 59.
                /// </summary>
                public Int64 GetByteSize()
                {
                    // 12 for Already Counted + (3 SS = 4 * 12 = 48
                    Int32 byteSize = 48;
                    if (FacilityId.Length > 4)
                        byteSize += FacilityId.Length - 4;
                    if (Name.Length > 4)
                        byteSize += Name.Length - 4;
                    if (City.Length > 4)
                        byteSize += City.Length - 4;
                    return byteSize;
                }

                public GeoRectangle GetBoundingRegion()
                {
                    return new GeoRectangle(Location, Location);
                }

                public NavaidInfo DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    return NavaidInfo.Deserialize(this, reader);
                }

                public class Serializer : ISerializer<Header>
                {
                    UInt16 _serializationFormat = 1;
                    public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                    public System.IO.BinaryReader Reader { get; set; }
                    public Header Deserialize(BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }
                    public void Serialize(Header hdr, BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                }
            }
			#endregion

        }

        #endregion

        #region NavaidLayer

        /// <summary>
        /// Map layer that draws navaids from a sector tree in Vector mode, and fixes from the fix
        /// data file in any mode when they are enabled. It also answers click queries for navaids.
        /// </summary>
        public class NavaidLayer : Map.VectorLayer, AviationMap.IClickableLayer
        {
            /// <summary>
            /// Set by the ResultsType setter; while true, fixes are shown and their labels allowed
            /// at wider zoom.
            /// </summary>
            public static bool IsCurrentlySearchingForFixes = false;

            /// <summary>
            /// Indexed by the navaid type code's byte value; filled by InitIcons.
            /// </summary>
            static SKImage[] s_Icons;
            static string s_IconFolder = Constants.ImagesDir + "NavaidIcons/";

            /// <summary>
            /// Route fixes that are drawn separately and skipped in the main fix pass.
            /// </summary>
            static public List<FixInfo.SearchResult> FixesInRoute = new List<FixInfo.SearchResult>();

            static readonly iFont _font11B = _CreateFont(11);
            static readonly iFont _font12B = _CreateFont(12);
            static readonly iFont _font13B = _CreateFont(13);
            static readonly iFont _font14B = _CreateFont(14);
            static readonly iFont _font16B = _CreateFont(16);

            /// <summary>
            /// Each color is built from two color values.
            /// </summary>
            public static iColor s_TextColor = new iColor(iColors.Black, iColors.Gray_Light);
            public static iColor s_TextColorOutline = new iColor(iColors.White, iColors.Gray_Darker2);

            /// <summary>
            /// An empty name gives null, which leaves that slot of s_Icons empty.
            /// </summary>
            static SKImage _LoadIcon(string name)
            {
                if (String.IsNullOrEmpty(name))
                    return null;
                return SKImage.FromBitmap(Bitmaps.LoadFromFile(s_IconFolder + name + ".png")._sbitmap);
            }
            /// <summary>
            /// Lazy sequence; the icons load as it is enumerated.
            /// </summary>
            static IEnumerable<SKImage> _LoadIcons(params string[] names)
            {
                foreach (string name in names)
                    yield return _LoadIcon(name);
            }
            static iFont _CreateFont(float size)
            {
                return iFont.Loading.Create(size, System.Drawing.FontStyle.Bold);
            }
            /// <summary>
            /// NavaidsNear layers draw navaid IDs with an outline.
            /// </summary>
            public AviationMap.VectorLayerType MapLayerType;

            /// <summary>
            /// Area last queried from the sector tree, including its margin; pans inside it reuse
            /// the cached navaid list.
            /// </summary>
            GeoRectangle _lastQueryRectangle = new GeoRectangle();
            /// <summary>
            /// When set, this fix is drawn last with large text, and the normal fix passes skip it.
            /// </summary>
            public static FixInfo HighlightedFix;
            public static bool IsHighlightLineFromBottom = false;
            iFont _idFont = null;

            /// <summary>
            /// True while searching for fixes; otherwise it needs the fixes setting plus Vector
            /// mode, or an IFR mode zoomed out below FixSize.
            /// </summary>
            public static bool ShowFixes
            {
                get
                {
                    if (IsCurrentlySearchingForFixes ||
                        (CurrentState.Settings.ShowFixesOnMap && (
                        AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ||
                        (AviationMap.Instance.IsIFRMode && AviationMap.Instance.ZoomLevel < FixSize))))
                    {
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// 14 serves both as the icon size in pixels and as the zoom limit in ShowFixes.
            /// </summary>
            const int FixSize = 14;
            static SKImage s_FixIcon = null;
            /// <summary>
            /// Loads the icon on first use.
            /// </summary>
            static public SKImage GetFixIcon()
            {
                if (s_FixIcon == null)
                    s_FixIcon = _LoadIcon("Fix");
                return s_FixIcon;
            }
            int _lastZoomLevel = -1;
            List<NavaidStub> _navaidsInRenderedArea = new List<NavaidStub>();
            #region RenderFixes()

            /// <summary>
            /// Screen rectangles of labels already placed in this pass, used to avoid overlaps.
            /// </summary>
            List<Rectangle> _labelAreas = new List<Rectangle>();

            Rectangle _fixRect = new Rectangle(0, 0, FixSize, FixSize);
            GeoRectangle _fixQueryArea = new GeoRectangle();
            /// <summary>
            /// Zoom level of the last fix query; a change forces a new query.
            /// </summary>
            int _fixQueryZoomLevel = -1;
            /// <summary>
            /// In quick-draw mode, fix queries are held back until this time.
            /// </summary>
            Time _timeToForceNextFixQuery;
            static public bool AreFixesShown = false;
            public List<FixInfo.SearchResult> FixesFound = new List<FixInfo.SearchResult>();

            /// <summary>
            /// Draws one fix icon centred on loc and its label in one of three sizes, moving the
            /// label away from earlier ones when checkOverlap is set. Level 0 draws no label; level
            /// 3 also draws outlined text and writes to the overlay.
            /// </summary>
            void _RenderFixIcon(
                Map map,
                SKCanvas cvs,
                SKImage icon,
                Coordinate loc,
                int txtLevel,
                string id,
                bool showTextBelow,
                bool showIcon,
                int lblBoost,
                bool checkOverlap)
            {
                Size iconSize = new Size(FixSize, FixSize);
                int iconHalfSize = FixSize >> 1;
                int x, y;
                // Level 3 labels use the precise projection; lower levels use the faster one.
                if (txtLevel > 2)
                    map.Projection.CoordToScreenXY_Precise(loc, out x, out y);
                else map.Projection.CoordToScreenXY(loc, out x, out y);

                x -= iconHalfSize;
                y -= iconHalfSize;
                if (showIcon)
                {
                    _fixRect.Location = new Point(x, y);
                    cvs.DrawImage(icon, _fixRect.ToSK(), null);
                }
                if (txtLevel > 0)
                {
                    Rectangle textRect = _fixRect;
                    string txt = id;
                    iFont iFontForText;
                    // Levels 1, 2 and 3 use 11, 13 and 14 point fonts, or 12, 14 and 16 with the
                    // enlarged layout.
                    switch (txtLevel)
                    {
                        case 1: iFontForText = iFonts.IsLayoutEnlarged ? _font12B : _font11B; break;
                        case 2: iFontForText = iFonts.IsLayoutEnlarged ? _font14B : _font13B; break;
                        default: iFontForText = iFonts.IsLayoutEnlarged ? _font16B : _font14B; break;
                    }
                    iFont iFontForTest = iFontForText;

                    iFontForTest.Paint.Color = s_TextColor.SKCurrentColor;
                    Size size = iFontForTest.MeasureText(txt, 99999);
                    int vertOffset = showIcon ? 0 : 0;
                    if (txtLevel > 2)
                    {
                        // A highlighted fix moves level-3 labels down by 2 more pixels.
                        if (HighlightedFix != null)
                            vertOffset += 2;
                    }
                    vertOffset += lblBoost;

                    // A label below starts 3 pixels above the icon's bottom edge plus the offset;
                    // a label above sits one pixel above the icon top.
                    if (showTextBelow)
                        textRect.Y += iconSize.Height-3 + vertOffset;
                    else textRect.Y -= size.Height + 1 + vertOffset;
                    // Centres the label horizontally under the icon.
                    textRect.X += (iconSize.Width - size.Width) / 2;
                    textRect.Size = new Size(size.Width + 2, size.Height);

                    if (checkOverlap)
                    {
                        // Up to four moves against the first overlapping label: to its other side
                        // vertically, then horizontally, then the opposite vertical, then the
                        // opposite horizontal. After that the label stays where it is.
                        bool bumped = true;
                        int bumpedCount = 0;
                        bool bumpedLeft = true;
                        while (bumped)
                        {
                            bumpedCount++;
                            bumped = false;
                            foreach (Rectangle lr in _labelAreas)
                            {
                                if (lr.IntersectsWith(textRect))
                                {
                                    bumped = true;
                                    if (bumpedCount <= 1)
                                    {
                                        // Shift the label up or down
                                        if (showTextBelow)
                                            textRect.Y = lr.Bottom + 1;
                                        else textRect.Y = lr.Top - (textRect.Height + 1);
                                        break;
                                    }
                                    else if (bumpedCount == 2)
                                    {
                                        // Shift the label right or left
                                        bumpedLeft = textRect.X > lr.X;
                                        if (bumpedLeft)
                                            textRect.X = lr.Right + 1;
                                        else textRect.X = lr.X - (textRect.Width + 1);
                                        break;
                                    }

                                    else if (bumpedCount == 3)
                                    {
                                        // Shift the label up or down, other than first time
                                        if (!showTextBelow)
                                            textRect.Y = lr.Bottom + 1;
                                        else textRect.Y = lr.Top - (textRect.Height + 1);
                                        break;
                                    }
                                    else if (bumpedCount == 4)
                                    {
                                        // Shift the label right or left, other than first time
                                        if (!bumpedLeft)
                                            textRect.X = lr.Right + 1;
                                        else textRect.X = lr.X - (textRect.Width + 1);
                                        break;
                                    }
                                    // A fifth overlap ends the search and the label keeps its
                                    // current place.
                                    bumped = false;
                                    break;
                                }
                            }
                        }
                    }
                    // Recorded even when the text is not drawn, so later labels still avoid this
                    // spot.
                    _labelAreas.Add(textRect);

                    // Skips the text if the route layer already drew this ID.
                    if (lorriRo.MapLayers.RouteLayer.FixIdsRendered.Contains(txt))
                        return;
                    // Level 3 text is drawn outlined on the base canvas and also on the
                    // transparent overlay.
                    if (txtLevel > 2)
                    {
                        iFont.Drawing.DrawTextOutlined(txt, iFontForTest, map.ImageManager.BaseCanvas, s_TextColor, s_TextColorOutline, textRect.X, textRect.Y, 2, 1, false);
                        iFont.Drawing.DrawText(txt, iFontForTest, map.TransOverlay.Bitmap.GetCanvas(), s_TextColor, textRect.X, textRect.Y, 1);
                    }
                    else
                    {
                        // Plain text drawing needs a baseline, so the font's vertical offset is
                        // added to the rectangle top.
                        float yx = textRect.Y + iFontForTest.YOffset+0.4f;
                        cvs.DrawText(txt, textRect.X, yx, iFontForTest.Paint);
                    }
                }
            }

            /// <summary>
            /// Always draws at level 3 with a 4-pixel boost and no overlap check; the label goes
            /// above when IsHighlightLineFromBottom is set.
            /// </summary>
            private void _RenderHighlightedFix(Map map)
            {
                if (HighlightedFix != null)
                {
                    _RenderFixIcon(map, map.ImageManager.BaseCanvas._SKCanvas, s_FixIcon, HighlightedFix.Location, 3, (string)HighlightedFix.FixName, !IsHighlightLineFromBottom, true, 4, false);
                }
            }
            /// <summary>
            /// Records whether fixes were shown so search and hit-testing code can check
            /// AreFixesShown.
            /// </summary>
            private bool _RenderFixes(Map map)
            {
                if (!ShowFixes)
                {
                    AreFixesShown = false;
                    return false;
                }
                AreFixesShown = _RenderFixes(map, false, ref FixesFound);
                return AreFixesShown;
            }
            /// <summary>
            /// Only five-character fix names are kept by the area query.
            /// </summary>
            private bool _IsFixLegit(FixInfo.Header fix)
            {
                if (fix.FixName.Length == 5)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Decides zoom-dependent icon and label levels, requeries the main fix list when the
            /// view leaves the padded area, and draws directly or through a GL render task. A
            /// non-main list (route fixes) gets larger limits and boosted labels.
            /// </summary>
            private bool _RenderFixes(Map map, bool isDeferred, ref List<FixInfo.SearchResult> fixes)
            {
                // Nothing is drawn while a traffic report is selected.
                if (lorriRo.Adsb.Messages.TrafficReport.SelectedReport != null)
                    return false;

                // Compares references to tell the main list from the route list, which callers
                // pass by ref.
                bool isMainFixList = fixes == FixesFound;
                float extraDetailModeCoverage = CurrentState.App.GetScreenCoverageOfAirportDiagram();
                float minCoverageAllowed = Constants.IsCompactLayout ? 1.5f : 0.9f; // 9 or 16 will never trigger
                bool extraFixAmountMode = extraDetailModeCoverage > minCoverageAllowed;
                // The extra-fix plate mode needs the airport diagram coverage above the layout's
                // threshold and a plate showing.
                bool enlargeFixesForPlateDrawing = extraFixAmountMode && Charts.Controller.ActiveLayer.IsShowingPlate && CurrentState.App.GetScreenCoverageOfAirportDiagram() > minCoverageAllowed;

                #region Fix icon and ID Text output based on zoom level...

                // Minimum ScaleEquiv for icons: 14000 with dense airport diagram coverage, 7000
                // while the image layer renders, otherwise 300.
                int minScaleEquivForIcon = extraFixAmountMode ? 14000 : MapLayers.ImageLayer.IsInstanceRendering ? 7000 : 300;
                int maxScaleEquivForIcon = Constants.IsCompactLayout ? 420000 : 420000;
                // Route fixes may draw zoomed out 7 times farther: 420000 × 7 = 2940000.
                if (!isMainFixList)		// non-main fixes are used for highlighted routes, thus only a few points
                    maxScaleEquivForIcon *= 7;

                // Quick draw shrinks the main limit to 9/16: 420000 gives 236250.
                if (map.QuickDrawMode && isMainFixList)
                    maxScaleEquivForIcon = (maxScaleEquivForIcon * 9) >> 4;

                if (map.MapInfo.ScaleEquiv > maxScaleEquivForIcon || map.MapInfo.ScaleEquiv < minScaleEquivForIcon || !NavDB.FixInfo.DataFile.IsEnabled)
                {
                    AreFixesShown = false;
                    return false;
                }

                int textDisplayLevel = 0;
                int maxScaleForTxtLevel1 = Constants.IsCompactLayout ? 260000 : 260000;
                // Searching for fixes raises the level-1 text limit by half: 260000 gives 390000.
                if (IsCurrentlySearchingForFixes)
                    maxScaleForTxtLevel1 = (maxScaleForTxtLevel1 * 3) >> 1;


                GeoRectangle mbr = map.MapInfo.GeoPoly.GeoMbr;

                // Cap on a main fix query; a full result is treated as a dense area below.
                int fixesToReturnIfFiltered = Constants.IsCompactLayout ? 70 : 120;
                if (isMainFixList)
                {
                    // don't allow the query area to change constantly... make it substantially different before re-query'ing

                    if ((map.QuickDrawMode == false || Time.ApplicationTime > _timeToForceNextFixQuery) &&
                        (!_fixQueryArea.Contains(mbr) || _fixQueryZoomLevel != map.MapInfo.ZoomLevel))
                    {
                        // The next forced requery is allowed 3 seconds later.
                        _timeToForceNextFixQuery = Time.ApplicationTime + Time.FromSeconds(3);

                        _fixQueryZoomLevel = map.MapInfo.ZoomLevel;
                        // Pads the view by 1 << 14 base units on every side, so small pans stay
                        // inside the queried area.
                        Coordinate min = Coordinate.FromBaseUnits(mbr.MinCoordinate.Latitude.BaseUnits - (1 << 14), mbr.MinCoordinate.Longitude.BaseUnits - (1 << 14));
                        Coordinate max = Coordinate.FromBaseUnits(mbr.MaxCoordinate.Latitude.BaseUnits + (1 << 14), mbr.MaxCoordinate.Longitude.BaseUnits + (1 << 14));
                        _fixQueryArea = new GeoRectangle(min, max);
                        // The query replaces the list through the ref parameter, which is
                        // FixesFound on this path.
                        fixes = FixInfo.DataFile.FindByArea<FixInfo.SearchResult>(_fixQueryArea, _IsFixLegit, fixesToReturnIfFiltered, FixInfo.SearchResult.Create);
                    }
                }
                else if (ShowFixes)     // highlight for route fix list, it's a secondary fixes collection
                {
                    // Route fixes while fixes are shown: text limit × 3/2, so 390000.
                    maxScaleForTxtLevel1 = (maxScaleForTxtLevel1 * 3) >> 1;
                }
                else
                {
                    // Route fixes with fixes hidden: text limit × 3/8, so 97500.
                    maxScaleForTxtLevel1 = (maxScaleForTxtLevel1 * 3) >> 3;                 // Only Wpts in my flight route
                }

                int maxShowableFixesInTxtLevelOne = Constants.IsCompactLayout ? 20 : 40;
                // More than 20 (compact) or 40 fixes turns off text at every level.
                if (fixes.Count > maxShowableFixesInTxtLevelOne)
                    maxScaleForTxtLevel1 = 0;
                if (enlargeFixesForPlateDrawing)
                    maxScaleForTxtLevel1 = (maxScaleForTxtLevel1 * 5) >> 4;

                // Labels are off in quick draw. Level 1 needs the scale below the text limit;
                // level 2 below the high-detail limit (60000 for the main list); level 3 below the
                // mid limit (25000) or with diagram coverage over 0.07.
                if (!map.QuickDrawMode && map.MapInfo.ScaleEquiv < maxScaleForTxtLevel1 && (!extraFixAmountMode || enlargeFixesForPlateDrawing))
                {
                    int showHiRezFixText_MaxScale = isMainFixList ? 60000 : 200000;
                    int showMidRezFixText_MaxScale = isMainFixList ? 25000 : showHiRezFixText_MaxScale;

                    // IFR and plate drawing raise the main high and mid limits to 90000.
                    if (enlargeFixesForPlateDrawing || AviationMap.Instance.IsIFRMode)
                    {
                        showHiRezFixText_MaxScale = isMainFixList ? 90000 : 200000;
                        showMidRezFixText_MaxScale = showHiRezFixText_MaxScale;
                    }

                    textDisplayLevel++;
                    if (map.MapInfo.ScaleEquiv < showHiRezFixText_MaxScale)
                    {
                        textDisplayLevel++;
                        if (extraDetailModeCoverage > 0.07f || map.MapInfo.ScaleEquiv < showMidRezFixText_MaxScale)
                            textDisplayLevel++;
                    }
                }

                // A filtered query that comes back full means the area is dense with fixes
                if (fixes.Count >= fixesToReturnIfFiltered)
                {
                    // A full fix query shrinks the icon limit to 11/16 and rechecks it: 420000
                    // gives 288750.
                    maxScaleEquivForIcon = (maxScaleEquivForIcon * 11) >> 4;      // 11/16 = 69% zoomed out to prevent extreme situations with large number of fixes
                    if (map.MapInfo.ScaleEquiv > maxScaleEquivForIcon || map.MapInfo.ScaleEquiv < minScaleEquivForIcon || !NavDB.FixInfo.DataFile.IsEnabled)
                    {
                        AreFixesShown = false;
                        return false;
                    }
                }

                #endregion

                if (fixes != null)
                {
                    bool renderIcons = true;
                    int lblBoost = 0;
                    if (!isMainFixList)
                    {
                        // Route fixes draw text 7 pixels farther out, and at level 3 whenever text
                        // is on.
                        lblBoost = 7;
                        if (textDisplayLevel > 0)
                            textDisplayLevel = 3;
                    }

                    // While context options for a selected route waypoint are open, route fixes
                    // are not drawn.
                    if (UI.Instance.AreContextOptionsShowing && !isMainFixList)
                    {
                        if (CurrentState.FlightPlan.Route.SelectedWaypoint != null)
                            return false;
                    }

                    if (IsGLEnabled && !isDeferred)
                    {
                        // The list is captured in a local before it goes into the deferred lambda,
                        // because a ref parameter cannot be captured by a lambda.
                        var fx = fixes;
                        AddRenderTask("Nav-Fixes", null, () =>
                        { _2RenderFixes(map, textDisplayLevel, fx, isMainFixList, renderIcons, lblBoost); });
                    }
                    else _2RenderFixes(map, textDisplayLevel, fixes, isMainFixList, renderIcons, lblBoost);

                    return true;
                }
                return false;
            }

            /// <summary>
            /// Clears the label rectangles and draws each fix except the highlighted one and, in
            /// the main pass, those already in the route.
            /// </summary>
            private void _2RenderFixes(Map map, int textDisplayLevel, List<FixInfo.SearchResult> fixes, bool isMainFixList, bool renderIcons, int lblBoost)
            {
                // Overlap avoidance runs only for 40 or fewer fixes, since each label checks every
                // earlier one.
                bool checkForOverlappingLabel = fixes.Count <= 40;

                _labelAreas.Clear();
                int fixesRendered = 0;
                var cvs = map.ImageManager.BaseCanvas._SKCanvas;
                // Draw fixes after routes to allow the fixes to have an outline drawn over the dashing
                foreach (FixInfo.SearchResult sr in fixes)
                {
                    if (HighlightedFix != null)
                        if (sr.Fix.FixName == HighlightedFix.FixName)
                            continue;

                    // when drawing all fixes, don't draw the route fixes again
                    if (isMainFixList)
                    {
                        if (FixesInRoute.Count > 0)
                        {
                            bool match = false;
                            foreach (FixInfo.SearchResult fir in FixesInRoute)
                            {
                                if (fir.Fix.FixName == sr.Fix.FixName)
                                    match = true;
                            }
                            if (match)
                                continue;
                        }
                    }
                    fixesRendered++;
                    _RenderFixIcon(
                        map,
                        cvs,
                        s_FixIcon, sr.Fix.Location, textDisplayLevel, sr.Fix.FixName, true, renderIcons, lblBoost, checkForOverlappingLabel);

                }
            }

            /// <summary>
            /// Registered as a deferred draw action, so route fixes draw after the main map
            /// content.
            /// </summary>
            private void _DeferredRenderRouteFixes()
            {
                _RenderFixes(Map.Instance, true, ref FixesInRoute);
            }
            #endregion

            #region RENDER - The one that should be invoked ONLY by the VectorLayer code.

            /// <summary>
            /// Loads the shared navaid sector tree once for all instances and records this layer as
            /// Instance.
            /// </summary>
            public NavaidLayer(AviationMap.VectorLayerType layerType) : base(Map.VectorLayer.Type.Navaids)
            {
                MapLayerType = layerType;
                MeasureRenderTime = true;
                Instance = this;
                // Static, so later layers reuse the loaded tree.
                if (NavaidsData == null)
                {
                    string navaidStr = Constants.DataDir + "Navaids.STR";
                    NavaidsData = lorriRo.Data.SectorTree<NavaidStub>.CreateFromFile("Navaids", navaidStr, new NavaidSerializer(), false);
                }
                Enabled = true;

                InitIcons();
            }

            /// <summary>
            /// Reset by every Render, so it points at the last layer that drew.
            /// </summary>
            public static NavaidLayer Instance { get; private set; }

            public static void InitIcons()
            {
                if (s_Icons == null)
                {
                    // The order matches the type code indexes: slot 0 is empty, then VOR, VORDME,
                    // VORTAC and NDB.
                    s_Icons = new List<SKImage>(_LoadIcons("", "VOR", "VORDME", "VORTAC", "NDB")).ToArray();
                    s_FixIcon = GetFixIcon();
                }
            }
            /// <summary>
            /// Fixes are handled first in every mode; navaids are drawn only in Vector mode, above
            /// a minimum scale, and only when the sector tree loaded cleanly.
            /// </summary>
            public override void Render(Map map)
            {
                Instance = this;

                bool didRender = _RenderFixes(map);
                if (!didRender && !map.QuickDrawMode)
                {
                    AreFixesShown = false;
                }

                if (FixesInRoute.Count > 0)
                {
                    // Adds a handler to the map's deferred action on every render in which route
                    // fixes exist.
                    map.DeferredDrawAction += _DeferredRenderRouteFixes;
                }
                if (HighlightedFix != null)
                {
                    map.DeferredDrawAction += () => _RenderHighlightedFix(map);
                }

                if (NavaidsData.IsCorrupt)
                    return;

                if (AviationMap.Instance.MapModeType != AviationMap.ModeType.Vector)
                    return;

                // Navaids need ScaleEquiv of at least 14000 with the airport diagram covering more
                // than half the screen, 7000 while the image layer renders, and 3000 otherwise.
                int minScaleEquivToRender = CurrentState.App.GetScreenCoverageOfAirportDiagram() > 0.5f ? 14000 : MapLayers.ImageLayer.IsInstanceRendering ? 7000 : 3000;
                if (map.MapInfo.ScaleEquiv < minScaleEquivToRender)
                    return;

                int zoomLevel = map.MapInfo.ZoomLevel;
                // Quick draw reuses the last navaid list; a full draw requeries when the view
                // leaves the padded rectangle or the zoom changes.
                if (map.QuickDrawMode == false)
                {
                    var navaidMbr = map.MapInfo.GeoPoly.GeoMbr;
                    if (!_lastQueryRectangle.Encloses(navaidMbr) || zoomLevel != _lastZoomLevel)
                    {
                        var mbr = map.MapInfo.GeoPoly.GeoMbr;
                        // Padding is 1/32 of the view's span on each axis. Example: a 64000-unit
                        // span gives 2000 units per side.
                        Coordinate1 lat = Coordinate1.FromBaseUnits((mbr.MaxCoordinate.Latitude.BaseUnits - mbr.MinCoordinate.Latitude.BaseUnits) >> 5);
                        Coordinate1 lon = Coordinate1.FromBaseUnits((mbr.MaxCoordinate.Longitude.BaseUnits - mbr.MinCoordinate.Longitude.BaseUnits) >> 5);
                        _lastQueryRectangle = new GeoRectangle(new Coordinate(
                            (navaidMbr.MinCoordinate.Latitude - lat), (navaidMbr.MinCoordinate.Longitude - lon)),
                            new Coordinate((navaidMbr.MaxCoordinate.Latitude + lat), (navaidMbr.MaxCoordinate.Longitude + lon)));

                        NavaidsData.Search(_lastQueryRectangle, ref _navaidsInRenderedArea);
                    }
                }
                _lastZoomLevel = zoomLevel;

                if (_navaidsInRenderedArea.Count > 0)
                {
                    // IDs are drawn between ScaleEquiv 24000 and 250000; NDB IDs only below
                    // 120000.
                    bool showTxtID = map.MapInfo.ScaleEquiv < 250000 && map.MapInfo.ScaleEquiv > 24000;
                    bool showTxtNDB = showTxtID && map.MapInfo.ScaleEquiv < 120000;
                    bool isTxtOutlined = MapLayerType == AviationMap.VectorLayerType.NavaidsNear;

                    if (showTxtID)
                    {
                        int fontSize;
                        // The size comes from MinMax with bounds 11 and 40 (enlarged) or 9 and 40
                        // of 1200000 or 1000000 divided by Scale, then scaled by the button font
                        // factor. The font is rebuilt only when the size changes.
                        if (iFonts.IsLayoutEnlarged)
                            fontSize = MathUtil.MinMax(11, 40, Convert.ToInt32(1200000 / map.MapInfo.Scale));
                        else fontSize = MathUtil.MinMax(9, 40, Convert.ToInt32(1000000 / map.MapInfo.Scale));

                        fontSize = (int)Math.Round(fontSize * iFonts.ButtonFontSizeFactor);
                        if ((_idFont == null) || (_idFont.Size != fontSize))
                        {
                            _idFont = iFont.Loading.GetOrCreate("Tahoma", fontSize, System.Drawing.FontStyle.Bold);
                        }
                    }
                    if (IsGLEnabled)
                        AddRenderTask("Navaids", null, () => { _Render(map, showTxtID, showTxtNDB, isTxtOutlined); });
                    else _Render(map, showTxtID, showTxtNDB, isTxtOutlined);
                }
            }
            /// <summary>
            /// Draws every cached navaid as a 24-pixel icon centred on its position, with its ID in
            /// parentheses underneath when allowed.
            /// </summary>
            void _Render(Map map, bool showTxtID, bool showTxtNDB, bool isTxtOutlined)
            {
                MapProjection projection = map.Projection;
                SKCanvas cvs = map.ImageManager.BaseCanvas;

                // Scale bigger than approx est (from ft/pixel calc), force perspective into loop
                bool perspectiveWasLost = map.MapInfo.Scale > 12000;

                foreach (NavaidStub navaid in _navaidsInRenderedArea)
                {
                    int x, y;
                    // Above a Scale of 12000 the faster projection is used.
                    if (perspectiveWasLost)
                        projection.CoordToScreenXY(navaid.Location, out x, out y);
                    else
                    {
                        Coordinate coord = navaid.Location;
                        projection.CoordToScreenXY_Precise(coord, out x, out y);
                    }
                    Point ptNavaid = new Point(x, y);
                    // A null icon (type slot 0) skips both the icon and the label.
                    SKImage icon = s_Icons[(byte)navaid.TypeCode];
                    if (icon != null)
                    {
                        Size sizeIcon = new Size(24, 24);
                        int halfSize = sizeIcon.Width >> 1;
                        ptNavaid.X -= halfSize;
                        ptNavaid.Y -= halfSize;

                        Rectangle rect = new Rectangle(ptNavaid.X, ptNavaid.Y, sizeIcon.Width, sizeIcon.Height);
                        cvs.DrawImage(icon, rect.ToSK(), null);

                        if (showTxtID && (navaid.TypeCode != NavaidType.NDB || showTxtNDB))
                        {
                            string idText = '(' + navaid.ID + ')';

                            rect.Y += sizeIcon.Height;
                            Size size = _idFont.MeasureText(idText, 99999);

                            // Centres the label under the icon; the box gets 10 pixels of extra
                            // width and 5 of extra height.
                            rect.X += (sizeIcon.Width - size.Width) / 2;
                            rect.Size = new Size(size.Width + 10, size.Height + 5);

                            if (isTxtOutlined)
                            {
                                iFont.Drawing.DrawTextOutlined(idText, _idFont, cvs, s_TextColor, s_TextColorOutline, rect.X, rect.Y, 2, 1, false);
                            }
                            else
                            {
                                iFont.Drawing.DrawText(idText, _idFont, cvs, s_TextColor, rect, 1);
                            }
                        }
                    }
                }
            }
            #endregion RENDER

            #region IClickableLayer Members

            public bool HasMetaData { get { return true; } }
            List<NavaidStub> _itemsFoundInClickableLayer = new List<NavaidStub>();
            /// <summary>
            /// Returns every navaid in the area as a clickable result, using the shared found-items
            /// list under Lock.Execute.
            /// </summary>
            public MetaDataResult.List GetMetaData(GeoRectangle area)
            {
                MetaDataResult.List results = new MetaDataResult.List(this);

                Lock.Execute(_itemsFoundInClickableLayer, "ObstrLayer.GetMetaData.Area", () =>
                {
                    NavaidsData.Search(area, ref _itemsFoundInClickableLayer);

                    results.Layer = this;
                    foreach (NavaidStub navaid in _itemsFoundInClickableLayer)
                    {
                        MetaDataResult result = new MetaDataResult();
                        result.Item = navaid;
                        result.IntersectionPoint = navaid.Location;
                        results.AddResult(result);
                    }
                }, 300);

                return results;

            }
            /// <summary>
            /// Candidates from the sector tree are kept only when |A·lon − lat + C| is within the
            /// calculator's scaled maximum, i.e. close enough to the line in base units.
            /// </summary>
            public MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
            {
                MetaDataResult.List results = new MetaDataResult.List(this);

                Lock.Execute(_itemsFoundInClickableLayer, "ObstrLayer.GetMetaData.DFL", () =>
                {
                    NavaidsData.Search(dfl, ref _itemsFoundInClickableLayer);

                    results.Layer = this;
                    foreach (NavaidStub navaid in _itemsFoundInClickableLayer)
                    {
                        Coordinate coord = navaid.Location;
                        long yCalcValue = (long)(dfl.A * coord.Longitude.BaseUnits) - coord.Latitude.BaseUnits + dfl.C;
                        if (yCalcValue < 0) yCalcValue = -yCalcValue;
                        if (yCalcValue > dfl.ScaledMaxUnitsFromLine)
                            continue;

                        MetaDataResult result = new MetaDataResult();
                        result.Item = navaid;
                        result.IntersectionPoint = coord;
                        results.AddResult(result);
                    }
                }, 300);
                return results;
            }

            #endregion
            /// <summary>
            /// Shared sector tree of navaid stubs, loaded once by the first layer.
            /// </summary>
            public static SectorTree<NavaidStub> NavaidsData;

            #region NavaidSerializer - Called by Sector tree--- do not put in Navaids!!! SER error!!!

            public class NavaidSerializer : ISerializer<NavaidStub>
            {
                UInt16 _serializationFormat = 1;
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                public System.IO.BinaryReader Reader { get; set; }
                public NavaidStub Deserialize(BinaryReader reader)
                {
                    return NavaidStub.Deserialize(reader);
                }

                public void Serialize(NavaidStub navaid, BinaryWriter writer)
                {
                    navaid.Serialize(writer);
                }
            }

            #endregion
        }
        #endregion

        #region NavaidStub
        /// <summary>
        /// A stub for the navaid and fix types.	
        /// </summary>
        public class NavaidStub : IHasBoundingRegion, IHasByteSize, IDisposable, IIsDisposed
        {
            /// <summary>
            /// Minimal navaid record for map drawing: ID, type and location only.
            /// </summary>
            public string ID;
            public NavaidType TypeCode;
            public Coordinate Location;
            
            GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return new GeoRectangle(Location, Location); }
            /// <summary>
            /// Example: a three-character ID gives 20 + 6 = 26.
            /// </summary>
            Int64 IHasByteSize.GetByteSize() { return 20 + (2 * ID.Length); }
            /// <summary>
            /// Holds no resources; disposal does nothing and IsDisposed is always false.
            /// </summary>
            public void Dispose()
            {
            }
            public bool IsDisposed { get { return false; } }
            /// <summary>
            /// ID, type byte and location, read back in the same order by Deserialize.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(ID);
                writer.Write((byte)TypeCode);
                Location.SerializeBaseUnits(writer);
            }

            static public NavaidStub Deserialize(BinaryReader reader)
            {
                return new NavaidStub
                {
                    ID = reader.ReadString(),
                    TypeCode = (NavaidType)reader.ReadByte(),
                    Location = Coordinate.FromDeserialization(reader)
                };
            }

            /// <summary>
            /// This class is nested as an optimization.  It prevents the object graph from visiting
            /// outside this assembly.
            /// </summary>
            public class SectorSerializer : ISerializer<NavaidStub>
            {
                UInt16 _serializationFormat = 1;
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                public System.IO.BinaryReader Reader { get; set; }
                public NavaidStub Deserialize(BinaryReader reader)
                {
                    return NavaidStub.Deserialize(reader);
                }

                public void Serialize(NavaidStub navaid, BinaryWriter writer)
                {
                    navaid.Serialize(writer);
                }
            }
        }
        #endregion

        #region StaticString

        /// <summary>
        /// A 32-bit handle into one shared native byte buffer: the high 8 bits hold the length and
        /// the low 24 bits the start offset. Characters are stored as single bytes and each string
        /// takes its length rounded up to 4 bytes.
        /// </summary>
        public struct StaticString
        {
			static bool s_IsInitialized = false;
			public unsafe static byte* CharBuffer;
            /// <summary>
            /// Starting size of 1 MB; _AllocateMoreSpace grows it by another 1 MB at a time.
            /// </summary>
            static int CharBufferLength = 1024 * 1024;
            /// <summary>
            /// Next free byte in CharBuffer; strings are appended and never freed.
            /// </summary>
            public static int s_NextBufferIndex = 0;
            /// <summary>
            /// Lengths of the first MatchListSize strings in creation order, which _FindMatchIndex
            /// walks to locate earlier strings.
            /// </summary>
            static byte[] s_Lengths = new byte[MatchListSize];
            static int s_NumberOfValues = 0;
            const int MatchListSize = 69000;
            static int s_LastMatchIndex = 0;
            static int s_LastMatchCharIndex = 0;
            static bool s_IsMatchingEnabled = false;
            /// <summary>
            /// Matching turns on only after more than MatchListSize bytes are in use; until then
            /// every string gets its own allocation.
            /// </summary>
            public static void EnableMatching(bool enable)
            {
                s_IsMatchingEnabled = enable && s_NextBufferIndex > MatchListSize;
            }

			/// <summary>
			/// Null and Empty are the same value, 0, so an empty string cannot be told apart from a
			/// null one.
			/// </summary>
			public static StaticString Null { get { return Empty; } }
            public static StaticString Empty { get { return new StaticString(); } }
			/// <summary>
			/// Example: a 5-character string at offset 1000 is (5 &lt;&lt; 24) + 1000.
			/// </summary>
			public uint _value;
            public int StartIndex { get { return (int)(_value & 0xFFFFFF);  } }
            public int Length { get { return (int) (_value >> 24); } }
            public Boolean IsNull { get { return _value == 0; } }
            public Boolean IsValid { get { return _value != 0; } }

            public static int s_failedMatchCount = 0;
            public static int s_successfulMatchCount = 0;
            /// <summary>
            /// Compares length first, then each char against the stored byte.
            /// </summary>
            public unsafe bool Matches(string strValue)
            {
                if (strValue == null || strValue.Length != Length)
                    return false;
                int charIndex = StartIndex;
                foreach (char c in strValue)
                {
                    char charAt = (char)(CharBuffer[charIndex++]); 
                    if (c != charAt)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// True when every byte of strValue equals the byte at the same offset from StartIndex.
            /// </summary>
            public unsafe bool StartsWith(byte[] strValue)
            {
                int charIndex = StartIndex;
                foreach (byte b in strValue)
                {
                    byte charAt = (CharBuffer[charIndex++]);
                    if (b != charAt)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Reads a length byte and then whole uints, length rounded up to 4 bytes, straight
            /// into the buffer. Example: length 5 reads 2 uints, 8 bytes. With matching on, the
            /// bytes are only scratch and the string is interned through Create; otherwise the
            /// buffer index advances past them.
            /// </summary>
            public static unsafe StaticString DeserializeFromBinary(BinaryReader reader)
            {
                byte length = reader.ReadByte();
                int uintLength = length;
                StaticString result = new StaticString();
                int endOfString = s_NextBufferIndex;
                result._value = (uint)(((uintLength) << 24) + endOfString);

                int numberOfUints = (uintLength + 3) >> 2;
                int numberOfBytes = numberOfUints << 2;    // the processor can take up to 2^2 = 4 bytes at a time
                // Running out grows the buffer first and recomputes the handle for the new
                // position.
                if (s_NextBufferIndex + numberOfBytes >= CharBufferLength)
                {
                    result._AllocateMoreSpace();
                    endOfString = s_NextBufferIndex;
                    result._value = (uint)(((uintLength) << 24) + endOfString);
                }
                uint* charBuffer = (uint*)(CharBuffer + endOfString);
                while (numberOfUints > 0)
                {
                    *charBuffer = reader.ReadUInt32();
                    charBuffer++;
                    numberOfUints--;
                }
                if (s_IsMatchingEnabled || s_NextBufferIndex > CharBufferLength)
                    result = StaticString.Create(result.StringValue);
                else
                {
                    // Only this branch keeps the bytes; the matching branch reuses them as scratch
                    // space for the next string.
                    s_NextBufferIndex += numberOfBytes;
                    if (s_NumberOfValues < MatchListSize)
                    {
                        s_Lengths[s_NumberOfValues] = length;
                        s_NumberOfValues++;
                    }
                }

                return result;
            }

            /// <summary>
            /// The inverse of DeserializeFromBinary: a length byte, then whole uints, so padding
            /// bytes are written too.
            /// </summary>
            public unsafe void SerializeToBinary(BinaryWriter writer)
            {
                writer.Write((byte) Length);
                int numberOfUints = (Length + 3) >> 2;
                uint* charBuffer = (uint*)(CharBuffer + StartIndex);
                while (numberOfUints > 0)
                {
                    uint aUint = *charBuffer;
                    writer.Write(aUint);
                    charBuffer++;
                    numberOfUints--;
                }
            }

			/// <summary>
			/// Allocates and locks the native buffer once, with 100 spare bytes past its nominal
			/// length.
			/// </summary>
			public static unsafe void Initialize()
			{
                if (!s_IsInitialized)
                {
                    CharBuffer = (byte*)Platform.MemoryManager.VirtualAllocAndLockWrap(CharBufferLength + 100, "StaticString.Init");
                    s_IsInitialized = true;
                }
			}

			/// <summary>
			/// null or "" gives the 0 handle; otherwise the string is either looked up in existing
			/// storage (with matching on) or appended.
			/// </summary>
			public static StaticString Create(String value)
			{
                if (!s_IsInitialized)
                    Initialize();

				if (value == null || value == "")
					return new StaticString();

				if (s_IsMatchingEnabled)
					return FindMatchOrCreate(value);

				return _Create(value);
			}

			/// <summary>
			/// Records the length when the match list still has room, so later matching can walk
			/// past this string.
			/// </summary>
			private static StaticString _Create(String value)
			{
				StaticString result = new StaticString();
				result._Allocate(value);
				if (s_NumberOfValues < MatchListSize)
				{
					s_Lengths[s_NumberOfValues] = (byte)value.Length;
					s_NumberOfValues++;
				}
				return result;
			}

			/// At it's current state, we save a ton of space and maybe 200 ms in setup time by allowing data to be held in the existing array.
			public static StaticString FindMatchOrCreate(String value)
            {
                // Searches from the last match to the end of the list, then from the start up to
                // that point; only when both miss is a new copy appended.
                Byte[] valBytes = ConvertStringToByteArray(value);
                StaticString ss;
                int startLastIndex = s_LastMatchIndex;
                if (!_FindMatchIndex(s_NumberOfValues, valBytes, out ss))
                {
                    s_LastMatchIndex = 0;
                    s_LastMatchCharIndex = 0;
                    if (startLastIndex == 0 || !_FindMatchIndex(startLastIndex, valBytes, out ss))
                    {
                        s_failedMatchCount++;
                        ss = _Create(value);
                    }
                }
                return ss;
            }

			/// <summary>
			/// Walks the recorded lengths from the last match index, moving charIndex by each
			/// string's rounded size. This assumes the recorded strings sit back to back from
			/// offset 0 in creation order. value must be non-empty; Create guarantees that.
			/// </summary>
			private static unsafe bool _FindMatchIndex(int maxMatchIndex, byte[] value, out StaticString ss)
			{
				int maxMatchChar = value.Length;
				int charIndex = s_LastMatchCharIndex;
				for (int matchIndex = s_LastMatchIndex; matchIndex < maxMatchIndex; matchIndex++)
				{
					int length = s_Lengths[matchIndex];
					if (length == maxMatchChar && CharBuffer[charIndex] == value[0])			// Initial char match, go through the whole thing
					{
						bool match = true;
						for (int i = 1; i < maxMatchChar; i++)
						{
							if (CharBuffer[charIndex + i] != value[i])
							{
								match = false;
								break;
							}
						}
						if (match)
                        {
                            s_successfulMatchCount++;
                            s_LastMatchIndex = matchIndex;
                            s_LastMatchCharIndex = charIndex;
							ss = new StaticString { _value = (uint)((maxMatchChar << 24) + charIndex) };
							return true;
						}
					}
					// Rounds up to 4. Example: length 5 moves 8, length 4 moves 4, length 0 moves
					// 0.
					int increment = (length + 3);
					increment = increment >> 2;
					increment = increment << 2;
					charIndex = charIndex + increment;
				}
                // A miss resets the resume point so the next search starts from the top.
                s_LastMatchIndex = 0;
                s_LastMatchCharIndex = 0;
				ss = new StaticString { };
				return false;
			}

			/// <summary>
			/// We don't use C#'s ANSI/UTF8 conversion, because this was the fastest way to do it
			/// </summary>
			public static Byte[] ConvertStringToByteArray(String text)
			{
				// Each char is cast to a byte, so characters above 255 keep only their low byte.
				Byte[] bytes = new Byte[text.Length];
				int i = 0;
				foreach (char c in text)
				{
					bytes[i] = (Byte)c;
					i++;
				}

				return bytes;
			}

            /// <summary>
            /// Reads up to four bytes, low byte first, as characters; the length is found by
            /// checking how many high bytes are zero. Example: 0x00434241 gives "ABC", and 0 gives
            /// "".
            /// </summary>
            public static String ConvertUint32ToString(uint data)
            {
                if (data == 0)
                    return "";

                int len = 4;
                uint max = 0x00FFFFFF;
                while (data <= max)
                {
                    len--;
                    max = max >> 8;
                    if (len == 0)
                        return "";
                }

                char[] buf = new char[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = (char)(data & 0x000000FF);
                    data = data >> 8;
                }

                return new string(buf);
            }

			/// <summary>
			/// Packs up to four characters, the first in the low byte, and logs and uses only the
			/// first four of a longer string.
			/// </summary>
			public static uint ConvertString4ToUint32(StaticString text4)
			{
                int last = text4.Length;
                if (last > 4)
                {
                    Log.ErrorLimited("ConvertString4ToUint32() - requires 1-4 character StaticString!: {0}", text4);
                    last = 4;
                }
                uint val = 0;
				int shift = 0;
				for (int i = 0; i < last; i++)
                {
                    val |= ((uint)text4[i]) << shift;
					shift += 8;
				}
				return val;
			}

            /// <summary>
            /// A string longer than 4 keeps its last four characters. Example: "ABCDE" packs
            /// "BCDE"; "ABC" packs 0x434241.
            /// </summary>
            public static uint ConvertString4ToUint32(String text4)
            {
                if (text4 == null)
                    return 0;
                int last = text4.Length;
                if (text4.Length > 4)
                {
                    last = 4;
                    Log.ErrorLimited("ConvertString4ToUint32() - requires 1-4 character string!: {0}", text4);
                    text4 = text4.Substring(text4.Length-last);
                }
                uint val = 0;
                int shift = 0;
                for (int i = 0; i < last; i++)
                {
                    val |= ((uint)text4[i]) << shift;
                    shift += 8;
                }
                return val;
            }

            /// <summary>
            /// Logs for more than 4 bytes but still packs them all, so shifts past 24 bits fall off
            /// the uint.
            /// </summary>
            public static uint ConvertBytes4ToUint32(Byte[] bytes)
            {
                if (bytes.Length > 4)
                {
                    Log.Error("ConvertBytes4ToUint32() - requires 1-4 character string!: {0}", bytes.Length);
                }
                uint val = 0;
                int shift = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    val |= ((uint)bytes[i]) << shift;
                    shift += 8;
                }
                return val;
            }


            /// <summary>
            /// Very fast converts byte[] to a string (because we're only dealing with corrupt chars)
            /// </summary>
            public static string ConvertBytesToString(byte[] bytes)
            {
                // A one-to-one byte-to-char copy with no decoding.
                int len = bytes.Length;
                var chars = new char[len];
                for (int j = 0; j < len; j++)
                    chars[j] = (char)bytes[j];
                return new string(chars, 0, len);
            }

            /// <summary>
            /// Allocates a buffer 1 MB larger, copies the old contents and swaps it in. Existing
            /// handles stay valid because offsets are kept.
            /// </summary>
            private unsafe void _AllocateMoreSpace()
            {
                // if app bug, runs out of space, allocate substantially more space to prevent a major issue later.
                try
                {
                    Log.Error("StaticString.CharBuffer - ran out of space!  Increase the size ahead of time!: {0}", CharBufferLength);
                    int newBuffLength = CharBufferLength + 1024 * 1024;

                    var newBuf = (byte*)Platform.MemoryManager.VirtualAllocAndLockWrap(newBuffLength + 100, "StaticString.MoreSpace");
                    Platform.Instance.MemoryCopy((IntPtr)newBuf, (IntPtr)CharBuffer, (uint)CharBufferLength);
                    CharBuffer = newBuf;
                    CharBufferLength = newBuffLength;
                }
                catch (Exception ex)
                {
                    Log.Error("StaticString._AllocateMoreSpace() - failed: {0}, {1}", CharBufferLength, ex);
                    s_NextBufferIndex = 0;      // reset the buffer, its already broken anyhow.
                }               
            }

            /// <summary>
            /// Appends the string at s_NextBufferIndex and points this handle at it; the recorded
            /// length is capped at 255.
            /// </summary>
            private unsafe void _Allocate(String val)
            {
                if (val == null)
                    val = "";

                int len = val.Length;
                if (len > 255)      // proper handling of long strings < 4kb... code supports it... just chop off.
                    len = 255;

                // Rounds the reservation up to 4 bytes, matching what DeserializeFromBinary and
                // _FindMatchIndex expect.
                int increment = (len + 3) >> 2 << 2;
                if (s_NextBufferIndex + increment >= CharBufferLength)
                { _AllocateMoreSpace(); }

                int startOfString = s_NextBufferIndex;
                s_NextBufferIndex = s_NextBufferIndex + increment;

                _value = (uint)((len << 24) + startOfString);
                int charIndex = StartIndex;
                foreach (char c in val)
                {
                    CharBuffer[charIndex] = (Byte)c;
                    charIndex++;
                }
            }

            /// <summary>
            /// No bounds check against Length; the index is added to StartIndex.
            /// </summary>
            public unsafe char this[int index] { get { return (char)CharBuffer[StartIndex + index]; } }
            /// <summary>
            /// A negative length is treated as 0; the rest follows string.Substring.
            /// </summary>
            public String Substring(int startIndex, int length)
            {
                if (length < 0) length = 0;
                return StringValue.Substring(startIndex, length);
            }
            public String Substring(int startIndex)
            {
                if (startIndex < 0) startIndex = 0;
                return StringValue.Substring(startIndex);
            }
            public String ToLower()
            {
                return StringValue.ToLower();
            }

            #region operators & internals
            public static unsafe bool operator !=(byte[] bytes, StaticString ss)
            {
                return !(bytes == ss);
            }

            /// <summary>
            /// Lets search code compare raw search bytes against stored strings without building a
            /// managed string.
            /// </summary>
            public static unsafe bool operator ==(byte[] bytes, StaticString ss)
            {
                int length = (int)(ss._value >> 24);
                if (bytes.Length != length)
                    return false;

                int index = (int)ss._value & 0xFFFFFF;
                for (int i = 0; i < length; i++)
                {
                    byte charAt = CharBuffer[index++];
                    if (bytes[i] != charAt)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Hashes the offset only; equal strings stored twice get different hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)_value & 0xFFFFFF;
            }

            public unsafe byte GetByte(int index)
            {
                return CharBuffer[StartIndex + index];
            }

            /// <summary>
            /// Allocates a new managed string on every conversion.
            /// </summary>
            public static implicit operator string(StaticString ss)
            {
                return ss.StringValue;
            }

            public unsafe String StringValue
            {
                get
                {
                    int numChars = Length;
                    if (numChars == 0) return "";
                    char[] chars = new char[numChars];
                    int index = StartIndex;
                    for (int i = 0; i < numChars; i++)
                    {
                        chars[i] = (char)CharBuffer[index + i];
                    }
                    return new string(chars, 0, Length);
                }
            }
            public override string ToString()
            {
                return StringValue;
            }

            /// <summary>
            /// A longer value gets a new allocation; an equal or shorter one is overwritten in
            /// place. Since StaticString is a struct, only this copy's handle changes, and other
            /// copies keep the old length.
            /// </summary>
            public unsafe void Update(String newValue)
            {
                if (newValue == null) newValue = "";

                String val = StringValue;

                if (newValue == val)
                    return;
                
                if (newValue.Length > val.Length)
                {
                    _Allocate(newValue);
                    return;
                }

                // It's the same or less, just trim it in place, retaining allocated space
                _value = (uint)(StartIndex + (newValue.Length<<24));
                int charIndex = StartIndex;
                foreach (char c in newValue)
                {
                    CharBuffer[charIndex] = (Byte)c;
                    charIndex++;
                }
            }
            #endregion operators
        }

        #endregion

        #region SUA Class - Streams in
      
        /// <summary>
        /// Special-use airspace record keyed by an integer ID; the header holds only the ID and
        /// file position, so lookups go through SuaById's linear scan.
        /// </summary>
        public class SuaInfo : IDataFileItem<SuaInfo.Header, SuaInfo>
        {
            public int ID;
            public string AirspaceType;
            public string Name;
            public string TimesOfUseText;
            public string AltitudeText;
            public string ExclusionText;
            public string Remarks;
            public List<SuaContact> Contacts = new List<SuaContact>();


            public static string DataFilePath = Constants.NavDBDir + "Sua.DB";
            public static DataFile<Header, SuaInfo> DataFile;
            public static int DataFileFormatVersion = 100003;

            public override string ToString()
            {
                return "Sua[" + ID + "]";
            }

            /// <summary>
            /// The static constructor opens the file only when auto-initialize is on; there is no
            /// forced variant.
            /// </summary>
            static SuaInfo()
            {
                Initialize();
            }

            static public void Initialize()
            {
                try
                {
                    if (DataFile == null)
                    {
                        if (Constants.AutoInitializeDataFiles)
                            DataFile = new DataFile<Header, SuaInfo>(DataFilePath, new Header.Serializer(), null, DataFileFormatVersion, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("SuaInfo.DataFile - Failed to load!  Might be corrupted: {0}, {1}", DataFilePath, ex);
                }
            }

            ResultMatchType IDataFileItem<Header, SuaInfo>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            /// <summary>
            /// SUA records have no point location here.
            /// </summary>
            Coordinate IDataFileItem<Header, SuaInfo>.Location { get { return Coordinate.Null; } }

            Header IDataFileItem<Header, SuaInfo>.CreateHeader()
            {
                return new Header(this);
            }

            /// <summary>
            /// The ID is not written; it comes from the header when reading.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(AirspaceType);
                writer.Write(Name);
                writer.Write(TimesOfUseText);
                writer.Write(AltitudeText);
                writer.Write(ExclusionText);
                writer.Write(Remarks);
                writer.Write(Contacts.Count);
                // Each contact is five fields, in the order Deserialize reads them.
                foreach (SuaContact c in Contacts)
                {
                    writer.Write(c.FacilityName);
                    writer.Write(c.Frequency);
                    writer.Write(c.ChartFlag);
                    writer.Write(c.Sector);
                    writer.Write(c.Altitude);
                }
            }

            /// <summary>
            /// The ID is copied from the header, and the count is read before the contacts.
            /// </summary>
            static public SuaInfo Deserialize(Header hdr, BinaryReader reader)
            {
                SuaInfo info = new SuaInfo();
                info.ID = hdr.ID;
                info.AirspaceType = reader.ReadString();
                info.Name = reader.ReadString();
                info.TimesOfUseText = reader.ReadString();
                info.AltitudeText = reader.ReadString();
                info.ExclusionText = reader.ReadString();
                info.Remarks = reader.ReadString();
                Int32 cCount = reader.ReadInt32();
                info.Contacts = new List<SuaContact>(cCount);
                for (Int32 i = 0; i < cCount; i++ )
                {
                    var contact = new SuaContact();
                    contact.FacilityName = reader.ReadString();
                    contact.Frequency = reader.ReadString();
                    contact.ChartFlag = reader.ReadBoolean();
                    contact.Sector = reader.ReadString();
                    contact.Altitude = reader.ReadString();
                    info.Contacts.Add(contact);
                }
                return info;
            }

            public struct Header : IDataFileHeader<Header, SuaInfo>, IHasBoundingRegion, IHasByteSize
            {
                public int ID;
                int _filePosition;
                public int FilePosition { get { return _filePosition; } set { _filePosition = value; } }
                /// <summary>
                /// The ID length is reported as a fixed 4.
                /// </summary>
                public int IdLength { get { return 4; } }

                public Header(SuaInfo info)
                {
                    ID = info.ID;
                    _filePosition = 0;
                }

                public override string ToString()
                {
                    return "Sua[" + ID + "]";
                }

                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(ID);
                    writer.Write(FilePosition);
                }

                static public Header Deserialize(BinaryReader reader)
                {
                    Header hdr = new Header();
                    hdr.ID = reader.ReadInt32();
                    hdr.FilePosition = reader.ReadInt32();
                    return hdr;
                }

                /// <summary>
                /// Two ints, 8 bytes.
                /// </summary>
                Int64 IHasByteSize.GetByteSize()
                {
                    // 8 for Already Counted
                    return 8;
                }

                /// <summary>
                /// No spatial index entry.
                /// </summary>
                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    return GeoRectangle.Null;
                }


                SuaInfo IDataFileHeader<Header, SuaInfo>.DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    return SuaInfo.Deserialize(this, reader);
                }
                bool IDataFileHeader<Header, SuaInfo>.IsExactIdMatch(UInt32 idCode)
                {
                    return false;
                }

                /// <summary>
                /// Text never matches SUA headers; lookup is by ID only.
                /// </summary>
                lorriRo.Data.ResultMatchType IDataFileHeader<Header, SuaInfo>.IsTextMatch(byte[] searchText, bool idOnly)
                {
                    return lorriRo.Data.ResultMatchType.None;
                }

                Coordinate IDataFileHeader<Header, SuaInfo>.Location
                {
                    get { return Coordinate.Null; }
                }
                public class Serializer : ISerializer<Header>
                {
                    UInt16 _serializationFormat = 1;
                    public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                    public System.IO.BinaryReader Reader { get; set; }
                    public Header Deserialize(BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }
                    public void Serialize(Header hdr, BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                }
            }
        }

        public class SuaContact
        {
            public string FacilityName;
            public string Frequency;
            public bool ChartFlag;
            public string Sector;
            public string Altitude;
        }

        #endregion

        #region Fix Class		

        /// <summary>
        /// All values fit in 4 bits (at most 0x0b), which FixInfo.Usage requires because it stores
        /// the usage in the low 4 bits of the latitude.
        /// </summary>
        public enum FixUsage : byte
        {
            /// <summary>
            /// This is the default state for a fix
            /// </summary>
            _None = 0x00,

            /// <summary>
            /// 		
            /// 		a.	Fixes compiled for the specific use in conducting RNAV procedures. These fixes are based upon radial/DME values from existing navigation aids and are named according to prescribed criteria.
            /// 		f.	Waypoints (i.e., RNAV WP — waypoint, named fix, etc.) are special fixes prescribed for use in instrument approach procedures, departure procedures, arrival procedures, and other IFR routings.
            /// 		
            /// </summary>
            RNAV = 0x01,

            /// <summary>
            /// 		
            /// 	REP PTS (Report Points).
            /// 	Prescribed points used by ATC and pilots when in contact with each for position reporting purposes.
            /// 	Some locations reporting points have compulsory reporting requirements
            /// 	while no report(s) are required at other points.
            /// 	Compulsory reporting points are indicated on aeronautical charts by solid triangles
            /// 	and non-compulsory by open triangles.
            /// 	Pilots must discontinue position reporting over compulsory reporting points
            /// 	when informed by ATC that their aircraft is in "Radar Contact."
            /// 	Reporting points also provide for transferring radar identification between Air Route Traffic Control Centers (ARTCCs).
            /// 
            /// </summary>
            REP_PT = 0x02,

            /// <summary>
            /// 		
            /// 		Computer Navigation Fixes exist primarily in the computers of some commercial airlines as substitute for VOR radials and distance measuring equipment (DME) points. They are computational points using the most available signal source (VOR and/or TACAN). These fixes are named according to prescribed criteria.
            /// 		
            /// </summary>
            CNF = 0x03,

            /// <summary>
            /// 		
            /// 	WP (Waypoint).
            /// 	A predetermined geographical position containing a series of latitude/longitude coordinates united to define a RNAV course or route.
            /// 	May also be NAVAID, intersection, and fix/reporting point.
            /// 		
            /// </summary>
            WP = 0x04,

            /// <summary>
            /// 		
            /// 		b.	NRS Waypoints are sitespecific regional navigational area waypoints that are a uniform national four lettered facility designation consisting of the first letter of each state's name and an arbitrary third letter. These waypoints are names starting with K namesake for civil and M for military, which have been coded in the FAA/NAS Host NAV Database.
            /// 
            /// 		c.	GPS Waypoints are fixes that can be used with or without service of ATC. *Note:  In Alaska, there is a NRS Waypoint with the first two letters AN, with the third letter designated as follows: N - Northern, E - Eastern, W - Western, P - Polar, J - Special Areas.
            /// 	
            /// </summary>
            NRS_WP = 0x05,

            /// <summary>
            /// 		
            /// 	GPS Waypoints have a five-letter random identifier that is unique for each fix. These Waypoints can be established for short-term temporary navigation for Air Traffic Control (ATC) services or for var¬ious military contingency operations or training missions. GPS Fixes/Waypoints can be used with or without ATC services.
            /// 		
            /// </summary>
            GPS_WP = 0x06,

            /// <summary>
            /// 		
            /// 		d.	Visual Reporting Points are predetermined landmarks used by pilots when visual flight rules are followed. Visual Reporting Waypoints provide for transferring visual identification throughout the ATC system.
            /// 
            /// 		e.	Military Waypoints are five-letter pronounceable words ending with Alfa or Bravo and are used by
            /// 		    military users while IFR and are also used by civil GPS receivers.
            /// 	
            /// </summary>
            VFR_WP = 0x07,

            /// <summary>
            /// 		
            /// 	MIL Waypoint.
            /// 	Five letter pronounceable words ending with -Alfa or -Bravo.
            /// 	Used by military users while IFR and also used by civil GPS receivers.
            /// 		
            /// </summary>
            MIL_WP = 0x08,
            
            /// <summary>
            /// 		
            /// 	MIL REP PTS (Military Reporting Points). Prescribed points used for position reporting while on an active military
            /// 	flight plan.
            /// 
            /// </summary>
            MIL_REP_PT = 0x09,


            /// <summary>
            /// 	COORDN FIX (Coordination Fixes). A point along a route of flight where one controller transfers control of an aircraft
            /// 	to another and communications are transferred.
            /// 		
            /// </summary>
            COORDN_FIX = 0x0a,

            /// <summary>
            /// 		
            /// 		Radar Waypoints are five-letter (sometimes referred to as random) pronounceable names and are
            /// 		changeable fixes/waypoints used by the Air Traffic Control Command Centers.
            /// 	
            /// </summary>
            RADAR = 0x0b,
        }

        /// <summary>
        /// Only one static method may be used in this class: DeserializeFromBinary, which reads the object fully
        /// and must always match the order tht the Write(BinaryWriter writer) will read and write it.
        /// </summary>
        public class FixInfo : IDataFileItem<FixInfo.Header, FixInfo>, IReferencePoint
        {
            /// <summary>
            /// Fixed-width encoded name; its EncodedValue uint is what the files store.
            /// </summary>
            public String5 FixName;
            public Coordinate Location;

            public static string DataFilePath = Constants.NavDBDir + "Fixes2.DB";
            public static DataFile<Header, FixInfo> DataFile;
            public static int DataFileFormatVersion = 100003;
            public static int TotalFixBytes = 0;

            public override string ToString()
            {
                return "Fix[" + FixName + "]";
            }

            /// <summary>
            /// Stored in the low 4 bits of the latitude's base units, at the cost of that much
            /// precision. Example: base units 0x12345 set to RNAV become 0x12341, and reading back
            /// gives 0x1 = RNAV.
            /// </summary>
            public FixUsage Usage { 
                get 
                { 
                    return (FixUsage)((byte)(Location.Latitude.BaseUnits & 0xF)); 
                } 
                set {
                    int clipper = Location.Latitude.BaseUnits;
                    clipper = (clipper >> 4) << 4;
                    clipper |= (byte)value;
                    Location.Latitude.BaseUnits = clipper;
                } 
            }

            public FixInfo() { }

            /// <summary>
            /// Copies the name and location from the header; fixes need no other data.
            /// </summary>
            public FixInfo(Header hdr)
            {
                FixName = hdr.FixName;
                Location = hdr.Location;
            }

            string IReferencePoint.ID { get { return FixName; } }
            Coordinate IReferencePoint.Location
            {
                get { return Location; }
                set { Location = value; }
            }

            /// <summary>
            /// The static constructor opens the file on first use only when auto-initialize is on.
            /// </summary>
            static FixInfo()
            {
                Initialize(false);
            }

            static public void Initialize(bool forced)
            {
                try
                {
                    if (DataFile == null)
                    {
                        if (forced || Constants.AutoInitializeDataFiles)
                        {
                            DataFile = new DataFile<Header, FixInfo>(DataFilePath, new Header.Serializer(), null, DataFileFormatVersion);
                            // Full-text matching is turned off for fixes right after the file
                            // opens.
                            DataFile.AllowFullTextMatch = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("FixInfo.DataFile - Failed to load!  Might be corrupted: {0}, {1}", DataFilePath, ex);
                }
            }

            /// <summary>
            /// In id-only mode an exact name match gives Exact; otherwise any partial name match
            /// gives Partial. The header's own result is not used.
            /// </summary>
            public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                ResultMatchType match = ResultMatchType.None;
                if (idOnly)
                {
                    if (FixName.Matches(searchText))
                        match = ResultMatchType.Exact;
                }
                else
                {
                    bool partialIsExact = false;
                    if (FixName.PartiallyMatches(searchText, out partialIsExact))
                        match = ResultMatchType.Partial;
                }
                return match;
            }

            /// <summary>
            /// String form used by FixesByText: the text is converted to String5 for the exact
            /// test, and matched as text otherwise.
            /// </summary>
            public ResultMatchType IsTextMatch(string searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                ResultMatchType match = ResultMatchType.None;
                if (idOnly)
                {
                    if ((String5)searchText == FixName)
                        match = ResultMatchType.Exact;
                }
                else
                {
                    if (Utilities.MatchText(searchText, true, FixName) != ResultMatchType.None)
                        match = ResultMatchType.Partial;
                }
                return match;
            }

            Coordinate IDataFileItem<Header, FixInfo>.Location { get { return Location; } }

            Header IDataFileItem<Header, FixInfo>.CreateHeader()
            {
                return new Header(this);
            }

            /// <summary>
            /// All fix data lives in the header, so the reader is not used.
            /// </summary>
            public static FixInfo Deserialize(Header header, BinaryReader reader)
            {
                return new FixInfo(header);
            }

            /// <summary>
            /// Writes the encoded name and the usage byte.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(FixName.EncodedValue);
                writer.Write((byte)Usage);
            }

            #region Search Results
            public class SearchResult : GeoSearchable
            {
                static public SearchResult Create(Header fix, DistanceBearing distanceDirectionTo)
                {
                    return new SearchResult(fix, distanceDirectionTo);
                }
                FixInfo _fix;
                /// <summary>
                /// This should call the overridden value ObjectName in GeoSearchable, but calling the base member object passes through the
                /// virtual indirection anyway, thus we can call it directly.
                /// </summary>
                public override string ObjectName { get { return _fix.FixName.Value; } }
                public override bool ObjectNameMatches(string name) { return _fix.FixName.Matches(name); }
                public override string ObjectCity { get { return ""; } }
                public override string ObjectState { get { return ""; } }
                public override string ObjectType { get { return "Fix"; } }
                public override string ObjectCode { get { return _fix.FixName.Value; } }
                public override bool ObjectCodeMatches(string code) { return _fix.FixName.Matches(code); }
                public override Coordinate ObjectLocation { get { return _fix.Location; } }
                /// <summary>
                /// Wraps an existing fix without any file read.
                /// </summary>
                public SearchResult(FixInfo fix, DistanceBearing distanceDirectionTo)
                {
                    _fix = fix;
                    DistanceDirectionTo = distanceDirectionTo;
                }

                /// <summary>
                /// Builds the fix from the header through the data file.
                /// </summary>
                public SearchResult(Header hdr, DistanceBearing distanceDirectionTo)
                {
                    _fix = DataFile.DeserializeItem(hdr);
                    DistanceDirectionTo = distanceDirectionTo;
                }

                public FixInfo Fix
                {
                    get { return _fix; }
                    set { _fix = value; }
                }

            }
            #endregion

            #region Header struct
            /// <summary>
            /// Complete fix record: encoded name plus location, with the usage bits inside the
            /// latitude.
            /// </summary>
            public struct Header : IDataFileHeader<Header, FixInfo>, IHasBoundingRegion, IHasByteSize
            {
                public String5 FixName;
                Coordinate _location;
                public Coordinate Location { get { return _location; } set { _location = value; } }
                /// <summary>
                /// Reads the same 4 low latitude bits as FixInfo.Usage.
                /// </summary>
                public FixUsage Usage { get { return (FixUsage)((byte)(_location.Latitude.BaseUnits & 0xF)); } }
                /// <summary>
                /// Always 0 and ignores assignments, since headers carry everything.
                /// </summary>
                public int FilePosition { get { return 0; } set { ; } }
                public int IdLength { get { return 5; } }

                public static string DBFilePath = "Fixes2.DB";

                /// <summary>
                /// Used by bulk loading to build a header straight from the stored uint.
                /// </summary>
                public Header(uint encodedFixName, Coordinate loc)
                {
                    FixName = new String5() { EncodedValue = encodedFixName };
                    _location = loc;
                }

                public Header(FixInfo info)
                {
                    FixName = info.FixName;
                    _location = info.Location;
                }

                bool IDataFileHeader<Header, FixInfo>.IsExactIdMatch(UInt32 idCode)
                {
                    return false;
                }

                static byte[] _lastSearchText = new byte[0];
                static UInt32 _lastSearchTextEncoded = 0;

                /// <summary>
                /// idOnly is not used: a partial match gives Partial, and a partial match that is
                /// in fact exact gives Exact.
                /// </summary>
                public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    bool partialIsExact;
                    if (FixName.PartiallyMatches(searchText, out partialIsExact))
                    {
                        if (!partialIsExact)
                            return ResultMatchType.Partial;
                        return ResultMatchType.Exact;
                    }
                    return ResultMatchType.None;
                }

                public override string ToString()
                {
                    return "Fix[" + FixName.Value + ", " + Location + "]";
                }

                #region Serialization

                /// <summary>
                /// Four bytes of name, then the location in base units.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(FixName.EncodedValue);
                    Location.SerializeBaseUnits(writer);
                }

                static public Header Deserialize(BinaryReader reader)
                {
                    Header header = new Header();
                    header.FixName.EncodedValue = reader.ReadUInt32();
                    header.Location = Coordinate.FromDeserialization(reader);
                    return header;
                }

                #endregion

                #region byte handling 
                static Dictionary<int, StaticString> s_FixInfoCache = new Dictionary<int, StaticString>();
                #endregion

                #region Computed Info & Deserialization

                /// <summary>
                /// 16 bytes per header, per the inline count.
                /// </summary>
                public Int64 GetByteSize()
                {
                    return 16;          // uint + 2 ints == 4 + 4 + 4+4 = 16 bytes!
                }

                public GeoRectangle GetBoundingRegion()
                {
                    return new GeoRectangle(Location, Location);
                }

                public FixInfo DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    return FixInfo.Deserialize(this, reader);
                }
                #endregion
                /// <summary>
                /// Adds a bulk reader on top of the single-record one.
                /// </summary>
                public class Serializer : ISerializer<Header>, ISerializerAll<Header>
                {
                    UInt16 _serializationFormat = 1;
                    public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                    public System.IO.BinaryReader Reader { get; set; }
                    public Header Deserialize(BinaryReader reader)
                    {
                        return Header.Deserialize(reader);
                    }

                    public void Serialize(Header hdr, BinaryWriter writer)
                    {
                        hdr.Serialize(writer);
                    }
                    public void DeserializeAll(BinaryReader reader, List<Header> headers)
                    {

                        // The number of records read comes from the list's Capacity, so the caller
                        // must size the list to the record count before calling.
                        int count = headers.Capacity;
                        UInt32 encodedFixName;
                        Coordinate coord = new Coordinate();
                        for (int i = 0; i < count; i++)
                        {
                            // Reads the uint name and the two base-unit ints in the same order
                            // Serialize writes them.
                            encodedFixName = reader.ReadUInt32();
                            coord.Latitude.BaseUnits = reader.ReadInt32();
                            coord.Longitude.BaseUnits = reader.ReadInt32();
                            headers.Add(new Header(encodedFixName, coord));
                        }
                    }


                }

            }
            #endregion

        }
        #endregion
    }
}
