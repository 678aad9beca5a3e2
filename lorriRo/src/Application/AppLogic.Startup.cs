/*
 * Brings the application up in two phases and wires the map, GPS, alerts, flight plan, weather and
 * HUD pieces together through shared singletons and CurrentState. It also holds helpers for the
 * bottom button row, the alert button images and the repair of data files. OnAppForm_Startup is
 * the entry point: it runs Startup, creates the scroll timer and the map, calls the caller's
 * phase-one callback, then runs Startup_2. Only when both succeed does it start rendering, the
 * disclaimer and the log ticker. Startup_2 repairs required files, waits briefly for preview data,
 * loads persistent state and fills in setting defaults, then builds GPS, controls, alerts and
 * timers in a fixed order, because later steps read what earlier ones set.
 */
using System.Drawing;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.Forms;
using lorriRo.Licensing;
using lorriRo.MapControls;
using lorriRo.SerialDevices;
using lorriRo.Updating;
using static lorriRo.ImageUtility;
using static lorriRo.NavDB;
using static lorriRo.RouteData;
using static lorriRo.Utilities;
using static lorriRo.Alerting.AlertManager;


namespace lorriRo.Application
{

    partial class AppLogic
    {
        /// <summary>
        /// Startup the App.  This gets called after Startup().
        /// </summary>
        public bool Startup_2()
        {
            // Boot steps are recorded into this shared log as each stage starts; OnAppForm_Startup
            // closes it in its finally block once startup ends.
            BootLog log = BootLog.Instance;

            // Any exception in this block makes Startup_2 return false, so OnAppForm_Startup stops
            // before rendering starts. The steps after the catch are not covered by this try.
            try
            {
                NavDB.StaticString.Initialize();
                // The projection calls back into _UpdateCurrentProjectionAirplaneState when it
                // needs the airplane state. It must be set before the explicit call further down
                // and before flight phase updates arrive.
                RouteData_CurrentProjection.AirplaneStateUpdater = _UpdateCurrentProjectionAirplaneState;

	            // The folders are registered with the manifest before the preview copy thread
	            // below uses it to move data between them.
	            Manifest.RegisterGroupPaths
	            (
		            Constants.MetaDir,
		            Constants.DataDir, 
		            Constants.StaticDataDir,
		            Constants.AptDiagramsDir,
		            Constants.PlatesDir,
		            Constants.AptImagesDir,
		            Constants.SectionalsDir,
		            Constants.TacDir,
		            Constants.WacDir,
		            Constants.HeloDir,
		            Constants.LowEnrouteDir,
		            Constants.HighEnrouteDir
	            );

                // Make sure essential files are there
                //  This is just in case the files got wiped out somehow (i.e. on Droid, out of memory issue)
                if (!File.Exists(Constants.DataUpdateCompleteFile) || !File.Exists(Constants.AirportsDBPath) || !Directory.Exists(Constants.MetaResourcesDir))
                    {
                    // Copies into BaseDataDir only the files missing from the bundled Required
                    // resources, recursing into subfolders. Existing files are never overwritten,
                    // so user data that is still present survives.
                    _CopyMissingDataFiles(Constants.BaseDataDir, Constants.ResourcesDir + "Required/");
                    }

                // Copy preview files if it's past time
                new Thread(
                    () =>
                    {
                        // Runs on its own thread so that a slow copy cannot block startup past the
                        // wait loop below.
                        Manifest.CopyPreviewToCurrentIfTime(Time.Now);
                    })
                    { Name = "CopyPreview" }.Start();

                // Polls up to 70 times at 100 ms, waiting at most about 7 seconds for the preview
                // move to finish. The sleep comes before the check, so the first check happens
                // only after 100 ms, once the thread has had time to set IsMovingPreviewFiles. If
                // the copy takes longer, startup simply continues.
                for (int i=0; i < 10 * 7; i++)
                    {
                    Utilities.ThreadSleep(100); // give it at least a little time to get going
                    if (!Manifest.IsMovingPreviewFiles)
                        break;
                    }


                Log.Info("Setting Up Aviation Map Control...");
                SetupAviationControl(log);
                CurrentState.AviationMap.Initialize();

                // Settings
                log.Add("Load Persistent State");
                // Persistent state has to load before the map mode check below and before SetupGps
                // and other code that read CurrentState.PersistentState.
                CurrentState.PersistentState = PersistentState.Load(Constants.UserDir + "ApplicationState.xml");
                // Setting the earliest refresh time to zero lets the next map refresh happen
                // immediately instead of waiting for a scheduled time.
                AviationMap.Instance._earliestTimeToRefreshMap = Time.Zero;

				// Non-georeferenced plates mode and instrument panel mode fall back to the Vector
				// map type at startup, whatever map type was saved last.
				if (AviationMap.Instance.IsNonGeorefPlatesMode || AviationMap.Instance.IsInstrumentPanelMode)
					CurrentState.PersistentState.CurrentMapModeType = AviationMap.ModeType.Vector;





                // This must run after persistent state is loaded, because it reads and writes
                // PersistentState2 and may install a driver.
                log.Add("Exec Patches 2");
                ExecPatches2();

                log.Add("Init Alerts and Warnings");
                // Zero means the setting was never set, so defaults fill it in. For example, a 30
                // second interval becomes 30000 ms on the map below.
                if (CurrentState.Settings.AutoTrackInterval == TimeSpan.Zero)
                    CurrentState.Settings.AutoTrackInterval = TimeSpan.FromSeconds(30);
                CurrentState.AviationMap.AutoTrackIntervalMsec = (int)CurrentState.Settings.AutoTrackInterval.TotalMilliseconds;
                CurrentState.AviationMap.AutoTracking = CurrentState.Settings.AutoTrackMode;
                // Each of these defaults applies only when the stored value is exactly zero, so a
                // user-chosen value is kept.
                if (CurrentState.Settings.AirspaceAlertDistanceTime == TimeSpan.Zero)
                    CurrentState.Settings.AirspaceAlertDistanceTime = TimeSpan.FromMinutes(5);
                if (CurrentState.Settings.AirspaceAlertDistanceNauticalMiles == 0)
                    CurrentState.Settings.AirspaceAlertDistanceNauticalMiles = 20; // 5 is the normal distance, widened due to 40nm displays

                CurrentState.AviationMap._map.IsThrobbing = CurrentState.Settings.ElevationHighlights.IsFlashing;

                // Update-only mode skips the device mediator and the settings binding; it returns
                // early further down as well.
                if (!Constants.IsUpdateOnlyMode)
                {
                    List<ISerialDeviceController> adsDevices = new List<ISerialDeviceController>();
                    adsDevices.Add(MainModule.Instance.GyroController);
                    adsDevices.Add(MainModule.Instance.NmeaOutputController);
                    adsDevices.Add(MainModule.Instance.NmeaReceiver);

                    // The mediator object is not stored here; the call only links the ADS-B
                    // controller with the gyro and both NMEA controllers.
                    new SerialDeviceControllerMediator(MainModule.Instance.AdsbController, adsDevices);

                    log.Add("Bind User Settings");

                    BindSettings();
                }

                // GPS
                log.Add("Initialize GPS");
                CurrentState.Gps = MainModule.Instance.GPS;
                // A configured flight trails folder takes priority. Otherwise any old Logs folder
                // is renamed to the GPS log folder name, and the folder is then created if it is
                // still missing.
                if (FlightTrailsDir != null)
	                CurrentState.Gps.LogFolder = FlightTrailsDir;
                else
					CurrentState.Gps.LogFolder = Paths.RenameFolder(Constants.UserDir + "Logs/", Constants.UserDir + CurrentState.Gps.LogFolderName + "/", false);
                Paths.EnsureDirectoryExists(CurrentState.Gps.LogFolder, false);

                // SetupGps reads the port and baud rate from PersistentState2, which
                // FixiFly740GpsPort may have rewritten earlier.
                SetupGps();

                // EFIS System
                EFIS.Instance.Initialize();

                CurrentState.InstrumentSettings = MapControls.InstrumentSettings.Load();

                // Gives CurrentState a plan object before SetupControls runs; SetupFlightPlan
                // replaces it with the loaded plan further down.
                CurrentState.FlightPlan = new FlightPlan(); // the first time only

                UI.Instance.IsMainFormScrollTimerEnabled = false;

                // Setup all the standard map controls (menu buttons, banners, etc.)
                // These must be added after the Gps and AviationMap controls
                log.Add("Setup Controls");
                SetupControls(log, false, "Startup");

                // Alert Manager
                log.Add("Configure AlertManager");
                // The alert manager needs the map, the GPS and the ADS-B device, so it is
                // configured only after all three exist.
                AlertManager.Instance.Configure(CurrentState.AviationMap, CurrentState.Gps, MainModule.Instance.AdsbDevice);
                AlertManager.Instance.AlertsUpdated += HandleAlertsUpdated;

                AutoTaxiController.Instance.Initialize();

                // Load/Open the Flight Plan
                log.Add("Setup Flight Plan");
                SetupFlightPlan();
                // Subscribing after the plan loads means that loading the initial route does not
                // send this handler a route change.
                WaypointList.RouteUpdated += CurrentRouteUpdated;



                Time.UpdateApplicationTime();
                Log.Info("Startup() - Showing Disclaimer.  Loading is mostly complete.");


                Platform.DisplayOrientation.SetOrientation(CurrentState.PersistentState2.DeviceOrientation);

                // Update-only mode ends startup here with success. It skips the map centering,
                // history, weather timestamps and everything after the catch, including timers and
                // rendering hooks.
                if (Constants.IsUpdateOnlyMode)
                    return true;

                DriveSync.NotifyUserOfSyncCompleted();

                ElevationService.Instance.IsElevationDataAvailable(); // kick off anc check what's available

                // 6. Last
                log.Add("Begin Rendering Map");

                // With no saved center, the map centers on the airplane's current location.
                if (CurrentState.AviationMap.CenterLocation.IsNull)
                    CurrentState.AviationMap.CenterLocation = CurrentState.AviationMap.AirplaneLocation.Location;

                _UpdateCurrentProjectionAirplaneState(CurrentState.Aircraft);

                LoadHistory();

                // The zoom level is raised to at least 11. A saved zoom of 8 becomes 11, while 14
                // is kept.
                if (CurrentState.AviationMap.ZoomLevel < 11)
                    CurrentState.AviationMap.ZoomLevel = 11;

                // Weather and radar timestamps are restored from persistent state so that the
                // display and later updates compare against the last real download instead of
                // treating the data as fresh.
                TimeOfLastWeatherUpdate = CurrentState.PersistentState.LastFullWeatherUpdateTime;
                Winds.Database.LastUpdateTime = TimeOfLastWeatherUpdate;
                Clouds.Database.LastUpdateTime = TimeOfLastWeatherUpdate;

                Radar.Client.TimeOfLastSynch = CurrentState.PersistentState.LastRadarUpdateTime; // this is what gets displayed
                Radar.MapLayer.MostRecentTimeStamp = CurrentState.PersistentState.LastRadarUpdateTime; // this is so we can compare 
            }
		    #pragma warning disable 168
		    #pragma warning restore
            catch (Exception err)
            {
                Log.Error("Exception on Startup2(): {0}", err);
                return false;
            }

            // Analog values are advanced on every platform tick from here on.
            Platform.Instance.Tick += AnalogValue.UpdateAllInstances;

            // Checks the flight phase once per second; the handler's name shows it acts only when
            // needed.
            UI.Instance.CreateTimer("FlightPhaseUpdater", 1000,  _UpdateFlightPhase_IfNeeded).Enabled = true;

            // Picks the plate browser offset by layout. For example, portrait with compact layout
            // gives 50, portrait without gives 66, and landscape gives 160 or 180.
            _plateBrowserOffset = (Constants.IsPortraitMode ? (Constants.IsCompactLayout ? 50 : 66) : (Constants.IsCompactLayout ? 160 : 180));

            WatchDog.Start();  // restart it, so it doesn't time out during startup

            _PreLoadContent();

            // Because of the null check, a second pass through Startup_2 does not create another
            // weather timer or add these event handlers a second time.
            if (_weatherDownloadTimer == null)
            {
                // The weather timer is created with a 7000 ms interval, so the first weather
                // download does not compete with startup work.
                int timeOffsetInSecs = 7000;
                _weatherDownloadTimer = UI.Instance.CreateTimer("WeatherDownload", timeOffsetInSecs, PerformWeatherUpdate);
                _weatherDownloadTimer.Enabled = true;

                FlightPhaseManager.Instance.Updated += _FlightPhaseManager_Updated;

                MapControl.AnyClick += InstrumentClicked;
            }

            Radar.StartUpdating_Delayed();

            // Listening for shared flight plans begins 7 seconds later, through the platform's
            // delayed action.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(7), DataSharing.Instance.ListenForFlightPlan);

            // A first clock check runs now, and _NotifyUserOfBadClockSetting checks again a minute
            // later.
            if (Log.IsClockWrong())
                _NotifyUserOfBadClockSetting();

            // Deferred to the next tick so these steps run after the current startup call stack
            // has returned.
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                CurrentState.IsUIInitialized = true; // triggers background threads to start harvesting

                // A flight plan passed in arguments is loaded one tick later still, after the UI
                // is marked as initialized.
                if (FlightPlanLoader.FlightPlanArgs != null)
                    Platform.Instance.ExecuteOnNextTick(FlightPlanLoader.LoadFlightPlan);

                StreamingManager.EnsureInitialized();
            });

            // Local HUD mode starts its controller only after the map paints once. Otherwise
            // remote HUD mode is switched on by a marker file in the user folder.
            if (Constants.Is3dHudMode)
            {
                AviationMap.Instance.ExecuteAfterNextPaint(() =>
                {
                    HudModeController.Start();
                });
            }
            else
            {
                // Errors while checking for or starting remote HUD mode are swallowed, so they
                // never make startup fail.
                try
                {
                    if (Paths.FileExists(Constants.UserDir + Constants.Remote3dHudeModeFileName))
                        Constants.IsRemote3dHudMode = true;

                    if (Constants.IsRemote3dHudMode)
                    {
                        Log.Warn("Remote 3D HUD Mode enabled.");

                        AviationMap.Instance.ExecuteAfterNextPaint(() =>
                        {
                            Platform.Instance.ExecuteOnNextTick(() =>
                            {
                                // The message is posted on a later tick than the paint callback,
                                // after which the remote controller starts.
                                CurrentState.App.MessageControl.AddMessage(5, "Remote HUD Mode");
                            });

                            HudModeController.RemoteControl.Start();
                        });
                    }
                }
                catch { }
            }

            PurchaseLog.EnsurePendingLogUploaded();

            return true;
        }





		/// <summary>
		/// Schedules a single check one minute ahead and logs a warning with the current UTC time
		/// only if the clock still looks wrong then, so a clock corrected during that minute
		/// produces no warning.
		/// </summary>
		void _NotifyUserOfBadClockSetting()
        {
            Platform.Instance.ExecuteDelayedAction(Time.FromMinutes(1), () =>
            {
                if (Log.IsClockWrong())
                    Log.Warn("Internal Clock Time appears wrong!: {0}", Time.UtcNow);
            });
        }

		/// <summary>
		/// Preloads UI resources and logs any failure; startup goes on without the preloaded
		/// content.
		/// </summary>
		void _PreLoadContent()
        {
            try
            {
                UI.Instance.PreloadResources();
            }
            catch (Exception err)
            {
                Log.Error("_PreloadContent() - failed: {0}", err);
            }
        }





        /// <summary>
        /// The getter reports false when no timer exists. Setting true creates the 250 ms scroll
        /// timer if it is missing, while setting false never creates one and only disables an
        /// existing timer.
        /// </summary>
        public bool IsScrollTimerEnabled { 
	        get { return _scrollTimer != null && _scrollTimer.Enabled; }
	        set
		        {
			        if (value && _scrollTimer == null)
				        _scrollTimer = new Timer("MainAppFormTimer", 250, ScrollTimer_Tick);
			        if (_scrollTimer != null)
				        _scrollTimer.Enabled = value;
		        }
	        }

        /// <summary>
        /// On each tick the map scrolls 15 pixels per unit of scroll direction on each axis; for
        /// example, _hScrolling = -1 and _vScrolling = 0 moves the map by (-15, 0). When both
        /// directions are zero, the timer turns itself off.
        /// </summary>
        public void ScrollTimer_Tick(object sender, EventArgs e)
        {
            if (_vScrolling != 0 | _hScrolling != 0)
                CurrentState.AviationMap.ManualScroll(_hScrolling * 15, _vScrolling * 15);
            else
                _scrollTimer.Enabled = false;
        }



        /// <summary>
        /// The setter changes the backing field only when the value differs; nothing else reacts to
        /// the change here.
        /// </summary>
        public bool IsMapRenderingDisabled {
            get {
                return _isMapRenderingDisabled;
            }
            set {
                if (_isMapRenderingDisabled != value)
                {
                    _isMapRenderingDisabled = value;
                }
            }
        }
        

        /// <summary>
        /// Runs the full two-phase startup once. A repeated call returns true right away without
        /// doing any work. It returns false when Startup or Startup_2 fails or throws.
        /// </summary>
        public bool OnAppForm_Startup(Action callbackPhase1)
        {
            Log.Info("AppLogic.OnAppForm_Startup() called");

            // This guard is set before the try, so a failed startup still counts as started and is
            // not retried by a later call.
            if (_hasAppFormStarted)
                return true;
            _hasAppFormStarted = true;

            try
            {
                Time.UpdateApplicationTime();

                Log.Initialize();

                lorriRo.Licensing.DeviceInfo.GetLocalOS(out string osFamily);
                Log.Info("#### SCREEN ORIENTATION: {0}, OSVer: {1}", Constants.IsPortraitMode ? "PORTRAIT" : "LANDSCAPE", osFamily);

                // Marking the data update as not complete makes the startup data transfer run when
                // no navigation database is installed.
                if (!NavDB.IsDatabaseInstalled)
                {
                    Log.Warn("Database not installed, triggering data update...");
                    Constants.SetDataUpdateNotComplete(); // this will force the data transfer
                }

                if (Startup())
                {
                    BootLog.Instance.Add("Creating Scroll Timer...");
                    _scrollTimer = new Timer("MainAppFormTimer", 250, ScrollTimer_Tick);

                    BootLog.Instance.Add("Initialize Aviation Map");
                    // The map is created here only if Startup did not already create one, before
                    // the callback and Startup_2 use it.
                    if (CurrentState.AviationMap == null)
                    {
                        CurrentState.AviationMap = new AviationMap();
                    }

                    if (callbackPhase1 != null)
                    {
                        // The caller's phase-one work runs between the two startup phases, after
                        // the map exists but before Startup_2 loads state and controls.
                        callbackPhase1();
                    }

                    if (Startup_2())
                    {
                        PixelImage.InitializeShapes();
                        UI.Instance.AlertsForm_Initialize();

                        // Rendering starts only after Startup_2 succeeds; the gyro instrument then
                        // draws on each painted map image.
                        CurrentState.AviationMap.StartRendering(this, "AppStartup");

                        CurrentState.AviationMap.ImagePainted += lorriRo.SerialDevices.GyroController.RenderInstrument;

	                    // The backlight is set for day mode first and then follows later night
	                    // mode changes through the event.
	                    AdjustBackLightForDayNightMode(isNightMode: false);
                        CurrentState.IsNightModeChanged += Settings_IsNightModeChanged;

                        BootLog.Instance.Add("Done");

                        // Startup is marked complete before the disclaimer is scheduled and the
                        // refresh timers start.
                        Time.IsStartupComplete = true;

                        // The disclaimer waits until the map has painted once.
                        CurrentState.AviationMap.ExecuteAfterNextPaint(_ShowDisclaimer);

						UI.Instance.CreateTimer("LogTicker", 200, _tickLogfile).Enabled = true;
                        Log.Info("Started Log Ticker...");

                        StartRendering();

						return true;
					}
                }
            }
            catch (Exception err)
            {
                Log.Error("Exception on Startup3(): {0}", err);
                return false;
            }
            finally
            {
                // The boot log closes on every path through the try, including failures and the
                // final false return.
                BootLog.Instance.Close();
            }

            return false;
        }

		void _tickLogfile(object sender, EventArgs evt)
		{
			Log.WriteTickToLogFile();
		}

		void StartRendering()
		{
			// Refreshes the aviation map through the UI every 10 ms.
			UI.Instance.CreateTimer("RefreshAviationMap", 10, _RefreshMapTick).Enabled = true;
		}

		void _RefreshMapTick(object sender, EventArgs evt)
		{
			UI.Instance.RefreshAviationMap();
		}

		/// <summary>
		/// When the disclaimer is skipped, the first map render is pushed 10 seconds past the
		/// current application time. ShowDisclaimer is called in either case.
		/// </summary>
		void _ShowDisclaimer()
        {
			if (DisclaimerForm.SkipDisclaimer)
				TimeOfFirstMapRender = Time.ApplicationTime + Time.FromSeconds(10);

			UI.Instance.ShowDisclaimer(false);
		}

        public void _RebuildBinFiles()
        {
		}


		/// <summary>
		/// A flight phase change refreshes the airplane state that the current projection uses.
		/// </summary>
		void _FlightPhaseManager_Updated()
		{
            _UpdateCurrentProjectionAirplaneState(CurrentState.Aircraft);
		}
        





        /// <summary>
        /// Returns true when the folder's version data has a data version, or when the data folder
        /// still holds the legacy Airports3.DB file. Otherwise it returns false.
        /// </summary>
        bool _CheckDataVersion(string folder)
        {
            Manifest.VersionData data = Manifest.VersionData.DeserializeFromText(folder);
            if (!data.DataVersion.IsEmpty)
            {
                return true;
            }
            else if (Paths.FileExists(Constants.DataDir + "Airports3.DB"))
	        {
				// The Data folder contains the old "Airports3.DB", so that implies an older version of data which is OK.
				return true;
			}

            return false;
        }


        /// <summary>
        /// When the route changes while the airspace check form is open on a checkpoint, and no
        /// waypoint is being edited, the form is closed and reopened for the new route and returned
        /// to the same checkpoint index.
        /// </summary>
        private void CurrentRouteUpdated(WaypointList route)
        {

            var alertForm = UI.Instance.AirspaceCheck_ActiveInstance;
            if (alertForm != null && alertForm.Visible)
            {
                // The index is read before the form is closed so that it can be restored on the
                // reopened form.
                var checkpointIndex = alertForm.CurrentIndex;
                if (alertForm.HasCurrentCheckpoint && CurrentState.FlightPlan.Route.Edited.Waypoint == null)
                {
                    UI.InvokeFromUI("ReOpenAirspaceCheckForm", () =>
                    {
                        alertForm.Close();
                        _ViewAirspacesOnFlightPlan();
                        // The index goes to the reopened form, not the closed one.
                        alertForm = UI.Instance.AirspaceCheck_ActiveInstance ?? alertForm;
                        alertForm.CurrentIndex = checkpointIndex;
                        alertForm.ShowAirspace();
                    });
                }
            }
        }

		/// <summary>
		/// Returns the normal and pressed images for the alert button, cached by file path. For
		/// example, suffix "_Warning" loads AlertButton_Warning.png with
		/// AlertButton_Warning_mask.png, and an empty suffix loads AlertButton.png.
		/// </summary>
		public (AlphaBitmap normal, AlphaBitmap down) GetOrCreateAlertButtonImage(string nameSuffix)
        {
			string badSrc = Constants.ImagesDir + "AlertButton";

			string src = badSrc + nameSuffix + ".png";

			// The first request for a suffix loads the bitmap from disk; later requests reuse the
			// cached one.
			if (!_alertButtonImages.TryGetValue(src, out AlphaBitmap bmp))
            {
               bmp = ImageUtility.LoadBitmapFromFile(src, badSrc + nameSuffix + "_mask.png");
               _alertButtonImages.Add(src, bmp);
            }

            if (!_alertButtonImages_Down.TryGetValue(src, out AlphaBitmap bmpDwn))
            {
				// The pressed image is a same-size bitmap filled with black that shares the alpha
				// factors of the normal image, so it keeps the button's shape.
				bmpDwn = new AlphaBitmap(bmp.Name + "_Down", bmp.Width, bmp.Height, false);
				try
				{
					var data = bmpDwn.Bitmap.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
					ImageUtility.ClearImage(data.Scan0, new Size(bmp.Width, bmp.Height), iColors.Black);
					bmpDwn.Bitmap.UnlockBits(data);
				}
				catch (Exception err)
				{
					// If the fill fails, the error is logged and the pressed image is still cached
					// and returned.
					Log.Error("Failed to clear DownImage for AlertButton: {0}", err);
				}

				bmpDwn.AlphaFactors = bmp.AlphaFactors;
				_alertButtonImages_Down.Add(src, bmpDwn);
			}


            return (bmp, bmpDwn);
		}


        /// <summary>
        /// Keeps the alert button's enabled state, throbbing and severity image in step with the
        /// alert manager.
        /// </summary>
        public void HandleAlertsUpdated()
        {
            AlertManager am = AlertManager.Instance;

            bool isAlertsFormVisible = UI.Instance.IsAlertsFormVisible;
            // The button stays shown while the alerts form is open, even if no active alert is
            // left to show.
            bool alertsButtonShouldBeShown = am.AreActiveAlertsToShow() || isAlertsFormVisible;

            AlertSeverity worstAlertSeverity = am.HighestActiveSeverity;

            // Throbbing happens only when the form is closed, the button is shown and at least one
            // alert is unacknowledged.
            _picWarnings.IsThrobbing = !isAlertsFormVisible &&
                                       alertsButtonShouldBeShown &&
                                       am.UnacknowledgedAlerts.Count > 0;
                                      
            // The button is refreshed when 5 seconds have passed since the last refresh, when the
            // worst severity changed, or when its enabled state disagrees with whether it should
            // show.
            if (Time.ApplicationTime > _timeToRefreshAlertsButton ||
                worstAlertSeverity != _lastWorstAlertSeverity ||
                alertsButtonShouldBeShown != _picWarnings.Enabled)
            {
                _timeToRefreshAlertsButton = Time.ApplicationTime + Time.FromSeconds(5);

                if (_picWarnings.Enabled != alertsButtonShouldBeShown)
                {
                    Log.Info("Toggling Alerts Button Enabled to: {0}", alertsButtonShouldBeShown);
                    _SetPicWarningsEnabled(alertsButtonShouldBeShown);
                }

                string imageSuffix = "";

                _lastWorstAlertSeverity = worstAlertSeverity;
                if (alertsButtonShouldBeShown)
                {
                    // Critical or higher selects the _Critical image and Warning selects _Warning.
                    // Any other shown severity selects _Inform, and a hidden button uses the plain
                    // image with no suffix.
                    if (worstAlertSeverity >= AlertSeverity.Critical) imageSuffix = "_Critical";
                    else if (worstAlertSeverity == AlertSeverity.Warning) imageSuffix = "_Warning";
                    else imageSuffix = "_Inform";
                }

                (AlphaBitmap normal, AlphaBitmap down) s = GetOrCreateAlertButtonImage(imageSuffix);

                // Images are compared by name, so the button's images are replaced only when the
                // severity image actually changes.
                if (_picWarnings?.DefaultImage.Name != s.normal.Name)
                {
                    Log.Info("Changing Alerts Button Image to: {0}", imageSuffix);
                    _picWarnings.DefaultImage = s.normal;
                    _picWarnings.ClickImage = s.down;
                }
            }
        }


        /// <summary>
        /// Switches the GPS port settings between the two known pairs based on the local device
        /// type and saves them. It only acts when the stored port and baud rate match the other
        /// device's pair exactly, so other values are kept.
        /// </summary>
        void FixiFly740GpsPort()
        {
            try
            {
                if (Constants.LocalDeviceType == DeviceType.iFly740)
                {
                    if (CurrentState.PersistentState2.GpsPort == "COM2" && CurrentState.PersistentState2.GpsBaud == 9600)
                    {
                        CurrentState.PersistentState2.GpsPort = "COM1";
                        CurrentState.PersistentState2.GpsBaud = 57600;
                        CurrentState.PersistentState2.Save();
                    }
                }
                else if (Constants.LocalDeviceType == DeviceType.iFly720 
                    || Constants.LocalDeviceType == DeviceType.iFly700 
                    || Constants.LocalDeviceType == DeviceType.iFly520)
                {
                    if (CurrentState.PersistentState2.GpsPort == "COM1" && CurrentState.PersistentState2.GpsBaud == 57600)
                    {
                        CurrentState.PersistentState2.GpsPort = "COM2";
                        CurrentState.PersistentState2.GpsBaud = 9600;
                        CurrentState.PersistentState2.Save();
                    }
                }
            }
            catch (Exception err)
            {
                Log.Error("FixiFly740GpsPort() - failed: {0}", err);
            }
        }

        /// <summary>
        /// Makes the compass image's file attributes Normal and moves a newly delivered updater
        /// over the current one.
        /// </summary>
        private void ExecPatches()
        {
            try
            {
                var fi = new FileInfo(Paths.PathCombine(Constants.ImagesDir, "SatelliteCompas.png"));
                if (!fi.Exists) // does not exist, i.e. e-compass not used earlier
                {
                    // This return also skips the updater swap below when the compass image is
                    // missing.
                    return;   
                }
                if (fi.Attributes != FileAttributes.Normal)
                {
                    fi.Attributes = FileAttributes.Normal;
                }
            }
            catch (Exception)
            {
                Log.Info("ExecPatches() - exception on finding SatelliteCompas.png");
            }

            string source = "";
            try
            {
                List<string> updaterFileExists = new List<string>()
                {
                    Paths.PathCombine(Constants.AppDir, "Updater_NEW.exe"),
                };
                foreach (var item in updaterFileExists)
                {
                    source = item;
                    if (File.Exists(source))
                    {
                        // The new updater replaces any existing file with the same name minus
                        // "_NEW"; the old file is deleted first because File.Move does not
                        // overwrite.
                        string dest = source.Replace("_NEW", "");
                        if (File.Exists(dest))
                        {
                            File.Delete(dest);
                        }
                        File.Move(source, dest);
                    }
                }
            }
            catch (Exception e)
            {
                // source holds the file being processed when the error happened, so the message
                // names it.
                iMessageBox.ShowModal(AppForm, "Unable to apply changes to the Update app, file=" + source
                                               + "\r\nError:" + e.Message
                    , "Error", iMessageBox.Buttons.OK);
            }
        }

		/// <summary>
		/// Recursively copies files from sourceFolder into targetFolder, creating folders as
		/// needed. It skips every file that already exists and logs each failed copy while carrying
		/// on with the rest.
		/// </summary>
		private void _CopyMissingDataFiles(string targetFolder, string sourceFolder)
        {
            DirectoryInfo dest = new DirectoryInfo(sourceFolder);
            Paths.EnsureDirectoryExists(targetFolder);

            // A missing source folder is logged and the method returns after the target folder has
            // already been created.
            if (!dest.Exists)
            {
                Log.ErrorLimited("CopyMissingFiles() - source folder not found: {0}", sourceFolder);
                return;
            }

            Log.Warn("CopyMissingDataFiles(): {0} -> {1}", sourceFolder, targetFolder);

            // Copy Sub Folders
            foreach (DirectoryInfo di in Utilities.EnumerateDirectories(dest))
            {
                string folderName = di.Name;

                // Both paths end in "/", which the recursive call relies on when it appends names.
                string src = sourceFolder + folderName + "/";
                string dst = targetFolder + folderName + "/";
                // A source subfolder named meta is copied into a destination folder named _meta
                // instead.
                if (folderName == "meta")
                {
                    dst = dst.Replace("meta/", "_meta/");
                }

                _CopyMissingDataFiles(dst, src);
            }

            // Copy Files
            foreach (FileInfo fi in Utilities.EnumerateFiles(dest))
            {
                string destFile = targetFolder + fi.Name;
                try
                {
                    if (!File.Exists(destFile))
                    {
                        Log.Warn("Required Data file not found, so copying in one now: {0}", destFile);
                        File.Copy(fi.FullName, destFile);
                    }
                }
                catch (Exception err)
                {
                    Log.ErrorLimited("CopyMissingFile() - failed: {0}, {1}, {2}", fi, destFile, err);
                }
            }
        }

        /// <summary>
        /// Applies one-time data and setting patches after persistent state loads.
        /// </summary>
        private void ExecPatches2()
        {
            // Sets the driver-install flag once, when it has no value: true if any NMEA output
            // port is in a mode other than Off, otherwise false.
            if (!CurrentState.PersistentState2.InstallProlific.HasValue)
            {
                XmlFileRepository<NmeaOutputPortSettings> nmeaOut = MainModule.Instance.NmeaOutputPortSettingsRepo;
                var set = false;
                var list = nmeaOut.GetAll().ToList();
                foreach (NmeaOutputPortSettings seting in list)
                {
                    if (seting.Mode != NmeaOutputMode.Off)
                    {
                        set = true;
                        break;
                    }
                }

                if (set)
                {
                    CurrentState.PersistentState2.InstallProlific = true;
                }
                else
                {
                    CurrentState.PersistentState2.InstallProlific = false;
                }
            }


            // The driver is installed only on this device type, and only when the flag is true.
            if (Constants.LocalDeviceType == DeviceType.iFly700)
            {
                if (CurrentState.PersistentState2.InstallProlific.HasValue)
                {
                    if (CurrentState.PersistentState2.InstallProlific.Value)
                    {
                        SerialDeviceControllerMediator.InstallProlificDriver();
                    }
                }
            }

            //Patch for v14 Low-High , US and Non-US

            var StaticDataPatch = Constants.StaticDataDir + "CompositeMaps/";
            // When the US low enroute composite exists alongside any of the East composites, every
            // East and West split composite file is deleted, including the .dat, .gtj and .fil2
            // files for low enroute, WAC and high enroute.
            if (File.Exists(StaticDataPatch + "EnrLowComp_US.dat"))
            {
                if (File.Exists(StaticDataPatch + "EnrLowComp_East.dat")
                    || File.Exists(StaticDataPatch + "WacComp_East.dat")
                    || File.Exists(StaticDataPatch + "EnrHighComp_East.dat")
                    )
                {
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_East.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_East.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_East.fil2");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_West.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_West.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrLowComp_West.fil2");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_East.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_East.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_East.fil2");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_West.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_West.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "WacComp_West.fil2");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_East.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_East.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_East.fil2");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_West.dat");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_West.gtj");
                    Paths.TryDeleteFile(StaticDataPatch + "EnrHighComp_West.fil2");
                }
            }
        }

        /// <summary>
        /// The baud rate and port are set before Connect so that the connection uses the saved
        /// settings. The event handlers are attached after connecting.
        /// </summary>
        private void SetupGps()
        {
            CurrentState.Gps.BaudRate = CurrentState.PersistentState2.GpsBaud;
            CurrentState.Gps.PortName = CurrentState.PersistentState2.GpsPort;
            CurrentState.Gps.EnableWaas();
            CurrentState.Gps.Connect();
            CurrentState.Gps.CourseChanged += _gps_CourseChanged;
            CurrentState.Gps.LocationChanged += _gps_PositionChanged;
            CurrentState.Gps.AltitudeChanged += _gps_AltitudeChanged;
            CurrentState.Gps.SpeedChanged += _gps_SpeedChanged;
            CurrentState.Gps.FlightHistoryUpdated += _gps_FlightHistoryUpdated;
        }

        public void SetupFlightPlan()
        {
            CurrentState.FlightPlan = LoadCurrentFlightPlan();
        }

        /// <summary>
        /// Under the map's control lock, removes every overlay of each map control from the image
        /// manager, from the last control down to the first, and then clears the control list.
        /// </summary>
        private void ClearMapControls()
        {
            if (CurrentState.AviationMap.MapControls.Count > 0)
            {
                lock (CurrentState.AviationMap.MapControlsLock)
                {
                    for (int i = CurrentState.AviationMap.MapControls.Count - 1; i >= 0; i--)
                    {
                        foreach (ImageLayerManager.ImageLayer overlay in CurrentState.AviationMap.MapControls[i].Overlays)
                        {
                            CurrentState.AviationMap.ImageManager.RemoveOverlay(overlay);
                        }
                    }
                    CurrentState.AviationMap.MapControls.Clear();
                }
            }
        }

        /// <summary>
        /// Computes the bottom button row once and caches it statically. Compact portrait gives 6
        /// slots in a single run from the left, and other layouts give 8 slots, 4 from the left and
        /// 4 ending at the right, so slotIndex must fit the layout in use.
        /// </summary>
        private Point _GetButtonSlotLocation(int slotIndex)
        {
            if (s_ButtonLocations == null)
            {
                int btnEnd = 2;
                if (Constants.IsPortraitMode)
                {
                    int btnGroupWidth = (Constants.IsCompactLayout ? 456 : 764);
                    // Portrait centers a button group of 456 or 764 pixels. For example, with a
                    // width of 1024 and the 764 group, btnEnd is (1024 - 764) / 2 = 130.
                    btnEnd = (Constants.Width - btnGroupWidth) / 2;
                }

                int btnY = (Constants.Height - MapBtnSize);
                int btnSpacing = MapBtnSpacing;

                int btnStart_L = btnEnd;

                int btnStart_R = (Constants.Width - btnSpacing - btnEnd);
                if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                {
                    s_ButtonLocations = new Point[]
                    {
                        // Start Left
                        new Point(btnStart_L,                            btnY),
                        new Point(btnStart_L + btnSpacing,               btnY),
                        new Point(btnStart_L + (btnSpacing * 2),         btnY),
                        new Point(btnStart_L + (btnSpacing * 3),         btnY),

                        // Start Right (#5)
                        new Point(btnStart_L + (btnSpacing * 4),        btnY),

                        // Middle (#6)
                        new Point(btnStart_L + (btnSpacing * 5),        btnY),
                    };
                }
                else
                {
                    // Outside compact portrait the left start is clamped to between -8 and 2, so
                    // the 130 from the example becomes 2. The right run is then measured from the
                    // same margin.
                    btnStart_L = MathUtil.Clamp(btnStart_L, -8, 2);
                    btnStart_R = (Constants.Width - btnSpacing - btnStart_L);

                    s_ButtonLocations = new Point[]
                    {
                        // Start Left
                        new Point(btnStart_L,           btnY),
                        new Point(btnStart_L + btnSpacing,  btnY),
                        new Point(btnStart_L + (btnSpacing * 2), btnY),
                        new Point(btnStart_L + (btnSpacing * 3), btnY),

                        // End Right
                        new Point(btnStart_R - (btnSpacing * 3),     btnY),
                        new Point(btnStart_R - (btnSpacing * 2),     btnY),
                        new Point(btnStart_R - btnSpacing,           btnY),
                        new Point(btnStart_R,                        btnY),
                    };
                }

                // Instrument panel mode reuses the normal slot positions unless its own array was
                // already set.
                if (s_InstrumentPanelButtonLocations == null)
                    s_InstrumentPanelButtonLocations = s_ButtonLocations;
            }


            Point location;

            if (CurrentState.PersistentState.CurrentMapModeType == AviationMap.ModeType.InstrumentsPanel)
                location = s_InstrumentPanelButtonLocations[slotIndex];
            else
                location = s_ButtonLocations[slotIndex];

            return location;
        }



        private void _SetButtonSlot(MapPictureBox button, int slotIndex)
        {
            _SetButtonSlot(button, slotIndex, isVisible: true);
        }


        /// <summary>
        /// A null button is ignored. Otherwise the button is moved to its slot, marked as on screen
        /// and given the requested visibility.
        /// </summary>
        private void _SetButtonSlot(MapPictureBox button, int slotIndex, bool isVisible)
        {
            if (button == null)
                return;

            button.Location = _GetButtonSlotLocation(slotIndex);
            button.IsOffScreen = false;

            button.Visible = isVisible;
        }

        /// <summary>
        /// Leaves instruments mode and rebuilds the map controls for the new state.
        /// </summary>
        private void picHideInstrumentsPanel_Click(MapControl mapControl)
        {
            CurrentState.AviationMap.IsInstrumentsMode = false;
            SetupControls(null, false, "HideInstrPanel");
        }

        void _SetNexradTimeStamp(string text, int lineCount, bool isAnimating)
        {
            // The radar timestamp button is shown only while animating, with radar on the map, at
            // least one line of text, quick draw off and a map type at or beyond the sectional
            // value.
            bool isVisible = isAnimating && Radar.IsShownOnMap && lineCount > 0 && !CurrentState.AviationMap.QuickDrawMode && CurrentState.AviationMap.MapModeType >= AviationMap.ModeType.ForeFlightSectional;

            if (_btnNexradInfo.Visible != isVisible || text != _btnNexradInfo.Text)
            {
                if (_btnNexradInfo.Visible != isVisible)
                {
                    _btnNexradInfo.Visible = isVisible;
                    // Showing or hiding this button affects the left-side buttons, so they are
                    // reconfigured on the next tick.
                    Platform.Instance.ExecuteOnNextTick(ConfigureLeftSideButtons);
                }

                Size size;
                // Height grows with the line count. For 2 lines it is 15 + 20 × 2 = 55 normally,
                // or 17 + 23 × 2 = 63 with enlarged layout.
                if (iFonts.IsLayoutEnlarged)
                    size = new Size(_btnNexradInfo.Size.Width, 17 + (23 * lineCount));
                else
                    size = new Size(_btnNexradInfo.Size.Width, 15 + (20 * lineCount));
                
                if (text != _btnNexradInfo.Text || size != _btnNexradInfo.Size)
                {
                    _btnNexradInfo.Size = size;
                    // Places the button at x = 3 with its bottom edge on the top of the button
                    // row, then regenerates its image for the new text and colors.
                    _btnNexradInfo.Location = new Point(3, Constants.Height - MapBtnSize - _btnNexradInfo.Size.Height);

                    _btnNexradInfo.Text = text;
                    _SetWeatherInfoButtonColors(isAnimating);

                    _btnNexradInfo.GenerateMessageImage();
                }
            }
        }

        /// <summary>
        /// The button is visible when enabled, and it also stays visible while it is disabled in
        /// instrument configuration mode.
        /// </summary>
        void _SetPicWarningsEnabled(bool enabled)
        {
            _picWarnings.Enabled = enabled; 
            if (enabled || CurrentState.InstConfigMode) 
                _picWarnings.Visible = true; 
            else 
                _picWarnings.Visible = false;
        }

        /// <summary>
        /// Disabling the recenter button hides it and also stops it from throbbing.
        /// </summary>
        void _SetPicReCenterEnabled(bool enabled)
        {
            _picReCenter.Enabled = enabled;
            if (enabled)
                _picReCenter.Visible = true;
            else
            {
                _picReCenter.Visible = false;
                _picReCenter.IsThrobbing = false;
            }
        }


    }
}
