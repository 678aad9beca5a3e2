/*
 * Stores spatial items of type T in a hierarchy of sectors read from a repository file, and
 * answers rectangle, point and line-corridor searches over it. Create configures the tree and
 * calls Enable, which opens the file (copying it into a MemoryStream when asked and small enough),
 * reads the format, bounding area and settings, and derives a power-of-two full size and a leaf
 * size; PrepareForUse later reads the header records and builds the top sector. Searches, loading,
 * enabling, disabling, disposal and cache cleaning run under DataLock. The nested Cache remembers
 * recent query areas so CleanCache can unload sectors outside them and dispose evicted items,
 * swapping the two duplicate dictionaries so kept entries don't pile up. Failures while opening,
 * parsing or searching mark the tree corrupt, after which searches hand Filter an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Data {
    /// <summary>
    /// T has to report its bounding region and byte size and be disposable, because cache cleaning
    /// calls Dispose on items whose sectors are unloaded.
    /// </summary>
    public class SectorTree<T> : SectorTreeRegistry.ISectorTreeDiagnostics, IHasByteSize, IDisposable, ISpatialDatabase<T>, IFileResourceUser where T : IHasBoundingRegion, IHasByteSize, IDisposable, IIsDisposed {
        /// <summary>
        /// Guards all tree state: searches use Lock.Execute on it, while PrepareForUse, Enable,
        /// Disable, Dispose and Cache.Clear use Lock.ExecuteChecked on it.
        /// </summary>
        public readonly object DataLock = new object();
        public string Name { get; private set; }

        // conform to fileimport
        public int DataSourceVersion => this.RepositoryFile.DataSourceVersion;

        private GeoRectangle _boundingArea;
        public GeoRectangle BoundingArea {
            get { return _boundingArea; }
            private set {
                Coordinate size = value.GetSize();
                // A negative size means min and max are swapped, and a longitude span over 180
                // degrees is treated as damaged data; either marks the tree corrupt, but the value
                // is still stored below.
                if (size.Latitude.BaseUnits < 0 || size.Longitude.BaseUnits < 0 || size.Longitude.BaseUnits > Coordinate1.BaseUnitsPer180Degrees) {
                    Log.Error("SectorTree.BoundingArea.Set() - invalid value, setting as corrupt: {0} => {1}, {2}", this._boundingArea, value, this);
                    this.SetCorrupt("InvalidBounds");
                }
                if (value.MinCoordinate.Latitude.BaseUnits < -176947200) { // 176,947,200:  -45 degrees
                    Log.Error("Invalid SectorTree.BoundingArea.Set(): {0}, {1}", value, this);
                }
                _boundingArea = value;
            }
        }
        public int MaxDepth { get { return this.Settings.MaxTreeDepth; } }
        /// <summary>
        /// Power of two of the full tree side in base units: the tree is a square of 1 &lt;&lt;
        /// this units per axis from the bounding minimum, computed by _SetAdjustedBoundingArea and
        /// passed to the top sector's Deserialize.
        /// </summary>
        public byte FullSizeBaseUnitBitShifts { get; private set; }

        /// <summary>
        /// Equals the full shift minus 2 × MaxTreeDepth, so a leaf side is 1 &lt;&lt; this base
        /// units; the line search uses it for its leaf tolerance.
        /// </summary>
        public byte LeafSizeBaseUnitBitShifts { get; private set; }
        /// <summary>
        /// Bounding size shifted right by 2 × MaxTreeDepth per axis; for example a full side of 1
        /// &lt;&lt; 30 units with depth 6 gives a leaf side of 1 &lt;&lt; 18 units.
        /// </summary>
        public Coordinate LeafSize { get; private set; }

        /// <summary>
        /// Backing field read directly by IsReadyForUse, so that check does not trigger a load the
        /// way the property getter does.
        /// </summary>
        public Sector<T> _topSector;
        public Sector<T> TopSector {
            get { 
                // First access builds the headers and top sector lazily; when the tree is disabled
                // PrepareForUse returns at once and this can still return null.
                if (_headers == null) this.PrepareForUse();
                return _topSector; 
            }
            set { this._topSector = value; }
        }

        public FileResource RepositoryFile { get; private set; }
        public SectorTreeSettings Settings { get; private set; }
        public IDataSerializer DataSerializer { get; private set; }
        private bool _useMemoryStream;
        /// <summary>
        /// Read first from the repository file in DeserializeConfiguration and then pushed to the
        /// item serializer and the data serializer during enabling.
        /// </summary>
        public ushort SerializationFormat;

        /// <summary>
        /// Null until PrepareForUse either loads the table or, for a corrupt tree, stores an empty
        /// one; Disable sets it back to null so the next access reloads.
        /// </summary>
        private Sector<T>.HeaderRecord[] _headers;
        public Sector<T>.HeaderRecord[] Headers {
            get { 
                if (_headers == null) this.PrepareForUse();
                return _headers; 
            }
            private set { this._headers = value; }
        }
        /// <summary>
        /// Uses the backing fields so asking whether the tree is ready never starts loading it.
        /// </summary>
        public bool IsReadyForUse {
            get {
                return this._headers != null && this._topSector != null && this.IsEnabled && !this.IsCorrupt;
            }
        }
        /// <summary>
        /// The unlocked test avoids taking DataLock once headers exist or while disabled;
        /// _PrepareForUse repeats it under the lock because another thread may have finished
        /// loading in the meantime.
        /// </summary>
        public void PrepareForUse() {
            // WE SHOULD NOT EVER HAVE TO CALL PREPAREFORUSE() EXTERNALLY!!
            if (this._headers != null || !this.IsEnabled) {
                return;
            }
            Lock.ExecuteChecked(this.DataLock, "SectorTree.PrepareForUse", this._PrepareForUse);
        }
        private void _PrepareForUse() {

            if (this._headers != null || !this.IsEnabled) {
                return;
            }
            // A corrupt tree gets an empty header array and a placeholder top sector, so Headers
            // and TopSector stop retrying the load on every access.
            if(this.IsCorrupt) {
                Log.Warn("SecTree.PrepareForUse() - is corrupted or missing: {0}", this);
                this._headers = new Sector<T>.HeaderRecord[0]; // ensure that accessing Headers True no crash
                this.TopSector = new Sector<T>(null, 0, 0, Coordinate.Reference.DefaultLocation, 0);
                return;
            }
            // We should be able to assume that a file either exist with valid data or doesn't exist at all and was deleted.
            try {
                // Copy the correct memory block from the file, and create 
                //   the header record array. 
                // Create TopSector, which contains the booleans.

                if (this._serializer.Reader.BaseStream.Position != this._headerDataPosition)
                    this._serializer.Reader.BaseStream.Seek(this._headerDataPosition, SeekOrigin.Begin);

                // The seek above returns the shared reader to the offset that __Enable saved right
                // after the configuration block, since earlier reads may have moved it; the header
                // table is read from there.
                Sector<T>.HeaderRecord[] headers = Sector<T>.HeaderRecord._LoadHeaderRecords(this._serializer.Reader, this.Name);
                if (headers != null) {
                    // headers[0] describes the top sector, deserialized with no parent at the
                    // full-size shift; _headers and TopSector are assigned only after this
                    // succeeds, so a throw leaves _headers null and the catch marks the tree
                    // corrupt.
                    Sector<T> sec = Sector<T>.Deserialize(null, this, headers[0], this.FullSizeBaseUnitBitShifts, Coordinate.Null, false);
                    // finish setting up tree
                    this._headers = headers;
                    this.TopSector = sec; // Sets up autoload callbacks
                }
                else {
                    this.SetCorrupt("Failed-NoHeaders");
                }
            }
            catch(Exception e) {
                // The header field is read directly here, since it may still be null at this point.
                Log.Error("SectorTree.PrepareForUse() - exception.  Marking as Corrupted: {0}, Dep:{1}, Hdrs:{2}, {3}", this.Name, this.Settings.MaxTreeDepth, this._headers?.Length ?? 0, e);
                if (e is OverflowException) Log.EncounteredOverflowException = this.Name;
                if (CurrentState.App.MessageControl != null) CurrentState.App.MessageControl.AddMessage(7d, "SectorTree Corrupted: " + this.Name);
                this.SetCorrupt("Failed-PrepareForUse");
            }
        }

        // Serialization & File location

        private ISerializer<T> __serializer; // will be null when this object is not particpating in Load() mode
        /// <summary>
        /// Its Reader decides IsEnabled, and PrepareForUse reads headers and sectors through it.
        /// </summary>
        internal ISerializer<T> _serializer {
            set { this.__serializer = value; }
            get { return this.__serializer; }
        }
        private FileStream _repositoryFile; // will be null when this object is not participating in Load() mode
        private MemoryStream _repositoryMemoryStream; // will be null when this object is not participating in Load() mode
        /// <summary>
        /// Backing array of the memory stream when the repository is small enough to be copied into
        /// memory; released together with the stream in _Dispose.
        /// </summary>
        private byte[] _repositoryMemoryStreamData;

        private bool _isCorrupt;
        public bool IsCorrupt { get { return this._isCorrupt; } }
        private string _corruptReason;
        /// <summary>
        /// Repeated calls keep the flag set but overwrite the reason, so ToString reports the most
        /// recent cause.
        /// </summary>
        public void SetCorrupt(string reason) {
            if (!this._isCorrupt) {
                this._isCorrupt = true;
            }
            this._corruptReason = reason;
        }
        /// <summary>
        /// Clearing also drops the reason; OpenRepositoryFile calls this when the file exists,
        /// which undoes an earlier OnDisabled mark.
        /// </summary>
        public void SetNonCorrupt(string reason) {
            if (this._isCorrupt) {
                this._isCorrupt = false;
            }
            this._corruptReason = null;
        }

        /// <summary>
        /// Previous result count, used to size a newly allocated result list at twice that count.
        /// </summary>
        private int _lastSearchResultSize;
        /// <summary>
        /// Consecutive exceptions from the area search; a success resets it and the third failure
        /// in a row marks the tree corrupt.
        /// </summary>
        private int _successiveFailures;
        /// <summary>
        /// Copied from Sector&lt;T&gt;.SearchStats after each area search.
        /// </summary>
        private Sector<T>.SearchStatistics _lastSearchStatistics;
        /// <summary>
        /// Created in _Configure and set to null by _Dispose.
        /// </summary>
        private Cache _cache;

        /// <summary>
        /// The counts go through the TopSector property, so printing a tree whose headers are not
        /// loaded yet triggers PrepareForUse.
        /// </summary>
        public override string ToString() {
            if (this.IsCorrupt) {
                return "SectorTree '" + this.Name + "'<Corrupted>:" + this._corruptReason;
            }
            return "SectorTree '" + this.Name + "'[#sectors=" + this.LoadedSectorCount.ToString() + ", #items=" + this.LoadedItemCount.ToString() + ", #KB=" + this.LoadedDataKB.ToString() + "]";
        }

        public int LoadedSectorCount {
            get { 
                if (TopSector == null)
                    return 0;
                else
                    return TopSector.GetLoadedSectorCount(); 
            }
        }

        public int LoadedItemCount {
            get {
                if (TopSector == null)
                    return 0;
                else
                    return TopSector.GetLoadedItemCount();
            }
        }
        /// <summary>
        /// Integer division by 1000, so 2,500 content bytes report as 2.
        /// </summary>
        public long LoadedDataKB {
            get {
                if (TopSector == null)
                    return 0;
                else
                    return TopSector.GetLoadedContentByteSize(true, true) / 1000; 
            }
        }

        //	The search methods will then recursively search down from the sector. Finally, all the spatial data stored in the sectors is returned. 
        public void Search(MathUtil.DistanceFromLineCalculator dfl, ref  List<T> bpItemsFound) {
            // Line-corridor search: both line ends are shifted into tree-local units by
            // subtracting Settings.MinCoordinate, their bounding rectangle is padded by the
            // distance tolerance plus roughly 0.71 leaf side, and the tree collects the sectors
            // touching it; leaf sectors whose centres lie farther from the line than the tolerance
            // are skipped.
            Coordinate lsLS = dfl.LineStart;
            Coordinate lsLE = dfl.LineEnd;

            // Padding for the rectangle; with MaxDistanceFromLine 1,000 units and a leaf latitude
            // of 10,000 units it is 1,000 + 7,100 = 8,100 units on each side.
            int lsLeafTolerance = dfl.MaxDistanceFromLine.BaseUnits + (int)(0.71 * this.LeafSize.Latitude.BaseUnits); // sqrt(2)/2: corner to center distance of a sector.
            int minCoordLat = this.Settings.MinCoordinate.Latitude.BaseUnits;
            int minCoordLon = this.Settings.MinCoordinate.Longitude.BaseUnits;

            lsLS = Coordinate.FromBaseUnits(lsLS.Latitude.BaseUnits - minCoordLat, lsLS.Longitude.BaseUnits - minCoordLon);
            lsLE = Coordinate.FromBaseUnits(lsLE.Latitude.BaseUnits - minCoordLat, lsLE.Longitude.BaseUnits - minCoordLon);

            GeoRectangle searchArea = new GeoRectangle(new Coordinate[] { lsLS, lsLE });

            // Scaling by dfl.Denominator lets the test in _IsSectorCloseEnoughToLine compare the
            // unnormalised value |A·lon − lat + C| directly, instead of dividing each sector's
            // value by the denominator.
            long leafTolerance = dfl.MaxDistanceFromLine.BaseUnits + (int)(0.71 * (1 << LeafSizeBaseUnitBitShifts)); // sqrt(2)/2: corner to center distance of a sector.
            long maxLeafSectorUnitsFromLine = (long)(leafTolerance * dfl.Denominator);

            // Grows the rectangle by the padding on all four sides so sectors whose content
            // reaches the corridor are included.
            searchArea.MinCoordinate.Latitude.BaseUnits -= lsLeafTolerance;
            searchArea.MinCoordinate.Longitude.BaseUnits -= lsLeafTolerance;
            searchArea.MaxCoordinate.Latitude.BaseUnits += lsLeafTolerance;
            searchArea.MaxCoordinate.Longitude.BaseUnits += lsLeafTolerance;

            // A null list gets a fresh one: a last result of 10 gives capacity 32, a last result
            // of 50 gives capacity 100.
            if(bpItemsFound == null) {
                // Capacitiy must be set else List will respond to AddRange by doing Renew() 1-by-1
                int capacity = this._lastSearchResultSize < 16 ? 32 : this._lastSearchResultSize * 2;
                bpItemsFound = new List<T>(capacity); // #IOS_OPTIMIZATION
            }

            // Keep this since it is unmutateable.  List not fine
            List<T> broadphaseItemsFound = bpItemsFound;

            // The local copy is what the lambda captures, because a ref parameter cannot be used
            // inside a lambda in C#; the body runs under DataLock with the 300 passed to
            // Lock.Execute.
            Lock.Execute(this.DataLock, "SectorTree.Search.DFL", ()=>{

                try {
                    broadphaseItemsFound.Clear();  // Without this, you have duplicates and memory leak
                    Sector<T>.SearchResult result = new Sector<T>.SearchResult(broadphaseItemsFound);

                    // A corrupt tree returns the cleared list after letting Filter add its own
                    // items.
                    if (this.IsCorrupt) {
                        if (this.Filter != null) this.Filter(broadphaseItemsFound); // Allow for extensions that work with both disk and nondisk items
                        return;
                    }

                    // Records the already localised area with the cache, so later cleaning keeps
                    // sectors around it loaded.
                    this._cache.OnSearchStarting(searchArea);

                    Sector<T>.SectorResults sectorResults = new Sector<T>.SectorResults();
                    // Fills four lists: parent sectors fully or partly inside the area, and leaf
                    // sectors fully or partly inside it.
                    this.TopSector.GetSectors(this.MaxDepth, ref searchArea, this, sectorResults);

                    int skippedSectorsCount = 0;
                    int searchedSectorsCount = 0;

                    // Parent sectors are not tested against the line; fully covered parents give
                    // all their content, partly covered ones search only the local content
                    // selected by LocalSearchMask.
                    foreach (Sector<T> sector in sectorResults.FullParentSectorsFound) {
                        searchedSectorsCount++;
                        sector.GetAllContent(result, this, false);
                    }
                    foreach (Sector<T>.SectorResults.SectorFound sectorFound in sectorResults.PartialParentSectorsFound) {
                        searchedSectorsCount++;
                        sectorFound.Sector._SearchLocalContent(ref searchArea, result, this, sectorFound.LocalSearchMask);
                    }

                    // Leaf sectors pass the distance test first; fully covered ones then give all
                    // their content, partly covered ones run a rectangle search.
                    foreach (Sector<T> sector in sectorResults.FullLeafSectorsFound) {
                        if (this._IsSectorCloseEnoughToLine(ref dfl, sector, maxLeafSectorUnitsFromLine)) {
                            searchedSectorsCount++;
                            sector.GetAllContent(result, this, true);
                        }
                        else {
                            skippedSectorsCount++;
                        }
                    }
                    foreach (Sector<T> sector in sectorResults.PartialLeafSectorsFound) {
                        if (this._IsSectorCloseEnoughToLine(ref dfl, sector, maxLeafSectorUnitsFromLine)) {
                            searchedSectorsCount++;
                            sector.Search(ref searchArea, result, this);
                        }
                        else {
                            skippedSectorsCount++;
                        }
                    }

                    // Filter sees the final list, and the count is stored for sizing the next
                    // fresh list.
                    if (this.Filter != null) this.Filter(broadphaseItemsFound);
                    this._lastSearchResultSize = broadphaseItemsFound.Count;

                }
                catch(Exception e) {
                    Log.Error("SectorTree.Search() - failed with exception: {0}, {1}", this, e);
                    // An IOException whose message contains "Invalid path" triggers Disable and
                    // Enable, which closes and reopens the repository file; other exceptions are
                    // only logged and leave the partial list.
                    if (e is IOException && e.Message.Contains("Invalid path")) {
                        Log.Warn("Invalid Path detected, so attempting to repair the issue: {0}", this);
                        this.Disable();
                        this.Enable();
                    }
                }

            }, 300);
        }
        /// <summary>
        /// Takes the sector centre from GetCenter relative to BoundingArea.MinCoordinate and
        /// computes |A·lon − lat + C|; with A = 0.5, C = 100 and a centre at lon 1,000, lat 400
        /// that is 500 − 400 + 100 = 200, accepted if the limit is at least 200.
        /// </summary>
        private bool _IsSectorCloseEnoughToLine(ref MathUtil.DistanceFromLineCalculator dfl, Sector<T> sector, long maxUnitsFromLine) {
            Coordinate sectorCenter = sector.GetCenter(this.BoundingArea.MinCoordinate);
            long unitsFromLine = (long)(dfl.A * sectorCenter.Longitude.BaseUnits) - sectorCenter.Latitude.BaseUnits + dfl.C; // FAST:  Since this is on an edge loop
            if (unitsFromLine < 0) unitsFromLine = -unitsFromLine;
            return unitsFromLine <= maxUnitsFromLine;
        }

        /// <summary>
        /// A point search is a zero-size rectangle at the point.
        /// </summary>
        public void Search(Coordinate point, ref List<T> itemsFound) {
            GeoRectangle searchArea = new GeoRectangle(point, point);
            this.Search(searchArea, ref itemsFound);
        }
        /// <summary>
        /// The zero-size rectangle is grown by Expand with extent on both the latitude and
        /// longitude axes.
        /// </summary>
        public void Search(Coordinate point, Coordinate1 extent, ref List<T> itemsFound) {
            GeoRectangle searchArea = new GeoRectangle(point, point);
            searchArea.Expand(new Coordinate(extent, extent));
            this.Search(searchArea, ref itemsFound);
        }
        /// <summary>
        /// Builds the rectangle from point ± searchDistance per axis; latitude 1,000 with distance
        /// 200 covers 800 to 1,200.
        /// </summary>
        public void Search(Coordinate point, Coordinate searchDistance, ref List<T> itemsFound) {
            Coordinate minC = new Coordinate(Coordinate1.FromBaseUnits(point.Latitude.BaseUnits - searchDistance.Latitude.BaseUnits), Coordinate1.FromBaseUnits(point.Longitude.BaseUnits - searchDistance.Longitude.BaseUnits));
            Coordinate maxC = new Coordinate(Coordinate1.FromBaseUnits(point.Latitude.BaseUnits + searchDistance.Latitude.BaseUnits), Coordinate1.FromBaseUnits(point.Longitude.BaseUnits + searchDistance.Longitude.BaseUnits));
            GeoRectangle searchArea = new GeoRectangle(minC, maxC);
            this.Search(searchArea, ref itemsFound);
        }

        // USE!
        public void Search(GeoRectangle searchArea, ref  List<T> items) {
            // Same sizing as the line search: under 16 previous results gives 32, otherwise twice
            // the previous count.
            if (items == null) {
                // Capacitiy must be set else List will respond to AddRange by doing Renew() 1-by-1
                int capacity = this._lastSearchResultSize < 16 ? 32 : this._lastSearchResultSize * 2;
                items = new List<T>(capacity); // #IOS_OPTIMIZATION
            }
            List<T> itemsFound = items; // Keep this since it is unmutateable.  List not fine.

            // searchArea is a by-value parameter captured by this lambda, so the localisation
            // below changes only this call's copy.
            Lock.Execute(this.DataLock, "SectorTree.Search.Area", () => {

                itemsFound.Clear();   // Without this, you have duplicates and memory leak

                if (this.IsCorrupt) {
                    if (this.Filter != null) this.Filter(itemsFound); // Allow for extensions that work with both disk and nondisk items
                    return;
                }

                Sector<T>.SearchResult result = new Sector<T>.SearchResult(itemsFound);

                // Moves the area into tree-local coordinates by Settings.MinCoordinate, which is
                // the frame the sectors are searched in and the frame the cache stores.
                GeoRectangle.AdjustAreaToLocalizedCoordinates(ref searchArea, this.Settings.MinCoordinate);

                this._cache.OnSearchStarting(searchArea);

                try {
                    // A successful search resets the failure streak.
                    this.TopSector.Search(ref searchArea, result, this);
                    if (this._successiveFailures != 0)
                        this._successiveFailures = 0;
                }
                catch(Exception e) {
                    Log.Error("SectorTree.Search() - exception: {0}, {1}", this.Name, e);
                    // Exceptions are counted instead of rethrown; only three consecutive failures
                    // mark the tree corrupt and post a message.
                    this._successiveFailures++;
                    // persistent failure
                    if (this._successiveFailures >= 3) {
                        this.SetCorrupt("SearchFailed-3X");
                        Log.Error("SectorTree.Search() - 3 failures in a row, marking Tree as Corrupt: {0}", this.Name);
                        if (CurrentState.App.MessageControl != null) CurrentState.App.MessageControl.AddMessage(7d, "SectorTree Corrupt: " + this.Name);
                    }
                }
                // Recorded even after an exception, so the stored count is whatever the result
                // list held when the search stopped.
                this._lastSearchResultSize = result.ItemsFound.Count;
                this._lastSearchStatistics = Sector<T>.SearchStats;

                if (this.Filter != null) this.Filter(itemsFound);

            }, 300);
        }

        #region ISpatialDatabase<T> Members

        /// <summary>
        /// Invoked on the result list in place at the end of every search, including the early
        /// return for a corrupt tree.
        /// </summary>
        public Action<List<T>> Filter { get; set; }

        // We will always try to cache appropriately unless reset to false, e.g., WatchPoints
        private bool _isActive = true; 
        /// <summary>
        /// Changing the value reschedules the next cache clean; CleanCache clears the whole query
        /// history when the tree is inactive.
        /// </summary>
        public bool IsActive {
            get { return this._isActive; }
            set { 
                if (this._isActive == value) return;
                this._isActive = value;
                this._cache._SetNextTimeToCleanCache();
            }
        }

        /// <summary>
        /// The null check covers calls after _Dispose has released the cache.
        /// </summary>
        public void CleanCache(bool forced, int tickCount, GeoRectangle keepArea) {
            if (this._cache != null)
                _cache.CleanCache(forced, tickCount, keepArea);
        }   

        /// <summary>
        /// Hint to Datasource that an area will be needing data soon. Useful for data sources which are backed by disk, since the data
        /// source can pre-emptively load the data so its ready for a search later. Takes same actual extents as query windows, but is
        /// more likely to act on this data, whereas a query window is smaller and likely to be in addition to sets of data loaded from here.
        /// </summary>
        /// <param name="area"></param>
        public void NotifySearchAreaActive(GeoRectangle area) {
            // MinCoord yields Coordinate.Null when Settings is null, which is the case after
            // disposal.
            GeoRectangle.AdjustAreaToLocalizedCoordinates(ref area, this.MinCoord);
            this._cache.OnSearchStarting(area);
        }

        public Coordinate MinCoord { get { return (null == this.Settings) ? Coordinate.Null : this.Settings.MinCoordinate; } }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Runs the cleanup under DataLock, so it waits for any search in progress.
        /// </summary>
        public void Dispose() {
            Lock.ExecuteChecked(this.DataLock, "Dispose", this._Dispose);
        }

        private void _Dispose() {
            // Clean Up managed resources

            try {
                // Streams are closed explicitly here rather than left for the garbage collector.
                if (this._repositoryFile != null) {
                    // Force close for forced disposal because we can't wait for GC.
                    this._repositoryFile.Close();
                    this._repositoryFile.Dispose();
                }
                if (this._repositoryMemoryStream != null) {
                    this._repositoryMemoryStream.Close();
                    this._repositoryMemoryStream.Dispose();
                }

                this._repositoryFile = null;
                this._serializer.Reader = null;
                this._serializer = null;
                this.Settings = null;
                this.TopSector = null;
                this._repositoryMemoryStream = null;
                this._repositoryMemoryStreamData = null;
                this.DataSerializer = null;
                this.DuplicatesLoaded = null;
                this.DuplicatesLoaded2 = null;
                this.Filter = null;
                this.Headers = null;
                this._cache = null;
            }
            catch { }
        }

        #endregion

        #region IIsDisposed Members

        /// <summary>
        /// Reports disposal by the absence of the file stream; OpenRepositoryFile also sets that to
        /// null after copying a small file into memory, and Disable sets it to null too.
        /// </summary>
        public bool IsDisposed {
            get { return this._repositoryFile == null; }
        }

        #endregion

        #region IHasByteSize

        /// <summary>
        /// Rough estimate: 20 loaded sectors and 300 KB of content give 100 + 2,000 + 300,000 =
        /// 302,100; a corrupt tree reports 0.
        /// </summary>
        long IHasByteSize.GetByteSize() {
            if (this.IsCorrupt) return 0;
            return 100 + this.LoadedSectorCount * 100 + this.LoadedDataKB * 1000;
        }
        #endregion //IHasByteSize

        // Constructors
        // MOST CONSISTENT POINT OF ENTRY WHENEVER ONE AREADY EXISTS (Create & Construct)    

        public static SectorTree<T> CreateFromFile(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream) {
            // Forwards without a data serializer.
            return CreateFromFile(name, repoFilepath, serializer, useMemoryStream, null);
        }
        public static SectorTree<T> CreateFromFile(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream, IDataSerializer dataSerializer) {

            // Both CreateFromFile overloads end in Create, which also enables the tree.
            return Create(name, repoFilepath, serializer, useMemoryStream, dataSerializer);
        }
        #region Duplicate Loading

        /// <summary>
        /// Items keyed by a ushort id with their bounding area; CleanCache uses this set to decide
        /// which duplicates stay loaded.
        /// </summary>
        public Dictionary<ushort, DuplicateEntry> DuplicatesLoaded { get; internal set; } = new Dictionary<ushort, DuplicateEntry>();
        /// <summary>
        /// Spare dictionary: CleanCache collects the entries to keep in it, then swaps it with
        /// DuplicatesLoaded and clears the old one.
        /// </summary>
        public Dictionary<ushort, DuplicateEntry> DuplicatesLoaded2 { get; internal set; }  = new Dictionary<ushort, DuplicateEntry>();
        #endregion

        #region Dependent Classes

        /// <summary>
        /// Tracks recent query areas and the cleaning schedule for one tree, and unloads sectors
        /// that lie outside the areas still in use.
        /// </summary>
        public class Cache {
            public Cache(SectorTree<T> owner) { this._tree = owner; }
            private SectorTree<T> _tree;

            public override string ToString() {
                return "SectorCache[" + this._tree.Name + ", #Sectors=" + this._sectorsKeptCount.ToString() + "]";
            }

            private bool IsActive { get { return this._tree.IsActive; } }
            private Sector<T> TopSector { get { return this._tree.TopSector; } }

            // note that clearing the cache is more expensive on the shorter periods, since threads such as browserForward stop 
            // using the database completely for long periods of time, which causes the tree to start and stop clearing.
            public static int DormantTimeBeforeCacheClearing = 5; //seconds

            /// <summary>
            /// Environment.TickCount value at or after which the next clean is due; 0 means not
            /// scheduled yet.
            /// </summary>
            public int TimeToCleanCache { get; private set; }

            /// <summary>
            /// With a deadline of 10,000 and a current tick of 12,000 the delta is −2,000, so
            /// cleaning is due; a delta above 99,999 ms also counts as due, so a deadline left far
            /// ahead, for example after TickCount wraps to negative values, does not hold cleaning
            /// off.
            /// </summary>
            public bool IsTimeToCleanCache(int currentTickCount) {
                if (this.TimeToCleanCache == 0) this._SetNextTimeToCleanCache();
                var delta = this.TimeToCleanCache - (currentTickCount);
                return (delta <= 0 || delta > 99999);
            }
            // must be internal for m_Areas thing
            internal void _SetNextTimeToCleanCache() {
                // Next deadline is now plus DormantTimeBeforeCacheClearing seconds plus a random 0
                // to 1,999 ms, which spreads out the cleaning of different trees.
                this.TimeToCleanCache = Environment.TickCount + 1000 * DormantTimeBeforeCacheClearing +
                                new Random().Next(0, 2000);
            }

            /// <summary>
            /// Copies each loaded duplicate whose bounding area intersects the area, skipping ids
            /// already present so several areas can feed the same dictionary.
            /// </summary>
            private void _AddDuplicatesInArea(GeoRectangle searchArea, Dictionary<ushort, DuplicateEntry> duplictesInArea) {
                // Add any duplicates in the area to the new dictionary
                foreach (KeyValuePair<ushort, DuplicateEntry> kvp in this._tree.DuplicatesLoaded) {
                    if (searchArea.Intersects(kvp.Value.BoundingArea) && !duplictesInArea.ContainsKey(kvp.Key)) duplictesInArea.Add(kvp.Key, kvp.Value);
                }
            }

            /// <summary>
            /// Takes DataLock itself, so it must not be called by code that already holds the lock,
            /// unless Lock allows re-entry.
            /// </summary>
            public void Clear() {
                Lock.ExecuteChecked(this._tree.DataLock, "SectorTree.Clear", this._Clear);
            }
            /// <summary>
            /// Forgets the query history and unloads everything from the top sector down.
            /// </summary>
            private void _Clear() {
                this._lastQueryArea = new QueryEntry();
                this._lastQueryAreas.Clear();

                if (this.TopSector != null) this.TopSector.Unload(true);
                this._sectorsKeptCount = 0;
            }

            /// <summary>
            /// Does nothing for a corrupt tree or while RealPlan.IsActive; otherwise it runs only
            /// when forced or once the scheduled time has passed.
            /// </summary>
            public void CleanCache(bool forced, int tickCount, GeoRectangle keepArea) {
                if (this._tree.IsCorrupt) return;

                if (RealPlan.IsActive) return;  // Leave cache alone and unwritten while we are active / not running.

                if (forced || this.IsTimeToCleanCache(tickCount)) {
                    Lock.Execute(this._tree.DataLock, "SectorTree.CleanCache", ()=>{
                        // Starts from the spare dictionary, which was cleared at the end of the
                        // previous swap, and fills it with the duplicates that stay.
                        Dictionary<ushort, DuplicateEntry> duplicates = this._tree.DuplicatesLoaded2; // Will house the duplicates to keep so it doesnt just grow

                        // Cleaning happens only when the tree is active or a last query area
                        // exists; otherwise only the schedule is renewed.
                        if (this.IsActive || !this._lastQueryArea.Area.IsNull) {
                            // Everything is marked for unload first; the branches below re-mark
                            // the sectors that should stay.
                            this.TopSector.MarkAllLoadedSectors(false); // marks everything for unload

                            int sectorsKept = 0;
                            bool clearDuplicates = false;

                            // Inactive or forced: the query history is dropped and no sectors are
                            // re-marked, so all loaded sectors expire; forcing also forgets the
                            // last query and keeps no duplicates, while an unforced clean keeps
                            // the duplicates in keepArea.
                            if (!this.IsActive || forced) {
                                this._lastQueryAreas.Clear();
                                if (forced) this._lastQueryArea = new QueryEntry();
                                else this._AddDuplicatesInArea(keepArea, duplicates);
                                clearDuplicates = true;
                            }
                            else if (this._lastQueryAreas.Count > 0) {

                                // On the first active clean keepArea becomes the baseline, so the
                                // intersection test right after it finds no movement and nothing
                                // is unloaded this time.
                                if (this._isFirstCleanup) {
                                    // First cleanup while active - don't clear anything related to 
                                    // query areas - this is the ultra-dinky case (eg call to Done()
                                    // that cleans cache before the map is gone (and other cases of
                                    // a bad single call?)
                                    this._isFirstCleanup = false;
                                    this._queryAreaDuringLastCleanup = keepArea;
                                }
                                // Only when the view has moved off the area of the previous clean
                                // are sectors re-marked in the map area and in each live query
                                // set, and the rest unloaded.
                                if (!keepArea.Intersects(this._queryAreaDuringLastCleanup)) {
                                    clearDuplicates = true;

                                    var topSector = this.TopSector;
                                    foreach (var area in this.GetQueryAreasToKeep(keepArea)) {
                                        this._AddDuplicatesInArea(area, duplicates);
                                        var areaCopy = area;
                                        // The copy is needed because a foreach iteration variable
                                        // cannot be passed by ref in C#.
                                        sectorsKept += topSector.MarkLoadedSectorsInArea(ref areaCopy);
                                    }

                                    this._queryAreaDuringLastCleanup = keepArea;
                                }
                            }
                            this.TopSector._keepLoaded = true;  // Prevent data from trying to be written

                            // Without a movement or a forced or inactive clean, sectors stay as
                            // they are and the duplicate dictionaries are not swapped.
                            if (clearDuplicates) {
                                Dictionary<ushort, T> removeFromCache = new Dictionary<ushort, T>();
                                // Unloads the sectors still marked for unload and collects their
                                // items by id into removeFromCache.
                                this.TopSector.UnloadExpiredSectors(removeFromCache);
                                if (removeFromCache.Count > 0) {
                                    // Removal of duplicates should happen within locked time frame
                                    this.TopSector.RemoveLoadedDuplicatesFromList(removeFromCache);
                                    // Once no sub-sector is loaded any more, none of the kept
                                    // duplicates are held.
                                    if (this.TopSector.AreAnySubSectorsLoaded == false && duplicates.Count > 0)
                                        duplicates.Clear();
                                    if (duplicates.Count > 0) {
                                        // Ids are gathered first and removed afterwards, because a
                                        // Dictionary cannot be modified while it is being
                                        // enumerated.
                                        var duplicatesToRemove = new List<ushort>();
                                        foreach (KeyValuePair<ushort, DuplicateEntry> kvp in duplicates) {
                                            if (removeFromCache.ContainsKey(kvp.Key))
                                                duplicatesToRemove.Add(kvp.Key);
                                        }
                                        if (duplicatesToRemove.Count > 0) {
                                            foreach (ushort gid in duplicatesToRemove)
                                                duplicates.Remove(gid);
                                        }
                                    }
                                    // Evicted items are disposed only after they are removed from
                                    // the loaded lists and the keep-set.
                                    foreach (KeyValuePair<ushort, T> kvp in removeFromCache)
                                        kvp.Value.Dispose();
                                    removeFromCache.Clear();
                                }
                                // Swap: the old DuplicatesLoaded becomes the cleared spare and the
                                // keep-set becomes DuplicatesLoaded, so entries outside the kept
                                // areas are dropped rather than carried forward.
                                this._tree.DuplicatesLoaded2 = this._tree.DuplicatesLoaded;
                                this._tree.DuplicatesLoaded2.Clear();
                                this._tree.DuplicatesLoaded = duplicates;
                            }
                            this._sectorsKeptCount = sectorsKept;
                        }
                        // Reschedules even when nothing was cleaned.
                        this._SetNextTimeToCleanCache();

                    }, 300);
                }
            }
            //----------------------------------------------------------------
            #region Query Areas

            internal void OnSearchStarting(GeoRectangle searchArea) {
                // Keeps the last query; an identical repeat with a current set already chosen
                // stops here, otherwise the area merges into the first live set that accepts it,
                // or reuses the first expired set, or else expired sets are purged and a new set
                // is added.
                var oldLastSearchArea = this._lastQueryArea.Area;
                this._lastQueryArea = new QueryEntry(searchArea);
                if (oldLastSearchArea == searchArea && this._lastQuerySet != null) return; // the query is just the previous attempt regurgitated

                foreach (QueryEntrySet qes in this._lastQueryAreas) {
                    if (qes.MergeIfAcceptableIntersection(searchArea)) {
                        this._lastQuerySet = qes;
                        return;
                    }
                }

                foreach (QueryEntrySet qes in this._lastQueryAreas) {
                    if (qes.ReplaceIfExpired(searchArea)) {
                        this._lastQuerySet = qes;
                        return;
                    }
                }

                // Purge expired
                for (int i = this._lastQueryAreas.Count - 1; i >= 0; i--) {
                    if (this._lastQueryAreas[i].IsExpired) this._lastQueryAreas.RemoveAt(i);
                }

                var newSet = new QueryEntrySet(searchArea);
                this._lastQuerySet = newSet;
                this._lastQueryAreas.Add(newSet);
            }

            /// <summary>
            /// A group of nearby queries: Result is the union of their areas, and Entries holds the
            /// individual queries, at most 12 after each merge.
            /// </summary>
            private class QueryEntrySet {
                private const int MaxQueriesToCache = 12;
                public QueryEntry Result { get; private set; }
                public bool IsExpired { get { return this.Result.IsExpired; } }
                public Queue<SectorTree<T>.Cache.QueryEntry> Entries = new Queue<SectorTree<T>.Cache.QueryEntry>();

                public QueryEntrySet(GeoRectangle firstEntry) {
                    this._Init(firstEntry);
                }
                public override string ToString() {
                    return base.ToString();
                }

                /// <summary>
                /// Resets the queue to a single entry and makes that entry's area the union.
                /// </summary>
                private void _Init(GeoRectangle firstArea) {
                    QueryEntry qEntry = new QueryEntry(firstArea);
                    lock (Entries) { //IOS perf: lock (this)
                        this.Entries.Clear();
                        this.Entries.Enqueue(qEntry);
                    }
                    this.Result = qEntry;
                }
                public bool ReplaceIfExpired(GeoRectangle newArea) {
                    if (!this.IsExpired) return false;
                    this._Init(newArea);
                    return true;
                }

                /// <summary>
                /// Merges only an intersecting area whose union stays under 1.2 times the current
                /// width and height; for a set 1,000 units wide the union must be narrower than
                /// 1,200 units.
                /// </summary>
                public bool MergeIfAcceptableIntersection(GeoRectangle newArea) {
                    if (this.IsExpired) return false;
                    GeoRectangle mergeFrom = this.Result.Area;

                    if (mergeFrom.Intersects(newArea)) {
                        GeoRectangle result = mergeFrom;
                        result.ExtendIfNeeded(newArea);

                        if (result.GetWidth().BaseUnits < 1.2 * mergeFrom.GetWidth().BaseUnits && result.GetHeight().BaseUnits < 1.2 * mergeFrom.GetHeight().BaseUnits) {
                            this.Result = new QueryEntry(result);
                            QueryEntry newEntry = new QueryEntry(newArea);
                            lock (Entries) { //IOS perf: lock (this)
                                this.Entries.Enqueue(newEntry);
                            }

                            this._Purge();
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// When _2Purge reports a change worth applying, the union is rebuilt from the
                /// entries left so areas of dropped queries stop widening it.
                /// </summary>
                private void _Purge() {
                    if (this._2Purge()) {
                        bool first = true;
                        GeoRectangle result = new GeoRectangle();
                        lock (this.Entries) { //IOS perf: lock (this)
                            foreach (QueryEntry entry in this.Entries) {
                                if (first) {
                                    first = false;
                                    result = entry.Area;
                                }
                                else {
                                    result.ExtendIfNeeded(entry.Area);
                                }
                            }
                        }
                        this.Result = new QueryEntry(result);
                    }
                }

                /// <summary>
                /// Drops the oldest entries beyond 12, then expired ones from the head; the expiry
                /// loop ends at the latest at the entry just enqueued, which is new and not yet
                /// expired.
                /// </summary>
                private bool _2Purge() {
                    bool isWithinEntryCount = (this.Entries.Count <= MaxQueriesToCache);
                    while (this.Entries.Count > MaxQueriesToCache) {
                        lock (Entries) { //IOS perf: lock (this)
                            this.Entries.Dequeue();
                        }
                    }
                    bool removedExpired = false;
                    lock (Entries) {     //IOS perf: lock (this)
                        while (this.Entries.Peek().IsExpired) {
                            removedExpired = true;
                            this.Entries.Dequeue();
                        }
                    }
                    return removedExpired || isWithinEntryCount; // Must remove all expired, else some extended areas will never be purged
                }
            }

            /// <summary>
            /// A query area with a deadline 5,000 ms of application time after creation; the
            /// default value has an unset area, which CleanCache tests with IsNull.
            /// </summary>
            private struct QueryEntry {
                public GeoRectangle Area;
                public Time ExpirationTime;

                private static readonly Time ExpirationDuration = Time.FromMilliseconds(5000);

                public bool IsExpired { get { return Time.ApplicationTime > this.ExpirationTime; } }
                /// <summary>
                /// Creation time, derived back from the deadline.
                /// </summary>
                public Time QueryTime { get { return (this.ExpirationTime - ExpirationDuration); } }

                public QueryEntry(GeoRectangle area) {
                    this.Area = area;
                    this.ExpirationTime = Time.ApplicationTime + ExpirationDuration;
                }
            }

            /// <summary>
            /// Live and expired query sets, matched in list order by OnSearchStarting.
            /// </summary>
            private List<QueryEntrySet> _lastQueryAreas = new List<QueryEntrySet>(10);
            private QueryEntry _lastQueryArea;
            private int _sectorsKeptCount;
            private bool _isFirstCleanup = true;
            private QueryEntrySet _lastQuerySet;

            /// <summary>
            /// keepArea of the last clean that re-marked sectors; the next re-mark happens only
            /// once keepArea no longer intersects it.
            /// </summary>
            private GeoRectangle _queryAreaDuringLastCleanup;

            /// <summary>
            /// Lazy iterator: the extended map area, converted into tree-local coordinates, comes
            /// first, then the union of each live set, newest first; expired sets are removed from
            /// the list while it is enumerated.
            /// </summary>
            private IEnumerable<GeoRectangle> GetQueryAreasToKeep(GeoRectangle activeMapArea) {
                var currentMap = AviationMap.Instance?._map;

                if (currentMap != null) {
                    GeoRectangle mapArea = currentMap.MapInfo.ExtendedGeoMbr;
                    GeoRectangle.AdjustAreaToLocalizedCoordinates(ref mapArea, this._tree.Settings.MinCoordinate);
                    activeMapArea = mapArea;
                    yield return mapArea; // Always keep what's around the map itself
                }

                for (int i = this._lastQueryAreas.Count - 1; i >= 0; i--) {
                    var set = this._lastQueryAreas[i];
                    if (set.IsExpired) {
                        // Cleanup expired entries to save time doing useless one-call
                        this._lastQueryAreas.RemoveAt(i);
                        continue;
                    }

                    yield return set.Result.Area; // keep everything around the results themselves
                }
            }
            /// <summary>
            /// Creation time of the last recorded query.
            /// </summary>
            public Time LastQueryTime => this._lastQueryArea.QueryTime;

            #endregion
        }
        #endregion
        #region Constructor & Init

        // Don't want anyone creating copy constructors
        private SectorTree() { }

        /// <summary>
        /// Order matters: the data serializer and the memory-stream flag must be set before Enable,
        /// because OpenRepositoryFile and DeserializeConfiguration read them.
        /// </summary>
        public static SectorTree<T> Create(string name, string repoFilepath, ISerializer<T> serializer, bool useMemoryStream, IDataSerializer dataSerializer = null) {
            SectorTree<T> tree = new SectorTree<T>();
            tree._Configure(name, repoFilepath, serializer);
            tree.DataSerializer = dataSerializer;
            tree._useMemoryStream = useMemoryStream;
            tree.Enable();
            return tree;
        }

        /// <summary>
        /// Only in-memory setup; the file is first opened in Enable.
        /// </summary>
        private void _Configure(string name, string repoFilepath, ISerializer<T> serializer) {

            // Set any object variables that do not require additional file activity 
            this.Name = name;
            // Gets or creates the shared file resource and registers this tree as one of its
            // users.
            this.RepositoryFile = FileResource.GetOrCreateFileResource(repoFilepath, this);
            
            this._serializer = serializer;

            this.DuplicatesLoaded.Clear();
            this.DuplicatesLoaded2.Clear();

            this._cache = new Cache(this);
        }
        /// <summary>
        /// Finds the smallest power of two at least as large as the larger side, in base units;
        /// rounding to 6 decimals absorbs floating-point error, so a side of exactly 1,024 units
        /// gives shift 10, and a side of 1,000 units (log2 ≈ 9.97) rounds up to 10 as well.
        /// </summary>
        private void _SetAdjustedBoundingArea(GeoRectangle targetBoundingArea) {
            Coordinate size = targetBoundingArea.GetSize();

            double maxSize = Math.Max(size.Latitude.Degrees, size.Longitude.Degrees);


            double lnBase = Math.Log(Coordinate1.DegreesPerBaseUnit);
            double lnVal = Math.Log(maxSize);
            double ln2 = Math.Log(2.0000000000001); // Approximation to get Ceiling-like behavior.  Math.Ceiling(Math.Log(maxSize, 2.0))
            double fsbubs = Math.Round((lnVal - lnBase) / ln2, 6);

            int fullSizeBaseUnitBitShifts = (int)fsbubs;
            if (fsbubs != fullSizeBaseUnitBitShifts) {
                fullSizeBaseUnitBitShifts = (int)Math.Ceiling(fsbubs);
            }


            this.FullSizeBaseUnitBitShifts = (byte)fullSizeBaseUnitBitShifts;
            int szBaseUnits = 1 << fullSizeBaseUnitBitShifts;
            Coordinate1 fullSizeLat = Coordinate1.FromBaseUnits(targetBoundingArea.MinCoordinate.Latitude.BaseUnits + szBaseUnits);
            Coordinate1 fullSizeLon = Coordinate1.FromBaseUnits(targetBoundingArea.MinCoordinate.Longitude.BaseUnits + szBaseUnits);
            Coordinate fullSizeCoord = new Coordinate(fullSizeLat, fullSizeLon);
            // The bounding area becomes a square of 1 << shift units per axis starting at the
            // original minimum, which can extend past the file's maximum.
            this.BoundingArea = new GeoRectangle(targetBoundingArea.MinCoordinate, fullSizeCoord);

            // Calculate sector deltas at LowestDepth
            int halfTreeDepthBits = 2 * this.Settings.MaxTreeDepth;
            size = this.BoundingArea.GetSize();
            // Each depth level takes 2 bits off the side: shift 20 with depth 5 gives leaves of 1
            // << 10 = 1,024 units.
            Coordinate1 leafLat = Coordinate1.FromBaseUnits(size.Latitude.BaseUnits >> halfTreeDepthBits);
            Coordinate1 leafLon = Coordinate1.FromBaseUnits(size.Longitude.BaseUnits >> halfTreeDepthBits);
            this.LeafSize = new Coordinate(leafLat, leafLon);
            if (leafLat.BaseUnits < 0 || leafLat.BaseUnits > 98304000) { // 98,304,000: 4 degrees * 60 * 6000   // was 800,000 units for V5 compatibility
                Log.Error("SectorTree.SetAdjustedBoundingArea - unreasonable Leaf Size: {0}, {1} => ({2}, {3})", this, size, leafLat, leafLon);
            }

            // Matches LeafSize: in the same example 20 − 10 = 10.
            this.LeafSizeBaseUnitBitShifts = (byte)(this.FullSizeBaseUnitBitShifts - halfTreeDepthBits);
        }
        #endregion
        /// <summary>
        /// Set by each OpenRepositoryFile call from a File.Exists check.
        /// </summary>
        public bool IsRepositoryFileMissing { get; private set; }

        public void Disable() {
            Lock.ExecuteChecked(this.DataLock, "SectorTree.Disable", this._Disable);
        }
        private void _Disable() {

            try {
                // Clearing the headers makes the next Headers or TopSector access reload them
                // after re-enabling.
                this.Headers = null;
                if (this._serializer.Reader != null) {
                    this._serializer.Reader.Close();
                    this._serializer.Reader.Dispose();
                    this._serializer.Reader = null;
                }
                if (this._repositoryFile != null) {
                    this._repositoryFile.Close();
                    this._repositoryFile.Dispose();
                }
                this._repositoryFile = null;
            }
            catch(Exception e) {
                Log.Error("SectorTree.Disable() - failed: {0}, {1}", this, e);
            }
            // Unloads all sectors and forgets the query history, then marks the tree corrupt so
            // searches return empty until the next Enable.
            this._cache.Clear();
            this.SetCorrupt("OnDisabled");
        }

        public void OnResourceUpdated() {
        }

        /// <summary>
        /// True only after __Enable has assigned the reader, which it does as its last step.
        /// </summary>
        public bool IsEnabled { get { return this._serializer != null && this._serializer.Reader != null; } }
        public void Enable() {
            Lock.ExecuteChecked(this.DataLock, "Enable", this._Enable);
        }
        /// <summary>
        /// Headers load immediately on the main thread; elsewhere PrepareForUse is queued for the
        /// platform's next tick.
        /// </summary>
        private void _Enable() {
            this.__Enable();
            if(CurrentState.IsMainThread) {
                this.PrepareForUse();
            }
            else {
                Platform.Instance.ExecuteOnNextTick(this.PrepareForUse);
            }
        }
        /// <summary>
        /// Reopens the file, reads the configuration, pushes the format to the serializers, saves
        /// the header offset and derives the sizes, and assigns the reader last.
        /// </summary>
        private void __Enable() {
            try {

                // A tree that is already open is disabled first so its old streams are closed.
                if(this._repositoryFile != null) { // Already enabled
                    this.Disable();
                }
                BinaryReader reader = this.OpenRepositoryFile();
                // A missing or unreadable file still gets default settings, so MaxDepth and other
                // reads of Settings work.
                if(this.IsCorrupt) {
                    this.Settings = SectorTreeSettings.DefaultSingleResolution;
                    return; // Exit before killing other stuff
                }

                if(!this.DeserializeConfiguration(reader)) {
                    if(this.RepositoryFile.Filepath.Contains("wxdata")) {
                        if (this.RepositoryFile.FileExists())
                            Utilities.Paths.TryDeleteFile(this.RepositoryFile.Filepath);
                    }
                    else {
                        FileResource.RegisterCorruptedResourceFile(this.RepositoryFile);
                    }
                    this.SetCorrupt("Failed-Enable-Config");
                    return;
                }

                // Both serializers are told the format read from the file before any sectors are
                // deserialized.
                if (this._serializer.SerializationFormat != this.SerializationFormat)
                    this._serializer.SerializationFormat = this.SerializationFormat;
                if (this.DataSerializer != null)
                    this.DataSerializer.SerializationFormat = this.SerializationFormat;
                // The reader is positioned right after the configuration, at the header table that
                // PrepareForUse reads.
                this._headerDataPosition = reader.BaseStream.Position;

                // Recomputes the square bounds and leaf sizes from the file's area; it needs
                // Settings, which were just read.
                this._SetAdjustedBoundingArea(this.BoundingArea);
                this._serializer.Reader = reader; // Allows top sector number to be used to find dependent sectors?
            }
            catch (Exception e) {
                // The file is registered as corrupted and Disable closes any open streams; the
                // exception is not rethrown.
                FileResource.RegisterCorruptedResourceFile(this.RepositoryFile);
                this.SetCorrupt("EnableException");
                this.Disable();  // Kill any file streams, etc.
                Log.Error("SectorTree.Enable() - failed with exception: {0}, {1}, {2}", this, this.RepositoryFile, e);

                // Don't re-throw since files may become corrupted by design - we will just assume tree has no data in it.
            }
        }
        /// <summary>
        /// Marks the tree corrupt when the file is missing and clears the mark when it exists, then
        /// opens the file; the returned reader is null whenever the tree ends up corrupt.
        /// </summary>
        private BinaryReader OpenRepositoryFile() {
            BinaryReader reader = null;
            this.IsRepositoryFileMissing = !File.Exists(this.RepositoryFile.Filepath);
            if(this.IsRepositoryFileMissing) {
                this.SetCorrupt("RepoFileMissing");
            }
            else {
                this.SetNonCorrupt("RepoFileFound");
            }
            try {
                if(!this.IsCorrupt) {

                    // Read-only with FileShare.None, so no other handle can open the file while
                    // this stream is held.
                    this._repositoryFile = new FileStream(this.RepositoryFile.Filepath, FileMode.Open, FileAccess.Read, FileShare.None, 1024); // too small to cause side-effect if memStream is used

                    // Only files up to this threshold are read into a MemoryStream
                    int rariyThreshold = 200000;
                    // Files of at most 200,000 bytes are read into memory in one Read call and the
                    // file stream is closed, so no file handle stays open.
                    if(this._useMemoryStream && this._repositoryFile.Length <= rariyThreshold) {
                        this._repositoryMemoryStreamData = Utilities.AllocateBytes("ST.OpenRepoFile.MemStrm", this._repositoryFile.Length);
                        this._repositoryFile.Read(this._repositoryMemoryStreamData, 0, this._repositoryMemoryStreamData.Length);
                        this._repositoryFile.Close();
                        this._repositoryFile = null;

                        this._repositoryMemoryStream = new MemoryStream(this._repositoryMemoryStreamData);
                        reader = new BinaryReader(this._repositoryMemoryStream);
                    }
                    else {
                        // Larger files, or any file when the memory stream is off, are read
                        // directly through the file stream, which stays open until Disable or
                        // Dispose.
                        reader = new BinaryReader(this._repositoryFile);

                        Utilities.ThreadSleep(10); // Be nice

                        // SEVERE ERROR we shouldn't allow corrupt to be set to false when we can't even open a file.
                        if (this.IsCorrupt) {
                            Log.Warn("SectorTree, flagged as corrupted, when it shouldn't be: {0}", this);
                            this.SetNonCorrupt("OpeningRepoFile");
                        }
                    }
                }
                else {
                    // Missing files log a warning, while a corrupt flag on an existing file logs
                    // an error.
                    if(this.IsRepositoryFileMissing) Log.WarnLimited("SectorTree.OnConstruct() - File missing: {0}, {1}", this.RepositoryFile, this);
                    else Log.ErrorLimited("SectorTree.OnConstruct() - File corrupted: {0}, {1}", this.RepositoryFile, this);
                }
            }
            catch(Exception e) {
                this.SetCorrupt("OpenRepo-Exception");
                FileResource.RegisterCorruptedResourceFile(this.RepositoryFile);
                Log.Error("SectorTree.OpenRepositoryFile() - failed with exception: {0}, {1}, {2}", this.RepositoryFile, this, e);
            }
            return reader;
        }
        /// <summary>
        /// Finalizer path: runs the same locked cleanup as an explicit Dispose.
        /// </summary>
        ~SectorTree() {
            this.Dispose(); // Will not get called if this object is not handled by the GC
        }

        /// <summary>
        /// Diagnostics report fixed text instead of real content.
        /// </summary>
        object SectorTreeRegistry.ISectorTreeDiagnostics.ContentSummary => "<No Content Summary in Release Mode>";
        object SectorTreeRegistry.ISectorTreeDiagnostics.LastSearchStatistics => "<No Search Statistics in Release Mode>";

        /// <summary>
        /// Offset of the header table in the repository stream, saved by __Enable.
        /// </summary>
        private long _headerDataPosition;  // Need for quick reset when we need to reload the headers only
        /// <summary>
        /// Reads in file order: a ushort format, the bounding area through its validating setter,
        /// the settings with a fallback to single-resolution defaults, then the data serializer's
        /// own block when one is set.
        /// </summary>
        private bool DeserializeConfiguration(BinaryReader reader) {
            this.SerializationFormat = reader.ReadUInt16();
            this.BoundingArea = GeoRectangle.Deserialize(reader);
            this.Settings = SectorTreeSettings.Deserialize(reader);
            if (this.Settings == null)
                this.Settings = SectorTreeSettings.DefaultSingleResolution;
            if (this.DataSerializer != null)
                this.DataSerializer.Deserialize(reader);
            return true;
        }

        /// <summary>
        /// A loaded duplicate item together with its bounding area, which _AddDuplicatesInArea
        /// tests against the areas being kept.
        /// </summary>
        public struct DuplicateEntry {
            public T Item;
            public GeoRectangle BoundingArea;
        }
    }
}
