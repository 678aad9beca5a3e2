/*
 * Runs the background weather and radar refresh, and also holds the sign-in and license sync with
 * the server. A looping worker calls _ConductWeatherUpdates, which checks a series of conditions
 * that can cancel the pass before handing off to _2ConductWeatherUpdate_Now. The METAR/TAF/winds
 * download in _PerformWeatherUpdate runs only when _isWeatherUpdateRequested is set, for example
 * through ConductWeatherUpdate_Now. The radar images are refreshed on every pass that gets that
 * far. IsConductingWeatherUpdate and IsWeatherUpdateInProgress are shared flags that mark a pass
 * in progress, and map rendering is paused while the updater deploys files.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using EventArgs = System.EventArgs;
using lorriRo.Updating;
using lorriRo.Data;
using lorriRo.Licensing;
using lorriRo.Forms;
using DirectoryInfo = System.IO.DirectoryInfo;
using lorriRo.MapLayers;
using EventHandler = System.EventHandler;


namespace lorriRo.Application
{
    internal partial class AppLogic
    {
        /// <summary>
        /// Holds the map coordinate a view is centred on, together with the screen location, scale
        /// and centre captured when a zoom gesture starts, and expiry times for the zoom state.
        /// </summary>
        public class FocalPoint
        {
            public Coordinate Coordinate
            {
                get { return _coord; }
            }
            private Coordinate _coord;

            /// <summary>
            /// The reason argument is accepted but is not stored or used here.
            /// </summary>
            public void SetCoordinate(Coordinate coord, string reason)
            {
                _coord = coord;
            }

            public override string ToString()
            {
                return "FP[" + Coordinate.ToString() + "]";
            }
            public Coordinate LastOffscreenCoord;

            public Time ZoomExpiration;

            public Point InitialScreenLoc;
            public int InitialMapScale;
            public Coordinate InitialMapCenter;

            public Point? CurrentZoomCenter;
            public Time CurrentZoomCenterExpiration;
        }

        internal struct MetaDataWithDistance
        {
            public IntegerFloats.Scalar10 NormalizedDistance;
            public MetaDataResult Meta;

            /// <summary>
            /// Comparison delegate that orders entries by raw distance units, nearest first. With
            /// units 3 and 7 it returns a negative value, so the entry with 3 sorts ahead.
            /// </summary>
            public static int SortByDistance(MetaDataWithDistance m1, MetaDataWithDistance m2)
            {
                return m1.NormalizedDistance._Units.CompareTo(m2.NormalizedDistance._Units);
            }
        }

        public static bool AreGPSServicesDisabled = false;
        static int MapBtnSize = 76;

        /// <summary>
        /// Answering Yes exits the application at once. Any other answer goes on to the What's New
        /// display.
        /// </summary>
        void _AskToEnableGpsServices()
        {
            if (iMessageBox.ShowModal(null,
                    "Please enable GPS services found within Android Settings, to enable iFly EFB to determine your location.\n\n"
                    + "Once you enable it, you will need to shutdown and restart iFly.  Would you like to shutdown iFly now, so that you can enable GPS location services?",
                    "Please Shutdown and Enable GPS", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
            {
                Platform.Instance.ExitApplication(null, null);
                return;
            }
            _ShowWhatsNew();
        }

        /// <summary>
        /// Loop body for the weather worker thread. It records the thread, then returns early when
        /// shutting down, during the first EFIS update, while the data-update form is visible, when
        /// no weather URL is set, or in RealPlan or 3D HUD mode.
        /// </summary>
        void _ConductWeatherUpdates(ThreadLoop looper)
        {
            _wxThread = Thread.CurrentThread;
            if (IsShuttingDown)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - IsShuttingDown");
                return; // no more for me!
            }

            if (CurrentState.App.IsEfisUpdatingFirstTime)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - EfisUpdatingFirstTime");
                return;
            }
            if (DataUpdateForm.Instance != null && DataUpdateForm.Instance.Visible)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - DataUpdateForm Open");
                return;
            }
            if (Manifest.WxBaseURL == null)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - WxURL NULL");
                return;
            }
            if (RealPlan.IsActive)
            {
                Log.Info("_ConductWeatherUpdates() - cancelled - RP Active");
                return;
            }
            if (Constants.Is3dHudMode)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - Is3dHudMode");
                return;
            }

            // A pending device-sync upload runs before the startup delay check, so it is not held
            // back by the 7000 check below.
            if (_isDeviceSyncUploadRequested)
            {
                _isDeviceSyncUploadRequested = false;
                lorriRo.Updating.DeviceSynch.AutoUploadFilesToServer(true);                
            }

            if (TimeSinceFirstMapRender().Milliseconds < 7000)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - To soon from startup");
                return; // wait till map is at least ready...
            }

            // A forced update skips both the modal-form check and the disabled-updates check.
            if (!IsNextWeatherUpdateForced)
            {
                if (UI.Instance.ActiveModalForm != null && UI.Instance.ActiveModalForm.Visible)
                {
                    // The same counter throttles both warnings: it logs on blocked passes 0, 10,
                    // 20 and so on, and increments on every blocked pass.
                    if (_modalFormBlockingWxUpdateCount % 10 == 0)
                    {
                        Log.Warn("_ConductWeatherUpdates() - cancelled - Modal Form open: {0}, {1}",
                                                _modalFormBlockingWxUpdateCount, UI.Instance.ActiveModalForm);
                    }
                    _modalFormBlockingWxUpdateCount++;
                    return; // Wait till no form is showing...
                }

                if (!AreInternetWeatherUpdatesEnabled)
                {
                    if (_modalFormBlockingWxUpdateCount % 10 == 0)
                    {
                        Log.Warn("_ConductWeatherUpdates() - cancelled - Updates Disabled: {0}", 
                                               _modalFormBlockingWxUpdateCount);
                    }
                    _modalFormBlockingWxUpdateCount++;
                    return;
                }
            }
            // The counter is reset once a pass gets past the modal and disabled checks, so the
            // next blockage logs immediately.
            _modalFormBlockingWxUpdateCount = 0;


            if (SelectSyncFoldersForm.IsFormShowing)
            {
                Log.Warn("_ConductWeatherUpdates() - cancelled - Sync Form open");
                return;
            }

            // The force flag is consumed here, so it only applies to this one pass.
            IsNextWeatherUpdateForced = false;
            _ConductWeatherUpdate_Now("_ConductWeatherUpdates-Loop");

        }

        /// <summary>
        /// Sets the request flag before running, so this call includes the METAR/TAF/winds download
        /// and not just the radar refresh.
        /// </summary>
        public void ConductWeatherUpdate_Now(string reason)
        {
            _isWeatherUpdateRequested = true;
            _ConductWeatherUpdate_Now(reason);
        }

        /// <summary>
        /// WebSignInWithToken returns a nullable result. Null ends the call silently, and false
        /// shows a failure dialog on the next UI tick. Only true goes on to synchronize. The
        /// results are shown on the next tick because this may run on the weather thread.
        /// </summary>
        public void solmeDexPlanner_SynchronizeFlight()
        {
            Log.Info("solmeDexPlanner_SynchronizeFlight() - called...");
            var authenResult = solmeDexPlannerSync.WebSignInWithToken();
            if (authenResult == null) return;
            if (!authenResult.Value)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    iMessageBox.ShowModal(null,
                                                                            "solmeDexPlanner Synchronization failed to authenticate with your account.  "
                                                                            + "Synchronization has now been disabled.",
                                                                "solmeDexPlanner Authentication Failed");
                });
                return;
            }

            int plansUpdated, plansDeleted, plansAdded;
            solmeDexPlannerSync.SynchronizeFlights(out plansUpdated, out plansDeleted, out plansAdded);

            Platform.Instance.ExecuteOnNextTick(() =>
            {
                // When nothing was added, updated or removed, a brief status message is shown
                // instead of a modal dialog.
                if ((plansUpdated == 0) && (plansDeleted == 0) && (plansAdded == 0))
                {
                    CurrentState.App.MessageControl.AddMessage(5, "solmeDexPlanner - already up to date.");
                    return;
                }

                iMessageBox.ShowModal(null, "solmeDexPlanner.com Synchronization completed:\n\n  Flight Plans Added: " + plansAdded.ToString() + "\n  Flight Plans Updated: " + plansUpdated.ToString() + "\n  Flight Plans Removed: " + plansDeleted.ToString(),
                        "solmeDexPlanner Sync Completed");
            });
        }

        /// <summary>
        /// Logs any exception from the update instead of letting it escape into the caller, such as
        /// the worker loop.
        /// </summary>
        void _ConductWeatherUpdate_Now(string reason)
        {
            try
            {
                _2ConductWeatherUpdate_Now(reason);
            }
            catch (Exception err)
            {
                Log.ErrorLimited("_ConductWeatherUpdate_Now() - Exception: {0}", err);
            }
        }

        void _2ConductWeatherUpdate_Now(string reason)
        {
            // The first pass also runs an solmeDexPlanner sync when it is logged in and auto-sync
            // is on. The flag is cleared first, so this happens only once per run.
            if (IsFirstWeatherUpdate)
            {
                Log.Info("FIRST: _ConductWeatherUpdates() - starting now...: {0}, {1}",
                                        _isWeatherUpdateRequested, reason);

                IsFirstWeatherUpdate = false;
                if (solmeDexPlannerSync.IsLoggedIn() && solmeDexPlannerSync.IsAutoSyncOn())
                {
                    solmeDexPlanner_SynchronizeFlight();
                }
            }

            // wxFailed is set only by a weather download that was attempted and failed. It stays
            // false when no download was requested.
            bool wxFailed = false;
            bool wxSucceeded = false;
            try
            {
                IsConductingWeatherUpdate = true;
                if (_isWeatherUpdateRequested)
                {
                    Log.Info("Starting Weather Update Now: {0}, {1}", IsFirstWeatherUpdate, reason);
                    wxSucceeded = _PerformWeatherUpdate(ref wxFailed);
                    if (wxSucceeded)
                    {
                        // On success, the data loaded from the new files replaces the cloud, wind
                        // and MET data, and their update times are stamped.
                        Time.TrySynchOnlineUtcTime(1);

                        DeviceSynch.AutoUploadFilesToServer(false);
                        

                        // reload data after updated (in case it failed, we didn't load old data again)
                        Clouds.Database.Instance.UpdateDataFiles();
                        Clouds.Database.LastUpdateTime = Time.UtcNow;

                        Winds.Database.Instance.UpdateDataFiles();
                        Winds.Database.LastUpdateTime = Time.UtcNow;

                        MET.Suas.LoadMets();


                        TimeOfLastWeatherUpdate = Time.UtcNow;

                        CurrentState.WeatherController.RetrieveSayWeatherData_Online();
                    }
                    else
                    {
                        CurrentState.App.MessageControl.AddMessage(5, "Weather Update FAILED.", 1);
                    }
                    // The request is cleared whether the download succeeded or not, so a failure
                    // waits for a new request.
                    _isWeatherUpdateRequested = false;
                }

                // Returning here skips the radar step and, because the return is inside the try,
                // also skips the reset of IsNextWeatherUpdateUserRequested at the end.
                if (IsShuttingDown)
                    return;

                bool nexUpdated = false;
                bool nexFailedOrNoNeed = false;
                // A null result means the images were updated. A non-null string longer than two
                // characters is logged as a failed file, and shorter strings are ignored.
                string badFile = Radar.UpdateImages(ref nexFailedOrNoNeed);
                if (badFile == null)
                {
                    _nexradUpdateCount++;
                    nexUpdated = true;
                    Radar.Client.TimeOfLastSynch = Time.UtcNow;
                }
                else if (badFile.Length > 2)
                {
                    Log.WarnLimited("RadarUpdateFailed: {0}", badFile);
                }

                if (wxSucceeded || nexUpdated)
                {
                    WeatherLayer.Instance.TimeForNextQuery = Time.Zero; // Trigger reparsing now!
                    // Failure messages appear only for user-requested updates, after a 2 second
                    // delay, and name which part failed. For example, wxFailed false with
                    // nexFailedOrNoNeed true gives "Nexrad Update Failed." With both true it gives
                    // the combined message.
                    if (wxFailed || nexFailedOrNoNeed)
                    {
                        if (IsNextWeatherUpdateUserRequested)
                        {
                            if (!nexFailedOrNoNeed)
                            {
                                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), delegate
                                {
                                    MessageControl.AddMessage(2, "METAR/TAF/Winds Update Failed.");
                                });
                            }
                            else if (!wxFailed)
                            {
                                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), delegate
                                {
                                    MessageControl.AddMessage(2, "Nexrad Update Failed.");
                                });
                            }
                            else
                            {
                                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), delegate
                                {
                                    MessageControl.AddMessage(2, "Weather/Nexrad Update Failed.");
                                });
                            }
                        }
                    }
                    else
                    {
                        // The full-update timestamp is recorded only when neither the weather part
                        // nor the radar part reported a failure.
                        CurrentState.PersistentState.LastFullWeatherUpdateTicks = Time.UtcNow.Ticks;
                    }
                    CurrentState.PersistentState.SaveIfNeeded(true);
                }
            }
            finally
            {
                IsConductingWeatherUpdate = false;
            }

            // Reached only when the pass did not return early or throw.
            IsNextWeatherUpdateUserRequested = false;
        }

        /// <summary>
        /// Sync the local user with the server in a background thread.  Account may have change from web-page.
        /// </summary>
        internal void SynchLicenseWithServer()
        {
            // Unconsumed purchases are processed first, and the sync then runs on the next tick
            // from that callback. Otherwise it runs straight away.
            if (License.Instance.IsValidLogIn && License.Instance.User.HasUnConsumedPurchases)
            {
                License.Instance.ProcessUnconsumedPurchases("SyncLicense", false, null, true, false,
                        (delegate
                        {
                            Platform.Instance.ExecuteOnNextTick(_SynchLicenseWithServer);
                        }));
            }
            else
            {
                _SynchLicenseWithServer();
            }
        }

        private void _SynchLicenseWithServer()
        {
            try
            {
                UserAccount local = License.Instance.User;
                // The server is contacted only when the local account is not marked as logged in.
                if (local.IsLoggedIn)
                    return;

                // The server login call runs on the calling thread. Its result is applied to
                // License state on the next UI tick.
                var result = Server.UserLogin(local.Email, local.EncryptedPassword, local.SecurityToken);
                Platform.Instance.ExecuteOnNextTick(delegate
                {
                    if (result.WasLoginSuccessful)
                    {
                        License.Instance.User = result.Account;
                        if (!License.Instance.IsValidForThisDevice)
                            License.Instance.AttachDeviceToAccount(null, result.Account);
                        License.Instance.SaveOnDevice();

                        if (License.Instance.User.HasUnConsumedPurchases)
                        {
                            License.Instance.ProcessUnconsumedPurchases("SyncLicense", false, null, true, false, null);
                        }
                    }
                    else
                    {
                        // The local account is cleared only when the server was reached and
                        // reported that the account does not exist. A communication failure leaves
                        // the account in place.
                        if (!result.DidCommuincationsFail && !result.DoesUserAccountExist)
                        {
                            // Account was deleted from web-site, so now delete it here...
                            License.Instance.User = null;
                            License.Instance.SaveOnDevice();
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Log.ErrorLimited("SynchLicenseWithServer() - failed: {0}", e);
            }
        }

        bool _PerformWeatherUpdate(ref bool failed)
        {
            bool success = false;
            bool didFail = false;
            try
            {
                // Refuses to start while a download is running and the highest-resolution hydro
                // data exists, while another weather update runs, or while the app is paused.
                if ((Updater.IsDownloadingNow && Constants.DoesHighestRezHydroDataExist) || IsWeatherUpdateInProgress || IsApplicationPaused)
                {
                    Log.Info("_PerformWeatherUpdater() - cancelled, as updating is already occurring");
                    return false;
                }
                IsWeatherUpdateInProgress = true;
                Log.Info("PerformWeatherUpdate() - started.");
                // The download runs under Updater.Lock, so it cannot overlap other work that takes
                // that lock. The delegate passes its result out through the captured success and
                // didFail locals.
                lorriRo.Lock.Execute(Updater.Lock, "AppLogic.WeatherUpdate", delegate
                {
                    Updater updater = new Updater("WxUpdater", null);
                    // These handlers pause map rendering while files are deployed and resume it
                    // when deployment completes.
                    updater.DeployRemainingFilesStarting += updater_DeployRemainingFilesStarting;
                    updater.DeployComponentCompleted += updater_DeployRemainingFilesCompleted;
                    if (updater.UpdateWeatherFromInternet())
                    {
                        success = true;
                        TimeOfLastWeatherUpdate = Time.UtcNow;
                        // The TFR database is notified 2 seconds after a successful download.
                        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), Airspace.TFR.UpdatesDatabase.Instance.OnTFRDataUpdated);
                    }
                    else
                    {
                        didFail = true;
                    }
                }, 300);
                Log.Info("PerformWeatherUpdate- Completed");
            }
            finally
            {
                // Resumes rendering for any updater still recorded in _wxUpdater and clears it, so
                // rendering is not left stopped.
                if (_wxUpdater != null)
                {
                    CurrentState.AviationMap.StartRendering(_wxUpdater, "UpdaterDeployingFiles");
                    _wxUpdater = null;
                }
                IsWeatherUpdateInProgress = false;
            }
            failed = didFail;
            return success;

        }
        public bool IsWeatherUpdateInProgress { get; private set; }

        void updater_DeployRemainingFilesStarting(Updater updater)
        {
            _updatingTickStarted = Environment.TickCount;
            // Gives the deployment 7 seconds of application time before the updater treats it as
            // paused.
            updater.FileDeploymentTimeOut = Time.ApplicationTime + Time.FromSeconds(7); // if updater doesn't finish in this many seconds, then it is paused...

            // The updater instance and the tag together identify this pause. The completed handler
            // resumes with the same pair.
            CurrentState.AviationMap.StopRendering(updater, "UpdaterDeployingFiles");
        }

        void updater_DeployRemainingFilesCompleted(Updater updater)
        {
            CurrentState.AviationMap.StartRendering(updater, "UpdaterDeployingFiles");
        }
    }
}
