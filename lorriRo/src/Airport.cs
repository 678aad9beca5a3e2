/*
 * Loads and serves an airport database. A static class opens one data file of compact Header
 * records, each holding a code, name, city/state, location and a packed uint of flags plus a file
 * position. It reads the full Details record only when a header's MoreInfo is first read. That
 * lookup tries a one-entry cache, then a shared ten-entry list, then the file, and re-resolves
 * headers by code after the database has been replaced. Details carries runway, communication,
 * fuel and ownership data, computes bounding boxes, best runways and chart availability, and
 * writes its fields in a fixed order that Deserialize reads back one for one. Info is a smaller
 * per-airport record with two binary layouts, ICAO_CodesTable maps four-character codes to header
 * indexes, and CommInfo turns raw frequency strings into display text.
 */
using lorriRo.Data;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace lorriRo
{
    public static class Airport
    {
        /// <summary>
        /// Details.Deserialize uses the same number, 100014, as the first data version whose
        /// records carry the three chart flags (image, diagram, plates). Older versions leave those
        /// flags unset so they are worked out on first use.
        /// </summary>
        public static int DataFileFormatVersion = 100014;
        public static Airport.Details SelectedAirport = null;
        /// <summary>
        /// GetTypeName indexes this table by the byte value of Airport.Type, so the entries follow
        /// the enum order: HELIPORT is 5 and maps to "Heliport". A Type value of 8 or more has no
        /// entry, and indexing with it raises IndexOutOfRangeException.
        /// </summary>
        public static string[] TypeNames = new string[] { "Unknown", "Airport", "BalloonPort", "SeaPlanes", "Gliders", "Heliport", "Stolport", "UltraLight" };
        public static string[] SurfaceTypes = new string[] { "???", "Conc", "Asph", "Snow", "Ice", "LdMt", "Trtd", "Grav", "Turf", "Dirt", "Watr", "Tar", "Soft", "Brck", "Comp", "Comp", "Clay", "Ltct", "Maca", "Sand", "Othr" };

        /// <summary>
        /// This is the floor used wherever a runway length feeds a size. The MaxRunwayLength setter
        /// raises shorter lengths to it for the diagram diameter, and Radius takes half of the
        /// larger of it and the real maximum.
        /// </summary>
        public const int HeliPadMaxLengthFt = 500;
        /// <summary>
        /// This stays null until Initialize builds it. Header lookups, DeserializeItem calls and
        /// ICAO_CodesTable.TryGetValue all go through this one instance, so they need it to be
        /// loaded first.
        /// </summary>
        public static DataFile<Header, Details> DataFile;

        /// <summary>
        /// Initialize hands this same instance to the DataFile constructor. TryGetValue on it then
        /// resolves its indexes through Airport.DataFile.Headers.
        /// </summary>
        public static ICAO_CodesTable ICAO_Codes = new ICAO_CodesTable();
        /// <summary>
        /// Once DataFile_ResourceUpdated sets this, Header.Deserialize tags every header it reads.
        /// _GetCachedDetails then looks untagged headers up again by code before reading their
        /// details.
        /// </summary>
        public static bool WasAirportsDBUpdated = false;

        public static string GetTypeName(Type t)
        {
            return TypeNames[(byte)t];
        }

        /// <summary>
        /// The path lives in Constants, and setting it only changes that setting. A new path takes
        /// effect only when Initialize builds a DataFile, which it does only while DataFile is
        /// null.
        /// </summary>
        public static string DataFilePath
        {
            get { return Constants.AirportsDBPath; }
            set { Constants.AirportsDBPath = value; }
        }

        /// <summary>
        /// The static constructor calls Initialize(false), so the file loads on first use of
        /// Airport only when Constants.AutoInitializeDataFiles is set. Otherwise a caller must call
        /// Initialize(true).
        /// </summary>
        static Airport()
        {
            Initialize(false);
        }

        /// <summary>
        /// Loads the airports data file if it is not loaded yet.
        /// </summary>
        public static void Initialize(bool forced)
        {
            // If the constructor throws, the assignment never happens and DataFile stays null. The
            // error is logged, and a later Initialize call can try again.
            try
            {
                // A file is built at most once while DataFile stays set. The forced flag only
                // overrides the auto-initialize setting; it does not replace a file that is
                // already loaded.
                if (DataFile == null)
                {
                    if (forced || Constants.AutoInitializeDataFiles)
                    {
                        string filename = DataFilePath;
                        // If the configured file is missing, the same path with "4.DB" replaced by
                        // "3.DB" is tried. A path without that text is left unchanged, and the
                        // DataFile constructor gets the missing name.
                        if (!Utilities.Paths.FileExists(filename))
                        {
                            filename = filename.Replace("4.DB", "3.DB");
                        }
                        // OnDataFileEnabled and DataFile_ResourceUpdated are registered here as
                        // the data file's callbacks. The ICAO table instance is passed in
                        // alongside the header serializer.
                        DataFile = new DataFile<Header, Details>(filename, new Header.Serializer(), ICAO_Codes, -1, true,
                                OnDataFileEnabled, DataFile_ResourceUpdated, false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Airport.DataFile - Failed to load!  Might be corrupted: {0}, {1}", DataFilePath, e);
            }
        }

        /// <summary>
        /// This only raises the flag. Headers and their details are matched to the new file later,
        /// when _GetCachedDetails misses both caches.
        /// </summary>
        private static void DataFile_ResourceUpdated(DataFile<Header, Details> df)
        {
            WasAirportsDBUpdated = true;
        }

        /// <summary>
        /// Clears lists that other components built from the previous airport set, so they are
        /// rebuilt against the enabled file. It also notifies the flight phase manager and resets
        /// the NOTAM scope timer.
        /// </summary>
        private static void OnDataFileEnabled(DataFile<Header, Details> datafile)
        {
            NavDB.Find._airportHeaders.Clear();
            FlightPhaseManager.Instance.OnAirportDBUpdate();
            lorriRo.Adsb.NOTAM.AdsbParser.AirportsInScope.Clear();
            lorriRo.Adsb.NOTAM.AdsbParser.s_TimeForNextScopeUpdate = Time.Zero;
        }

        /// <summary>
        /// A compact value-type summary kept for every record in the data file. Because it is a
        /// struct, a change made on one copy (loading MoreInfo, re-resolving FilePosition, setting
        /// flags) does not reach other copies or the stored header.
        /// </summary>
        public struct Header : IDataFileHeader<Header, Details>, IHasBoundingRegion, IHasByteSize
        {
            public NavDB.StaticString AirportCode;
            public NavDB.StaticString AirportName;
            public NavDB.StaticString CityState;
            Coordinate _location;
            /// <summary>
            /// An all-default header. ICAO_CodesTable.TryGetValue returns it when no code matches,
            /// and callers test it with IsNull.
            /// </summary>
            public static readonly Header Null = new Header();

            /// <summary>
            /// Whether a header counts as null depends only on the stored _location, not on the
            /// code. A header with a code but no location is treated as empty.
            /// </summary>
            public bool IsNull
            {
                get { return _location.IsNull; }
            }

            public bool IsValid
            {
                get { return _location.IsValid; }
            }

            public static bool operator ==(Header h1, Header h2)
            {
                // Equality uses only location and the code's _value, not the name or flags.
                // GetHashCode uses the same two fields, which keeps hashing consistent with ==.
                return (h1._location == h2._location) && (h1.AirportCode._value == h2.AirportCode._value);
            }

            /// <summary>
            /// Mirrors == field for field, comparing the location and the code's _value.
            /// </summary>
            public static bool operator !=(Header h1, Header h2)
            {
                return (h1._location != h2._location) || (h1.AirportCode._value != h2.AirportCode._value);
            }

            public override int GetHashCode()
            {
                return _location.GetHashCode() ^ (int)this.AirportCode._value;
            }

            /// <summary>
            /// Builds a header with only a location and file position 0. That position is the case
            /// _GetCachedDetails treats as having no stored record, and the empty code makes IsFake
            /// true.
            /// </summary>
            public static Header CreateFake(Coordinate loc)
            {
                return new Header() { FilePosition = 0, _location = loc };
            }

            /// <summary>
            /// A code _value of 0 marks headers made by CreateFake, which have no code.
            /// </summary>
            public bool IsFake { get { return this.AirportCode._value == 0; } }

            public Coordinate Location
            {
                get
                {
                    // Once details are loaded, their location wins over the packed header
                    // location, because MBRCalc may have recentred it.
                    if (_moreInfo != null)
                        return _moreInfo.Location;

                    return _location;
                }
            }

            public int IdLength { get { return this.AirportCode.Length; } }

            #region Data Members

            /// <summary>
            /// The whole uint is written to and read from the file as is by Serialize and
            /// Deserialize, so changing the bit layout changes the stored format.
            /// </summary>
            uint _filePosAndFlags;
            // bit-fields:
            // 31 = isLighted
            // 30 = hasWeatherCapability
            // 29 = hasHardSurface
            // 28 = isHeliport
            // 27..26 = maxRunwayLength category
            // 25 = IsFromUpdatedAirportsDB
            // 24..0 = filePosition

            static Details s_LastDetails;
            /// <summary>
            /// This is the loaded details for this copy only; it stays null until MoreInfo or
            /// CreateFromDetails fills it. A copy taken before loading loads again, usually from
            /// the caches.
            /// </summary>
            Details _moreInfo;

            #region Something

            /// <summary>
            /// These count which lookup path answered a _GetCachedDetails call: the quick hit, the
            /// list hit, or a fall-through toward the file. They are plain increments, updated
            /// outside the cache lock.
            /// </summary>
            static int s_QuickHits = 0;
            static int s_CacheHits = 0;
            static int s_CacheMisses = 0;

            void _GetCachedDetails()
            {
                // This is the one-entry fast path, comparing codes as strings. After it comes the
                // 10-entry most-recently-inserted list; only on a miss is the data file read.
                if ((s_LastDetails != null) && ((string)this.AirportCode == (string)s_LastDetails.AirportHeader.AirportCode))
                {
                    s_QuickHits++;
                    this._moreInfo = s_LastDetails;
                    return;
                }

                // A header without a location gets details only from the quick-hit check above.
                // Past this point it returns with _moreInfo still null, so MoreInfo yields null
                // for it.
                if (IsNull)
                    return;

                // The list is matched on Details.AirportCode, the plain string copied from the
                // header. Two records that share a code therefore share one cache entry.
                var code = this.AirportCode.ToString();
                // Reads and writes of s_DetailsCache both happen under this lock. s_LastDetails
                // and the hit counters are set outside it.
                lock (s_DetailsCache)
                {
                    foreach (var details in s_DetailsCache)
                    {
                        if (details.AirportCode == code)
                        {
                            s_CacheHits++;
                            this._moreInfo = details;
                            s_LastDetails = this._moreInfo;
                            return;
                        }
                    }
                }
                s_CacheMisses++;
                // A header captured before the DB was replaced carries a file position into the
                // old file. Here it is looked up by code in the new file and its position and
                // flags are copied over. If the code is gone from the new file, an empty Details
                // is returned and not cached.
                if (WasAirportsDBUpdated && !this.IsFromUpdatedAirportsDB)
                {
                    // Looks up the current header by code in the replaced file. A null result
                    // means the code has no located header there any more.
                    var hdrCurrent = DataFile.GetHeader((string)this.AirportCode);
                    if (hdrCurrent.IsNull)
                    {
                        this._moreInfo = new Details(this);
                        return;
                    }

                    // The position and every flag bit (lighting, weather, surface, heliport,
                    // runway category) are replaced together, so this copy now describes the new
                    // record. Setting the updated bit afterwards stops this branch from running
                    // again for the same copy.
                    this._filePosAndFlags = hdrCurrent._filePosAndFlags;
                    IsFromUpdatedAirportsDB = true;
                }

                // A positive position means there is a stored record to read. If DeserializeItem
                // yields null, _moreInfo stays null and nothing is cached.
                if (FilePosition > 0)
                {
                    this._moreInfo = DataFile.DeserializeItem(this);
                    if (this._moreInfo != null)
                    {
                        // Headers built with CreateFake or with no location pick up their location
                        // and flags from the details just read.
                        if (this._location.IsNull)
                        {
                            UpdateFromDetails();
                        }
                    }
                }
                else
                {
                    // File position 0 means there is no stored record (for example a CreateFake
                    // header). The details are a blank shell holding only the location.
                    var loc = this.Location;
                    this._moreInfo = new Details(this);
                    this._moreInfo.Location = loc;
                }

                if (this._moreInfo != null)
                {
                    // Newly found details become the quick-hit entry and also go to the front of
                    // the shared list.
                    s_LastDetails = this._moreInfo;
                    lock (s_DetailsCache)
                    {
                        // The cache holds at most 10 entries. The newest goes to the front and the
                        // oldest is dropped from the end. Hits are not moved forward, so eviction
                        // follows insertion order, not use.
                        while (s_DetailsCache.Count >= 10)
                        {
                            s_DetailsCache.RemoveAt(s_DetailsCache.Count - 1);
                        }
                        s_DetailsCache.Insert(0, this._moreInfo);
                    }
                }
            }

            /// <summary>
            /// This list is shared by all headers and holds Details objects, not copies. Changing a
            /// cached Details changes what later lookups of the same code see.
            /// </summary>
            public static List<Details> s_DetailsCache = new List<Details>();
            #endregion

            /// <summary>
            /// The first read on a copy loads the details through _GetCachedDetails. The result can
            /// be null for a header with no location or when the file read yields nothing. The
            /// setter stores the given details without touching flags or location;
            /// UpdateFromDetails copies those over.
            /// </summary>
            public Details MoreInfo
            {
                get
                {
                    if (null == this._moreInfo)
                    {
                        _GetCachedDetails();
                    }
                    return this._moreInfo;
                }
                set { this._moreInfo = value; }
            }

            public string City
            {
                get
                {
                    // CityState stores the city followed by exactly two state characters;
                    // UpdateFromDetails pads or cuts the state to keep this true. Example: "Reno"
                    // + "NV" is stored as "RenoNV", so City is "Reno" and State is "NV". A
                    // CityState shorter than 2 characters would throw here.
                    var difference = this.CityState.Length - 2;
                    return this.CityState.Substring(0, difference);
                }
            }
            /// <summary>
            /// Returns the last two characters of CityState, which UpdateFromDetails fills with a
            /// state code or its "-" padding.
            /// </summary>
            public string State
            {
                get
                {
                    var difference = this.CityState.Length - 2;
                    return this.CityState.Substring(difference);
                }
            }

            /// <summary>
            /// The comparison is case-sensitive. A longer argument matches when its first two
            /// characters do, so "NVX" matches a stored "NV".
            /// </summary>
            public bool MatchState(string stateCode)
            {
                var difference = this.CityState.Length - 2;
                // stateCode must have at least 2 characters. Only the last two characters of
                // CityState are compared.
                if (stateCode[0] == this.CityState[difference] && stateCode[1] == this.CityState[difference + 1])
                    return true;
                return false;
            }

            #region Property Bits
            /// <summary>
            /// Each flag property below reads or writes one bit of _filePosAndFlags and leaves the
            /// file position and the other bits unchanged. Setting a flag on a copy does not change
            /// the stored or cached header.
            /// </summary>
            const int IsLightedMaskShift = 31;
            const uint IsLightedMask = (1u << IsLightedMaskShift);
            public bool IsLighted
            {
                get { return (this._filePosAndFlags & IsLightedMask) != 0; }
                set
                {
                    if (value)
                        this._filePosAndFlags |= IsLightedMask;
                    else
                        this._filePosAndFlags &= ~IsLightedMask;
                }
            }

            const int HasWeatherMaskShift = 30;
            const uint HasWeatherMask = (1u << HasWeatherMaskShift);
            public bool HasWeatherCapability
            {
                get { return (this._filePosAndFlags & HasWeatherMask) != 0; }
                set
                {
                    if (value)
                        this._filePosAndFlags |= HasWeatherMask;
                    else
                        this._filePosAndFlags &= ~HasWeatherMask;
                }
            }

            const int HasHardSurfaceMaskShift = 29;
            const uint HasHardSurfaceMask = (1u << HasHardSurfaceMaskShift);
            public bool HasHardSurface
            {
                get { return (this._filePosAndFlags & HasHardSurfaceMask) != 0; }
                set
                {
                    if (value)
                        this._filePosAndFlags |= HasHardSurfaceMask;
                    else
                        this._filePosAndFlags &= ~HasHardSurfaceMask;
                }
            }

            const int IsHeliportMaskShift = 28;
            const uint IsHeliportMask = (1u << IsHeliportMaskShift);
            public bool IsHeliport
            {
                get { return (this._filePosAndFlags & IsHeliportMask) != 0; }
                set
                {
                    if (value)
                        this._filePosAndFlags |= IsHeliportMask;
                    else
                        this._filePosAndFlags &= ~IsHeliportMask;
                }
            }

            const int MaxRunwayLengthMaskShift = 26;
            const uint MaxRunwayLengthMaxValue = 3;
            /// <summary>
            /// The mask is 3 &lt;&lt; 26 (0x0C000000), covering bits 27 and 26, which leaves room
            /// for four categories, 0 to 3.
            /// </summary>
            const uint MaxRunwayLengthMask = (MaxRunwayLengthMaxValue << MaxRunwayLengthMaskShift);
            /// <summary>
            /// This rebuilds a representative length from the stored two-bit category, not the real
            /// maximum; the exact value is only in Details.MaxRunwayLength. The heliport bit is
            /// passed because FromCategory and ToCategory both take it.
            /// </summary>
            public AirportRunway.RunwayLength MaxMaxRunwayLength
            {
                get
                {
                    var value = (AirportRunway.RunwayLength.Category)((this._filePosAndFlags & MaxRunwayLengthMask) >> MaxRunwayLengthMaskShift);
                    return AirportRunway.RunwayLength.FromCategory(value, IsHeliport);
                }
            }

            /// <summary>
            /// The old category bits are cleared before the new ones are OR-ed in, so a shorter
            /// runway can replace a longer category.
            /// </summary>
            void _SetMaxRunwayLength(Distance maxLength, bool isHeliport)
            {
                var rl = new AirportRunway.RunwayLength(maxLength);
                var cat = rl.ToCategory(isHeliport);
                // Only 2 bits are stored (bits 27..26), so the category is masked to 0..3 before
                // it is shifted in.
                uint catMask = ((uint)cat & MaxRunwayLengthMaxValue) << MaxRunwayLengthMaskShift;

                this._filePosAndFlags &= ~MaxRunwayLengthMask;
                this._filePosAndFlags |= catMask;
            }

            /// <summary>
            /// The stored category is turned back into a length and then into a category again to
            /// get its description text, using the same heliport flag it was stored with.
            /// </summary>
            public string MaxRunwayLengthRange
            {
                get
                {
                    var length = MaxMaxRunwayLength.ToCategory(IsHeliport);
                    return AirportRunway.RunwayLength.GetCategoryDescription(length, IsHeliport);
                }
            }

            const int IsFromUpdatedAirportsDB_MaskShift = 25;
            const uint IsFromUpdatedAirportsDB_Mask = (1u << IsFromUpdatedAirportsDB_MaskShift);

            /// <summary>
            /// The low 25 bits hold the file position, so header item offsets above 33,554,431
            /// cannot be represented. The setter keeps only those bits and leaves the flag bits
            /// untouched.
            /// </summary>
            const uint FilePostionMask = (1u << 25) - 1;                     // 25 ones (33,554,431)

            /// <summary>
            /// Deserialize sets this bit after a database update, and _GetCachedDetails sets it
            /// after re-resolving. Serialize clears it on the instance before writing, so files
            /// hold it as zero.
            /// </summary>
            public bool IsFromUpdatedAirportsDB
            {
                get { return (this._filePosAndFlags & IsFromUpdatedAirportsDB_Mask) != 0; }
                set
                {
                    if (value)
                        this._filePosAndFlags |= IsFromUpdatedAirportsDB_Mask;
                    else
                        this._filePosAndFlags &= ~IsFromUpdatedAirportsDB_Mask;

                }
            }

            /// <summary>
            /// Example: with flags 0x80000000 and position 1000, the packed value is 0x800003E8. A
            /// position of 33,554,432 (2^25) has no bit left inside the mask and stores as 0.
            /// </summary>
            public int FilePosition
            {
                get { return (int)(this._filePosAndFlags & FilePostionMask); }
                set
                {
                    // A negative value is reinterpreted as uint and keeps only its low 25 bits, so
                    // -1 becomes 33,554,431.
                    var x = (uint)value;
                    // Adding is the same as OR-ing here, because the two masked parts never share
                    // a bit.
                    var newFilePositionAndFlags = (this._filePosAndFlags & ~FilePostionMask) +
                                                  (x & FilePostionMask);
                    this._filePosAndFlags = newFilePositionAndFlags;
                }
            }
            #endregion
            #endregion

            /// <summary>
            /// MoreInfo is set first, so UpdateFromDetails reads these details instead of looking
            /// anything up. The new header takes the details' code, names, location and flags, and
            /// its file position stays 0.
            /// </summary>
            public static Header CreateFromDetails(Details details)
            {
                var result = new Header();
                result.MoreInfo = details;
                result.UpdateFromDetails();
                return result;
            }

            /// <summary>
            /// Reads MoreInfo, which loads details first if none are attached. It overwrites the
            /// code, the names, the location and every flag bit except the updated-DB bit, and it
            /// keeps the file position.
            /// </summary>
            public void UpdateFromDetails()
            {
                var mi = MoreInfo;
                this.AirportCode.Update(mi.AirportCode);
                this.AirportName.Update(mi.AirportName);

                // Example: City "Reno" with a null State gives CityState "Reno--". A null City
                // gives just the state.
                string cty = mi.City ?? "";
                string st = mi.State ?? "--";

                // The state is forced to exactly two characters so that City and State can split
                // CityState at Length - 2. An empty state becomes "--", "W" becomes "W-", and
                // longer values are cut after logging.
                if (st.Length != 2)
                {
                    if (st.Length == 0)
                        st = "--";
                    else if (st.Length == 1)
                        st += "-";

                    if (st.Length > 2)
                    {
                        Log.Critical("Airport has State property longer than 2-characters (not supported): {0}", st);
                        // Example: "NSW" is logged and stored as "NS".
                        st = st.Substring(0, 2);
                    }
                }

                string bothNames = cty + st;
                this.CityState.Update(bothNames);
                this._location = mi.Location;

                this.IsLighted = mi.IsLighted;
                this.HasWeatherCapability = mi.HasWeatherCapability;
                // The flag comes from scanning the runways for asphalt or concrete on either
                // surface type, not from the Details.HasHardSurface field. Deserialize sets that
                // field to the same scan result.
                this.HasHardSurface = mi.HasHardSurfaceRunway;
                this.IsHeliport = mi.IsHeliport;
                // IsHeliport has just been set from the details, so the category is worked out
                // with the details' heliport status.
                this._SetMaxRunwayLength(mi.MaxRunwayLength, IsHeliport);
            }

            public override string ToString()
            {
                return "Airport["
+ "(" + (string)this.AirportCode + ") " + (string)this.AirportName
+ ", " + (string)this.CityState + ", " + this.Location.ToString()
+ " @" + this.FilePosition.ToString() + "]";
            }

            /// <summary>
            /// Rates a query against this header. A code equal to the query is Exact; a code prefix
            /// or a K/P-prefixed three-letter code is Partial or Exact; when idOnly is false, a
            /// name or city/state hit gives Partial; anything else is None.
            /// </summary>
            unsafe ResultMatchType IDataFileHeader<Header, Details>.IsTextMatch(byte[] searchText, bool idOnly)
            {
                var match = ResultMatchType.None;

                if (searchText == this.AirportCode)
                {
                    match = ResultMatchType.Exact;
                }
                else
                {
                    int code_startIndex = this.AirportCode.StartIndex;
                    // searchText must hold at least one byte, because its first byte is read here
                    // before any length check.
                    var first = searchText[0];

                    // A 3-character code is also found by a 4-character query with a leading K or
                    // P. For example "KSFO" or "PSFO" matches "SFO" exactly.
                    if (((first == 'K') || (first == 'P')) && this.AirportCode.Length == 3) // Airport or Heliport code request.
                    {
                        if (searchText.Length == 4) //The Code request is 4 chars long
                        {
                            if (searchText[1] == NavDB.StaticString.CharBuffer[code_startIndex] &&
                                searchText[2] == NavDB.StaticString.CharBuffer[code_startIndex + 1] &&
                                searchText[3] == NavDB.StaticString.CharBuffer[code_startIndex + 2])
                            {
                                match = ResultMatchType.Exact;
                                // Reading MoreInfo here can start a cache lookup or a file read
                                // for every P-prefixed code hit.
                                if (first == 'P')
                                {
                                    // Reject 'P' + 3 letters when the airport's ICAO code is K-prefixed.
                                    var icaoCode = MoreInfo.ICAO_Code;
                                    if (icaoCode.Length == 4 && icaoCode[0] == 'K')
                                        match = ResultMatchType.None;
                                }
                            }
                        }
                        else
                        {
                            var isMatch = false;
                            // Backing the start up by one lines searchText[i] (i ≥ 1) up with code
                            // character i - 1, so the K/P prefix is skipped in the prefix
                            // comparison. Despite its name, isMatch is true when a character
                            // differs. A query longer than the code reads past the code into
                            // CharBuffer.
                            code_startIndex--;
                            // Example: the query "KSF" against "SFO". With the start moved back
                            // one, query characters 'S' and 'F' line up with code characters 0 and
                            // 1, so the result is Partial.
                            for (int i = searchText.Length - 1; i >= 1; i--)
                            {
                                if (searchText[i] != NavDB.StaticString.CharBuffer[code_startIndex + i])
                                {
                                    isMatch = true;
                                    break;
                                }
                            }
                            if (isMatch == false)
                            {
                                match = ResultMatchType.Partial;
                            }
                        }
                    }
                    else
                    {
                        bool isPartialMatch = false;
                        // Prefix match: each query character must equal the code character at the
                        // same position. isPartialMatch is set when one differs, so false here
                        // means the query is a prefix of the code.
                        for (int i = searchText.Length - 1; i >= 0; i--)
                        {
                            if (searchText[i] != NavDB.StaticString.CharBuffer[code_startIndex + i])
                            {
                                isPartialMatch = true;
                                break;
                            }
                        }

                        if (isPartialMatch == false)
                        {
                            match = ResultMatchType.Partial;
                        }
                    }
                }

                // For name searches, a name or city/state hit downgrades even an exact code match
                // to Partial.
                if (!idOnly)
                {
                    if (Utilities.MatchText(searchText, false, this.AirportName) != ResultMatchType.None)
                        match = ResultMatchType.Partial;

                    if (Utilities.MatchText(searchText, true, this.AirportCode, this.CityState) != ResultMatchType.None)
                        match = ResultMatchType.Partial;
                }

                return match;
            }

            #region Serialization
            /// <summary>
            /// Fields are written in the order Deserialize reads them. The location written comes
            /// from Location, which takes the loaded details' position when there is one, so it can
            /// differ from the packed _location.
            /// </summary>
            public void Serialize(System.IO.BinaryWriter writer)
            {
                this.AirportCode.SerializeToBinary(writer);
                this.AirportName.SerializeToBinary(writer);
                this.CityState.SerializeToBinary(writer);
                this.Location.SerializeBaseUnits(writer);
                // This clears the updated-DB flag on the stored copy, so a file written now reads
                // back as "current" until the next update marks headers again in Deserialize.
                IsFromUpdatedAirportsDB = false;
                writer.Write(this._filePosAndFlags);
            }

            /// <summary>
            /// The header is built field by field with _moreInfo left null, so its details are read
            /// only when MoreInfo is first used.
            /// </summary>
            public static Header Deserialize(System.IO.BinaryReader reader)
            {
                var result = new Header();
                result.AirportCode = NavDB.StaticString.DeserializeFromBinary(reader);
                result.AirportName = NavDB.StaticString.DeserializeFromBinary(reader);
                result.CityState = NavDB.StaticString.DeserializeFromBinary(reader);
                result._location = Coordinate.FromDeserialization(reader);
                result._filePosAndFlags = reader.ReadUInt32();
                // Every header read after an update is tagged. _GetCachedDetails then re-resolves
                // a tagged header's file position once against the new file before reading its
                // details.
                if (WasAirportsDBUpdated)
                    result._filePosAndFlags |= IsFromUpdatedAirportsDB_Mask;
                return result;
            }

            /// <summary>
            /// Example: code "KSFO" (4 characters), a 20-character name and CityState "RenoNV" (6)
            /// give 52 + 0 + 16 + 2 = 70.
            /// </summary>
            long IHasByteSize.GetByteSize()
            {
                // This is a rough memory estimate: a fixed base plus the characters beyond 4 in
                // each string.
                var baseSize = 13 * 4; // Base size for Managed object.

                // Calculate size of strings.
                if (this.AirportCode.Length > 4) baseSize += this.AirportCode.Length - 4;
                if (this.AirportName.Length > 4) baseSize += this.AirportName.Length - 4;
                if (this.CityState.Length > 4) baseSize += this.CityState.Length - 4;

                return baseSize;
            }

            GeoRectangle IHasBoundingRegion.GetBoundingRegion()
            {
                var region = new GeoRectangle(this.Location, this.Location);
                // The box extends 32768 base units each way around the point, so a search region
                // catches the airport near its location.
                region.MaxCoordinate.Latitude.BaseUnits += 32768;
                region.MaxCoordinate.Longitude.BaseUnits += 32768;
                region.MinCoordinate.Latitude.BaseUnits -= 32768;
                region.MinCoordinate.Longitude.BaseUnits -= 32768;

                return region;
            }

            /// <summary>
            /// The data file calls this with its data version. Details.Deserialize uses that
            /// version to decide whether the three chart flags are present in the record.
            /// </summary>
            Details IDataFileHeader<Header, Details>.DeserializeItem(int dataVersion, System.IO.BinaryReader reader)
            {
                try
                {
                    return Details.Deserialize(dataVersion, this, reader);
                }
                catch (Exception e)
                {
                    Log.Error("Airport.Detail.DeserializeItem() - exception: {0}, {1}", this.AirportCode, e);
                    // A record that cannot be read gives an empty Details, so browsing carries on
                    // instead of failing. The error is only logged.
                    return new Details(this);
                }


            }

            bool IDataFileHeader<Header, Details>.IsExactIdMatch(uint idCode)
            {
                return false;
            }

            /// <summary>
            /// Lets the generic data file read and write headers through Header.Deserialize and
            /// Header.Serialize. SerializationFormat starts at 1 and is only stored here.
            /// </summary>
            public class Serializer : ISerializer<Header>
            {
                public ushort SerializationFormat { get { return this._serializationFormat; } set { this._serializationFormat = value; } }

                public System.IO.BinaryReader Reader { get; set; }

                ushort _serializationFormat = 1;

                public Header Deserialize(System.IO.BinaryReader reader) { return Header.Deserialize(reader); }
                public void Serialize(Header airport, System.IO.BinaryWriter writer) { airport.Serialize(writer); }
            }
            #endregion


        }

        /// <summary>
        /// The full record for one airport. It is read from the data file on demand and holds a
        /// copy of the header it came from. Most fields are public and mutable, and several
        /// properties work out chart availability, bounding box and radius on first use and cache
        /// the answer.
        /// </summary>
        public class Details: IDataFileItem<Header, Details>
        {
            /// <summary>
            /// A copy of the header passed to the constructor. Being a struct, it does not follow
            /// later changes made to other copies.
            /// </summary>
            public Header AirportHeader;

            public string AirportCode;
            public string _ICAO_Code;
            public string SourceIdent;
            public Type AirportType;
            /// <summary>
            /// Starts null so that Serialize can detect a record with no position and fill one in
            /// through MBRCalc.
            /// </summary>
            public Coordinate Location = Coordinate.Null;
            public string AirportName;
            public OwnershipType Ownership;
            /// <summary>
            /// Starts empty and is filled by Deserialize. LongestRunway, MBRCalc, GetBestRunway,
            /// IsLighted and HasHardSurfaceRunway all scan it.
            /// </summary>
            public System.Collections.Generic.List<AirportRunway> Runways = new System.Collections.Generic.List<AirportRunway>();
            public bool IsPublic = false;
            public bool HasWeatherCapability = false;
            public Coordinate ClosestWeatherLocation;
            public Int32 Elevation = 0;

            public Airport_Data_Source DataSource;

            public string State;
            public string County;

            public string City;

            //Owner info
            public string OwnerName;
            public string OwnerAddress;
            public string OwnerCityStZip;
            public string OwnerPhone;
            //Manager Info
            public string ManagerName;
            public string ManagerAddress;
            public string ManagerCityStZip;
            public string ManagerPhone;

            //Non-SQL objects
            public System.Collections.Generic.List<AirportRemarkInfo> Remarks = new System.Collections.Generic.List<AirportRemarkInfo>();

            public System.Collections.Generic.List<CommInfo> Communications = new System.Collections.Generic.List<CommInfo>();
            public System.Collections.Generic.List<string> CommunicationRemarks = new System.Collections.Generic.List<string>();

            // Res info
            public string MagneticVariation;
            public int PatternAltitude = 0;
            public string SectionalID;

            // Location info
            public int DistanceFromCity = 0; //nm
            public string DirectionFromCity;
            //UTC time is the setting to use for these.
            public long ActivationDateTicks;
            public System.DateTime ActivationDate { get { return Time.CreateDateTime(this.ActivationDateTicks, "Airport.ActivationDate.Get"); } }

            //** Fuel Info
            public Fuel_Info FuelInfo;
            /// <summary>
            /// The stream order differs from the declaration order here: Serialize and Deserialize
            /// put HasJetBPlus before HasMogas.
            /// </summary>
            public bool HasFuelGrade80, HasFuelGrade100, HasFuelGrade100LL, HasFuelGrade115;
            public bool HasJetA, HasJetA1, HasJetA1Plus, HasJetB, HasMogas, HasJetBPlus;

            //*** Airframe info
            public Airframe_Repair_Type AirframeRepairType;
            public Powerplant_Repair_Type PowerplantRepairType;
            public Bottled_Oxygen_Availability BottledOxygenAvailability;
            public Bulk_Oxygen_Availability BulkOxygenAvailability;

            public string AttendanceSchedule;
            public string LightingSchedule;
            public Bool3 HasATC, HasRotatingBeacon;
            public bool HasApproachPlates;
            public string UnicomFrequencies;
            public string CTAFFrequency;
            public Bool3 HasSegmentedCircle, HasLandingFee;

            public int NumBasedGASingleEngine, NumBasedGAMultiEngine, NumBasedGAJet, NumBasedGAHelicopter, NumBasedGliders, NumBasedMilitary, NumBasedUltralight;
            public int NumAnnualCommercialFlights, NumAnnualTaxsolmeDexs, NumAnnualGALocal, NumAnnualGAItinerant, NumAnnualMilitary;

            /// <summary>
            /// Deserialize sets this from HasHardSurfaceRunway, and ToMini copies it to Info.
            /// </summary>
            public bool HasHardSurface;

            /// <summary>
            /// Set by MBRCalc; Info, built by ToMini, copies it.
            /// </summary>
            public GeoRectangle GeoMBR;
            /// <summary>
            /// Stays null until MaxRunwayLength is assigned. While it is null,
            /// GetScaleToFitFullScreen uses twice the longest runway instead.
            /// </summary>
            public Distance? RealviewImageDiameter;

            Distance _maxRunwayLength;
            // Maximum length in feet of all of the airports runways.
            public Distance MaxRunwayLength
            {
                get { return this._maxRunwayLength; }
                set
                {
                    this._maxRunwayLength = value;
                    {
                        // Lengths under 500 ft are raised to the helipad size for the diameter
                        // only; _maxRunwayLength keeps the true value. Example: a 5000 ft runway
                        // gives 1.4 * 5000 + 1500 = 8500 ft; a 200 ft pad gives 1.4 * 500 + 1500 =
                        // 2200 ft.
                        if (value.Feet < HeliPadMaxLengthFt)
                            value = Distance.FromFeet(HeliPadMaxLengthFt);
                    }
                    this.DiagramDiameter = Distance.FromFeet(1.4 * value.Feet + 1500);
                    this.RealviewImageDiameter = Distance.FromFeet(1.4 * value.Feet + 1500);
                }
            }


            /// <summary>
            /// Zero until Radius or MBRCalc sets it. MBRCalc's value includes the extra margin and
            /// replaces any value computed earlier.
            /// </summary>
            Distance _radius;
            /// <summary>
            /// Distance from the airport's point to its edge: half the longest runway, or half a
            /// helipad for shorter ones. Worked out once from MaxRunwayLength.
            /// </summary>
            public Distance Radius
            {
                get
                {
                    // Example: a 3000 ft maximum gives 1500 ft, and a 200 ft pad uses 500 ft and
                    // gives 250 ft. Zero means not yet set, so the value is recomputed only while
                    // it is not positive.
                    if (_radius.Feet <= 0)
                        _radius = Distance.FromFeet(Math.Max(MaxRunwayLength.Feet, HeliPadMaxLengthFt) / 2);
                    return _radius;
                }
            }
            public Distance? DiagramDiameter = null;

            /// <summary>
            /// Null means availability has not been checked. True with _airportDiagram still null
            /// means a diagram is known to exist, from the file flag or the streamed index, but its
            /// file set has not been fetched yet.
            /// </summary>
            bool? _hasDiagram;
            Charts.FileSet _airportDiagram;
            public bool HasDiagram
            {
                get
                {
                    if (_hasDiagram == null)
                    {
                        // This looks at local diagrams first without streaming. Only when none is
                        // found does it check the streamed index for the state, and the result is
                        // cached either way.
                        GetAirportDiagram(false);
                        if (_hasDiagram == false)
                        {
                            var defaultExists = false;
                            var index = Charts.AirportCharts.GetStreamedIndexFile(State, Constants.AptDiagramsDir, "A_", true, ref defaultExists);
                            _hasDiagram = (index != null && index.HasHeader(AirportCode));
                        }
                    }
                    return (bool)_hasDiagram;
                }
                set { _hasDiagram = value; }
            }

            public Charts.FileSet GetAirportDiagram() { return GetAirportDiagram(true); }
            /// <summary>
            /// Searches when availability is unknown, or when a diagram is known to exist but has
            /// not been fetched. When _hasDiagram is false, it returns the cached null without
            /// searching again.
            /// </summary>
            public Charts.FileSet GetAirportDiagram(bool allowStreaming)
            {
                if (_hasDiagram == null || ((bool)_hasDiagram && _airportDiagram == null))
                {
                    var charts = Charts.AirportCharts.CreateDiagramsOnly(this.AirportCode, this.State, allowStreaming);
                    // The search result replaces _hasDiagram. A true that came from the streamed
                    // index becomes false if the diagram cannot be fetched with the current
                    // allowStreaming setting.
                    _hasDiagram = charts.AirportDiagrams.Count > 0;
                    if ((bool)_hasDiagram)
                        _airportDiagram = charts.AirportDiagrams[0];
                }
                return _airportDiagram;
            }

            /// <summary>
            /// Null until checked, or filled straight from the record by Deserialize for data
            /// versions 100014 and later.
            /// </summary>
            bool? _hasRealviewImage;
            public bool HasRealviewImage
            {
                get
                {
                    if (_hasRealviewImage != null)
                        return (bool)_hasRealviewImage;

                    var result = IsRealviewAvailable(this.AirportHeader);
                    // A negative answer is cached only after the warning hold-off has passed.
                    // Before that, each call checks again, so images that arrive during startup
                    // are still found.
                    if (Time.ApplicationTime > EarliestTimeToWarnAboutMissingRealViews)
                        _hasRealviewImage = result;

                    return result;
                }
                set { _hasRealviewImage = value; }
            }

            /// <summary>
            /// Looks up the plates index for the airport's State and caches whether it lists
            /// AirportCode. A missing index counts as having no plates.
            /// </summary>
            bool? _hasPlates;
            public bool HasPlates
            {
                get
                {
                    if (this._hasPlates == null)
                    {
                        {
                            var defaultExists = false;
                            var index = Charts.AirportCharts.GetStreamedIndexFile(State, Constants.PlatesDir, "", true, ref defaultExists);
                            _hasPlates = (index != null && index.HasHeader(AirportCode));
                        }
                    }
                    return (bool)_hasPlates;
                }
                set { _hasPlates = value; }

            }

            /// <summary>
            /// A shared hold-off time. HasRealviewImage caches its answer and IsRealviewAvailable
            /// issues warnings only once ApplicationTime has passed it, and each warning moves it 5
            /// seconds further ahead.
            /// </summary>
            public static Time EarliestTimeToWarnAboutMissingRealViews = Time.Zero;

            /// <summary>
            /// This dictionary is private to Details and is never cleared in this class, so each
            /// state is warned about at most once per process.
            /// </summary>
            static Dictionary<string, bool> s_StateWarningsIssues = new Dictionary<string, bool>();

            /// <summary>
            /// Tries three sources in order: the streamed index without streaming, a condo file
            /// listing names that start with the lower-case code plus "_", and the streamed index
            /// with streaming allowed. A hit returns true at once and skips the warning logic.
            /// </summary>
            public static bool IsRealviewAvailable(Header airport)
            {
                bool isAvailable = false;

                var index = MapLayers.ImageLayer.GetStreamedIndexFile(airport, false);
                if (index != null)
                {
                    isAvailable = index.HasHeader((string)airport.AirportCode);
                }
                else
                {
                    var condo = MapLayers.ImageLayer.GetCondoFile(airport, false);
                    if (condo != null)
                    {
                        Log.WarnLimited("IsRealviewAvailable() - Found Condofile: {0}, {1}", airport, condo);
                        // Example: the code "SFO" gives the prefix "sfo_".
                        var aptCode = airport.AirportCode.ToLower() + "_";
                        if (condo.GetFileList(aptCode).Count > 0)
                        {
                            isAvailable = true;
                        }
                    }
                    else
                    {
                        index = MapLayers.ImageLayer.GetStreamedIndexFile(airport, true);
                        if (index != null)
                            isAvailable = index.HasHeader((string)airport.AirportCode);
                        Log.WarnLimited("IsRealviewAvailable() - failed to find Condofile, tried Streaming: {0}, {1}, {2}", airport, index, isAvailable);
                    }
                }

                if (isAvailable)
                    return true;

                // Issue warning
                if (Time.ApplicationTime > EarliestTimeToWarnAboutMissingRealViews && !EFIS.Instance.IsShowingAtHighAltitude)
                {
                    // This uses the header's two-character State, so the padded value "--" puts
                    // every airport without a state under one key.
                    var state = airport.State;
                    // Warnings are issued once per state. After each warning, further warnings are
                    // held back for 5 seconds.
                    if (!s_StateWarningsIssues.ContainsKey(state))
                    {
                        s_StateWarningsIssues.Add(state, true);
                        Log.WarnLimited("IsRealviewAvailable() - failed to find it; download required?: {0}", airport);
                        EarliestTimeToWarnAboutMissingRealViews = Time.ApplicationTime + Time.FromSeconds(5);
                    }
                }
                return false;
            }


            /// <summary>
            /// Shared by all Details objects, so highlights from several airports can be in the
            /// list at the same time.
            /// </summary>
            public static System.Collections.Generic.List<AirportRunway.DirectionalRunway> HighlightedRunways = new List<AirportRunway.DirectionalRunway>();

            public void HighlightDirectionalRunway(AirportRunway.DirectionalRunway directionalRunway)
            {
                // Only one runway per Details is highlighted. The old highlight and any stale
                // entry for the new runway (same airport code and ID, possibly a different
                // instance) are taken out of the shared list first, so the list never holds
                // duplicates.
                if (ReferenceEquals(this.HighlightedRunway, directionalRunway))
                    return;

                _RemoveExistingHighlightedRunway(this.HighlightedRunway);
                _RemoveExistingHighlightedRunway(directionalRunway);

                if (this.HighlightedRunway != null) this.HighlightedRunway.IsHighlighted = false;
                // Passing null clears this airport's highlight and adds nothing to the shared
                // list.
                this.HighlightedRunway = directionalRunway;
                if (this.HighlightedRunway != null)
                {
                    this.HighlightedRunway.IsHighlighted = true;
                    HighlightedRunways.Add(this.HighlightedRunway);
                }
            }

            /// <summary>
            /// Matches entries by airport code and runway ID rather than by reference. It clears
            /// the flag on the list's instance and removes only the first match.
            /// </summary>
            void _RemoveExistingHighlightedRunway(AirportRunway.DirectionalRunway directionalRunway)
            {
                if (directionalRunway == null) return;

                var airportCode = directionalRunway.Runway.AirportCode;

                System.Collections.Generic.List<AirportRunway.DirectionalRunway> list = Airport.Details.HighlightedRunways;
                for (var i = 0; i < list.Count; i += 1)
                {
                    AirportRunway.DirectionalRunway directionalRunway2 = list[i];
                    if (directionalRunway2.Runway.AirportCode == airportCode && directionalRunway2.ID == directionalRunway.ID)
                    {
                        Airport.Details.HighlightedRunways[i].IsHighlighted = false;
                        Airport.Details.HighlightedRunways.RemoveAt(i);
                        return;
                    }
                }
            }

            /// <summary>
            /// Only HighlightDirectionalRunway sets this.
            /// </summary>
            public AirportRunway.DirectionalRunway HighlightedRunway { get; private set; }

            /// <summary>
            /// Returns a map scale value. It reads the current scale and the smaller map dimension
            /// from the live map state, so the map must already be set up.
            /// </summary>
            public int GetScaleToFitFullScreen()
            {
                Distance airportRunwayDistance;
                if (this.LongestRunway != null)
                {
                    airportRunwayDistance = this.LongestRunway.Length;
                }
                else
                {
                    airportRunwayDistance = Distance.FromFeet(100.0);
                }

                // Runways under 200 ft, or airports with no runways (treated as 100 ft), use a
                // fixed zoom level instead of scaling.
                if (airportRunwayDistance.Feet < 200)
                {
                    return AviationMap.ScalesPerZoomLevel[4];
                }

                int currentScale = CurrentState.AviationMap._map.MapInfo.Scale;
                Distance minSize = CurrentState.AviationMap._map.MapInfo.MinimumDimension;

                // Without an image diameter, the span is twice the longest runway; a 3000 ft
                // runway gives 6000 ft.
                Distance chartDistance = this.RealviewImageDiameter == null ? Distance.FromFeet(airportRunwayDistance.Feet * 2) : this.RealviewImageDiameter.Value;
                // The new scale is the current scale times the ratio of the wanted ground span to
                // the map's smaller side. Example: an 8500 ft span on a 4250 ft view at scale 1000
                // gives 2000.
                double ratio = (chartDistance.Feet * 1.0) / (minSize.Feet * 1.0);
                return (int)Math.Round(ratio * currentScale);
            }

            /// <summary>
            /// Computes the bounding rectangle, center and radius of the airport.
            /// </summary>
            public void MBRCalc()
            {
                // Runway ends define the box only when the first runway has a valid base end.
                // Otherwise a box of the max runway length, or of 0.65 nm, is drawn around the
                // location.
                if (this.Runways != null && this.Runways.Count > 0
                    && this.Runways[0].BaseEnd.Location.IsValid)
                {
                    var points = new List<Coordinate>();
                    points.Add(this.Location);
                    foreach (var runway in this.Runways)
                    {
                        if (runway.BaseEnd.Location.IsValid)
                        {
                            points.Add(runway.BaseEnd.Location);
                        }
                        if (runway.ReciprocalEnd.Location.IsValid)
                        {
                            points.Add(runway.ReciprocalEnd.Location);
                        }
                    }
                    this.GeoMBR = new GeoRectangle(points, false);
                }
                else if (MaxRunwayLength.Feet > 0)
                {
                    GeoMBR = new GeoRectangle(Location, MaxRunwayLength);
                }
                else
                {
                    GeoMBR = new GeoRectangle(Location, Distance.FromNauticalMiles(0.65));
                }

                // The location is moved to the box centre. Boxes thinner than 1024 base units are
                // then widened by 512 on each side, so the box is never degenerate. The radius
                // adds a fixed 3038 ft margin.
                this.Location = GeoMBR.GetCenter();
                var size = GeoMBR.GetSize();
                if (size.Latitude.BaseUnits < 1024)
                {
                    GeoMBR.MinCoordinate.Latitude.BaseUnits -= 512;
                    GeoMBR.MaxCoordinate.Latitude.BaseUnits += 512;
                }
                if (size.Longitude.BaseUnits < 1024)
                {
                    GeoMBR.MinCoordinate.Longitude.BaseUnits -= 512;
                    GeoMBR.MaxCoordinate.Longitude.BaseUnits += 512;
                }
                var radius = Utilities.Geo.FindDistance(this.Location, GeoMBR.MaxCoordinate, false);
                this._radius = radius + Distance.FromFeet(3038);
            }

            #region Serialization

            /// <summary>
            /// Writes only the record body; the code, name, city/state and location are stored in
            /// the Header, and Deserialize takes them from it. Every string written must be
            /// non-null, because BinaryWriter.Write rejects null strings; only ICAO_Code has a
            /// fallback to "".
            /// </summary>
            public void Serialize(System.IO.BinaryWriter writer)
            {
                // A record with no location gets the centre of its computed box, so runway ends
                // can be written relative to it.
                if (this.Location.IsNull)
                {
                    this.MBRCalc();
                    this.Location = GeoMBR.GetCenter();
                }

                // The field order here must match Deserialize exactly. The three chart flags below
                // were added in format 100014 and are skipped when older files are read.
                writer.Write(this.ICAO_Code ?? "");
                writer.Write(this.SourceIdent);
                writer.Write((byte)this.AirportType);
                writer.Write((byte)this.Ownership);
                writer.Write(this.IsPublic);
                writer.Write(this.HasWeatherCapability);
                this.ClosestWeatherLocation.SerializeBaseUnits(writer);
                // Elevation, pattern altitude and distance are written as 16-bit values and based
                // counts as 16-bit unsigned values. Larger values wrap on write.
                writer.Write((short)this.Elevation);
                writer.Write((byte)this.DataSource);
                writer.Write(this.State);
                writer.Write(this.County);
                writer.Write(this.OwnerName);
                writer.Write(this.OwnerAddress);
                writer.Write(this.OwnerCityStZip);
                writer.Write(this.OwnerPhone);
                writer.Write(this.ManagerName);
                writer.Write(this.ManagerAddress);
                writer.Write(this.ManagerCityStZip);
                writer.Write(this.ManagerPhone);
                writer.Write(this.MagneticVariation);
                writer.Write((short)this.PatternAltitude);
                writer.Write(this.SectionalID);
                writer.Write((short)this.DistanceFromCity);
                writer.Write(this.DirectionFromCity);
                writer.Write(this.ActivationDateTicks);
                writer.Write((byte)this.FuelInfo);
                writer.Write(this.HasFuelGrade80);
                writer.Write(this.HasFuelGrade100);
                writer.Write(this.HasFuelGrade100LL);
                writer.Write(this.HasFuelGrade115);
                writer.Write(this.HasJetA);
                writer.Write(this.HasJetA1);
                writer.Write(this.HasJetA1Plus);
                writer.Write(this.HasJetB);
                writer.Write(this.HasJetBPlus);
                writer.Write(this.HasMogas);
                writer.Write((byte)this.AirframeRepairType);
                writer.Write((byte)this.PowerplantRepairType);
                writer.Write((byte)this.BottledOxygenAvailability);
                writer.Write((byte)this.BulkOxygenAvailability);
                writer.Write(this.AttendanceSchedule);
                writer.Write(this.LightingSchedule);
                writer.Write((byte)this.HasATC);
                writer.Write((byte)this.HasRotatingBeacon);
                writer.Write(this.HasApproachPlates);
                writer.Write(this.UnicomFrequencies);
                writer.Write(this.CTAFFrequency);
                writer.Write((byte)this.HasSegmentedCircle);
                writer.Write((byte)this.HasLandingFee);

                // Reading these properties can trigger chart and index lookups, so writing a
                // record may touch the disk or network.
                writer.Write(this.HasRealviewImage);
                writer.Write(this.HasDiagram);
                writer.Write(this.HasPlates);

                writer.Write((ushort)this.NumBasedGASingleEngine);
                writer.Write((ushort)this.NumBasedGAMultiEngine);
                writer.Write((ushort)this.NumBasedGAJet);
                writer.Write((ushort)this.NumBasedGAHelicopter);
                writer.Write((ushort)this.NumBasedGliders);
                writer.Write((ushort)this.NumBasedMilitary);
                writer.Write((ushort)this.NumBasedUltralight);
                // Annual counts go through _WriteNum10, which clamps each value and stores it in
                // tens instead of casting it straight to ushort.
                _WriteNum10(this.NumAnnualCommercialFlights, writer);
                _WriteNum10(this.NumAnnualTaxsolmeDexs, writer);
                _WriteNum10(this.NumAnnualGALocal, writer);
                _WriteNum10(this.NumAnnualGAItinerant, writer);
                _WriteNum10(this.NumAnnualMilitary, writer);
                // These record the largest counts seen across everything written, in statics
                // shared by the whole process.
                _SetMaxNum(
                    this.NumBasedGASingleEngine,
                    this.NumBasedGAMultiEngine,
                    this.NumBasedGAJet,
                    this.NumBasedGAHelicopter,
                    this.NumBasedGliders,
                    this.NumBasedMilitary,
                    this.NumBasedUltralight
                    );
                _SetMaxNum2(
                    this.NumAnnualCommercialFlights,
                    this.NumAnnualTaxsolmeDexs,
                    this.NumAnnualGALocal,
                    this.NumAnnualGAItinerant,
                    this.NumAnnualMilitary
                    );

                //Runways
                writer.Write((ushort)this.Runways.Count);
                foreach (var runway in this.Runways)
                    runway.Serialize(writer, this.Location);

                //Remarks
                writer.Write((ushort)this.Remarks.Count);
                foreach (var remark in this.Remarks)
                    remark.Serialize(writer);

                //Communication
                writer.Write((ushort)this.Communications.Count);
                foreach (var comm in this.Communications)
                    comm.Serialize(writer);

                //CommunicationRemarks
                writer.Write((ushort)this.CommunicationRemarks.Count);
                foreach (var comment in this.CommunicationRemarks)
                    writer.Write(comment);
            }

            void _WriteNum10(int num, System.IO.BinaryWriter writer)
            {
                // Annual counts are stored in tens, rounded up, in a ushort, after clamping to
                // 0..655000. Example: 1234 is written as 124 and reads back as 1240; 655000 is the
                // largest value (65500).
                if (num > 655000)
                    num = 655000;
                if (num < 0)
                    num = 0;

                ushort number10 = (ushort)((num + 9) / 10);
                writer.Write(number10);
            }

            /// <summary>
            /// Multiplies the stored tens by ten, so a value read back is a multiple of 10 and at
            /// most 9 above the value originally written.
            /// </summary>
            static int _ReadNum10(System.IO.BinaryReader reader)
            {
                return reader.ReadUInt16() * 10;
            }

            void _SetMaxNum(params int[] nums)
            {
                foreach (var n in nums)
                    if (n > MaxNum)
                        MaxNum = n;
            }
            public static int MaxNum = 0;

            /// <summary>
            /// MaxNum2 tracks the raw annual counts seen before _WriteNum10 clamps or rounds them.
            /// </summary>
            void _SetMaxNum2(params int[] nums)
            {
                foreach (var n in nums)
                    if (n > MaxNum2)
                        MaxNum2 = n;
            }
            public static int MaxNum2 = 0;


            /// <summary>
            /// The header's code, name, city and location are taken from the header passed in, and
            /// everything else is read from the stream in exactly the order Serialize writes it.
            /// </summary>
            public static Details Deserialize(int dataVersion, Header airport, System.IO.BinaryReader reader)
            {
                // A header with no location yields an empty Details without reading from the
                // stream, so the reader position is left unchanged.
                if (airport.IsNull)
                {
                    return new Details(airport);
                }

                // Files older than 100014 lack the three chart flags. Leaving them null makes the
                // properties work them out on first use.
                bool old = dataVersion < 100014;
                // Assignments in an object initializer run in the order written, so each reader
                // call consumes the next field. Reordering them would misread the whole record.
                var result = new Details(airport)
                {
                    AirportCode = (string)airport.AirportCode,
                    AirportName = (string)airport.AirportName,
                    City = airport.City,
                    Location = airport.Location,

                    ICAO_Code = reader.ReadString(),
                    SourceIdent = reader.ReadString(),
                    AirportType = (Type)reader.ReadByte(),
                    Ownership = (OwnershipType)reader.ReadByte(),
                    IsPublic = reader.ReadBoolean(),
                    HasWeatherCapability = reader.ReadBoolean(),
                    ClosestWeatherLocation = Coordinate.FromDeserialization(reader),
                    Elevation = reader.ReadInt16(),
                    DataSource = (Airport_Data_Source)reader.ReadByte(),
                    State = reader.ReadString(),
                    County = reader.ReadString(),
                    OwnerName = reader.ReadString(),
                    OwnerAddress = reader.ReadString(),
                    OwnerCityStZip = reader.ReadString(),
                    OwnerPhone = reader.ReadString(),
                    ManagerName = reader.ReadString(),
                    ManagerAddress = reader.ReadString(),
                    ManagerCityStZip = reader.ReadString(),
                    ManagerPhone = reader.ReadString(),
                    MagneticVariation = reader.ReadString(),
                    PatternAltitude = reader.ReadInt16(),
                    SectionalID = reader.ReadString(),
                    DistanceFromCity = reader.ReadInt16(),
                    DirectionFromCity = reader.ReadString(),
                    ActivationDateTicks = reader.ReadInt64(),
                    FuelInfo = (Fuel_Info)reader.ReadByte(),
                    HasFuelGrade80 = reader.ReadBoolean(),
                    HasFuelGrade100 = reader.ReadBoolean(),
                    HasFuelGrade100LL = reader.ReadBoolean(),
                    HasFuelGrade115 = reader.ReadBoolean(),
                    HasJetA = reader.ReadBoolean(),
                    HasJetA1 = reader.ReadBoolean(),
                    HasJetA1Plus = reader.ReadBoolean(),
                    HasJetB = reader.ReadBoolean(),
                    HasJetBPlus = reader.ReadBoolean(),
                    HasMogas = reader.ReadBoolean(),
                    AirframeRepairType = (Airframe_Repair_Type)reader.ReadByte(),
                    PowerplantRepairType = (Powerplant_Repair_Type)reader.ReadByte(),
                    BottledOxygenAvailability = (Bottled_Oxygen_Availability)reader.ReadByte(),
                    BulkOxygenAvailability = (Bulk_Oxygen_Availability)reader.ReadByte(),
                    AttendanceSchedule = reader.ReadString(),
                    LightingSchedule = reader.ReadString(),
                    HasATC = (Bool3)reader.ReadByte(),
                    HasRotatingBeacon = (Bool3)reader.ReadByte(),
                    HasApproachPlates = reader.ReadBoolean(),
                    UnicomFrequencies = reader.ReadString(),
                    CTAFFrequency = reader.ReadString(),
                    HasSegmentedCircle = (Bool3)reader.ReadByte(),
                    HasLandingFee = (Bool3)reader.ReadByte(),

                    _hasRealviewImage = !old ? reader.ReadBoolean() : (bool?)null,
                    _hasDiagram = !old ? reader.ReadBoolean() : (bool?)null,
                    _hasPlates = !old ? reader.ReadBoolean() : (bool?)null,

                    NumBasedGASingleEngine = reader.ReadUInt16(),
                    NumBasedGAMultiEngine = reader.ReadUInt16(),
                    NumBasedGAJet = reader.ReadUInt16(),
                    NumBasedGAHelicopter = reader.ReadUInt16(),
                    NumBasedGliders = reader.ReadUInt16(),
                    NumBasedMilitary = reader.ReadUInt16(),
                    NumBasedUltralight = reader.ReadUInt16(),
                    NumAnnualCommercialFlights = _ReadNum10(reader),
                    NumAnnualTaxsolmeDexs = _ReadNum10(reader),
                    NumAnnualGALocal = _ReadNum10(reader),
                    NumAnnualGAItinerant = _ReadNum10(reader),
                    NumAnnualMilitary = _ReadNum10(reader),
                };

                var details = result;
                // An empty ICAO code falls back to the airport's own code.
                if (details.ICAO_Code == "")
                    details.ICAO_Code = details.AirportCode;

                // Header is a struct, so this sets MoreInfo only on the local copy, but runways
                // deserialized below can still see the details.
                airport.MoreInfo = details;
                // Starts at zero, so an airport with no runways ends with MaxRunwayLength zero and
                // diameters computed from the 500 ft floor: 1.4 * 500 + 1500 = 2200 ft.
                var maxRunwayLength = Distance.Zero;
                //Runways
                {
                    var count = reader.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        AirportRunway runway = AirportRunway.Deserialize(airport, reader);
                        details.Runways.Add(runway);
                        if (runway.Length > maxRunwayLength)
                            maxRunwayLength = runway.Length;
                    }
                }
                // The setter also sets the diagram and image diameters from the longest runway.
                details.MaxRunwayLength = maxRunwayLength;
                //Remarks
                {
                    // Each list here is preceded by a ushort count, matching the counts Serialize
                    // writes before each list.
                    var countMax = reader.ReadUInt16();
                    for (int p = 0; p < countMax; p++)
                    {
                        var remark = AirportRemarkInfo.Deserialize(reader);
                        details.Remarks.Add(remark);
                    }
                }
                //Communication
                {
                    var countMax = reader.ReadUInt16();
                    for (int p = 0; p < countMax; p++)
                    {
                        var comm = CommInfo.Deserialize(reader);
                        details.Communications.Add(comm);
                    }
                }
                //CommunicationRemarks
                {
                    var countMax = reader.ReadUInt16();
                    for (int p = 0; p < countMax; p++)
                    {
                        var comment = reader.ReadString();
                        details.CommunicationRemarks.Add(comment);
                    }
                }

                // Derived from the runways just read rather than stored in the record.
                details.HasHardSurface = details.HasHardSurfaceRunway;

                return details;
            }

            #endregion

            #region Stats
            /// <summary>
            /// Worked out on first access and then kept. Later changes to the counts or the runways
            /// are not reflected in it.
            /// </summary>
            AirportStats _stats = null;
            public AirportStats Stats
            {
                get
                {
                    if (_stats == null)
                        _stats = this.CalculateAirportStats();                    
                    return _stats;
                }
            }

            /// <summary>
            /// Uses the summed annual operations, or an estimate from based aircraft when that sum
            /// is zero. NumRunways is 1 with no runways and 2 otherwise, whatever the actual count.
            /// </summary>
            AirportStats CalculateAirportStats()
            {
                var result = new AirportStats();
                result.EstimatedNumFlights = this.NumOperations_Calc;
                if (result.EstimatedNumFlights == 0)
                    result.EstimatedNumFlights = this.EstimateNumFlights();

                if (this.Runways.Count == 0)
                    result.NumRunways = 1;
                else
                    result.NumRunways = 2;
                
                return result;
            }

            int EstimateNumFlights()
            {
                // The estimate is a fixed factor per based aircraft with a floor of 25. Example:
                // 10 based aircraft gives round(61.16 * 10) = 612.
                var numFlights = Convert.ToInt32(91.738434f / 1.5f * NumPrivateBased_Calc);
                if (numFlights < 25)
                    numFlights = 25;
                return numFlights;
            }

            /// <summary>
            /// The sum of the five annual counts. After a file round trip each count is a multiple
            /// of 10.
            /// </summary>
            public int NumOperations_Calc
            {
                get
                {
                    return this.NumAnnualCommercialFlights + this.NumAnnualGAItinerant +
                           this.NumAnnualGALocal + this.NumAnnualMilitary + this.NumAnnualTaxsolmeDexs;
                }
            }

            /// <summary>
            /// Equals NumBased_Calc without military-based aircraft. EstimateNumFlights uses this
            /// one.
            /// </summary>
            public int NumPrivateBased_Calc
            {
                get
                {
                    return this.NumBasedGAHelicopter + this.NumBasedGAJet + this.NumBasedGAMultiEngine +
                           this.NumBasedGASingleEngine + this.NumBasedUltralight + this.NumBasedGliders;
                }
            }

            public int NumBased_Calc
            {
                get
                {
                    return this.NumBasedGAHelicopter + this.NumBasedGAJet + this.NumBasedGAMultiEngine +
                           this.NumBasedGASingleEngine + this.NumBasedGliders + this.NumBasedMilitary +
                           this.NumBasedUltralight;
                }
            }
            #endregion

            /// <summary>
            /// Incremented for each Details created, including the blank ones made for failed or
            /// empty reads. It gives ToString a number that tells instances apart.
            /// </summary>
            static int s_InstanceCount = 0;
            readonly int _instanceNumber;

            public Details(Header header)
            {
                this.AirportHeader = header;
                this._instanceNumber = ++s_InstanceCount;
            }

            public override string ToString()
            {
                return this.AirportTypeName + "[#" + this._instanceNumber + ":" + this.AirportName + "]";
            }


            public string ICAO_Code
            {
                get { return this._ICAO_Code; }

                set { this._ICAO_Code = value; }
            }
            public string AirportTypeName
            {
                get { return Airport.GetTypeName(this.AirportType); }
            }

            /// <summary>
            /// This is based on the airport type alone. Header.IsHeliport is a stored bit copied
            /// from this value by UpdateFromDetails.
            /// </summary>
            public bool IsHeliport { get { return this.AirportType == Type.HELIPORT; } }

            /// <summary>
            /// Joins each runway as its ID pair, " - ", its length in feet and " ft", separated by
            /// ", ". An airport with no runways gives an empty string.
            /// </summary>
            public string RunwayDescriptorsString
            {
                get
                {
                    var desc = "";
                    AirportRunway r = null;
                    foreach (var runway1 in this.Runways)
                    {
                        r = runway1;
                        if (desc != string.Empty)
                            desc += ", ";
                        desc += r.RunwayIDPair + " - " + r.Length.Feet + " ft";
                    }
                    return desc;
                }
            }

            /// <summary>
            /// IsPublic is checked first, so a public military-owned field reads "Public".
            /// </summary>
            public string IsPublicText
            {
                get
                {
                    if (this.IsPublic)
                        return "Public";
                    if (this.Ownership == OwnershipType.MilitaryOwned)
                        return "Military";
                    return "Private";
                }
            }

            /// <summary>
            /// Writes HeadwindRating onto the runway objects themselves, so the ratings stay after
            /// the call and the next call overwrites them. The returned list is new, and Runways
            /// keeps its own order.
            /// </summary>
            public List<AirportRunway> SortRunwaysForBestHeadwind(Angle windDirection)
            {
                // As which direction to look at for best headwind.  Default above is the direction the wind is blowing -- same 
                // as winds aloft normally given -- from North = 0, now it is 180
                windDirection.Degrees += 180; 
                windDirection.Normalize();

                var list = new System.Collections.Generic.List<AirportRunway>(this.Runways.Count);
                foreach (var runway in this.Runways)
                {
                    if (windDirection.IsNull)
                    {
                        // With no wind the rating is the length itself, so the ascending sort puts
                        // the shortest runway first. GetBestRunway does the opposite in this case
                        // and favours the longest.
                        runway.HeadwindRating = runway.Length.Feet;
                    }
                    else
                    {
                        // Example: a runway heading of 130° against a target of 120° gives 10. A
                        // heading of 280° gives 160, folded to 20, because the runway can be used
                        // from either end.
                        var delta = runway.BaseDirection.TrueAngle - windDirection;
                        delta.Normalize();
                        var val = System.Math.Abs(delta.Degrees);
                        if (val > 90) val = 180 - val;
                        // Rating packs the angle off the runway axis into the high 16 bits and
                        // (60000 - length in feet) into the low bits, so a smaller angle always
                        // wins and length only breaks ties. Example: 10° off on a 5000 ft runway
                        // gives (10 << 16) + 55000 = 710360, and 10° off on 8000 ft gives 707360,
                        // which sorts first. Lengths above 60000 ft would borrow from the angle
                        // bits.
                        runway.HeadwindRating = (val << 16) + (60000 - runway.Length.Feet);
                    }
                    list.Add(runway);
                }

                list.Sort(_CompareRunwayMethod);
                return list;
            }
            /// <summary>
            /// Compares by rating alone. List.Sort is not a stable sort, so runways with equal
            /// ratings can come back in either order.
            /// </summary>
            static int _CompareRunways(AirportRunway rw1, AirportRunway rw2)
            {
                return rw1.HeadwindRating.CompareTo(rw2.HeadwindRating);
            }
            System.Comparison<AirportRunway> _CompareRunwayMethod = new System.Comparison<AirportRunway>(_CompareRunways);

            /// <summary>
            /// Returns the runway with the least headwind.  No wind = {Longest Runway}.
            /// </summary>
            /// <param name="windDirection">Angle represnting the wind direction that
            /// the wind is blowing (not the direction the wind is coming from)</param>
            /// <param name="acp">Aircraft profile used to filter the runways.</param>
            /// <returns>the AirportRunway with the least headwind.  No wind = {Longest Runway}.</returns>
            public AirportRunway GetBestRunway(Angle windDirection, AircraftProfile acp)
            {
                if (!windDirection.IsNull)
                {
                    // Callers pass the direction the wind blows toward. Adding 180 turns it into
                    // the direction the aircraft should face to get a headwind.
                    windDirection.Degrees += 180;
                    windDirection.Normalize();
                }

                // Any real rating is below the starting value, so the first runway that passes the
                // filters is taken first.
                var headWindRatingMin = Int32.MaxValue;
                AirportRunway bestRunway = null;
                Int32 headWindRating;

                var firstAttempt = true;
                while (true) // Second pass ignores the aircraft profile if the first found nothing.
                {
                    foreach (var runway in this.Runways)
                    {
                        // Short runways with no reciprocal end (under 120 ft, usually helipads)
                        // are skipped unless helicopter data is enabled. This also applies on the
                        // second pass.
                        if (String.IsNullOrEmpty(runway.ReciprocalDirection.ID) && runway.Length.Feet < 120 && !CurrentState.Settings.DownloadHELO)
                            continue;

                        if (firstAttempt)
                        {
                            if (!_DoesRunwayMatch(runway, acp))
                                continue;
                        }

                        if (windDirection.IsNull)
                        {
                            // With no wind only length counts. 60000 - length makes the longest
                            // runway the smallest rating.
                            headWindRating = 60000 - runway.Length.Feet;
                        }
                        else
                        {
                            var delta = runway.BaseDirection.TrueAngle - windDirection;
                            delta.Normalize();
                            var val = System.Math.Abs(delta.Degrees);
                            if (val > 90) val = 180 - val;


                            // High 16 bits rate the wind angle, low bits favour the longer runway.
                            headWindRating = (val << 16) + (60000 - runway.Length.Feet);
                        }

                        // The strict less-than keeps the earlier runway in Runways order when two
                        // ratings tie.
                        if (headWindRating < headWindRatingMin)
                        {
                            bestRunway = runway;
                            headWindRatingMin = headWindRating;
                        }
                    }
                    // The second pass runs only when the aircraft profile filtered out every
                    // runway. It then picks among all runways, so a result is returned whenever
                    // any runway survives the helipad rule.
                    if (bestRunway != null || !firstAttempt)
                        break;
                    firstAttempt = false;
                }

                return bestRunway;
            }

            /// <summary>
            /// A runway passes when its length in feet reaches the profile minimum and either of
            /// its two surface types falls in a class the profile allows. Each of the four checks
            /// can only add matches.
            /// </summary>
            bool _DoesRunwayMatch(AirportRunway rwy, AircraftProfile acp)
            {
                if (rwy.Length.Feet < acp.MinRunwayLength)
                    return false;

                var surface1 = AirportRunway.GetRunwaySurfaceClass(rwy.SurfaceType1);
                var surface2 = AirportRunway.GetRunwaySurfaceClass(rwy.SurfaceType2);

                if (acp.AllowRunways_Hard && _DoesRunwayMatch(surface1, surface2, Surface_Class.Hard))
                    return true;
                if (acp.AllowRunways_Soft && _DoesRunwayMatch(surface1, surface2, Surface_Class.Soft))
                    return true;
                if (acp.AllowRunways_Frozen && _DoesRunwayMatch(surface1, surface2, Surface_Class.Frozen))
                    return true;
                if (acp.AllowRunways_Water && _DoesRunwayMatch(surface1, surface2, Surface_Class.Water))
                    return true;

                return false;
            }

            bool _DoesRunwayMatch(Surface_Class sc1, Surface_Class sc2, Surface_Class sc)
            {
                return (sc1 == sc || sc2 == sc);
            }

            /// <summary>
            /// Returns the first runway among those of equal greatest length, or null when the list
            /// is empty.
            /// </summary>
            public AirportRunway LongestRunway
            {
                get
                {
                    AirportRunway longestRun = null;
                    foreach (var runway in this.Runways)
                    {
                        if (longestRun == null || (runway.Length > longestRun.Length))
                            longestRun = runway;
                    }
                    if (longestRun != null)
                        return longestRun;
                    else
                        return null;
                }
            }

            /// <summary>
            /// Only asphalt and concrete count; treated, brick and composite surfaces do not.
            /// </summary>
            public bool HasHardSurfaceRunway
            {
                get
                {
                    foreach (var rw in this.Runways)
                    {
                        if (rw.SurfaceType1 == Surface_Type.Asphalt ||
                            rw.SurfaceType2 == Surface_Type.Asphalt ||
                            rw.SurfaceType1 == Surface_Type.Concrete ||
                            rw.SurfaceType2 == Surface_Type.Concrete)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Light_Intensity values above 1 (HIGH, MED, LOW, NSTD) count as lit. Unknown (0) and
            /// NONE (1) do not.
            /// </summary>
            public bool IsLighted
            {
                get
                {
                    foreach (var rw in this.Runways)
                        if ((byte)rw.LightIntensity > 1)
                            return true;
                    return false;
                }

            }

            public string NiceAddress
            {
                get
                {
                    return this.City + ", " + this.State;
                }
            }

            /// <summary>
            /// The same sum as NumOperations_Calc.
            /// </summary>
            public int Size
            {
                get
                {
                    return this.NumAnnualCommercialFlights + this.NumAnnualGAItinerant + this.NumAnnualGALocal +
                           this.NumAnnualMilitary + this.NumAnnualTaxsolmeDexs;
                }
            }

            /// <summary>
            /// Gives display text for the type. Values outside the enum fall to "Unknown", where
            /// indexing TypeNames would throw.
            /// </summary>
            public string AirportTypeText()
            {
                switch (this.AirportType)
                {
                    case Type.AIRPORT:
                        return "Airport";
                    case Type.BALLOONPORT:
                        return "Balloonport";
                    case Type.GLIDERPORT:
                        return "Gliderport";
                    case Type.HELIPORT:
                        return "Heliport";
                    case Type.SEAPLANEBASE:
                        return "Sea Plane Base";
                    case Type.STOLPORT:
                        return "STOLport";
                    case Type.ULTRALIGHT:
                        return "Ultralight Airport";
                    case Type.UNKNOWN:
                        return "Unknown";
                    default:
                        return "Unknown";
                }
            }

            public string AttendanceScheduleText()
            {
                var sched = "";
                // A null schedule fails the equality checks and then throws at IndexOf.
                if (this.AttendanceSchedule == string.Empty)
                {
                    sched = "Unknown"; //No code
                }
                else if (this.AttendanceSchedule == "UNATNDD")
                {
                    sched = "Unattended";
                }
                else if (this.AttendanceSchedule.IndexOf("IREG") > 0)
                {
                    sched = "Irregular Schedule";
                }
                else
                {
                    // The expected format is comma-separated items of three "/"-parts: period,
                    // days, hours. "ALL" expands to text. Items with fewer than three parts are
                    // skipped, and if nothing is parsed the raw text is shown.
                    foreach (var schedule1 in this.AttendanceSchedule.Split(",".ToCharArray()))
                    {
                        // Example: "ALL/ALL/0600-2200" gives "ALL YEAR, 0600-2200".
                        // "SUMMER/MON-FRI/ALL" gives "MON-FRI,  24 HRS/DAY", with the first part
                        // dropped and two spaces after the comma.
                        var item = schedule1.Split("/".ToCharArray());
                        if (item.Length >= 3)
                        {
                            var what = item[0];
                            var textDescription = item[1];
                            var timeOfDay = item[2];
                            if (sched != string.Empty)
                                sched += "\r\n";

                            if (what == "ALL")
                                sched += "ALL YEAR, ";

                            if (textDescription != "ALL")
                                sched += textDescription + ", ";

                            if (timeOfDay == "ALL")
                                sched += " 24 HRS/DAY";
                            else
                                sched += timeOfDay;
                        }
                    }
                }

                if (sched == string.Empty && this.AttendanceSchedule != string.Empty)
                    sched = this.AttendanceSchedule;
                else if (sched == string.Empty)
                    sched = "Unknown";
                return sched;
            }

            public string GetOwnershipTypeText()
            {
                switch (this.Ownership)
                {
                    case OwnershipType.MilitaryOwned:
                        return "Military";
                    case OwnershipType.PrivatelyOwned:
                        return "Private";
                    case OwnershipType.PubliclyOwned:
                        return "Public";
                    default:
                        return "Unknown";
                }
            }

            public string GetAvailableFuelText()
            {
                var fuelTypes = "";
                // Example: 100LL and Jet A give "100LL, Jet A". No grade flags with FuelInfo
                // NoFuel give "Not available".
                if (this.HasFuelGrade80)
                    fuelTypes += "80, ";
                if (this.HasFuelGrade100)
                    fuelTypes += "100, ";
                if (this.HasFuelGrade100LL)
                    fuelTypes += "100LL, ";
                if (this.HasFuelGrade115)
                    fuelTypes += "115, ";
                if (this.HasJetA)
                    fuelTypes += "Jet A, ";
                if (this.HasJetA1)
                    fuelTypes += "Jet A1, ";
                if (this.HasJetA1Plus)
                    fuelTypes += "Jet A1+, ";
                if (this.HasJetB)
                    fuelTypes += "Jet B, ";
                if (this.HasJetBPlus)
                    fuelTypes += "Jet B+, ";
                if (this.HasMogas)
                    fuelTypes += "Automotive, ";
                // This removes the trailing ", " from the last fuel appended.
                if (fuelTypes != string.Empty)
                    fuelTypes = fuelTypes.Substring(0, fuelTypes.Length - 2);
                else if (this.FuelInfo == Fuel_Info.HasFuel_UnknownType |
                          this.FuelInfo == Fuel_Info.HasFuel_TypeKnown)
                {
                    fuelTypes = "Available, type unknown";
                }
                else if (this.FuelInfo == Fuel_Info.NoFuel)
                {
                    fuelTypes = "Not available";
                }
                else
                {
                    fuelTypes = "unknown";
                }
                return fuelTypes;
            }

            public void CompleteRunwaysIfNecessary()
            {
                CompleteRunwaysIfNecessary(false);
            }

            public void CompleteRunwaysIfNecessary(bool ignoreMagVar)
            {
                // If a runway is only partially defined, guess its end points from its ID and length.
                foreach (var runway1 in this.Runways)
                {
                    if (runway1.ReciprocalEnd.Location.IsNull || runway1.BaseEnd.Location.IsNull)
                    {
                        Coordinate base1;
                        Coordinate reciprocal;
                        // Both ends are guessed from the reciprocal-end ID and the length around
                        // the airport location. Both ends are replaced even if one was known, and
                        // the runway is marked estimated.
                        AirportRunway.GuessRunwayEndPoints(this.Location, runway1.ReciprocalEnd.ID, runway1.Length, out base1, out reciprocal, ignoreMagVar);
                        runway1.BaseEnd.Location = base1;
                        runway1.ReciprocalEnd.Location = reciprocal;
                        runway1.ReciprocalEnd.Elevation = this.Elevation;
                        runway1.BaseEnd.Elevation = this.Elevation;
                        runway1.IsRunwayEstimated = true;
                        runway1.ResetDirectionalRunways();
                    }
                }
            }

            #region Mini-Info
            /// <summary>
            /// Copies the summary fields and each runway's ends, length and width into a new Info.
            /// MaxRunwayWidth is not set here; it stays zero unless Info.MBRCalc takes the runway
            /// path.
            /// </summary>
            public Airport.Info ToMini()
            {
                var info = new Airport.Info();
                info.AirportCode = this.AirportCode;
                info.GeoMBR = this.GeoMBR;
                info.Location = this.Location;
                info.HasAtc = this.HasATC;
                info.HasHardSurface = this.HasHardSurface;
                info.IsPublic = this.IsPublic;
                info.AirportType = this.AirportType;
                info.MaxRunwayLength = this.MaxRunwayLength;
                info.OwnershipType = Ownership;

                foreach (var rw in this.Runways)
                {
                    AirportRunway.Info rwInfo = new AirportRunway.Info();
                    rwInfo.BaseEndID = rw.BaseEnd.ID;
                    rwInfo.BaseEndRunwayStart = rw.BaseEnd.Location;
                    rwInfo.Length = rw.Length;
                    rwInfo.ReciprocalEndID = rw.ReciprocalEnd.ID;
                    rwInfo.ReciprocalEndRunwayStart = rw.ReciprocalEnd.Location;
                    rwInfo.Width = rw.Width;

                    info.Runways.Add(rwInfo);
                }

                return info;
            }
            #endregion


            #region Deal with Comm-Info
            public struct CommFrequency
            {
                public CommFreqType Type;
                public string Frequency;

                public CommFrequency(CommFreqType type, string freq)
                {
                    this.Type = type;
                    this.Frequency = freq;
                }
            }

            public enum CommFreqType : byte { _None, TWR, CTAF, Unicom, ATIS, ASOS, AWOS }

            /// <summary>
            /// Name substrings for each group, tested with string.Contains, which is
            /// case-sensitive.
            /// </summary>
            static string[] s_CommNames1 = new string[] { "TOWER TOWER", "TOWER" };
            static string[] s_CommNames2 = new string[] { "CTAF", "UNICOM" };
            static string[] s_CommNames3 = new string[] { "ATIS", "ASOS", "AWOS" };

            /// <summary>
            /// This is an iterator, so Communications and the military-frequency setting are read
            /// when the result is enumerated, not when the method is called.
            /// </summary>
            public IEnumerable<CommFrequency> GetCommFrequencies()
            {

                // Tower wins over CTAF/Unicom, so only one of those two groups is shown. Weather
                // frequencies are added after it, skipping one that repeats the text of the one
                // just before it.
                var commInfos = FindFreqsByType(this.Communications, s_CommNames1);
                if (commInfos.Count > 0)
                {
                    // Only the first matching tower entry is shown; any other tower entries that
                    // matched are left out.
                    CommFreqType type = CommFreqType.TWR;
                    yield return new CommFrequency(type, commInfos[0].TextFrequencies(CurrentState.Settings.IncludeMilitaryFreqs, true, ", "));
                }
                else
                {
                    commInfos = FindFreqsByType(this.Communications, s_CommNames2);
                    if (commInfos.Count > 0)
                    {
                        // An entry whose name contains "CTAF" is typed CTAF, even if it also
                        // mentions UNICOM.
                        CommFreqType type = commInfos[0].Name.Contains("CTAF") ? CommFreqType.CTAF : CommFreqType.Unicom;
                        yield return new CommFrequency(type, commInfos[0].TextFrequencies(CurrentState.Settings.IncludeMilitaryFreqs, true, ", "));
                    }
                }
                commInfos = FindFreqsByType(this.Communications, s_CommNames3);
                if (commInfos.Count > 0)
                {
                    // Only back-to-back repeats are skipped: texts X, X, Y, X yield X, Y, X.
                    string lastFreqText = null;
                    foreach (var comm in commInfos)
                    {
                        // The type is chosen in the order ATIS, then ASOS, with AWOS as the
                        // fallback.
                        CommFreqType type = comm.Name.Contains("ATIS") ? CommFreqType.ATIS : comm.Name.Contains("ASOS") ? CommFreqType.ASOS : CommFreqType.AWOS;
                        
                        string freqText = comm.TextFrequencies(CurrentState.Settings.IncludeMilitaryFreqs, true, ", ");
                        if (!String.IsNullOrEmpty(freqText) && freqText != lastFreqText)
                        {
                            lastFreqText = freqText;
                            yield return new CommFrequency(type, freqText);
                        }
                    }
                }
            }

            List<CommInfo> FindFreqsByType(System.Collections.Generic.List<CommInfo> commInfos, string[] patternsStrings)
            {
                System.Collections.Generic.List<CommInfo> list = new System.Collections.Generic.List<CommInfo>();

                // Results are grouped by pattern order, and a name matching several patterns
                // appears more than once. "TOWER TOWER" is listed first so those entries come
                // ahead.
                foreach (var pattern in patternsStrings)
                {
                    foreach (var ci in commInfos)
                    {
                        if (ci.Name.Contains(pattern))
                        {
                            list.Add(ci);
                        }
                    }
                }
                return list;
            }
            #endregion


            #region IDataFileItem<Header, Details> Members

            /// <summary>
            /// The details add nothing to the header's verdict and pass its match result through.
            /// </summary>
            ResultMatchType IDataFileItem<Header, Details>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return hdrMatchResult;
            }

            Coordinate IDataFileItem<Header, Details>.Location { get { return this.Location; } }

            /// <summary>
            /// The new header takes its fields from these details, and its file position starts at
            /// 0.
            /// </summary>
            Header IDataFileItem<Header, Details>.CreateHeader()
            {
                return Header.CreateFromDetails(this);
            }
            #endregion

        }

        public class AirportStats
        {
            public int NumRunways;
            public int EstimatedNumFlights;
        }

        /// <summary>
        /// Maps four-character ICAO codes to indexes into DataFile.Headers. The codes are packed
        /// into one string, with a list of ushort indexes kept in the same order.
        /// </summary>
        public class ICAO_CodesTable : IDataSerializer
        {
            ushort _serializationFormat = 1;
            public ushort SerializationFormat { get { return this._serializationFormat; } set { this._serializationFormat = value; } }

            string _codes = "";
            List<ushort> _headerIndices = new List<ushort>(0);

            public int Count { get { return this._headerIndices.Count; } }

            public ICAO_CodesTable()
            {
            }

            /// <summary>
            /// icaoCodes[i] pairs with headerIndices[i].
            /// </summary>
            public ICAO_CodesTable(List<string> icaoCodes, List<int> headerIndices)
            {
                var codeChars = new System.Text.StringBuilder(icaoCodes.Count * 5);
                foreach (var e in icaoCodes)
                {
                    // Codes are packed four characters each in one string. Entry i sits at offset
                    // i * 4, and its header index sits at _headerIndices[i].
                    if (e.Length != 4)
                        throw new Exception("ICAO code not of expected length == 4 : " + e);
                    codeChars.Append(e);
                }
                this._codes = codeChars.ToString();
                if (this._codes.Length / 4 != icaoCodes.Count)
                    throw new Exception("ICAO Codes corrupted.  Fix the code");
                this._headerIndices = new List<ushort>(headerIndices.Count);
                foreach (var i in headerIndices)
                {
                    // Header indices must fit in a ushort, so the table can only point at the
                    // first 65536 headers.
                    var index = (ushort)i;
                    if (index != i)
                        throw new Exception("ICAO Code index out of range.  Must be convertible to type ushort: " + i);
                    this._headerIndices.Add(index);
                }
            }

            /// <summary>
            /// reason is used only in the warning text. The out header is Header.Null whenever the
            /// result is false.
            /// </summary>
            public bool TryGetValue(string reason, string icaoCode, out Airport.Header header)
            {
                header = Airport.Header.Null;
                if (String.IsNullOrEmpty(icaoCode))
                    return false;

                // A 3-character code is looked up as its K-prefixed form.
                if (icaoCode.Length == 3)
                    icaoCode = "K" + icaoCode;

                if (icaoCode.Length != 4)
                {
                    Log.Warn("ICAO_Code is not of correct length == 4!  Can't do match: '{0}', Length = {1}, {2}", icaoCode, icaoCode.Length, reason);
                    return false;
                }


                var length = this.Count;

                // Linear scan over packed 4-character entries, taking the first full match. Cost
                // grows with table size.
                for (var i = 0; i < length; ++i)
                {
                    var start = i * 4;

                    // The inner loop stops at the first differing character, so reaching j == 3
                    // means all four characters matched.
                    for (var j = 0; j < 4; ++j)
                    {
                        if (icaoCode[j] != this._codes[start + j])
                            break;

                        if (j == 3)
                        {
                            // Find match.
                            var headerIndex = this._headerIndices[i];
                            // Airport.DataFile must be loaded, because the stored index points
                            // into its Headers list.
                            header = Airport.DataFile.Headers[headerIndex];
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Writes the count as an int, then the packed string, then each ushort index, which is
            /// the layout Deserialize reads back.
            /// </summary>
            void IDataSerializer.Serialize(System.IO.BinaryWriter writer)
            {
                writer.Write(this.Count);
                writer.Write(this._codes);
                foreach (var i in this._headerIndices)
                {
                    writer.Write(i);
                }
            }

            void IDataSerializer.Deserialize(System.IO.BinaryReader reader)
            {
                var count = reader.ReadInt32();
                this._codes = reader.ReadString();
                // A count that does not match the packed string length empties the table instead
                // of failing. Lookups then find nothing.
                if (count != this._codes.Length / 4)
                {
                    this._codes = "";
                    this._headerIndices = new List<ushort>(0);
                    Log.Critical("Corrupted Airports4.DB: {0} != {1}", count, this.Count);
                    return;
                }

                this._headerIndices = new List<ushort>(count);
                for (var i = 0; i < count; ++i)
                {
                    var value = reader.ReadUInt16();
                    this._headerIndices.Add(value);
                }
            }
        }

        /// <summary>
        /// A reduced airport record with two binary layouts. BinSerialize and BinDeserialize use
        /// flag bytes and 32-bit fields. Serialize and Deserialize use byte-sized fields and are
        /// the pair SectorSerializer calls.
        /// </summary>
        public class Info : Utilities.IBinSerializable, IHasByteSize, IHasBoundingRegion, IDisposable, IIsDisposed
        {
            public Coordinate Location = Coordinate.Null;
            public GeoRectangle GeoMBR;
            public Bool3 HasAtc;
            public bool IsPublic;
            public Type AirportType;
            public OwnershipType OwnershipType;
            /// <summary>
            /// Zero until MBRCalc records the widest runway. Neither binary layout stores it.
            /// </summary>
            public Distance MaxRunwayWidth = Distance.Zero;
            public Distance MaxRunwayLength;
            public string AirportCode;
            public bool HasHardSurface;

            public List<AirportRunway.Info> Runways = new List<AirportRunway.Info>();

            public bool IsHeliport { get { return this.AirportType == Type.HELIPORT; } }

            public void Dispose() { }
            public bool IsDisposed { get { return false; } }

            public override string ToString()
            {
                return "Airport[" + this.AirportCode + "]";
            }

            #region "string's as data-members" = Serialize Support
            long IHasByteSize.GetByteSize()
            {
                return ByteSize.CalculateSize(this, 37
                                            + ByteSize.OfString(AirportCode) + 1 
                                            + ByteSize.OfListOwned(this.Runways,false));
            }

            /// <summary>
            /// Create Maximum Bounding Rectangle for this airport.
            /// </summary>
            public void MBRCalc()
            {
                if (this.Runways != null && this.Runways.Count > 0
                    && this.Runways[0].BaseEndRunwayStart.IsValid)
                {
                    var points = new List<Coordinate>();
                    points.Add(this.Location);
                    foreach (var runway in this.Runways)
                    {
                        if (runway.BaseEndRunwayStart.IsValid)
                        {
                            points.Add(runway.BaseEndRunwayStart);
                        }
                        if (runway.ReciprocalEndRunwayStart.IsValid)
                        {
                            points.Add(runway.ReciprocalEndRunwayStart);
                        }
                        // The width only grows, so repeated calls keep the largest width seen.
                        this.MaxRunwayWidth.Feet = Math.Max(this.MaxRunwayWidth.Feet, runway.Width.Feet);
                    }
                    this.GeoMBR = new GeoRectangle(points);
                    // Example: runway ends 12 nm apart fail this check, and the box is rebuilt
                    // from MaxRunwayLength, or from 0.65 nm when that is zero.
                    if (GeoMBR.BottomLeftPoint.FindDistance(GeoMBR.TopRightPoint) > Distance.FromNauticalMiles(10))
                    {
                        if (MaxRunwayLength.Feet > 0)
                        {
                            GeoMBR = new GeoRectangle(Location, MaxRunwayLength);
                        }
                        else
                        {
                            GeoMBR = new GeoRectangle(Location, Distance.FromNauticalMiles(0.65));
                        }
                    }
                }
                else if (MaxRunwayLength.Feet > 0)
                {
                    GeoMBR = new GeoRectangle(Location, MaxRunwayLength);
                }
                else
                {
                    GeoMBR = new GeoRectangle(Location, Distance.FromNauticalMiles(0.65));
                }
            }

            /// <summary>
            /// Deserialize a value.
            /// </summary>
            public void BinDeserialize(System.IO.BinaryReader reader)
            {
                if (reader.ReadByte() != 0)
                    this.Location.BinDeserialize(reader);
                else
                    this.Location = Coordinate.Null;
                if (reader.ReadByte() != 0)
                {
                    this.GeoMBR = new GeoRectangle();
                    this.GeoMBR.BinDeserialize(reader);
                }
                else
                {
                    this.GeoMBR = GeoRectangle.Null;
                }
                // HasAtc, OwnershipType and the length are 32-bit values here, where the compact
                // Serialize layout uses a byte or a ushort.
                this.HasAtc = (Bool3)reader.ReadInt32();
                this.IsPublic = reader.ReadBoolean();
                this.OwnershipType = (OwnershipType)reader.ReadInt32();
                this.MaxRunwayLength = Distance.FromFeet(reader.ReadInt32());
                this.AirportCode = reader.ReadString();
                this.HasHardSurface = reader.ReadBoolean();

                var runwayCount = reader.ReadInt32();
                // Runway count -1 stands for a null list, unlike the static format, where 0 does.
                if (runwayCount == -1) // All other values are countig numbers
                {
                    this.Runways = null;
                    return;
                }

                Runways.Capacity = runwayCount;
                for (var i = 1; i <= runwayCount; ++i)
                {
                    if (reader.ReadBoolean())
                    {
                        var runway = new AirportRunway.Info();
                        runway.BinDeserialize(reader);
                        this.Runways.Add(runway);
                    }
                    else
                    {
                        // A false presence flag keeps a null slot, so the runway positions stay
                        // aligned with what was written.
                        this.Runways.Add(null);
                    }
                }
            }

            /// <summary>
            /// Serialize an object to the supplied BinaryWriter.
            /// </summary>
            /// <param name="writer">BinaryWriter to write to.</param>
            public void BinSerialize(System.IO.BinaryWriter writer)
            {
                // Writes fields in the order BinDeserialize reads them. AirportType is not
                // written, and a null Runways list becomes a count of -1 with nothing after it.
                Utilities.BinSerializer.AddObject(this.Location, writer); //byte is (object is null) flag
                Utilities.BinSerializer.AddObject(this.GeoMBR, writer); //byte is (object is null) flag
                writer.Write((Int32)this.HasAtc);
                writer.Write(this.IsPublic);
                writer.Write((int)this.OwnershipType);
                writer.Write(this.MaxRunwayLength.Feet);
                writer.Write(this.AirportCode);
                writer.Write(this.HasHardSurface);

                if (this.Runways == null)
                {
                    writer.Write(-1);
                    return;
                }
                writer.Write(this.Runways.Count);
                foreach (var runway in this.Runways)
                {
                    Utilities.BinSerializer.AddObject(runway, writer);
                }
            }
            #endregion

            #region Static-Serialization

            /// <summary>
            /// Reads the compact layout that Serialize writes: byte-sized enums, a 16-bit length in
            /// whole feet and a one-byte runway count.
            /// </summary>
            public static Airport.Info Deserialize(System.IO.BinaryReader reader)
            {
                var result = new Airport.Info();
                result.Location = Coordinate.FromDeserialization(reader);
                result.GeoMBR = GeoRectangle.Deserialize(reader);
                result.HasAtc = (Bool3)reader.ReadByte();
                result.IsPublic = reader.ReadBoolean();
                result.AirportType = (Type)reader.ReadByte();
                result.OwnershipType = (OwnershipType)reader.ReadByte();
                result.MaxRunwayLength = Distance.FromFeet(reader.ReadUInt16());
                result.AirportCode = reader.ReadString();
                result.HasHardSurface = reader.ReadBoolean();

                var runwayCount = reader.ReadByte();
                // In this format a zero count reads back as a null list, so an empty list is not
                // preserved. Callers like CompleteRunwaysIfNecessary would throw on it.
                if (runwayCount == 0)
                {
                    result.Runways = null;
                    return result;
                }

                result.Runways = new List<AirportRunway.Info>(runwayCount);
                for (var i = 0; i < runwayCount; ++i)
                {
                    var runway = AirportRunway.Info.Deserialize(reader);
                    result.Runways.Add(runway);
                }
                return result;
            }

            public void Serialize(System.IO.BinaryWriter writer)
            {
                // Location and GeoMBR are written here without flag bytes, unlike in BinSerialize,
                // so both must hold real values.
                this.Location.SerializeBaseUnits(writer);
                this.GeoMBR.Serialize(writer);
                var val = (byte)this.HasAtc;
                writer.Write(val);
                writer.Write(this.IsPublic);
                val = (byte)this.AirportType;
                writer.Write(val);
                val = (byte)this.OwnershipType;
                writer.Write(val);
                // Length is clamped to 0..65535 ft and the runway count byte to 255. The loop
                // still writes all runways, so more than 255 would break the reader.
                var valU16 = (UInt16)MathUtil.Clamp(this.MaxRunwayLength.Feet, 0, (1 << 16) - 1);
                writer.Write(valU16);
                writer.Write(this.AirportCode);
                writer.Write(this.HasHardSurface);

                // A null Runways list is written as count 0, which Deserialize turns back into
                // null.
                var runwayCount = this.Runways != null ? this.Runways.Count : 0;
                val = (byte)MathUtil.Clamp(runwayCount, 0, (1 << 8) - 1);
                writer.Write(val);
                for (var i = 0; i < runwayCount; ++i)
                {
                    Runways[i].Serialize(writer);
                }
            }
            #endregion

            /// <summary>
            /// Fills in only runways whose reciprocal-end start is missing, with magnetic variation
            /// not ignored. Both ends are written straight into the runway's fields through the out
            /// arguments.
            /// </summary>
            public void CompleteRunwaysIfNecessary()
            {
                foreach (var runway in this.Runways)
                {
                    if (runway.ReciprocalEndRunwayStart.IsNull)
                    {
                        AirportRunway.GuessRunwayEndPoints(this.Location, runway.ReciprocalEndID, runway.Length,
                            out runway.BaseEndRunwayStart, out runway.ReciprocalEndRunwayStart, false);
                    }
                }
            }

            #region "string's as data-members" = IHasBoundingRegion Support
            /// <summary>
            /// Returns GeoMBR as it was last set, so MBRCalc or deserialization must have filled it
            /// for the region to be useful.
            /// </summary>
            GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return this.GeoMBR; }
            #endregion

            /// <summary>
            /// Connects the compact Serialize and Deserialize pair to the generic ISerializer
            /// interface.
            /// </summary>
            public class SectorSerializer : ISerializer<Airport.Info>
            {
                public ushort SerializationFormat { get { return this._serializationFormat; } set { this._serializationFormat = value; } }

                public System.IO.BinaryReader Reader { get; set; }

                ushort _serializationFormat = 1;

                public Airport.Info Deserialize(System.IO.BinaryReader reader) { return Airport.Info.Deserialize(reader); }
                public void Serialize(Airport.Info airport, System.IO.BinaryWriter writer) { airport.Serialize(writer); }                
            }
        }

        /// <summary>
        /// Wraps a Header with a distance and bearing for search lists. The name, code, city, state
        /// and location are read from the header each time they are asked for.
        /// </summary>
        public class SearchResult : NavDB.GeoSearchable
        {
            public Airport.Header Airport;

            public static Airport.SearchResult Create(Airport.Header airport, DistanceBearing distanceDirectionTo)
            {
                return new Airport.SearchResult(airport, distanceDirectionTo);
            }

            public override string ToString()
            {
                return "SearchResult["
                   + this.ObjectName
                   + ", " + this.ObjectType
                   + ", " + this.DistanceDirectionTo.Distance.ToString()
                   + "]";
            }

            #region ISearchResult() Members

            public override string ObjectName { get { return (string)this.Airport.AirportName; } }
            public override bool ObjectCodeMatches(string code) { return this.Airport.AirportCode.Matches(code); }
            public override bool ObjectNameMatches(string name) { return this.Airport.AirportName.Matches(name); }
            public override string ObjectCity { get { return this.Airport.City; } }
            public override string ObjectState { get { return this.Airport.State; } }
            public override string ObjectType { get { return "Apt"; } }
            public override string ObjectCode { get { return (string)this.Airport.AirportCode; } }
            public override Coordinate ObjectLocation { get { return this.Airport.Location; } }

            public SearchResult(Airport.Header airport, DistanceBearing distanceDirectionTo)

            {
                this.Airport = airport;
                this.DistanceDirectionTo = distanceDirectionTo;
            }

            #endregion

        }

        public enum Surface_Class : byte
        {
            _Uknown,
            Hard,
            Soft,
            Water,
            Frozen
        }

        public enum Surface_Type : byte
        {
            Unknown = 0,
            Concrete = 1,
            Asphalt = 2,
            Snow = 3,
            Ice = 4,
            LandingMats = 5,
            Treated = 6,
            Gravel = 7,
            Turf = 8,
            Dirt = 9,
            Water = 10,
            Tar = 11,
            SoftNonPerm,
            Brick,
            CompositeMoreThan50PercentPerm,
            CompositeLessThan50PercentPerm,
            Clay,
            Latercite = 16,
            Macadam,
            Sand,
            OTHER = 99
        }

        public enum Surface_Condition : byte
        {
            Unknown = 0,
            Good = 1,
            Fair = 2,
            Poor = 3
        }

        public enum Surface_Treatment : byte
        {
            Unknown = 0,
            None = 1,
            Grooved = 2,
            Porous = 3,
            Aggregate = 4,
            Rubberized = 5,
            WireComb = 6
        }

        /// <summary>
        /// Stored as a byte in Details records and in the compact Info layout, and as an int in the
        /// Bin layout, so member values must not change.
        /// </summary>
        public enum OwnershipType : byte
        {
            unknown = 0,
            PubliclyOwned,
            PrivatelyOwned,
            MilitaryOwned
        }

        /// <summary>
        /// Details.IsLighted treats values above 1 as lit, so NONE must stay at 1, below the lit
        /// levels.
        /// </summary>
        public enum Light_Intensity : byte
        {
            Unknown = 0,
            NONE = 1,
            HIGH = 2,
            MED = 3,
            LOW = 4,
            NSTD = 5
        }

        public enum ILS_Type : byte
        {
            Unknown = 0,
            ILS,
            MLS,
            SDF,
            LOCALIZER,
            LDA,
            ISMLS,
            ILS_DME,
            SDF_DME,
            LOC_DME,
            LOC_GS,
            LDA_DME,
            None
        }

        /// <summary>
        /// GetAvailableFuelText falls back to these values when no fuel grade flag is set.
        /// </summary>
        public enum Fuel_Info : byte
        {
            FuelAvailabilityUnknown = 0,
            HasFuel_UnknownType = 1,
            HasFuel_TypeKnown = 2,
            NoFuel = 3
        }

        public enum Powerplant_Repair_Type : byte
        {
            Unknown = 0,
            NONE = 1,
            MAJOR = 2,
            MINOR = 3
        }

        public enum Airframe_Repair_Type : byte
        {
            Unknown = 0,
            NONE = 1,
            MAJOR = 2,
            MINOR = 3
        }

        public enum Bottled_Oxygen_Availability : byte
        {
            Unknown = 0,
            NONE = 1,
            HIGH = 2,
            LOW = 3,
            HIGH_LOW = 4
        }

        public enum Bulk_Oxygen_Availability : byte
        {
            Unknown = 0,
            NONE = 1,
            HIGH = 2,
            LOW = 3,
            HIGH_LOW = 4
        }

        /// <summary>
        /// The byte values index TypeNames and are stored as a byte in records and in the compact
        /// Info layout, so members must keep their order.
        /// </summary>
        public enum Type : byte
        { 
            UNKNOWN = 0,
            /// <summary>
            /// Airports can be used for airplanes of any type.
            /// </summary>
            AIRPORT,
            /// <summary>
            /// Balloonports are for balloons.
            /// </summary>
            BALLOONPORT,
            /// <summary>
            /// Seaplane bases are for sea planes only.
            /// </summary>
            SEAPLANEBASE,
            /// <summary>
            /// Gliderports can be used only for the Gliders.
            /// </summary>
            GLIDERPORT,
            /// <summary>
            /// Heliports can be used only for the Hellicopters.
            /// </summary>
            HELIPORT,
            /// <summary>
            /// STOL is a Short Takeoff and Landing port, used by airplanes needing shorter than usual runways.
            /// </summary>
            STOLPORT,
            /// <summary>
            /// Ultralight fields, usually private.
            /// </summary>
            ULTRALIGHT
        }


        public enum Airport_Data_Source : byte
        {
            FAA = 0,
            DAFIF,
            Manual
        }

        //Non-SQL database objects
        public class AirportRemarkInfo
        {
            public string AirportCode;
            public string RunwayID;
            public string RemarkName;
            public string RemarkText;


            /// <summary>
            /// Four strings in a fixed order. None may be null, because BinaryWriter.Write rejects
            /// null strings.
            /// </summary>
            public void Serialize(System.IO.BinaryWriter writer)
            {
                writer.Write(this.AirportCode);
                writer.Write(this.RunwayID);
                writer.Write(this.RemarkName);
                writer.Write(this.RemarkText);
            }

            public static AirportRemarkInfo Deserialize(System.IO.BinaryReader reader)
            {
                var remark = new AirportRemarkInfo();
                remark.AirportCode = reader.ReadString();
                remark.RunwayID = reader.ReadString();
                remark.RemarkName = reader.ReadString();
                remark.RemarkText = reader.ReadString();
                return remark;
            }
        }

        /// <summary>
        /// One named communication entry with its raw frequency strings, which TextFrequencies
        /// filters and formats for display.
        /// </summary>
        public class CommInfo : IComparable
        {
            public string Name;
            public List<string> Frequencies = new List<string>();

            /// <summary>
            /// Orders entries by name followed by each frequency, joined with "-", using the
            /// culture-sensitive String.Compare. Any other argument, including null, throws.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is CommInfo)
                {
                    return String.Compare(this.FullName, (obj as CommInfo).FullName);
                }
                else
                {
                    throw new Exception("Object is not Airport.CommInfo");
                }
            }

            string _ExtractPhoneNumber(string text, List<string> phoneNumbers)
            {
                int index = 0;
                // Example: "CALL 555-123-4567." skips the letters, parses 555, 123 and 4567 with
                // their terminators, ends with index at 18, and takes 12 characters from index 5:
                // "555-123-4567".
                if (_ParseDigits(text, ref index, 3, true) 
                    && _ParseDigits(text, ref index, 3, true) 
                    && _ParseDigits(text, ref index, 4, false))
                {
                    // Assuming the 3-3-4 groups parse back to back, index ends one past the
                    // terminator. Going back 13 then takes the 12 characters of "ddd-ddd-dddd".
                    // The return value is always null; the number goes into phoneNumbers.
                    var phoneNumber = text.Substring(index - 13, 12);
                    phoneNumbers.Add(phoneNumber);
                }
                return null;
            }


            bool _ParseDigits(string text, ref int index, int digitCount, bool mustEndWithDash)
            {
                // Each failed _ParseDigitsHere has already advanced index, so the scan moves
                // forward. The bound leaves room for the terminator character that gets read.
                while (index < (text.Length - digitCount))
                {
                    if(_ParseDigitsHere(text, ref index, digitCount, mustEndWithDash))
                    {
                        return true;
                    }
                }
                return false;
            }

            bool _ParseDigitsHere(string text, ref int index, int digitCount, bool mustEndWithDash)
            {
               for (int i = 0; i < digitCount; i++)
                {
                    if (!Char.IsDigit(text[index++]))
                    {
                        return false;
                    }
                }
                var c = text[index++];
                if (Char.IsDigit(c))
                {
                    return false;
                }
                if (mustEndWithDash && c != '-')
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// This overload filters phone numbers out and discards the out list.
            /// </summary>
            public string TextFrequencies(bool includeMilitary, bool shortenNSEWtext, string delimiter)
            {
                List<string> phoneNumbers;
                return TextFrequencies(includeMilitary, true, shortenNSEWtext, delimiter, out phoneNumbers);
            }

            public string TextFrequencies(bool includeMilitary, bool filterOutPhoneNumbers, bool shortenNSEWtext, string delimiter, out List<string> phoneNumbers)
            {
                // phoneNumbers is null when phone numbers are filtered out. When they are kept, it
                // is a new list that _ExtractPhoneNumber fills.
                phoneNumbers = filterOutPhoneNumbers ? null : new List<string>(Frequencies.Count);

                List<string> freqsUsed = new List<string>();

                foreach (string freq in Frequencies)
                {
                    bool isMilitary = false;
                    // Short entries in the 2xx.x or 3xx.x MHz bands count as military and are
                    // dropped unless includeMilitary is set.
                    if ((freq.Length <= 7 && (LikeOperator.LikeString(freq, "*2##.#*", CompareMethod.Text) || LikeOperator.LikeString(freq, "*3##.*", CompareMethod.Text))))
                    {
                        isMilitary = true;
                    }
                    if (!isMilitary || includeMilitary)
                    {
                        string text = "";
                        if (filterOutPhoneNumbers)
                        {
                            // "Phone 555" is joined into one word so the phone label and the
                            // number are dropped together.
                            var parts = freq.Replace("hone ", "hone").Replace("hone: ", "hone:").Split(' ');
                            // Example: "122.95(CTAF)" has no spaces, so it is cut to "122.95"
                            // before the parts are filtered.
                            if (parts.Length < 2 && freq.Contains("("))
                            {
                                parts = new string[] { freq.Substring(0, freq.IndexOf('(')) };
                            }

                            // Example: "122.8 Phone 555-1234" becomes the parts "122.8" and
                            // "Phone555-1234". The second part fits "*###-####*" and contains
                            // "phone", so it is dropped and the text is "122.8".
                            foreach (var part in parts)
                            {
                                if (!LikeOperator.LikeString(part, "*###-####*", CompareMethod.Text) && !part.ToLower().Contains("phone"))
                                {
                                    if (text.Length > 0)
                                    {
                                        text += " ";
                                    }
                                    text += part;
                                }
                            }
                        }
                        else
                        {
                            text = freq;
                            _ExtractPhoneNumber(freq, phoneNumbers);
                        }

                        // The replacements run in this order, so "NORTHEAST" becomes "NEAST" and
                        // then "NE".
                        if (shortenNSEWtext)
                        {
                            text = text.Replace("NORTH", "N");
                            text = text.Replace("SOUTH", "S");
                            text = text.Replace("EAST",  "E");
                            text = text.Replace("WEST",  "W");
                            text = text.Replace("(N)",  "N");
                            text = text.Replace("(S)",  "S");
                            text = text.Replace("(E)",  "E");
                            text = text.Replace("(W)",  "W");
                        }

                        // Duplicate texts after shortening are kept only once. Results are joined
                        // with " | " (the delimiter argument is not used).
                        if (text.Length > 0 && !freqsUsed.Contains(text))
                        {
                            freqsUsed.Add(text);
                        }
                    }
                }

                string summaryText = "";
                foreach (string freqText in freqsUsed)
                {
                    if (summaryText.Length > 0)
                    {
                        summaryText += " | ";
                    }
                    summaryText += freqText;
                }
                
                return summaryText;
            }

            /// <summary>
            /// Example: the name "TWR" with frequencies "118.3" and "257.8" gives
            /// "TWR-118.3-257.8".
            /// </summary>
            string FullName
            {
                get
                {
                    System.Text.StringBuilder fullName = new System.Text.StringBuilder();
                    fullName.Append(this.Name);
                    foreach (string freq in this.Frequencies)
                    {
                        fullName.Append("-");
                        fullName.Append(freq);
                    }
                    return fullName.ToString();
                }
            }

            /// <summary>
            /// Reads the name, a 32-bit count and then that many strings, matching what Serialize
            /// writes.
            /// </summary>
            public static CommInfo Deserialize(System.IO.BinaryReader reader)
            {
                var result = new CommInfo();

                result.Name = reader.ReadString();
                var freqCount = reader.ReadInt32();
                for (int i = 0; i < freqCount; i++)
                {
                    var freq = reader.ReadString();
                    result.Frequencies.Add(freq);
                }

                return result;
            }

            public void Serialize(System.IO.BinaryWriter writer)
            {
                writer.Write(this.Name);
                writer.Write(this.Frequencies.Count);
                foreach (var freq in this.Frequencies)
                    writer.Write(freq);
            }
        }
    }
}
