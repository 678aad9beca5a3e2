/*
 * Keeps points of interest in three places: binary data file sets, an in-memory cache keyed by ID,
 * and groups built from type flags. Comments get their own data file set and their own ID cache.
 * DestDataSet opens the files lazily and schedules ClientServer.Initialize, after which
 * SyncManager's timer rebuilds the local data file from JSON edit records whenever a dirty flag is
 * set. Every five minutes it also uploads those records and compares data versions with the
 * server. Unsaved destinations and comments get negative temporary IDs, counting down from zero,
 * until the server assigns a real ID.
 */
using lorriRo.Forms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static lorriRo.Data.Destination;

// class Destination, static and instances:

//     Destinations are built-in things like Restaurants, Campsites, etc.
//     This class stores, retrieves, and operates on the data.

namespace lorriRo.Data
{
	[System.Serializable]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	public partial class Destination : IDataFileItem<Destination.Header, Destination>, Utilities.IBinSerializable, Destination.IHasID
	{
        /// <summary>
        /// Appended to Constants.UserDir to form FolderPath when AppLogic.CustomWaypointsDir is
        /// null.
        /// </summary>
        public const string FOLDERNAME = "#Destination/";

		/// <summary>
		/// Set by the Controller constructor, with backslashes turned into forward slashes;
		/// Group.Filepath builds group file names from it.
		/// </summary>
		public static string FolderPath;
        /// <summary>
        /// Set by the Controller constructor to FolderPath plus "Import/".
        /// </summary>
        public static string ImportFolder;

        /// <summary>
        /// One byte of coarse flags, stored in the top 8 bits of each header's packed word.
        /// _GetCategories maps the finer Group.NameFlags onto these bits.
        /// </summary>
        [System.Flags]
        public enum Categories : byte
		{
			_None = 0x00,

			Restaurants = 0x01,
			Lodging     = 0x02,
			Golfing     = 0x04,
			OutdoorRec  = 0x08,
			IndoorRec   = 0x10,

            /// <summary>
            /// Top bit of the byte; both Group.NameFlags.Other and NotSpecified map here.
            /// </summary>
            Other       = 0x80,
		}

        #region------------------------- DataSet -------------------------

        public static int DataFileFormatVersion_MinCompat = 1001;
        /// <summary>
        /// Passed both when opening the data file set and when writing new flat files, so readers
        /// and writers agree on the same number.
        /// </summary>
        public static int DataFileFormatVersion = 1001;

        public static readonly string DatabaseFileBasePath = Constants.DestDir + "Destination";
        /// <summary>
        /// Set size: index 0 (LocalDestDataFileIndex) holds local edits and the last index holds
        /// the main data. Info.CombinedIndex needs this to stay below 10.
        /// </summary>
        const int DataFileSetCount = 3;

        /// <summary>
        /// With three files this is index 2.
        /// </summary>
        public static int MainDestDateFileIndex { get { return DataFileSetCount - 1; } }
        /// <summary>
        /// With three files this resolves to Constants.DestDir + "Destination_2.DB".
        /// </summary>
        public static readonly string MainDestDatabaseFilepath = Constants.DestDir + "Destination_" + MainDestDateFileIndex.ToString() + ".DB";
        /// <summary>
        /// Guards only the lazy creation of s_DestDataSet.
        /// </summary>
        static object s_DataLock = new object();

        /// <summary>
        /// Writes the record body that follows the header. Field order must match Deserialize
        /// exactly: ID, ticks, airport code, Title, Summary, type, image name, Description,
        /// Website, Phone.
        /// </summary>
        void IDataFileItem<Header, Destination>.Serialize(BinaryWriter writer)
        {
            writer.Write(this.DestinationID);
            writer.Write(this.CreatedDate.Ticks);
            // String5 packs ReferenceAirport into one uint; Deserialize turns that uint back into
            // a string with the same type.
            writer.Write(new String5(this.ReferenceAirport).EncodedValue);
            // Summary and Description are both written. Description comes from its getter, so it
            // holds the decoded Summary when no separate description was set.
            _WriteStr(writer, this.Title);
            _WriteStr(writer, this.Summary);
            writer.Write(this.DestinationType);
            _WriteStr(writer, this.MainImageFilename);
            _WriteStr(writer, this.Description);
            _WriteStr(writer, this.Website);
            _WriteStr(writer, this.Phone);
        }
        /// <summary>
        /// BinaryWriter.Write(string) does not accept null, so null is written as "" and reads back
        /// as an empty string, not null.
        /// </summary>
        private void _WriteStr(BinaryWriter writer, string val)
        {
            writer.Write(val ?? "");        // in case null => ""
        }
        Header IDataFileItem<Header, Destination>.CreateHeader()
        {
            // The header carries only the coarse categories and location; FilePosition is left at
            // 0 here.
            return new Header() { Categories = _GetCategories(this.GroupNameFlags), Location = this.Location };
        }
        ResultMatchType IDataFileItem<Header, Destination>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
        {
            // Destinations are not text-searched inside the data file; Controller.GetByText
            // searches the cached destinations by name instead.
            return ResultMatchType.None;
        }
        /// <summary>
        /// Collapses group flags into header categories. Example: Campsites|Museums gives
        /// OutdoorRec|IndoorRec (0x18), and NotSpecified gives Other. FBO and _None give _None, and
        /// a header with _None never passes the category test in FindDestinations.
        /// </summary>
        private static Destination.Categories _GetCategories(Group.NameFlags flags)
        {
            var cats = Categories._None;
            _2GetCategories(ref cats, flags, Categories.Restaurants, Group.NameFlags.Restaurants);
            _2GetCategories(ref cats, flags, Categories.Lodging, Group.NameFlags.Lodging);
            _2GetCategories(ref cats, flags, Categories.Golfing, Group.NameFlags.Golf);
            _2GetCategories(ref cats, flags, Categories.Other, Group.NameFlags.Other | Group.NameFlags.NotSpecified);
            _2GetCategories(ref cats, flags, Categories.OutdoorRec, Group.NameFlags.Campsites | Group.NameFlags.Skiing | Group.NameFlags.Fishing | Group.NameFlags.Hiking);
            _2GetCategories(ref cats, flags, Categories.IndoorRec, Group.NameFlags.Museums | Group.NameFlags.Gambling);
            return cats;
        }
        private static void _2GetCategories(ref Categories cats, Group.NameFlags flags, Categories cat, Group.NameFlags flagMatch)
        {
            // Sets cat when flags shares any bit with flagMatch.
            if (Group.IsAnyFlagSet(flags, flagMatch))
            {
                cats |= cat;
            }
        }
        private static string ToLowerCase(string str)
        {
            return str.ToLowerInvariant();
        }

        /// <summary>
        /// Index 0 is rebuilt from the local edit records by UpdateLocalDestinationsFlatFile.
        /// </summary>
        public static int LocalDestDataFileIndex { get { return 0; } }      // for recently created destinations
        /// <summary>
        /// Lazily opens the read-only set with double-checked locking. If construction throws, the
        /// exception is swallowed and the field stays null, so the next access tries again. Callers
        /// must handle a null result.
        /// </summary>
        public static DataFile<Header, Destination>.Set DestDataSet
        {
            get
            {
                if (s_DestDataSet == null)
                {
                    lock (s_DataLock)
                    {
                        if (s_DestDataSet == null)
                        {
                            try
                            {
                                // create empty files from flat files
                                // don't create flat files here; we get those via ClientServer.Initialize()
                                s_DestDataSet = new DataFile<Header, Destination>.Set(DatabaseFileBasePath, DataFileSetCount, new Header.Serializer(), DataFileFormatVersion,
                                    false,    // don't create flat files
                                    true,    // create empty if none
                                    true);   // readonly
                                // Runs on a later tick, outside this getter and its lock.
                                // Initialize rebuilds the local flat files, which reads
                                // DestDataSet again, and then starts the sync timer.
                                Platform.Instance.ExecuteOnNextTick(() => ClientServer.Initialize(createdEmptyDataFile: s_DestDataSet.CreatedEmptyFile));
                            }
                            catch (Exception ) { }
                        }
                    }
                }
                return s_DestDataSet;
            }
        }
        private static DataFile<Header, Destination>.Set s_DestDataSet;

        /// <summary> reads everything except the HEADER (read previously from file) </summary>
        public static Destination Deserialize(BinaryReader reader, int formatVersion, Header hdr)
        {
            // Reads in Serialize's order. Description is assigned after Summary, and its setter
            // also overwrites _summary, so after a round trip Summary holds the text that was
            // written as Description.
            var dst = new Destination()
            {
                DestinationID = reader.ReadInt32(),
                CreatedDate = new DateTime(reader.ReadInt64()),
                ReferenceAirport = (string)(new String5(reader.ReadUInt32())),
                Title = reader.ReadString(),
                Summary = reader.ReadString(),
                DestinationType = reader.ReadInt32(),
                MainImageFilename = reader.ReadString(),
                Description = reader.ReadString(),
                Website = reader.ReadString(),
                Phone = reader.ReadString(),
            };
            // Every deserialized destination places itself into groups. AddMeToCorrectGroups first
            // removes any instance with the same ID from every group, so reading the same record
            // again does not add it twice.
            dst.AddMeToCorrectGroups();
            return dst;
        }

        /// <summary>
        /// Writes a complete flat file for index at the path built from the base path, index and
        /// suffix. ReplaceDestDataFile passes a temporary suffix and then swaps the file into
        /// place.
        /// </summary>
        public static void CreateDestDFFile(
           long dataVersion, List<Destination> items,
            int index = 0, string tmpSuffix = "" )
        {
            string path = DataFileHelpers<Header, Destination>.GetDBFlatFilePath(DatabaseFileBasePath, index, tmpSuffix);

            DataFileHelpers<Header, Destination>.CreateDFFileFromData(dataVersion,
                path,
                new Destination.Header.Serializer(),
                DataFileFormatVersion,		        // int -- same as header format version, but obviously must be signed because of comparisons
                null,
                items,
                false, null);
        }
        /// <summary>
        /// Same as CreateDestDFFile, but for the comment data file set, using its base path and
        /// format version.
        /// </summary>
        public static void CreateCommentDFFile(
           long dataVersion, List<Comment> items,
            int index = 0, string tmpSuffix = "" )
        {
            string path = DataFileHelpers<Comment.Header, Comment>.GetDBFlatFilePath(Comment.CommentDatabaseFileBasePath, index, tmpSuffix);

            DataFileHelpers<Comment.Header, Comment>.CreateDFFileFromData(dataVersion,
                path,
                new Comment.Header.Serializer(),
                Comment.CommentDataFileFormatVersion,
                null,
                items,
                false, null);
        }
        #endregion------------------------- DataSet -------------------------

        /// <summary>
        /// The class opts in to JSON, so only members marked JsonProperty go into edit records and
        /// server messages. Render state, groups, comments and files are left out.
        /// </summary>
        [Newtonsoft.Json.JsonProperty] public int DestinationID { get; set; }
        /// <summary>
        /// Not part of the binary record. It is compared with Client.LocalDataVersion to decide
        /// whether an edit record is already in the downloaded data.
        /// </summary>
        [Newtonsoft.Json.JsonProperty] public long DBUpdateVersion { get; set; }
        [Newtonsoft.Json.JsonProperty] public int AuthorID { get; set; }
        /// <summary>
        /// IsValidInDB and IsValidLocal both require this to be zero or more.
        /// </summary>
        [Newtonsoft.Json.JsonProperty] public short ApproverID { get; set; }
        [Newtonsoft.Json.JsonProperty] public DateTime CreatedDate { get; set; }
        [Newtonsoft.Json.JsonProperty] public string Title { get; set; }
        [Newtonsoft.Json.JsonProperty]
        public string Summary
        {
            get { return _summary; }
            set 
            { 
                _summary = value;
                // Clearing the cached text makes Description decode the new Summary on its next
                // read.
                _description = null;        // decoding on demand
            }
        }
        [Newtonsoft.Json.JsonProperty]  public string MainImageFilename { get; set; }
        [Newtonsoft.Json.JsonProperty]  public int DestinationType { get; set; }
        [Newtonsoft.Json.JsonProperty]  public string Website { get; set; }
        [Newtonsoft.Json.JsonProperty]  public string Phone { get; set; }
        [Newtonsoft.Json.JsonProperty]
        public string ReferenceAirport
        {
            get { return _referenceAirport; }
            set 
            {
                _referenceAirport = value;
                // Keeps AirportCode in step; the AirportCode setter keeps this string in step the
                // other way.
                _airportCode = NavDB.StaticString.Create(value);
            }
        }
        [Newtonsoft.Json.JsonProperty]
        public double LatitudeDegrees
        {
            get { return _latitudeDegrees; }
            set
            {
                _latitudeDegrees = value;
                // Resets the cached Location so the getter rebuilds it from the degrees.
                _location = Coordinate.Null;        // need to recalc
            }
        }
        [Newtonsoft.Json.JsonProperty]
        public double LongitudeDegrees
        {
            get { return _longitudeDegrees; }
            set
            {
                _longitudeDegrees = value;
                _location = Coordinate.Null;        // need to recalc
            }
        }
        /// <summary>
        /// A typed view of DestinationType, which holds the flags as an int in both the binary
        /// record and the JSON.
        /// </summary>
        public Group.NameFlags GroupNameFlags
        {
            get { return (Group.NameFlags)DestinationType; }
            set { DestinationType = (int)value; }
        }
        /// <summary>
        /// All eight category bits set (0xFF).
        /// </summary>
        public Categories AllCategories = (Categories)0XFF;

        #region numerics...
        private string _summary;
        private string _referenceAirport;
        private double _latitudeDegrees;
        private double _longitudeDegrees;
        private Coordinate _location;

        /// <summary>
        /// Gets the location.
        /// </summary>
        public Coordinate Location
        {
            // Built on demand. Latitude and longitude are used when either is non-zero; otherwise
            // the reference airport's location, if valid. A point at exactly 0,0 counts as unset
            // and falls back to the airport. If neither source applies, _location stays Null and
            // the lookup repeats on every read.
            get
            {
                if (_location.IsNull)
                {
                    if ((LatitudeDegrees != 0) || (LongitudeDegrees != 0))
                    {
                        _location = new Coordinate(
                            Coordinate1.FromDegrees(LatitudeDegrees),
                            Coordinate1.FromDegrees(LongitudeDegrees));
                    }
                    else if (AirportHeader.IsValid)
                    {
                        _location = AirportHeader.Location;
                    }
                }
                return _location;
            }
            set
            {
                _location = value;
                // The degree setters clear _location again, so the next get rebuilds it from the
                // stored degrees.
                LatitudeDegrees = value.Latitude.Degrees ;
                LongitudeDegrees = value.Longitude.Degrees;
            }
        }
        #endregion

        public bool IsValidInDB
        {
            // A positive ID is server-assigned. IsValidLocal also accepts negative temporary IDs.
            get { return (DestinationID > 0) && this.ApproverID >= 0; }	// This means the destination has been approved
        }
        public bool IsValidLocal
        {
            get { return (DestinationID != 0) && this.ApproverID >= 0; }	// This means the destination has been approved
        }
        /// <summary>
        /// Decodes entities, strips tags, then decodes again. Example: "a&amp;lt;br/&amp;gt;b"
        /// decodes to "a&lt;br/&gt;b", and the br tag becomes a line break, giving "a\nb". Any
        /// other tag becomes one space, so "x&lt;b&gt;y&lt;/b&gt;" gives "x y ". Only lowercase
        /// tags starting with "br" count as breaks, and text after an unclosed "&lt;" is dropped.
        /// </summary>
        public static string DoubleHtmlDecode(string text)
        {
            string decodedString = System.Web.HttpUtility.HtmlDecode(text);
            StringBuilder textBuilder = new StringBuilder();
            StringBuilder tagBuilder = new StringBuilder();
            bool intag = false;

            foreach (char c in decodedString)
            {
                if (intag)
                {
                    if (c == '>')
                    {
                        if (tagBuilder.ToString().StartsWith("br"))
                        {
                            textBuilder.Append('\n');
                        }
                        else
                        {
                            textBuilder.Append(' ');
                        }
                        tagBuilder.Clear();
                        intag = false;
                    }
                    else
                    {
                        tagBuilder.Append(c);
                    }
                }
                else if (c == '<')
                {
                    intag = true;
                }
                else
                {
                    textBuilder.Append(c);
                }
            }
            return System.Web.HttpUtility.HtmlDecode(textBuilder.ToString());
        }

        #region members normally in CustomLocation

        // following keep track of where we are in rendering labels on the screen
        public System.Drawing.Rectangle RenderedRectangle;
		/// <summary>
		/// Searched only after no plain RenderedRectangle contains the click.
		/// </summary>
		public System.Drawing.Rectangle ExpandedRenderedRectangle;
		public bool					IsRenderedLabelDirty;
		public Bitmap       		RenderedLabel;
		internal iFont              RenderedFont;
        public string               RenderedName;
        public bool					IsNightMode;
		public Destination			Overlapped;
		public SkiaSharp.SKPoint	RenderedErasePt1;
		public SkiaSharp.SKPoint	RenderedErasePt2;
        internal CustomLocation.Settings.ColorOption Color
        {
            // A stored null means the default colour, so the setter stores null for the default
            // and the getter maps null back.
            get { return this._color ?? CustomLocation.Settings.DefaultColor; }       // NOT CustomLocation!
            set { _color = (value == CustomLocation.Settings.DefaultColor) ? null : value; }
        }
        internal CustomLocation.TypeOption IconType = CustomLocation.TypeOption.DefaultType;
        internal CustomLocation.Settings.SizeOption Size = CustomLocation.Settings.DefaultSize;
        private CustomLocation.Settings.ColorOption _color = CustomLocation.Settings.DefaultColor;      // NOT CustomLocation!
        #endregion

        #region ---------------- Member data -------------------

        public const string FileExt = ".ids";

        /// <summary>
        /// Each value indexes s_dispQuant: Less 3, Moderate 10, More 20, Most 30.
        /// </summary>
        public enum DispQuant { Less, Moderate, More, Most };     // Different number of destinations displayable on map
        public static DispQuant DisplayQuantity = DispQuant.Moderate;                // 0-3 rendered on map, uses arrays below
        /// <summary>
        /// Order must match DispQuant, because MaxDisplayLoops indexes this array by the enum
        /// value.
        /// </summary>
        private static int[] s_dispQuant = new int[] { 3, 10, 20, 30 };                 // How many destinations to show on map
        // not worth making this configurable:
        public static int MaxDisplayLoops { get { return s_dispQuant[(int)DisplayQuantity]; } }

        /// <summary>
        /// ID 0 means no ID yet. Negative IDs are temporary local ones and positive IDs come from
        /// the server.
        /// </summary>
        public const int UNASSIGNED_ID = 0;

        /// <summary>
        /// One instance per DestinationID, temporary IDs included. ChangeID moves an entry to its
        /// new key.
        /// </summary>
        public static Dictionary<int, Destination> CachedDests = new Dictionary<int, Destination>();
        public static IEnumerable<Destination> CachedDestinations { get { return CachedDests.Values; } }
        /// <summary>
        /// Keyed by Info.CombinedIndex and filled by Controller.FindDestinations; a later entry for
        /// the same index replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, Info> InfoDict = new Dictionary<int, Info>();
        public static IEnumerable<Info> CachedInfos { get { return InfoDict.Values; } }

        /// <summary>
        /// Null means not loaded yet; an empty list means loaded with no comments. CopyFrom shares
        /// the same list object between copies.
        /// </summary>
        private List<Comment> CommentList;
        private NavDB.StaticString _airportCode;
        private Airport.Header _airportHeader;
        private string _description;
        public double CurrentSearchDistanceSq;

        /// <summary>
        /// Also registered in the global FileData dictionary by AddFile; CopyFrom shares this
        /// dictionary between copies.
        /// </summary>
        public Dictionary<int, FileData> Files = new Dictionary<int, FileData>();
        /// <summary>
        /// Mirrors group membership: AddMeToGroup adds to both sides, and RemoveMeFromAllGroups
        /// relies on this list to leave each group.
        /// </summary>
        public readonly List<Group> MyGroups = new List<Group>();

        public Destination()
        {
        }

        public static void Add(Destination dst)
        {
            // Replaces any cached destination with the same ID.
            CachedDests[dst.DestinationID] = dst;
        }
        /// <summary>
        /// Makes the cached instance the canonical one and returns it, so callers should keep the
        /// return value. If a different instance with this ID is cached, this data is copied into
        /// it. Otherwise this instance is cached and grouped.
        /// </summary>
        public Destination UpdateInDictAndGroups()
        {
            if (CachedDests.TryGetValue(this.DestinationID, out var dest))
            {
                if (dest != this /*reference*/)
                {
                    dest.CopyFrom(this);
                    // A freshly deserialized copy has already joined groups. Regrouping the cached
                    // instance removes that copy from every group, so the groups end up holding
                    // the cached instance.
                    if (this.MyGroups.Count > 0)
                    {
                        // re-add me for in case my grouping changed:
                        dest.AddMeToCorrectGroups();
                    }
                }
                return dest;
            }
            else
            {
                Add(this);
                AddMeToCorrectGroups();
            }
            return this;
        }
        public static Destination Get(int DestinationID)
        {
            // Null when no destination with this ID is cached.
            CachedDests.TryGetValue(DestinationID, out var dest);
            return dest;
        }
        /// <summary>
        /// Attaches the file to its destination. When no destination with that ID is cached, the
        /// file goes into neither the destination nor the global file map.
        /// </summary>
        public static void AddFileIfDestinationExists(FileData file)
        {
            var owner = Get(file.DestinationID);
            if (owner != null)
            {
                owner.AddFile(file.FileID, file);
            }
            else
            {
                Log.Warn("FileData #{0} has no corresponding Destination #{1}", file.FileID, file.DestinationID);
            }
        }
		#endregion

		#region ---------------- Forms Integration -------------------
		// This code will let forms be notified of each other. It allows a Destinations
		// form to be notified when a destination is selected on the map and allows a map
		// to be notified when a destination is selected on a form.

		public static List<Destination> ShownDestinations { get { return DestinationsForm.ActiveInstance?.ShownDestinations ?? null; } }
		public static Destination SelectedDestination { get { return DestinationsForm.ActiveInstance?.SelectedDestination ?? null; } }
        /// <summary>
        /// Null results above and false here mean no Destinations form is active.
        /// </summary>
        public static bool IsDestinationFormActive { get { return DestinationsForm.ActiveInstance != null; } }

        public static void OnDestinationSelectedOnForm(Destination dest)
        {
        }
        public static void OnDestinationSelectedOnMap(Destination dest)
        {
            // Forwards the selection to the active form, if there is one.
            DestinationsForm.ActiveInstance?.SelectDestination(dest, false, false);
        }

        #endregion

        #region ---------------- Screen operations -------------------
        
        /// <summary>
        /// Called by ScrollingLabel when it's clicked, to see if user has clicked on top of a destination label on the screen
        /// </summary>
        public static Destination FindDestinationLabelUnderScreenPos(Point clickPoint)
        {
            // Two passes: the first hit in list order wins, and the expanded rectangles are tried
            // only when no plain rectangle contains the point.
            foreach (var dst in ShownDestinations)
            {
                if (dst.RenderedRectangle.Contains(clickPoint))
                {
                    return dst;
                }
            }
            // we didn't find any within the normal rendered rect. Now search the larger "expanded rendered rect.
            // We do this separately to avoid picking off labels that partially cover OTHER destinations.
            foreach (var dst in ShownDestinations)
            {
                if (dst.ExpandedRenderedRectangle.Contains(clickPoint))
                {
                    return dst;
                }
            }
            return null;
        }


        #endregion

        #region ---------------- Instance data access -------------------

        public bool CommentsLoaded
        {
            // Lets callers tell "not loaded" apart from "loaded and empty". HasComments and
            // CommentCount report 0 before loading without triggering a load.
            get { return CommentList != null; }
        }
        public bool HasComments
        {
            get { return CommentCount > 0; }
        }
        public int CommentCount
        {
            get { return CommentList?.Count ?? 0; }
        }
        /// <summary>
        /// Lazy iterator. The first enumeration loads the comments, null entries are skipped, and
        /// nothing is yielded when there are none.
        /// </summary>
        public IEnumerable<Comment> AllComments()
        {
            if (EnsureCommentsLoaded())
            {
                foreach (var cmnt in CommentList)
                {
                    if (cmnt != null)
                    {
                        yield return cmnt;
                    }
                }
            }
        }
        /// <summary>
        /// Loads the list once; an empty result is kept, so it is not queried again. Returns
        /// whether any comments exist.
        /// </summary>
        public bool EnsureCommentsLoaded()
        {
            if (CommentList == null)
            {
                CommentList = Controller.Instance.FindCommentsFor(this);
            }
            return HasComments;
        }
        public void AddComment(Comment cmnt)
        {
            // An ID of 0 becomes a negative temporary ID, and ChangeID registers the comment in
            // the global dictionary. The EnsureInAll call below then finds the same instance and
            // does nothing.
            cmnt.MaybeAssignTempID();
            cmnt.DestinationID = this.DestinationID;
            // CommentList must already be loaded, for example by EnsureCommentsLoaded.
            CommentList.Add(cmnt);
            Comment.EnsureInAll(cmnt);
        }
        /// <summary>
        /// Linear search of the loaded comments; returns null when no comment has this ID.
        /// </summary>
        public Comment GetComment(int CommentID)
        {
            foreach (var cmnt in CommentList)
            {
                if (cmnt.CommentID == CommentID)
                {
                    return cmnt;
                }
            }
            return null;
        }
        /// <summary>
        /// Adds or replaces the entry in both this destination's map and the global file map.
        /// </summary>
        public void AddFile(int FileID, FileData file)
        {
            Files[FileID] = file;
            FileData.Add(FileID, file);
        }
        public FileData GetFile(int FileID)
        {
            Files.TryGetValue(FileID, out var file);
            return file;
        }
        public string Name
        {
            get { return Title; }
        }
        public NavDB.StaticString AirportCode
        {
            get { return _airportCode; }
            // Sets the string form directly without going back through StaticString.Create.
            set
            {
                _airportCode = value;
                _referenceAirport = (string)value;
            }
        }
        public Airport.Header AirportHeader
        {
            get
            {
                // Looks the airport up only while the cached header is invalid and a code is set.
                // An invalid result is not cached, so the lookup repeats on later reads.
                if (!_airportHeader.IsValid && (string)AirportCode != (string)NavDB.StaticString.Empty)
                {
                    _airportHeader = NavDB.Find.AirportByCode((string)AirportCode);
                }
                return _airportHeader;
            }
            set { _airportHeader = value; }
        }
        public string Description
        {
            // Decoded lazily from Summary with DoubleHtmlDecode and cached until Summary is set
            // again.
            get
            {
                if (_description == null && Summary != null)
                {
                    _description = DoubleHtmlDecode(Summary);
                }
                return _description;
            }
            // A non-null value replaces Summary's text too, so both read the same until Summary is
            // assigned again.
            set
            {
                _description = value;
                if (value != null)
                {
                    _summary = value;
                }
            }
        }
        /// <summary>
        /// Set by Info.DeserializeItem. CopyFrom copies it only when the source has one.
        /// </summary>
        public Info MyInfo { get; private set; }
        public Group MyFirstGroup
        {
            // Needs at least one group. AddMeToCorrectGroups always leaves one, falling back to
            // Not Specified.
            get { return MyGroups[0]; }
        }
        public override string ToString()
        {
            return $"Destination \"{Name}\" @{AirportCode} G:{MyFirstGroup?.Name}";
        }
        public EDataType DataType { get { return EDataType.Destination; } }
        /// <summary>
        /// RecordFilePath uses TypeStr and PrimaryID to name edit records. Example: ID -3 gives
        /// "Dest_-3" in the destination records folder.
        /// </summary>
        public string TypeStr { get { return "Dest"; } }
        public int PrimaryID
        {
            get { return this.DestinationID; }
            set { this.DestinationID = value; }
        }

        #endregion

        #region Comments

        public static readonly string ServerSuffix = ".server";
        /// <summary>
        /// Suffix for the temporary flat file that is written and then moved over the live data
        /// file.
        /// </summary>
        public static readonly string TempSuffix = ".tmp";

        /// <summary>
        /// A user comment on a destination. It is kept in its own three-file data set, where
        /// headers hold only the destination ID, and cached in a static dictionary keyed by
        /// CommentID with negative temporary IDs until the server assigns one.
        /// </summary>
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
        public class Comment : IDataFileItem<Comment.Header, Comment>, IHasID
		{
            #region----------------------- Data File -------------------------

            public const int CommentDataFileSetCount = 3;
            public static int CommentDataFileFormatVersion = 1001;
            public static readonly string CommentDatabaseFileBasePath = Constants.DestDir + "Comment";
            static object s_CommentDataLock = new object();
            /// <summary>
            /// MainCommentDateFileIndex is a property computed from a constant, so this initializer
            /// works even though the property is declared below. It resolves to index 2.
            /// </summary>
            public static readonly string MainCommentDatabaseFilepath = Constants.DestDir + "Comment_" + MainCommentDateFileIndex.ToString() + ".DB";
            public static int MainCommentDateFileIndex { get { return CommentDataFileSetCount - 1; } }

            [Newtonsoft.Json.JsonProperty]  public int CommentID { get; set; }
            [Newtonsoft.Json.JsonProperty]  public int DestinationID { get; set; }
            [Newtonsoft.Json.JsonProperty]  public long DBUpdateVersion { get; set; }
            /// <summary> System User ID </summary>
            [Newtonsoft.Json.JsonProperty]  public int UserID { get; set; }
            [Newtonsoft.Json.JsonProperty]  public DateTime CreatedDate { get { return createdDate; } set { createdDate = value; } }
            private DateTime createdDate;

            [Newtonsoft.Json.JsonProperty]
            public string CommentStr
            {
                get { return _commentStr; }
                set 
                { 
                    _commentStr = value;
                    // Clearing the cached text makes CleanText decode the new string on its next
                    // read.
                    _cleanText = null;          // rebuild on demand
                }
            }
            private string _commentStr;
            [Newtonsoft.Json.JsonProperty]  public int Rating { get; set; }

            public bool IsValidInDB
            {
                get { return (CommentID > 0) && (DestinationID > 0); }
            }
            public bool IsValidLocal
            {
                // A temporary negative CommentID counts, but the destination ID must be positive,
                // so a comment on a destination that still has a temporary ID is not valid
                // locally.
                get { return (CommentID != 0) && (DestinationID > 0); }  // NEGATIVE CommentID is temp locally created
            }

            public static int LocalCommentDataFileIndex { get { return 0; } }

            /// <summary>
            /// Order must match Comment.Deserialize: destination ID, comment ID, user, ticks,
            /// rating, text.
            /// </summary>
            void IDataFileItem<Comment.Header, Comment>.Serialize(BinaryWriter writer)
            {
                writer.Write(DestinationID);
                writer.Write(CommentID);
                writer.Write(UserID);
                writer.Write(CreatedDate.Ticks);
                writer.Write(Rating);
                _WriteStr(writer, this.CommentStr);
            }
            private void _WriteStr(BinaryWriter writer, string val)
            {
                writer.Write(val ?? "");        // in case null => ""
            }
            public static Comment Deserialize(BinaryReader reader, Comment.Header hdr)
            {
                var cmnt = new Comment();

                cmnt.DestinationID = reader.ReadInt32();
                cmnt.CommentID = reader.ReadInt32();
                cmnt.UserID = reader.ReadInt32();
                // The ticks are read before the conversion is tried, so a bad value cannot
                // misalign the stream.
                var ticks = reader.ReadInt64();
                try
                {
                    // Ticks outside DateTime's range throw; the catch below leaves CreatedDate at
                    // its default, DateTime.MinValue.
                    cmnt.CreatedDate = new DateTime(ticks, DateTimeKind.Utc);

                    // DateTime.MaxValue.Ticks = 3155378975999999999
                    // DateTime.MinValue.Ticks = 0
                }
                catch (Exception )
                {
                }
                cmnt.Rating = reader.ReadInt32();
                cmnt.CommentStr = reader.ReadString();
                return cmnt;
            }
            Coordinate IDataFileItem<Header, Comment>.Location { get { return Coordinate.Null; } }
            Header IDataFileItem<Header, Comment>.CreateHeader()
            {
                // Only the destination ID goes into the header, stored as uint; FindCommentsFor
                // matches comments by this value.
                return new Header() { DestinationID = (uint)DestinationID };
            }
            ResultMatchType IDataFileItem<Header, Comment>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                return ResultMatchType.None;
            }
            /// <summary>
            /// Comment index entry: the owning destination's ID and the record's file position, 8
            /// bytes when serialized.
            /// </summary>
            public struct Header : IDataFileHeader<Header, Comment>, IHasBoundingRegion, IHasByteSize
            {
                public uint DestinationID;

                public int FilePosition { get; set; }
                public Coordinate Location
                {
                    get { return Coordinate.Null; }
                }
                public int IdLength { get { return 4; } }

                public override string ToString()
                {
                    return "Comment[" + DestinationID.ToString() + "]";
                }
                public void Serialize(System.IO.BinaryWriter writer)
                {
                    writer.Write(DestinationID);
                    writer.Write(FilePosition);
                }
                public static Destination.Comment.Header Deserialize(System.IO.BinaryReader reader)
                {
                    return new Destination.Comment.Header()
                    {
                        DestinationID = reader.ReadUInt32(),
                        FilePosition = reader.ReadInt32(),
                    };
                }
                bool IDataFileHeader<Destination.Comment.Header, Comment>.IsExactIdMatch(uint idCode)
                {
                    // An exact ID match compares the destination ID, so lookups by ID find every
                    // comment of one destination.
                    return idCode == DestinationID;
                }
                public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    return ResultMatchType.None;
                }
                ResultMatchType IDataFileHeader<Destination.Comment.Header, Comment>.IsTextMatch(byte[] searchText, bool idOnly)
                {
                    return ResultMatchType.None;
                }
                Comment IDataFileHeader<Header, Comment>.DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    return Destination.Comment.Deserialize(reader, this);
                }
                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    // Comments have no location, so this box is built around Coordinate.Null.
                    return GeoRectangle.FromCenterExtents(this.Location, Coordinate.FromMinutes(3, 3));
                }
                long IHasByteSize.GetByteSize()
                {
                    return 8;
                }
                public class Serializer : ISerializer<Header>
                {
                    public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                    ushort _serializationFormat = 1;
                    public System.IO.BinaryReader Reader { get; set; }

                    public Destination.Comment.Header Deserialize(BinaryReader reader) { return Destination.Comment.Header.Deserialize(reader); }
                    public void Serialize(Destination.Comment.Header hdr, BinaryWriter writer) { hdr.Serialize(writer); }
                }
            }
            /// <summary>
            /// Same lazy double-checked creation as DestDataSet, but exceptions reach the caller
            /// and no initialization is scheduled. The field stays null if creation throws.
            /// </summary>
            public static DataFile<Header, Comment>.Set CommentDataSet
            {
                get
                {
                    if (s_CommentDataSet == null)
                    {
                        lock (s_CommentDataLock)
                        {
                            if (s_CommentDataSet == null)
                            {
                                // create empty files from flat files
                                // don't create flat files here; we get those via ClientServer.Initialize()
                                s_CommentDataSet = new DataFile<Header, Comment>.Set(CommentDatabaseFileBasePath, CommentDataFileSetCount, new Header.Serializer(), CommentDataFileFormatVersion,
                                    false,    // don't create flat files
                                    true,     // create empty if none
                                    true);   // readonly
                            }
                        }
                    }
                    return s_CommentDataSet;
                }
            }
            static DataFile<Header, Comment>.Set s_CommentDataSet;
            #endregion----------------------- Data File -------------------------

            public Comment()
			{
			}

			/// <summary>
			/// Null when the owning destination is not in the cache.
			/// </summary>
			public Destination Owner { get { return Destination.Get(this.DestinationID); } }
			public string CleanText 
            {
                get
                {
                    if (_cleanText == null && this.CommentStr != null)
                    {
                        // parse out the HTML and convert from HTML to linefeeds (TWICE)
                        _cleanText = Destination.DoubleHtmlDecode(this.CommentStr);
                    }
                    return _cleanText;
                }
            }
			private string _cleanText;

            #region Machine

            #region Static Members
            /// <summary>
            /// Every comment known in memory, keyed by CommentID, including negative temporary IDs.
            /// </summary>
            static Dictionary<int, Comment> IDToCachedComment = new Dictionary<int, Comment>();
            public static IEnumerable<Comment> CachedComments { get { return IDToCachedComment.Values; } }

            /// <summary> Add to list of all comments and ensure unique ID </summary>
            public static void AddToAll(Comment cmnt)
            {
                EnsureInAll(cmnt);
            }
            /// <summary> Add to list of all comments and ensure unique ID </summary>
            public static void EnsureInAll(Comment cmnt)
            {
                if (IDToCachedComment.TryGetValue(cmnt.CommentID, out var value))
                {
                    if (value != cmnt)
                    {
                        Log.CodingError("Comment.EnsureInAll: Two different comments have id {0}", cmnt.CommentID);
                    }
                    else
                    {
                        // Someone already stuck this one in the dictionary, just ignore it
                        return;
                    }
                }
                IDToCachedComment[cmnt.CommentID] = cmnt;       // overwrites anything existing
            }

            /// <summary>
            /// Starts at 0, so the first temporary ID handed out is -1.
            /// </summary>
            private static int _LastCommentTempID = UNASSIGNED_ID;

            /// <summary>
            /// Example: after UpdateLastCommentTempID(-7) the next call returns -8.
            /// </summary>
            public static int NextCommentTempID()
            {
                --_LastCommentTempID;
                return _LastCommentTempID;
            }
            /// <summary>
            /// Keeps the counter at or below the lowest ID seen; positive IDs leave it unchanged.
            /// Example: counter -2, seen -5, counter becomes -5.
            /// </summary>
            public static void UpdateLastCommentTempID(int commentID)
            {
                _LastCommentTempID = Math.Min(_LastCommentTempID, commentID);
            }
            /// <summary>
            /// Called on every comment read from an edit record, so temporary IDs from earlier
            /// sessions are not handed out again.
            /// </summary>
            public static void LookForTempID(Comment cmnt)
            {
                UpdateLastCommentTempID(cmnt.CommentID);
            }
            public static bool CommentIDInUse(int commentID)
            {
                return IDToCachedComment.ContainsKey(commentID);
            }
            #endregion

            public static Comment  CreateNewComment(string text = "")
            {
                // ID 0 marks the comment as new; it gets a temporary ID when added to a
                // destination or written as an edit record.
                return new Comment() { CommentID = 0, CommentStr = text };
            }
            public override string ToString()
            {
                return $"Destination.Comment \"{Utilities.LimitLengthWithDots(CommentStr, 50)}\"";
            }

            public EDataType DataType { get { return EDataType.Comment; } }

            
            public string TypeStr { get { return "Cmnt"; } }
            public int PrimaryID { get { return this.CommentID; } }

            /// <summary>
            /// Zero gets a fresh negative ID, after removing any stray entry stored under zero. A
            /// negative ID only pushes the counter past it. A positive ID is left as it is.
            /// </summary>
            public void MaybeAssignTempID()
            {
                if (CommentID == UNASSIGNED_ID)
                {
                    // For temp destinations, CommentID == zero, we assign a temp ID  to work around the dictionary.
                    if (IDToCachedComment.TryGetValue(UNASSIGNED_ID, out var _))
                    {
                        // this shouldn't happen.
                        Log.CodingError("Some comment was saved in AllDict with zero id.");
                        IDToCachedComment.Remove(UNASSIGNED_ID);
                    }

                    this.ChangeID(NextCommentTempID());
                }
                else if (CommentID < UNASSIGNED_ID)
                {
                    // this destination has previously had to have a temp value assigned.  Do any necessary cleanup
                    UpdateLastCommentTempID(CommentID);
                }
            }
            internal static Comment FindOriginal(Comment cmnt2)
            {
                // Looks up by cmnt2's current ID and returns whatever instance the dictionary
                // holds under it, which may be cmnt2 itself or null.
                IDToCachedComment.TryGetValue(cmnt2.CommentID, out var cmnt);
                return cmnt;
            }
            public void ChangeID(int newID)
            {
                // The old key is removed first, so the comment is out of the dictionary until the
                // new ID is registered.
                IDToCachedComment.Remove(this.CommentID);
                if (CommentIDInUse(newID))
                {
                    // We want to change the CommentID to one that is already in use.  This would result in overwritting the old one.
                    Log.CodingError("Attempt to overwrite comment #{0}, for dest. #{1}", newID, this.DestinationID);
                    // On a clash a fresh temporary ID is taken instead.
                    newID = NextCommentTempID();
                    if (CommentIDInUse(newID))
                    {
                        Log.CodingError("Re-use of comment temp ID #{0}, for dest. #{1}", newID, this.DestinationID);
                        newID = UNASSIGNED_ID;  	// pull the ID out of the dictionary to indicate this is a new destination!
                        // If that ID is taken too, the method returns with the comment left out of
                        // the dictionary and its CommentID unchanged.
                        return;
                    }
                }
                this.CommentID = newID;
                AddToAll(this);
            }
            #endregion
        }
		#endregion

        #region ---------------- Controller -------------------
        /// <summary>
        /// Holds the searches over destinations, groups and comments.
        /// </summary>
        public class Controller
        {
            private static Controller s_Instance;
            /// <summary>
            /// Created and initialized on first use; creation is not locked.
            /// </summary>
            public static Controller Instance
            {
                get
                {
                    if (s_Instance == null)
                    {
                        s_Instance = new Controller();
                        s_Instance.Initialize();
                    }
                    return s_Instance;
                }
            }

            StringBuilder _sb = new StringBuilder();

            /// <summary>
            /// An existing FolderPath is kept. Otherwise it comes from CustomWaypointsDir or, when
            /// that is null, UserDir plus FOLDERNAME. The path is then normalized to forward
            /// slashes.
            /// </summary>
            private Controller()
            {
                if (FolderPath == null)
                {
                    FolderPath = lorriRo.Application.AppLogic.CustomWaypointsDir != null ? lorriRo.Application.AppLogic.CustomWaypointsDir : Constants.UserDir + FOLDERNAME;
                }
				FolderPath = FolderPath.Replace('\\', '/');
                ImportFolder = FolderPath + "Import/";
			}

            public void Initialize()
            {
                try
                {
                }
                catch (Exception ex)
                {
                    Log.Error("Destination.Controller.Initialize() - failed!: {0}, {1}", FolderPath, ex);
                }
            }

            /// <summary>
            /// A shortcut for loading all destinations
            /// </summary>
            public IEnumerable<T> ApplyToAllDestinations<T>(Func<Destination, T> func)
            {
                // Every flag in AllNameFlagsUnion. The search covers the whole map, and keep is
                // false, so CachedDests is not updated, though Destination.Deserialize still
                // places each record in groups.
                var relevantTypes = Group.NameFlags.Restaurants | Group.NameFlags.Campsites | Group.NameFlags.Museums |
                                    Group.NameFlags.Lodging | Group.NameFlags.Golf | Group.NameFlags.Skiing |
                                    Group.NameFlags.Fishing | Group.NameFlags.Gambling | Group.NameFlags.Hiking |
                                    Group.NameFlags.Other | Group.NameFlags.NotSpecified;

                foreach (var dest in FindDestinations(Coordinate.Null, Distance.MaxValue, false, relevantTypes))
                {
                    yield return func(dest);
                }
            }
            /// <summary>
            /// Lazy: no file is read until the result is enumerated. A record present in several
            /// files of the set is yielded once per file.
            /// </summary>
            public IEnumerable<Destination> FindDestinations(Coordinate loc, Distance dist, bool keep, Group.NameFlags types = Group.AllNameFlagsUnion)
            {
                Categories cats = _GetCategories(types);
                // Distance.MaxValue means no area limit, which also skips the location test.
                bool anywhere = dist == Distance.MaxValue;
                GeoRectangle area = anywhere ? GeoRectangle.FullBoundingArea : new GeoRectangle(loc, dist);


                foreach (DataFile<Header, Destination> df in Destination.DestDataSet.GetDataFiles())
				{
                    for (int hIndex = 0; hIndex < df.Headers.Count; ++hIndex)
					{
                        var h = df.Headers[hIndex];
                        // Cheap check on the header's category byte before any record is read.
                        if ((h.Categories & cats) != 0)
                        {
                            if (anywhere || area.ContainsCoord(h.Location))
                            {
                                var info = new Info(df, h, hIndex);
                                // Records where this header lives, so the destination can be
                                // re-read later through its Info.
                                Destination.InfoDict[info.CombinedIndex] = info;
                                var destination = info.DeserializeItem();
                                // With keep, the record is merged into the cache and groups, but
                                // the object yielded is still the one just read, not the cached
                                // instance returned by UpdateInDictAndGroups.
                                if (keep)
                                {
                                    destination.UpdateInDictAndGroups();
                                }
                                yield return destination;
                            }
                        }
                    }
                }

            }

            private void Fonts_UserSelectedSizeChanged()
            {
                SetAllDirty();
            }

            private void CurrentState_IsNightModeChanged()
            {
                SetAllDirty();
            }

            public void SetAllDirty()
            {
            }

			#region ------------------- Groups ------------------------

			/// <summary>
			/// Saves the visible group names joined by "|", prefixed with "+" or "-" for
			/// AreCustomLocationsShown. Example: with Golf and Lodging visible and locations shown,
			/// it stores "+Golf|Lodging". Order follows AllGroupsAlphabetic.
			/// </summary>
			public void SaveVisibleGroups()
			{
				// Reuses the shared builder, so this method is not reentrant.
				_sb.Length = 0;
				foreach (var visGrp in Group.VisibleGroups())
				{
					if (_sb.Length > 0)
					{
						_sb.Append("|");
					}
					_sb.Append(visGrp.Name);
                }
                CurrentState.Settings.ShowCustomLocationsOnMap = (CurrentState.Settings.AreCustomLocationsShown ? "+" : "-") + _sb.ToString();
				CurrentState.Settings.Save();
            }

            /// <summary>
            /// Returns null and logs when no group exists for the flag. Settings are saved only
            /// when visibility actually changes.
            /// </summary>
            public Group ShowGroup(Group.NameFlags nameFlag)
            {
                var grp = Group.Get(nameFlag);
                if (grp == null)
                {
                    Log.Warn("Destination.Controller.ShowGroup(): nameFlag not found: {0}", nameFlag);
                    return null;
                }
                if (!grp.IsVisible)
                {
                    grp.IsVisible = true;
                    SaveVisibleGroups();
                }
                return grp;
            }
            #endregion

            /// <summary>
            /// A destination that belongs to several groups is yielded once per group.
            /// </summary>
            public IEnumerable<Destination> All
            {
                get
                {
                    foreach (var group in Group.AllGroups)
                    {
                        foreach (var destination in group.Members)
                        {
                            yield return destination;
                        }
                    }
                }
            }
            /// <summary>
            /// first is yielded before the group members and may appear again if it belongs to a
            /// visible group.
            /// </summary>
            public IEnumerable<Destination> GetAllVisible(bool includeTemp, Destination first)
            {
                if (first != null)
                {
                    yield return first;
                }
                foreach (var group in Group.VisibleGroups())
                {
                    foreach (var destination in group.Members)
                    {
                        yield return destination;
                    }
                }
            }
            public Destination FindClosestInRange(Coordinate searchPoint, Distance radius)
            {
                return _FindClosestInRange(searchPoint, radius, false, false);
            }
            public Destination FindClosestInRangeSelected(Coordinate searchPoint, Distance radius)
            {
                return _FindClosestInRange(searchPoint, radius, true, false);
            }
            public Destination FindClosestInRangeVisible(Coordinate searchPoint, Distance radius)
            {
                return _FindClosestInRange(searchPoint, radius, true, true);
            }
            /// <summary>
            /// Checks a cheap bounding box first and the true distance second, keeping the strictly
            /// closest match within radius. An exact location match returns at once. Example:
            /// distances 3, 4 and 3 within radius 5 return the first destination at 3.
            /// </summary>
            private Destination _FindClosestInRange(Coordinate searchPoint, Distance radius, bool onlySelected, bool onlyVisible)
            {
                // With onlyVisible set and custom locations hidden, nothing can be found.
                if (onlyVisible && !CurrentState.Settings.AreCustomLocationsShown)
                {
                    return null;
                }

                var edges = new List<Coordinate>();
                // The points at bearings 0, 90, 180 and 270 at radius give the box's north, east,
                // south and west extremes.
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));

                var box = new GeoRectangle(edges, false);

                Destination closest = null;
                var closestDistance = Distance.MaxValue;
                var destinations = onlyVisible ? GetAllVisible(false, null) : All;
                foreach (var test in destinations)
                {
                    if (box.ContainsCoord(test.Location))
                    {
                        if (test.Location == searchPoint)
                        {
                            return test;
                        }
                        var currentDistance = Utilities.Geo.FindDistance(test.Location, searchPoint, false);
                        if (currentDistance <= radius && currentDistance < closestDistance)
                        {
                            closestDistance = currentDistance;
                            closest = test;
                        }
                    }
                }
                return closest;
            }
            /// <summary>
            /// Same box test as _FindClosestInRange, then every destination within radius is
            /// returned unsorted, with distance and bearing from it to searchPoint. Multi-group
            /// destinations can appear more than once.
            /// </summary>
            public List<SearchResult> GetByLocation(Coordinate searchPoint, Distance radius, int maxResults, bool onlyVisible)
            {
                var edges = new List<Coordinate>();
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
                edges.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));

                var box = new GeoRectangle(edges, false);

                var locations = onlyVisible ? GetAllVisible(false, null) : All;

                var results = new List<SearchResult>();
                foreach (var test in locations)
                {
                    if (box.ContainsCoord(test.Location))
                    {
                        var distance = Utilities.Geo.FindDistance(test.Location, searchPoint, false);
                        if (distance <= radius)
                        {
                            var result = new SearchResult(test);
                            result.DistanceDirectionTo = new DistanceBearing(test.Location, searchPoint);
                            results.Add(result);
                        }
                    }
                }
                return results;
            }
            public List<SearchResult> GetByText(string text, GeoRectangle? searchArea)
            {
                // Both sides are upper-cased, so the match ignores case. Only destinations already
                // in CachedDests are searched.
                text = text.ToUpper();
                var results = new List<SearchResult>();

                foreach (var destination in Destination.CachedDestinations)
                {
                    // Do the search when the destination in loaded
                    if (destination.Name.ToUpper().Contains(text))
                    {
                        results.Add(new SearchResult(destination));
                    }
                }
                if (searchArea != null)
                {
                    // Remove any items that are not in the search area
                    var area = searchArea.Value;
                    // Removing from the end keeps the indexes of entries not yet checked valid.
                    for (var i = results.Count - 1; i >= 0; i--)
                    {
                        if (!area.ContainsCoord(results[i].ObjectLocation))
                        {
                            results.RemoveAt(i);
                        }
                    }
                }
                return results;

            }

            /// <summary>
            /// Reads every header of every comment data file and keeps those whose destination ID
            /// matches. A comment whose ID was already taken from an earlier-enumerated file is
            /// skipped. Each file's new comments are inserted in front of those collected so far.
            /// </summary>
            public List<Comment> FindCommentsFor(Destination dst)
            {
                var comments = new List<Comment>();

                var newCmnts = new List<Comment>();
                foreach (DataFile<Comment.Header, Comment> df in Comment.CommentDataSet.GetDataFiles())
                {
                    newCmnts.Clear();
                    for (int hIndex = 0; hIndex < df.Headers.Count; ++hIndex)
                    {
                        var h = df.Headers[hIndex];
                        if (h.DestinationID == dst.DestinationID)
                        {
                            var cmnt = df.DeserializeItem(h);
                            // A null read is logged and skipped, so one bad record does not stop
                            // the scan.
                            if (cmnt != null)
                            {
                                if (!ContainsMatch(comments, cmnt))
                                {
                                    newCmnts.Add(cmnt);
                                }
                            }
                            else
                            { 
                                Log.CodingError("Comment DataSet DeserializeItem failed to return an item");
                            }
                        }
                    }

                    // insert those from the newest dataset first:
                    comments.InsertRange(0, newCmnts);
                }

                return comments;
            }


            /// <summary>
            /// Matches by CommentID only.
            /// </summary>
            public static bool ContainsMatch(List<Comment> list, Comment c1)
            {
                return list.FindIndex((c2) => (c2.CommentID == c1.CommentID)) >= 0;
            }


        }
        #endregion

        #region ---------------- Public API -------------------
        #region ---------- SearchResult -------------

        /// <summary>
        /// Adapts a destination to the shared geo-search result type. Code and name come from the
        /// destination's Name, and the location from Destination.Location.
        /// </summary>
        public class SearchResult : NavDB.GeoSearchable
        {
            public static string CODE_PREFIX = "DST_";

            public Destination Destination;

            public SearchResult(Destination location)
            {
                Destination = location;
            }

            public override string ObjectCity
            {
                get { return ""; }
            }
            public override string ObjectShortName
            {
                get { return Utilities.LimitLengthWithDots(Destination.Name, 10); }
            }
            public override string ObjectCode
            {
                // Example: Name "Lakeside" gives code "DST_Lakeside"; ObjectCodeMatches needs that
                // exact string.
                get { return CODE_PREFIX + Destination.Name; }
            }
            public override bool ObjectCodeMatches(string code)
            {
                return code == ObjectCode;
            }

            public override Coordinate ObjectLocation
            {
                get { return Destination.Location; }
            }
            public override string ObjectName
            {
                get { return Destination.Name; }
            }
            public override bool ObjectNameMatches(string name)
            {
                return Destination.Name == name;
            }
            public override string ObjectState
            {
                get { return ""; }
            }
            public override string ObjectType
            {
                get { return "DST"; }
            }
        }
        #endregion

        #region ---------------- ServerSync -------------------
        /// <summary>
        /// Client side of server sync. It posts JSON requests, stages edits as JSON record files in
        /// per-type folders, keeps dirty flags for rebuilding the local data files, and runs the
        /// periodic sync through SyncManager.
        /// </summary>
        public class ClientServer
        {
            #region ----------------- Client role -------------------

            private static ClientSide _client;

            public const bool UseMockServer = false;
            public static bool ForceDownload;
            public static bool ForcingDownload;
            public static readonly ClientServer It = new ClientServer();

            /// <summary>
            /// Created on first use; creation is not locked.
            /// </summary>
            public static ClientSide Client
            {
                get
                {
                    if (_client == null)
                    {
                        _client = new ClientSide();
                    }
                    return _client;
                }
            }

            public class ClientSide
            {
                /// <summary>
                /// Compared with the server's global version to decide whether to download flat
                /// files, and with each record's DBUpdateVersion to decide whether the record is
                /// already in the downloaded data.
                /// </summary>
                public long LocalDataVersion { get; private set; }

                /// <summary>
                /// Holds the last accepted flat file description from the server.
                /// </summary>
                public ClientServer.ResponseTypes.MsgFlatFiles ServerFlatFiles;
                /// <summary>Download all flat files if necessary</summary>
                public void EnsureDBFlatFiles(bool forceRegenerate)
                {
                    var resp = SendServerRequest(ClientServer.RequestType.GetFlatFiles, "");
                    if (resp.WasAccepted)
                    {
                        ServerFlatFiles = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientServer.ResponseTypes.MsgFlatFiles>(resp.Content);
                    }
                    else
                    {
                        Log.InfoLimited("EnsureDBFlatFiles: failed to receive description of FlatFiles");
                    }

                    var FileNameDestination = ServerFlatFiles.DestinationsFlatFileName;
                    var FileNameComment = ServerFlatFiles.CommentsFlatFileName;
                }


                #region Mock Server


                private void Mock_ForceLocalDBUpdateVersionToMatchServer()
                {
                    LocalDataVersion = this.GetServerGlobalDataVersion();
                }
                #endregion

                /// <summary>
                /// Returns the server's version, or -1 when the request is rejected or throws.
                /// Values of 0 or less are logged but still returned.
                /// </summary>
                public long GetServerGlobalDataVersion()
                {
                    try
                    {
                        var resp = SendServerRequest(ClientServer.RequestType.GetGlobalDataVersion, "");
                        if (resp.WasAccepted)
                        {
                            var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientServer.ResponseTypes.MsgDBUpdateVersion>(resp.Content);
                            if (msg.DBUpdateVersion <= 0)
                            {
                                Log.ErrorLimited("GetServerDBUpdateVersion bad version: {0}", msg.DBUpdateVersion);
                            }
                            return msg.DBUpdateVersion;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorLimited("GetServerDBUpdateVersion ex: {0}", ex);
                    }
                    return -1;
                }

                /// <summary>
                /// Reads the edit record and, if it parses, posts it as JSON. The server's new
                /// record ID is taken from an accepted reply. A record that cannot be read is
                /// logged, deleted and marked as a local change. onDone is always called when
                /// given, possibly with a null destination.
                /// </summary>
                public void UploadDestination(string path, Action<bool, Destination, int> onDone)
                {
                    Destination dst;
                    ClientServer.ReadEditRecord(path, out dst);

                    bool wasSuccessful = (dst != null);
                    int recordID = 0;
                    if (wasSuccessful)
                    {
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(dst);
                        var resp = SendServerRequest(ClientServer.RequestType.AddOrUpdateDestination, json);
                        if (resp.WasAccepted)
                        {
                            recordID = (int)Newtonsoft.Json.JsonConvert.DeserializeObject<ClientServer.ResponseTypes.MsgRecordID>(resp.Content).ID;
                        }
                        wasSuccessful = resp.WasAccepted;
                    }
                    else
                    {
                        Log.ErrorLimited("UploadDestination: Bad edit record. path = '{0}'", path);
                        ClientServer.DeleteDestinationRecord_MarkLocalChange(path);
                    }
                    if (onDone != null)
                    {
                        onDone(wasSuccessful, dst, recordID);
                    }
                }

                public void UploadLocalComments()
                {
                    // The local version is taken before uploading, so the rebuilt file is stamped
                    // with the version in force when the upload began.
                    var queryVersion = ClientServer.Client.LocalDataVersion;

                    int uploadedCount = 0;
                    var newLocals = new List<Comment>();
                    foreach (var path in ClientServer.TempRecordPaths(EDataType.Comment))
                    {
                        // This read only confirms the record parses; _UploadComment reads the file
                        // again itself.
                        if (ClientServer.ReadEditRecord(path, out Comment cmnt))
                        {
                            if (_UploadComment(path, _OnCommentUploaded))
                            {
                                uploadedCount++;
                            }
                            else
                            {
                                newLocals.Add(cmnt);
                            }
                        }
                        else
                        {
                            Log.WarnLimited("Dest.UploadComment() - corrupted?: {0}", path);
                            Utilities.Paths.TryDeleteFile(path);
                        }
                    }
                    // After any successful upload, the local comment file is rewritten with only
                    // the comments that failed, to be tried again next time.
                    if (uploadedCount > 0)
                    {
                        ReplaceCommentDataFile(queryVersion, Comment.CommentDataSet, Comment.LocalCommentDataFileIndex, 
                            newLocals, Destination.TempSuffix);
                    }
                }
                /// <summary>
                /// Deletes the record file and marks comments dirty both when the record is
                /// unreadable and after an accepted upload. Returns true only for an accepted
                /// upload.
                /// </summary>
                private bool _UploadComment(string path, Action<bool, Comment, int> onDone)
                {
                    Comment cmnt;
                    ClientServer.ReadEditRecord(path, out cmnt);
                    bool wasSuccessful = (cmnt != null);
                    int recordID = 0;
                    if (wasSuccessful)
                    {
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(cmnt);
                        var resp = SendServerRequest(RequestType.AddOrUpdateComment, json);
                        if (resp.WasAccepted)
                        {
                            recordID = (int)Newtonsoft.Json.JsonConvert.DeserializeObject<ClientServer.ResponseTypes.MsgRecordID>(resp.Content).ID;
                        }
                        wasSuccessful = resp.WasAccepted;
                    }
                    else
                    {
                        ClientServer.DeleteCommentRecord_MarkLocalChange(path);
                    }
                    if (wasSuccessful)
                    { 
                        ClientServer.DeleteCommentRecord_MarkLocalChange(path);
                    }
                    if (onDone != null)
                    {
                        onDone(wasSuccessful, cmnt, recordID);
                    }

                    return wasSuccessful;
                }
                /// <summary>
                /// cmnt2 was read from disk and still carries its temporary ID, which is used to
                /// find the cached original. The original then takes the server ID through
                /// ChangeID, which also re-keys the dictionary.
                /// </summary>
                void _OnCommentUploaded(bool success, Comment cmnt2, int recordId)
                {
                    if (success)
                    {
                        // Note: cmnt has the new CommentID.  The original comment has the old CommentID
                        var cmnt1 = Comment.FindOriginal(cmnt2);
                        if (cmnt1 != null)
                        {
                            if (cmnt1 != cmnt2)
                            {
                                // If these are different, we need to update the One we just sent to the server
                                cmnt2.CommentID = recordId;     // now has the newly assigned ID (from server)
                                cmnt1.DBUpdateVersion = cmnt2.DBUpdateVersion;
                            }

                            cmnt1.ChangeID(recordId);       // We might have changed it above, or it might have already been changed
                        }
                        else
                        {
                            // This is a new comment, add it.  It is not in the dictionary because it was added by another instance
                            Comment.AddToAll(cmnt2);
                            // When no original is cached, cmnt2 is registered under the ID it was
                            // read with.
                            Destination.Get(cmnt2.DestinationID);
                        }
                    }
                }

                /// <summary>
                /// Wraps the request in a ServerMessage, URL-encodes it as the form field "json"
                /// and posts it with a 3 second timeout. The reply is HTML-decoded and parsed as a
                /// Response. Exceptions become error responses instead of being thrown.
                /// </summary>
                private Response SendServerRequest(RequestType requestType, string jsonContent)
                {
                    string json = "";
                    Response jsonResponse = null;
                    string url = "";
                    // Start time, used only to log how long a failed request took.
                    var tickCount = System.Environment.TickCount;
                    try
                    {
                        json = Newtonsoft.Json.JsonConvert.SerializeObject(new ServerMessage()
                        {
                            Type = requestType.ToString(),
                            Content = jsonContent
                        });
                        // The query value comes from a per-request counter, so each request URL is
                        // different.
                        url = lorriRo.Updating.UpdaterConstants.SECURE_PROTOCOL +
                                                lorriRo.Updating.UpdaterConstants.SITE_BASEURL + "/desktopmodules/iflylicensing/licensing.aspx?nc=" +
                                                CurrentState.App.GetNextWebRequestCount().ToString();
                        System.Net.HttpWebRequest Req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        Req.Method = "POST";
                        Req.Timeout = 3000;		// 3 seconds
                        json = "json=" + System.Web.HttpUtility.UrlEncode(json);
                        Req.ContentType = "application/x-www-form-urlencoded";
                        // After URL encoding the body is pure ASCII, so its character count equals
                        // the UTF-8 byte count that StreamWriter sends.
                        Req.ContentLength = json.Length;

                        using (StreamWriter streamWriter = new StreamWriter(Req.GetRequestStream()))
                        {
                            streamWriter.Write(json);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }

                        System.Net.WebResponse resp = Req.GetResponse();
                        StreamReader r = new StreamReader(resp.GetResponseStream());
                        var encjson = r.ReadToEnd();
                        r.Close();
                        resp.Close();
                        encjson = System.Web.HttpUtility.HtmlDecode(encjson);
                        jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(encjson);

                        return jsonResponse;
                    }
                    catch (System.Net.WebException ex)
                    {
                        int msec = System.Environment.TickCount - tickCount;
                        Log.Warn("ClientSide.SendServerRequest() - failed with exception: {0}, {1} msec,\n{2}, \n{3}", requestType, msec, json, ex);
                        var resp = ClientServer.Response.CreateErrorResponse("Exception Occurred:\nURL=" + url + "\nJSON=" + json + "\nException: " + ex.ToString());
                        // Network failures are marked CommunicationsFailed; other exceptions below
                        // stay Rejected.
                        resp.Code = ResponseCode.CommunicationsFailed;
                        return resp;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("ClientSide.SendServerRequest() - failed with exception: json={0}, {1}", json, ex);
                        return ClientServer.Response.CreateErrorResponse("Exception Occurred: " + ex.ToString());
                    }
                }
            }

            #endregion
            #region ----------------- ServerSide role -------------------
            /// <summary>
            /// _dirtyLock guards the two dirty flags. s_ServerSyncLock guards the sync state, the
            /// queued callbacks and the ID change list.
            /// </summary>
            static object _dirtyLock = new object();
            static object s_ServerSyncLock = new object();

            /// <summary>
            /// Data versions before and after one server sync, passed to callbacks and
            /// ServerSyncEvent.
            /// </summary>
            public class ResultClass
            {
                public long InitialUpdateVersion { get; set; }
                public long ResultUpdateVersion { get; set; }
                internal List<Destination> UpdatedDestinations { get; set; }
            }

            public class DestinationIDChange
            {
                public int OldID { get; set; }
                public int NewID { get; set; }
            }
            /// <summary>
            /// Appended by AddDestinationIDChange and drained by SyncManager under
            /// s_ServerSyncLock.
            /// </summary>
            static List<DestinationIDChange> _destinationIDChanges = new List<DestinationIDChange>(2);

            /// <summary>
            /// Raised after each timer-driven server sync with that sync's result.
            /// </summary>
            public static event Action<ResultClass> ServerSyncEvent;
            #endregion
            #region SyncManager

            /// <summary>
            /// Runs the periodic sync. A timer tick every 2 seconds rebuilds the local flat files
            /// when dirty, and a full server sync runs when 5 minutes have passed since the last
            /// one.
            /// </summary>
            internal class SyncManager
            {
                public static SyncManager It = new SyncManager();

                const int OneSecondAsMilliseconds = 1000;
                const int OneMinuteAsMilliseconds = 60 * OneSecondAsMilliseconds;

                const int LocalSyncMillis = 2 * OneSecondAsMilliseconds;
                /// <summary>
                /// 300,000 milliseconds.
                /// </summary>
                const int ServerSyncMillis = 5 * OneMinuteAsMilliseconds;

                /// <summary>
                /// Callbacks waiting for the sync in progress; each gets that sync's result.
                /// </summary>
                private Queue<Action<ResultClass>> _serverSyncCallbacks = new Queue<Action<ResultClass>>(3);
                private static ITimer _serverSyncTimer;
                private static Time _lastServerSync;
                private static bool _doInitialSync;
                /// <summary>
                /// Set while a tick runs, so a tick that fires meanwhile returns at once.
                /// </summary>
                private static bool _inSyncTick;    // avoid re-entering function

                private bool _isServerSyncing;      // Multiple calls to "ServerSync"
                private bool _isUnsyncedLocalChange;     // Is there more to synchronixze after the current server sync is done?

                public static void Initialize()
                {
                    It.StartPeriodicServerSync();
                }

                public void StartPeriodicServerSync()
                {
                    // _lastServerSync starts at the minimum time, so the first tick already runs a
                    // server sync, flagged as an initial local change.
                    _serverSyncTimer = new Application.Timer("ServerSync", LocalSyncMillis, LocalSyncTick);
                    _lastServerSync = Time.MinimumValue;
                    _doInitialSync = true;
                    _serverSyncTimer.Enabled = true;
                }

                /// <summary>
                /// Runs the server sync on the timer's own call, not on a separate task, so a tick
                /// can last as long as the network calls.
                /// </summary>
                void LocalSyncTick(object sender, EventArgs e)
                {
                    if (_inSyncTick) { return; }

                    _inSyncTick = true;
                    try
                    {
                        // prefer to update local destinations quickly, so do this here
                        if (ClientServer.GetAndClearDirtyDestinations())
                        {
                            ClientServer.UpdateLocalDestinationsFlatFile();
                        }
                        if (ClientServer.GetAndClearDirtyComments())
                        {
                            ClientServer.UpdateLocalCommentsFlatFile();
                        }
                        
                        // Example: last sync at application time 100 s; the next server sync
                        // starts on the first tick after 400 s.
                        if (_lastServerSync + Time.FromMilliseconds(ServerSyncMillis) < Time.ApplicationTime)
                        {
                            _ServerSync(_doInitialSync, OnServerSyncTick);
                            _doInitialSync = false;

                            // also in case server sync removed something:
                            if (ClientServer.GetAndClearDirtyDestinations())
                            {
                                ClientServer.UpdateLocalDestinationsFlatFile();
                            }
                            if (ClientServer.GetAndClearDirtyComments())
                            {
                                ClientServer.UpdateLocalCommentsFlatFile();
                            }
                        }                        
                    }
                    finally
                    {
                        _inSyncTick = false;
                    }
                }
                void OnServerSyncTick(ResultClass result)
                {
                    // something has changed?
                    ClientServer.ServerSyncEvent?.Invoke(result);
                }
                /// <summary>
                /// Same as _ServerSync, but run on the thread pool; callback receives the result.
                /// </summary>
                public void ServerSync(bool isLocalChange, Action<ResultClass> callback)
                {
                    Task.Run(() =>
                    {
                        _ServerSync(isLocalChange, callback);
                    });
                }
                /// <summary>
                /// Only one sync runs at a time. A caller arriving during a sync queues its
                /// callback, notes any local change for the next run and returns; the running sync
                /// later hands its result to all queued callbacks.
                /// </summary>
                public void _ServerSync(bool isLocalChange, Action<ResultClass> callback)
                {
                    var result = new ResultClass() { InitialUpdateVersion = Client.LocalDataVersion };
                    bool thereAreLocalChanges = false;
                    bool startedSync = false;
                    try
                    {
                        lock (s_ServerSyncLock)
                        {
                            if (callback != null)
                            {
                                _serverSyncCallbacks.Enqueue(callback);
                            }
                            if (_isServerSyncing)
                            {
                                _isUnsyncedLocalChange |= isLocalChange;
                                return;     // result will later be supplied to the callbacks that were queued
                            }

                            _isServerSyncing = true;
                            startedSync = true;
                            thereAreLocalChanges = (_isUnsyncedLocalChange || isLocalChange);
                            _isUnsyncedLocalChange = false;
                        }

                        result = _ServerSync_2(thereAreLocalChanges);
                    }
                    finally
                    {
                        // Callbacks are drained once outside the lock and once more inside it. The
                        // second drain catches callbacks queued during the first, before the
                        // syncing flag is cleared under the same lock.
                        while (startedSync && _serverSyncCallbacks.Count > 0)
                        {
                            _serverSyncCallbacks.Dequeue()(result);
                        }
                        lock (s_ServerSyncLock)
                        {
                            while (startedSync && _serverSyncCallbacks.Count > 0)
                            {
                                _serverSyncCallbacks.Dequeue()(result);
                            }
                            if (startedSync)
                            {
                                _isServerSyncing = false;
                            }
                        }
                    }
                }
                /// <summary>
                /// Uploads destinations, then comments, then fetches the server's version. Flat
                /// files are downloaded only when the local version is older. Example: local 0 and
                /// server 12 trigger a download; a failed version fetch (-1) triggers none.
                /// </summary>
                private ResultClass _ServerSync_2(bool thereAreLocalChanges)
                {
                    var result = new ResultClass() { InitialUpdateVersion = Client.LocalDataVersion };
                    ClientServer.UploadLocalDestinations();

                    ClientServer.Client.UploadLocalComments();
                    var globalUpdateVersion = ClientServer.Client.GetServerGlobalDataVersion();
                    if (ClientServer.Client.LocalDataVersion < globalUpdateVersion)
                    {
                        ClientServer.Client.EnsureDBFlatFiles(true);
                    }
                    result.ResultUpdateVersion = ClientServer.Client.LocalDataVersion;
                    _lastServerSync = Time.ApplicationTime;
                    return result;
                }
                private void ApplyDestinationIDChangesToComments()
                {
                    var dstIDList = _GetDestinationIDChangesAndClear();
                    if (dstIDList.Count == 0)
                    {
                        return;
                    }

                    // Find the current correct destination id for each comment, and update the comment

                    foreach (var path in ClientServer.TempRecordPaths(EDataType.Comment))
                    {
                        var destinationID = ClientServer.ExtractDestinationID(path);
                        if (destinationID == 0)
                        {
                            Log.CodingError("ExtractDestinationID returned 0");
                        }
                        else if (dstIDList.Where(it => it.OldID == destinationID).FirstOrDefault() != null)
                        {
                            Comment cmnt;
                            ClientServer.ReadEditRecord(path, out cmnt);
                            if (cmnt == null)
                            {
                                Log.CodingError("ApplyDestinationIDChangesToComments: invalid data in '{0}'", path);
                            }
                            else if (cmnt.DestinationID == destinationID)
                            {
                                Log.CodingWarning("ApplyDestinationIDChangesToComments: No change in DestinationID in '{0}'", path);
                            }
                            else
                            {
                                cmnt.DestinationID = destinationID;
                                if (!WriteEditRecord_MarkLocalChange(cmnt))
                                {
                                    Log.CodingError("ApplyDestinationIDChangesToComments: write failed for cmnt #{0}", cmnt.CommentID);
                                }
                            }
                        }
                    }
                }
                /// <summary>
                /// Copies and clears the list under the lock, so changes recorded during processing
                /// wait for the next call.
                /// </summary>
                private List<DestinationIDChange> _GetDestinationIDChangesAndClear()
                {
                    lock (s_ServerSyncLock)
                    {
                        var result = new List<DestinationIDChange>(_destinationIDChanges);
                        _destinationIDChanges.Clear();
                        return result;
                    }
                }
            }
            public static void AddDestinationIDChange(int oldID, int newID)
            {
                // ID 0 means the destination never had an ID, so there is no old record to follow.
                if (oldID == 0) { return; }
                lock (s_ServerSyncLock)
                {
                    _destinationIDChanges.Add(new DestinationIDChange() { OldID = oldID, NewID = newID });
                }
            }

            #endregion

            #region ISynchronizable

            /// <summary>
            /// Writes the record under the destination's current ID and then deletes the file named
            /// with the old ID. Example: oldID -4 with new ID 57 writes "Dest_57" and deletes
            /// "Dest_-4". Exceptions are swallowed.
            /// </summary>
            public static void RecreateLocalDestinationRecord(Destination dst, int oldID)
            {
                try
                {
                    if (SaveLocalDestinationRecord(dst) != null)
                    {
                        if (oldID != 0 && oldID != dst.DestinationID)
                        {
                            DeleteDestinationRecord_MarkLocalChange(RecordFilePath(dst, oldID));
                        }
                    }
                }
                catch (Exception ) { }
            }

            #endregion ISynchronizable

            #region Local File Staging and Syncing

            /// <summary>
            /// Writes the new file under a temporary suffix, then, while holding the data file's
            /// lock, disables it, deletes the live file, moves the new one into its place and
            /// enables it again. File.Move fails if the target exists, hence the delete first. On
            /// failure the file is left disabled.
            /// </summary>
            public static void ReplaceDestDataFile(long dataVersion, DataFile<Header, Destination>.Set dfs, int index,
                List<Destination> items, string tmpSuffix = ".tmp")
            {
                Destination.CreateDestDFFile(dataVersion, items, index, tmpSuffix);
                DataFile<Header, Destination> df = null;
                try
                {
                    df = dfs[index];
                    lock (df.LockObj)
                    {
                        df.Disable();
                        File.Delete(df.FilePath);
                        File.Move(df.FilePath + tmpSuffix, df.FilePath);
                        df.Enable();
                    }
                }
                catch (Exception ex)
                {
                    Log.CodingError("ReplaceDataFile: {0}", ex);
                    df?.Disable();
                }
            }
            /// <summary>
            /// Same swap as ReplaceDestDataFile, but without taking the data file's lock, and the
            /// file's state is left as it is on failure.
            /// </summary>
            public static void ReplaceCommentDataFile(long dataVersion, DataFile<Comment.Header, Comment>.Set dfs, int index,
                List<Comment> items, string tmpSuffix = ".tmp")
            {
                Destination.CreateCommentDFFile(dataVersion, items, index, tmpSuffix);
                try
                {
                    var df = dfs[index];
                    df.Disable();
                    File.Delete(df.FilePath);
                    File.Move(df.FilePath + tmpSuffix, df.FilePath);
                    df.Enable();
                }
                catch (Exception ex)
                {
                    Log.CodingError("ReplaceCommentDataFile: {0}", ex);
                }
            }
            /// <summary>
            /// Rebuilds both local flat files from the edit records on disk, then starts the sync
            /// timer.
            /// </summary>
            public static void Initialize(bool createdEmptyDataFile = false)
            {
                UpdateLocalDestinationsFlatFile();
                UpdateLocalCommentsFlatFile();
                SyncManager.Initialize();
            }

            /// <summary>
            /// Returns the record's path on success, null otherwise.
            /// </summary>
            public static string SaveLocalDestinationRecord(Destination dst)
            {
                if (WriteEditRecord_MarkLocalChange(dst))
                {
                    return RecordFilePath(dst);
                }
                return null;
            }

            public static string SaveLocalCommentRecord(Comment cmnt)
            {
                if (WriteEditRecord_MarkLocalChange(cmnt))
                {
                    return RecordFilePath(cmnt);
                }
                return null;
            }


            /// <summary>
            /// File.Delete does not throw when the file is missing. Passing false lets a rebuild
            /// delete records without dirtying the flag it has just cleared.
            /// </summary>
            private static void DeleteDestinationRecord_MarkLocalChange(string path, bool markLocalChange = true)
            {
                File.Delete(path);
                if (markLocalChange)
                {
                    SetDirtyDestinations();
                }
            }
            private static void DeleteCommentRecord_MarkLocalChange(string path)
            {
                File.Delete(path);
                SetDirtyComments();
            }

            /// <summary>
            /// The dirty flag makes the next timer tick rebuild the local flat file from the
            /// records.
            /// </summary>
            public static bool WriteEditRecord_MarkLocalChange(Destination dst)
            {
                var ok = _WriteEditRecord(dst);
                if (ok)
                {
                    // "mark local cache as needing rebuilding from local edit records"
                    SetDirtyDestinations();
                }
                return ok;
            }
            private static bool WriteEditRecord_MarkLocalChange(Comment cmnt)
            {
                var ok = _WriteEditRecord(cmnt);
                if (ok)
                {
                    SetDirtyComments();
                }
                return ok;
            }
            /// <summary>
            /// A destination with ID 0 gets a negative temporary ID first, and an unset CreatedDate
            /// becomes now. The file is named from the resulting ID, so re-saving overwrites the
            /// same record.
            /// </summary>
            private static bool _WriteEditRecord(Destination dst)
            {
                dst.MaybeAssignTempID();
                dst.CreatedDate = NowIfEmpty(dst.CreatedDate);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(dst);
                return CreateFile(RecordFilePath(dst, 0), json);
            }
            private static bool _WriteEditRecord(Comment cmnt)
            {
                cmnt.MaybeAssignTempID();
                cmnt.CreatedDate = NowIfEmpty(cmnt.CreatedDate);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(cmnt);
                return CreateFile(RecordFilePath(cmnt, 0), json);
            }

            /// <summary>
            /// Leaves dst null when the file is missing, unreadable or bad JSON. A successful read
            /// pushes the temporary ID counter past the record's ID.
            /// </summary>
            public static void ReadEditRecord(string path, out Destination dst)
            {
                try
                {
                    var json = ReadFile(path);
                    if (json == null)
                    {
                        dst = null;
                        return;
                    }
                    dst = Newtonsoft.Json.JsonConvert.DeserializeObject<Destination>(json);
                    LookForTempID(dst);
                }
                catch (Exception ex)
                {
                    Log.Error("ReadEditRecord<Destination>: {0}", ex);
                    dst = null;
                }
            }
            /// <summary>
            /// Same as the destination version, but also returns whether a comment was read.
            /// </summary>
            public static bool ReadEditRecord(string path, out Comment cmnt)
            {
                try
                {
                    var json = ReadFile(path);
                    if (json == null)
                    {
                        cmnt = null;
                        return false;
                    }
                    cmnt = Newtonsoft.Json.JsonConvert.DeserializeObject<Comment>(json);
                    Comment.LookForTempID(cmnt);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("ReadEditRecord<Comment>: {0}", ex);
                    cmnt = null;
                    return false;
                }

            }

            public static void SetDirtyDestinations()
            {
                SetDirtyFlag(ref _isDirtyLocalDestinations);
            }

            public static void SetDirtyComments()
            {
                SetDirtyFlag(ref _isDirtyLocalComments);
            }

            public static void SetDirtyFlag(ref bool dirty)
            {
                lock (_dirtyLock)
                {
                    dirty = true;
                }
            }

            static bool _isDirtyLocalDestinations;
            static bool _isDirtyLocalComments;


            static bool GetAndClearDirtyDestinations()
            {
                return GetAndClearDirtyFlag(ref _isDirtyLocalDestinations);
            }
            static bool GetAndClearDirtyComments()
            {
                return GetAndClearDirtyFlag(ref _isDirtyLocalComments);
            }
            /// <summary>
            /// Reads and resets under one lock, so a flag set between ticks is either seen now or
            /// kept for the next call.
            /// </summary>
            static bool GetAndClearDirtyFlag(ref bool dirty)
            {
                lock (_dirtyLock)
                {
                    var result = dirty;
                    dirty = false;
                    return result;
                }
            }

            /// <summary>
            /// Rebuilds local data file 0 from the destination edit records and returns how many
            /// were kept. Example with LocalDataVersion 20: a record at version 15 is deleted as
            /// already downloaded, while records at 0 or 25 are kept. Unreadable records are
            /// skipped, not deleted.
            /// </summary>
            public static int UpdateLocalDestinationsFlatFile()
            {
                var queryVersion = Client.LocalDataVersion;

                var newLocals = new List<Destination>();
                // enumerate all of the current edit records:
                foreach (var path in TempRecordPaths(EDataType.Destination))
                {
                    Destination dst;
                    ReadEditRecord(path, out dst);

                    if (dst != null)
                    {
                        if (dst.DBUpdateVersion > 0 && dst.DBUpdateVersion <= Client.LocalDataVersion)
                        {
                            DeleteDestinationRecord_MarkLocalChange(path, false);
                        }
                        else
                        {
                            newLocals.Add(dst);
                        }
                    }
                }

                // The file is rewritten even when no records remain, which clears earlier local
                // entries.
                ClientServer.ReplaceDestDataFile(queryVersion, 
                    DestDataSet, LocalDestDataFileIndex, newLocals, Destination.TempSuffix);
                return newLocals.Count;
            }

            /// <summary>
            /// Same as UpdateLocalDestinationsFlatFile, but every readable comment record is kept;
            /// comments are not pruned by version.
            /// </summary>
            public static int UpdateLocalCommentsFlatFile()
            {
                var queryVersion = Client.LocalDataVersion;

                var newLocals = new List<Comment>();
                // enumerate all of the current edit records:
                foreach (var path in TempRecordPaths(EDataType.Comment))
                {
                    Comment cmnt;
                    ReadEditRecord(path, out cmnt);

                    if (cmnt != null)
                    {
                        newLocals.Add(cmnt);
                    }
                }

                ClientServer.ReplaceCommentDataFile(queryVersion,
                    Comment.CommentDataSet, Comment.LocalCommentDataFileIndex, newLocals, Destination.TempSuffix);
                return newLocals.Count;
            }

            /// <summary>
            /// A record older than the server's global version is uploaded. Otherwise one at or
            /// below the local version is deleted. Example: server 30 and record 0 uploads; server
            /// 30, local 30 and record 30 deletes. When the version fetch fails (-1), no record is
            /// uploaded.
            /// </summary>
            private static void UploadLocalDestinations()
            {
                var queryVersion = Client.LocalDataVersion;
                int uploadedCount = 0;
                bool LocalsChanged = false;

                // enumerate all of the current edit records:
                foreach (var path in TempRecordPaths(EDataType.Destination))
                {
                    Destination dst;
                    ReadEditRecord(path, out dst);

                    if (dst != null)
                    {
                        // The server version is fetched again for every record.
                        if (dst.DBUpdateVersion < Client.GetServerGlobalDataVersion())
                        {
                            // delegate knows what to do.
                            Client.UploadDestination(path, Forms.EditDestinationForm.OnDestinationUploaded);
                            uploadedCount++;
                        }
                        else if (dst.DBUpdateVersion <= Client.LocalDataVersion)
                        {
                            // it must have been uploaded successfully for us to get here
                            DeleteDestinationRecord_MarkLocalChange(path);
                            LocalsChanged = true;
                        }
                    }
                }
                if (LocalsChanged)
                {
                    var newLocals = new List<Destination>();
                    ClientServer.ReplaceDestDataFile(queryVersion, DestDataSet, LocalDestDataFileIndex, newLocals, Destination.TempSuffix);
                }
            }

            #region file sync

            /// <summary>
            /// Returns null and logs when the file cannot be read.
            /// </summary>
            public static string ReadFile(string path)
            {
                try
                {
                    return System.IO.File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    Log.Error("ReadFile() - failed to read file '{0}': {1}", path, ex);
                    return null;
                }
            }

            /// <summary>
            /// Builds folder + TypeStr, then "_" + destination ID for non-destinations, then "_" +
            /// ID. Examples: destination -3 gives "Dest_-3"; comment 12 on destination 57 gives
            /// "Cmnt_57_12". A primaryId of 0 means use the record's current ID; callers pass an
            /// old ID to name a file that is about to be deleted.
            /// </summary>
            private static string RecordFilePath(IHasID it, int primaryId = 0)
            {
                if (primaryId == 0)
                {
                    primaryId = it.PrimaryID;
                }

                var idPath = (it.DataType == EDataType.Destination ? "" : ("_" + it.DestinationID));
                return $"{RecordsDirPath(it.DataType)}{it.TypeStr}{idPath}_{primaryId}";
                // Notes: Destination
                //  Don't use a "destination part" for "Dest"inations, no parent destinations
            }
            private static string RecordsDirPath(EDataType dataType)
            {
                switch (dataType)
                {
                    case EDataType.Destination: return Constants.DestinationEditRecordsDir;
                    case EDataType.Comment: return Constants.CommentEditRecordsDir;
                    case EDataType.ImageFile: return Constants.ImageFileEditRecordsDir;
                    default:
                        // Any other type is a programming error and throws.
                        throw new InvalidProgramException($"EditRecordsDirPath: Unsupported DataType: {dataType}");
                }
            }
            private static IEnumerable<string> TempRecordPaths(EDataType dataType)
            {
                // Every file in the folder is treated as an edit record.
                return Directory.EnumerateFiles(RecordsDirPath(dataType));
            }
            /// <summary>
            /// Parses the number between the first and second underscore. Example: "Cmnt_57_12"
            /// gives 57, while "Dest_-3" gives -3, the destination's own ID. Returns 0 when there
            /// is no underscore or the text is not a number.
            /// </summary>
            private static int ExtractDestinationID(string path)
            {
                // Dest_{ID}_{int}
                // Cmnt_{DstID}_{ID}_{int}
                // Image_{DstID}_{ID}_{int}_{int}
                string filename = Path.GetFileName(path);
                if (string.IsNullOrEmpty(filename))
                {
                    return 0;
                }
                int index = filename.IndexOf('_');
                if (index < 0)
                {
                    return 0;
                }
                var dstIDstr = filename.Substring(index + 1);
                index = dstIDstr.IndexOf('_');
                if (index >= 0)
                {
                    dstIDstr = dstIDstr.Substring(0, index);
                }
                if (!int.TryParse(dstIDstr, out int destinationID))
                {
                    return 0;
                }
                return destinationID;
            }

            /// <summary>
            /// Overwrites any existing file and writes the content plus a line break. Returns true
            /// on success; the finally block still closes the writer before that return takes
            /// effect.
            /// </summary>
            public static bool CreateFile(string path, string content)
            {
                var wr = default(StreamWriter);
                try
                {
                    wr = new StreamWriter(path, false);
                    wr.WriteLine(content);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("CreateFile() - failed to create file '{0}': {1}", path, ex);
                }
                finally
                {
                    if (wr != null)
                    {
                        wr.Close();
                        wr.Dispose();
                        wr = null;
                    }
                }
                return false;
            }

            /// <summary>
            /// DateTime.MinValue counts as unset and becomes the local current time.
            /// </summary>
            public static DateTime NowIfEmpty(DateTime dt)
            {
                if (dt == DateTime.MinValue)
                {
                    return DateTime.Now;
                }
                return dt;
            }

            #endregion

            #endregion

            #region -------------- Server Messaging --------------
            /// <summary>
            /// Sent by name through ToString, so renaming a member changes what the server
            /// receives.
            /// </summary>
            public enum RequestType
            {
                GetGlobalDataVersion,
                GetFlatFiles,

                AddOrUpdateDestination,
                AddOrUpdateComment,
            }
            public enum ResponseCode : byte
            {
                Accepted,
                Rejected,
                CommunicationsFailed,
            }
            public class Response
            {
                public ResponseCode Code;
                public string Error;
                public string Content;

                /// <summary>
                /// Only Accepted counts as success; callers read Content only when this is true.
                /// </summary>
                public bool WasAccepted { get { return Code == ResponseCode.Accepted; } }

                public Response(ResponseCode code, string contentJson, string err = null)
                {
                    Code = code;
                    Content = contentJson;
                    Error = err;
                }

                public override string ToString()
                {
                    return "Resp[" + Code.ToString() + " : " + Content + "]";
                }

                /// <summary>
                /// Builds a Rejected response with null Content and the error text.
                /// </summary>
                public static Response CreateErrorResponse(string error)
                {
                    var json = new JsonObject();
                    json.Add(JsonObject.ErrorKey, error);
                    json.ToJsonString(true);
                    return new Response(ResponseCode.Rejected, null, error);
                }
            }

            /// <summary>
            /// Shapes of the JSON carried in Response.Content.
            /// </summary>
            public class ResponseTypes
            {
                public class MsgFlatFiles
                {
                    public long DBUpdateVersion;
                    public string DestinationsFlatFileName;
                    public string CommentsFlatFileName;
                }
                public class MsgDBUpdateVersion
                {
                    public long DBUpdateVersion;
                }
                public class MsgRecordID
                {
                    public long ID;
                }
            }
            /// <summary>
            /// Envelope posted to the server: Type holds the RequestType name, Content the
            /// request's JSON.
            /// </summary>
            class ServerMessage
            {
                public string Type;
                public string Content;
            }

            #endregion
        }

        #endregion
        #endregion
        #region ---------------- Implementation of virtual and interface methods -------------------
        /// <summary>
        /// Shallow copy. The clone shares CommentList and Files and starts with no groups.
        /// </summary>
        public Destination Clone()
		{
            return new Destination().CopyFrom(this);
        }
        /// <summary>
        /// Copies through the property setters, so Summary clears the decoded description,
        /// ReferenceAirport rebuilds the airport code, and the degrees reset Location.
        /// DBUpdateVersion and groups are not copied. Returns this, so calls can be chained.
        /// </summary>
        public Destination CopyFrom(Destination src)
        {
            this.DestinationID = src.DestinationID;
            this.AuthorID = src.AuthorID;
            this.ApproverID = src.ApproverID;
            this.CreatedDate = src.CreatedDate;
            this.Title = src.Title;
            this.Summary = src.Summary;
            this.MainImageFilename = src.MainImageFilename;
            this.DestinationType = src.DestinationType;
            this.Website = src.Website;
            this.Phone = src.Phone;
            this.ReferenceAirport = src.ReferenceAirport;
            this.LatitudeDegrees = src.LatitudeDegrees;
            this.LongitudeDegrees = src.LongitudeDegrees;

            this.CommentList = src.CommentList;
            this.Files = src.Files;

            if (src.MyInfo != null)
            {
                this.MyInfo = src.MyInfo;
            }

            return this;
        }
        /// <summary>
        /// Called when a temp Destination is approved by the server.  CAll this method after the destination has been updated
        /// to the following: DestinationID = new ID, DBUpdateVersion updated to new value given by server / current server global value
        /// </summary>
        public void ChangeID(int newID, bool recreateLocal)
        {
            // Re-keys the cache, then points the loaded comments at the new ID. AllComments loads
            // them from the data set first if needed.
            var oldID = DestinationID;
            CachedDests.Remove(DestinationID);
            DestinationID = newID;
            Add(this);
            foreach (var cmnt in AllComments())
            {
                cmnt.DestinationID = newID;
            }

            // comments may be to-be-uploaded, and those need to be in sync so remember DestinationID changed:
            Destination.ClientServer.AddDestinationIDChange(oldID, newID);

            if (recreateLocal)
            {
                Destination.ClientServer.RecreateLocalDestinationRecord(this, oldID);
            }
        }

        /// <summary>
        /// Leaves its own groups, then removes any other instance with the same ID from every
        /// group, so a second copy is not listed twice. It then joins one group per flag, creating
        /// groups on demand. Example: Golf|Hiking joins Golf and Hiking; a flags value of 0 joins
        /// Not Specified.
        /// </summary>
        public void AddMeToCorrectGroups()
        {
            RemoveMeFromAllGroups();
            foreach (var oldGrp in Group.AllGroups)
            {
                oldGrp.Members.RemoveAll(d => d.DestinationID == this.DestinationID);
            }
            foreach (var nameFlag in Group.SplitNameFlags(GroupNameFlags))
            {
                var grp = Group.GetOrCreate(nameFlag, Group.NameFlagAsString(nameFlag));
                AddMeToGroup(grp);
            }

            // if none of these conditions are true, use Group.NotSpecified
            if (this.MyGroups.Count == 0)
            {
                AddMeToGroup(Group.NotSpecified);
            }
        }
        /// <summary>
        /// Adds to both sides, keeping MyGroups and the group's Members in step.
        /// </summary>
        private void AddMeToGroup(Group grp)
        {
            this.MyGroups.Add(grp);
            grp.Add(this);
        }
		/// <summary>
		/// Uses MyGroups to find the groups to leave.
		/// </summary>
		public void RemoveMeFromAllGroups()
        {
            // Only groups listed in MyGroups are left; AddMeToCorrectGroups clears other copies
            // separately.
            foreach (var myGrp in this.MyGroups)
            {
                var grp = myGrp;
                if (grp != null)
				{
                    grp.Remove(this);
                }
            }
			this.MyGroups.Clear();
        }
        /// <summary>
        /// When a real type flag and NotSpecified are both set, NotSpecified is cleared. Example:
        /// 0x40000010 becomes 0x10 (Golf). FBO does not count as a real flag here.
        /// </summary>
        internal void RemoveNotSpecifiedIfAnyGroupSet()
        {
            // this only applies if there are explicit edits 
            if (Group.IsAnyValidFlagSet(this.GroupNameFlags) && Group.IsNotSpecifiedFlagSet(this.GroupNameFlags))
            {
                // remove NotSpecified
                GroupNameFlags = Group.ClearFlag(GroupNameFlags, Group.NameFlags.NotSpecified);
            }

        }

        #region IBinSerializable

        public void BinDeserialize(BinaryReader reader)
        {
        }

        public void BinSerialize(BinaryWriter writer)
        {
        }

        #endregion

        #endregion

        #region ---------- Things to do that make it all work ------------

        /// <summary>
        /// Call when inserting a new destination (that doesn't have an ID) from the form that lets you edit it.
        /// This will assign a negative destinationID
        /// </summary>
		public void MaybeAssignTempID()
		{
			// Zero becomes a fresh negative ID through ChangeID, after clearing any stray entry
			// under zero. A negative ID only pushes the counter past it.
			if (DestinationID == UNASSIGNED_ID)
			{
				// For temp destinations, DestinationID == zero, we assign a temp ID  to work around the dictionary.
				if (CachedDests.TryGetValue(UNASSIGNED_ID, out var _))
				{
					// this shouldn't happen.
					Log.CodingError("Some destination was saved in AllDict with zero id.");
					CachedDests.Remove(UNASSIGNED_ID);
				}

				// Passing false avoids rewriting an edit record; the caller is writing one
				// already.
				this.ChangeID(NextDestTempID(), false);
			}
			else if (DestinationID < UNASSIGNED_ID)
			{
				// this destination has previously had to have a temp value assigned.  Do any necessary cleanup
				UpdateLastDestTempID(DestinationID);
			}
		}

        /// <summary>
        /// Starts at 0, so the first temporary destination ID is -1.
        /// </summary>
        private static int _LastDestTempID = UNASSIGNED_ID;

		/// <summary>
		/// Decrements the _LastDestTempID and returns it
		/// </summary>
		public static int NextDestTempID()
        {
            // Example: after UpdateLastDestTempID(-4) the next ID is -5.
            --_LastDestTempID;
            return _LastDestTempID;
		}
        /// <summary>
        /// Keep the _LastTempID out of the negative range that is in use.
        /// </summary>
        public static void UpdateLastDestTempID(int destinationID)
        {
            // Positive IDs leave the counter unchanged.
            _LastDestTempID = Math.Min(_LastDestTempID, destinationID);
        }
        /// <summary>
        /// Called for every edit record read, so temporary IDs from earlier sessions are not handed
        /// out again.
        /// </summary>
        private static void LookForTempID(Destination dst)
        {
            UpdateLastDestTempID(dst.DestinationID);
        }

        /// <summary>When a new temp destination has been approved, the dictionary holds multiple copies of the destination. 
        /// Get the original out of the dictionary BEFORE ChangingID</summary>
        internal static Destination FindOriginal(Destination dst2)
		{
            // Looks up by dst2's current ID, so it must run before that ID changes.
            CachedDests.TryGetValue(dst2.DestinationID, out Destination dst);
			return dst;
		}
		#endregion

		#region Files ---------------------------------------------------------------------
        
        /// <summary>
        /// A file attached to a destination, registered in a global map by FileID and in its
        /// owner's Files map.
        /// </summary>
        public class FileData
		{
            private static Dictionary<int, FileData> AllDict = new Dictionary<int, FileData>();

            public static IEnumerable<FileData> AllFiles { get { return AllDict.Values; } }

            public static void Add(int fileID, FileData file)
            {
                AllDict[fileID] = file;
            }
			public int FileID			{ get; set; }
			public int DestinationID	{ get; set; }
            public string Filename		{ get; set; }
            public byte[] Contents      { get; set; }

            public Destination Owner
			{
				get { return Destination.Get(this.DestinationID); }
			}


			/// <summary>
			/// Initialize file data from row in db table.
			/// </summary>
			public void FromDataRow(DataRow dr)
			{
				// Only rows with positive IDs and a cached owner are attached, and only those rows
				// get Filename set.
				this.FileID = Utilities.AsIntDB(dr["FileID"]);
				this.DestinationID = Utilities.AsIntDB(dr["DestinationID"]);
				if ((FileID > 0) && (DestinationID > 0))
				{
					var owner = Destination.Get(DestinationID);
					if (owner != null)
					{
						owner.AddFile(FileID, this);
						this.Filename	= Utilities.AsStringOrEmpty(dr["Filename"]);
					}
				}
			}
			public override string ToString()
			{
				return "Destination.FileData \"" + this.Filename + "\"";
			}
		}
		#endregion

		#region ---------------------------------- Nested Classes ------------------------------------
		/// <summary>
		/// One group per NameFlags value, kept in a static registry. Each group wraps a Members
		/// list that the IList members pass through to. The static constructor creates Not
		/// Specified first and then one group per standard flag.
		/// </summary>
		public class Group : System.Collections.Generic.IList<Destination>, System.Collections.Generic.ICollection<Destination>, System.Collections.Generic.IEnumerable<Destination>, System.Collections.IEnumerable
		{
			#region---------------- Group ---------------------

			// If a new flag value is added anywhere, the ICONS collection must be updated to include an entry for that flag
			[Flags]
			public enum NameFlags
			{
				_None			= 0x00,
				Restaurants		= 0x01,
				Campsites		= 0x02,
				Museums			= 0x04,
				Lodging			= 0x08,
				Golf			= 0x10,
				Skiing			= 0x20,
				Fishing			= 0x40,
				Gambling		= 0x80,
				Hiking			= 0x100,
				Other		    = 0x200,
				FBO			    = 0x400,
				/// <summary>
				/// High bit, kept apart from the type bits; with it set, SplitNameFlags yields only
				/// NotSpecified.
				/// </summary>
				NotSpecified = 0x40000000, // without a full flag group specification, can't place it in a user group
			}
			/// <summary>
			/// 512 is 0x200, the Other flag, and the highest bit AllNameFlags steps through; 1023
			/// (0x3FF) covers all ten bits from Restaurants to Other. FBO (0x400) lies above both.
			/// </summary>
			private const int MAXFLAGBIT_ExcludingNotSpecified = 512;
            private const int ALLFLAGBITS_ExcludingNotSpecified = 1023;

			/// <summary>
			/// Excludes FBO.
			/// </summary>
			public const NameFlags AllNameFlagsUnion = NameFlags.Restaurants | NameFlags.Campsites | NameFlags.Museums | NameFlags.Lodging | NameFlags.Golf | NameFlags.Skiing |
													NameFlags.Fishing | NameFlags.Gambling | NameFlags.Hiking | NameFlags.Other | NameFlags.NotSpecified;

            public const string FormatVersion = "1000";

			/// <summary>
			/// Important: Used in saved files of Destinations, so don't include values that use _ in ToString()
			/// </summary>
			public static string NameFlagAsString(NameFlags nameFlags) { return nameFlags.ToString(); }

			/// <summary>
			/// Yields the ten single bits from 0x1 to 0x200 in order, then NotSpecified; FBO is not
			/// included.
			/// </summary>
			public static IEnumerable<NameFlags> AllNameFlags()
			{
                uint flagInt = 0x01;	// lowest bit set
				do
				{
					yield return (NameFlags)flagInt;
					flagInt <<= 1;
				}
                while (flagInt <= MAXFLAGBIT_ExcludingNotSpecified);
                yield return NameFlags.NotSpecified;
            }
			/// <summary>
			/// This does the inverse of naming multiple NameFlags by combining them.
			/// This method tears them apart for separate consideration.
			/// </summary>
			public static IEnumerable<NameFlags> SplitNameFlags(NameFlags nameFlags)
			{
				// Handle special case:
				if (IsAnyFlagSet(nameFlags, NameFlags.NotSpecified))
				{
					// assert nameFlags == NameFlags.NotSpecified
					if (nameFlags != NameFlags.NotSpecified)
						Log.CodingError("Group specified AND NotSpecified flag set!");
                    yield return NameFlags.NotSpecified;
                }
                else
                {
                    // Walks bits from lowest to highest. Example: 0x19 yields Restaurants, Lodging
                    // and Golf; 0 yields nothing.
                    uint flagInt = (uint)nameFlags;
                    uint currentFlag = 0x01;    // lowest bit set
                    while (flagInt != 0)
                    {
                        if ((flagInt & 0x01) != 0)
                        {
                            yield return (NameFlags)currentFlag;
                        }
                        currentFlag <<= 1;
                        flagInt >>= 1;
                    }
                }
			}
            public static NameFlags ToggleFlag(NameFlags inNameFlags, NameFlags flag)
            {
                // Flips only the bits in flag.
                return inNameFlags ^ flag;      // XOR - 0^0=0, 0^1=1, 1^0=1, 1^1=0.  Flip = 1
            }
            public static bool IsAnyFlagSet(NameFlags flags, NameFlags flag)
            {
                return ((flags & flag) != 0);
            }
            /// <summary>
            /// True for any of the ten type bits; FBO and NotSpecified do not count.
            /// </summary>
            public static bool IsAnyValidFlagSet(NameFlags flags)
            {
                return IsAnyFlagSet(flags, NameFlags.Restaurants | NameFlags.Campsites | NameFlags.Museums | NameFlags.Lodging | NameFlags.Golf | NameFlags.Skiing |
                                                NameFlags.Fishing | NameFlags.Gambling | NameFlags.Hiking | NameFlags.Other);
            }
            public static bool IsNotSpecifiedFlagSet(NameFlags flags)
            {
                return IsAnyFlagSet(flags, NameFlags.NotSpecified);
            }
            public static NameFlags ClearFlag(NameFlags flags, NameFlags flag)
            {
                // Clears only the bits in flag; others are kept.
                return (NameFlags)( ((uint)flags) & ~((uint)flag));
            }

            #region member data
            public NameFlags NameFlag { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// New groups start visible.
            /// </summary>
            public bool IsVisible { get; set; } = true;
            public bool ShowIcon = true;
            public bool ShowText = true;
            internal IconDef Icon;
			private int _lastAutoID = 1;
			#endregion

			private Group(NameFlags nameFlag, string name)
			{
				this.NameFlag = nameFlag;
				this.Name = name;
			}
			public override string ToString()
			{
				return "Group[" + this.Name + " (" + this.Members.Count.ToString() + ")]";
			}
			/// <summary>
			/// Duplicates are not checked on Add; AddMeToCorrectGroups removes an existing entry
			/// with the same ID before re-adding.
			/// </summary>
			public List<Destination> Members = new List<Destination>();

            #region IList<Destination>

            public int Count
            {
                get { return ((IList<Destination>)Members).Count; }
            }

            public bool IsReadOnly
            {
                get { return ((IList<Destination>)Members).IsReadOnly; }
            }

            public Destination this[int index]
            {
                get
                {
                    return ((IList<Destination>)Members)[index];
                }
                set
                {
                    ((IList<Destination>)Members)[index] = value;
                }
            }

            public int IndexOf(Destination item)
            {
                return ((IList<Destination>)Members).IndexOf(item);
            }

            public void Insert(int index, Destination item)
            {
                ((IList<Destination>)Members).Insert(index, item);
            }

            public void RemoveAt(int index)
            {
                ((IList<Destination>)Members).RemoveAt(index);
            }

            public void Add(Destination item)
            {
                ((IList<Destination>)Members).Add(item);
            }

            public void Clear()
            {
                ((IList<Destination>)Members).Clear();
            }

            public bool Contains(Destination item)
            {
                return ((IList<Destination>)Members).Contains(item);
            }

            public void CopyTo(Destination[] array, int arrayIndex)
            {
                ((IList<Destination>)Members).CopyTo(array, arrayIndex);
            }

            public bool Remove(Destination item)
            {
                return ((IList<Destination>)Members).Remove(item);
            }

            public IEnumerator<Destination> GetEnumerator()
            {
                return ((IList<Destination>)Members).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IList<Destination>)Members).GetEnumerator();
            }
            #endregion

            /// <summary>
            /// Maps a single flag to an icon base name; returns null for combined or unknown flags
            /// and when no PNG with that name was loaded.
            /// </summary>
            internal static IconDef GetIcon(NameFlags flag)
			{
				switch (flag)
				{
				case NameFlags.Restaurants:		return IconDef.GetIcon("Dining");
				case NameFlags.Campsites:		return IconDef.GetIcon("Camping");
				case NameFlags.Museums:			return IconDef.GetIcon("Museum");
				case NameFlags.Lodging:			return IconDef.GetIcon("Lodging");
				case NameFlags.Golf:			return IconDef.GetIcon("Golf");
				case NameFlags.Skiing:			return IconDef.GetIcon("Skiing");
				case NameFlags.Fishing:			return IconDef.GetIcon("Fishing");
				case NameFlags.Gambling:		return IconDef.GetIcon("Gambling");
				case NameFlags.Hiking:			return IconDef.GetIcon("Hiking");
				case NameFlags.Other:			return IconDef.GetIcon("Other");
                case NameFlags.FBO:			    return IconDef.GetIcon("Gas");
                case NameFlags.NotSpecified:	return IconDef.GetIcon("Unspecified");
				}
				return null;
			}
			internal static IEnumerable<NameFlags> AsFlags(IEnumerable<Group> groups)
			{
				return groups.Select(g => g.NameFlag);
			}
			#region static methods
			/// <summary>
			/// Registry of groups by flag; AllGroups enumerates it.
			/// </summary>
			static Dictionary<NameFlags, Group> AllByNameFlagDict = new Dictionary<NameFlags, Group>();
			public static readonly Group NotSpecified;
			public static IEnumerable<Group> AllGroups { get { return AllByNameFlagDict.Values; } }
			public static Group Get(NameFlags nameFlag)
			{
				AllByNameFlagDict.TryGetValue(nameFlag, out var grp);
				return grp;
			}
			/// <summary>
			/// name is used only when the group is created.
			/// </summary>
			public static Group GetOrCreate(NameFlags nameFlag, string name)
			{
                if (!AllByNameFlagDict.TryGetValue(nameFlag, out var grp))
				{
					grp = new Group(nameFlag, name);
                    AddGroup(nameFlag, grp);
                }
				return grp;
            }
            /// <summary>
            /// Unregisters the group by its flag; its members and their MyGroups lists are left as
            /// they are.
            /// </summary>
            public static void RemoveGroup(Group grp)
            {
                AllByNameFlagDict.Remove(grp.NameFlag);
            }
            private static void AddGroup(NameFlags nameFlag, Group grp)
			{
				AllByNameFlagDict[nameFlag] = grp;
			}
			/// <summary>
			/// Defaults to alphabetic order with Not Specified last.
			/// </summary>
			public static IEnumerable<Destination.Group> VisibleGroups(IEnumerable<Destination.Group> groups = null)
			{
				if (groups == null)
					groups = AllGroupsAlphabetic;
				foreach (var grp in groups)
				{
					if (grp.IsVisible)
						yield return grp;
				}
			}
			/// <summary>Get a flag that includes all visible groups</summary>
			public static NameFlags VisibleGroupFlags(IEnumerable<Destination.Group> groups = null)
			{
				if (groups == null)
					groups = Group.AllGroupsAlphabetic;
				var nameFlags = NameFlags._None;
				foreach (var grp in groups)
				{
					if (grp.IsVisible)
						nameFlags |= grp.NameFlag;
				}
				return nameFlags;
			}
			/// <summary>
			/// Same union as VisibleGroupFlags, taken over the registry directly.
			/// </summary>
			public static NameFlags VisibleGroupsAsFlags()
			{
				var nameFlags = NameFlags._None;
				foreach (var grp in Group.AllGroups)
				{
					if (grp.IsVisible)
						nameFlags |= grp.NameFlag;
				}
				return nameFlags;
			}
			public static void SetVisibleGroupsFromFlags(NameFlags flags)
			{
				// Inverse of VisibleGroupsAsFlags: each group is visible exactly when its flag is
				// in flags.
				foreach (var grp in Group.AllGroups)
				{
                    grp.IsVisible = IsAnyFlagSet(flags, grp.NameFlag);
				}
			}
			private static void DefineStandardGroups()
			{
				// create groups
				foreach (NameFlags n in Group.AllNameFlags())
				{
                    GetOrCreate(n, n.ToString());
                }
            }
            /// <summary>
            /// Not Specified is registered before the standard groups, so GetOrCreate finds it and
            /// its display name stays "Not Specified" rather than the enum name.
            /// </summary>
            static Group()
			{
				NotSpecified = new Group(NameFlags.NotSpecified, "Not Specified");
				AddGroup(NameFlags.NotSpecified, NotSpecified);
				DefineStandardGroups();
			}
			#endregion
			#region Sorting
			static List<Destination.Group> _AllGroupsAlphabetic;
			/// <summary>
			/// Built once on first use, sorted by Name with Not Specified moved to the end. Groups
			/// created later are not included.
			/// </summary>
			public static List<Destination.Group> AllGroupsAlphabetic
			{
				get
				{
					if (_AllGroupsAlphabetic == null)
					{
						_AllGroupsAlphabetic = Group.AllGroups.ToList();
						_AllGroupsAlphabetic.Sort((a, b) => a.Name.CompareTo(b.Name));
						_AllGroupsAlphabetic.Remove(Group.NotSpecified);
						_AllGroupsAlphabetic.Add(Group.NotSpecified);
					}
					return _AllGroupsAlphabetic;
				}
			}
			/// <summary>
			/// Keeps the alphabetic order and includes each group whose flag appears in flags.
			/// </summary>
			public static List<Destination.Group> GroupsByNameFlagAlphabetic(NameFlags flags)
			{
				var list = new List<Destination.Group>();
				foreach (var grp in Destination.Group.AllGroupsAlphabetic)
				{
					if (IsAnyFlagSet(flags, grp.NameFlag))
					{
						list.Add(grp);
					}
				}
				return list;
			}
			#endregion

			public void ToggleVisibility()
			{
				IsVisible = !IsVisible;
			}
			public string IconFilename
			{
				get { return Icon.Basename; }
			}
			public string GetDisplayName()
			{
				return this.Name + " [" + this.Count.ToString() + "]";
			}
			public string Filepath
			{
				// Example: group "Golf" gives FolderPath + "Golf.ids".
				get { return FolderPath + this.Name + FileExt; }
			}
            /// <summary>
            /// Yields first, then every member whether or not the group is visible.
            /// </summary>
            public IEnumerable<Destination> GetAllVisible(bool includeTemp, Destination first)
            {
                // temp destination not in this group.
                if (first != null)
                    yield return first;

                foreach (var destination in Members)
                {
                    yield return destination;
                }
            }
            #endregion
        }
        #endregion
        #region ---------------------------------- IconDef -------------------------------
        /// <summary>
        /// Icons are loaded from every PNG in the Destinations images folder on the first GetIcon
        /// call and keyed by file base name. If that folder holds no PNGs, loading is retried on
        /// each call.
        /// </summary>
        internal class IconDef
		{
			static Dictionary<string, IconDef> Icons = new Dictionary<string, IconDef>();
			public string Basename;
			public Bitmap Image;
			internal static IconDef GetIcon(string name)
			{
				if (Icons.Count == 0)
						Initialize();
				Destination.IconDef icon;
				Icons.TryGetValue(name, out icon);
				return icon;
			}
			public static void Initialize()
			{
                _InitIcons();
            }
            private static void _InitIcons()
            {
                Destination.IconDef.Icons.Clear();
                _AddIcons(Directory.EnumerateFiles(Constants.ImagesDir + "Destinations/", "*.png"));
            }
            private static void _AddIcons(IEnumerable<string> iconFiles)
            {
                foreach (var path in iconFiles)
                {
                    var basename = Utilities.Paths.GetBaseFileNameFromPath(path);
                    // The first file with a given base name wins; later duplicates are skipped.
                    if (!Destination.IconDef.Icons.ContainsKey(basename))
                    {
                        var icon = new Destination.IconDef(basename, path);
                        Destination.IconDef.Icons.Add(basename, icon);
                    }
                }
            }
            public IconDef(string baseName, string filepath)
			{
				this.Basename = baseName;
                this.Image = new Bitmap(filepath, true);
			}
			public override string ToString()
			{
				return "Icon[" + this.Basename + ", " + this.Image.Width.ToString() + " x " + this.Image.Height.ToString() + "]";
			}
		}
		#endregion
		#region ---------------------------------- Info -------------------------------	
		/// <summary>
		/// Points at one header in the destination data set: the data file's index in the set, a
		/// copy of the header and the header's index. The record's ID and name are read lazily.
		/// </summary>
		public class Info : IEquatable<Info>
		{
			int DFIndex;
			public Header H;
			int HIndex;
            int _destinationID;
            string _name;
            public Info(DataFile<Header, Destination> df, Header h, int hIndex)
			{
				// The file is stored by index and resolved again through DestDataSet on each use.
				this.DFIndex = DestDataSet.IndexOf(df);
				this.H = h;
				this.HIndex = hIndex;
			}
			public int DestinationID 
            { 
                get 
                {
                    // An ID of 0 means the record has not been read yet, so reading it fills both
                    // the ID and the name.
                    if (_destinationID == 0)
                    {
                        DeserializeItem();
                    }
                    return _destinationID;
                } 
                set 
                { 
                    _destinationID = value;
                }
            }
            public string Name
            {
                get
                {
                    if (_destinationID == 0)
                    {
                        DeserializeItem();
                    }
                    return _name;
                }
                private set
                {
                    _name = value;
                }
            }
            DataFile<Header, Destination> DF
			{
				get { return Destination.DestDataSet[DFIndex]; }
			}
			/// <summary>
			/// Unique while the set has fewer than 10 files. Example: header 7 in file 2 gives 72.
			/// Equality and hashing use only this value.
			/// </summary>
			public int CombinedIndex { get { return (10 * this.HIndex) + DFIndex; } }
			#region ---------------- IHasBoundingRegion -------------------
			public Coordinate Location
			{
				get { return this.H.Location; }
				// Changes only this copy of the header, not the data file.
				set { this.H.Location = value; }
			}
            public Destination.Categories Categories
            {
                get { return this.H.Categories; }
                set { this.H.Categories = value; }
            }
            #endregion
            #region-------------- Instance methods -------------------

            /// <summary>
            /// Reads the destination referenced by this header from its data file
            /// </summary>
            public Destination DeserializeItem()
            {
                // Each call reads a new Destination instance, and Destination.Deserialize places
                // it in groups.
                var dst = this.DF.DeserializeItem(this.H);
                dst.MyInfo = this;
                this.DestinationID = dst.DestinationID;
                this.Name = dst.Name;
                return dst;
            }
            /// <summary>Values equal:</summary>
            public bool Equals(Info other)
            {
                if (other == null)
                {
                    return false;
                }
                // Two infos are equal when their CombinedIndex values match.
                return this.GetHashCode() == other.GetHashCode();
            }
            /// <summary>Types & Values equal:</summary>
            public override bool Equals(object obj)
            {
                return this.Equals(obj as Info);
            }
            public override int GetHashCode()
            {
                return this.CombinedIndex;
            }
            #endregion

        }
        #endregion
        #region ---------------------------------- Record identity -------------------------------
        /// <summary>
        /// Selects the edit record folder and the file name prefix for each kind of record.
        /// </summary>
        public enum EDataType
        {
            Destination,
            Comment,
            ImageFile,
        }
        /// <summary>
        /// What RecordFilePath and the temporary ID handling need from a destination or a comment.
        /// </summary>
        internal interface IHasID
        {
            EDataType DataType { get; }
            string TypeStr { get; }
            int PrimaryID { get; }
            int DestinationID { get; }
            void MaybeAssignTempID();
        }
        #endregion
    }
}
