/*
 * Streams map data files from a server into a local disk cache and hands each finished request
 * back to its owner through a callback. Callers queue DownloadRequest objects with SubmitRequest.
 * One manager thread repeatedly swaps out the queued list, trims and sorts it by priority, and
 * gives one request to each idle DownloadThread, whose _WebClient writes the file through a
 * temporary ".stream" file. Finished requests either call back at once or pass through
 * _downloadsCompleted and _readyRequests to ResubmitRequests, which runs before the next map
 * render. The request lists are shared across these threads under ListLock, a second thread polls
 * internet connectivity, and the manager dispatches nothing until _RefreshGtjs has succeeded.
 */
namespace lorriRo
{
    using lorriRo.Application;
    using lorriRo.Forms;
    using lorriRo.MapLayers;
    using lorriRo.Updating;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Request lists, in pipeline order: Requests (queued), _nextRequests (the batch being
    /// dispatched), _downloadsInProgress, _downloadsCompleted and _readyRequests. AllRequests walks
    /// them in this order, and Instance is the one object that runs the dispatch loop.
    /// </summary>
    public class StreamingManager
    {
        public const double SimulatedDownloadSpeedMbps = 2.0;
        public const double MsecPerByte = 0.005;
        private const int MaxRequestChunk = 12;
        /// <summary>
        /// Cap on a dispatch batch: when more requests than this are queued and the batch is
        /// trimmed, the lowest-priority excess is dropped and its owners see IsLoading cleared.
        /// </summary>
        private const int MaxRequestTotal = 400;
        /// <summary>
        /// High-water mark of dispatched priority. It rises at once but is lowered only when no
        /// request in any list still reaches it, and ResubmitRequests asks for a redraw only for
        /// cached requests at or above it.
        /// </summary>
        private int _highestPriority;
        private Thread _thread;
        private bool _isInternetConnected;
        /// <summary>
        /// Deadline for the next connectivity poll; the next field holds its earliest allowed
        /// value, and a failed download pulls the deadline back to that value so the poll runs
        /// sooner.
        /// </summary>
        private static Time s_TimeForNextInternetConnectionCheck;
        private static Time s_MinTimeForNextInternetConnectionCheck;
        /// <summary>
        /// Public queue that SubmitRequest fills. The manager thread swaps it with _nextRequests
        /// under ListLock instead of copying, so new submissions never land in the batch being
        /// dispatched.
        /// </summary>
        public List<DownloadRequest> Requests = new List<DownloadRequest>();
        private List<DownloadRequest> _nextRequests = new List<DownloadRequest>();
        private List<DownloadRequest> _pendingRequests = new List<DownloadRequest>();
        /// <summary>
        /// Total bytes of all files found under BaseCachePath when the manager thread starts.
        /// </summary>
        private int _cacheSize;
        private static string s_StreamingURL;
        private static string s_StreamingReleasePath;
        /// <summary>
        /// Base folders already checked against the server CRC during this run; IsCacheValid
        /// reports a folder as needing validation only while it is absent here.
        /// </summary>
        private Dictionary<string, bool> _cacheValid = new Dictionary<string, bool>();
        /// <summary>
        /// Set once the loading tile has been swapped; until then the swap is attempted again on
        /// every loop pass.
        /// </summary>
        private static bool s_WasLoadingTileSet = false;
        /// <summary>
        /// Idle downloaders. A worker leaves the queue when the manager dequeues it for a request
        /// and returns in _OnRequestDone; access is locked on the queue itself, not on ListLock.
        /// </summary>
        private static Queue<DownloadThread> _inactiveDownloadThreads;
        /// <summary>
        /// Created at type initialization, so the constructor's two threads start the first time
        /// the class is used.
        /// </summary>
        public static StreamingManager Instance = new StreamingManager();
        public static string BaseSimulatedServerPath;
        public static string BaseCachePath = (Constants.BaseDataDir + "cache/");
        private bool _baseURLRefreshed;
        private bool _gtjRefreshed;
        private Time _timeToRetryGTJ;
        /// <summary>
        /// Completed downloads waiting for ResubmitRequests to run on the map's before-render hook.
        /// </summary>
        private static List<DownloadRequest> _readyRequests = new List<DownloadRequest>();
        /// <summary>
        /// Guards the request lists. AllRequests holds it for as long as its caller keeps
        /// enumerating.
        /// </summary>
        public static object ListLock = new object();
        /// <summary>
        /// Time after which the streaming banner may be cleared once all lists are empty; zero
        /// until the first network download sets it.
        /// </summary>
        private static Time s_TimeToExpiredStreamingMsg = Time.Zero;
        private static List<DownloadRequest> _downloadsInProgress = new List<DownloadRequest>();
        private static List<DownloadRequest> _downloadsCompleted = new List<DownloadRequest>();
        /// <summary>
        /// Together with the next field, keeps at most one ResubmitRequests hook and one delayed
        /// SetMapChanged pending at a time.
        /// </summary>
        private bool _isResubmitQueued;
        private bool _isSetMapChangedQueued;
        private static byte[] s_Buffer;

        /// <summary>
        /// Starts the "StreamingMgr" dispatch thread and the "CheckInternet" polling thread; a
        /// failure to start them is logged, not rethrown.
        /// </summary>
        public StreamingManager()
        {
            try
            {
                _thread = ThreadHandler.CreateThread("StreamingMgr", new Action(_DownloadThread));
                _thread.Start();
                ThreadHandler.CreateThread("CheckInternet", new Action(_CheckInternetConnection)).Start();
            }
            catch (Exception exception)
            {
                Log.Error("StreamingManager() - failed to initialize: {0}", new object[] { exception });
            }
        }

        /// <summary>
        /// Only creates the cache root; the manager threads were already started when Instance was
        /// created.
        /// </summary>
        public static void EnsureInitialized()
        {
            Utilities.Paths.EnsureDirectoryExists(BaseCachePath);
            Log.Info("StreamingManager.Initialized()", new object[0]);
        }

        /// <summary>
        /// Returns false while Instance is null or while the gtj sync has not yet succeeded; see
        /// _RefreshGtjs.
        /// </summary>
        public static bool RefreshGTJ()
        {
            return ((Instance != null) && Instance._RefreshGtjs());
        }

        /// <summary>
        /// Latches true the first time Manifest.DataURL is non-null and never checks again.
        /// Dispatch, cache validation and every download worker wait on this.
        /// </summary>
        private bool _RefreshBaseURL()
        {
            if (!_baseURLRefreshed)
            {
                if (Manifest.DataURL == null)
                {
                    return false;
                }
                _baseURLRefreshed = true;
            }
            return true;
        }

        /// <summary>
        /// Syncs the local "_gtj/" cache folder with the server, once per run. It downloads the
        /// server's CRC file and compares it with the cached CRC. Only on a mismatch does it
        /// download gtj.zip, empty the folder, move the zip in and unzip it, then write the new CRC
        /// and notify TileLayer2. Returns true only after success; any failure returns false and
        /// leaves _gtjRefreshed unset, so a later call tries again.
        /// </summary>
        private bool _RefreshGtjs()
        {
            if (_gtjRefreshed)
            {
                return true;
            }
            if (!_RefreshBaseURL())
            {
                return false;
            }
            // Throttle: after an attempt, further calls return false until _timeToRetryGTJ has
            // passed.
            if (Time.ApplicationTime < _timeToRetryGTJ)
            {
                return false;
            }
            // The first attempt, with the retry time still zero, schedules the next try 3 s later;
            // every later attempt waits 7 s.
            int seconds = (_timeToRetryGTJ.Milliseconds == 0L) ? 3 : 7;
            _timeToRetryGTJ = Time.ApplicationTime + Time.FromSeconds(seconds);
            string name = iCRC.BinName;
            string gtjFolder = "_gtj/";
            string serverPath = StreamingReleasePath + gtjFolder + name;
            string url = Manifest.ConvertToGetAspxUrl(BaseStreamingURL, serverPath);
            string tempCrcPath = Constants.TempDir + name;
            if (!Downloader.DownloadFile(url, tempCrcPath, null))
            {
                Log.WarnLimited("RefreshGTJ() - failed to download CRC from server...", new object[0]);
                return false;
            }
            // The CRC is read back from the temp folder it was just downloaded into, and the temp
            // file is removed before the result is checked.
            iCRC crc = iCRC.DeserializeFromPath(Constants.TempDir);
            Utilities.Paths.TryDeleteFile(Constants.TempDir + name);
            if (crc.IsNull == true)
            {
                Log.ErrorLimited("RefreshGTJ() - failed to get valid CRC from server", new object[0]);
                return false;
            }
            string pathInfo = BaseCachePath + gtjFolder;
            // Matching CRCs skip the zip entirely and go straight to marking the refresh done.
            if (iCRC.DeserializeFromPath(pathInfo).Value != crc.Value)
            {
                Utilities.Paths.EnsureDirectoryExists(pathInfo);
                string zipName = "gtj.zip";
                string zipPath = pathInfo + zipName;
                string tempZipPath = Constants.TempDir + zipName;
                serverPath = StreamingReleasePath + gtjFolder + zipName;
                if (!Downloader.DownloadFile(Manifest.ConvertToGetAspxUrl(BaseStreamingURL, serverPath), tempZipPath, null))
                {
                    return false;
                }
                // Clears the folder, including the old CRC and any old zip, before the new zip is
                // moved in and unpacked.
                Utilities.Paths.TryDeleteDirectoryContents(pathInfo);
                Utilities.Paths.TryDeleteFile(zipPath);
                // The move and the unzip run while holding TileLayer2.GtjLock, so other code that
                // locks it cannot run between them.
                lock (TileLayer2.GtjLock)
                {
                    if (!Utilities.Paths.FileExists(tempZipPath))
                    {
                        Log.WarnLimited("RefreshGTJs() - failed to download zip file to temp: {0}", new object[] { tempZipPath });
                        return false;
                    }
                    try
                    {
                        File.Move(tempZipPath, zipPath);
                    }
                    catch (Exception exception)
                    {
                        Log.ErrorLimited("RefreshGTJs() - exception copying zip file from temp: {0} => {1}, {2}", new object[] { tempZipPath, zipPath, exception });
                        return false;
                    }
                    if (!File.Exists(zipPath))
                    {
                        Log.WarnLimited("RefreshGTJs() - failed to move zip file from temp: {0} => {1}", new object[] { tempZipPath, zipPath });
                        return false;
                    }
                    if (!Updater.UnzipToFolder(zipPath, pathInfo, null))
                    {
                        Log.WarnLimited("RefreshGtjs() - failed to unzip: {0} => {1}", new object[] { zipPath, pathInfo });
                        return false;
                    }
                }
                // The CRC is written only after a successful unzip. The clear above removed the
                // old CRC, so if any step fails the CRCs still differ and the next attempt repeats
                // the update.
                crc.SerializeToPath(pathInfo);
                crc.SerializeToText(pathInfo);
                TileLayer2.OnMapDataUpdated();
            }
            _gtjRefreshed = true;
            return true;
        }

        /// <summary>
        /// Body of the "StreamingMgr" thread. It measures the cache, blocks until _RefreshGtjs
        /// succeeds and creates three downloaders. Then, until shutdown, each pass clears an
        /// expired banner, updates IsDisabled and the loading tile, dispatches queued requests to
        /// idle downloaders, and hands completed downloads to ResubmitRequests.
        /// </summary>
        private void _DownloadThread()
        {
            try
            {
                Action action = null;
                _cacheSize = _FindFolderContentsSize(new DirectoryInfo(BaseCachePath));
                // Nothing is dispatched until the gtj sync succeeds. Between attempts the thread
                // sleeps 0x1b58 (7000), on top of _RefreshGtjs's own retry throttle.
                while (!_RefreshGtjs())
                {
                    Utilities.ThreadSleep(0x1b58);
                }
                // Raises the default per-host HTTP connection limit to 6, above the three download
                // workers created next.
                ServicePointManager.DefaultConnectionLimit = 6;
                _inactiveDownloadThreads = new Queue<DownloadThread>(3);
                for (int i = 0; i < 3; i++)
                {
                    DownloadThread item = new DownloadThread(i);
                    _inactiveDownloadThreads.Enqueue(item);
                }
                while (CurrentState.App.IsShuttingDown == false)
                {
                    // The banner is cleared only when it shows a streaming message, its expiry
                    // time has passed, and Requests, _nextRequests, _readyRequests and
                    // _downloadsCompleted are all empty.
                    if ((((s_TimeToExpiredStreamingMsg.Milliseconds != 0L) && (this.Requests.Count == 0)) && ((_nextRequests.Count == 0) && (_readyRequests.Count == 0))) && ((_downloadsCompleted.Count == 0) && (CurrentState.App.Banner.HasStreamingMsg && (Time.ApplicationTime > s_TimeToExpiredStreamingMsg))))
                    {
                        CurrentState.App.Banner.SetStreamingMessage(null);
                    }
                    bool isDisabled = IsDisabled;
                    // Streaming is disabled while in flight, except in demo mode. Queued requests
                    // whose file is not on disk then get IsNotFound and an immediate callback
                    // instead of a download.
                    IsDisabled = FlightPhaseManager.Instance.IsInFlight && !DemoController.IsActive;
                    // The loading tile is chosen on the first pass and again whenever IsDisabled
                    // flips. Because the comparison at nullable1 != zero is lifted, a missing tile
                    // (null) also passes; only a tile whose pixel pointer is zero defers the swap
                    // to a later pass.
                    if (!s_WasLoadingTileSet || (IsDisabled != isDisabled))
                    {
                        IntPtr? pixPtr;
                        TileLayer2.BitmapCache.Item loadingTile = TileLayer2.TileData.LoadingTile;
                        if (loadingTile == null)
                        {
                            pixPtr = null;
                        }
                        else
                        {
                            pixPtr = new IntPtr?(loadingTile.Data.PixPtr);
                        }
                        IntPtr? nullable1 = pixPtr;
                        IntPtr zero = IntPtr.Zero;
                        if (nullable1 != zero)
                        {
                            s_WasLoadingTileSet = true;
                            if (IsDisabled)
                            {
                                TileLayer2.TileData.LoadingTile = TileLayer2.TileData.LoadingTileDisabled;
                            }
                            else
                            {
                                TileLayer2.TileData.LoadingTile = TileLayer2.TileData.LoadingTileNormal;
                            }
                        }
                    }
                    // Dispatch step. With no idle downloader it sleeps for 20 and starts the pass
                    // over, before touching any list.
                    if (this.Requests.Count > 0)
                    {
                        int idleThreadCount = _inactiveDownloadThreads.Count;
                        if (idleThreadCount == 0)
                        {
                            Utilities.ThreadSleep(20);
                            continue;
                        }
                        // Under ListLock the cleared _nextRequests becomes the new empty Requests
                        // and the old Requests becomes this batch, so SubmitRequest calls made
                        // from now on land in the new list.
                        lock (ListLock)
                        {
                            _nextRequests.Clear();
                            List<DownloadRequest> previousRequests = this.Requests;
                            this.Requests = _nextRequests;
                            _nextRequests = previousRequests;
                        }
                        // With more requests than idle workers, the batch is sorted ascending by
                        // priority and then by sequence number, so the highest priorities end up
                        // at the tail that stays for dispatch.
                        if (_nextRequests.Count > idleThreadCount)
                        {
                            lock (ListLock)
                            {
                                _nextRequests.Sort();
                                // Requests beyond MaxRequestTotal are dropped from the front of
                                // the sorted list, the lowest priorities. Those entries get
                                // IsLoading cleared, so their owners no longer count them as
                                // loading. Example: 410 queued, 3 idle threads: droppedCount = 10,
                                // count = 407; sorted indexes 0 to 9 are marked not loading, 10 to
                                // 406 go back to Requests, and the last 3 stay for dispatch.
                                int droppedCount = _nextRequests.Count - MaxRequestTotal;
                                int count = _nextRequests.Count - idleThreadCount;
                                if (droppedCount > 0)
                                {
                                    for (int j = 0; j < droppedCount; j++)
                                    {
                                        _nextRequests[j].Data.IsLoading = false;
                                    }
                                }
                                else
                                {
                                    droppedCount = 0;
                                }
                                for (int i = droppedCount; i < count; i++)
                                {
                                    _AddRequest(_nextRequests[i]);
                                }
                                // This removes the dropped and re-queued entries together, leaving
                                // exactly idleThreadCount requests, one for each idle download thread.
                                _nextRequests.RemoveRange(0, count);
                            }
                        }
                        try
                        {
                            // Updates the high-water mark from the first remaining batch entry.
                            // Example: mark 5, entry priority 3; if any request in any list still
                            // has priority 5 or more the mark stays 5, otherwise it drops to 3.
                            int priority = _nextRequests[0].Data.Priority;
                            if (priority > _highestPriority)
                            {
                                _highestPriority = priority;
                            }
                            else
                            {
                                bool anyStillWanted = false;
                                // AllRequests holds ListLock while this loop runs; the break
                                // disposes the enumerator, which releases the lock.
                                foreach (DownloadRequest request in AllRequests())
                                {
                                    if (request.Data.Priority >= _highestPriority)
                                    {
                                        anyStillWanted = true;
                                        break;
                                    }
                                }
                                if (!anyStillWanted)
                                {
                                    _highestPriority = priority;
                                }
                            }
                            // Walks the batch backwards because handled entries are removed by
                            // index, which keeps the lower indexes valid. Entries whose owner no
                            // longer has IsLoading set are skipped and dropped when the batch is
                            // cleared below.
                            for (int i = _nextRequests.Count - 1; i >= 0; i--)
                            {
                                DownloadRequest req = _nextRequests[i];
                                if (req.Data.IsLoading)
                                {
                                    // A request with a folder to validate first runs
                                    // _ValidateCache, which may delete stale cache files. It is
                                    // then resubmitted: called back if it is cached with no folder
                                    // left to validate, otherwise queued again.
                                    if (req.CacheFolderToValidate != null)
                                    {
                                        _ValidateCache(req);
                                        _SubmitRequest(req, "ValidateCache", _nextRequests, i);
                                        // Marks the map changed at once, since validation may have
                                        // removed cached files that are already drawn.
                                        AviationMap.Instance.SetMapChanged("StreamCacheValidated");
                                        continue;
                                    }
                                    string cachePath = req.CachePath;
                                    try
                                    {
                                        Utilities.Paths.EnsureDirectoryExists(Utilities.Paths.GetAbsoluteFolderPathForFile(cachePath));
                                        // A file already on disk is only flagged as cached here
                                        // and stays in the batch, which is cleared after the loop.
                                        if (Utilities.Paths.FileExists(cachePath))
                                        {
                                            req.IsCached = true;
                                            continue;
                                        }
                                        // Disabled streaming answers with IsNotFound right away;
                                        // the request leaves no queue, since the batch is cleared
                                        // below.
                                        if (IsDisabled)
                                        {
                                            req.IsNotFound = true;
                                            req.Callback(req);
                                            continue;
                                        }
                                        DownloadThread thread;
                                        Queue<DownloadThread> queue = _inactiveDownloadThreads;
                                        // The dequeue is locked on the queue because workers
                                        // re-enqueue themselves from their own threads.
                                        lock (queue)
                                        {
                                            thread = _inactiveDownloadThreads.Dequeue();
                                        }
                                        if (thread != null)
                                        {
                                            // The request moves from the batch to
                                            // _downloadsInProgress under ListLock before the
                                            // worker sees it, so duplicate checks and AllRequests
                                            // still find it.
                                            lock (ListLock)
                                            {
                                                _nextRequests.RemoveAt(i);
                                                _downloadsInProgress.Add(req);
                                            }
                                            // Only hands over the request; the worker's own loop
                                            // picks it up on its next pass.
                                            thread.Download(req);
                                            continue;
                                        }
                                        // This path is reached only when Dequeue returned null;
                                        // the request is put back into Requests for a later pass.
                                        _SubmitRequest(req, "NoThread", _nextRequests, i);
                                        continue;
                                    }
                                    catch (Exception exception)
                                    {
                                        // A path or folder failure counts a try. Up to three tries
                                        // the request is queued again; after that it stays in the
                                        // batch and is discarded when the batch is cleared.
                                        req.IncrementTries();
                                        if (req.Tries <= 3)
                                        {
                                            Log.Error("LoadBitmapOnline: file failed to load, RETRY: {0}, {1}, {2}", new object[] { req.Tries, req.Filepath, exception });
                                            _SubmitRequest(req, "Retry-exception", _nextRequests, i);
                                            continue;
                                        }
                                        Log.Error("LoadBitmapOnline: file failed to load, GIVING UP: {0}, {1}, {2}", new object[] { req.Tries, req.Filepath, exception });
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception exception2)
                        {
                            Log.Error("StreamingMgr.DownloadThread() - exception: {0}, {1}", new object[] { action, exception2 });
                        }
                        // Anything still in the batch (cached, no longer loading or given up) is
                        // discarded here, so the next swap hands back a cleared list.
                        if (_nextRequests.Count > 0)
                        {
                            _nextRequests.Clear();
                        }
                    }
                    // Moves completed downloads to _readyRequests under ListLock, so workers
                    // adding to _downloadsCompleted are not lost between the copy and the clear.
                    if (_downloadsCompleted.Count > 0)
                    {
                        lock (ListLock)
                        {
                            _readyRequests.AddRange(_downloadsCompleted);
                            _downloadsCompleted.Clear();
                        }
                    }
                    if (_readyRequests.Count > 0)
                    {
                        if (_isResubmitQueued == false)
                        {
                            _isResubmitQueued = true;
                            // The flag is cleared by ResubmitRequests itself, so only one hook is
                            // attached until it has run; _OnDirty also schedules a delayed map
                            // refresh.
                            AviationMap.Instance.OnBeforeNextMapRender += new Action(this.ResubmitRequests);
                            _OnDirty();

                        }
                    }
                    else
                    {
                        // Sleeps only when nothing is ready; with ready requests the loop starts
                        // its next pass straight away.
                        Utilities.ThreadSleep(20);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("StreamingMgr.DownloadThread() - exception: {0}", new object[] { exception });
            }
        }

        private void _AddRequest(DownloadRequest req)
        {
            this.Requests.Add(req);
        }

        /// <summary>
        /// Runs on the map's before-render hook. Each ready request is checked on disk and passed
        /// to _SubmitRequest, which removes it from _readyRequests and either calls it back
        /// (cached) or queues it again. A delayed redraw follows if any cached request has priority
        /// at or above _highestPriority.
        /// </summary>
        public void ResubmitRequests()
        {
            _isResubmitQueued = false;
            if (_readyRequests.Count == 0)
            {
                return;
            }
            bool needsRedraw = false;
            try
            {
                int index = _readyRequests.Count - 1;
                while (index >= 0)
                {
                    DownloadRequest req = _readyRequests[index];
                    // IsCached is read again from disk, so a file removed since the download sends
                    // the request back to the queue instead of its callback.
                    req.IsCached = Utilities.Paths.FileExists(req.CachePath);
                    if (req.IsCached && (req.Data.Priority >= _highestPriority))
                    {
                        needsRedraw = true;
                    }
                    // _SubmitRequest always removes the entry at index, so the index is recomputed
                    // from the shrinking list and the loop ends when it is empty.
                    _SubmitRequest(req, "Resubmit", _readyRequests, index);

                    index = _readyRequests.Count - 1;
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error on Resubmitting Streaming Requests: {0}, {1}", new object[] { _readyRequests.Count, exception });
            }
            if (needsRedraw)
            {
                _OnDirty();

            }
        }

        /// <summary>
        /// Coalesces redraw requests: the first call schedules _SetMapChanged 250 ms later, and
        /// further calls do nothing until it has run.
        /// </summary>
        private void _OnDirty()
        {
            if (_isSetMapChangedQueued == false)
            {
                _isSetMapChangedQueued = true;
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(250L), new Action(this._SetMapChanged));
            }
        }

        private void _SetMapChanged()
        {
            // The flag is cleared before the map is notified, so a request arriving during the
            // notification schedules another refresh.
            _isSetMapChangedQueued = false;
            AviationMap.Instance.SetMapChanged("DataStreamed-Delayed");
        }

        /// <summary>
        /// Returns the first request in any list whose Data.Path equals path, or null. The using
        /// block disposes the enumerator on the early return, which releases the ListLock held by
        /// AllRequests.
        /// </summary>
        public DownloadRequest FindExistingMatch(string path)
        {
            try
            {
                using (IEnumerator<DownloadRequest> iteratorVariable0 = AllRequests().GetEnumerator())
                {
                    while (iteratorVariable0.MoveNext())
                    {
                        DownloadRequest current = iteratorVariable0.Current;
                        if (current.Data.Path == path)
                        {
                            return current;
                        }
                    }
                }
                return null;
            }
            catch (Exception exception)
            {
                Log.Error("StreamMgr.FindExistingMatch() - exception: {0}, {1}", new object[] { path, exception });
                return null;
            }
        }

        /// <summary>
        /// Yields all five lists in pipeline order while holding ListLock from the first MoveNext
        /// until enumeration ends or the enumerator is disposed. The lock is reentrant, so the
        /// enumerating thread can still take ListLock inside its loop, while other threads block
        /// until it finishes.
        /// </summary>
        public IEnumerable<DownloadRequest> AllRequests()
        {
            lock (ListLock)
            {
                using (IEnumerator<DownloadRequest> enumerator = this.Requests.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        yield return enumerator.Current;
                    }
                }
                using (IEnumerator<DownloadRequest> iteratorVariable1 = _nextRequests.GetEnumerator())
                {
                    while (iteratorVariable1.MoveNext())
                    {
                        yield return iteratorVariable1.Current;
                    }
                }
                using (IEnumerator<DownloadRequest> iteratorVariable2 = _downloadsInProgress.GetEnumerator())
                {
                    while (iteratorVariable2.MoveNext())
                    {
                        yield return iteratorVariable2.Current;
                    }
                }
                using (IEnumerator<DownloadRequest> iteratorVariable3 = _downloadsCompleted.GetEnumerator())
                {
                    while (iteratorVariable3.MoveNext())
                    {
                        yield return iteratorVariable3.Current;
                    }
                }
                using (IEnumerator<DownloadRequest> iteratorVariable4 = _readyRequests.GetEnumerator())
                {
                    while (iteratorVariable4.MoveNext())
                    {
                        yield return iteratorVariable4.Current;
                    }
                }
            }
        }

        /// <summary>
        /// Counts queued, batched and in-progress requests, leaving out completed and ready ones;
        /// workers show this number in the "Streaming N" banner.
        /// </summary>
        public int GetTotalPendingRequestCount()
        {
            return ((this.Requests.Count + _nextRequests.Count) + _downloadsInProgress.Count);
        }

        /// <summary>
        /// Recursively sums file lengths into an int; a missing folder counts as 0.
        /// </summary>
        private int _FindFolderContentsSize(DirectoryInfo dirInfo)
        {
            int totalSize = 0;
            if (dirInfo.Exists)
            {
                foreach (DirectoryInfo subdirectory in dirInfo.GetDirectories())
                {
                    totalSize += this._FindFolderContentsSize(subdirectory);
                }
                foreach (FileInfo file in Utilities.EnumerateFiles(dirInfo))
                {
                    totalSize += (int)file.Length;
                }
            }
            return totalSize;
        }

        /// <summary>
        /// Returns null when baseFolder was already validated during this run, and baseFolder
        /// itself otherwise. SubmitRequest stores that result as the folder the request still has
        /// to validate.
        /// </summary>
        public string IsCacheValid(string baseFolder)
        {
            if (_cacheValid.ContainsKey(baseFolder))
            {
                return null;
            }
            return baseFolder;
        }

        /// <summary>
        /// Checks one cache folder against the server. It downloads the folder's "_crc.bin" into a
        /// serverVersion subfolder and compares it with the local CRC. On a mismatch it deletes the
        /// cached files, writes the server CRC as the new local one and marks the request uncached.
        /// The folder is then recorded in _cacheValid, as it also is when no valid server CRC was
        /// obtained, so later requests for it skip the check.
        /// </summary>
        private void _ValidateCache(DownloadRequest req)
        {
            if (!_RefreshBaseURL())
            {
                return;
            }
            string str = req.CacheFolderToValidate;
            // When the folder is already validated or streaming is disabled, this only refreshes
            // IsCached from disk and clears the pending folder.
            if ((IsCacheValid(str) == null) || IsDisabled)
            {
                req.IsCached = Utilities.Paths.FileExists(req.CachePath);
                req.CacheFolderToValidate = null;
            }
            else
            {
                string str2 = BaseCachePath + str;
                iCRC serverCrc = iCRC.Null;
                string name = "_crc.bin";
                string pathInfo = str2 + "serverVersion/";
                string path = pathInfo + name;
                Utilities.Paths.EnsureDirectoryExists(str2);
                Utilities.Paths.EnsureDirectoryExists(pathInfo);
                try
                {
                    string serverPath = StreamingReleasePath + str + name;
                    string relativePath = Manifest.ConvertToGetAspxUrl(BaseStreamingURL, serverPath);
                    _WebClient client = new _WebClient();
                    // A fresh _WebClient is used and disposed here. Its DownloadFile catches its
                    // own errors, so serverCrc stays iCRC.Null unless a CRC file ends up at path.
                    client.DownloadFile(relativePath, path, out _);
                    client.Dispose();
                    if (Utilities.Paths.FileExists(path))
                    {
                        serverCrc = iCRC.DeserializeFromPath(pathInfo);
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("StreamMgr.ValidateCache() - exception reading Server version: {0}", new object[] { exception });
                }
                if (serverCrc.IsValid)
                {
                    try
                    {
                        // The local CRC sits in the folder itself; the server copy sits in its
                        // serverVersion subfolder.
                        if (iCRC.DeserializeFromPath(str2).Value != serverCrc.Value)
                        {
                            string fullPath = BaseCachePath + str;
                            // Depth 2 deletes the files in this folder and in each direct
                            // subfolder except serverVersion; see _DeleteCacheFolder.
                            _DeleteCacheFolder(fullPath, 2);
                            req.IsCached = false;
                            req.CacheFolderToValidate = null;
                            serverCrc.SerializeToPath(str2);
                            serverCrc.SerializeToText(str2);
                            foreach (DownloadRequest request2 in AllRequests())
                            {
                                if (request2.CacheFolderToValidate == req.CacheFolderToValidate)
                                {
                                    if (request2.IsCached)
                                    {
                                        request2.IsCached = false;
                                        request2.CacheFolderToValidate = null;
                                    }
                                }
                            }
                            _cacheValid.Add(str, true);
                        }
                        else
                        {
                            _cacheValid.Add(str, true);
                        }
                    }
                    catch (Exception exception2)
                    {
                        Log.Error("StreamMgr.ValidateCache() - exception reading Local version: {0}, {1}", new object[] { str2, exception2 });
                    }
                }
                else
                {
                    // Without a valid server CRC the cached files are kept as they are, and the
                    // folder is still marked valid.
                    Log.Warn("Streaming._ValidateCache() - failed to validate - Assuming the Best: {0}", new object[] { str });
                    _cacheValid.Add(str, true);
                }
            }
        }

        /// <summary>
        /// Deletes files under fullPath down to depth levels, skipping any subfolder named
        /// serverVersion. Depth is decremented first: called with 2, subfolders are visited with 1,
        /// which becomes 0, so only their own files are deleted and nothing deeper. Paths shorter
        /// than 20 characters or outside BaseCachePath are refused with an error.
        /// </summary>
        private void _DeleteCacheFolder(string fullPath, int depth)
        {
            depth--;
            if (((fullPath.Length < 20) || !fullPath.StartsWith(BaseCachePath)) || (BaseCachePath.Length < MaxRequestChunk))
            {
                Log.Error("StreamMgr.DelectCache() - invalid path: {0}", new object[] { fullPath });
            }
            else
            {
                DirectoryInfo dirInfo = new DirectoryInfo(fullPath);
                if (dirInfo.Exists)
                {
                    if (depth > 0)
                    {
                        foreach (DirectoryInfo info2 in Utilities.EnumerateDirectories(dirInfo))
                        {
                            if (info2.Name != "serverVersion")
                            {
                                string subPath = fullPath + "/" + info2.Name;
                                this._DeleteCacheFolder(subPath, depth);
                            }
                        }
                    }
                    foreach (FileInfo info in Utilities.EnumerateFiles(dirInfo))
                    {
                        info.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Base URL passed to Manifest.ConvertToGetAspxUrl, and stripped from StreamingURL to form
        /// StreamingReleasePath.
        /// </summary>
        public static string BaseStreamingURL
        {
            get
            {
                return Manifest.DataBaseURL;
            }
        }

        public static bool IsDisabled { get; private set; }

        /// <summary>
        /// Built once, on first read, from the current release path plus "__stream/" and cached for
        /// the rest of the run; download workers prefix each Filepath with it.
        /// </summary>
        public static string StreamingURL
        {
            get
            {
                if (s_StreamingURL == null)
                {
                    s_StreamingURL = _GetCurrentReleasePath() + "__stream/";
                }
                return s_StreamingURL;
            }
        }

        /// <summary>
        /// Reads RELEASE.txt from the data URL. When its first line parses to a time later than
        /// now, the second line is appended to DataBaseURL to form the release path; otherwise, or
        /// on any exception, DataURL is used.
        /// </summary>
        private static string _GetCurrentReleasePath()
        {
            string[] str2 = null;
            try
            {
                Manifest.ReadServerTextFile(Manifest.DataURL + "RELEASE.txt", out str2);
                if (((str2 != null) && (str2.Length != 0)) && (_ParseReleaseDate(str2[0]) > Time.UtcNow))
                {
                    string str = str2[1];
                    return (Manifest.DataBaseURL + str);
                }
            }
            catch (Exception exception)
            {
                Log.Error("StreamingMgr._GetCurrentStreamingPath() - failed: {0}, {1}", new object[] { str2, exception });
            }
            return Manifest.DataURL;
        }

        /// <summary>
        /// Reads fixed positions: year at 0 to 3, month at 5 to 6, day at 8 to 9, hour at 11 to 12
        /// and minute at 14 to 15. On failure it returns a time one day before now, which fails the
        /// caller's later-than-now test and so falls back to DataURL.
        /// </summary>
        private static DateTime _ParseReleaseDate(string line)
        {
            try
            {
                int year = int.Parse(line.Substring(0, 4));
                int month = int.Parse(line.Substring(5, 2));
                int day = int.Parse(line.Substring(8, 2));
                int hour = int.Parse(line.Substring(11, 2));
                int minute = int.Parse(line.Substring(14, 2));
                return new DateTime(year, month, day, hour, minute, 0);
            }
            catch (Exception exception)
            {
                Log.Error("StreamingMgr.ParseReleaseDate() - failed: {0}, {1}", new object[] { line, exception });
                return (DateTime.Now - TimeSpan.FromDays(1.0));
            }
        }

        /// <summary>
        /// StreamingURL with BaseStreamingURL removed, leaving the release-relative prefix that
        /// _RefreshGtjs and _ValidateCache put in front of server paths. It stays null while
        /// StreamingURL is null.
        /// </summary>
        private static string StreamingReleasePath
        {
            get
            {
                if (s_StreamingReleasePath == null)
                {
                    string streamingURL = StreamingURL;
                    if (streamingURL != null)
                    {
                        s_StreamingReleasePath = streamingURL.Replace(BaseStreamingURL, "");
                    }
                }
                return s_StreamingReleasePath;
            }
        }

        /// <summary>
        /// Sets BaseSimulatedServerPath from the first line of a local stream.txt, or to null when
        /// there is none; the file stream is disposed in every case.
        /// </summary>
        private void _SetSimulatedStreamingServerPath()
        {
            Stream file = null;
            try
            {
                file = _GetStreamingServerPathFile();
                if (file != null)
                {
                    BaseSimulatedServerPath = new StreamReader(file).ReadLine();
                }
                else
                {
                    BaseSimulatedServerPath = null;
                }
            }
            catch (Exception exception)
            {
                Log.Error("StreamMgr._SetStreamingServerPath() - failed: {0}", new object[] { exception });
            }
            finally
            {
                if (file != null)
                {
                    file.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the fixed-path stream.txt into the cache root, overwriting any earlier copy, and
        /// opens the copy; returns null when the source file is absent.
        /// </summary>
        private Stream _GetStreamingServerPathFile()
        {
            string destFileName = BaseCachePath + "stream.txt";
            string path = "C:/_iFlyGPS_Data/___Source/stream.txt";
            if (!File.Exists(path))
            {
                return null;
            }
            File.Copy(path, destFileName, true);
            return new FileStream(destFileName, FileMode.Open);
        }

        /// <summary>
        /// Same as the overload below, with BaseCachePath as the cache root.
        /// </summary>
        public DownloadRequest SubmitRequest(string path, string basePath, Action<DownloadRequest> callback, IIsLoading data)
        {
            return this.SubmitRequest(path, basePath, BaseCachePath, callback, data);
        }

        /// <summary>
        /// Builds a request and routes it through duplicate checking. A missing trailing slash is
        /// added to basePath, so "tiles" becomes "tiles/" before the validity lookup; a null
        /// basePath leaves nothing to validate. The request is returned even when a duplicate
        /// stopped it from being queued, and its Duplicate field then points to the existing
        /// request.
        /// </summary>
        public DownloadRequest SubmitRequest(string path, string basePath, string baseCachePath, Action<DownloadRequest> callback, IIsLoading data)
        {
            DownloadRequest req;
            if ((basePath != null) && !basePath.EndsWith("/") && !basePath.EndsWith(@"\"))
            {
                basePath = basePath + "/";
            }
            req = new DownloadRequest
            {
                Filepath = path,
                Callback = callback,
                Data = data
            };
            if (basePath != null)
            {
                req.CacheFolderToValidate = this.IsCacheValid(basePath);
            }
            // The cache path is the cache root plus the relative path, and IsCached is read from
            // disk at submit time.
            req.CachePath = baseCachePath + path;
            req.IsCached = Utilities.Paths.FileExists(req.CachePath);

            SubmitRequest(req, "NEW");
            return req;
        }

        /// <summary>
        /// Queues req unless a request with the same Filepath is in progress, queued or in the
        /// current batch.
        /// </summary>
        public void SubmitRequest(DownloadRequest req, string reason)
        {
            if (!_FindDuplicateRequest(req))
            {
                _SubmitRequest(req, reason, null, -1);
            }
        }

        /// <summary>
        /// Checks the three lists under one ListLock; completed and ready requests are not
        /// searched.
        /// </summary>
        private bool _FindDuplicateRequest(DownloadRequest req)
        {
            lock (ListLock)
            {
                if (_FindDuplicateRequest(req, _downloadsInProgress))
                {
                    return true;
                }
                if (_FindDuplicateRequest(req, Requests))
                {
                    return true;
                }
                if (_FindDuplicateRequest(req, _nextRequests))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on Filepath only and stores the first match in req.Duplicate.
        /// </summary>
        private bool _FindDuplicateRequest(DownloadRequest req, IEnumerable<DownloadRequest> list)
        {
            string filepath = req.Filepath;
            foreach (DownloadRequest request in list)
            {
                if (request.Filepath == filepath)
                {
                    req.Duplicate = request;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Final routing step. A cached request with no folder left to validate is removed from
        /// nextReq at nextReqIndex and called back outside ListLock. Anything else is removed under
        /// ListLock and then either called back, when IsNotFound is set, or appended to Requests.
        /// Pass null and -1 for a request that is in no list yet.
        /// </summary>
        private void _SubmitRequest(DownloadRequest req, string reason, List<DownloadRequest> nextReq, int nextReqIndex)
        {
            if (req.IsCached && (req.CacheFolderToValidate == null))
            {
                if (nextReq != null)
                {
                    lock (ListLock)
                    {
                        nextReq.RemoveAt(nextReqIndex);
                    }
                }
                req.Callback(req);
            }
            else
            {
                lock (ListLock)
                {
                    if (nextReq != null)
                    {
                        nextReq.RemoveAt(nextReqIndex);
                    }
                    if (req.IsNotFound)
                    {
                        req.Callback(req);
                    }
                    else
                    {
                        _AddRequest(req);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a buffer of at least byteLength bytes and stores it through ref. A null buffer
        /// starts at 210000 bytes; a larger need logs an error and replaces it with byteLength +
        /// 100, so asking for 250000 yields 250100.
        /// </summary>
        public static byte[] GetSharedBuffer(int byteLength, ref byte[] buffer)
        {
            if (buffer == null)
            {
                buffer = new byte[210000];
            }
            if (byteLength > buffer.Length)
            {
                Log.Error("StreamingMgr.GetSharedBuffer() - initial buffer wasn't large enough: {0} => {1}", new object[] { buffer.Length, byteLength });
                buffer = new byte[byteLength + 100];
            }
            return buffer;
        }

        private static Time s_StreamingActiveTimeout;

        /// <summary>
        /// Stays true for 7000 ms past s_StreamingActiveTimeout, which each download attempt pushes
        /// 700 ms ahead of now.
        /// </summary>
        public static bool WasStreamingActive
        {
            get
            {
                return (Time.ApplicationTime.Milliseconds < (s_StreamingActiveTimeout.Milliseconds + 7000L));
            }
        }

        /// <summary>
        /// True only until the timeout that each download attempt pushes 700 ms ahead of now.
        /// </summary>
        public static bool IsStreamingActive
        {
            get
            {
                return (Time.ApplicationTime < s_StreamingActiveTimeout);
            }
        }

        /// <summary>
        /// The setter logs and raises IsInternetConnected_Changed only on an actual change, on the
        /// polling thread that set it.
        /// </summary>
        public bool IsInternetConnected
        {
            get
            {
                return this._isInternetConnected;
            }
            private set
            {
                if (_isInternetConnected != value)
                {
                    _isInternetConnected = value;
                    Log.Warn("Internet Connection Status Changed: {0}", new object[] { _isInternetConnected });
                    if (this.IsInternetConnected_Changed != null)
                    {
                        this.IsInternetConnected_Changed(_isInternetConnected);
                    }
                }
            }
        }
        public event Action<bool> IsInternetConnected_Changed;

        /// <summary>
        /// Body of the "CheckInternet" thread. Connected means the server release info came back
        /// non-empty; an exception during the check leaves the previous state. The wait is 30 s
        /// when connected or when the flight phase value exceeds 2, otherwise 10 s. It sleeps in
        /// 1000 steps and re-reads the deadline each time, so a failed download can cut the wait to
        /// 2 s after this check.
        /// </summary>
        private void _CheckInternetConnection()
        {
            while (true)
            {
                try
                {
                    int seconds;
                    try
                    {
                        string[] str = Manifest.ReadServerReleaseInfo("");
                        IsInternetConnected = (str != null) && (str.Length != 0);
                    }
                    catch (Exception exception)
                    {
                        Log.ErrorLimited("_CheckInternetConnection() - exception: {0}", new object[] { exception });
                    }
                    if (IsInternetConnected || (((byte)FlightPhaseManager.Instance.CurrentPhase) > 2))
                    {
                        seconds = 30;
                    }
                    else
                    {
                        seconds = 10;
                    }
                    // _WebClient pulls the next deadline back to this minimum after a failed
                    // download.
                    s_MinTimeForNextInternetConnectionCheck = Time.ApplicationTime + Time.FromSeconds(2);
                    s_TimeForNextInternetConnectionCheck = Time.ApplicationTime + Time.FromSeconds(seconds);

                    AppLogic app = CurrentState.App;
                    while (Time.ApplicationTime < s_TimeForNextInternetConnectionCheck)
                    {
                       Utilities.ThreadSleep(1000);
                        if (app.IsShuttingDown)
                        {
                            break;
                        }
                    }
                }
                catch (Exception exception2)
                {
                    // Unexpected errors pause for 3000 before the next poll.
                    Log.Error("_CheckInternetConnection() - Exception: {0}", new object[] { exception2 });
                    Utilities.ThreadSleep(3000);
                }
            }
        }

        /// <summary>
        /// One worker thread with its own _WebClient. The manager assigns a request through
        /// Download; the worker's loop fetches the file, routes the result and returns the worker
        /// to the idle queue through _OnRequestDone.
        /// </summary>
        public class DownloadThread
        {
            public int Number;
            public Thread Thread;
            public DownloadRequest Request;
            public _WebClient WebClient;
            private int _successiveFailures;

            public DownloadThread(int number)
            {
                var it = ThreadHandler.CreateThread("StreamDownloader#" + number, new Action(this._DownloadLoop));
                this.Number = number;
                Thread = it;
                Thread.Start();
            }

            public bool IsActive
            {
                get
                {
                    return (Request != null);
                }
            }

            public override string ToString()
            {
                return ("Downloader[" + Number + ", " + Request?.ToString() + "]");
            }

            /// <summary>
            /// Waits until the base URL is known, polling every 700, then serves requests until
            /// shutdown. After more than 40 successive failures each pass first sleeps for 0xbb8
            /// (3000).
            /// </summary>
            private void _DownloadLoop()
            {
                while (!Instance._RefreshBaseURL())
                {
                    Utilities.ThreadSleep(700);
                }
                Utilities.ThreadSleep(40);
                WebClient = new _WebClient();
                while (!CurrentState.App.IsShuttingDown)
                {
                    // Stays -1 unless LoadingBar.OnLoadingStarted returns an id; the finally block
                    // reports completion for that id either way.
                    int loadingId = -1;
                    try
                    {
                        if (_successiveFailures > 40)
                        {
                            Utilities.ThreadSleep(0xbb8);
                        }
                        if (Request == null)
                        {
                            Utilities.ThreadSleep(20);
                        }
                        else
                        {
                            bool downloaded = false;
                            bool notFound = false;
                            DownloadRequest request = Request;
                            // The server URL is StreamingURL plus Filepath, and the file is
                            // written to the request's CachePath.
                            string url = StreamingURL + Request.Filepath;
                            string destFilePath = Request.CachePath;
                            try
                            {
                                loadingId = LoadingBar.OnLoadingStarted(300, Request);
                                // A request tied to a duplicate waits for the original instead of
                                // downloading. It checks up to 24 times, 500 apart, stops early if
                                // the original completes or the internet drops, and succeeds only
                                // if the original ended up cached.
                                if (Request.Duplicate != null)
                                {
                                    for (int i = 24; !Request.Duplicate.IsCompleted && ((i > 0) && Instance.IsInternetConnected); i--)
                                    {
                                        int totalPendingRequestCount = Instance.GetTotalPendingRequestCount();
                                        string type = (totalPendingRequestCount < 1) ? "Streaming" : "Streaming " + totalPendingRequestCount;
                                        CurrentState.App.Banner.SetStreamingMessage(type);
                                        Utilities.ThreadSleep(500);
                                    }
                                    downloaded = Request.Duplicate.IsCompleted && Request.Duplicate.IsCached;
                                }
                                else if (!File.Exists(destFilePath) && Instance.IsInternetConnected)
                                {
                                    // URLs already answered as not found are not fetched again;
                                    // they count as downloaded with notFound set, so the owner's
                                    // callback sees IsNotFound.
                                    if (s_PathsNotFound.ContainsKey(url))
                                    {
                                        downloaded = true;
                                        notFound = true;
                                    }
                                    else
                                    {
                                        // The banner shows "Connecting" after a failed attempt and
                                        // "Streaming" with the pending count after a success. The
                                        // expiry 700 ms ahead lets the manager thread clear the
                                        // banner once the lists have drained.
                                        downloaded = WebClient.DownloadFile(url, destFilePath, out notFound);
                                        string msg = "Connecting";
                                        if (downloaded)
                                        {
                                            int pendingCount = Instance.GetTotalPendingRequestCount();
                                            msg = (pendingCount < 1) ? "Streaming" : "Streaming " + pendingCount.ToString();
                                        }
                                        CurrentState.App.Banner.SetStreamingMessage(msg);
                                        s_TimeToExpiredStreamingMsg = Time.ApplicationTime + Time.FromMilliseconds(700L);
                                    }
                                }
                            }
                            finally
                            {
                                LoadingBar.OnLoadingCompleted(loadingId);
                            }
                            // IsCached and IsNotFound are written from this attempt's outcome
                            // before the result is routed.
                            Request.IsCached = downloaded;
                            Request.IsNotFound = notFound;
                            // Downloaded and still wanted: .six and .dat files are called back
                            // right here on the worker thread; all others go to
                            // _downloadsCompleted and reach their callbacks through
                            // ResubmitRequests before the next render.
                            if (downloaded && Request.Data.IsLoading)
                            {
                                if (Request.Filepath.EndsWith(".six") || Request.Filepath.EndsWith(".dat"))
                                {
                                    lock (ListLock)
                                    {
                                        _downloadsInProgress.Remove(Request);
                                    }
                                    Request.Callback(Request);
                                }
                                else
                                {
                                    lock (ListLock)
                                    {
                                        _downloadsInProgress.Remove(Request);
                                        _downloadsCompleted.Add(Request);
                                    }
                                }
                            }
                            else
                            {
                                // Failed or unwanted results leave the in-progress list without a
                                // callback, and a not-found URL is recorded so later requests skip
                                // the network.
                                lock (ListLock)
                                {
                                    _downloadsInProgress.Remove(Request);
                                    Log.WarnLimited("Tile Request Cancelled - No Longer Needed: {0}", new object[] { url });
                                }
                                if (notFound)
                                {
                                    s_PathsNotFound[url] = true;
                                }
                            }
                            // Frees the worker before any retry, so the retry queued below can be
                            // dispatched to any idle worker, this one included.
                            _OnRequestDone();
                            // A failed original download is resubmitted and its tries counted,
                            // until IncrementTries reports them used up; then it is dropped.
                            // Duplicates are not resubmitted, because the original owns the retry.
                            if (!downloaded && (request.Duplicate == null))
                            {
                                _successiveFailures++;
                                if (request.IncrementTries())
                                {
                                    Instance.SubmitRequest(request, "DownloadFailed-Retry");
                                }
                            }
                            else
                            {
                                _successiveFailures = 0;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // An exception counts as three failures. The request stays assigned, so
                        // the next pass tries it again; once it has three or more tries its cache
                        // file is deleted and the worker is freed.
                        Log.Error("StreamMgr.Downloader() - exception: {0}, {1}", new object[] { Request, exception });
                        _successiveFailures += 3;
                        if (Request != null)
                        {
                            Request.IncrementTries();
                            if (Request.Tries >= 3)
                            {
                                if (Utilities.Paths.FileExists(Request.CachePath))
                                {
                                    Utilities.Paths.TryDeleteFile(Request.CachePath);
                                }
                                _OnRequestDone();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Marks the request completed, which ends any duplicate's wait, and clears Request
            /// before re-enqueuing. In the other order the manager could assign a new request that
            /// the clear would then wipe out.
            /// </summary>
            private void _OnRequestDone()
            {
                Request.IsCompleted = true;
                Request = null;
                lock (_inactiveDownloadThreads)
                {
                    _inactiveDownloadThreads.Enqueue(this);
                }
            }

            /// <summary>
            /// Only stores the request; the worker's loop notices it on its next pass. The manager
            /// calls this after dequeuing the worker.
            /// </summary>
            public void Download(DownloadRequest req)
            {
                Request = req;
            }

            /// <summary>
            /// Shared by all workers: URLs that failed as not found; entries are added but never
            /// removed.
            /// </summary>
            private static System.Collections.Concurrent.ConcurrentDictionary<string, bool> s_PathsNotFound = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        }

        /// <summary>
        /// Download helper built on HttpWebRequest with a 16 KB buffer per instance; the WebClient
        /// field is created in the constructor and released by Dispose.
        /// </summary>
        public class _WebClient
        {
            private byte[] _buffer = new byte[0x4000];
            /// <summary>
            /// Static, so all instances see each other's in-flight ".stream" paths; guarded and
            /// waited on through its own monitor.
            /// </summary>
            private static List<string> _streamFiles = new List<string>();
            public const bool UseLocalDrive = false;
            public const int SimulateKBsec = 300;
            public const float SimulatesMsecPerByte = 0.0033333334f;
            public WebClient Client;

            public _WebClient()
            {
                Client = new WebClient();
            }

            /// <summary>
            /// Never throws: any exception is logged and reported as failure with isNotFound false.
            /// </summary>
            public bool DownloadFile(string serverPath, string localPath, out bool isNotFound)
            {
                try
                {
                    return this._DownloadFile(serverPath, localPath, out isNotFound);
                }
                catch (Exception exception)
                {
                    Log.Error("_WebClient.DownloadFile() - failed: {0} => {1}, {2}", new object[] { serverPath, localPath, exception });
                }
                isNotFound = false;
                return false;
            }

            public void Dispose()
            {
                Client.Dispose();
            }

            /// <summary>
            /// Makes up to three attempts and stops early on success or on a not-found result;
            /// running out of attempts reports isNotFound false.
            /// </summary>
            private bool _DownloadFile(string url, string fullFilename, out bool isNotFound)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (__DownloadFile(url, fullFilename, out isNotFound))
                    {
                        return true;
                    }
                    if (isNotFound)
                    {
                        return false;
                    }
                }
                isNotFound = false;
                return false;
            }

            /// <summary>
            /// One attempt. It returns false at once when UI.IsInternetEnabled is off. Otherwise it
            /// claims the ".stream" path in _streamFiles, requests the URL with no proxy, copies
            /// the body into the ".stream" file and, once complete, moves it over fullFilename. On
            /// failure a 404 message sets isNotFound and the next connectivity poll is brought
            /// forward.
            /// </summary>
            private bool __DownloadFile(string url, string fullFilename, out bool isNotFound)
            {
                isNotFound = false;
                if (!UI.IsInternetEnabled)
                {
                    return false;
                }
                Stream responseStream = null;
                FileStream destination = null;
                HttpWebResponse response = null;

                // Marks streaming as active for the next 700 ms; this is pushed ahead again once
                // the body starts arriving.
                StreamingManager.s_StreamingActiveTimeout = Time.ApplicationTime + Time.FromMilliseconds(700L);
                string streamPath = fullFilename + ".stream";
                // Another caller is already writing this file. This call waits up to 12 s,
                // checking every 70 ms, and counts as success only if the final file then exists.
                // The check and the add are one step under the list's lock; the wait releases it.
                lock (_streamFiles)
                {
                    if (_streamFiles.Contains(streamPath))
                    {
                        Time time = Time.ApplicationTime + Time.FromSeconds(12);
                        while (_streamFiles.Contains(streamPath))
                        {
                            if (Time.ApplicationTime > time)
                            {
                                break;
                            }
                            // Monitor.Wait releases the lock while waiting and takes it back
                            // before the loop checks the list again.
                            Monitor.Wait(_streamFiles, 70);
                        }
                        if (File.Exists(fullFilename))
                        {
                            return true;
                        }
                        return false;
                    }
                    // Claims the path while still holding the lock, so a second caller for the
                    // same file takes the waiting branch above.
                    _streamFiles.Add(streamPath);
                }
                long bytesReceived = 0L;
                bool completed = false;

                try
                {


                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    // Read/write timeout 0x7d0 (2000 ms) and overall timeout 0x1388 (5000 ms); a
                    // timeout surfaces as an exception handled in the catch block.
                    request.ReadWriteTimeout = 0x7d0;
                    request.Timeout = 0x1388;
                    request.Proxy = null;
                    response = (HttpWebResponse)request.GetResponse();

                    byte[] buffer = this._buffer;
                    int offset = 0;
                    long contentLength = response.ContentLength;
                    responseStream = response.GetResponseStream();
                    // Shutdown aborts before any file is created; completed stays false, so the
                    // finally block moves nothing.
                    if (CurrentState.App.IsShuttingDown)
                    {
                        return false;
                    }
                    // A .stream file left by an earlier aborted attempt is deleted first, because
                    // the FileMode.CreateNew below fails if the file exists.
                    if (File.Exists(streamPath))
                    {
                        try
                        {
                            File.Delete(streamPath);
                        }
                        catch
                        {
                            Log.Warn("DownloadFile() - failed to overwrite: {0}", new object[] { streamPath });
                            return false;
                        }
                    }
                    // The download goes first to a ".stream" file. Once it is complete, the finally
                    // block moves it over the real cache path, so readers of the cache path never see
                    // a half-written file.
                    destination = new FileStream(streamPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0x100000);
                    StreamingManager.s_StreamingActiveTimeout = Time.ApplicationTime + Time.FromMilliseconds(700L);
                    // Reads up to 1 KB (0x400) at a time into the 16 KB buffer and writes it out
                    // when under 1 KB of room remains or every expected byte has arrived. Trace:
                    // 15 full reads leave offset 15360, not over 15360; a 16th makes 16384 and
                    // triggers a write, so each read always has 1 KB of room. With a negative
                    // ContentLength the second test is always true, so each read is written at
                    // once.
                    while (bytesReceived < contentLength || contentLength < 0)
                    {
                        int bytesRead = responseStream.Read(buffer, offset, 0x400);
                        if (CurrentState.App.IsShuttingDown)
                        {
                            return false;
                        }
                        if (bytesRead > 0)
                        {
                            bytesReceived += bytesRead;
                            offset += bytesRead;
                            if ((offset > (buffer.Length - 0x400)) || (bytesReceived >= contentLength))
                            {
                                destination.Write(buffer, 0, offset);
                                destination.Flush();
                                offset = 0;
                            }
                        }
                        else if (contentLength < 0)
                            break;      // without a content length the body ends with the stream
                    }
                    // Set only after the loop ends, so the finally block moves the file only for a
                    // finished body.
                    completed = true;
                    return true;
                }
                catch (Exception exception)
                {
                    // Not-found is recognized from the exception message containing "404" and
                    // "ound"; only that result stops the retries in _DownloadFile.
                    if (exception.Message.Contains("404") && exception.Message.Contains("ound"))
                    {
                        isNotFound = true;
                    }
                    Log.WarnLimited("StreamingMgr.DownloadFile() - failed: {0}, {1}", new object[] { url, exception.Message });
                    Utilities.ThreadSleep(120);
                    // Brings the next connectivity poll forward to its minimum time, so a lost
                    // connection is noticed soon.
                    if (StreamingManager.s_TimeForNextInternetConnectionCheck > StreamingManager.s_MinTimeForNextInternetConnectionCheck)
                    {
                        StreamingManager.s_TimeForNextInternetConnectionCheck = StreamingManager.s_MinTimeForNextInternetConnectionCheck;
                    }
                }
                finally
                {
                    // Cleanup runs on every path, including the early returns above.
                    if (destination != null)
                    {
                        destination.Close();
                        destination.Dispose();
                    }
                    if (streamPath != null)
                    {
                        // Only a completed download replaces the target. An existing file is
                        // deleted first, and if that delete fails it is logged and the move is
                        // still attempted.
                        if (completed && File.Exists(streamPath))
                        {
                            try
                            {
                                if (File.Exists(fullFilename))
                                {
                                    try
                                    {
                                        File.Delete(fullFilename);
                                    }
                                    catch
                                    {
                                        Log.Warn("DownloadFile() - failed to overwrite: {0}", new object[] { fullFilename });
                                    }
                                }
                                Utilities.Paths.TryMoveFile(streamPath, fullFilename);
                            }
                            catch (Exception)
                            {
                                Log.Warn("DownloadFile() - failed to process stream path: {0}", new object[] { streamPath });
                            }
                        }
                        // The claim is released in every case; waiting callers see it gone on
                        // their next 70 ms check.
                        lock (_streamFiles)
                        {
                            _streamFiles.Remove(streamPath);
                        }
                    }
                    if (responseStream != null)
                    {
                        responseStream.Close();
                        responseStream.Dispose();
                    }
                    if (response != null)
                    {
                        response.Close();
                    }
                    destination = null;
                    responseStream = null;
                    response = null;
                }
                return false;
            }
        }

        /// <summary>
        /// One file fetch. Requests sort ascending by Data.Priority with ties broken by creation
        /// order, so after Sort the highest priorities are last.
        /// </summary>
        public class DownloadRequest : IComparable<DownloadRequest>
        {
            /// <summary>
            /// Counter shared by all requests and incremented on each construction to give each its
            /// SequenceNumber.
            /// </summary>
            static int s_NextSeq;

            public int SequenceNumber;
            public Time ExpirationTime;
            public bool IsCached;
            public bool IsNotFound;
            public string CachePath;
            /// <summary>
            /// Base folder still to be checked against the server CRC, or null once checked or when
            /// there is none.
            /// </summary>
            public string CacheFolderToValidate;
            public string Filepath;
            public Action<DownloadRequest> Callback;
            public IIsLoading Data;
            /// <summary>
            /// Existing request with the same Filepath found at submit time; a worker handed this
            /// request waits for that one instead of downloading.
            /// </summary>
            public DownloadRequest Duplicate;
            /// <summary>
            /// Set when a worker finishes with the request; workers serving a duplicate poll it.
            /// </summary>
            public bool IsCompleted;

            public int Tries
            {
                get;
                private set;
            }

            public DownloadRequest()
            {
                SequenceNumber = s_NextSeq++;
            }

            public override string ToString()
            {
                return ("DR#" + SequenceNumber + "[" + CachePath + ", " + IsCached.ToString() + ", " + this.Data.Priority + "]");
            }

            /// <summary>
            /// Counts a try and returns whether another try is allowed. From the second try on, an
            /// existing cache file is deleted and IsCached cleared. Trace: try 1 returns true and
            /// keeps the file; tries 2 and 3 return true and delete it; try 4 returns false.
            /// </summary>
            public bool IncrementTries()
            {
                int tries = Tries + 1;
                Tries = tries;
                if ((tries >= 2) && Utilities.Paths.FileExists(CachePath))
                {
                    IsCached = false;
                    Utilities.Paths.TryDeleteFile(CachePath);
                }
                return (tries <= 3);
            }

            /// <summary>
            /// Compares priority first; equal priorities fall back to SequenceNumber, so among
            /// equals the earlier request sorts first.
            /// </summary>
            int IComparable<DownloadRequest>.CompareTo(DownloadRequest other)
            {
                int comparison = this.Data.Priority.CompareTo(other.Data.Priority);
                if (comparison == 0)
                {
                    return this.SequenceNumber.CompareTo(other.SequenceNumber);
                }
                return comparison;
            }
        }

        /// <summary>
        /// Owner's side of a request. The manager reads Path in FindExistingMatch, Priority for
        /// sorting and redraw decisions, and IsLoading to decide whether a result is still wanted,
        /// and clears IsLoading when it drops a request.
        /// </summary>
        public interface IIsLoading
        {
            string Contents { get; }

            string Path { get; }

            bool IsLoading { get; set; }

            int Priority { get; }
        }
    }
}
