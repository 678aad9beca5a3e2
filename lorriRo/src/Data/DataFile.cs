/*
 * Opens a binary database file, loads all of its headers into memory when it is enabled, and reads
 * full items from the file on demand by seeking to each header's file position. Construction
 * builds a Configuration, creates an empty file first if none exists, registers the instance with
 * a shared FileResource and then calls Enable. Enable reads the format version, an optional data
 * version, the header count and a data offset, then deserializes the headers. Text, id, location
 * and area searches scan the in-memory Headers list and touch the file only when they deserialize
 * items. The nested Set opens a numbered series of such files, runs each query on every file in
 * turn and merges the results with a caller-supplied equivalence test.
 */
#pragma warning disable 168
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Application;
using System.Linq;

namespace lorriRo.Data
{
    public class DataFile<H, D> : IFileResourceUser where H : IHasBoundingRegion, IHasByteSize, IDataFileHeader<H, D> where D : IDataFileItem<H, D>
    {
        /// <summary>
        /// Header serializer used by Enable; when it also implements ISerializerAll&lt;H&gt;, the
        /// bulk path is taken instead of per-header reads.
        /// </summary>
        private ISerializer<H> _serializer;

        public bool HasDataVersion { get; private set; }
        /// <summary>
        /// Stays -1 unless HasDataVersion is true, in which case Enable reads it as an Int64 right
        /// after the format version.
        /// </summary>
        public long DataVersion { get; private set; } = -1;
        /// <summary>
        /// Filled by Enable in file order, or replaced with an empty list when the stored format
        /// version is rejected; every search scans it linearly.
        /// </summary>
        public List<H> Headers { get; private set; }
        public FileResource File { get; private set; }
        public string FilePath { get; private set; }
        /// <summary>
        /// Wraps the file stream from Enable until Disable; DeserializeItem locks on it and seeks
        /// it for each item, and IsEnabled is true while it is non-null.
        /// </summary>
        public BinaryReader Reader { get; private set; }
        public IDataSerializer CustomData { get; private set; }
        /// <summary>
        /// Starts as the expected version from the configuration and is overwritten by Enable with
        /// the version read from the file; DeserializeItem passes it to each header.
        /// </summary>
        public int FormatVersion { get; private set; }

        //// If true, then if a search yields the right number of results, then we're done; otherwise,
        //// the query must wait until the whole file has been read before being able to give an exact answer.
        public bool AreHeaderSearchResultsAlwaysAccurate { get; private set; }
        /// <summary>
        /// Set by OnResourceUpdated and not cleared anywhere in this class.
        /// </summary>
        public bool WasResourceFileUpdated;

        /// <summary>
        /// Assigned from the configuration before Enable runs, and invoked at the end of each
        /// successful Enable after the OnEnable event.
        /// </summary>
        public Action<DataFile<H, D>> OnEnabled;

        /// <summary>
        /// Taken by Set._DoQuery around each per-file query; the single-file methods here do not
        /// take it themselves.
        /// </summary>
        public readonly object LockObj = new object();

        /// <summary>
        /// Marks the file as updated before raising ResourceUpdated, so handlers already see
        /// WasResourceFileUpdated as true.
        /// </summary>
        public void OnResourceUpdated()
        {
            WasResourceFileUpdated = true;
            if (ResourceUpdated != null)
                ResourceUpdated(this);
        }
        public event Action<DataFile<H,D>> ResourceUpdated;

        /// <summary>
        /// Immutable bundle of construction options, kept as Config so the same settings can also
        /// build the empty file when the source file is missing.
        /// </summary>
        public class Configuration
        {
            public readonly string FilePath;
            public readonly ISerializer<H> ItemSerializer;
            public readonly IDataSerializer CustomSerializer;
            public readonly int FormatVersion;
            public readonly bool HasDataVersion;
            public readonly bool AreHeaderSearchResultsAlwaysAccurate;
            public readonly Action<DataFile<H, D>> OnEnabledMethod;
            public readonly Action<DataFile<H, D>> ResourceUpdatedHandler;
            public Configuration(string filepath, ISerializer<H> itemSerializer, IDataSerializer customSerializer, int formatVersion, bool areHeaderSearchResultsAlwaysAccurate,
                Action<DataFile<H, D>> onEnabledMethod, Action<DataFile<H, D>> resourceUpdatedHandler, bool hasDataVersion = false)
            {
                FilePath = filepath;
                ItemSerializer = itemSerializer;
                CustomSerializer = customSerializer;
                FormatVersion = formatVersion;
                AreHeaderSearchResultsAlwaysAccurate = areHeaderSearchResultsAlwaysAccurate;
                OnEnabledMethod = onEnabledMethod;
                ResourceUpdatedHandler = resourceUpdatedHandler;
                HasDataVersion = hasDataVersion;
            }
        }
        public Configuration Config { get; private set; }

        /// <summary>
        /// Lets FindTextMatches retry a header with the non-id text comparison when the id
        /// comparison fails and idOnly is false.
        /// </summary>
        public bool AllowFullTextMatch = true;
        /// <summary>
        /// Computed at the end of construction from the header type; when true, GetHeader(string)
        /// returns the first qualifying header.
        /// </summary>
        public bool AlwaysAcceptFirstIdMatch;
        /// <summary>
        /// Set by Set after construction, so it is false while the constructor's Enable runs; when
        /// true, short string ids are looked up through their packed 32-bit form.
        /// </summary>
        public bool Uses4CharacterID;

        public static DataFile<H,D> Create(string filePath, ISerializer<H> itemSerializer, IDataSerializer customSerializer,
            int formatVersion, bool areHeaderSearchResultsAlwaysAccurate, Action<DataFile<H, D>> onEnabledMethod, Action<DataFile<H, D>> resourceUpdatedHandler)
        {
            return Create(new Configuration(filePath, itemSerializer, customSerializer, formatVersion, areHeaderSearchResultsAlwaysAccurate, onEnabledMethod, resourceUpdatedHandler));
        }
        public static DataFile<H, D> Create(Configuration c)
        {
            return new DataFile<H, D>(c);
        }

        /// <summary>
        /// Writes a file with no items, passing format version -1 and no serializer or custom data.
        /// Enable only rejects a format mismatch when both the stored and expected versions are
        /// positive.
        /// </summary>
        public static void CreateEmptyFile(string filepath)
        {
            DataFileHelpers<H, D>.CreateDFFileFromData(0, filepath, null, -1, null, new List<D>(0), true, null);
        }
        public static DataFile<H, D> CreateFromData(string filepath, ISerializer<H> serializer, int formatVersion, IDataSerializer customData,
            List<D> items,
            bool areHeaderSearchResultsAlwaysAccurate, long dataVersion = -1)
        {
            return CreateFromData(filepath, serializer, formatVersion, customData, items, areHeaderSearchResultsAlwaysAccurate, (Action)null, dataVersion);
        }
        /// <summary>
        /// Returns null when the helper fails to write the file. Otherwise it opens the new file
        /// with no custom data serializer and no callbacks, and treats it as having a data version
        /// exactly when dataVersion is 0 or more.
        /// </summary>
        public static DataFile<H, D> CreateFromData(string filepath, ISerializer<H> serializer, int formatVersion, IDataSerializer customData,
            List<D> items,
            bool areHeaderSearchResultsAlwaysAccurate, Action resetMethod, long dataVersion = -1)
        {

            if (!DataFileHelpers<H, D>.CreateDFFileFromData(dataVersion, filepath, serializer, formatVersion, customData, items, areHeaderSearchResultsAlwaysAccurate, resetMethod))
                return null;

            return new DataFile<H, D>(filepath, serializer, null, formatVersion, areHeaderSearchResultsAlwaysAccurate, null, null, dataVersion >= 0);
        }


        /// <summary>
        /// The defaults mark header searches as inexact and leave out callbacks and the data
        /// version.
        /// </summary>
        public DataFile(string filepath, ISerializer<H> itemSerializer, IDataSerializer customData, int expectedFormatVersion, 
            bool areHeaderSearchResultsAlwaysAccurate = false, Action<DataFile<H, D>> onEnabledMethod = null, Action<DataFile<H, D>> resourceUpdatedHandler = null,
            bool hasDataVersion = false)
        {
            Config = new Configuration(filepath, itemSerializer, customData, expectedFormatVersion, areHeaderSearchResultsAlwaysAccurate, onEnabledMethod, resourceUpdatedHandler, hasDataVersion);

            _OnConstruct();
        }

        public DataFile(Configuration c)
        {
            Config = c;

            _OnConstruct();
        }

        /// <summary>
        /// Order matters here. File must be set before Enable, which opens File.Filepath, and
        /// ResourceUpdated is subscribed before Enable. AlwaysAcceptFirstIdMatch is computed only
        /// after Enable, so OnEnable and OnEnabled handlers still see its default false.
        /// </summary>
        private void _OnConstruct()
        {
            var config = Config;

            OnEnabled = config.OnEnabledMethod;

            // A missing file is replaced by an empty one built from the same configuration.
            // Alongside SetDataUpdateNotComplete, the shared version file in the data directory is
            // overwritten with a fixed marker string.
            if (!Utilities.Paths.FileExists(config.FilePath))
            {
                Constants.SetDataUpdateNotComplete();

                var dataVersionFile = Constants.DataDir + "dataversion.txt";
                try
                {
                    // Deleting first and opening with FileMode.Create replaces any previous
                    // content; any failure here is logged and construction continues.
                    Utilities.DeleteFile(dataVersionFile);
                    var fs = new FileStream(dataVersionFile, FileMode.Create);
                    var wr = new StreamWriter(fs);
                    wr.Write("Exp: 01-01-2015");
                    wr.Flush();
                    wr.Close();
                    fs.Close();
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to outdate the DataVersion.txt file: {0}, {1}", dataVersionFile, ex);
                }

                // Logged only as a warning when the program started without settings files,
                // otherwise as an error; both cases go on to create the empty file.
                if (Settings.WasNoSettingsFilesOnStartup)
                    Log.Warn("DataFile source file not found, so creating an empty one: {0}", config.FilePath);
                else
                    Log.Error("DataFile source file not found, so creating an empty one: {0}", config.FilePath);

                // CreateFromData constructs a second DataFile on the now existing path, so its own
                // _OnConstruct skips this branch. It passes 0 as the data version when the
                // configuration expects one, and -1 otherwise.
                var newEmptyFile = CreateFromData(config.FilePath, config.ItemSerializer, config.FormatVersion, config.CustomSerializer,
                    new List<D>(), config.AreHeaderSearchResultsAlwaysAccurate, config.HasDataVersion ? 0L : -1L);

                // We need to remove this just-created, unused instance from the file resource to which it was attached,
                // or attaching a new instance to the same resource will throw an exception for already having a user.
                newEmptyFile.File.RemoveUser(newEmptyFile);
                // Closes the temporary instance's Reader; that instance is not used after this.
                newEmptyFile.Disable();

            }

            Log.Info("[BOOT-UP] ..GetOrCreateFileResource(" + config.FilePath + ")");

            FilePath = config.FilePath;
            // Attaches this instance as the resource's user; the comment above notes that
            // attaching a second user to the same resource throws.
            File = FileResource.GetOrCreateFileResource(config.FilePath, this);
            _serializer = config.ItemSerializer;
            CustomData = config.CustomSerializer;
            FormatVersion = config.FormatVersion;
            HasDataVersion = config.HasDataVersion;
            AreHeaderSearchResultsAlwaysAccurate = config.AreHeaderSearchResultsAlwaysAccurate;

            if (config.ResourceUpdatedHandler != null)
                ResourceUpdated += config.ResourceUpdatedHandler;

            Enable();


            // Only the nested Header type of lorriRo.Airport turns this off, which enables the
            // 'P'-prefix handling in GetHeader(string).
            var hdrTypeName = typeof(H).FullName;
            AlwaysAcceptFirstIdMatch = hdrTypeName != "lorriRo.Airport+Header";
        }

        /// <summary>
        /// Set only after Enable has loaded every header without error, and cleared by Disable.
        /// Every search and DeserializeItem checks it, unlike IsEnabled, which only checks Reader.
        /// </summary>
        private bool _isEnabled;



        public event Action OnEnable;

        public bool IsEnabled
        {
            get { return Reader != null; }
        }

        /// <summary>
        /// Reads the file header in this order: Int32 format version, Int64 data version only when
        /// HasDataVersion, Int32 header count, and Int32 offset from which headers and custom data
        /// are deserialized. A call while Reader is already set does nothing.
        /// </summary>
        public void Enable()
        {
            if (Reader != null)
                return;

            var fs = new FileStream(File.Filepath, FileMode.Open, FileAccess.Read);
            Reader = new BinaryReader(fs);
            var cursor = Reader;
            int formatVersion;
            try
            {
                // A file shorter than four bytes fails here. The stream is closed and Reader
                // cleared before rethrowing, which lets Set delete and recreate the file.
                formatVersion = cursor.ReadInt32();
            }
            catch (Exception)
            {
                fs.Close();
                Reader = null;
                throw;
            }
            // A zero or negative version on either side skips the check. For example, stored -1
            // against expected 3 loads, while stored 2 against expected 3 is rejected.
            if (formatVersion != FormatVersion && FormatVersion > 0 && formatVersion > 0)
            {
                long length = -1;
                if (Utilities.Paths.FileExists(File.Filepath))
                {
                    FileInfo info = new FileInfo(File.Filepath);
                    length = info.Length;
                }
                Log.Error("DataFile Format not compatible with current lorriRo code: {0}, {1} != {2}, FileLength = {3}",
                    File.Filepath, formatVersion, FormatVersion, length);
                // Returns with an empty header list and without setting _isEnabled, so searches
                // return nothing; Reader stays assigned.
                Headers = new List<H>();
                return;
            }
            try
            {
                FormatVersion = formatVersion;
                if (HasDataVersion)
                    DataVersion = cursor.ReadInt64();
                var numHdrs = cursor.ReadInt32();
                var firstItemFilePos = cursor.ReadInt32();

                Log.Info("DataFile.Enable(): {0} Hdrs ({1})", numHdrs, File.Filepath);

                Headers = new List<H>(numHdrs);
                var headers = Headers;

                fs.Seek(firstItemFilePos, SeekOrigin.Begin);
                // Example: a 10,000-byte file with offset 200 gives an itemDataLength of 9,800.
                // The cast to int limits this to remaining lengths that fit in an Int32.
                var itemDataLength = (int) (fs.Length - firstItemFilePos);
                byte[] itemData;
                Stream itemDataFileContents = Utilities.MemoryStreams.GetShared(File.Filename, "",
                    fs, itemDataLength, false, out itemData);
                try
                {
                    if (itemDataFileContents != fs) // we're using a shared memory stream, and "itemData" is it's backing data
                        cursor = new BinaryReader(itemDataFileContents); // re-direct the "Cursor" to the shared memory stream for item deserialization

                    var allSerializer = _serializer as ISerializerAll<H>;
                    if (allSerializer != null)
                    {
                        // all of the serializer instances we're using for header implement the "deserialize all" mode so we take this path for speed.
                        allSerializer.DeserializeAll(cursor, headers);
                    }
                    else
                        for (var j = 0; j < numHdrs; j++)  // deprecated code-path
                        {
                            // Fallback for a serializer without ISerializerAll: reads exactly
                            // numHdrs headers one at a time.
                            var hdr = _serializer.Deserialize(cursor);
                            headers.Add(hdr);
                        }


                    // If there's an extended part to the file, then load it...

                    if (CustomData != null)
                        CustomData.Deserialize(cursor);
                }
                finally
                {
                    // Only the shared memory stream is disposed; fs must stay open because Reader
                    // wraps it for later item reads.
                    if (itemDataFileContents != fs)
                        itemDataFileContents.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure after the version check closes the file and rethrows. _isEnabled
                // stays false, and Headers may be partly filled.
                fs?.Close();
                throw ex;
            }


            _isEnabled = true;

            // The parameterless OnEnable event fires before the OnEnabled delegate that receives
            // this instance.
            if (OnEnable != null)
                OnEnable();
            if (OnEnabled != null)
                OnEnabled(this);
        }

        /// <summary>
        /// Clears _isEnabled before closing, so searches stop returning results, while Headers
        /// stays in memory. Errors from Dispose after Close are ignored.
        /// </summary>
        public void Disable()
        {
            _isEnabled = false;
            if (Reader != null)
            {
                Reader.Close();
                try
                {
                    Reader.Dispose();
                }
                catch
                { }
                Reader = null;
            }
        }

        /// <summary>
        /// Returns default when the header is null, the file is disabled or the header has a
        /// negative FilePosition. The seek and the read run under a lock on Reader because both
        /// share one stream position; any exception is logged and yields default.
        /// </summary>
        public D DeserializeItem(H hdr)
        {
            if (hdr == null || !_isEnabled || hdr.FilePosition < 0)
                return default(D);

            D value;
            try
            {
                lock (Reader)
                {
                    Reader.BaseStream.Seek(hdr.FilePosition, SeekOrigin.Begin);
                    value = hdr.DeserializeItem(FormatVersion, Reader);
                }
            }
            catch (Exception e)
            {
                Log.Warn("DeserializeItem Failed: {0}, {1}, {2}", this, hdr, e.Message);
                value = default(D);
            }
            return value;
        }

        /// <summary>
        /// Linear scan that returns the first header whose id matches exactly, or default when none
        /// does or the file is disabled.
        /// </summary>
        public H GetHeader(uint id)
        {
            if (!_isEnabled)
                return default(H);

            foreach (var hdr in Headers)
            {
                if (hdr.IsExactIdMatch(id))
                    return hdr;
            }
            return default(H);

        }
        /// <summary>
        /// The id must be non-null, and an empty id returns default. With Uses4CharacterID, the
        /// string is packed into a uint and the exact-id overload is used instead of text matching.
        /// </summary>
        public H GetHeader(string id)
        {
            if (id.Length == 0)
                return default(H);

            if (Uses4CharacterID)
            {
                var idU32 = NavDB.StaticString.ConvertString4ToUint32(id);
                return GetHeader(idU32);
            }

            if (!_isEnabled)
                return default(H);

            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            var headers = Headers;
            var firstPartialMatch = default(H);
            var hasPartialMatch = false;

            foreach (var hdr in headers)
            {
                // Only match results of 2 or more count here, a stricter cut than the 1 used for
                // header candidates in the item searches below.
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 2)
                    continue;

                if (AlwaysAcceptFirstIdMatch)
                    return hdr;

                // When AlwaysAcceptFirstIdMatch is false, a header is returned at once if its id
                // is at least as long as the query or the query does not begin with 'P'. Otherwise
                // the first such header is held, and a second one ends the scan with the held
                // header. Example: for query 'P12' with headers of IdLength 2 then 3, the first is
                // held and the second is returned; with IdLength 2 then 2, the first is returned.
                if (hdr.IdLength >= id.Length || id[0] != 'P')
                    return hdr;

                if (hasPartialMatch)
                    return firstPartialMatch;

                hasPartialMatch = true;
                firstPartialMatch = hdr;
            }

            // Default when nothing matched; otherwise the one held shorter-id header.
            return firstPartialMatch;

        }

        /// <summary>
        /// Returns the header at the given zero-based rank among headers matching at level 1 or
        /// more. For example, matchIndex 2 returns the third such header, and 0 or a negative index
        /// returns the first.
        /// </summary>
        public H GetHeaderMatchIndex(string id, int matchIndex)
        {
            if (!_isEnabled)
                return default(H);

            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;

                if (matchIndex <= 0)
                    return hdr;
                matchIndex--;
            }
            return default(H);
        }

        /// <summary>
        /// Two-stage filter: a header match of at least 1 picks candidates, and each candidate's
        /// item is deserialized and must reach level 2 or more in its own test, called with true.
        /// Items that fail to deserialize are skipped.
        /// </summary>
        public List<D> GetAllMatches(string id)
        {
            var retval = new List<D>(4);
            if (!_isEnabled)
                return retval;
            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;
                var item = DeserializeItem(hdr);
                if (item == null)
                    continue;
                tm = (int) item.IsTextMatch(text, true);
                if (tm >= 2)
                    retval.Add(item);
            }

            return retval;
        }
        /// <summary>
        /// Applies the same two-stage filter as GetAllMatches and keeps the item with the smallest
        /// squared distance to loc. On a tie the earlier header wins, because only a strictly
        /// smaller distance replaces the current one. Returns default when disabled or when nothing
        /// matches.
        /// </summary>
        public D GetClosestItem(string id, Coordinate loc)
        {
            long distance = Int64.MaxValue;
            D retval = default(D);
            if (!_isEnabled)
                return retval;
            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;
                var item = DeserializeItem(hdr);
                if (item == null)
                    continue;
                tm = (int) item.IsTextMatch(text, true);
                if (tm < 2)
                    continue;
                var d = Utilities.Geo.FindDistance_SquaredUnits(item.Location, loc);
                if (d < distance)
                {
                    distance = d;
                    retval = item;
                }
            }

            return retval;
        }
        /// <summary>
        /// Same as the overload above, except that filterMethod runs after the item-level match and
        /// before the distance is computed; filterMethod must be non-null.
        /// </summary>
        public D GetClosestItem(string id, Coordinate loc, Func<D, bool> filterMethod)
        {
            long distance = Int64.MaxValue;
            D retval = default(D);
            if (!_isEnabled)
                return retval;
            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;
                var item = DeserializeItem(hdr);
                if (item == null)
                    continue;
                tm = (int) item.IsTextMatch(text, true);
                if (tm < 2)
                    continue;

                if (!filterMethod(item))
                    continue;

                var d = Utilities.Geo.FindDistance_SquaredUnits(item.Location, loc);
                if (d < distance)
                {
                    distance = d;
                    retval = item;
                }
            }

            return retval;
        }
        /// <summary>
        /// Returns false as soon as a second item passes both match stages; in every other case,
        /// including a disabled file, it returns true.
        /// </summary>
        public bool IsUnique(string id)
        {
            var retval = false;

            if (!_isEnabled)
                return true;

            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;

                var item = DeserializeItem(hdr);
                if (item == null)
                    continue;
                tm = (int) item.IsTextMatch(text, true);
                if (tm < 2)
                    continue;
                if (retval)
                    return false;
                retval = true;
            }

            return true;
        }

        /// <summary>
        /// With accurate header searches, one GetHeader(string) call decides the result and the
        /// item is read from its position, with a FilePosition of 0 treated as no item. Otherwise
        /// it returns the first item that passes the two-stage filter used by GetAllMatches.
        /// </summary>
        public D GetItem(string id)
        {
            if (AreHeaderSearchResultsAlwaysAccurate)
            {
                var hdr = GetHeader(id);

                if (hdr == null)
                    return default(D);

                if (hdr.FilePosition == 0)
                    return default(D); // hack for emptyness
                
                return DeserializeItem(hdr);
            }
            if (!_isEnabled)
                return default(D);

            var text = NavDB.StaticString.ConvertStringToByteArray(id);
            foreach (var hdr in Headers)
            {
                var tm = (int) hdr.IsTextMatch(text);
                if (tm < 1)
                    continue;
                var item = DeserializeItem(hdr);
                if (item == null)
                    continue;
                tm = (int) item.IsTextMatch(text, true);
                if (tm >= 2)
                    return item;
            }

            return default(D);
        }

        public List<H> FindTextMatches(string text, bool idOnly)
        {
            var retval = new List<H>();
            FindTextMatches(retval, text, idOnly);
            return retval;
        }

        /// <summary>
        /// Adds at most one header: the first whose id equals the packed 4-character form of text.
        /// </summary>
        private void _FindTextMatches_4CharID(string text, List<H> matches)
        {
            var idU32 = NavDB.StaticString.ConvertString4ToUint32(text);
            var capH = Headers.Count;

            for (var hi = 0; hi < capH; hi++)
            {
                var hdr = Headers[hi];

                if (!hdr.IsExactIdMatch(idU32))
                    continue;

                matches.Add(hdr);
                break;
            }
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it. However, an exact match for text
        /// of 4 or more characters clears the list, including entries the caller put there before
        /// the call.
        /// </summary>
        public void FindTextMatches(List<H> matches, string text, bool idOnly)
        {
            if (!_isEnabled || string.IsNullOrEmpty(text))
                return;

            // The packed id lookup applies only to texts of up to 4 characters. When idOnly is set
            // and that lookup found something, the text scan is skipped.
            if (Uses4CharacterID && text.Length <= 4)
            {
                _FindTextMatches_4CharID(text, matches);
                if (idOnly && matches.Count > 0)
                    return;
            }

            // Becomes true on the first exact match of a text of 4 or more characters; after that,
            // partial matches are no longer added and only exact ones accumulate.
            var eoActive = false;

            var textAsByteArray = NavDB.StaticString.ConvertStringToByteArray(text);
            var capH = Headers.Count;
            for (var hi = 0; hi < capH; hi++)
            {
                var hdr = Headers[hi];

                var tm = hdr.IsTextMatch(textAsByteArray);

                // In full-text mode, an id match of any strength is reduced to Partial, and a
                // header with no id match is retried with the non-id comparison (called with
                // false). So any exact result in this mode comes from that second comparison.
                if (!idOnly && AllowFullTextMatch)
                {
                    if (tm == ResultMatchType.None)
                        tm = hdr.IsTextMatch(textAsByteArray, false);
                    else
                        tm = ResultMatchType.Partial;
                }

                if (tm == ResultMatchType.None)
                    continue;

                if (tm == ResultMatchType.Partial)
                {
                    if (!eoActive)
                        matches.Add(hdr);
                    continue;
                }

                // If H is a value type, hdr is a copy, so the copy changed by IsTextMatch is
                // stored back into Headers at the same index.
                if (tm == ResultMatchType.Exact_Altered)
                {
                    Headers[hi] = hdr;
                }

                // Example: text 'ABCD' with matches in the order P1 partial, E1 exact, P2 partial,
                // E2 exact ends as E1, E2. Text 'ABC' with the same order ends as P1, E1, P2, E2.
                if (!eoActive && text.Length >= 4)
                {
                    matches.Clear();
                    eoActive = true;
                }

                matches.Add(hdr);
            }
        }

        public List<SR> FindByLocation<SR>(Coordinate searchPoint, Distance distance, Func<H, bool> isIncluded, int maxResults, Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
        {
            var results = new List<SR>();
            FindByLocation(results, searchPoint, distance, isIncluded, maxResults, createResult);
            return results;
        }

        /// <summary>
        /// Proximity scan over Headers using integer math: a latitude band, then a longitude band
        /// widened by the latitude factor, then a squared-distance test on values shifted down by
        /// 10 bits. A distance in nautical miles times 32768 is compared directly with differences
        /// in base units. Results are capped at 300, then sorted and trimmed to maxResults.
        /// </summary>
        public void FindByLocation<SR>(List<SR> results, Coordinate searchPoint, Distance distance, Func<H, bool> isIncluded, int maxResults,
            Func<H, DistanceBearing, SR> createResult)
            where SR : NavDB.GeoSearchable
        {
            if (!_isEnabled)
                return;

            var dist = distance.InNauticalMiles;

            // NOTE: this is double precision, but we might be able to scale down to base units if the distance is small
            var radLat = (searchPoint.Latitude).CosOf();
            // NOTE: scale UP to 2^10
            var rad_x_1024 = (int) System.Math.Round(radLat * 1024);

            // NOTE: scale UP to 2^15
            var dist_x_32K = (int) (dist * 32768);
            // NOTE: two right shifts before multiply because: (2^10)*(2^10) < 2^31 = max int; but (2^10)*(2^15) > 2^31.
            var dist_x_32K_squared_sum = (dist_x_32K >> 10) * (dist_x_32K >> 10);

            // Dividing by the latitude factor widens the longitude band. Example: at latitude 60,
            // where CosOf gives 0.5, a distance of 10 NM gives a latitude band of 327,680 and a
            // longitude band of 655,360.
            var dist_x_32K_scaled = (int) System.Math.Round(dist_x_32K / radLat);

            var ptBase = searchPoint;

            var ptLatBU = ptBase.Latitude.BaseUnits;
            var ptLonBU = ptBase.Longitude.BaseUnits;
            foreach (var hdr in Headers)
            {
                var pt = hdr.Location;

                // The latitude band is checked first, so most headers are rejected before any
                // longitude arithmetic.
                var distPackedLat = ptLatBU - pt.Latitude.BaseUnits;
                if (distPackedLat < 0)
                    distPackedLat = -distPackedLat; // convert to absolute value;

                if (distPackedLat < dist_x_32K)
                {
                    var distPackedLon = ptLonBU - pt.Longitude.BaseUnits;
                    if (distPackedLon < 0)
                        distPackedLon = -distPackedLon; // convert to absolute value;
                    if (distPackedLon < dist_x_32K_scaled)
                    {
                        // NOTE: two right shifts because the previous one did not account for Lat>>10 and Lon>>10 
                        distPackedLon = (distPackedLon*rad_x_1024) >> 10;
                        // Worked example at factor 0.5 (rad_x_1024 = 512) and 10 NM, where the
                        // threshold is 320 squared = 102,400. A header 163,840 units off in
                        // latitude and 327,680 in longitude gives a longitude of 327,680 * 512 >>
                        // 10 = 163,840. Both values shift down to 160, and 25,600 + 25,600 =
                        // 51,200 is below the threshold, so the header is kept.
                        var lon_bigger = distPackedLon >> 10;
                        var lat_bigger = distPackedLat >> 10;

                        var dist_packed_squared_sum = (long) (lon_bigger*lon_bigger) + (long) (lat_bigger*lat_bigger);
                        if (dist_packed_squared_sum >= dist_x_32K_squared_sum)
                            continue;
                        

                        // A null isIncluded accepts every header that passed the distance tests.
                        if (isIncluded == null || isIncluded(hdr)) // call AFTER IsWithin() so it is only called when near by.
                        {
                            var db = new DistanceBearing(searchPoint, hdr.Location);
                            var item = createResult(hdr, db);
                            results.Add(item);

                            // Stops scanning at 300 collected results regardless of maxResults;
                            // later headers are never examined, so which ones are kept depends on
                            // file order.
                            if (results.Count >= 300)
                            {
                                Log.Warn("DataFile.FindByLocation() - too many results, so truncating it to: {0}", maxResults);
                                break;
                            }
                        }
                    }
                }
            }

            _SortAndTrimResults(results, maxResults);
        }

        public List<SR> FindByArea<SR>(GeoRectangle searchArea, Func<H, bool> isIncluded, int maxResults, Func<H, DistanceBearing, SR> createResult)
            where SR : NavDB.GeoSearchable
        {
            var results = new List<SR>(); 
            FindByArea(results, searchArea, isIncluded, maxResults, createResult);
            return results;
        }

        /// <summary>
        /// Includes headers whose location lies inside searchArea and that pass isIncluded.
        /// Distance and bearing are measured from the rectangle's center. Unlike FindByLocation,
        /// there is no 300 cap.
        /// </summary>
        public void FindByArea<SR>(List<SR> results, GeoRectangle searchArea, Func<H, bool> isIncluded, int maxResults,
            Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
        {
            if (!_isEnabled)
                return;

            var searchCenter = searchArea.GetCenter();
            foreach (var hdr in Headers)
            {
                var pt = hdr.Location;

                if (!searchArea.ContainsCoord(pt))
                    continue;

                if (isIncluded != null && !isIncluded(hdr))
                    continue;

                var db = new DistanceBearing(searchCenter, pt);
                var item = createResult(hdr, db);
                results.Add(item);
            }

            _SortAndTrimResults(results, maxResults);
        }

        /// <summary>
        /// Sorts with the GeoSearchable default comparer and keeps the first maxResults entries.
        /// Example: 12 results with maxResults 5 removes 7 entries starting at index 5.
        /// </summary>
        private List<SR> _SortAndTrimResults<SR>(List<SR> results, int maxResults) where SR : NavDB.GeoSearchable
        {
            results.Sort(NavDB.GeoSearchable.DefaultComparer<SR>.Instance);
            // When maxResults exceeds the count, excessCount is 0 or less and nothing is removed. A
            // negative maxResults would make RemoveRange throw.
            var excessCount = results.Count - maxResults;

            if (excessCount > 0)
                results.RemoveRange(maxResults, excessCount);

            return results;
        }

        /// <summary>
        /// Trims the caller's hdrList in place to maxResults before the enabled check, so the list
        /// is shortened even when no results are produced. Each result gets DistanceBearing.Null
        /// because no search point is involved.
        /// </summary>
        public List<SR> HydrateList<SR>(List<H> hdrList, int maxResults, Func<H, DistanceBearing, SR> createSearchResult) where SR : NavDB.GeoSearchable
        {
            if (hdrList.Count > maxResults)
                hdrList.RemoveRange(maxResults, hdrList.Count - maxResults);

            var results = new List<SR>(hdrList.Count);

            if (!_isEnabled)
                return results;

            foreach (var hdr in hdrList)
            {
                var item = createSearchResult(hdr, DistanceBearing.Null);
                results.Add(item);
            }

            return results;
        }

        /// <summary>
        /// Opens Count files named basePath_0.DB through basePath_{Count-1}.DB with shared
        /// settings, and runs each query across them in index order.
        /// </summary>
        public class Set
        {
            /// <summary>
            /// Filled once by the constructor and not replaced afterwards.
            /// </summary>
            private readonly DataFile<H, D>[] _dataFiles;

            public DataFile<H, D> this[int index]
            {
                get { return _dataFiles[index]; }
            }
            public int IndexOf(DataFile<H,D> df)
            {
                return Array.IndexOf(_dataFiles, df);
            }

            public readonly int Count;
            private readonly bool _uses4CharacterID;
            private readonly int _expectedFormatVersion;
            private readonly string _basePath;
            private readonly ISerializer<H> _serializer;
            private readonly bool _areHeaderSearchResultsAlwaysAccurate;
            public readonly bool HasDataVersion;

            /// <summary>
            /// Local last-write time of the most recently opened file, converted to UTC. Each file
            /// open overwrites it, so after construction it normally reflects the highest index.
            /// </summary>
            public DateTime? DatabaseTimeStampUtc;
            /// <summary>
            /// True if at least one file in the set had to be created empty during construction.
            /// </summary>
            public bool CreatedEmptyFile { get; private set; }

            public Set(string basePath, int count, ISerializer<H> serializer, int expectedFormatVersion, bool areHeaderSearchResultsAlwaysAccurate, bool uses4CharacterID = false, bool hasDataVersion = false)
            {
                _basePath = basePath;
                Count = count;
                _serializer = serializer;
                _expectedFormatVersion = expectedFormatVersion;
                _areHeaderSearchResultsAlwaysAccurate = areHeaderSearchResultsAlwaysAccurate;
                _uses4CharacterID = uses4CharacterID;
                HasDataVersion = hasDataVersion;
                _dataFiles = new DataFile<H, D>[count];

                CreatedEmptyFile = false;
                // Any exception while opening a file is logged, the file is deleted and one more
                // attempt is made; if that attempt also fails, the exception leaves the
                // constructor.
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        bool createdEmpty;
                        _dataFiles[i] = _GetOrCreateDataFile(i, out createdEmpty);
                        CreatedEmptyFile |= createdEmpty;
                    }
                    catch (Exception e)
                    {
                        Log.Error("DataFile failed to open, so recreating it empty: {0}, {1}", _basePath + "_" + i + ".DB", e);
                        System.IO.File.Delete(_basePath + "_" + i + ".DB");
                        bool createdEmpty;
                        _dataFiles[i] = _GetOrCreateDataFile(i, out createdEmpty);
                        CreatedEmptyFile |= createdEmpty;
                    }
                }
            }

            public IEnumerable<DataFile<H, D>> GetDataFiles()
            {
                return _dataFiles;
            }

            private DataFile<H, D> _GetOrCreateDataFile(int index, out bool createdEmptyFile)
            {
                // Example: basePath 'nav' and index 2 give 'nav_2.DB'.
                var filepath = _basePath + "_" + index + ".DB";

                if (!Utilities.Paths.FileExists(filepath))
                {
                    DataFile<H, D>.CreateEmptyFile(filepath);
                    createdEmptyFile = true;
                }
                else
                    createdEmptyFile = false;

                var df = new DataFile<H, D>(filepath, _serializer, null, _expectedFormatVersion, _areHeaderSearchResultsAlwaysAccurate,
                    hasDataVersion:HasDataVersion);
                // Set after construction, so the Enable inside the constructor ran with the
                // default false.
                df.Uses4CharacterID = _uses4CharacterID;
                RefreshDatabaseTimeStamp(filepath);

                return df;
            }

            public void RefreshDatabaseTimeStamp(string filepath)
            {
                try
                {
                    var fileStamp = System.IO.File.GetLastWriteTime(filepath);
                    // Adds the difference between UTC and local now to the local write time.
                    // Example: with local time two hours ahead of UTC, the offset is minus two
                    // hours.
                    var offset = Time.UtcNow - Time.Now;
                    fileStamp += offset;
                    DatabaseTimeStampUtc = fileStamp;
                }
                catch (Exception e)
                {
                    Log.Warn("Can't read File Info for Fuel.DB file: {0}, {1}", filepath, e);
                }
            }

            public List<SR> FindByLocation<SR>(Func<SR, SR, bool> isEquivalent, Coordinate searchPoint, Distance distance, Func<H, bool> isIncluded, int maxResults,
                Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
            {
                var results = new List<SR>();
                FindByLocation(results, isEquivalent, searchPoint, distance, isIncluded, maxResults, createResult);
                return results;
            }

            /// <summary>
            /// maxResults is applied inside each file's query, and the merged list is not trimmed
            /// or re-sorted here, so it can hold up to Count times maxResults entries.
            /// </summary>
            public void FindByLocation<SR>(List<SR> results, Func<SR, SR, bool> isEquivalent, Coordinate searchPoint, Distance distance, Func<H, bool> isIncluded, int maxResults,
                Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
            {
                var find = new Action<List<SR>, DataFile<H, D>>((planList, file) =>
                    file.FindByLocation(planList, searchPoint, distance, isIncluded, maxResults, createResult));

                _DoQuery(results, find, isEquivalent);
            }

            public List<SR> FindByArea<SR>(Func<SR, SR, bool> isEquivalent, GeoRectangle searchArea, Func<H, bool> isIncluded, int maxResults, Func<H, DistanceBearing, SR> createResult)
                where SR : NavDB.GeoSearchable
            {
                var results = new List<SR>();
                FindByArea(results, isEquivalent, searchArea, isIncluded, maxResults, createResult);
                return results;
            }

            public void FindByArea<SR>(List<SR> results, Func<SR, SR, bool> isEquivalent, GeoRectangle searchArea, Func<H, bool> isIncluded, int maxResults,
                Func<H, DistanceBearing, SR> createResult) where SR : NavDB.GeoSearchable
            {
                var find = new Action<List<SR>, DataFile<H, D>>((list, file) =>
                    file.FindByArea(list, searchArea, isIncluded, maxResults, createResult));

                _DoQuery(results, find, isEquivalent);
            }



            public List<H> FindTextMatches(Func<H, H, bool> isEquivalent, string text, bool idOnly)
            {
                var results = new List<H>();
                FindTextMatches(results, isEquivalent, text, idOnly);
                return results;
            }


            public void FindTextMatches(List<H> results, Func<H, H, bool> isEquivalent, string text, bool idOnly)
            {
                var find = new Action<List<H>, DataFile<H, D>>((list, file) =>
                    file.FindTextMatches(list, text, idOnly));

                _DoQuery(results, find, isEquivalent);
            }

            /// <summary>
            /// Runs queryDataFile on each file under that file's LockObj, reusing one buffer. While
            /// results is still empty, a file's results are added as they are. Later results
            /// replace the first equivalent entry already in results, or are appended when none is
            /// equivalent, so among equivalent entries the higher-indexed file wins. Example: file
            /// 0 gives A, B and file 1 gives B2, C with B2 equivalent to B; results become A, B2,
            /// C.
            /// </summary>
            private void _DoQuery<T>(List<T> results, Action<List<T>, DataFile<H, D>> queryDataFile, Func<T, T, bool> isEquivalent)
            {
                var fileResults = new List<T>();
                foreach (var file in _dataFiles)
                {
                    fileResults.Clear();
                    lock (file.LockObj)
                    {
                        queryDataFile(fileResults, file);
                    }
                    if (fileResults.Count == 0)
                        continue;
                    if (results.Count == 0)
                        results.AddRange(fileResults);
                    else
                    {
                        foreach (var result in fileResults)
                        {
                            var idx = -1;
                            var i = 0;
                            // Linear search for the first equivalent entry, so merging costs up to
                            // the product of both list sizes.
                            foreach (var r in results)
                            {
                                if (isEquivalent(result, r))
                                {
                                    idx = i;
                                    break;
                                }
                                i++;
                            }
                            if (idx >= 0)
                                results[idx] = result;
                            else
                                results.Add(result);
                        }
                    }
                }
            }
        }
    }
}
