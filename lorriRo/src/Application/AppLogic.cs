/*
 * Holds the app-wide state and the startup sequence for the mobile app: static directory paths,
 * map button and sketch controls, weather-update timing fields, and a single Instance set by the
 * constructor. Startup initializes the string buffer, kernel, settings and persistent state, loads
 * the kernel and checks database versions, disabling map rendering when they fail. When data is
 * incomplete or the geographic database is flagged corrupt, HandleFirstTimeUser pauses rendering
 * on the next tick, waits for the weather base URL, and then walks a new user through download
 * choices before opening update selection. OnFirstMapRender records the first render time and
 * checks licensing once. It then chains the ADS-B logging prompt, the what's-new display, a
 * background version read and finally the data-age reminder. _UpdateCurrentProjectionAirplaneState
 * copies the map's position into the aircraft state and derives turn rate, look-ahead, altitude
 * error, AGL and glide slope from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.IO;

using static lorriRo.Utilities;
using static lorriRo.NavDB;

using lorriRo;

using lorriRo.Adsb;
using lorriRo.MapControls;
using lorriRo.Forms;
using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.Updating;
using Platform = lorriRo.Platform;
using Updater = lorriRo.Updating.Updater;
using lorriRo.Licensing;
using Plugin.InAppBilling;
using System.Net.Http;


namespace lorriRo.Application
{
    //AppLogic is the main application-lifetime controller for the iPhone/iPad and Android devices
    partial class AppLogic
    {
        /// <summary>
        /// Falls back to Constants.UserDir while nothing has been assigned, so assigning null
        /// restores that default instead of leaving the getter returning null.
        /// </summary>
        public static string PublicUserDir { get { return s_PublicUserDir ?? Constants.UserDir; } set { s_PublicUserDir = value; } } private static string s_PublicUserDir = null;
        public static string LogDir;
        public static string OldFlightPlanDir;
        public static string FlightPlanDir;
        public static string FlightTrailsDir;
        public static string CustomWaypointsDir;
        public static string AppDir;
        public static string SDCardPath;

        public Android.App.Activity MainContext;

        public int _vScrolling = 0;
        public int _hScrolling = 0;

        public bool IsApplicationPaused = false;


        private MainModule _kernel;

        public bool AlwaysShowPlateOptions = false;
        public MapPictureBox PicPlateOptions;
        internal MapPictureBox _picWarnings;
        private MapPictureBox _picZoomOut;
        private MapPictureBox _picZoomIn;
        private MapPictureBox _picOptions;

        private MapPictureBox _picSwitchMaps;
        private MapPictureBox _picReCenter;      // For re-centering the map dynamically
        public MapPictureBox _picMode;
        public MapPictureBox _picInstrGroup;
        private MapPictureBox _picHistory;
        private MapPictureBox _picFindAirport;
        private MapPictureBox _picFlightPlan;
        private MapPictureBox _picTrackUp;

        public MapPictureBox _picPlateMode_Back;
        private MapPictureBox _picPlateMode_MorePlates;
        private MapPictureBox _picPlateMode_Rotate;
        private MapPictureBox _picPlateMode_NextPage;
        private MapPictureBox _picPlateMode_PrevPage;

        private MapPictureBox _picTools;

        private MapPictureBox _picSketchExit;
        private MapPictureBox _picSketchPenOn;
        private MapPictureBox _picSketchPenOff;
        private MapPictureBox _picSketchHighlighterOn;
        private MapPictureBox _picSketchHighlighterOff;
        private MapPictureBox _picSketchEraserOff;
        private MapPictureBox _picSketchEraserOn;
        private MapPictureBox _picSketchUndo;
        private MapPictureBox _picSketchUndoExit;
        private MapPictureBox _picSketchRedo;
        private MapPictureBox _picSketchClear;
        private MapPictureBox _picSketchOptions;
        private MapPictureBox _picSketchPanModeOff;
        private MapPictureBox _picSketchPanModeOn;

        private MapPictureBox _picNorthUp;

        private TextControl _btnNexradInfo;

        private Dictionary<string, AlphaBitmap> _alertButtonImages = new Dictionary<string, AlphaBitmap>();
        private Dictionary<string, AlphaBitmap> _alertButtonImages_Down = new Dictionary<string, AlphaBitmap>();


        private List<MapPictureBox> _mapButtons = new List<MapPictureBox>();


        /// <summary>
        /// Readonly, so every lock taken on it during this instance's lifetime uses the same
        /// monitor object.
        /// </summary>
        public readonly object ControlsLock = new object();
        private Dictionary<InstrumentType, InstrumentControl> _loadedInstruments = new Dictionary<InstrumentType, InstrumentControl>();


        public BannerMessageController Banner;
        /// <summary>
        /// These three stay null until HandleFirstTimeUser's seed-download prompts run.
        /// IncludeIFRHigh also stays null when the user picks VFR only, because that question is
        /// asked only after an IFR answer.
        /// </summary>
        public bool? FirstTimeUser_IncludeIFR = null;//user prompted on first time use, intialized to null
        public bool? FirstTimeUser_IncludeIFRHigh = null;//user prompted on first time use, intialized to null
        public bool? FirstTimeUser_IncludeHELO = null;//user prompted on first time use, intialized to null

        private bool _hasWarnedStaticDataVersion = false;


        private int _webRequestCounter = 0;




        public bool WasUpdateReminderIssued;

        private ITimer _weatherDownloadTimer;
        public Timer _scrollTimer;
        public bool IsEfisUpdatingFirstTime = false;
        public bool IsShuttingDown = false;

        /// <summary>
        /// Readonly, so the FocalPoint object itself is never replaced; callers change its contents
        /// instead.
        /// </summary>
        public readonly AppLogic.FocalPoint LocationOfInterest = new AppLogic.FocalPoint();
        private DateTime _nextPositionSave = DateTime.MinValue;

        private MapProjection _zoomProjection = new MapProjection("App-Zoom");
        private bool _isFirstTime = true;



        public void Init()
        {
        }

        /// <summary>
        /// Points CurrentState's Aircraft and FlightData at the shared singletons, so later reads
        /// through CurrentState see the same objects the rest of the app updates.
        /// </summary>
        public void Init2()
        {
            CurrentState.Aircraft = AircraftState.Current;

            CurrentState.FlightData = FlightData.Instance;
        }



        //
        // Handy Utilities
        //
        private IForm AppForm
        {
            get
            {
                // Read through on every access, so a later reassignment of CurrentState.AppForm is
                // picked up without any caching here.
                return CurrentState.AppForm;
            }
        }


        //
        // Rendering
        //
        public SketchModeManager Sketch { get { return SketchModeManager.Instance; } }
        /// <summary>
        /// True for every sketch mode other than Off, including pen, highlighter and eraser states.
        /// </summary>
        public bool IsSketchMode { get { return SketchModeManager.Instance.Mode != SketchMode.Off; } }


        private bool _hasAppFormStarted = false; //boolean to be true after onStart has been called
        private bool _isMapRenderingDisabled = false;

        private Sketching.PenMode _lastPenMode = Sketching.PenMode.Pen;

        private Alerting.AlertSeverity _lastWorstAlertSeverity;
        private Time _timeToRefreshAlertsButton;

        #region Button Locations

        private static Point[] s_ButtonLocations;
        #endregion Button Locations

        #region Instrument Panel Button Locations
        private static Point[] s_InstrumentPanelButtonLocations;

        #endregion Instrument Panel Button Locations

        private Time _isNexradShowingTimeout;

        //
        // ROUTE LINE DRAG-N-DROP
        //
        private Waypoint _lastDraggedRoute = null;
        /// <summary>
        /// Null when there is no flight plan. Otherwise it is the waypoint of the route's Edited
        /// entry, which may itself be null, and _isDraggingRoute is true only when this is
        /// non-null.
        /// </summary>
        private Waypoint _draggedRoutePoint
        {
            get
            {
                if (!CurrentState.HasFlightPlan)
                    return null;

                return CurrentState.FlightPlan.Route.Edited.Waypoint;
            }
        }
        private bool _isDraggingRoute
        {
            get
            {
                return _draggedRoutePoint != null;
            }
        }
        private PopupMenu _dragRouteMenu = null;



        //
        // DIRECT-TO STUFF
        //
        public NavDB.IReferencePoint MissedFix;
        public Altitude? MissedFixAltitude;
        public Time IgnoreShiftControlKeyExpiration;



        public void OnDeviceOrientationChanged(DisplayOrientationMode mode, bool showMsg)
        {
        }



        /// <summary>
        /// Copies location, course and altitude from the aviation map into the given aircraft
        /// state, then derives turn rate, look-ahead, vertical speed, altitude error, AGL and glide
        /// slope, and finally sets the route projection's minimum distance. Any exception is logged
        /// with the aircraft, and the remaining steps for that call are skipped.
        /// </summary>
        private void _UpdateCurrentProjectionAirplaneState(AircraftState airplane)
        {
            try
            {
                //
                // Update location info
                //
                airplane.Location = CurrentState.AviationMap.AirplaneLocation.Location;
                airplane.Course = CurrentState.AviationMap.AirplaneCourse;

                // The first call, or any call after the update time becomes invalid, only seeds
                // the reference time and course in the else branch; a rate is computed from the
                // second reading onward.
                if (airplane.LastTurnRateUpdateTime.IsValid)
                {
                    var diff = airplane.Course - airplane.LastTurnRateCourseReading;
                    var time = (int)(Time.ApplicationTime - airplane.LastTurnRateUpdateTime).Milliseconds;

                    // The reference time and course advance only once 420 ms or more have passed,
                    // so the course change keeps accumulating across shorter calls rather than
                    // being divided by a tiny interval.
                    if (time >= 420)
                    {
                        // Converts the course change over the elapsed milliseconds into degrees
                        // per minute; for example, 3 degrees over 500 ms gives 3 * 60000 / 500 =
                        // 360.
                        var dpm = (diff.Degrees * 60000) / time;

                        if (dpm != airplane.TurnRateDPM)
                        {
                            airplane.TurnRateDPM = dpm;
                        }

                        airplane.LastTurnRateUpdateTime = Time.ApplicationTime;
                        airplane.LastTurnRateCourseReading = airplane.Course;
                    }
                }
                else
                {
                    airplane.LastTurnRateUpdateTime = Time.ApplicationTime;
                    airplane.LastTurnRateCourseReading = airplane.Course;
                }

                airplane.Altitude = CurrentState.AviationMap.AirplaneAltitude;

                // 0.05 hours is three minutes of travel along the current course, so at 120 kt the
                // look-ahead point is 6 NM ahead; at 45 kt or less it collapses onto the current
                // location.
                if (airplane.Speed.Knots > 45)
                {
                    var distance = Distance.FromNauticalMiles(airplane.Speed.Knots * 0.05);
                    airplane.LookAhead = Utilities.Geo.FindCoordinateAtDistanceAndBearing(airplane.Location, distance, airplane.Course);
                }
                else
                {
                    airplane.LookAhead = airplane.Location;
                }



                //
                // Update AGL info
                //
                int? vspd = GPS.Instance.VerticalSpeedFPM;
                // A missing GPS vertical speed is stored as zero rather than as an invalid value,
                // so the glide-slope check below still sees a valid vertical speed.
                airplane.VerticalSpeed = (vspd == null ? VerticalSpeed.Zero : VerticalSpeed.FromFPM(vspd.Value));
                airplane.FlightPhase = FlightPhaseManager.Instance.CurrentPhase;

                var va = GPS.Instance.VerticalAccuracy;
                // With no vertical accuracy the error is 50 ft. Otherwise it is 20 plus 20 per
                // rounded accuracy unit, so an accuracy of 2.4 rounds to 2 and gives 60 ft.
                var altitudeErrorFeet = (va != null) ? 20 + 20 * (int)Math.Round(va.Value) : 50; //20m+20m*va
                airplane.Altitude_Error = Altitude.FromFeet(altitudeErrorFeet);
                airplane.Altitude_Error.RoundUp(Altitude.FromFeet(10));
                // AGL error adds a fixed 30 ft on top of the altitude error, so a 60 ft altitude
                // error becomes 90 ft.
                airplane.AGL_Error = Altitude.FromFeet(airplane.Altitude_Error.Feet + 30);

                // AGL and the displayed values are only filled when altitude is valid; otherwise
                // AGL, both displayed values and the glide slope are all reset to null or empty
                // values below.
                if (airplane.Altitude.IsValid)
                {
                    var terrainAlt = ElevationService.Instance.GetElevation(0, false, airplane.Location);

                    // AGL is the map altitude minus the terrain elevation looked up at the
                    // aircraft's current location.
                    airplane.AGL = airplane.Altitude - terrainAlt;

                    airplane.Altitude_Displayed = airplane.Altitude;
                    airplane.AGL_Displayed = airplane.AGL;

                    //
                    // Calculate GlideSlope (aka glide ratio)
                    //
                    if (airplane.Speed.Knots > 0 && airplane.VerticalSpeed.IsValid)
                    {
                        // At 100 kt this is 10100 horizontal feet per minute.
                        Distance distancePerMinute = Distance.FromFeet(airplane.Speed.Knots * 101); //horizontal feet travelled per minute (1 kt is about 101 ft/min)
                        // The ratio is stored scaled by 1024: a descent of -500 fpm at 100 kt
                        // gives -500 * 1024 / 10100, about -51 units, which is roughly 0.05 feet
                        // down per foot forward.
                        airplane.GlideSlope = new IntegerFloats.Scalar10() { _Units = airplane.VerticalSpeed.FPM * 1024 / distancePerMinute.Feet };
                    }
                    else
                    {
                        airplane.GlideSlope = new IntegerFloats.Scalar10();
                    }
                }
                else
                {
                    airplane.AGL = Altitude.Null;
                    airplane.GlideSlope = new IntegerFloats.Scalar10();

                    airplane.Altitude_Displayed = Altitude.Null;
                    airplane.AGL_Displayed = Altitude.Null;
                }


                //
                // Update Route Line Projection distance PER FRAME
                //
                if (CurrentState.Settings.UseTimeForAirspaceDistanceAlert)
                {
                    RouteData.RouteData_CurrentProjection.MininumProjectionDistance = Distance.FromNauticalMiles(airplane.Speed.Knots * CurrentState.Settings.AirspaceAlertDistanceTime.TotalHours);
                }
                else
                {
                    RouteData.RouteData_CurrentProjection.MininumProjectionDistance = Distance.FromNauticalMiles(CurrentState.Settings.AirspaceAlertDistanceNauticalMiles);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception on Updating AirplaneState: {0}, {1}", airplane, ex);
            }
        }




        /// <summary>
        /// Each construction overwrites the static Instance, so the most recently created AppLogic
        /// is the one other code reaches through AppLogic.Instance.
        /// </summary>
        public AppLogic()
		{
            Instance = this;
		}

        public static AppLogic Instance { get; private set; }


        public MessageControl MessageControl { get; private set; }

        public MapImageControl _centerScope { get; private set; }

        /// <summary>
        /// Set true when the first-time path starts and cleared only after the weather base URL
        /// becomes available; it stays true if the app exits from inside the wait loop.
        /// </summary>
        public bool IsHavingConnectionIssues { get; private set; }

        /// <summary>
        /// Acts only when the data update is incomplete, the highest-resolution hydro data is
        /// missing, or the geographic database is flagged corrupt. All interactive work runs in a
        /// delegate on the next tick with rendering stopped. The finally block restarts rendering
        /// with the same reason, including after the early returns that exit the app.
        /// </summary>
        public void HandleFirstTimeUser()
        {
            //NOTE: This must run on MainThread, shutting down MapRendering and then Back Up;
            if (!Constants.IsDataUpdateComplete() || !Constants.DoesHighestRezHydroDataExist || CurrentState.PersistentState2.IsGeographicDatabaseCorrupted)
            {
                IsHavingConnectionIssues = true;

                // The disclaimer is marked accepted and skipped here, which also lets
                // _ShowWhatsNew proceed without waiting on it.
                UI.HasUserAcceptedDisclaimer = true;
                DisclaimerForm.SkipDisclaimer = true;

                // Captured before the loop so the shutdown branch below can tell whether the
                // completion file already existed when this path began.
                var isDataUpdateCompleteFlagged = Paths.FileExists(Constants.DataUpdateCompleteFile);
                Log.Warn("FirstTimeUser-Handling: {0}, {1}, {2}, {3}", isDataUpdateCompleteFlagged, Constants.DoesElevationsDataExist, File.Exists(Constants.AirportsDBPath), Constants.DoesHighestRezHydroDataExist);

                Platform.Instance.ExecuteOnNextTick(delegate
                {
                    var pauseReason = "FirstTimeUser";

                    try
                    {
                        AviationMap.Instance.StopRendering(pauseReason, pauseReason);
                        StaticString.EnableMatching(true);
                        var lic = License.Instance;

                        // This flag is set true again after every one-second wait and after each
                        // dialog in the loop below, not only here.
                        Manifest.AllowMainThreadToSetStreamingServerPath = true;
                        bool? isThisAnHardwareIssue = null;

                        int tryCount = 0;
                        // Each pass waits up to two seconds in one-second steps for the URL. Once
                        // two passes have failed with a valid, unexpired license, the self-repair
                        // check runs. If the URL is still missing after that, the user chooses
                        // between Try Again and Shutdown.
                        while (Manifest.WxBaseURL == null)
                        {
                            tryCount++;
                            for (int i = 0; i < 2; i++)
                            {
                                Utilities.ThreadSleep(1000);
                                Manifest.AllowMainThreadToSetStreamingServerPath = true;
                                if (Manifest.WxBaseURL != null)
                                    break;
                            }
                            Manifest.AllowMainThreadToSetStreamingServerPath = true;
                            if (Manifest.WxBaseURL != null)
                                break;

                            // Runs at most once per call, because isThisAnHardwareIssue gets a
                            // value on entry. When neither the corruption flag nor the completion
                            // file needed repair, continue skips the prompt for this pass, and
                            // later passes fall through to the connection dialog.
                            if (tryCount > 1 && !isThisAnHardwareIssue.HasValue && lic != null && lic.IsValidForThisDevice && !lic.IsExpired) //this could be app freezup by db corruption
                            {
                                isThisAnHardwareIssue = false;

                                if (CurrentState.PersistentState2?.IsGeographicDatabaseCorrupted ?? false)
                                {
                                    isThisAnHardwareIssue = true;
                                    Log.Warn("FirstTimeUser - GeographicDB corrupted.  Setting to NOT corrupt.");
                                    CurrentState.PersistentState2.IsGeographicDatabaseCorrupted = false;
                                    CurrentState.PersistentState2.Save();
                                }

                                if (!Constants.IsDataUpdateComplete())
                                {
                                    isThisAnHardwareIssue = true;
                                    Log.Warn("FirstTimeUser - DataUpdate NOT complete.  Setting to Complete.");
                                    Updater.CreateCompletionFile();
                                }

                                if (!isThisAnHardwareIssue.Value)
                                    continue;

                                // After a repair the app shows the notice and exits, and the user
                                // has to relaunch; the finally block still restarts rendering on
                                // the way out.
                                iMessageBox.ShowModal(null, "lorriRo EFB has detected an issue at startup, and has now fixed this issue for you.\n\nTap 'OK' to shutdown.  You must then restart lorriRo EFB to proceed.", "Issue Resolved - Restart lorriRo EFB");
                                Platform.Instance.ExitApplication(null, null);
                                return;
                            }

                            iMessageBox.HighlightButtonIndex = 2;
                            // No corresponds to the second button, Shutdown. Before exiting, the
                            // completion file is created only if it was absent when this path
                            // started.
                            if (iMessageBox.ShowModal(null, "lorriRo EFB requires an internet connection to get started, but currently is not able to contact our web server to obtain required data and authentication.\n\nUntil this is rectified, lorriRo EFB will not be able to function.\n\nIf you shutdown and restart lorriRo, there is a chance that this issue will simply fix itself, so we recommend you try this at least once before trying other things.", "Internet Issue - Can't Reach Server", iMessageBox.Buttons.YesNo, "Try Again", "Shutdown lorriRo", null) == iDialogResult.No)
                            {
                                //INSTRUCT APP TO NOT SKIP DOWNLOADS
                                if (!isDataUpdateCompleteFlagged)
                                {
                                    Updater.CreateCompletionFile();
                                }

                                Platform.Instance.ExitApplication(null, null); //terminates lifecycle methods without reporting result...they're dead
                                return;
                            }

                            Manifest.AllowMainThreadToSetStreamingServerPath = true;
                        }
                        IsHavingConnectionIssues = false;

                        // Seeds the mandatory download for a brand-new install (no settings files
                        // at startup), a license with no subscription, or an unexpired trial;
                        // other users go straight to update selection.
                        if (Settings.WasNoSettingsFilesOnStartup || lic.Subscription == null || (lic.IsTrialSubscription && !lic.IsExpired)) //brand new user, seed download
                        {
                            UpdateManager.Instance.Updater.PrepareForUpdate(null);

                            UpdateManager.Instance.SubmitDownloadRequest(5, false, true, Manifest.OptionMode.Mandatory);

                            UpdateManager.Instance.Updater.IsDownloadingMandatoryDataNow = true;

                            // The background-location notice appears only when permission is known
                            // to be denied; a null permission state skips it.
                            if (MainActivity.HasPermissionToLocationServices != null && MainActivity.HasPermissionToLocationServices == false)
                            {
                                iMessageBox.ShowModal(null, "lorriRo EFB collects location data even when the app is closed or not in use in order to provide you with navigation alerts, and to generate your detailed flight trail.\n\nPlease grant lorriRo EFB Location Access when prompted.", "Location Usage in Background");
                                MainActivity.HasUserViewedPrivacyNotice = true;
                                Utilities.ThreadSleep(2000);
                            }

                            var deviceID = DeviceInfo.LocalPlatform.DisplayID;

                            iMessageBox.ShowModal(null,
                                                   "Thanks for giving lorriRo EFB a try!\n\nTo complete installation we must download some aviation data.  We recommend that you connect your device to a Wifi internet for faster download speeds and to avoid possible data overage charges.\n\nTap 'Next' to begin."
                                                   , "Welcome to lorriRo EFB"
                                                   , iMessageBox.Buttons.OK
                                                   , "Next >>", null, null
                                                   );


                            // Yes here is the VFR + IFR button. The high-enroute question follows
                            // only when IFR was chosen, and the helicopter question is asked
                            // either way.
                            var resultPrompt = iMessageBox.ShowModal(null, "Do you need IFR charts and plates?", "Include IFR?", iMessageBox.Buttons.YesNo, "VFR + IFR", "VFR Only");
                            FirstTimeUser_IncludeIFR = (resultPrompt == iDialogResult.Yes);
                            if (FirstTimeUser_IncludeIFR.Value == true)
                            {
                                iMessageBox.HighlightCancelButton();
                                resultPrompt = iMessageBox.ShowModal(null, "Include High-Enroutes also?", "Include High-Enroute?", iMessageBox.Buttons.YesNo, "Yes", "No");
                                FirstTimeUser_IncludeIFRHigh = (resultPrompt == iDialogResult.Yes);
                            }

                            iMessageBox.HighlightCancelButton();
                            resultPrompt = iMessageBox.ShowModal(null, "Do you want to download and view Helicopter charts?\n\nAnswering 'Yes' will auto-select Helicopter Chart data to be downloaded for the selected states.  These charts will automatically show up on the map (where available for the appropriate zoom levels).\n\nThis answer can changed anytime later by toggling the 'Helicopter Charts' checkbox on the 'Check For Updates => Advanced Options' form.", "Include HELO", iMessageBox.Buttons.YesNo, "Yes, HELO", "No Thanks");
                            FirstTimeUser_IncludeHELO = (resultPrompt == iDialogResult.Yes);
                        }

                        // Reached by every user who gets past the wait loop, whether or not the
                        // seed-download prompts ran.
                        UI.Instance.SelectUpdates();
                    }
                    finally
                    {
                        AviationMap.Instance.StartRendering(pauseReason, pauseReason);
                    }
                });
            }
        }

        /// <summary>
        /// Returns false only when an exception is thrown and logged. Invalid databases still
        /// return true, with map rendering disabled and, for users whose update was already
        /// complete, update selection scheduled two seconds later.
        /// </summary>
        public bool Startup()
        {
            var bootLog = BootLog.Instance;
            bootLog.Add("Start() begun...");

            #region iFalCon
            // Sets TLS 1.2 process-wide before any other startup step runs.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
			{
				// The kernel replays saved ADS-B weather, which reads airports, so the string buffer comes first.
				NavDB.StaticString.Initialize();
				_kernel = new MainModule();

				bootLog.Add("Exec Patches");
				ExecPatches();

				bootLog.Add("Load User Settings");

				#region User Settings

				// Settings are loaded only when none exist yet, and a freshly loaded set is saved
				// straight back. An existing PersistentState2 is saved, otherwise one is loaded,
				// and OnConstructed runs on it in both cases.
				if (CurrentState.Settings == null)
				{
					CurrentState.Settings = Settings.Load();
    				CurrentState.Settings.OnConstructed();

					CurrentState.Settings.Save();
				}

				if (CurrentState.PersistentState2 != null)
				{
					CurrentState.PersistentState2.Save();
				}
				else
				{
					CurrentState.PersistentState2 = PersistentState2.Load();
				}

				CurrentState.PersistentState2.OnConstructed();

				#endregion User Settings



				FixiFly740GpsPort();


				// A new PersistentState is created on every Startup call, replacing any previous
				// object.
				CurrentState.PersistentState = new PersistentState();

				bootLog.Add("Kernel Loading...");
				_kernel.Load();


				bootLog.Add("Checking for Valid Databases...");
				// When the update was never marked complete, no update form is scheduled here;
				// only the rendering-disabled flag is set.
				if (!AreDatabasesValid())
				{
					bootLog.Add("!!! Databases are INVALID!  MapRendering Disabled.");
					IsMapRenderingDisabled = true;

					if (Constants.IsDataUpdateComplete()) //this means this is more than first time user, and the change in cycle was in effect before this boot (thus a cascade thru this call, see EnsureDatabasesValid)
					{
						Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2),
							delegate
							{
								UI.Instance.SelectUpdates();
    						});
					}
				}


				int width = Constants.Width;
				int height = Constants.Height;

				bootLog.Add("Setting AppForm Size: " + width + " x " + height);
				Size oldSize = AppForm.Size;
				AppForm.Size = new Size(width, height);

				int appXPosition = 0;
				int appYPosition = 0;
				if (appXPosition != 0 || appYPosition != 0)
				{
					AppForm.Left = appXPosition;
					AppForm.Top = appYPosition;
				}

				bootLog.Add("Setting up keys...");
				// Key setup is the last step inside the try, so a failure earlier in startup means
				// keys are never set up.
				UI.Instance.SetupKeys(CurrentState.AppForm);
				bootLog.Add("Setting up keys... COMPLETED");
			}
			catch (Exception ex)
			{
				Log.Error("Exception on Startup1(): {0}", ex);
				return false; //fail!
			}

            #endregion iFalCon

            return true; //success!!
        }


        /// <summary>
        /// Both checks must pass: _CheckDataVersion on Constants.DataDir, and
        /// IsStaticDataInstalled, which checks Constants.StaticDataDir.
        /// </summary>
        public bool AreDatabasesValid()
        {
            var isStaticDataOutOfDate = !_CheckDataVersion(Constants.DataDir);
            var isGeographicDataOutOfDate = !IsStaticDataInstalled;

            return (!isStaticDataOutOfDate && !isGeographicDataOutOfDate);
        }

        /// <summary>
        /// If the databases are valid, rendering is re-enabled and true is returned. If they are
        /// invalid, the user is told and the check repeats after the dialog closes. Still invalid
        /// means the update is marked not complete, the form closes, the app exits and false is
        /// returned. Valid on the recheck returns true early, leaving IsMapRenderingDisabled set.
        /// An exception is logged and falls through to re-enable rendering and return true.
        /// </summary>
        public bool EnsureDatabasesValid()
        {
            try
            {
                if (!AreDatabasesValid())
                {
                    IsMapRenderingDisabled = true;

                    var isStaticDataOutOfDate = !_CheckDataVersion(Constants.DataDir);
                    var isGeographicDataOutOfDate = !IsStaticDataInstalled;
                    string dataType;
                    // Picks the wording for the message; for example, a failing DataDir version
                    // with passing static data names only the Aviation Databases.
                    if (isStaticDataOutOfDate && isGeographicDataOutOfDate)
                        dataType = "Aviation and Geographic Databases";
                    else if (isStaticDataOutOfDate)
                        dataType = "Aviation Databases";
                    else
                        dataType = "Geographic Databases";

                    iMessageBox.ShowModal(null, "This version of the lorriRo software requires the latest " + dataType + ".  lorriRo will now shutdown.  Upon restart, the update process will begin, so that you can download the " + dataType + ".", "Databases Outdated or Missing");

                    if (!AreDatabasesValid())
                    {
                        Constants.SetDataUpdateNotComplete();
                        AppForm.Close();
                        Platform.Instance.ExitApplication(null, null); //terminates lifecycle methods without reporting result...they're dead

                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occurred while checking Database versions: {0}", ex);
            }

            IsMapRenderingDisabled = false;

            return true;
        }


        // Static Data Versioning
        #region iFalCon

        //FAA Data Version
        public bool IsStaticDataInstalled
        {
            // The warning is logged once per run of consecutive failures. A successful check
            // resets the flag, so a later failure logs again.
            get
            {
                if (_CheckDataVersion(Constants.StaticDataDir))
                {
                    _hasWarnedStaticDataVersion = false;
                    return true;
                }
                else
                {
                    if (!_hasWarnedStaticDataVersion)
                    {
                        Log.Warn("StaticData Version file is missing or corrupt: {0}", Constants.StaticDataDir);
                    }
                    _hasWarnedStaticDataVersion = true;

                    return false;
                }
            }
        }

        #endregion iFalCon

        /// <summary>
        /// Returns zero until OnFirstMapRender has stored a timestamp, using a zero timestamp as
        /// the not-rendered marker.
        /// </summary>
        public Time TimeSinceFirstMapRender()
        {
            if (TimeOfFirstMapRender.Milliseconds == 0)
                return Time.Zero; //hasn't rendered yet

            return Time.ApplicationTime - TimeOfFirstMapRender;
        }

        public Time TimeOfFirstMapRender { get; private set; }


        bool _isFirstMapRender = true;
        /// <summary>
        /// Every call restamps TimeOfFirstMapRender and schedules a time sync, but the licensing
        /// check, usage count and prompt chain run only on the first call.
        /// </summary>
        public void OnFirstMapRender()
        {
		    if (!DataUpdateForm.IsFormShowing) //Bug mitigate hack - don't allow this to be overwritten by managers that still exist and who's dispose method is called...the DataUpdateForm returns after init'ing all global state managers
		    {
			    StateMappings.ReadBinStateMappings(); //build map of all U.S. States
		    }

            
            ImageLayerManager.EnableCrossHairs = true;

            Time.UpdateApplicationTime();
            TimeOfFirstMapRender = Time.ApplicationTime;

            // Synchronizes online UTC time 12 seconds after the render.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(12), () => Time.SynchOnlineUtcTime());

            // Bumps a zero timestamp to 1 ms, so TimeSinceFirstMapRender does not mistake a render
            // at application time zero for no render at all.
            if (TimeOfFirstMapRender.Milliseconds == 0)
                TimeOfFirstMapRender = new Time(1);


		    if (_isFirstMapRender)
		    {
                _isFirstMapRender = false;

                Licensing.License.CheckLicensing(); //will submit a usage to the backend
                if (Licensing.License.Instance.Device != null)
                {
    				Licensing.License.Instance.Device.UsagesSinceLastDataUpdate++; //inc before usage save occurrs in License.Save call
                }


                //BETA: Prompt new Users/New Installations every time that ADSBLogging is turned on
                if (CurrentState.Settings.EnableAdsbLogging)
                {
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _PromptUserForAdsbLogging);
                }
                else
                {
					_ShowWhatsNew();
                }
		    }

        }

        void _PromptUserForAdsbLogging()
        {
            CurrentState.Settings.EnableAdsbLogging = false; CurrentState.Settings.Save(); //We set to false first in case the prompt crashes or causes some other freeze.

            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal(null, "Would you like to keep ADS-B Logging enabled? (this records your entire ADS-B data stream, which can then be used to diagnose any issues you might experience)", "Keep ADS-B Logging Enabled?", iMessageBox.Buttons.YesNo, "Yes", "No") == iDialogResult.Yes)
            {
				// Only a Yes turns logging back on, because the setting was already cleared and
				// saved above.
				AdsbDevice.ToggleAdsbLogging(true);
            }

            //NOTE: Trying to chain these would get us 'Too many Modal Forms Exceptions', so we'll just call this from inside the ShowModal above
            _ShowWhatsNew();
        }

        /// <summary>
        /// Polls every two seconds until the disclaimer is accepted, then schedules the what's-new
        /// display seven seconds later.
        /// </summary>
        void _ShowWhatsNew()
        {
		    if (!UI.HasUserAcceptedDisclaimer) //Conflict if we're showing the disclaimer and new updates popup on top of each other
		    {
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _ShowWhatsNew); //try again in 2 seconds
				return;
		    }

			int whatsNewDelay = 7;
			Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(whatsNewDelay), _ShowWhatsNewNow);//delayed to last, since we want to see map before
		}
        
		/// <summary>
		/// Shows what's new, starts a background thread that reads the latest versions, and
		/// synchronizes the radar client; a failure to start the thread is logged, and the radar
		/// sync still runs.
		/// </summary>
		void _ShowWhatsNewNow()
		{
			WhatsNewHandler.ShowWhatsNewIfNotYetAccepted();

		    //Loads Latest Versions
		    try
		    {
                // Runs before the reader thread starts; that thread compares
                // Constants.SoftwareVersionNumber with the server's value.
                Constants.InitializeSoftwareVersion();
                ThreadHandler.CreateThread("ReadLatestVersions", _ReadLatestVersions).Start();
            }
		    catch (Exception ex)
		    {
                Log.Warn("Failed to start thread to check for Latest Versions...: {0}", ex);
            }


            var pollRadarServer = false;
			Radar.Client.SynchronizeWithServer(false, ref pollRadarServer);
		}

        //This could be more than one day, but more like 30 days, will not run when in Update Only Mode
        void _CheckTimeSinceLastDataUpdate()
        {
            if (Constants.IsUpdateOnlyMode)
            {
                return;
            }

            if (UI.Instance.ActiveModalForm != null)
            {
                //schedule for when the modal form is finished
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _CheckTimeSinceLastDataUpdate);
                return;
            }

            if (CurrentState.PersistentState2.TicksOfLastDataUpdate != 0)
            {
                //We throttle users asking for updates to core data so they don't feel spammed to update, we give users one day
                var utcNow = Time.UtcNow;
                var updateReminderTimeSpan = TimeSpan.FromTicks(utcNow.Ticks - CurrentState.PersistentState2.TicksOfLastUpdateWarning);

                if (updateReminderTimeSpan.TotalDays < 1)
                {
                    return;
                }

                CurrentState.PersistentState2.TicksOfLastUpdateWarning = utcNow.Ticks;
                CurrentState.PersistentState2.Save();

                var utc = new DateTime(CurrentState.PersistentState2.TicksOfLastDataUpdate);
                var ts = TimeSpan.FromTicks(utcNow.Ticks - CurrentState.PersistentState2.TicksOfLastDataUpdate);
                // Rounded to the nearest day, so 29.6 days counts as 30 and triggers the 30-day
                // reminder.
                int tsDays = (int)Math.Round(ts.TotalDays);

                // LatestSoftwareVersion stays 0 if no version read has succeeded, so this prompt
                // never appears without a server answer. Accepting it requests the software update
                // and exits the app.
                if (LatestSoftwareVersion > Constants.SoftwareVersionNumber)
                {
                    iMessageBox.HighlightConfirmButton();
                    if (iMessageBox.ShowModal(null, "There is a new lorriRo EFB software release available for you.  Would you like to upgrade to this latest software release now?", "lorriRo Software Update Available", iMessageBox.Buttons.YesNo, "Update", "Ignore") == iDialogResult.Yes)
                    {
                        Platform.Instance.GetSoftwareUpdate();
                        Platform.Instance.ExitApplication(null, null);
                        return;
                    }
                }

                // Prompts after 30 or more days. From one day on, it also prompts when the
                // recorded data version is older than the latest one; for example, 3 days with a
                // newer data version gives the FAA-update wording.
                if (tsDays >= 30 ||
                    (tsDays >= 1 && CurrentState.PersistentState2.VersionOfLastDataUpdate < CurrentState.App.LatestDataVersion))
                {
                    //prompt to update data after 30 straight days or if a data update occurs

                    Log.Warn("Prompt user to update data: {0}, {1}, {2}, {3}, {4}"
                                                , CurrentState.PersistentState2.TicksOfLastDataUpdate
                                                , utc, ts.TotalDays, CurrentState.PersistentState2.VersionOfLastDataUpdate, CurrentState.App.LatestDataVersion);

                    var reminderReason = (tsDays >= 30)
                                                ? "It has been more than 30 days since your last lorriRo Data update."
                                                : "There has been an FAA data update since your last lorriRo Data update.";

                    var resultPrompt = iMessageBox.ShowModal(null, "Warning: " + reminderReason + "  Some of your current maps, charts, or databases *may* be out of date.\n\nTo ensure , we recommend connecting to the Internet to update your your databases.\n\nWould you like to perform an Update now?\n(requires internet connection)", "Data Update Recommended", iMessageBox.Buttons.YesNo, "Update Now", "Not Now");
                    WasUpdateReminderIssued = true;
                    if (resultPrompt == iDialogResult.Yes)
                    {
                        UI.Instance.SelectUpdates();
                    }

                }
            }
        }

		public int LatestDataVersion { get; private set; }

		public int LatestSoftwareVersion { get; private set; }

		public bool IsBetaRelease { get; private set; }
		
        /// <summary>
        /// Takes the text after the first colon of the next line, or the whole line when there is
        /// no colon, since IndexOf gives -1. A value that does not parse gives 0; for example,
        /// "x:42" yields 42.
        /// </summary>
        private int _ParseVersion(StringReader reader)
        {
            string line = reader.ReadLine();
            var colonIndex = line.IndexOf(':');
            string value = line.Substring(colonIndex + 1);

            int result = 0; Utilities.TryParse(value, ref result);
            return result;
        }

        /// <summary>
        /// The incremented count is appended to the version URL as a query value, so successive
        /// requests use different URLs.
        /// </summary>
        public int GetNextWebRequestCount()
        {
            _webRequestCounter++;
            return _webRequestCounter;
        }

        /// <summary>
        /// Runs on its own thread. The server is contacted only when the device is network capable
        /// and internet is enabled, with a 7-second timeout. On any failure the version properties
        /// keep their previous values. Either way, the data-age check is scheduled on the next
        /// tick.
        /// </summary>
        private void _ReadLatestVersions()
        {
            System.Net.HttpWebRequest request = null;
            try
            {
                if (Constants.IsNetworkCapable && UI.IsInternetEnabled)
                {
                    Log.Info("Attempting to read latest versions...");
                    request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(lorriRo.Updating.UpdaterConstants.ProductionVersionsUrl + "?nc=" + GetNextWebRequestCount());
                    request.Timeout = 7000;

                    using (var response = request.GetResponse())
                    {
                        var streamReader = new StreamReader(response.GetResponseStream());
                        string versionsText = streamReader.ReadToEnd();
                        streamReader.Close();

                        //one "name:value" entry per line; only the data (1st) and software (4th) versions are used
                        var versionReader = new StringReader(versionsText);
                        LatestDataVersion = _ParseVersion(versionReader);
                        _ParseVersion(versionReader);
                        _ParseVersion(versionReader);
                        int softwareVersion = _ParseVersion(versionReader);
                        _ParseVersion(versionReader);
                        versionReader.Close();

                        LatestSoftwareVersion = softwareVersion;
                        // Marks a beta build when the installed version is newer than the
                        // server's; for example, an installed 205 against a server 204 gives true.
                        IsBetaRelease = Constants.SoftwareVersionNumber > LatestSoftwareVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("_ReadLatestVersions() - server connect failed: {0}", ex.Message);
            }

            Platform.Instance.ExecuteOnNextTick(_CheckTimeSinceLastDataUpdate);
        }




        //
        // WEATHER STUFF
        //
        private ThreadLoop _weatherUpdater;
        private bool _isWeatherUpdateRequested;
        /// <summary>
        /// These are starting values only; WeatherUpdateInterval begins equal to the 10-minute
        /// default.
        /// </summary>
        private Time WeatherUpdateInterval_Minimum = Time.FromSeconds(45); //if an update is forced, don't allow another update for at least 45 seconds
        private Time WeatherUpdateInterval_Default = Time.FromMinutes(10);
        private Time WeatherUpdateInterval_Default_Weather = Time.FromMinutes(5);
        private Time WeatherUpdateInterval_Background = Time.FromHours(2); //during background, don't update as often
        private Time WeatherUpdateInterval = Time.FromMinutes(10);
        private Time _earliestTimeForNextWeatherUpdate = Time.Zero;
        public bool IsNextWeatherUpdateUserRequested = true;
        public bool IsNextWeatherUpdateForced = false;
        public bool IsFirstWeatherUpdate = true;
        public bool IsApplicationInBackground = false;
        private FlightPhase _phaseOnEnteringBackground;
        private Time _earliestTimeForNextWifiReset;
        private bool _isDeviceSyncUploadRequested = false;

        private int _modalFormBlockingWxUpdateCount = 0;

        private Thread _wxThread;
        private int _nexradUpdateCount;
        private Updater _wxUpdater;
        private int _updatingTickStarted;



		//<-- OK TO USE IN BG THREAD -->
        private object planSyncLock = new object();
        private string _lastSavedFlightPlanData;

		//<-- MUST MAINTAIN ON MAIN THREAD ONLY -->
		public List<IHistoryItem> HistoryItems = new List<IHistoryItem>();

		private const int HistoryFormatVersion = 10001;

		private int _plateBrowserOffset = 30; //Empirically Derived

		/// <summary>
		/// Starts at DefaultMaxButtonAlpha and is public, so other code can raise or lower the
		/// button transparency cap at run time.
		/// </summary>
		public int MaxButtonAlpha = DefaultMaxButtonAlpha;


		#region iFalCon

		private AviationMap.MapMode _lastMapMode;
		private bool _lastAirportsView;
        
        public bool ForceNextQuickDraw = false;

        #endregion iFalCon

        #region iFalCon
        public bool AreButtonsFaded = false;
		private bool _areButtonsFaded = false;
		private int _unfadeButtonCount = 0;
		private Time _timeWhenPinchNotActive;

		#endregion iFalCon
	}
}
