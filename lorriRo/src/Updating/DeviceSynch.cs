/*
 * Copies user data folders between this device and a per-device store on a server, in both
 * directions, using only static state. An upload gates on license and user opt-in, then walks each
 * ServerPath folder and picks files either by comparing them with the server manifest or by their
 * write time against the last sync time. Each chosen file is registered with the server for a
 * GUID, then posted as multipart form data. A download fetches a source device's manifest, skips
 * files whose size and write time already match, and fetches each other file to a ".dl" sibling.
 * It checks that file's size and may ask the user before moving it into place. IsSyncingNow,
 * s_CurrentSyncPath, RequestSyncAbort and the counters are shared by both directions, and nested
 * classes carry the JSON payloads and parse the pipe-separated manifest lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.Licensing;

namespace lorriRo.Updating
{
    /// <summary>
    /// All members are static, so there is one sync state per process and the upload and download
    /// paths share it.
    /// </summary>
    class DeviceSynch
    {
        #region Public Methods & Props
        
        #region Static Props

        /// <summary>
        /// Polled before each folder and each file in both directions. It is set back to false when
        /// a download starts, when an upload passes its gates, and in UploadFoldersToServer's
        /// finally, so a request affects only the run in progress.
        /// </summary>
        public static bool RequestSyncAbort = false;

        /// <summary>
        /// Raised from the finally blocks of UploadFoldersToServer and
        /// DownloadDeviceFilesFromServer, so it fires after success, failure or an exception alike.
        /// </summary>
        public static event Action SyncCompletedEvent;
        /// <summary>
        /// Arguments are the folder, the 1-based index of the current file and the total. On upload
        /// both count only the files chosen. On download the index counts every manifest entry,
        /// skipped ones included, so it can jump, for example from 2 to 5.
        /// </summary>
        public static event Action<ServerPath, int, int> SyncUpdateEvent;
        /// <summary>
        /// Raised only on a non-archived upload with promptToDelete set, and only with server
        /// entries that have no matching local file name.
        /// </summary>
        public static event Action<ServerPath, List<UserManifest.ManifestFileEntry>> OnExcessServerFilesOnUpload;
        
        /// <summary>
        /// Set when a folder transfer starts and never cleared, so it is meaningful only while
        /// IsSyncingNow is true.
        /// </summary>
        private static ServerPath s_CurrentSyncPath;
        /// <summary>
        /// Moved three minutes past the application time each time AutoUploadFilesToServer gets
        /// past its gates. Unforced calls before that time do nothing.
        /// </summary>
        private static Time s_EarliestTimeToAutoUpload;

        /// <summary>
        /// Counts files actually moved into place during one download run.
        /// DownloadDeviceFilesFromServer resets it and returns true only when it ends above zero.
        /// </summary>
        private static int CountDownloadFiles = 0;
        /// <summary>
        /// Incremented each time the user agrees to replace an instrument layout from another
        /// device.
        /// </summary>
        public static int CountInstrumentConfigsReplacedOnDownload = 0;
        /// <summary>
        /// Download files skipped because the local size and write time both match the manifest
        /// entry.
        /// </summary>
        public static int CountDownloadFilesAlreadySynced = 0;
        /// <summary>
        /// Downloads whose size did not match the manifest entry and were therefore thrown away.
        /// </summary>
        public static int DownloadFailCount = 0;
        /// <summary>
        /// Incremented just before each multipart post, so it also counts posts that then throw.
        /// </summary>
        public static int CountUploadFiles = 0;
        /// <summary>
        /// Upload candidates skipped because the manifest already has the same write time and size.
        /// </summary>
        public static int CountUploadFilesAlreadySynced = 0;

        /// <summary>
        /// The Main folder is synced by this fixed list and not by a directory scan. Names missing
        /// on disk are skipped by the time filter, but on the manifest path they reach _UploadFile,
        /// which logs them and treats them as done.
        /// </summary>
        public static string[] MainFiles = new string[] {
            "settings.xml", "AircraftProfiles.config", "CustomLocations.txt",
        };
        #endregion

        #region Public Enums
        /// <summary>
        /// Each member names a server-side folder. UserManifest and UserFileInfo send it with
        /// ToString, so renaming a member changes the value sent to the server.
        /// </summary>
        public enum ServerPath
        { 
            Main, 
            Instruments,
            CustomWaypoints,
            Aircrafts, 
            Checklists, 
            Plans, 
            Filed,
            Trails,
            Logs,
            Sketches,
            FiledHistory,
            WBRecords,
        };

        /// <summary>
        /// Gives the label used in prompts, such as the delete-extra-files dialog. Values outside
        /// the enum fall to "Unknown".
        /// </summary>
        public static string GetServerPathName(ServerPath srvPath)
        {
            switch (srvPath)
            {
                case ServerPath.Main:
                    return "Main User Settings";
                case ServerPath.Instruments:
                    return "Instrument Layouts";
                case ServerPath.CustomWaypoints:
                    return "Custom Waypoints";
                case ServerPath.Aircrafts:
                    return "Aircraft Profiles";
                case ServerPath.Checklists:
                    return "Checklists";
                case ServerPath.Plans:
                    return "Flight Plans";
                case ServerPath.Trails:
                    return "Flight Trails";
                case ServerPath.Filed:
                    return "Filed Plans";
                case ServerPath.FiledHistory:
                    return "Filed History";
                case ServerPath.WBRecords:
                    return "Wt/Bal Records";
                case ServerPath.Logs:
                    return "Debug Logs";
                case ServerPath.Sketches:
                    return "Sketches";
                default:
                    return "Unknown";
            }
        }
        #endregion

        #region Static Properties
        /// <summary>
        /// Each of these is true only while a transfer of that one folder is running.
        /// </summary>
        public static bool IsSyncingMainPath { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.Main; } }
        public static bool IsSyncingInstrumentsPath { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.Instruments; } }
        public static bool IsSyncingCustomWaypoints { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.CustomWaypoints; } }
        public static bool IsSyncingAircrafts { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.Aircrafts; } }
        public static bool IsSyncingChecklists { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.Checklists; } }
        public static bool IsSyncingFlightPlans { get { return IsSyncingNow && s_CurrentSyncPath == ServerPath.Plans; } }

        /// <summary>
        /// Set true at the start of each single-folder transfer and cleared in its finally. It
        /// therefore drops to false for a moment between folders of a multi-folder run, and a
        /// second transfer started then is not blocked by it.
        /// </summary>
        public static bool IsSyncingNow { get; private set; }
        /// <summary>
        /// Written on every CanSynchUserFiles call. AutoUploadFilesToServer returns before calling
        /// that check again while this is true, so only another call path, such as a manual upload,
        /// can lower it.
        /// </summary>
        public static bool IsAutoSynchDisabled = false;
        #endregion

        #region Static Methods

        /// <summary>
        /// Caches only a positive answer. Once true it stays true for the life of the process, even
        /// if plans are later removed.
        /// </summary>
        private static bool s_FoundFlightPlans = false;

        /// <summary>
        /// Decides whether an automatic upload is worth running. The license must allow it and the
        /// user must not have turned syncing off. Then any one sign of user data is enough: a past
        /// sync, a current aircraft ID, custom locations, or saved flight plans. Any exception
        /// counts as "no".
        /// </summary>
        public static bool ShouldUserAutoUpload()
        {
            try
            {
                if (!CanSynchUserFiles())
                    return false;

                if (CurrentState.Settings.IsDeviceSyncingDisabled)
                    return false;

                // A nonzero value means some earlier upload run completed and stored its start
                // time.
                if (CurrentState.PersistentState2.LastUserFileSyncDateTicks != 0)
                    return true;

                if (!string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
                    return true;

                var count = Data.CustomLocation.Controller.Instance.AllCount();
                if (count > 0)
                    return true;

                if (AreThereFlightPlans())
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("DevicSynch.ShouldUserAutoUpload() - failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Besides returning the answer, it sets or clears IsAutoSynchDisabled on every call. A
        /// missing license, a trial subscription, a license not valid for this device, or an empty
        /// security token all fail the check.
        /// </summary>
        public static bool CanSynchUserFiles()
        {
            var lic = License.Instance;
            if (lic == null || lic.IsTrialSubscription || !lic.IsValidForThisDevice || string.IsNullOrEmpty(lic.User.SecurityToken))
            {
                IsAutoSynchDisabled = true;
                return false;
            }
            DeviceSynch.IsAutoSynchDisabled = false;
            return true;
        }

        /// <summary>
        /// True until the first UploadFoldersToServer call finishes. Until then, every non-archived
        /// folder is compared against the server manifest instead of the last sync time.
        /// </summary>
        private static bool s_IsFirstUpload = true;

        /// <summary>
        /// Checks cheapest first: that the plan folder exists, then whether the active plan is
        /// saved to the list, then for any "*.ifp" file. A negative result is not cached, so it is
        /// computed again next time.
        /// </summary>
        public static bool AreThereFlightPlans()
        {
            if (s_FoundFlightPlans)
                return true;

            try
            {
                if (!Directory.Exists(lorriRo.Application.AppLogic.FlightPlanDir))
                    return false;

                if (CurrentState.FlightPlan.IsSavedToList)
                {
                    s_FoundFlightPlans = true;
                    return true;
                }

                var fpNames = Directory.GetFiles(lorriRo.Application.AppLogic.FlightPlanDir, "*.ifp");
                if (fpNames == null || fpNames.Length == 0)
                    return false;

                s_FoundFlightPlans = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("AreThereFlightPlans() failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Background entry point for uploading every folder except Logs. forced skips only the
        /// three-minute throttle, not the license, opt-in or open-form checks. For example, an
        /// unforced call at minute 10 sets the next allowed time to minute 13, so a call at minute
        /// 12 returns. A forced call at minute 12 runs and pushes the limit to minute 15.
        /// </summary>
        public static void AutoUploadFilesToServer(bool forced)
        {
            if (IsAutoSynchDisabled)
                return;

            if (!DeviceSynch.ShouldUserAutoUpload())
                return;

            // An open folder-selection form means the user is choosing a manual sync, so the
            // automatic one stays out of the way.
            if (SelectSyncFoldersForm.IsFormShowing)
                return;

            // don't try again for a while after the last attempt
            if (!forced && Time.ApplicationTime < s_EarliestTimeToAutoUpload)
                return;

            // don't try again for a few minutes
            s_EarliestTimeToAutoUpload = Time.ApplicationTime + Time.FromMinutes(3);
            
            // isUserSelected is false, so a user who answers No to the opt-in prompt ends this run
            // with nothing uploaded. The uploaded count is ignored here.
            DeviceSynch.UploadFoldersToServer(
                false, false, false, out var clientUploadCount,
                ServerPath.Main,
                ServerPath.CustomWaypoints,
                ServerPath.Aircrafts, 
                ServerPath.Checklists, 
                ServerPath.Plans, 
                ServerPath.Filed, 
                ServerPath.FiledHistory,
                ServerPath.WBRecords,
                ServerPath.Instruments,
                ServerPath.Sketches,
                ServerPath.Trails
            );
        }

        /// <summary>
        /// Lower bound for write times on the time-based upload path. Older files have their write
        /// time raised to this value and are not uploaded in that pass. Later passes include them
        /// only if the stored sync time is at or below this value.
        /// </summary>
        private static readonly DateTime OldestModDate = new DateTime(2010, 1, 1);

        /// <summary>
        /// Public upload wrapper. It resets the upload counters, turns any exception into false,
        /// and always raises SyncCompletedEvent and clears s_IsFirstUpload and RequestSyncAbort
        /// afterwards. The return value is true when at least one folder finished without error.
        /// </summary>
        public static bool UploadFoldersToServer(bool forceAll, bool promptToDelete, bool isUserSelected, out int uploadCount, params ServerPath[] paths)
        {
            uploadCount = 0;
            try
            {
                CountUploadFiles = 0;
                CountUploadFilesAlreadySynced = 0;
                return _UploadFoldersToServer(forceAll, promptToDelete, isUserSelected, out uploadCount, paths);
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSynch.UploadFoldersToServer() - failed: {0}", ex);
                return false;
            }
            finally
            {
                if (SyncCompletedEvent != null)
                    SyncCompletedEvent();

                s_IsFirstUpload = false;
                RequestSyncAbort = false;
            }
        }

        /// <summary>
        /// Runs the gates and the opt-in prompt, uploads the folders, then records the sync time.
        /// It returns false without touching the server if the license check fails, a transfer is
        /// already running, or no paths were given.
        /// </summary>
        private static bool _UploadFoldersToServer(bool forceAll, bool promptToDelete, bool isUserSelected, out int uploadCount, params ServerPath[] paths)
        {
            uploadCount = 0;
            if (!CanSynchUserFiles())
                return false;

            if (IsSyncingNow)
                return false;

            if (paths.Length == 0)
                return false;

            RequestSyncAbort = false;

            // Taken before any file is uploaded. A file edited while the run is under way then has
            // a write time at or after the stored sync time, and the next time-based pass picks it
            // up.
            var now = Time.Now;

            if (!DisclaimerForm.SkipDisclaimer)
            {
                // The prompt appears when syncing is turned off or no upload has ever completed,
                // unless the disclaimer flag says to skip it.
                if (CurrentState.Settings.IsDeviceSyncingDisabled || CurrentState.PersistentState2.LastUserFileSyncDateTicks == 0)
                {
                    const string Btn1 = "Enable Auto-Upload";
                    var btn2 = isUserSelected ? "Just Once" : "No thanks";

                    const string msg =
                        "For your convenience, iFly would like to auto-upload your user settings, flight plans, "
                            + "and instrument layouts to our Cloud, so that these can be transferred to a replacement device, "
                            + "to another one of your devices, or back to this device if you were to uninstall iFly.\n\n"
                            + "Would you like to enable Auto-Upload of these files for your convenience?\n\n"
                            + "If not, you can still manually upload files from 'Menu => Setup => Sync Devices' as desired.\n\n"
                            + "You can change your mind on this at any time.";

                    var result = _PromptUserNow(2, msg, "Auto-Upload User Files?", iMessageBox.Buttons.YesNo, Btn1, btn2);
                    // Only an explicit No disables. Yes, and the None returned when the prompt
                    // could not be shown, both count as enabling.
                    var disable = result == iDialogResult.No;
                    // Settings are saved, and the follow-up message shown, only when the answer
                    // differs from the stored setting.
                    if (CurrentState.Settings.IsDeviceSyncingDisabled != disable)
                    {
                        CurrentState.Settings.IsDeviceSyncingDisabled = disable;
                        CurrentState.Settings.Save();
                        
                        var enable = disable ? "Disabled." : "Enabled.";
                        var disableReminder = disable
                                                  ? "iFly will ask to re-enable the Auto-Upload feature (recommended)."
                                                  : "Uncheck ALL of the boxes, tap 'Upload', and iFly will confirm if you'd like to Disable this Auto-Upload feature.";

                        var msg2 =
                            "Auto-Uploading of user files has now been " + enable + "\n\n"
                                + "You can change your mind later by selecting 'Menu => Setup => Sync Devices => Upload Files' "
                                + "and then " + disableReminder;

                        _PromptUserNow(0, msg2, "Auto-Upload " + enable, iMessageBox.Buttons.OK, "OK", "");
                    }
                    // A manual upload goes ahead after a No, which is the "Just Once" case. An
                    // automatic one stops here.
                    if (disable && !isUserSelected)
                        return false;
                }
            }

            var success = _UploadFoldersToServer(forceAll, promptToDelete, ref uploadCount, paths);

            // An aborted or incomplete run keeps the old sync time, so files skipped by it stay
            // newer than it and are retried.
            if (!RequestSyncAbort && !s_UploadRunIncomplete)
            {
                // Stored only when the run was not aborted and every folder returned true. A run
                // with any failed or skipped folder keeps the old time.
                CurrentState.PersistentState2.LastUserFileSyncDateTicks = now.Ticks;
                CurrentState.PersistentState2.Save();
            }
            
            if (success)
            {
                // The completion message is posted only when at least one file was counted as
                // uploaded.
                if (uploadCount > 0)
                    CurrentState.App.MessageControl.AddMessage(3, "User Data Upload - Complete", 1);

                Log.Info("DeviceSync.AutoSyncToServer() - attempt completed: {0}, {1}", success, uploadCount);
            }
            else
                Log.Warn("DeviceSync.AutoSyncToServer() - attempt failed: {0}", uploadCount);

            return success;
        }

        /// <summary>
        /// Holds the response of the most recent manifest request from any caller, starting at
        /// Accepted. A Rejected value stops the remaining folders of an upload.
        /// </summary>
        static LRC s_LastGetManifestResponse = LRC.Accepted;

        /// <summary>
        /// True from the start of a folder loop until the loop ends with every folder succeeding.
        /// An early return leaves it true, so the sync time is not advanced.
        /// </summary>
        private static bool s_UploadRunIncomplete = false;

        /// <summary>
        /// The result is true if any folder succeeded, while allOk records whether all of them did.
        /// For example, with three folders where the second fails, this returns true, but
        /// s_UploadRunIncomplete stays true.
        /// </summary>
        private static bool _UploadFoldersToServer(bool forceAll, bool promptToDelete, ref int uploadCount, params ServerPath[] paths)
        {
            var retVal = false;
            var allOk = true;
            s_UploadRunIncomplete = true;
            foreach (var srvPath in paths)
            {
                var folderOk = _UploadFolderToServer(srvPath, forceAll, promptToDelete, ref uploadCount);
                retVal |= folderOk;
                allOk &= folderOk;
                // Checked after each folder. App shutdown or a rejected manifest request ends the
                // loop at once with false and leaves the run marked incomplete.
                if (CurrentState.App.IsShuttingDown || s_LastGetManifestResponse == LRC.Rejected)
                    return false;
            }

            s_UploadRunIncomplete = !allOk;
            return retVal;
        }

        /// <summary>
        /// Uploads one folder. It returns false on abort, on a failed manifest fetch, on the first
        /// failed file, or on an exception, and true once every chosen file has been handled.
        /// </summary>
        private static bool _UploadFolderToServer(ServerPath srvPath, bool forceAll, bool promptToDelete, ref int uploadCount)
        {
            if (RequestSyncAbort)
                return false;

            s_CurrentSyncPath = srvPath;
            IsSyncingNow = true;
            try
            {
                List<string> filenames = null;
                var localPath = _GetFilesForServerPath(srvPath, ref filenames);
                var maxKB = _GetMaxFolderSizeKB(srvPath);

                // Zero ticks, meaning no sync yet, gives the minimum DateTime, so on the
                // time-based path every file at or above OldestModDate qualifies.
                var lastSyncTime = new DateTime(CurrentState.PersistentState2.LastUserFileSyncDateTicks);

                // Replaced by the list that one of the filters below returns.
                var filesToUpload = new List<FileInfo>(filenames.Count); 
                var isArchived = false;
                // Filed, FiledHistory and WBRecords always go through the manifest comparison,
                // whatever the other flags say.
                switch (srvPath)
                {
                    case ServerPath.Filed:
                    case ServerPath.FiledHistory:
                    case ServerPath.WBRecords:
                        isArchived = true;
                        // These are archived files, which are never changed on disk (aside from Undock).
                        // We check the server manifest to see if we need to sync these
                        var extraFiles = new List<UserManifest.ManifestFileEntry>();
                        filesToUpload = _FilterFilesToUploadBasedOnManifest(srvPath, localPath, forceAll, filenames, extraFiles);
                        // Server entries with no local file of the same name are deleted from this
                        // device's server store without asking the user. A failed delete is logged
                        // by DeleteFile and does not stop the upload.
                        if (extraFiles.Count > 0)
                        {
                            foreach (var file in extraFiles)
                                DeviceSynch.DeleteFile(srvPath, file.Filename);
                        }

                        break;
                }

                // A null list means the manifest could not be fetched. For other folders the
                // manifest is used on the first upload in this process, when promptToDelete is
                // set, or when the clock reads earlier than the stored sync time, where a time
                // filter would miss fresh files. In all other cases the cheaper time filter is
                // used.
                if (isArchived)
                {
                    if (filesToUpload == null)
                        return false;
                }
                else if (s_IsFirstUpload || promptToDelete || Time.Now < lastSyncTime)
                {
                    // On-device Plans and Checklists can be updated/deleted [#iss395]
                    var localExtraFiles = new List<UserManifest.ManifestFileEntry>();
                    // _FilterFilesToUploadBasedOnManifest removes matched names from filenames.
                    // Archived folders do not reach this call; their manifest pass above is final.
                    filesToUpload = _FilterFilesToUploadBasedOnManifest(srvPath, localPath, forceAll, filenames, localExtraFiles);
                    if (filesToUpload == null)
                        return false;
                    // Extra server entries are only reported through the event here. Nothing is
                    // deleted on this path.
                    if (promptToDelete && localExtraFiles.Count > 0 && OnExcessServerFilesOnUpload != null)
                        OnExcessServerFilesOnUpload(srvPath, localExtraFiles);
                }
                else
                {
                    // This path needs no server request. It picks files whose write time is at or
                    // after the last sync time.
                    filesToUpload = _FilterFilesToUploadBasedOnLastSyncTime(lastSyncTime, localPath, forceAll, filenames);
                }

                var count = 0;
                // An abort or shutdown between files returns false and leaves the remaining files
                // for the next run.
                foreach (var fi in filesToUpload)
                {
                    if (RequestSyncAbort)
                        return false;
                    if (CurrentState.App.IsShuttingDown)
                        return false;

                    count++;
                    if (SyncUpdateEvent != null)
                        SyncUpdateEvent(srvPath, count, filesToUpload.Count);

                    // _UploadFile returns true for the active log file and for files that no
                    // longer exist. Those therefore still add to uploadCount.
                    if (!_UploadFile(srvPath, fi))
                        return false;

                    uploadCount++;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSync.SyncFolderToServer() - failed: {0}, {1}", srvPath, ex);
                return false;
            }
            finally
            {
                // Runs even on the early returns above, so a failed folder never leaves the busy
                // flag set.
                IsSyncingNow = false;
            }
        }

        /// <summary>
        /// Waits up to seven one-second sleeps for a running transfer, then gives up with false.
        /// With msLoop at 7, the seventh sleep brings it to 0 and the next busy check returns. A
        /// failure in one folder does not stop the others. The result says whether any file was
        /// replaced, not whether every folder succeeded.
        /// </summary>
        public static bool DownloadDeviceFilesFromServer(string sourceDeviceID, bool forceAll, params ServerPath[] srvPaths)
        {
            var msLoop = 7;
            while (DeviceSynch.IsSyncingNow)
            {
                if (msLoop <= 0)
                    return false;

                Utilities.ThreadSleep(1000);
                --msLoop;
            }

            RequestSyncAbort = false;

            CountDownloadFiles = 0;
            DeviceSynch.DownloadFailCount = 0;
            DeviceSynch.CountInstrumentConfigsReplacedOnDownload = 0;
            CountDownloadFilesAlreadySynced = 0;
            try
            {
                foreach (var srvPath in srvPaths)
                {
                    if (RequestSyncAbort)
                        break;

                    // Each folder logs its own failure, so the result is not needed here.
                    _DownloadFolderFromServer(sourceDeviceID, srvPath, forceAll);
                }
                return CountDownloadFiles > 0;
            }
            finally
            {
                if (SyncCompletedEvent != null)
                    SyncCompletedEvent();
            }
        }

        /// <summary>
        /// Downloads one folder from the given device's store. It returns false when a transfer is
        /// already running, when the manifest fetch fails, on abort, or on an exception.
        /// </summary>
        private static bool _DownloadFolderFromServer(string sourceDeviceID, ServerPath srvPath, bool forceAll)
        {
            if (IsSyncingNow)
                return false;

            s_CurrentSyncPath = srvPath;
            IsSyncingNow = true;
            try
            {
                // This request also updates s_LastGetManifestResponse, which a later upload reads.
                var manifest = GetServerManifest(srvPath, sourceDeviceID);
                if (manifest == null)
                {
                    Log.Error("SyncFolderFromServer() - failed: {0}, {1}", sourceDeviceID, srvPath);
                    return false;
                }

                var folder = _GetFolderPath(srvPath);
                Utilities.Paths.EnsureDirectoryExists(folder);

                var count = 0;
                foreach (var file in manifest.Files)
                {
                    if (RequestSyncAbort)
                        return false;

                    // Incremented before the skip checks, so the progress index follows the file's
                    // position in the manifest.
                    count++;

                    if (srvPath == ServerPath.Main)
                    {
                        // Main and Instruments share one local folder. Instrument layout files in
                        // the Main manifest are skipped here, so only the Instruments path brings
                        // them in.
                        if (file.Filename.StartsWith("instSetting"))
                            continue;
                    }

                    // The path is built by plain concatenation. _IsPathInsideFolder then rejects
                    // empty names and names that resolve outside the folder, for example "../x"
                    // under "/u/plans/" resolving to "/u/x".
                    var filepath = folder + file.Filename;
                    if (string.IsNullOrEmpty(file.Filename) || !_IsPathInsideFolder(folder, filepath))
                    {
                        Log.Warn("DeviceSync.SyncFolderFromServer() - skipping file outside of folder: {0}, {1}", srvPath, file.Filename);
                        continue;
                    }

                    var exists = Utilities.Paths.FileExists(filepath);                    
                    // A file counts as already present only when both its length and its
                    // write-time ticks match. forceAll downloads it anyway.
                    if (!forceAll && exists)
                    {
                        var fi = new FileInfo(filepath);
                        if (fi.Length == file.FileSize)
                        {
                            if (fi.LastWriteTime.Ticks == file.ModDate.Ticks)
                            {
                                CountDownloadFilesAlreadySynced++;
                                continue;
                            }
                        }
                    }

                    if (SyncUpdateEvent != null)
                        SyncUpdateEvent(srvPath, count, manifest.Files.Count);

                    // Returns the verified ".dl" path, or null on any failure, which leaves the
                    // local file untouched.
                    var dlPath = _DownloadFile(sourceDeviceID, srvPath, folder, file.Filename, filepath, file);
                    if (dlPath != null)
                    {
                        var overwriteMain = true;
                        // The user is asked only when a local copy exists and the source is
                        // another device. Restoring this device's own files overwrites without a
                        // prompt.
                        if (exists && sourceDeviceID != DeviceInfo.GetLocalDeviceID())
                            overwriteMain = _PromptUserForDownloadOverwriteFromAnotherDevice(DeviceInfo.GetDeviceModelWithID(sourceDeviceID), srvPath, file.Filename, filepath, dlPath);

                        if (overwriteMain)
                        {
                            // If the old file cannot be deleted, the download is thrown away and
                            // the local file is kept. Otherwise the counter goes up and the ".dl"
                            // file is renamed into place.
                            if (exists && !Utilities.Paths.TryDeleteFile(filepath))
                            {
                                Utilities.Paths.TryDeleteFile(dlPath);
                                Log.Warn("DeviceSync.SyncFolderFromServer() - failed to delete file: {0}", filepath);
                            }
                            else
                            {
                                CountDownloadFiles++;
                                File.Move(dlPath, filepath);
                            }
                        }
                        else
                        {
                            Utilities.Paths.TryDeleteFile(dlPath);
                        }
                    }
                }

                // Reached only after the whole manifest was walked. An abort returns earlier and
                // skips the deletion prompt.
                _PromptUserToDeleteExcessFilesAfterDownload(sourceDeviceID, srvPath, manifest);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSync.SyncFolderToServer() - failed: {0}, {1}", srvPath, ex);
                return false;
            }
            finally
            {
                IsSyncingNow = false;
            }
        }

        /// <summary>
        /// Both paths are resolved with GetFullPath, and the base gets a trailing separator. The
        /// target must be strictly longer and begin with the base under an ordinal, case-sensitive
        /// comparison. So the folder itself, or a sibling such as "/u/plans2/x" next to
        /// "/u/plans/", does not count as inside. An empty folder means the current directory.
        /// </summary>
        private static bool _IsPathInsideFolder(string folder, string filepath)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(filepath);
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Offers to delete local files that the source device's manifest does not list. Main and
        /// Instruments are excluded. The user must confirm twice, and any failure is logged without
        /// being rethrown.
        /// </summary>
        static void _PromptUserToDeleteExcessFilesAfterDownload(string sourceDeviceID, ServerPath srvPath, UserManifest manifest)
        {
            if (srvPath == ServerPath.Main || srvPath == ServerPath.Instruments)
                return;

            try
            {
                var model = DeviceInfo.GetDeviceModelWithID(sourceDeviceID);
                var localFilenames = new List<string>();
                _GetFilesForServerPath(srvPath, ref localFilenames);
                foreach (var file in manifest.Files)
                {
                    localFilenames.Remove(file.Filename);
                }
                // Example: local names a, b and c against a manifest holding a leaves b and c, a
                // count of 2, so the prompt is shown. A single extra file is left alone without a
                // prompt.
                var dlExtraCount = localFilenames.Count; 
                if (dlExtraCount <= 1)
                    return;

                var ptype = GetServerPathName(srvPath);
                // The capacity estimate allows for the fixed text plus about 40 characters for
                // each listed name.
                var sb = new StringBuilder(400 + dlExtraCount * 40);
                sb.Append("There are ").Append(dlExtraCount).Append(" extra '" + ptype + "' files found on your local device which didn't exist on source device '");
                sb.Append(model).Append("'.\n\n");
                sb.Append("Delete these ").Append(dlExtraCount).Append(" extra '" + ptype + "'?\n\n");
                foreach (var str in localFilenames)
                {
                    sb.Append("  - '");
                    sb.Append(str);
                    sb.AppendLine("'");
                }
                sb.AppendLine("\nTap 'Delete Files' to delete these '" + ptype + "' listed above.");
                // Button 1 is highlighted. Only Yes on both this prompt and the next one deletes
                // anything.
                var result = _PromptUserNow(1, sb.ToString(), "Delete " + dlExtraCount + " Extra " + ptype + "?", iMessageBox.Buttons.YesNo, "Delete Files", "Keep Files");
                if (result == iDialogResult.Yes)
                {
                    result = _PromptUserNow(1, "Are you sure that you want to delete these " + dlExtraCount + " " + ptype + " from your local device?", "Confirm: Delete Extra " + ptype + "?", iMessageBox.Buttons.YesNo, "Delete Files", "Keep Files");
                    if (result == iDialogResult.Yes)
                    {
                        var folder = _GetFolderPath(srvPath);
                        foreach (var str in localFilenames)
                        {
                            var filepath = folder + str;
                            if (Utilities.Paths.TryDeleteFile(filepath))
                                Log.Info("DeviceSync Extra File Deleted: {0}", filepath);
                            else
                                Log.Warn("DeviceSync - failed to delete Extra File: {0}", filepath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSync._PromptUserToDeleteExcessFilesAfterDownload() - failed: {0}, {1}", srvPath, ex);
            }
        }

        /// <summary>
        /// Two steps: UploadUserFile registers the file and returns a GUID, then the bytes are
        /// posted to the upload URL carrying that GUID. It returns true, without posting, for the
        /// active log file and for missing files, and false for a rejected request or any
        /// exception.
        /// </summary>
        private static bool _UploadFile(ServerPath srvPath, FileInfo fi)
        {
            try
            {
                var filepath = fi.FullName;

                // An exact string comparison of full paths. It keeps the log file that is still
                // being written from being posted.
                if (filepath == Log.FilePath)  // skip it if it's the active log file that we're writing to
                    return true;

                if (!Utilities.Paths.FileExists(filepath))
                {
                    Log.Warn("UploadFile() - failed, can't find file: {0}", filepath);
                    return true;
                }

                var lic = License.Instance;
                var filename = fi.Name;

                UserFileInfo outInfo;
                // Sends this device's ID, the folder and the local write-time ticks. UserFileInfo
                // adds ticks to the request only when they are nonzero.
                var response = Server.UploadUserFile(lic.Email, lic.User.SecurityToken, lic.DeviceID, srvPath, fi.LastWriteTime.Ticks, filename, out outInfo);
                if (response != LRC.Success)
                {
                    Log.Warn("UploadFile() - failed web response: {0}, {1}, {2}", response, srvPath, fi.FullName);
                    return false;
                }

                var url = UpdaterConstants.UserUploadRequestUrl + "?GUID=" + outInfo.GUID;

                DeviceSynch.CountUploadFiles++;

                // Errors from the post itself are logged inside __UploadFile and rethrown, so this
                // returns false for them.
                __UploadFile(url, filepath);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSynch.UploadFile() - failed: {0}, {1}, {2}", srvPath, fi.Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the whole multipart body in a MemoryStream and then copies it to an array before
        /// sending. Peak memory is therefore about twice the file size. Exceptions from reading the
        /// file or opening the request stream propagate to _UploadFile.
        /// </summary>
        private static void __UploadFile(string url, string filepath)
        {
            var filename = Utilities.Paths.GetFileNameFromPath(filepath);

            // The boundary comes from the current ticks in hex, so it changes with every call.
            var boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            var httpReq = (HttpWebRequest)WebRequest.Create(url);
            httpReq.ContentType = "multipart/form-data; boundary=" + boundary;
            httpReq.Method = "POST";
            // Applies to opening the request stream and to getting the response, each with a limit
            // of 7000 ms.
            httpReq.Timeout = 7000;
            httpReq.KeepAlive = true;

            // Write the start of form header
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");

            string format = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";


            Stream memstr = new MemoryStream();
            memstr.Write(boundarybytes, 0, boundarybytes.Length);

            string header = string.Format(format, "uplTheFile", filepath);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            memstr.Write(headerbytes, 0, headerbytes.Length);

            using (var fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memstr.Write(buffer, 0, bytesRead);
                }
            }

            memstr.Write(trailer, 0, trailer.Length);
            // ContentLength has to be set before GetRequestStream, so the body is fully buffered
            // first.
            httpReq.ContentLength = memstr.Length;
            using (Stream requestStream = httpReq.GetRequestStream())
            {
                memstr.Position = 0;
                byte[] tempBuffer = new byte[memstr.Length];
                memstr.Read(tempBuffer, 0, tempBuffer.Length);
                memstr.Close();

                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            }

            WebResponse wresp = null;
            try
            {
                wresp = httpReq.GetResponse();
                // The body of the response is read and discarded. Only an exception marks a failed
                // post.
                new StreamReader(wresp.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("DeviceSync.UploadFile() - failed: {0}, {1}", filepath, ex);
                throw;
            }
            finally
            {
                if (wresp != null)
                {
                    wresp.Close();
                    wresp = null;
                }
                httpReq = null;
            }
        }

        /// <summary>
        /// Fetches one file for the given source device into a ".dl" sibling and returns that path.
        /// It returns null if the server refuses, the file never appears, the size differs from the
        /// manifest, or anything throws.
        /// </summary>
        private static string _DownloadFile(string sourceDeviceID, ServerPath srvPath, string localFolder, string filename, string filepath, UserManifest.ManifestFileEntry file)
        {
            try
            {
                var lic = License.Instance;

                UserFileInfo outInfo;
                var response = Server.DownloadUserFile(lic.Email, lic.User.SecurityToken, sourceDeviceID, srvPath, filename, out outInfo);
                if (response != LRC.Success)
                {
                    Log.Warn("DownloadFile() - failed web response: {0}, {1}, {2}", response, srvPath, filepath);
                    return null;
                }

                var url = UpdaterConstants.UserDownloadRequestUrl + "?GUID=" + outInfo.GUID;

                // Downloading to a separate name keeps the existing file intact until the new one
                // has been verified and the caller decides to replace it.
                var filenameDL = filename + ".dl";
                var filepathDL = filepath + ".dl";
                Log.Info("DeviceSynch.DownloadFile(): {0}, {1}", srvPath, file);
                // The basePath is empty, so the relative URL is just the folder plus the ".dl"
                // name. The check below expects the result at filepath plus ".dl", which is the
                // same path because filepath is the folder plus the file name.
                DeviceSynch.__DownloadFile(url, "", false, localFolder, filenameDL, filepath, null);


                if (Utilities.Paths.FileExists(filepathDL))
                {
                    var fi = new FileInfo(filepathDL);
                    // A size mismatch counts as a failure. The partial file is deleted so it
                    // cannot be moved into place.
                    if (fi.Length != file.FileSize)
                    {
                        DeviceSynch.DownloadFailCount++;
                        Log.Warn("DeviceSynch.DownloadFile() - was the wrong size!: {0}, {1}, {2}, {3} != {4}", sourceDeviceID, srvPath, filepathDL, fi.Length, file.FileSize);
                        Utilities.Paths.TryDeleteFile(filepathDL);
                        return null;
                    }

                    // Stamping the manifest's mod time makes the next download's size-and-time
                    // check match, so the file is skipped next time.
                    SetFileLastWriteTime(filepathDL, file.ModDate);
                    return filepathDL;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSynch.DownloadFile() - failed: {0}, {1}, {2}}", srvPath, filepath, ex);
                return null;
            }
        }

        /// <summary>
        /// Only joins basePath, folder and name into the relative URL and forwards everything to
        /// Downloader, with no CRC and the last flag off.
        /// </summary>
        private static void __DownloadFile(string baseURL, string basePath, bool useGetAspx, string folder, string filenameDL, string filepath, string finalFolder)
        {
            var url = basePath + folder + filenameDL;
            Downloader.DownloadFile(baseURL, url, useGetAspx, folder, filenameDL, finalFolder, null, filepath, null, null, iCRC.Null, false);
        }

        /// <summary>
        /// Always targets this device's store, taken from the license device ID. It returns false
        /// on a refused request or an exception, after logging it.
        /// </summary>
        public static bool DeleteFile(ServerPath srvPath, string filename)
        {
            try
            {
                var lic = License.Instance;

                UserFileInfo outInfo;
                var response = Server.DeleteUserFile(lic.Email, lic.User.SecurityToken, lic.DeviceID, srvPath, filename, out outInfo);
                if (response != LRC.Success)
                {
                    Log.Warn("DeleteFile() - failed web response: {0}, {1}, {2}", response, srvPath, filename);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSynch.DeleteFile() - failed: {0}, {1}, {2}}", srvPath, filename, ex);
                return false;
            }
        }

        /// <summary>
        /// Walks the list from the end, so the result is in reverse order of filenames. Missing
        /// files are skipped. Example with a last sync at time T: a file written at T+1 or exactly
        /// at T is included, and one written at T-1 is not. forceAll includes every existing file.
        /// </summary>
        private static List<FileInfo> _FilterFilesToUploadBasedOnLastSyncTime(DateTime lastSyncTime, string localPath, bool forceAll, List<string> filenames)
        {
            var filesToUpload = new List<FileInfo>(filenames.Count);
            for (var i = filenames.Count - 1; i >= 0; i--)
            {
                var filename = filenames[i];

                var filepath = localPath + filename;
                var fi = new FileInfo(filepath);
                if (fi.Exists)
                {
                    if (forceAll)
                    {
                        filesToUpload.Add(fi);
                        continue;
                    }

	                // A write time before the floor is raised to the floor, and the file is left
	                // out of this pass.
	                var actualModDate = fi.LastWriteTime;
                    if (actualModDate.Ticks < OldestModDate.Ticks)
                        SetFileLastWriteTime(filepath, OldestModDate);
                    else if (fi.LastWriteTime.Ticks >= lastSyncTime.Ticks)
                        filesToUpload.Add(fi);
                }
            }

            return filesToUpload;
        }

        /// <summary>
        /// Compares local names with the server manifest for this device. It has side effects on
        /// its arguments: matched names are removed from filenames, and server entries with no
        /// local name are added to extraFiles. It returns null when the manifest cannot be fetched.
        /// </summary>
        private static List<FileInfo> _FilterFilesToUploadBasedOnManifest(ServerPath srvPath, string localPath, bool forceAll, List<string> filenames, List<UserManifest.ManifestFileEntry> extraFiles)
        {
            var filesToUpload = new List<FileInfo>(filenames.Count);
            var manifest = _GetServerManifest(srvPath);
            if (manifest == null)
                return null;

            // Example: the manifest holds a (10 bytes, time t1) and z, and the local names are a
            // and b. If a is 10 bytes with time t1 it only bumps the already-synced count, z goes
            // to extraFiles, and b is uploaded by the loop below.
            foreach (var file in manifest.Files)
            {
                var filename = file.Filename;
                // IndexOf removes only the first matching name, so one manifest entry consumes one
                // local name.
                var index = filenames.IndexOf(filename);
                if (index >= 0)
                {
                    filenames.RemoveAt(index);

                    var filepath = localPath + filename;
                    var fi = new FileInfo(filepath);

                    // Any difference in write-time ticks or length, or forceAll, puts the file in
                    // the upload list. Both must match for it to be skipped.
                    if (forceAll || (fi.LastWriteTime.Ticks != file.ModDate.Ticks || fi.Length != file.FileSize))
                        filesToUpload.Add(fi);
                    else
                        DeviceSynch.CountUploadFilesAlreadySynced++;
                }
                else
                {
                    extraFiles.Add(file);
                }
            }

            // these are probably new files that didn't previously exist
            foreach (var filename in filenames)
            {
                var filepath = localPath + filename;
                var fi = new FileInfo(filepath);

                filesToUpload.Add(fi);
            }

            return filesToUpload;
        }

        /// <summary>
        /// Size limits per folder in KB. Any value outside the known folders gives -1.
        /// </summary>
        private static int _GetMaxFolderSizeKB(ServerPath srvPath)
        {
            switch (srvPath)
            {
                case ServerPath.Main: return 400;
                case ServerPath.Instruments: return 400;
                case ServerPath.CustomWaypoints: return 400;
                case ServerPath.Aircrafts: return 400;
                case ServerPath.Checklists: return 400;
                case ServerPath.Plans: return 400;
                case ServerPath.Trails: return 40000;
                case ServerPath.Filed: return 40000;
                case ServerPath.FiledHistory: return 40000;
                case ServerPath.WBRecords: return 40000;
                case ServerPath.Logs: return 50000;
                case ServerPath.Sketches: return 7000;
                default: return -1;
            }
        }

        /// <summary>
        /// Asks the server for the devices registered to this account. It returns null and passes
        /// back the response code when the request is refused.
        /// </summary>
        public static UserDeviceList GetUserDeviceList(out LRC response)
        {
            var lic = License.Instance;

            UserDeviceList serverList;
            response = Server.GetUserDevices(lic.Email, lic.User.SecurityToken, out serverList);
            if (response != LRC.Success)
            {
                Log.Error("DeviceSync.GetServerManifest() - failed: {0}", response);
                return null;
            }

            return serverList;
        }

        /// <summary>
        /// A manifest for this device's own store, as used by upload comparisons.
        /// </summary>
        private static UserManifest _GetServerManifest(ServerPath srvPath)
        {
            return GetServerManifest(srvPath, License.Instance.DeviceID);
        }

        /// <summary>
        /// Returns the parsed manifest for one folder of the given device, or null if the request
        /// is refused.
        /// </summary>
        public static UserManifest GetServerManifest(ServerPath srvPath, string sourceDeviceID)
        {
            var lic = License.Instance;

            UserManifest serverList;
            var response = Server.GetUserManifest(lic.Email, lic.User.SecurityToken, sourceDeviceID, srvPath, out serverList);
            // Stored before the success check, so a refusal is recorded as well.
            s_LastGetManifestResponse = response;
            if (response != LRC.Success)
            {
                Log.Error("DeviceSync.GetServerManifest() - failed: {0}, {1}, {2}, {3}", response, srvPath, sourceDeviceID, lic.Email);
                return null;
            }

            return serverList;
        }

        /// <summary>
        /// Fills filenames, first creating or clearing it, and returns the local folder path. Main
        /// returns the fixed MainFiles list without looking at the disk. For the other folders
        /// several patterns add to the same list. The result is null for an unknown folder, and
        /// also when a scan throws, in which case the names found so far stay in the list.
        /// </summary>
        private static string _GetFilesForServerPath(ServerPath srvPath, ref List<string> filenames)
        {
            if (filenames == null)
                filenames = new List<string>();

            filenames.Clear();
            switch (srvPath)
            {
                case ServerPath.Main:
                    filenames.AddRange(MainFiles);
                    return _GetFolderPath(ServerPath.Main);
                case ServerPath.Instruments:
                    return _GetFilesFromFolder(srvPath, filenames, "instSetting*.xml");
                case ServerPath.CustomWaypoints:
                    {
                        _GetFilesFromFolder(srvPath, filenames, "*.png");
                        return _GetFilesFromFolder(srvPath, filenames, "*.ic*");
                    }
                case ServerPath.Aircrafts:
                    return _GetFilesFromFolder(srvPath, filenames, "*.iap");
                case ServerPath.Checklists:
                    return _GetFilesFromFolder(srvPath, filenames, "*.icl");
                case ServerPath.Plans:
                    return _GetFilesFromFolder(srvPath, filenames, "*.ifp");
                case ServerPath.Trails:
                    return _GetFilesFromFolder(srvPath, filenames, "*.log");
                case ServerPath.Filed:
                    return _GetFilesFromFolder(srvPath, filenames, "*.*");
                case ServerPath.FiledHistory:
                    return _GetFilesFromFolder(srvPath, filenames, "*.*");
                case ServerPath.WBRecords:
                    return _GetFilesFromFolder(srvPath, filenames, "*.iwbr");
                case ServerPath.Logs:
                    {
                        // Also include any .bin files found in the Logs folder.
                        _GetFilesFromFolder(srvPath, filenames, "*.txt");
                        return _GetFilesFromFolder(srvPath, filenames, "*.bin");
                    }
                case ServerPath.Sketches:
                    {
                        _GetFilesFromFolder(srvPath, filenames, "*.isp");
                        _GetFilesFromFolder(srvPath, filenames, "*.ism");
                        return _GetFilesFromFolder(srvPath, filenames, "*.isg");
                    }
                default:
                    return null;
            }
        }


        /// <summary>
        /// Main and Instruments map to the same user folder, which is why downloads of Main skip
        /// the instrument files.
        /// </summary>
        private static string _GetFolderPath(ServerPath srvPath)
        {
            switch (srvPath)
            {
                case ServerPath.Main:
                    return Constants.UserDir;
                case ServerPath.Instruments:
                    return Constants.UserDir;
                case ServerPath.CustomWaypoints:
                    return lorriRo.Data.CustomLocation.FolderPath;
                case ServerPath.Aircrafts:
                    return Constants.AircraftProfileDir;
                case ServerPath.Checklists:
                    return Constants.ChecklistDir;
                case ServerPath.Plans:
                    return lorriRo.Application.AppLogic.FlightPlanDir;
                case ServerPath.Trails:
                    return CurrentState.Gps.LogFolder;
                case ServerPath.Filed:
                    return FlightPlan.FiledPlan.Storage.BaseFolder;
                case ServerPath.FiledHistory:
                    return FlightPlan.FiledPlan.Storage.HistoryFolder;
                case ServerPath.WBRecords:
                    return lorriRo.WBProfile.RecordsFolder;
                case ServerPath.Logs:
                    return Log.LogFolderPath;
                case ServerPath.Sketches:
                    return SketchModeManager.DataFolder;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Adds the names matching each pattern in turn and returns the folder path. A folder that
        /// does not exist returns its path with nothing added, and any exception returns null after
        /// logging.
        /// </summary>
        private static string _GetFilesFromFolder(ServerPath srvPath, List<string> filenames, params string[] searchPatterns)
        {
            try
            {
                var localPath = _GetFolderPath(srvPath);
                if (!Directory.Exists(localPath))
                    return localPath;
                
                var dInfo = new DirectoryInfo(localPath);
                foreach (var ext in searchPatterns)
                {
                    var fInfos = dInfo.GetFiles(ext);
                    foreach (var fi in fInfos)
                    {
                        filenames.Add(fi.Name);
                    }
                }
                return localPath;
            }
            catch (Exception ex)
            {
                Log.Error("DeviceSych._GetFilesFromFolder() - failed: {0}, {1}", srvPath, ex);
                return null;
            }
        }

        /// <summary>
        /// Logs a failure together with whether the file exists, and does not throw, so callers
        /// carry on after a failed stamp.
        /// </summary>
        private static void SetFileLastWriteTime(string filepath, DateTime lastWriteTime)
        {
            try
            {
                File.SetLastWriteTime(filepath, lastWriteTime);
            }
            catch (Exception ex)
            {
                var exists = File.Exists(filepath);
                Log.ErrorLimited("DeviceSync.SetFileLastWriteTime() - failed: {0}, {1}, {2}, {3}", exists, lastWriteTime, filepath, ex);
            }
        }

        /// <summary>
        /// Picks the per-folder overwrite prompt. Folders not listed here are overwritten without
        /// asking.
        /// </summary>
        private static bool _PromptUserForDownloadOverwriteFromAnotherDevice(string sourceDevID, ServerPath srvPath, string filename, string filepath, string dlPath)
        {
            switch (srvPath)
            {
                case ServerPath.Main: return _PromptUserForDownloadOverwrite_Main(sourceDevID, filename, filepath, dlPath);
                case ServerPath.CustomWaypoints: return _PromptUserForDownloadOverwrite_CWP(sourceDevID, filename, filepath, dlPath);
                case ServerPath.Aircrafts: return _PromptUserForDownloadOverwrite_Aircrafts(sourceDevID, filename, filepath, dlPath);
                case ServerPath.Checklists: return _PromptUserForDownloadOverwrite_Checklists(sourceDevID, filename, filepath, dlPath);
                case ServerPath.Plans: return _PromptUserForDownloadOverwrite_Plan(sourceDevID, filename, filepath, dlPath);
                case ServerPath.Instruments: return _PromptUserForDownloadOverwrite_Instr(sourceDevID, filename, filepath, dlPath);
                default: return true;
            }
        }

        /// <summary>
        /// Only settings.xml and CustomLocations.txt get a prompt. Any other Main file,
        /// AircraftProfiles.config included, logs a warning and is overwritten.
        /// </summary>
        private static bool _PromptUserForDownloadOverwrite_Main(string sourceDevID, string filename, string filepath, string dlPath)
        {
            string name = null;
            if (filename == "settings.xml")
                name = "the User Settings";
            else if (filename == "CustomLocations.txt")
            {
                var count = Data.CustomLocation.Controller.Instance.AllCount();
                // With no custom waypoints stored there is nothing to lose, so the file is
                // replaced without asking.
                if (count == 0)
                    return true; // don't bother prompting for this if user has no custom waypoints

                name = "all " + count + " Custom Waypoints";
            }
            else
            {
                Log.WarnLimited("_PromptUserForDownloadOverwrite_Main() - unknown filename: {0}", filename);
                return true;
            }

            var msg = "Do you want to OVERWRITE " + name + " on your local device with those downloaded from device '" + sourceDevID + "'?";
            var result = _PromptUserNow(1, msg, "Overwrite " + name + "?", iMessageBox.Buttons.YesNo, "Overwrite", "Keep Existing");
            return result == iDialogResult.Yes;
        }
        /// <summary>
        /// Asks once per instrument file, and counts the agreed replacements for the caller to
        /// report.
        /// </summary>
        private static bool _PromptUserForDownloadOverwrite_Instr(string sourceDevID, string filename, string filepath, string dlPath)
        {
            var result = _PromptUserToOverwriteLocalData("Instrument Layouts", sourceDevID);
            if (result)
                DeviceSynch.CountInstrumentConfigsReplacedOnDownload++;

            return result;
        }
        private static bool _PromptUserForDownloadOverwrite_Checklists(string sourceDevID, string filename, string filepath, string dlPath)
        {
            return _PromptUserToOverwriteLocalData("Checklists", sourceDevID);
        }
        private static bool _PromptUserForDownloadOverwrite_Aircrafts(string sourceDevID, string filename, string filepath, string dlPath)
        {
            return _PromptUserToOverwriteLocalData("Aircraft Profiles", sourceDevID);
        }

        /// <summary>
        /// If the downloaded plan has the same name as the active plan, the active plan's save file
        /// is replaced with the downloaded copy and reloaded. The copy happens only after the old
        /// save file was deleted. Any failure is logged and leaves the active plan as it was.
        /// </summary>
        private static void _OverwriteActiveFlightPlanIfMatched(string fpName, string dlPath)
        {
			var curActiveName = CurrentState.FlightPlan.Name;
			if (!string.IsNullOrEmpty(curActiveName) && curActiveName == fpName)
			{
				try
				{
					var activeFilePath = FlightPlan.ActiveSavePath;
					if (Utilities.Paths.TryDeleteFile(activeFilePath))
					{
						File.Copy(dlPath, activeFilePath, true);

						CurrentState.FlightPlan = FlightPlan.LoadActive();
					}
				}
				catch (Exception ex)
				{
					Log.Error("_PromptUserForDownloadOverwrite_Plan() - failed to replace Active Plan: {0}, {1}", dlPath, ex);
				}

			}
		}


		/// <summary>
		/// Uses the answer remembered for all groups when there is one. Otherwise equal file
		/// lengths count as identical and are overwritten without a prompt, and only then is the
		/// user asked. That answer is stored in s_UserApprovesCWPOverwrites only when the user
		/// picks "All Groups", and this is the only place it is assigned, so it then holds for
		/// later downloads too.
		/// </summary>
		private static bool _PromptUserForDownloadOverwrite_CWP(string sourceDevID, string filename, string filepath, string dlPath)
		{
			var cwpName = filename.Replace(".icw", "");

			bool overwriteMain;
			if (s_UserApprovesCWPOverwrites != null)
				overwriteMain = s_UserApprovesCWPOverwrites.Value;
			else
			{
				var fi = new FileInfo(filepath);
				var dlFi = new FileInfo(dlPath);
				if (fi.Length == dlFi.Length)
					return true; // identical files, no need to prompt

				overwriteMain = _PromptUserToOverwriteLocalData("Custom Waypoint Group '" + cwpName + "'", sourceDevID, false);

				var msg2 = "Do you want to " + (overwriteMain ? "OVERWRITE all" : "keep all existing") + " Custom Waypoint Groups where the name matches, or just this one Group?";
				var result = _PromptUserNow(1, msg2, "For All Group Matches?", iMessageBox.Buttons.YesNo, "All Groups", "Just This One");
				if (result == iDialogResult.Yes)
					s_UserApprovesCWPOverwrites = overwriteMain;
			}

			return overwriteMain;
		}

        /// <summary>
        /// Works like the custom waypoint prompt but with its own remembered answer. When the
        /// answer is to overwrite, a matching active plan is replaced before the caller moves the
        /// downloaded file into place.
        /// </summary>
        private static bool _PromptUserForDownloadOverwrite_Plan(string sourceDevID, string filename, string filepath, string dlPath)
        {
            var fpName = filename.Replace(".ifp", "");

            bool overwriteMain;
            if (s_UserApprovesFlightPlanOverwrites != null)
                overwriteMain = s_UserApprovesFlightPlanOverwrites.Value;
            else
            {
                var fi = new FileInfo(filepath);
                var dlFi = new FileInfo(dlPath);
                if (fi.Length == dlFi.Length)
                    return true; // identical files, no need to prompt

                overwriteMain = _PromptUserToOverwriteLocalData("flight plan '" + fpName + " '", sourceDevID, false);
                
                var msg2 = "Do you want to " + (overwriteMain ? "OVERWRITE all" : "keep all existing") + " flight plans where the name matches, or just this one flight plan?";
                var result = _PromptUserNow(1, msg2, "For All Flight Plan Matches?", iMessageBox.Buttons.YesNo, "All Plans", "Just This One");
                if (result == iDialogResult.Yes)
                    s_UserApprovesFlightPlanOverwrites = overwriteMain;
            }

            if (overwriteMain)
			_OverwriteActiveFlightPlanIfMatched(fpName, dlPath);

			return overwriteMain;
        }


        /// <summary>
        /// isPlural only changes the wording, between "those downloaded" and "the one". Only Yes
        /// returns true.
        /// </summary>
        private static bool _PromptUserToOverwriteLocalData(string dataName, string sourceDevID, bool isPlural = true)
        {
            var theThose = isPlural ? "those downloaded" : "the one";
            var msg = $"Do you want to OVERWRITE your local {dataName} with {theThose} from device '{sourceDevID}'?";
            var result = _PromptUserNow(1, msg, "Overwrite " + dataName + "?", iMessageBox.Buttons.YesNo, "Overwrite", "Keep Existing");
            return result == iDialogResult.Yes;
        }

        /// <summary>
        /// Shows a modal box on the main thread and returns the button pressed. The result is read
        /// as soon as InvokeOnMainThread returns, so if the dialog has not set it by then, None is
        /// returned and a warning is logged. A highlightBtn of 0 leaves the highlighted button as
        /// it was.
        /// </summary>
        private static iDialogResult _PromptUserNow(int highlightBtn, string msg, string caption, iMessageBox.Buttons btns, string btn1Text, string btn2Text)
        {
            var result = iDialogResult.None;
            AviationMap.Instance.InvokeOnMainThread("DeviceSynch.Prompt", () =>
                    {
                        if (highlightBtn > 0)
                            iMessageBox.HighlightButtonIndex = highlightBtn;

                        result = iMessageBox.ShowModal(null, msg, caption, btns, btn1Text, btn2Text);
                    });

            if (result == iDialogResult.None)
                Log.Warn("DeviceSync.Prompt - seems to have failed: {0}", caption);

            return result;
        }

        /// <summary>
        /// Answers remembered when the user picks "all matches" in an overwrite prompt. null means
        /// ask for each file.
        /// </summary>
        static bool? s_UserApprovesFlightPlanOverwrites = null;
        static bool? s_UserApprovesCWPOverwrites = null;

        #endregion
        
        #endregion

        #region UserDeviceList Internal Class

        /// <summary>
        /// Payload for the device-list request: Email and SecurityToken go out, and the "Manifest"
        /// text comes back as one "deviceID|ticks" line per device.
        /// </summary>
        internal class UserDeviceList
        {
            public string Email; // ckient to server
            public string SecurityToken; // client to server

            public string DeviceData;       // one line per device: deviceID|ticks
            public List<DeviceEntry> Devices;

            public override string ToString()
            {
                return "Devices[" + Email + ", " + DeviceData + "]";
            }

            #region IJsonSerialize Members

            public void JsonSerialize(JsonObject obj)
            {
                obj.Add("Email", Email);
                obj.Add("SecurityToken", SecurityToken);
            }

            public void JsonDeserialize(JsonObject obj)
            {
                DeviceData = obj.Items["Manifest"];

                _ParseManifestData();
            }

            #endregion

            /// <summary>
            /// Parsing stops at the first empty line or the end of the text. A malformed line is
            /// logged, and Devices keeps the entries parsed before it.
            /// </summary>
            private void _ParseManifestData()
            {
                try
                {
                    Devices = new List<DeviceEntry>();
                    var reader = new StringReader(DeviceData);

                    var line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        var entry = DeviceEntry.Parse(line);
                        Devices.Add(entry);

                        line = reader.ReadLine();
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("UserManifest.Parse() - failed: {0}, {1}", DeviceData, ex);
                }
            }

            public class DeviceEntry
            {
                public string DeviceID;
                public DateTime LastSyncDate;

                public override string ToString()
                {
                    return "Dev[" + DeviceID + ", " + LastSyncDate.ToString() + "]";
                }


                /// <summary>
                /// Splits on '|' and reads the first two fields, ignoring any extras. A missing or
                /// non-numeric ticks field throws, which the manifest parser catches.
                /// </summary>
                public static DeviceEntry Parse(string line)
                {
                    var parts = line.Split('|');

                    var entry = new DeviceEntry { DeviceID = parts[0] };

                    var ticks = Int64.Parse(parts[1]);
                    entry.LastSyncDate = new DateTime(ticks);

                    return entry;
                }
            }
        }

        #endregion

        #region UserRolesList Internal Class

        /// <summary>
        /// Payload for a roles request. It sends Email and SecurityToken and reads back the Roles
        /// and ExpiredRoles strings unchanged.
        /// </summary>
        internal class UserRolesList
        {
            public string Email; // ckient to server
            public string SecurityToken; // client to server

            public string Roles;
            public string ExpiredRoles;

            public override string ToString()
            {
                return "Devices[" + Email + ", " + Roles + "]";
            }

            #region IJsonSerialize Members

            public void JsonSerialize(JsonObject obj)
            {
                obj.Add("Email", Email);
                obj.Add("SecurityToken", SecurityToken);
            }

            public void JsonDeserialize(JsonObject obj)
            {
                Roles = obj.Items["Roles"];
                ExpiredRoles = obj.Items["ExpiredRoles"];
            }

            #endregion
        }
        #endregion

        #region UserManifest Internal Class

        /// <summary>
        /// Payload for a manifest request. Email, token, device ID and folder go out, and the
        /// "Manifest" text comes back as one "filename|ticks|filesize" line per file.
        /// </summary>
        internal class UserManifest
        {
            public string Email; // ckient to server
            public string SecurityToken; // client to server

            public string DeviceID;  // client to server
            public ServerPath ServerPath;   // client to server

            public string ManifestData;       // one line per file: filename|ticks|filesize
            public List<ManifestFileEntry> Files;

            /// <summary>
            /// A linear search that returns the first entry whose name matches exactly, or null.
            /// </summary>
            public ManifestFileEntry Find(string filename)
            {
                foreach (var entry in Files)
                {
                    if (entry.Filename == filename)
                        return entry;
                }

                return null;
            }

            public override string ToString()
            {
                return "Manifest[" + Email + ", " + DeviceID + ", " + ServerPath.ToString() + "]";
            }

            #region IJsonSerialize Members

            public void JsonSerialize(JsonObject obj)
            {
                obj.Add("Email", Email);
                obj.Add("SecurityToken", SecurityToken);
                obj.Add("DevID", DeviceID);
                obj.Add("Path", ServerPath.ToString());
            }

            public void JsonDeserialize(JsonObject obj)
            {
                ManifestData = obj.Items["Manifest"];

                _ParseManifestData();
            }

            #endregion

            /// <summary>
            /// Same rules as the device list parser: it stops at the first empty line, and a bad
            /// line ends parsing with the earlier entries kept.
            /// </summary>
            private void _ParseManifestData()
            {
                try
                {
                    Files = new List<ManifestFileEntry>();
                    var reader = new StringReader(ManifestData);

                    var line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        var entry = ManifestFileEntry.Parse(line);
                        Files.Add(entry);

                        line = reader.ReadLine();
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("UserManifest.Parse() - failed: {0}, {1}", ManifestData, ex);
                }
            }

            public class ManifestFileEntry
            {
                public string Filename;
                /// <summary>
                /// Parsed with Int32.Parse, so a size above int.MaxValue throws and ends parsing at
                /// that line.
                /// </summary>
                public int FileSize;
                public DateTime ModDate;

                public override string ToString()
                {
                    return "File[" + Filename + ", " + ModDate.ToString() + " = " + FileSize + " bytes]";
                }

                /// <summary>
                /// Example: "plan.ifp|638000000000000000|2048" gives the name plan.ifp, a ModDate
                /// built from those ticks, and a FileSize of 2048. Fewer than three fields, or
                /// non-numeric ones, throw.
                /// </summary>
                public static ManifestFileEntry Parse(string data)
                {
                    var parts = data.Split('|');

                    var file = new ManifestFileEntry { Filename = parts[0] };

                    var ticks = Int64.Parse(parts[1]);
                    file.ModDate = new DateTime(ticks);

                    file.FileSize = Int32.Parse(parts[2]);

                    return file;
                }
            }

        }

        #endregion

        #region UserFileInfo Internal Class

        /// <summary>
        /// Request and response for one upload, download or delete. The server sends back only the
        /// GUID that the transfer URL carries.
        /// </summary>
        internal class UserFileInfo
        {
            // Client posts these to server
            public string Email; // ckient to server
            public string SecurityToken; // client to server

            public string DeviceID;  // client to server
            public ServerPath ServerPath;   // client to server
            public long ModDateTicks;   // for UploadUserFile()

            // The target filename
            public string Filename;  // client to server

            // Set by server, this is used by the client
            public string GUID; // server response back to client

            #region IJsonSerialize Members

            public void JsonSerialize(JsonObject obj)
            {
                obj.Add("Email", Email);
                obj.Add("SecurityToken", SecurityToken);
                obj.Add("DevID", DeviceID);
                obj.Add("Path", ServerPath.ToString());
                // The modification time is left out of the request when it is zero.
                if (ModDateTicks != 0)
                    obj.Add("ModDate", ModDateTicks.ToString());
                obj.Add("Filename", Filename);
            }

            public void JsonDeserialize(JsonObject obj)
            {
                GUID = obj.Items["GUID"];
            }

            #endregion
        }

        #endregion
    }
}
