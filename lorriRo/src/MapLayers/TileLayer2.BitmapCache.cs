/*
 * Keeps a fixed-size cache of decoded chart tile images, each stored in a numbered block of one
 * platform memory manager, and fills it either from local chart container files or through
 * streamed downloads. BitmapGet looks up a tile by a key built from the chart and tile names. On a
 * miss it asks PurgeCache for an entry to recycle, builds a new Item that takes over that entry's
 * TileData block, and starts either a synchronous local decode or an asynchronous download. One
 * download fetches a file holding a 2 by 2 group of tiles, and _2OnBitmapLoadedOnline decodes
 * every item waiting on it, retrying failures or marking them. BitmapGet, PurgeCache and
 * RegisterBCI work under LockObject, and Initialize must run first because it creates the memory
 * manager and the special Loading and Empty tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static lorriRo.Platform;
using Utilities = lorriRo.Utilities;
using SkiaSharp;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        public class BitmapCache
        {
            /// <summary>
            /// Number of cache slots. ItemCache's block array and the memory manager are sized from
            /// it, and block numbers MAX_CACHED_BITMAPS to MAX_CACHED_BITMAPS + 2 are kept for the
            /// Loading, LoadingFail and Empty tiles, which is why Initialize asks for
            /// MAX_CACHED_BITMAPS + 3 blocks.
            /// </summary>
            public static int MAX_CACHED_BITMAPS = Constants.IsCompactLayout ? 100 : 120;
            /// <summary>
            /// Count above which RegisterBCI logs and validates the cache. RegisterBCI raises it to
            /// each new high count, so the warning fires once per new peak rather than on every
            /// registration.
            /// </summary>
            public static int MaxCacheWarningThreshold = Constants.IsCompactLayout ? 100 : 120;
            public static int MAX_LOADING_QUEUE = 15;
            public static DateTime LoaderThreadSeemsLockedNow = DateTime.MaxValue;

            /// <summary>
            /// Fills the conversion table used by GetCacheFilename. The digits '0' to '9' (from
            /// character code 48) and the letters 'a' to 'f' (from 97) each map to the even
            /// character at or below them, with offset 0 for the even one and 1 for the odd one;
            /// for example '7' maps to '6' with offset 1, and 'b' maps to 'a' with offset 1.
            /// </summary>
            static BitmapCache()
            {
                _SetConversionChars(48, 0, '0', '0', '2', '2', '4', '4', '6', '6', '8', '8');
                _SetConversionChars(97, 0, 'a', 'a', 'c', 'c', 'e', 'e');
            }

            /// <summary>
            /// This class is a faster dictionary for looking up info on indexes we've already loaded.
            /// </summary>
            public class ItemCache
            {
                /// <summary>
                /// Returns whichever Item currently owns the given block number. Because Remove
                /// only drops the key, this slot can still hold an item that is no longer in the
                /// key lookup.
                /// </summary>
                public Item this[int index]
                {
                    get { return _loadedCache[index]; }
                }

                /// <summary>
                /// Counts keyed entries only. Block slots are overwritten but never cleared here,
                /// so this can be lower than the number of filled slots, which is what lets a
                /// purged block be reused.
                /// </summary>
                public int Count { get { return _loadedCacheLookup.Count; } }

                /// <summary>
                /// When every slot is keyed, the block array is returned directly. Otherwise only
                /// keyed items are returned, so items purged but still sitting in a slot are left
                /// out of purge scans.
                /// </summary>
                public IEnumerable<Item> GetAll()
                {
                    if (this.Count == MAX_CACHED_BITMAPS)
                        return _loadedCache;

                    return _loadedCacheLookup.Values;
                }

                /// <summary>
                /// The block array is indexed by TileData block number and the dictionary by
                /// FilenameKey; RegisterBCI keeps both pointing at the same item for each live
                /// tile.
                /// </summary>
                Item[] _loadedCache = new Item[BitmapCache.MAX_CACHED_BITMAPS];
                Dictionary<string, Item> _loadedCacheLookup = new Dictionary<string, Item>(MAX_CACHED_BITMAPS);

                public bool TryGetValue(string key, out Item value)
                {
                    return _loadedCacheLookup.TryGetValue(key, out value);
                }

                /// <summary>
                /// Finds keyed items that no longer own the slot named by their BitmapBlockNum and
                /// logs each one. A stale key is dropped only when a full scan of the array finds
                /// the item in no slot, which restores the rule that every keyed item owns its
                /// block slot.
                /// </summary>
                public void Validate()
                {
                    var invalids = new List<(Item,Item)>();
                    foreach (var kvp in _loadedCacheLookup)
                    {
                        Item bci = _loadedCache[kvp.Value.BitmapBlockNum];
                        if (bci != kvp.Value)
                            invalids.Add((kvp.Value, bci));
                    }

                    if( invalids.Count > 0)
                    {
                        foreach(var ep in invalids)
                        {
                            Log.CodingError("TileLayer2.cache Tile no longer in Cache!: {0}", ep.Item1);
                            bool found = false;
                            foreach(var iv2 in _loadedCache)
                            {
                                if (iv2 == ep.Item1)
                                {
                                    found = true;
                                    Log.CodingError("Found it - this is NOT EXPECTED!: {0}", iv2);
                                    break;
                                }
                            }

                            if (!found)
                                _loadedCacheLookup.Remove(ep.Item1.FilenameKey);
                        }
                    }

                }

                /// <summary>
                /// Puts bci into its block slot and under its key, after disposing the item it
                /// replaces. The old key is removed only if it still maps to oldBCI, so a different
                /// item registered under the same key is kept. Takes LockObject first and then the
                /// old item's data lock.
                /// </summary>
                public void RegisterBCI(Item bci, Item oldBCI)
                {
                    lock (BitmapCache.LockObject)
                    {
                        if (oldBCI != null)
                        {
                            lock (oldBCI.LockObj)
                            {
                                if (_loadedCacheLookup.TryGetValue(oldBCI.FilenameKey, out Item current) && current == oldBCI)
                                    _loadedCacheLookup.Remove(oldBCI.FilenameKey);
                                oldBCI.Dispose("Replaced");
                            }
                        }

                        _loadedCache[bci.BitmapBlockNum] = bci;
                        _loadedCacheLookup[bci.FilenameKey] = bci;

                        // Exceeding the threshold raises it to the new count so the log fires once
                        // per peak, and Validate then drops keys whose items lost their slots.
                        if (_loadedCacheLookup.Count > MaxCacheWarningThreshold)
                        {
                            MaxCacheWarningThreshold = _loadedCacheLookup.Count;
                            Log.CodingError("Too many Tiles in Cache: {0}, {1}", MaxCacheWarningThreshold, bci);

                            Validate();
                        }
                    }
                }

                /// <summary>
                /// Drops only the key. The block slot keeps pointing at the item until a new owner
                /// registers there, so CheckIsValid stays true and PurgeCache can hand the block
                /// out again.
                /// </summary>
                public void Remove(Item bci)
                {
                    _loadedCacheLookup.Remove(bci.FilenameKey);
                }
            }

            /// <summary>
            /// Groups every Item waiting on one streamed cache file. BitmapItems[j] is paired with
            /// SubIndices[j], the item's position in that file's index, and the two lists are
            /// always added to and removed from together. LoadBitmapOnline appends to a pending
            /// request for the same file instead of starting a second download.
            /// </summary>
            private class RequestData : StreamingManager.IIsLoading
            {
                public string Contents { get { return BitmapItem?.Filename; } }
                public string Path { get; private set; }
                /// <summary>
                /// The first item stands for the whole request in Contents and Priority.
                /// </summary>
                public Item BitmapItem { get { return BitmapItems[0]; } }
                public List<ushort> SubIndices = new List<ushort>();
                public List<Item> BitmapItems = new List<Item>();
                public CondoFile.BinFileIndex CondoFile;

                /// <summary>
                /// True while any grouped item is still Loading. _2OnBitmapLoadedOnline uses a
                /// false result to ignore a delivery whose items were all purged or finished.
                /// Setting it switches every item between Loading and NotLoaded.
                /// </summary>
                public bool IsLoading
                {
                    get
                    {
                        foreach (var loadItem in BitmapItems)
                        {
                            if (loadItem.IsLoading)
                                return true;
                        }

                        return false;
                    }
                    set
                    {
                        BCI_Status s = value ? BCI_Status.Loading : BCI_Status.NotLoaded;
                        foreach (var loadItem in BitmapItems)
                        {
                            loadItem.Status = s;
                        }
                    }
                }

                public void SetStatus(BCI_Status status)
                {
                    foreach (var loadItem in BitmapItems)
                    {
                        loadItem.Status = status;
                    }

                }

                /// <summary>
                /// Items marked in the current layer frame score 1,000,000,000, items last marked
                /// before the previous frame score 0, and all others score 500,000,000, with
                /// LastRenderFrame added; for example PriorityFrame 42 with LayerRenderCount 42 and
                /// LastRenderFrame 40 gives 1,000,000,040.
                /// </summary>
                public int Priority
                {
                    get
                    {
                        return
                            (BitmapItem.PriorityFrame < TileLayer2.PrevLayerRenderCount ? 0 :
                            (BitmapItem.PriorityFrame == TileLayer2.LayerRenderCount ? 1000000000 : 500000000)) + BitmapItem.LastRenderFrame;
                    }
                }

                public RequestData(string path, Item firstItem)
                {
                    this.Path = path;
                    this.BitmapItems.Add(firstItem);
                }

                public override string ToString()
                {
                    return "DownloadReq[" + Path + ", " + BitmapItems?.ToString() + ", " + CondoFile?.ToString() + "]";
                }
            }

            /// <summary>
            /// A cache entry for one tile.  It doesn't hold the image data itself; it points to a TileData
            /// whose memory block is handed over from the entry it replaces.
            /// </summary>
            public class Item
            {
                public bool IsLoading { get { return Status == BCI_Status.Loading; } }
                public bool IsLoaded { get { return Status == BCI_Status.Loaded; } }
                /// <summary>
                /// Relies on the enum order: LoadedEmpty, LoadFailed and Disposed all count as
                /// empty, so PurgeFailedLoads reclaims entries in any of the three.
                /// </summary>
                public bool IsEmpty { get { return Status >= BCI_Status.LoadedEmpty; } }

                /// <summary>
                /// Only marks the item. Its TileData block is left in place, because the next Item
                /// built over this one through PurgeCache takes the block over.
                /// </summary>
                public void Dispose(string reason)
                {
                    Status = BCI_Status.Disposed;
                    HasElevations = false;
                }
                
                public Time LoadingTimeElapsed
                {
                    // Measured from the moment Status became Loading. The Status setter clears the
                    // start time on leaving Loading, so this reads zero whenever no load is
                    // running.
                    get { return _LoadStartTime.Milliseconds != 0 ? (Time.ApplicationTime - _LoadStartTime) : Time.Zero; }
                }

                /// <summary>
                /// The block belongs to the TileData, so when the data is handed to a new item the
                /// block number goes with it.
                /// </summary>
                public int BitmapBlockNum { get { return Data.BitmapBlockNum; } }

                public object LockObj { get { return this.Data.LockObj; } }

                public TileData Data { get { return _data; } }
                public bool IsDisposed { get { return Status == BCI_Status.Disposed; } }

                /// <summary>
                /// Set by the renderer to the current layer frame for tiles inside the inner
                /// priority area, and to 0 otherwise; read by RequestData.Priority.
                /// </summary>
                public int PriorityFrame = 0;
                BCI_Status _Status = BCI_Status.NotLoaded;
                public Time _LoadStartTime = Time.Zero;
                public GeoRectangle GeoArea;
                public CondoFile.BinFileIndex CondoFile;
                public string Filename;
                TileData _data = null;
                public bool HasElevations = false;
                public string FilenameKey;
                /// <summary>
                /// MinElev, ElevSpan and MaxElevP1200 are overwritten by GenImg when elevations are
                /// written into the tile; these starting values apply until then.
                /// </summary>
                public float MinElev = 0f;
                public float ElevSpan = 4000f;  // just a default
                public Altitude MaxElevP1200 = Altitude.FromFeet(5200);


                /// <summary>
                /// Starts at the map's current render count and is refreshed on every BitmapGet.
                /// PurgeCache evicts the entries with the lowest value, and PurgeItem sets it to -1
                /// so a purged item is oldest in any later scan.
                /// </summary>
                public int LastRenderFrame = AviationMap.Instance.RenderGisMapCount;

                /// <summary>
                /// Assigning the current value does nothing, so repeated Loading assignments do not
                /// restart the clock. Leaving Loading clears the start time, and entering Loading
                /// clears HasElevations so elevations are regenerated for the new image before
                /// restarting the clock.
                /// </summary>
                public BCI_Status Status
                {
                    get { return _Status; }
                    set
                    {
                        if (_Status == value) return;
                        if (_Status == BCI_Status.Loading) _LoadStartTime = Time.Zero;
                        _Status = value;
                        if (_Status == BCI_Status.Loading)
                        {
                            if (this.HasElevations)
                                this.HasElevations = false;

                            _LoadStartTime = Time.ApplicationTime;
                        }
                    }
                }

                /// <summary>
                /// This is set when the tile image changes, and indicates that the renderable needs to be regenerated.
                /// </summary>
                internal bool _isRenderableDirty = true;

                /// <summary>
                /// Remembers one failed TransferImage. The first failure serves the Empty tile and
                /// retries on the next call; a second failure replaces this item's renderable with
                /// the Empty tile's.
                /// </summary>
                bool _isRenderableFaulty = false;
                TileRenderable _renderable;
                public int DarkenFactor = 0;

                private Item() { }

                /// <summary>
                /// Given an entry returned by PurgeCache, this item takes over that entry's
                /// TileData through SetOwner. Given null, TileData.CreateAndAttach is passed the
                /// current keyed count, for example 5 when five tiles are cached, which while the
                /// cache is still filling is the next unused slot.
                /// </summary>
                public Item(Item replacedBCI, CondoFile.BinFileIndex condoFile, string filename, string filenameKey, int darkenFactor, GeoRectangle area)
                {
                    CondoFile = condoFile;
                    Filename = filename;
                    FilenameKey = filenameKey;
                    DarkenFactor = darkenFactor;
                    GeoArea = area;

                    if (replacedBCI != null)
                    {
                        replacedBCI.Data.SetOwner(this, TileLayer2.BitmapCache._loadedCache);
                    }
                    else
                    {
                        _ = TileData.CreateAndAttach(this, _loadedCache.Count, TileLayer2.BitmapCache._loadedCache);
                    }

                    _isRenderableDirty = true;
                }

                /// <summary>
                /// True only while this item still owns its block slot. PurgeCache uses it to skip
                /// purged items whose block has already been given to another item.
                /// </summary>
                public bool CheckIsValid()
                {
                    return TileLayer2.BitmapCache._loadedCache[BitmapBlockNum] == this;
                }


                public override string ToString()
                {
                    // Special tiles have no chart file, which is how they are told apart here.
                    if (CondoFile == null)
                        return "Special-BCI[" + Filename + "]";

                    if (IsLoading) return "Loading-BCI[" + CondoFile.CondoFilename.Filepath + " : " + Filename + ", " + LoadingTimeElapsed.ToString() + " msec]";
                    if (IsLoaded) return "LOADED-BCI[" + CondoFile.CondoFilename.Filepath + " : " + Filename + ", " + IsLoaded.ToString() + "]";
                    return "???-BCI[" + CondoFile.CondoFilename.Filepath + " : " + Filename + ", " + Data?.ToString() + "]: " + Status.ToString();
                }

                /// <summary>
                /// Creates the renderable on first use and copies the image into it again only when
                /// drawing and the image is marked dirty. The dirty flag is cleared before the
                /// copy, so a successful copy happens once per image change.
                /// </summary>
                public TileRenderable GetRenderable(bool forRendering)
                {
                    if (_renderable == null)
                    {
                        _renderable = TileRenderable.GetOrCreate();
                    }

                    if (forRendering && _isRenderableDirty)
                    {
                        _isRenderableDirty = false;
                        if (!_renderable.TransferImage(this, GeoArea, MaxElevP1200))
                        {
                            if (!_isRenderableFaulty)
                            {
                                _isRenderableFaulty = true;
                                _isRenderableDirty = true;
                                // The flag is set dirty again so the next call retries the
                                // transfer, while this frame shows the Empty tile.
                                return TileData.EmptyTile.GetRenderable(true);
                            }

                            _renderable = TileData.EmptyTile.GetRenderable(true);
                        }
                    }
                    return _renderable;
                }


                /// <summary>
                /// This returns either the image for rendering, or a placeholder image if it isn't done loading yet.
                /// </summary>
                public TileRenderable CurrentRenderable
                {
                    get
                    {
                        if (IsLoaded)
                            return GetRenderable(true);

                        if (IsLoading)
                            return TileData.LoadingTile.GetRenderable(true);

                        // Any other status, including NotLoaded, LoadedEmpty, LoadFailed and
                        // Disposed, shows the Empty tile.
                        return TileData.EmptyTile.GetRenderable(true);
                    }
                }

                /// <summary>
                /// The new owner inherits the old owner's renderable object so it can be reused,
                /// and the cache registration happens while the data's lock is held. A null cache
                /// attaches the data and skips registration.
                /// </summary>
                public void SetTileDataAndRegisterBCI(Item oldOwner, TileData data, ItemCache loadedCache)
                {
                    lock(data.LockObj) 
                    { 
                        _renderable = oldOwner != null ? oldOwner._renderable : null;
                        _data = data;
                        if (loadedCache == null) return;
                        loadedCache.RegisterBCI(this, oldOwner);
                    }
                }

                /// <summary>
                /// This is used to load special bitmaps - e.g., "Loading..." and "Empty".
                /// </summary>
                public static Item CreateSpecial(string name, Func<string, Bitmap, int, Bitmaps.Bitbank> loadImgMethod, int blockNum)
                {
                    // Loads the JPG named after the tile from the images folder and lets the
                    // supplied method copy its pixels into the given block.
                    Bitmap newB = Bitmaps.LoadFromFile(Constants.ImagesDir + name + ".JPG");
                    Bitmaps.Bitbank bb = loadImgMethod(name, newB, blockNum);
                    return CreateSpecial(name, bb, blockNum);
                }

                public static Item CreateSpecial(string name, Bitmaps.Bitbank bb, int blockNum)
                {
                    // Special items get no chart file and are not registered in ItemCache here, so
                    // cache purges never reach them.
                    Item bitmapCacheItem = new Item() { Filename = name, FilenameKey = name };
                    TileData.CreateSpecial(bitmapCacheItem, blockNum, bb);
                    return bitmapCacheItem;
                }
            }

            /// <summary>
            /// Shared by all tiles; Item's constructor and CheckIsValid read it directly.
            /// </summary>
            private static ItemCache _loadedCache = new ItemCache();
            public delegate void NewBitmapsLoadedEventHandler(int count);
            public static event NewBitmapsLoadedEventHandler NewBitmapsLoaded;
            public static bool IsDebug(string name) { return false; }
            public static bool IsDebug(Item bci) { return IsDebug(bci.FilenameKey); }
            public static void Debug() { }

            /// <summary>
            /// Number of int entries at the start of each streamed cache file: four tile start
            /// offsets plus an end offset, so entry n+1 minus entry n is tile n's length.
            /// </summary>
            const int IndexCount = 5;

            public static nint GetBlockPointer(int blockNum)
            {
                return _memoryManager.GetBlockPointer(blockNum);
            }

            /// <summary>
            /// Must run before any tile is requested. Each block holds one ImageDim by ImageDim
            /// image plus an elevation array of ImageDim rows, each row holding ImageDim/16 + 1
            /// four-byte values; with ImageDim 258 that is 258 rows of 17 values, or 17,544 bytes
            /// added to the image size.
            /// </summary>
            public static void Initialize(string loadingBitmapFilename)
            {
                Lock.Execute(LockObject, "TileLayer.BMC.Init", () =>
                {
                    uint size = (uint)(Bitmaps.PixelFormatByteSize * ImageDim * ImageDim);
                    const uint elevWidth = (ImageDim / 16) + 1;
                    const uint elevHeight = ImageDim;
                    const uint elevBytesPerPixel = 4u;
                    uint elevArraySize = elevHeight * (elevWidth * elevBytesPerPixel);
                    size += elevArraySize;

                    // The three blocks after the cache slots hold the special tiles.
                    _memoryManager = new Platform.MemoryManager(size, MAX_CACHED_BITMAPS + 3);

                    _LoadLoadingTiles();

                    // The Empty tile sits in the last block, after the two loading tiles. It is
                    // built once here, while the loading tiles are rebuilt whenever night mode
                    // changes.
                    int blockNum = MAX_CACHED_BITMAPS + 2;
                    TileData.EmptyTile = Item.CreateSpecial("Empty", LoadEmptyBitmap("Empty", new Bitmap(1, 1), blockNum), blockNum);

                    // _PrepareToRender calls Initialize only while IsInitialized is false, so
                    // these handlers are attached once.
                    CurrentState.IsNightModeChanged += _LoadLoadingTiles;
                    StreamingManager.Instance.IsInternetConnected_Changed += _SetDefaultTile;

                    IsInitialized = true;
                }, 300);
            }

            /// <summary>
            /// Rebuilds the Loading and LoadingFail tiles in their fixed blocks, overwriting
            /// earlier copies, records which night setting they were made for, and picks the
            /// current placeholder.
            /// </summary>
            private static void _LoadLoadingTiles()
            {
                TileData.AreLoadingTilesNightMode = CurrentState.IsNightMode;

                int blockNum = MAX_CACHED_BITMAPS;
                TileData.LoadingTileNormal = Item.CreateSpecial("Loading", LoadBBBitmap, blockNum);

                blockNum = MAX_CACHED_BITMAPS + 1;
                TileData.LoadingTileDisabled = Item.CreateSpecial("LoadingFail", LoadEmptyBitmap, blockNum);

                _SetDefaultTile(StreamingManager.Instance.IsInternetConnected);
            }

            /// <summary>
            /// Shows the LoadingFail image as the placeholder while StreamingManager reports no
            /// internet connection, and the normal Loading image otherwise.
            /// </summary>
            private static void _SetDefaultTile(bool hasConnection)
            {
                TileData.LoadingTile = !StreamingManager.Instance.IsInternetConnected ? TileData.LoadingTileDisabled : TileData.LoadingTileNormal;
            }

            /// <summary>
            /// Candidates from the last least-recently-rendered scan; all of them were tied at the
            /// frame stored in _nextToPurgeRenderFrame. Later misses drain this queue before a new
            /// scan is made.
            /// </summary>
            private static Queue<Item> _nextToPurge = new Queue<Item>();
            private static List<Item> _nextToPurgeTemp = new List<Item>();
            private static int _nextToPurgeRenderFrame = 0;

            /// <summary>
            /// Returns an entry whose block can be reused, or null while the cache still has free
            /// blocks. The order of preference is: items explicitly purged (newest first), then
            /// queued candidates not rendered since the scan, then the result of a fresh scan.
            /// </summary>
            private static Item PurgeCache()
            {
                // Items purged explicitly are reused first
                List<Item> purges = _purgedItems;
                lock (purges)
                {
                    // Items are taken from the end. One whose block already has a new owner is
                    // discarded, and the next one is tried.
                    while (purges.Count > 0)
                    {
                        int index = purges.Count - 1;
                        Item bci = purges[index];
                        purges.RemoveAt(index);
                        if (bci.CheckIsValid())
                            return bci;
                    }

                }

                lock (LockObject)
                {
                    while (_nextToPurge.Count > 0)
                    {
                        Item bitmapCacheItem = _nextToPurge.Dequeue();
                        // An entry rendered after the scan frame is dropped from the queue unless
                        // it was disposed meanwhile, so a tile that came back into view is not
                        // evicted.
                        if (bitmapCacheItem.LastRenderFrame > _nextToPurgeRenderFrame && !bitmapCacheItem.IsDisposed)
                            continue;

                        // If we get here, we found a Purgable item
                        if (_loadedCache[bitmapCacheItem.BitmapBlockNum] == bitmapCacheItem)
                            return bitmapCacheItem;

                        // A queued item that lost its slot without being disposed is logged and
                        // skipped.
                        if( !bitmapCacheItem.IsDisposed)
                            Log.CodingError("TileLayer2.Item - purged from cache without being disposed: {0}", bitmapCacheItem);
                    }

                    // Below capacity, returning null makes the new Item take a fresh block.
                    if (_loadedCache.Count < MAX_CACHED_BITMAPS)
                        return null;

                    // Find the least-recently rendered items in the Cache
                    int lastRenderFrame = int.MaxValue;
                    _nextToPurgeTemp.Clear();
                    _nextToPurgeRenderFrame = int.MinValue;
                    // Collects every entry tied for the lowest LastRenderFrame; for example frames
                    // 7, 3, 3, 9 yield the two entries at frame 3, and 3 is recorded as the scan
                    // frame.
                    foreach (var bci in _loadedCache.GetAll())
                    {
                        if (bci.LastRenderFrame == lastRenderFrame)
                        {
                            _nextToPurgeTemp.Add(bci);
                            continue;
                        }
                        if (bci.LastRenderFrame < lastRenderFrame)
                        {
                            lastRenderFrame = bci.LastRenderFrame;
                            _nextToPurgeTemp.Clear();
                            _nextToPurgeTemp.Add(bci);
                            _nextToPurgeRenderFrame = lastRenderFrame;
                        }
                    }

                    if (_nextToPurgeTemp.Count == 0)
                    {
                        Log.CodingError("TileLayer2.PurgeCache() - failed to find something to purge.");
                        return null;
                    }
                    foreach (var bci in _nextToPurgeTemp)
                    {
                        _nextToPurge.Enqueue(bci);

                    }
                    _nextToPurgeTemp.Clear();

                    // The first tied entry is returned now, and the rest stay queued for the next
                    // misses.
                    var ret = _nextToPurge.Dequeue();
                    if (ret == null)
                    {
                        Log.CodingError("PurgeCache() - failed to purge anything.");
                    }

                    return ret;
                }


            }

            /// <summary>
            /// Items disposed by PurgeItem, reused before any other candidate. Access is guarded by
            /// locking the list itself.
            /// </summary>
            private static List<Item> _purgedItems = new List<Item>();
            private static Time s_TimeToPurgeFailedLoads;

            /// <summary>
            /// This purges items that are disposed, empty, or whose load has not completed after 12 seconds.
            /// It runs at most once every 3 seconds.
            /// </summary>
            public static void PurgeFailedLoads()
            {
                if (Time.ApplicationTime < s_TimeToPurgeFailedLoads)
                    return;

                // The next run is scheduled before scanning, so the 3-second gap holds whether or
                // not anything is purged.
                s_TimeToPurgeFailedLoads = Time.ApplicationTime + Time.FromSeconds(3);

                List <Item> purges = null;
                lock (LockObject)
                {
                    foreach (var bci in _loadedCache.GetAll())
                    {
                        // Collects disposed entries, entries still Loading after 12 seconds, and
                        // entries that are empty or failed. LoadingTimeElapsed reads zero for any
                        // status other than Loading.
                        if (bci.IsDisposed || bci.LoadingTimeElapsed.Milliseconds > 12000 || bci.IsEmpty)
                        {
                            if (purges == null)
                                purges = new List<Item>();
                            purges.Add(bci);
                        }
                    }

                    if( purges != null )
                    {
                        Log.Warn("BitmapCache.Purge() - items failed to download: {0}", purges.Count);
                        // Purged entries go to _purgedItems, so the next cache misses reuse their
                        // blocks first.
                        foreach (var bci in purges)
                        {
                            PurgeItem("FailedLoad", bci);
                        }
                        return;
                    }
                }
 
            }

            /// <summary>
            /// Locks the item's data and then the purge list. It disposes the item, queues it for
            /// reuse and drops its key. The block slot still points at the item, so CheckIsValid
            /// stays true until PurgeCache hands the block to a new item.
            /// </summary>
            public static void PurgeItem(string reason, Item bci)
            {
                lock (bci.LockObj)
                {
                    lock (_purgedItems)
                    {
                        // -1 is below any real render frame, so the item is the oldest in any
                        // later scan.
                        bci.LastRenderFrame = -1;
                        bci.Dispose(reason);
                        _purgedItems.Add(bci); // next time PurgeCache is called, it will use this item
                        _loadedCache.Remove(bci);
                    }
                }
            }

            /// <summary>
            /// Returns the cache entry for one tile, creating it and starting its load on a miss.
            /// isCached is left as passed on a hit and set false on a miss. A local tile is decoded
            /// before this returns, while a streamed tile comes back in the Loading state and is
            /// drawn with the placeholder.
            /// </summary>
            public static Item BitmapGet(CondoFile.BinFileIndex condoFile, string filename,
                ref bool isCached, int darkenFactor, GeoRectangle area)
            {
                bool wasCached = isCached;
                Item bci = null;

                lock (LockObject)
                {
                    // Night tiles (nonzero darken factor) get a '-' prefix so day and night copies
                    // are cached apart; for example chart X, tile "10203" at night gives the key
                    // "-X10203".
                    string filenameKey = ((darkenFactor == 0) ? "" : "-") + condoFile.CondoFilename.Filename + filename;
                    if (!_loadedCache.TryGetValue(filenameKey, out bci))
                    {
                        // PurgeCache runs before the new item is built, so the item either takes
                        // over a recycled block or, given null, a fresh one.
                        bci = new Item(PurgeCache(), condoFile, filename, filenameKey, darkenFactor, area);

                        if (_loadedCache.Count > MAX_CACHED_BITMAPS)
                        {
                            Log.CodingError("Too many TileLayer2.BCI's in cache: {0} > {1}", _loadedCache.Count, MAX_CACHED_BITMAPS);
                            _loadedCache.Validate();
                        }

                        if (condoFile.FileInfos.Length != 0)
                        {
                            // We can load directly from the Condo file because it is a local file.
                            LoadBitmapFromCondoFile(bci, condoFile, filename, bci.BitmapBlockNum, bci.DarkenFactor);
                        }
                        else
                        {
                            // The condo file is not local, so the bitmap is streamed from the server.
                            // It loads asynchronously, so for now it is shown with the "Loading" bitmap.
                            bool isFirstLoad = false;
                            string curCondo = condoFile.CondoFilename.Filename;
                            // _lastCondoNotLocal skips the set lookup for consecutive tiles of the
                            // same chart, and _CondosNotLocal makes the warning log once per
                            // chart.
                            if (curCondo != _lastCondoNotLocal)
                            {
                                if (!_CondosNotLocal.Contains(curCondo))
                                {
                                    isFirstLoad = true;
                                    _CondosNotLocal.Add(curCondo);

                                    if (StreamingManager.Instance.IsInternetConnected && !StreamingManager.IsDisabled)
                                        Log.Warn("CondoFile Not Local - Must be Streamed: {0}", curCondo);
                                    else
                                        Log.Warn("CondoFile Not Local - Streaming OFF: {0}:{1}, {2}", StreamingManager.Instance.IsInternetConnected, StreamingManager.IsDisabled, curCondo);
                                }

                                _lastCondoNotLocal = curCondo;
                            }

                            // Marked Loading before the request is made, so the item shows the
                            // placeholder and RequestData.IsLoading is true when the delivery
                            // arrives.
                            bci.Status = BCI_Status.Loading;

                            // Cleared before the request, so the wait below only ends on a
                            // delivery made after this point.
                            s_IsNextBitmapLoadedOnline = false;
                            LoadBitmapOnline(bci, condoFile, filename);

                            // For the first tile of a newly seen streamed chart, the caller waits
                            // up to 20 ms in 1 ms sleeps for a delivery callback, while LockObject
                            // is still held.
                            if (isFirstLoad)
                            {
                                Time _maxDelay = Time.ApplicationTime + Time.FromMilliseconds(20);
                                while (Time.ApplicationTime < _maxDelay && !s_IsNextBitmapLoadedOnline)
                                    Utilities.ThreadSleep(1);
                            }
                        }

                        wasCached = false;
                    }

                    // Every lookup, hit or miss, marks the entry as rendered in the current map
                    // frame, which keeps it out of the next purge scan.
                    bci.LastRenderFrame = AviationMap.Instance.RenderGisMapCount;
                }

                isCached = wasCached;
                return bci;
            }

            static bool _areElevationsReady = false;
            /// <summary>
            /// Latches true once the elevation service returns a level-0 map; after that the
            /// service is not asked again.
            /// </summary>
            internal static bool _AreElevationsReady()
            {
                if (_areElevationsReady)
                    return true;

                if (lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, false).LevelOfDetail == 0)
                    _areElevationsReady = true;

                return _areElevationsReady;
            }


            /// <summary>
            /// Tests only the border pixels (top and bottom rows, then left and right columns) for
            /// near-pure magenta: red and blue above 251 and green below 4. Corner pixels are
            /// tested twice, and rows are addressed Width pixels apart.
            /// </summary>
            private static unsafe bool _HasTransparentPixels(Bitmaps.Bitbank bb )
            {
                var ptr = (UInt32*)bb.pBits;

                UInt32* basePtr = ptr;
                
                int w = bb.Width;
                int h = bb.Height;

                // For example, a 4 by 3 image gives 2*3 + 2*4 = 14 offsets.
                int ptCount = 2 * bb.Height + 2 * bb.Width;

                int[] offsets = new int[ptCount];

                // Top row offsets
                int idx = 0;
                for (int x = 0; x < w; x++)
                    offsets[idx++] = x;

                // Bottom row offsets
                int bottom = (h - 1) * w;
                for (int x = 0; x < w; x++)
                    offsets[idx++] = bottom + x;

                // Left col offsets
                for (int i = 0; i < h; i++)
                    offsets[idx++] = i * w;

                // right col offsets
                var right = w - 1;
                for (int i = 0; i < h; i++)
                    offsets[idx++] = right + i * w;

                for (int o = 0; o < ptCount; o++)
                {
                    idx = offsets[o];

                    UInt32 c = basePtr[idx];
                    UInt32 red = (c >> 16) & 0xFF;
                    UInt32 green = (c >> 8) & 0xFF;
                    UInt32 blue = (c >> 0) & 0xFF;

                    if (red > 251 && blue > 251 && green < 4)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Turns magenta-like pixels into opaque magenta (the transparent color), and then also marks the
            /// pinkish pixels next to such areas as magenta.
            /// </summary>
            private static unsafe void _SetTransparentPixels(Bitmaps.Bitbank bb, byte* tb)
            {
                var ptr = (UInt32*)bb.pBits;
                int pixDim = Bitmaps.PixelFormatByteSize;

                UInt32 * basePtr = ptr;
                int w = bb.Width;
                int h = bb.Height;
                UInt32 c;

                // Pixels to skip at the end of each row to reach the next row start; for example a
                // pitch of 1040 bytes with 4-byte pixels and width 258 gives 2.
                int offset = bb.Pitch / pixDim - w;
                // Row width of the block map tb, one cell per 4 by 4 pixel block plus a border
                // cell on each side; 258 pixels give 3 + 64 = 67 cells. The border lets the second
                // pass read neighbours of edge blocks without range checks.
                int iW = 3 + (w >> 2);

                for (int y = 0; y < h; y++)
                {
                    // Start of this pixel row's block row in tb, shifted by one row and one column
                    // for the border.
                    int tby = iW * (1 + (y >> 2)) + 1;
                    for (int x = 0; x < w; x++)
                    {
                        c = *basePtr;
                        UInt32 red = (c >> 16) & 0xFF;
                        UInt32 green = (c >> 8) & 0xFF;
                        UInt32 blue = (c >> 0) & 0xFF;

                        // A pixel counts as magenta when green is below 120 and both red and blue
                        // exceed green by more than 80. For example (200, 100, 190) qualifies, but
                        // (200, 130, 250) does not; each match also marks its 4 by 4 block in tb.
                        if (green < 120)
                        {
                            var thresh = 80 + green;
                            if (red > thresh && blue > thresh)
                            {
                                *basePtr = 0xFFFF00FF; // opaque magenta
                                tb[tby + (x >> 2)] = 1;
                            }
                        }

                        basePtr++;
                    }
                    basePtr += offset;
                }

                // The second pass widens magenta areas. A remaining pinkish pixel becomes magenta
                // when any block in the 3 by 3 neighbourhood of its own 4 by 4 block was marked in
                // the first pass.
                basePtr = ptr;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        c = *basePtr;
                        if (c != 0xFFFF00FF)
                        {
                            // Here the value named red is taken from bits 8 to 15 and the one
                            // named green from bits 16 to 23. The test needs the bits 8 to 15
                            // value below 220 and the other two channels above it by 30, 25 or 20
                            // as it rises; for example 150 requires both others above 175.
                            UInt32 red = (c >> 8) & 0xFF;
                            UInt32 green = (c >> 16) & 0xFF;
                            UInt32 blue = (c >> 0) & 0xFF;

                            if (red < 220)
                            {
                                UInt32 add = (UInt32)(red < 120 ? 30 : red < 200 ? 25 : 20);
                                uint thresh = red + add;

                                if (green > thresh && blue > thresh)
                                {
                                    int bX = 1 + (x >> 2);
                                    int bY = 1 + (y >> 2);
                                    for (int dY = -1; dY <= 1; dY++)
                                    {
                                        int pY = iW * (bY + dY) + bX;

                                        for (int dX = -1; dX <= 1; dX++)
                                        {
                                            if (tb[pY + dX] != 0)
                                            {
                                                *basePtr = 0xFFFF00FF; // opaque magenta
                                                // Setting dX and dY to 2 ends both neighbour loops
                                                // once a marked block is found.
                                                dX = 2;
                                                dY = 2;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        basePtr++;
                    }
                    basePtr += offset;
                }
            }

            /// <summary>
            /// Expands a run-length coded mask into 2-bit values packed 16 to a uint, lowest bits
            /// first. A byte with both top bits set carries three literal values, highest pair
            /// first; any other byte repeats its low 2 bits (c &gt;&gt; 2) + 1 times, so 0x0D
            /// writes the value 1 four times. Only complete 32-bit words are written to
            /// formattedPtr.
            /// </summary>
            public static unsafe uint* LoadCompressedMaskTo2bppFormat(byte[] compressed, int compressedLength, int width, int height, IntPtr formattedPtr)
            {
                uint * ptrFormatted = (uint*)formattedPtr;

                int i = 0;
                uint tempBuffer = 0;
                int bufferCount = 0;
                for (int compressedIdx = 0; compressedIdx < compressedLength; compressedIdx++)
                {
                    byte c = compressed[compressedIdx];

                    if ((c & 0xC0) == 0xC0)
                    {
                        for (int j = 2; j >= 0; j--)
                        {
                            tempBuffer |= (uint)(((c >> (j * 2)) & 0x3) << bufferCount);
                            bufferCount += 2;
                            if (bufferCount >= 32)
                            {
                                ptrFormatted[i++] = tempBuffer;
                                tempBuffer = 0;
                                bufferCount = 0;
                            }
                        }
                    }
                    else
                    {
                        int repeat = (c >> 2) + 1;
                        uint val = (uint)(c & 0x3);
                        while (repeat > 0)
                        {
                            tempBuffer |= (val << bufferCount);
                            bufferCount += 2;
                            if (bufferCount >= 32)
                            {
                                ptrFormatted[i++] = tempBuffer;
                                tempBuffer = 0;
                                bufferCount = 0;
                            }
                            repeat--;
                        }
                    }
                }

                return ptrFormatted;
            }

            /// <summary>
            /// Download callback. After the decode work it raises the flag that BitmapGet waits on
            /// for a newly streamed chart.
            /// </summary>
            private static void _OnBitmapLoadedOnline(StreamingManager.DownloadRequest req)
            {
                _2OnBitmapLoadedOnline(req, out var rd);
                s_IsNextBitmapLoadedOnline = true;
            }

            /// <summary>
            /// Reused for every delivery under s_LockStream. The 20-byte array holds the five int
            /// entries of a cache file's index, and the reader over it is created once.
            /// </summary>
            private static int[] s_Indices = new int[IndexCount];
            private static byte[] s_IndicesBytes = new byte[20];
            private static MemoryStream s_IndicesStream = null;
            private static BinaryReader s_IndicesReader = null;
            private static object s_LockStream = new object();

            /// <summary>
            /// Decodes every item still waiting on one downloaded cache file. Under s_LockStream it
            /// reads the file's index and then, for each pending item, reads that item's slice and
            /// decodes it into the item's block. Decode failures on live items are retried by
            /// resubmitting the request trimmed to just those items; once the request runs out of
            /// tries, the whole request is marked LoadFailed.
            /// </summary>
            private static void _2OnBitmapLoadedOnline(StreamingManager.DownloadRequest req, out RequestData rd)
            {
                rd = req.Data as RequestData;
          
                if (!rd.IsLoading)
                    return; // it was purged before it was finished being delivered

                int dataLength;
                string cachePath = req.CachePath;


                List<Item> retryItems = null;

                lock (s_LockStream)
                {
                    FileStream fs = null;
                    // A not-found response leaves fs null, and each pending item is then marked
                    // LoadedEmpty further down.
                    if (!req.IsNotFound)
                        fs = new FileStream(cachePath, FileMode.Open);

                    try
                    {
                        if (fs != null)
                        {
                            // Each cache file starts with an index of the positions of the bitmaps it holds.
                            fs.Read(s_IndicesBytes, 0, IndexCount * sizeof(int));
                            if (s_IndicesStream == null)
                            {
                                s_IndicesStream = new MemoryStream(s_IndicesBytes);
                                s_IndicesReader = new BinaryReader(s_IndicesStream);
                            }
                            s_IndicesReader.BaseStream.Position = 0;
                            // For example, entries 20, 9000, 17500, 26000, 33000 make sub index 2
                            // start at byte 17500 with a length of 8500.
                            for (int n = 0; n < IndexCount; n++)
                                s_Indices[n] = s_IndicesReader.ReadInt32();
                        }
                        // Walks the item and sub-index pairs from the end. Items already Loaded
                        // are skipped, which matters when a retried request is delivered again.
                        for (int j = rd.SubIndices.Count - 1; j >= 0; j--)
                        {
                            ushort subIndex = rd.SubIndices[j];
                            Item bci = rd.BitmapItems[j];
                            if (!bci.IsLoaded)
                            {
                                int fsPosition = s_Indices[subIndex];
                                dataLength = s_Indices[subIndex+1] - fsPosition;

                                MemoryStream ms = null;
                                if (fs != null)
                                {
                                    ms = _StreamFromFile(fs, fsPosition, dataLength, ref s_Buffer2);

                                    try
                                    {
                                        // A false result on a live item queues it for retry;
                                        // disposed items are left out because their block may
                                        // belong to another tile.
                                        if (!_LoadBitmapFromStream(bci, ms, dataLength, bci.BitmapBlockNum, s_Buffer2, rd.CondoFile, bci.DarkenFactor))
                                        {
                                            if (!bci.IsDisposed)
                                            {
                                                if (retryItems == null)
                                                    retryItems = new List<Item>(4);
                                                retryItems.Add(bci);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("TileLayer.OnBitmapLoadedOnline() - exception: {0}, {1}", rd, e);
                                        ms = null;
                                    }

                                    // Normal flow continues with the next item here. Only an
                                    // exception, which clears ms, with a positive length goes on
                                    // to the cache-file deletion below.
                                    if (ms != null || dataLength <= 0)
                                        continue;

                                    // We have failed to load a bitmap from the cached condo file (which isn't normal)
                                    // We assume that this means the cachefile has been corrupted, so we delete it.
                                    if (cachePath.StartsWith(StreamingManager.BaseCachePath))
                                    {
                                        // The file is closed before being deleted. The method then
                                        // returns at once, skipping the remaining items and the
                                        // retry step.
                                        fs.Dispose();
                                        fs = null;
                                        Utilities.Paths.TryDeleteFile(cachePath);
                                    }

                                    return;
                                }

                                // Reached only when there is no file (fs is null), because every
                                // path with a file either continues or returns above.
                                bci.Status = BCI_Status.LoadedEmpty;
                            }
                        }

                    }
                    finally
                    {
                        if (fs != null)
                            fs.Dispose();
                    }
                }
                

                if( retryItems != null)
                {
                    // If IncrementTries allows another try, the request keeps only the failed,
                    // still-live items and their sub indices, removed together from the end so the
                    // two lists stay aligned, and is submitted again.
                    if (req.IncrementTries())
                    {
                        for(int rd_idx = rd.BitmapItems.Count-1; rd_idx >= 0; rd_idx--)
                        {
                            var bci = rd.BitmapItems[rd_idx];
                            if (!retryItems.Contains(bci) || bci.IsDisposed)
                            {
                                rd.BitmapItems.RemoveAt(rd_idx);
                                rd.SubIndices.RemoveAt(rd_idx);
                            }
                        }

                        StreamingManager.Instance.SubmitRequest(req, "RETRY-callback");
                        return;
                    }

                    rd.SetStatus(BCI_Status.LoadFailed);
                }
            }

            public static Platform.MemoryManager _memoryManager;

            /// <summary>
            /// This is a cache of the condo file indexes, keyed by the chart's file name.
            /// </summary>
            private static Dictionary<string, CondoFile.BinFileIndex> _CondoFiles = new Dictionary<string, CondoFile.BinFileIndex>();

            public static bool IsInitialized = false;
            private static bool _pauseLoading = false;
            public static object LockObject = new object();

            /// <summary>
            /// Writes consecutive entries from startIndex, with the offset alternating 0, 1, 0, ...
            /// starting from firstOffset.
            /// </summary>
            private static void _SetConversionChars(int startIndex, int firstOffset, params char[] chars)
            {
                int index = startIndex;
                int offset = firstOffset;
                foreach (char c in chars)
                {
                    ConversionEntry ce = default(ConversionEntry);
                    ce.Char = c;
                    ce.Offset = (UInt16)offset;
                    offset = (offset + 1) % 2;
                    s_Conversion[index++] = ce;
                }
            }

            private struct ConversionEntry
            {
                public char Char;
                public UInt16 Offset;
            }
            /// <summary>
            /// Indexed by character code. Only digits and 'a' to 'f' are filled; any other
            /// character reads a default entry with the char '\0' and offset 0.
            /// </summary>
            private static ConversionEntry[] s_Conversion = new ConversionEntry[128];
            /// <summary>
            /// Reused by every GetCacheFilename call, which clears it first.
            /// </summary>
            private static StringBuilder s_ConvSB = new StringBuilder(IndexCount);

            /// <summary>
            /// Maps a tile name to the cache file holding a 2 by 2 block of tiles. For example
            /// "1020b" becomes "1020a" with sub index 1 (odd row), and "1030a" also becomes "1020a"
            /// with sub index 2 (odd column).
            /// </summary>
            public static string GetCacheFilename(string filename, out UInt16 subIndex)
            {
                subIndex = 0;

                s_ConvSB.Length = 0;
                s_ConvSB.Append(filename[0]);
                s_ConvSB.Append(filename[1]);
                // The third character is the low hex digit of the column. An odd digit is rounded
                // down and adds 2 to the sub index; for example "10303" becomes "10202" with sub
                // index 3.
                ConversionEntry ce = s_Conversion[filename[2]];
                s_ConvSB.Append(ce.Char);
                subIndex += (UInt16)(ce.Offset * 2);

                s_ConvSB.Append(filename[3]);
                // The fifth character is the low hex digit of the row, and an odd digit adds 1.
                // Names must therefore have at least five characters in this layout.
                ce = s_Conversion[filename[4]];
                s_ConvSB.Append(ce.Char);
                subIndex += ce.Offset;

                return s_ConvSB.ToString();
            }


            private static bool s_IsNextBitmapLoadedOnline = false;

            private static string _lastCondoNotLocal;
            private static HashSet<string> _CondosNotLocal = new HashSet<string>();

            public static void LoadBitmapOnline(Item ci, CondoFile.BinFileIndex condoFile, string filename)
            {
                // The cache file holds several bitmaps; the sub index tells which one is ours
                UInt16 subIndex;
                string cacheFilename = GetCacheFilename(filename, out subIndex);

                // Requests are keyed by the chart's relative path plus the shared file name, so
                // the four tiles of one 2 by 2 group meet in a single pending request.
                string bmpName = condoFile.RelativePath + cacheFilename;

                RequestData rd;

                // If there is an existing match to our request, we don't need to make a new request,
                // we just piggy back off that one.
                var existing = StreamingManager.Instance.FindExistingMatch(bmpName);
                if (existing != null)
                {
                    rd = existing.Data as RequestData;
                    rd.SubIndices.Add(subIndex);
                    rd.BitmapItems.Add(ci);
                    return;
                }

                rd = new RequestData(bmpName, ci);
                rd.SubIndices.Add(subIndex);

                rd.CondoFile = condoFile;

                StreamingManager.Instance.SubmitRequest(bmpName, condoFile.RelativePath, _OnBitmapLoadedOnline, rd);
            }

            /// <summary>
            /// Caches chart index objects by the chart's combined file name. A failed Initialize is
            /// not cached, so the next call for that chart tries again.
            /// </summary>
            public static CondoFile.BinFileIndex GetCondoFile(ChartInfoM chartInfo)
            {
                string condoRawPath = chartInfo.ComboFilename;
                CondoFile.BinFileIndex condoFile = null;
                if (!_CondoFiles.ContainsKey(condoRawPath))
                {
                    condoFile = new CondoFile.BinFileIndex();
                    if (!condoFile.Initialize(chartInfo))
                    {
                        condoFile = null;
                    }
                    else
                        _CondoFiles.Add(condoRawPath, condoFile);
                }
                else
                    condoFile = _CondoFiles[condoRawPath];

                return condoFile;
            }

            /// <summary>
            /// Shared read buffer for streamed tiles. _StreamFromFile grows it, and s_LockStream
            /// guards its use.
            /// </summary>
            static byte[] s_Buffer2 = null;

            /// <summary>
            /// Reads length bytes at startPos into the shared buffer and wraps the whole buffer in
            /// a stream, so callers must carry the length themselves. Returns null for a negative
            /// start, a length of zero or less, or a refused size.
            /// </summary>
            private static MemoryStream _StreamFromFile(FileStream fs, int startPos, int length, ref byte[] buffer)
            {

                MemoryStream ms = null;

                if (startPos >= 0 && length > 0)
                {
                    // Starts at 210,000 bytes. A larger tile grows it to length + 100, and lengths
                    // above 9,999,999 are refused.
                    if (buffer == null)
                        buffer = new byte[210000];

                    if (length > buffer.Length)
                    {
                        Log.Error("TileLayer2.GetSharedBuffer() - initial buffer wasn't large enough: {0} => {1}", buffer.Length, length);
                        try
                        {
                            if (length > 9999999)
                            {
                                Log.Error("TileLayer2.GetSharedBuffer() - requested buffer too large; stream corrupted?: {0}", length);
                                return null;
                            }

                            buffer = new byte[length + 100];
                        }
                        catch (Exception e)
                        {
                            Log.Error("TileLayer2.GetSharedBuffer() - error requesting bigger buffer: {0}, {1}", length, e);
                            return null;
                        }
                    }

                    fs.Seek(startPos, SeekOrigin.Begin);
                    fs.Read(buffer, 0, length);

                    ms = new MemoryStream(buffer);
                }

                return ms;
            }

            /// <summary>
            /// Loads the requested bitmap 'filename' from the local condoFile into the item's image block.
            /// </summary>
            public static bool LoadBitmapFromCondoFile(Item bitmapCacheItem, CondoFile.BinFileIndex condoFile, string filename, int bitmapBlockNum, int darkenFactor)
            {
                return _LoadBitmapFromCondoFile(bitmapCacheItem, condoFile, filename, bitmapBlockNum, darkenFactor);
            }

            private static bool _LoadBitmapFromCondoFile(Item bitmapCacheItem, CondoFile.BinFileIndex condoFile, string filename, int bitmapBlockNum, int darkenFactor)
            {
                byte[] buffer = null;

                // buffer starts null and GetFile supplies it by reference along with dataLength.
                // The decoder reads those bytes, and the stream is only checked for null and then
                // closed.
                var ms = condoFile.GetFile(filename, ref buffer, out var dataLength, out var tinyJpgBytes, out var hasImage);

                return _LoadBitmapFromStream(bitmapCacheItem, ms, dataLength, bitmapBlockNum, buffer, condoFile, darkenFactor);
            }

            /// <summary>
            /// Decodes JPEG bytes straight into the item's block under s_LockStream. A disposed
            /// item is left untouched, a null stream marks the tile LoadedEmpty, and a decode
            /// failure marks it LoadFailed. Returns true only when the item ends in the Loaded
            /// state.
            /// </summary>
            private static bool _LoadBitmapFromStream(Item bitmapCacheItem, MemoryStream ms, int dataLength, int bitmapBlockNum, byte[] bytes, CondoFile.BinFileIndex condoFile, int darkenFactor)
            {
                lock (s_LockStream)
                {
                    if (bitmapCacheItem.IsDisposed)
                        return false;


                    var td = bitmapCacheItem.Data;

                    if (ms == null)
                    {
                        bitmapCacheItem.Status = BCI_Status.LoadedEmpty;
                        return false;
                    }

                    try {
                        int width = 0, height = 0, pitch = 0;
                        if (ImageUtility.JpegDecode(bytes, dataLength, td.PixPtr, ref width, ref height, ref pitch) == 0)
                        {
                            // Width, height and pitch come from the decoder, so a tile smaller
                            // than ImageDim is recorded at its real size, which GenImg and the
                            // renderer scale for.
                            td.Configure(width, height, pitch);
                            bitmapCacheItem._isRenderableDirty = true;
                            bitmapCacheItem.Status = BCI_Status.Loaded;
                        }
                        else
                        {
                            bitmapCacheItem.Status = BCI_Status.LoadFailed;
                            Log.WarnLimited("TileLayer.LoadBitmapCondoFile() - ImageUtility.JpegDecode() failed, but not sure why: {0}, {1}", bitmapCacheItem, condoFile);
                        }

                        return bitmapCacheItem.IsLoaded;
                    }
                    finally
                    {

                        ms.Close();
                        ms.Dispose();
                    }
                }
            }

            /// <summary>
            /// These are used to initialize the special bitmaps that don't come from chart files.
            /// </summary>
            private static Bitmaps.Bitbank LoadBBBitmap(byte[] bitmapBytes, int width, int height, int pitch, int bitmapBlockNum)
            {
                Bitmaps.Bitbank bb = default(Bitmaps.Bitbank);
                bb.Width = width;
                bb.Height = height;
                bb.Pitch = pitch;
                bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;
                // Copies pitch times height bytes into the block and keeps the block's address as
                // the pixel pointer.
                bb.pBits = _memoryManager.CopyToBlock(bitmapBytes, bitmapBlockNum, bb.Pitch * bb.Height);
                return bb;
            }


            /// <summary>
            /// Draws the bitmap into a new one in Bitmaps.PixelFormat before copying, so the block
            /// holds pixels in the same format as decoded tiles. Used for the Loading tile.
            /// </summary>
            private static Bitmaps.Bitbank LoadBBBitmap(string name, Bitmap newB, int bitmapBlockNum)
            {
                Bitmap converted = Bitmaps.Create(name, newB.Width, newB.Height, Bitmaps.PixelFormat, false);

                using (var g = Graphics.FromImage(converted))
                {
                    g.DrawImage(newB, 0, 0, newB.Width, newB.Height, true);
                    g.Flush();
                }

                BitmapData imgData = converted.LockBits(new System.Drawing.Rectangle(0, 0, converted.Width, converted.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

                Bitmaps.Bitbank bb = default(Bitmaps.Bitbank);
                bb.Width = converted.Width;
                bb.Height = converted.Height;
                bb.Pitch = imgData.Stride;
                bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;
                bb.pBits = _memoryManager.CopyToBlock(imgData.Scan0, bitmapBlockNum, bb.Pitch * bb.Height);
                converted.UnlockBits(imgData);

                converted.Dispose(); // no longer needed, the pixels were copied to the memory block
                return bb;
            }

            /// <summary>
            /// Used for the Empty and LoadingFail tiles. It copies width times pixel-size bytes per
            /// row from the bitmap's Skia pixels, or from a new blank Skia bitmap when it has none,
            /// and then disposes the source; the Empty tile comes from a 1 by 1 bitmap.
            /// </summary>
            private static Bitmaps.Bitbank LoadEmptyBitmap(string name, Bitmap newB, int bitmapBlockNum)
            {
                Bitmaps.Bitbank bb = default(Bitmaps.Bitbank);
                bb.Width = newB.Width;
                bb.Height = newB.Height;
                bb.Pitch = newB.Width * Bitmaps.PixelFormatByteSize;
                bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                SkiaSharp.SKBitmap sbmp = newB._sbitmap ?? Bitmap._CreateSKBitmap(newB.Width, newB.Height, SkiaSharp.SKAlphaType.Unpremul);
                bb.pBits = _memoryManager.CopyToBlock(sbmp.GetPixels(), bitmapBlockNum, bb.Pitch * bb.Height);
                newB.Dispose();
                return bb;
            }
        }
    }
}
