/*
 * Plans optimized routes between two waypoints on a single background thread and reports the
 * results through a callback. FindAsync stops any running search using the shared abort flag and
 * thread field, builds one instance from the current settings and aircraft profile, and starts
 * _Find. _Find waits for the status form and then runs a retry loop over complexity levels and a
 * lower MinAGL. Each attempt walks the plan leg by leg through _OptimizeLeg on a fastest copy and
 * a cheapest copy, then keeps one or both copies. Static state (Routes, ActiveInstance,
 * s_FindThread, s_AbortNow) is shared between the search thread, the UI and Present.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

using lorriRo.Elevations;

namespace lorriRo
{
    public partial class RealPlan
    {
        /// <summary>
        /// Formats the message before logging it; if string.Format throws, for example because the
        /// placeholders do not match the arguments, the raw format string is logged with a FORMAT
        /// ERR tag instead.
        /// </summary>
        public static void Warn(string fmtMsg, params object[] args)
        {
            try
            {
                string msg = string.Format(fmtMsg, args);
                // The text is already formatted here, so an empty argument array is passed along
                // with it.
                Log.WarnLimited("RealPlan Warning: " + msg, []);
            }
            catch (Exception _)
            {
                Log.WarnLimited("RealPlan Warning - FORMAT ERR: " + fmtMsg, []);
            }
        }
        #region Consts and ReadOnly
        #region First-level Local members
        /// <summary>
        /// Indexed by the estimated fuel-stop count, clamped to the last slot: 0 or 1 stops allow 3
        /// guesses, 2 stops allow 2, and 3 or more allow 1.
        /// </summary>
        private static readonly int[] s_GuessCountTable = { 3, 3, 2, 1, 1, 1 };
        /// <summary>
        /// Both maps are created when the type initializes and fetched again at the start of every
        /// FindAsync call.
        /// </summary>
        private static ElevationMap s_elev0 = Elevations.ElevationService.Instance.GetOrCreateMap(0, false);
        private static ElevationMap s_elev3 = Elevations.ElevationService.Instance.GetOrCreateMap(3, false);
        private const bool _DBG_EndPoint = false;

        private static iBrush s_DefaultControlBackground = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darker3));
        private static iBrush s_DefaultRouteBackground = iBrush.Create(new iColor(iColors.Blue_LightPaler, iColors.Blue_DarkerDuller));
        private static iBrush s_SelectedRouteBackground = iBrush.Create(new iColor(iColors.Green_LightestPale, iColors.Green_DarkDim));

        private static iColor s_TextColor = new iColor(iColors.Black, iColors.Gray_Light);
        private static iPen s_ForecolorPen = new iPen(new iColor(Color.FromArgb(42, 20, 0), iColors.Gray_Light), 1, false);
        private static iPen s_ForecolorPenDown = new iPen(new iColor(Color.FromArgb(42, 20, 0), iColors.Gray_Light), 4, false);
        private static iColor s_BackgroundColor = new iColor(iColors.Gray_Lighter3, iColors.Black);

        /// <summary>
        /// Chosen once, at type initialization; the static constructor uses it to pick the smaller
        /// font set for screens narrower than 640.
        /// </summary>
        private static bool _isNarrow = Constants.Width < 640;
        private static UIStyle _hdrStyle;
        private static UIStyle _nameStyle;
        private static UIStyle _dataStyle;
        private static UIStyle _unitsStyle;

        private static iFont _labelFont;
        private static iFont _labelBold;
        private static iFont _labelLink;
        private static iFont _labelUnits;

        /// <summary>
        /// Non-null while a search thread is running; _Find's finally block clears it, and
        /// FindAsync polls for that before starting a new search.
        /// </summary>
        private static System.Threading.Thread s_FindThread = null;
        /// <summary>
        /// Polled by _Find's startup loop and by Present, and checked before OnDone runs, so a
        /// superseded search stops early and reports nothing.
        /// </summary>
        private static bool s_AbortNow = false;
        /// <summary>
        /// There is at most one instance at a time: the constructor disposes the previous one, and
        /// Dispose clears this only if it still points at the disposing instance.
        /// </summary>
        public static RealPlan ActiveInstance { get; private set; }
        #endregion

        public const bool IsTestFormShowing = false;
        #endregion
        #region Properties
        /// <summary>
        /// Indicates whether Real Plan is currently running in any form
        /// </summary>
        public static bool IsActive
        {
            get
            {
                // Either condition is enough: a running find thread or an open settings form.
                if (s_FindThread != null) return true; // Real Plan is still finding a path
                if (RealPlan.SettingsForm.ActiveInstance != null) return true; // Real Plan is the active thing right now
                return false;
            }
        }

        /// <summary>
        /// Gets a reference to the RealPlan CUSTOM route (Routes[3])
        /// </summary>
        public static FlightPlan CustomRoute
        {
            // Reads the Custom slot of Routes, so it throws if Routes has not been assigned.
            get { return Routes[(int)RouteType.Custom]; }
        }

        /// <summary>
        /// Gets a reference to the BASELINE route, which is the original route.
        /// </summary>
        public static FlightPlan BaselineRoute
        {
            // Falls back to the Original slot when the Baseline slot is null.
            get { return Routes[(int)RouteType.Baseline] ?? Routes[(int)RouteType.Original]; }
        }

        /// <summary>
        /// Gets or sets the currently-selected route type
        /// </summary>
        public static RouteType CurrentSelectedRouteType
        {
            get { return s_CurrentSelectedRouteType; }
            set
            {
                // The new type is stored at once, but the approval form is only marked dirty on
                // the next platform tick; the form is looked up again then, so a form closed in
                // between is skipped.
                s_CurrentSelectedRouteType = value;

                Platform.Instance.ExecuteOnNextTick(delegate
                {
                    if (ApprovalForm.ActiveInstance != null)
                    {
                        ApprovalForm.ActiveInstance.SetDirty();
                    }
                });
            }
        }
        #endregion
        #region Statics and Globals
        public static FlightPlan OriginalRoute;
        public static FlightPlan[] Routes;
        public static Time LastElapsed;

        /// <summary>
        /// Fastest is the selection until the setter changes it.
        /// </summary>
        private static RouteType s_CurrentSelectedRouteType = RouteType.Fastest;
        public static Altitude QueryAltitude = Altitude.FromFeet(6000);
        public static Altitude TerrainAltitude = Altitude.FromFeet(4500);

        /// <summary>
        /// Reported in the done text and passed as the fourth argument of OnDone.
        /// </summary>
        public Time StitchingTime;

        /// <summary>
        /// MinComplexity and MaxComplexity bound the retry loop in __Find; with both left at 0, a
        /// single complexity level is tried before the MinAGL fallback.
        /// </summary>
        public int MinComplexity;
        public int MaxComplexity;

        /// <summary>
        /// All three values are hours; together they make FuelStopTotalTime 0.35 + 0.1 + 0.05 = 0.5
        /// h per fuel stop.
        /// </summary>
        protected static readonly float LandingHrs = 0.1f;
        protected static readonly float TakeOffHrs = 0.05f;
        protected static readonly float FuelStopIdleTime = 0.35f;
        #endregion
        #region Variables
        private int _estimatedFuelStopCount;
        /// <summary>
        /// Both stay at -1 until CalculateFuelStopGuesses runs; the second one is always 7 more
        /// than the first.
        /// </summary>
        private int _maxFuelStopGuesses = -1;
        private int _maxFuelStopGuessesWithAlternates = -1;
        /// <summary>
        /// This 4-hour default is replaced by CalculateFuelStopGuesses with 97% of the hours a full
        /// tank lasts.
        /// </summary>
        private double _maxHrsPerTank = 4; // how far to search for next fuel stop before timing out

        /// <summary>
        /// Set again by _SetMinAGL, which keeps it between 500 ft and _maxMSL.
        /// </summary>
        private Altitude _minMSL = Altitude.FromFeet(3000);

        private AircraftProfile _aircraft = null;
        private Waypoint _startWP = null;
        private Waypoint _endWP = null;
        private RouteData _data;
        public GeoRectangle StitchedScope;
        public GeoRectangle Scope;
        public GeoRectangle ScopeInner;
        public GeoRectangle ScopeInner2;
        private GeoRectangle _floridaKeys = new GeoRectangle(Coordinate.FromDMS(24, 30, 22, -81, 50, 43), Coordinate.FromDMS(24, 43, 42, -81, 21, 53));
        public Altitude _minAGL;
        public Altitude _minAbsAGL;
        /// <summary>
        /// _origMaxMSL keeps the ceiling exactly as the settings gave it, while _maxMSL and
        /// _maxFrMSL hold that value raised to at least 1500 ft.
        /// </summary>
        private Altitude _origMaxMSL;
        private Altitude _maxMSL;
        private Altitude _maxFrMSL;
        /// <summary>
        /// Arguments in order: succeeded, fastest route, cheapest route, stitching time, the last
        /// complexity level tried, and total elapsed time.
        /// </summary>
        private Action<bool, FlightPlan, FlightPlan, Time, int, Time> OnDone;
        /// <summary>
        /// Usable fuel only: both this and FuelCapacity have the settings' FuelMinimum subtracted
        /// in the constructor.
        /// </summary>
        private float _startingFuel;
        public float FuelCapacity;
        private double _startingHrsAhead;
        private bool _avoidWater;
        private int _waterAvoidanceModifer;
        private bool _adsbEquipped;
        private bool _isIFR;
        public bool AllowFindFuelStops = false;
        public double FuelLostPerClimbFt = 0;
        public double FuelLostPerDescentFt = 0;
        public double TimeLostPerClimbFt = 0;
        public double TimeLostPerDescentFt = 0;
        public double ClimbHrsPerFt = 0;
        public double DescendHrsPerFt = 0;
        public double RampFtPerClimbFt = 0;
        public double RampFtPerDescentFt = 0;
        public Settings UserSettings;
        public bool UseWinds = false;

        public ObstructionData[] ObstructionDataSet;
        /// <summary>
        /// Maps a waypoint's modified location back to its original location;
        /// _ModifyWaypointLocation fills it in.
        /// </summary>
        private Dictionary<Coordinate, Coordinate> _waypointLocs = [];

        private double _scopeExpandAmt = 1.0;

        private static bool s_WaitingForNextMapRender = false;

        public PathFinding PathFinder = null;
        public Dictionary<Altitude, Dictionary<Coordinate, PathFinding.ShapeReplacement>> ReplacementCache = [];
        public int PathCacheHits;
        public List<RealPlan.Shape> CurrentObstructions = [];
        public Dictionary<string, PathFinding.PathwayPair> PathCache = [];

        public Progress _Progress;
        public Progress.LegProgress _CurrentLegProgress;
        private readonly List<AviationMap.IClickableLayer> _airspaceLayers = [];
        private static GeoShape.Database s_AdsbRequiredSpaces;
        private const int MaxShapeLineLengthFt = 300000;
        private static bool s_DEBUG = false;
        #endregion
        #region Constructors and Destructor
        static RealPlan()
        {
            // Runs once, after the static field initializers, so _isNarrow is already set; the
            // label font and the bold font come out the same in both layouts.
            _labelBold = _isNarrow ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;
            _labelFont = _isNarrow ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;
            _labelLink = _isNarrow ? iFonts.Tahoma14Underlined : iFonts.Tahoma16Underlined;
            _labelUnits = _isNarrow ? iFonts.Tahoma10 : iFonts.Tahoma11;
            _hdrStyle = new UIStyle(_labelLink, s_TextColor, null, null);
            _nameStyle = new UIStyle(_labelBold, s_TextColor, null, null);
            _dataStyle = new UIStyle(_labelFont, s_TextColor, null, null);
            _unitsStyle = new UIStyle(_labelUnits, s_TextColor, null, null);
        }

        /// <summary>
        /// Only FindAsync calls this, and it makes the new object the ActiveInstance before any
        /// field is filled in.
        /// </summary>
        private RealPlan(AircraftProfile aircraft, Waypoint startWP, Waypoint endWP, Settings settings, bool useWinds, double hrsAhead, bool isIFR, Action<bool, FlightPlan, FlightPlan, Time, int, Time> onDone)
        {
            if (ActiveInstance != null) ActiveInstance.Dispose();
            ActiveInstance = this;

            _aircraft = aircraft;
            _startWP = startWP;
            _endWP = endWP;
            UserSettings = settings;
            // fuelMultiplier is 0, so for example 50 starting and 10 minimum gives 40 usable;
            // capacity is reduced by the same minimum.
            double fuelMultiplier = 0;
            _startingFuel = (float)(settings.StartingFuel - settings.FuelMinimum - fuelMultiplier);
            _startingHrsAhead = hrsAhead;
            FuelCapacity = (float)(settings.FuelRefillCapacity - settings.FuelMinimum - fuelMultiplier);
            UseWinds = useWinds;

            _avoidWater = settings.AvoidWater;
            _waterAvoidanceModifer = settings.WaterAvoidanceModifier;
            _adsbEquipped = settings.AdsbEquipped;
            AllowFindFuelStops = settings.FindFuelStops;
            _isIFR = isIFR;
            OnDone = onDone;

            _data = RouteData.GetExisting(RouteData.RouteType.FlightPlan, 200);
            _minAbsAGL = settings.AbsMinAGL;
            _maxMSL = settings.CeilingAltitude;
            _origMaxMSL = settings.CeilingAltitude;
            // The ceiling is raised to at least 1500 ft; _origMaxMSL, set just above, keeps the
            // unraised value.
            if (_maxMSL.Feet < 1500) _maxMSL.Feet = 1500;
            _maxFrMSL = _maxMSL;
            // This must run after _maxMSL is set, because _SetMinAGL caps _minMSL against it.
            _SetMinAGL(settings.MinAGL);
            // Fills in the per-foot climb and descent time, fuel and ramp factors that
            // CalcAltChangeCost uses.
            _CalcFuelLostPerFtClimb(aircraft);
        }

        public void Dispose()
        {
            // The check is needed because FindAsync may already have made a newer instance active,
            // and that instance must not be cleared.
            if (ActiveInstance == this) ActiveInstance = null;
        }
        #endregion

        #region Api-level Operations
        private void _SetMinAGL(Altitude minAGL)
        {
            // MinAGL is floored at 100 ft. _minMSL starts from it, is capped at _maxMSL and then
            // floored at 500; for example, an input of 50 gives AGL 100 and MSL 500. The
            // constructor keeps _maxMSL at 1500 or more, so the 500 floor stays under the cap.
            if (minAGL.Feet < 100) minAGL.Feet = 100;
            _minAGL = minAGL;
            _minMSL = _minAGL;
            if (_minMSL > _maxMSL) _minMSL = _maxMSL;
            if (_minMSL.Feet < 500) _minMSL.Feet = 500;
        }

        private void _CalcFuelLostPerFtClimb(AircraftProfile acp)
        {
            // Minutes per foot converted to hours per foot; for example, 500 fpm gives 1/30000 ≈
            // 3.33e-5 h/ft.
            ClimbHrsPerFt = (1.0/60.0) / acp.ClimbRate.FPM;
            DescendHrsPerFt = (1.0/60.0) / acp.DescentRate.FPM;
            // At 80 kt and 2.78e-5 h/ft, this gives about 13.5 ft of ground covered per foot climbed.
            RampFtPerClimbFt = acp.ClimbSpeedKnots * ClimbHrsPerFt * Distance.FeetPerNauticalMile;
            RampFtPerDescentFt = acp.DescendSpeedKnots * DescendHrsPerFt * Distance.FeetPerNauticalMile;

            // The fraction of cruise progress lost for each knot below cruise speed; a 120 kt
            // cruise gives 1/120.
            double secLostPerSecond = 1.0 / acp.CruiseSpeed.Knots;

            // TimeLostPerClimbFt is climb hours per foot times the share of cruise speed lost. For
            // example, cruise 120 kt, climb 80 kt and 600 fpm give 2.78e-5 × 40/120 ≈ 9.3e-6 h/ft,
            // so a 3000 ft climb costs about 1.7 minutes. A descent speed above cruise makes the
            // descent term negative, which counts as a gain.
            double cruiseSpeedDiffClimb = acp.CruiseSpeedKnots - acp.ClimbSpeedKnots;
            double cruiseSpeedDiffDescend = acp.CruiseSpeedKnots - acp.DescendSpeedKnots;
            double climbSpeedDiffClimb = cruiseSpeedDiffClimb * secLostPerSecond;
            double climbSpeedDiffDescend = cruiseSpeedDiffDescend * secLostPerSecond;
            TimeLostPerClimbFt = ClimbHrsPerFt * climbSpeedDiffClimb;
            TimeLostPerDescentFt = DescendHrsPerFt * climbSpeedDiffDescend;


            // Extra fuel burned per foot is the climb burn above cruise burn times climb hours per
            // foot, plus the lost time times cruise burn. For example, 12 vs 9 lb/h at 600 fpm
            // gives 3 × 2.78e-5 + 9.3e-6 × 9 ≈ 1.7e-4 lb/ft.
            double climbFuelBurn = acp.ClimbBurnRate - acp.FuelBurnRate; // lbs per hours
            double descendFuelBurn = acp.DescentBurnRate - acp.FuelBurnRate;
            double climbFuelLost = (ClimbHrsPerFt * climbFuelBurn);
            double descendFuelLost = (DescendHrsPerFt * descendFuelBurn);

            FuelLostPerClimbFt = climbFuelLost + TimeLostPerClimbFt * acp.FuelBurnRate; // fuel burn + lost speed * normal fuel burn for time
            FuelLostPerDescentFt = descendFuelLost + TimeLostPerDescentFt * acp.FuelBurnRate; // fuel burn + lost speed * normal fuel burn for time
        }
        #endregion

        #region Find
        /// <summary>
        /// Stops any running search before starting a new one. It sets the abort flag, polls up to
        /// 40 times 100 ms (4 s) for the old thread to clear s_FindThread, then aborts the thread,
        /// or joins it where Abort is not supported. The new instance replaces ActiveInstance, and
        /// the returned thread runs _Find.
        /// </summary>
        public static System.Threading.Thread FindAsync(Waypoint startWP, Waypoint endWP, bool useWinds, double hrsAhead, Action<bool, FlightPlan, FlightPlan, Time, int, Time> onDone)
        {
            s_elev0 = Elevations.ElevationService.Instance.GetOrCreateMap(0, false);
            s_elev3 = Elevations.ElevationService.Instance.GetOrCreateMap(3, false);

            if (s_FindThread is not null) {
                s_AbortNow = true;
                for (int i = 0; i < 40; i++) {
                    Utilities.ThreadSleep(100);
                    if (s_FindThread == null) break;
                }
                // Where Abort is unsupported, the old search is waited for; it stops at the flag.
                var oldThread = s_FindThread;
                try { oldThread?.Abort(); } catch (PlatformNotSupportedException) { oldThread.Join(); }
            }
            // Cleared only after the old thread is gone; if it were still set, the new thread
            // would return at once from its startup loop.
            s_AbortNow = false;

            Settings userSettings = Settings.Current;
            bool isIFR = startWP.Route.Plan.IsIFR;

            RealPlan findObj = new RealPlan(AircraftProfile.Current, startWP, endWP, userSettings, useWinds, hrsAhead, isIFR, onDone);
            s_FindThread = new System.Threading.Thread(findObj._Find);
            s_FindThread.Name = "RealPlan";
            s_FindThread.Start();

            return s_FindThread;
        }

        /// <summary>
        /// Gets the number of Routes that exist in the current plan (Max is 4)
        /// </summary>
        public static int GetRouteCount()
        {
            // Counts only the non-null slots; returns 0 when Routes has not been assigned.
            int count = 0;
            if (Routes != null)
            {
                foreach (FlightPlan route in Routes)
                {
                    if (route == null) continue;
                    count++;
                }
            }
            return count;
        }

        private void _Find()
        {
            // Saved so the finally block can put back whatever wind query offset the search leaves
            // behind.
            int startingQueryMinutesAhead = Winds.Database.Instance.Times.QueryMinutesAhead;
            try
            {
                // give it up to 7 seconds for the StatusForm to start
                Platform.Instance.ExecuteOnNextTick(StatusForm.ShowForm);
                // After 400 ms it polls every 120 ms. It stops as soon as the status form exists,
                // returns on abort, and after the 7 s deadline it shows an error and returns; the
                // finally block runs in every case.
                Utilities.ThreadSleep(400);
                Time Timeout = Time.ApplicationTime + Time.FromSeconds(7);
                while (true)
                {
                    Utilities.ThreadSleep(120);
                    if (s_AbortNow) return;
                    if (StatusForm.ActiveInstance == null)
                    {
                        if (Time.ApplicationTime > Timeout)
                        {
                            Platform.Instance.ExecuteOnNextTick(delegate ()
                            {
                                iMessageBox.ShowModal(null, "Real Plan Failed to Start for unknown reasons.  Please check the log file, or restart lorriRo and try again.", "Real Plan Failed");
                            });
                            return;
                        }
                    }
                    else break;
                }

                __Find();
            }
            catch (Exception ex)
            {
                Log.Error("RealPlan.Find() - failed: {0}", ex);
            }
            finally
            {
                // Runs on every exit. Dispose clears ActiveInstance only if it is still this
                // instance, and nulling s_FindThread is what FindAsync's wait loop and IsActive
                // look for.
                Dispose();
                s_FindThread = null;
                Winds.Database.Instance.Times.SetQueryMinutesAhead("RP.Find.RestoreQueryTime", startingQueryMinutesAhead);
            }
        }

        /// <summary>
        /// The retry loop. For example, with MinComplexity 0, MaxComplexity 2 and MinAGL 2000, it
        /// tries levels 0 to 2, then drops MinAGL to 1000 and tries 0 to 2 again; because 1000 is
        /// not above 1500, a second exhaustion shows the failure message. A water blockage ends the
        /// loop at once.
        /// </summary>
        private void __Find()
        {
            Log.InfoFlush(">>>RealPlan-Find - STARTED.");
            int complexityLevel = MinComplexity;
            bool succeeded;
            FlightPlan fastestRoute, cheapestRoute;
            RealPlanFailure failure;

            Time startTime = Time.GetUpdatedAppTime();
            while (true)
            {
                failure = new RealPlanFailure();
                // The out message lands in failure.errMsg, which is what the queued ShowMessage
                // displays.
                succeeded = __Find(complexityLevel, out fastestRoute, out cheapestRoute, out failure.errMsg, out var wasBlockedByHydro);
                Log.InfoFlush(">>>RealPlan-Find - Completed: {0}", succeeded);

                if (succeeded) break;
                if (wasBlockedByHydro)
                {
                    // The settings form is queued from inside the first delegate, after the modal
                    // message box returns, so it opens only once the message is dismissed.
                    Platform.Instance.ExecuteOnNextTick(delegate ()
                    {
                        iMessageBox.ShowModal(null, "Failed to Optimize Path:\n\nOne or more endpoints were blocked by Water.\n\nPlease either set your Water Avoidance settings more risky, or raise the Maximum Altitude (MSL), to permit Real Plan to cross the widest spans of water.", "Real Plan - Water Blockage");
                        Platform.Instance.ExecuteOnNextTick(delegate { SettingsForm.ShowForm(true); });
                    });

                    break;
                }
                if (complexityLevel < MaxComplexity)
                {
                    // Returning here skips the winds cleanup and OnDone below.
                    if (CurrentState.App.IsShuttingDown) return;

                    Log.Warn("RealPlan.Find() - trying again: {0}", complexityLevel);
                    complexityLevel++;
                }
                else
                {
                    // This fallback can happen only once per search, since after it _minAGL is
                    // 1000, which fails the test.
                    if (_minAGL.Feet > 1500)
                    {
                        Log.Warn("RealPlan - failed to find path, trying a lower MinAGL: {0} => 1000'", _minAGL);
                        _SetMinAGL(Altitude.FromFeet(1000));
                        complexityLevel = 0;
                        continue;
                    }
                    Platform.Instance.ExecuteOnNextTick(() => failure.ShowMessage());
                    break;
                }
            }

            // Runs after success, a water block or a final failure, but not after the shutdown
            // return above.
            Winds.Layer.Enabled = false;
            lorriRo.Forms.WeatherModeForm.Instance?.Close();
            lorriRo.Forms.ToggleWindsAloftForm.Instance?.Close();
            // A search superseded by FindAsync has s_AbortNow set and reports nothing.
            if (OnDone != null && !s_AbortNow)
            {
                // Covers every retry, not only the last attempt.
                var elapsed = Time.GetUpdatedAppTime() - startTime;
                OnDone(succeeded, fastestRoute, cheapestRoute, this.StitchingTime, complexityLevel, elapsed);
            }
        }
        #endregion
        #region Find Benchmarker
        /// <summary>
        /// Wraps one Find attempt, logging its duration in milliseconds, and turns any exception
        /// thrown while doing so into a false result with errMsg set. StitchedScope is reset before
        /// each attempt.
        /// </summary>
        private bool __Find(int complexityLevel, out FlightPlan fastestRoute, out FlightPlan cheapestRoute, out string errMsg, out bool wasBlockedByHydro)
        {
            fastestRoute = null;
            cheapestRoute = null;
            wasBlockedByHydro = false;

            try
            {
                int ts = Environment.TickCount;
                StitchedScope = GeoRectangle.Null;

                bool success = Find(complexityLevel, out fastestRoute, out cheapestRoute, out errMsg, out wasBlockedByHydro);
#pragma warning disable CA2254 // Template should be a static expression

                Log.InfoFlush(">>>RealPlan-Find - Done: {0}", success);
                int dur = Environment.TickCount - ts;
                if (fastestRoute != null)
                {
                    Log.Info("RealPlan.Find() - completed: {0} waypoints, {1} time", fastestRoute.Route.Count, dur);
                }
                else
                {
                    Log.Warn("RealPlan.Find() - completed: FAILED!: {0} time", dur);
                }
#pragma warning restore CA2254 // Template should be a static expression

                return success;
            }
            catch (Exception ex)
            {
                Log.Error("RealPlan.Find() - failed with exception: {0}", ex);
                errMsg = "Unhandled Exception occurred: \n" + ex.Message;
                return false;
            }
        }
        #endregion Find Benchmarker
        #region Find Core
        /// <summary>
        /// 0.35 + 0.1 + 0.05 = 0.5 h for each fuel stop.
        /// </summary>
        protected static float FuelStopTotalTime => FuelStopIdleTime + LandingHrs + TakeOffHrs;

        /// <summary>
        /// For example, a shortage of 30 with maxFuel 40 and no existing stops gives ceil(1.1 ×
        /// 0.75) = 1 stop, so 3 guesses and 10 with alternates. A shortage of 100 gives ceil(2.75)
        /// = 3 stops, so 1 guess. Negative shortages count as 0. _estimatedFuelStopCount keeps the
        /// unclamped count.
        /// </summary>
        public int CalculateFuelStopGuesses(float fuelShortage, int existingFuelStops, float maxFuel)
        {
            fuelShortage = (float)MathUtil.Clamp(fuelShortage, 0, 999999);
            double percentOfFuelCapacity = 1.1 * (fuelShortage / maxFuel); // 1.1 = assume route is 10% longer than straight line
            int newFuelStopCount = existingFuelStops + (int) Math.Ceiling(percentOfFuelCapacity);
            _estimatedFuelStopCount = newFuelStopCount;
            if (newFuelStopCount >= s_GuessCountTable.Length) newFuelStopCount = s_GuessCountTable.Length - 1;

            // For example, 40 usable with a 10 lb/h burn is 4 h of fuel, and 97% of that gives
            // 3.88 h.
            _maxHrsPerTank = 0.97 * (maxFuel / _aircraft.FuelBurnRate);
            _maxFuelStopGuesses = s_GuessCountTable[newFuelStopCount];
            _maxFuelStopGuessesWithAlternates = _maxFuelStopGuesses + 7;
            return _maxFuelStopGuesses;
        }

        /// <summary>
        /// One full attempt at one complexity level. It rebuilds a fastest copy and a cheapest copy
        /// of the plan, optimizes them leg by leg, and restarts the whole pass each time a new
        /// fuel-stop alternate is recorded. At the end it decides which copies to return.
        /// </summary>
        private bool Find(int complexityLevel, out FlightPlan fastestRoute, out FlightPlan cheapestRoute, out string errMsg, out bool wasBlockedByHydro)
        {
            Time startTime = Time.ApplicationTime;
            fastestRoute = null;
            cheapestRoute = null;
            wasBlockedByHydro = false;
            // Turned back off in the finally block, which also disables the visualizer and hides
            // the status form on every exit, including the early returns.
            Platform.Instance.SetWaitCursor(true);

            // These counters are reset so each attempt starts its tallies from zero.
            Visualizer.s_HighlightsCount = 0;
            Stitching.StitchShapeCount = 0;
            Stitching.VertsCompared = 0;

            try
            {
                UI.InvokeFromUI("OpenWinds", () => { Winds.Layer.Enabled = Settings.Current.ShowWinds; });

                FlightPlan plan = _startWP.Route.Plan;
                Waypoint lastRealWp = plan.Route.LastWaypoint;
                Progress progress = new Progress(this, plan);
                progress.OnStarted();

                StringBuilder sb = new StringBuilder();
                // Builds a space-separated list of the plan's real waypoint codes for the log line
                // below.
                foreach(Waypoint w in plan.Route)
                {
                    if (w.IsPseudoWaypoint || w.IsRealPlanPoint) continue;
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(w.ObjectCode);
                }
                Log.Info("RealPlan.Find() called: \nSettings:{0}\nFlightPlan:{1}", Settings.Current.ToSaveString(), sb.ToString());

                // A destination with a valid fuel price becomes a fuel stop and take-off location,
                // and is linked to a NavDB airport if it has none. This changes the original plan
                // before planString is captured, so both copies inherit it.
                if (lastRealWp.IsFuelStop == false)
                {
                    FBO.DisplayedPrice price = PathFinding.GetFuelPrice(lastRealWp.ObjectCodeName, lastRealWp.Location);
                    if (price.IsValid)
                    {
                        Airport.Header lastAptInfo = lastRealWp.GetAssociatedAirport(false);
                        if (lastAptInfo.IsNull) // if not already found
                        {
                            // see if NavDB has it
                            lastAptInfo = NavDB.Find.AirportByCode(lastRealWp.ObjectCodeName);
                            if (lastAptInfo.IsValid) // it does
                            {
                                lastRealWp.AssociateToAirport(lastAptInfo); // so lets use it
                            }
                        }
                        lastRealWp.IsTakeOffLocation = true;
                        lastRealWp.IsFuelStop = true;
                    }
                }

                // Captured once; every retry rebuilds both copies from this string, so changes
                // made by a failed pass are thrown away.
                string planString = plan.ToSaveString(false);
                string solarData = plan.PlatesData;
                bool retry = true;

                // Keys are leg starts whose fuel-stop search failed. When such a waypoint later
                // appears as a leg end, its value, half of FuelCapacity, becomes the preferred
                // fuel amount.
                Dictionary<Waypoint, float> dictAlternates = new Dictionary<Waypoint, float>();
                errMsg = null;
                bool succeeded = false;
                string baseErrMsg = null;
                while (retry)
                {
                    retry = false;
                    // Both copies are rebuilt the same way: earlier insertions and pseudo
                    // waypoints are removed and the cost totals reset to zero.
                    fastestRoute = new FlightPlan(plan.Name, planString, solarData, false, null);
                    fastestRoute.RemoveRealPlanInsertions(0);
                    fastestRoute.Route.RemovePseudoWaypoints();
                    fastestRoute.CostEstimateDollars = 0;
                    fastestRoute.NetFuelValueGainedDollars = 0;

                    cheapestRoute = new FlightPlan(plan.Name, planString, solarData, false, null);
                    cheapestRoute.RemoveRealPlanInsertions(0);
                    cheapestRoute.Route.RemovePseudoWaypoints();
                    cheapestRoute.CostEstimateDollars = 0;
                    cheapestRoute.NetFuelValueGainedDollars = 0;

                    Waypoint legStart = fastestRoute.Route.FirstWaypoint;
                    Waypoint legEnd = legStart.NextRealWaypoint;
                    if (_SkipProcedures(ref legStart, ref legEnd) == false)
                    {
                        errMsg = "Real Plan does not work with flight plans that contain IFR procedures.";
                        return false;
                    }

                    // The cheapest copy's leg start is looked up from the fastest copy's leg start
                    // Index minus one, and then gets its own procedure skip.
                    Waypoint legStart2 = cheapestRoute.Route[legStart.Index - 1];
                    Waypoint legEnd2 = legStart2.NextRealWaypoint;
                    if (_SkipProcedures(ref legStart2, ref legEnd2) == false)
                    {
                        errMsg = "Real Plan does not work with flight plans that contain IFR procedures.";
                        return false;
                    }

                    float startingFuel = _startingFuel;
                    Waypoint failedStart = null;
                    double elapsed = _startingHrsAhead; // so routes w/out winds returned with proper timestamps
                    bool isFirstLeg = true;

                    // A first waypoint that is not a landing is flagged as an in-flight origin in
                    // both copies.
                    if (legStart.IsLanding == false)
                    {
                        legStart.IsInFlightOrigin = true;
                        legStart2.IsInFlightOrigin = true;
                    }

                    while (true)
                    {
                        // make sure to end up at a fuel stop... Or at the destination
                        FBO.DisplayedPrice fuelPrice = FBO.DisplayedPrice.Null;
                        // A valid fuel price at the leg end gives 0. A leg end matching the
                        // destination's code and location gives a quarter of capacity (10 for a
                        // capacity of 40). A recorded alternate gives its stored value, and
                        // anything else gives 1.
                        float preferFuelStopAmt = 0;
                        if (legEnd.IsLanding)
                        {
                            fuelPrice = PathFinding.GetFuelPrice(new String5(legEnd.ObjectCodeName), legEnd.Location);
                        }
                        if (fuelPrice.IsValid)
                        {
                            preferFuelStopAmt = 0;
                        }
                        else if (legEnd.ObjectCodeName == _endWP.ObjectCodeName && legEnd.Location == _endWP.Location)
                        {
                            // we love to end at a destination
                            preferFuelStopAmt = FuelCapacity * 0.25f;
                        }
                        else if (!dictAlternates.TryGetValue(legEnd, out preferFuelStopAmt))
                        {
                            preferFuelStopAmt = 1;
                        }

                        // Saved before _OptimizeLeg moves legStart by reference, so the failure
                        // checks below refer to where this leg began.
                        failedStart = legStart;
                        StitchedScope = GeoRectangle.Null;

                        // break the optimization into legs
                        // if a leg doesnt work with finding fuel stops, retry with the start using less
                        // else we failed to find a path from legEnd already so retry at the next point in branch
                        //    and DISABLE fuel stops
                        bool failedFindingFuelStop;
                        // _OptimizeLeg advances both copies' leg start and end and the elapsed
                        // hours by reference.
                        bool endOfBranch;
                        bool didSucceed = this._OptimizeLeg(complexityLevel, progress, fastestRoute, cheapestRoute,
                            startingFuel, preferFuelStopAmt, ref elapsed, out failedFindingFuelStop, ref legStart, ref legEnd, ref legStart2, ref legEnd2,
                                out errMsg, out endOfBranch, out wasBlockedByHydro);
                        // One successful leg is enough to make the whole attempt count as
                        // succeeded.
                        succeeded |= didSucceed;
                        Log.InfoFlush(">>>RealPlan-OptimizeLeg-Done: {0}|{1}, {2}, {3}", didSucceed, succeeded, endOfBranch, progress.TimeElapsed);
                        if (didSucceed == false || failedFindingFuelStop)
                        {
                            if (CurrentState.App.IsShuttingDown) return false;
                            // A hard failure, a failure starting at the destination, a start
                            // already marked as an alternate, or a first leg makes the loop skip
                            // ahead one waypoint. When no waypoint is left, the current message is
                            // kept as the final error.
                            if (didSucceed == false || failedStart.Location == _endWP.Location || dictAlternates.ContainsKey(failedStart) || isFirstLeg)
                            {
                                Log.InfoFlush(">>>RealPlan-Failed - already retried: {0}, {1}", didSucceed, failedFindingFuelStop);
                                legStart = legEnd;
                                legStart2 = legEnd2;
                                legEnd = legEnd.NextRealWaypoint;
                                legEnd2 = legEnd2.NextRealWaypoint;
                                if (legEnd == null)
                                {
                                    // We tried the whole route this way, and could not succeed
                                    baseErrMsg = errMsg;
                                    break;
                                }
                                // Cleared so the skip-ahead continues with the next leg instead of
                                // ending the branch.
                                endOfBranch = false;
                            }
                            else if (this.AllowFindFuelStops)
                            {
                                Log.InfoFlush(">>>RealPlan-Failed - Fuel Stop issue: {0}, {1}", didSucceed, failedFindingFuelStop);
                                if (dictAlternates.ContainsKey(failedStart))
                                {
                                    errMsg = "Could not find viable Fuel Stops along this route.";
                                    break;
                                }
                                // The first fuel-stop failure at a given start records it as an
                                // alternate with half capacity and restarts the whole pass from
                                // fresh copies.
                                dictAlternates[failedStart] = FuelCapacity * 0.5f;
                                retry = true;
                            }

                            if (retry) break; // retry
                        }

                        // The leg loop also ends when the procedure skip runs past the last real
                        // waypoint.
                        if (endOfBranch) break;
                        isFirstLeg = false;

                        if (!_SkipProcedures(ref legStart, ref legEnd)) break;
                        if (!_SkipProcedures(ref legStart2, ref legEnd2)) break;
                        // The next leg starts with the lower of the two copies' post-fillup fuel,
                        // and only when the fastest copy's leg start has fuel info.
                        if (legStart.FuelInfo != null) startingFuel = Math.Min(legStart.FuelInfo.FuelAfterFillup, legStart2.FuelInfo.FuelAfterFillup);

                        Log.InfoFlush(">>>RealPlan-Failed - end of branch: {0}, {1}", didSucceed, failedFindingFuelStop);
                    }
                }

                // In this case errMsg is replaced by baseErrMsg, which is set only when the
                // skip-ahead ran out of waypoints and is null otherwise.
                if (succeeded == false || fastestRoute == null)
                {
                    fastestRoute = null;
                    cheapestRoute = null;
                    errMsg = baseErrMsg;
                    return false;
                }

                // Identical plans drop the cheapest copy. If the cheapest arrives no more than one
                // minute later, it replaces the fastest, e.g. 2:10:00 vs 2:10:40. If it saves less
                // than $3, e.g. $298 against $300, it is dropped.
                if (cheapestRoute.ToSaveString(false) == fastestRoute.ToSaveString(false)) cheapestRoute = null;
                else if (cheapestRoute.Route.LastWaypoint.TimeOffsetFromStart.Milliseconds <= fastestRoute.Route.LastWaypoint.TimeOffsetFromStart.Milliseconds + Time.MillisecondsPerMinute) // diff is minimal
                {
                    fastestRoute = cheapestRoute;
                    cheapestRoute = null;
                }
                else if (cheapestRoute.CostEstimateDollars > fastestRoute.CostEstimateDollars - 3) cheapestRoute = null;
                Log.InfoFlush(">>>RealPlan-completing now");

                // The node rows and final path are released before the pathfinder is published as
                // the active instance.
                if (PathFinder != null)
                {
                    PathFinder.AllNodes.FinalPath = null;
                    PathFinder.AllNodes.Rows = null;
                    PathFinding.ActiveInstance = PathFinder;
                }

                Time duration = Time.ApplicationTime - startTime;
                // Shows total seconds, then stitching seconds, truncated to whole numbers.
                string doneText = "RealPlan Done: " + ((int)duration.ToSeconds()).ToString() + " / " + ((int)this.StitchingTime.ToSeconds()).ToString() + " sec";
                CurrentState.App.MessageControl.AddMessage(300, doneText);
                StatusForm.UpdateStatusText(doneText);

                Log.Flush();
                AviationMap.Instance.SetMapChanged("RealPlanDone");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("RealPlan.FindPath() - failed: {0}, {1}, {2}", this._startWP, this._endWP, ex);
                fastestRoute = null;
                cheapestRoute = null;
                errMsg = "Top Level Unhandled Exception occurred:\n " + ex.Message;
                return false;
            }
            finally
            {
                Platform.Instance.SetWaitCursor(false);
                Visualizer.SetDisabled(true);
                StatusForm.HideForm();
            }
        }

        /// <summary>
        /// Moves both references forward while the leg stays inside a loaded path. That is the case
        /// when both ends have an airway owner, when both share a procedure, or when one end's
        /// procedure belongs to the other end as its airport. It returns false when it runs past
        /// the last real waypoint.
        /// </summary>
        private bool _SkipProcedures(ref Waypoint legStart, ref Waypoint legEnd)
        {
            while (legEnd != null)
            {
                bool skip = false;
                if (legEnd.HasLoadedPathOwner)
                {
                    if (legEnd.AirwayOwner != null && legStart.AirwayOwner != null) skip = true;
                    if (legEnd.ProcedureOwner != null)
                    {
                        if (legEnd.ProcedureOwner == legStart.ProcedureOwner) skip = true;
                        else if (legEnd.ProcedureOwner.Airport == legStart) skip = true;
                    }
                }
                if (legStart.HasLoadedPathOwner)
                {
                    if (legStart.ProcedureOwner != null)
                    {
                        if (legStart.ProcedureOwner.Airport == legEnd) skip = true;
                    }
                }
                if (skip == false) break;
                else
                {
                    legStart = legEnd;
                    legEnd = legStart.NextRealWaypoint;
                }
            }
            return (legEnd != null);
        }

        /// <summary>
        /// Removes every shape that contains loc. The loop runs backwards so RemoveAt does not
        /// shift shapes it has not reached yet.
        /// </summary>
        private void _RemoveEncapsulatingShapes(Coordinate loc, Altitude grndElev, int altIndex, Altitude obstrAlt, List<Shape> obstructions)
        {
            for (int i = obstructions.Count - 1; i >= 0; i--)
            {
                Shape obstr = obstructions[i];
                if (Shape.IsPointInsideShape(loc, obstr))
                {
                    obstructions.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Searches shapes within 6000 ft at alt and returns the lowest floor of those that contain
        /// loc, or MaximumAltitude if none do. An AGL floor above 0 counts as terrain elevation
        /// plus the floor: 1200 AGL over 800 ft terrain is 2000, which beats a 4000 MSL floor. The
        /// AGL floor is read only when the MSL test does not apply.
        /// </summary>
        private Altitude _FindMinAirspaceShelfAltitude(Altitude alt, Coordinate loc)
        {
            GeoRectangle rect = new GeoRectangle(loc, Distance.FromFeet(6000));
            List<Shape> shapes = QueryShapesAtAltitude(alt, alt, 0, rect);
            Altitude minFoundAlt = Altitude.MaximumAltitude;
            foreach (Shape obst in shapes)
            {
                if (Shape.IsPointInsideShape(loc, obst))
                {
                    if (obst.MSL.Low.IsValid && obst.MSL.Low < minFoundAlt)
                    {
                        minFoundAlt = obst.MSL.Low;
                    }
                    else if (obst.AGL.Low.IsValid)
                    {
                        if (obst.AGL.Low.Feet > 0)
                        {
                            var found = Elevations.ElevationService.Instance.GetElevation(ElevationMap.Resolution.ArcSecond15, false, loc) + obst.AGL.Low;
                            if (found < minFoundAlt)
                            {
                                minFoundAlt = found;
                            }
                        }
                    }
                }
            }
            return minFoundAlt;
        }

        /// <summary>
        /// Moves the waypoint only when the helper returns a valid location, recording the original
        /// so it can be looked up later; a repeated modified location overwrites the earlier entry.
        /// </summary>
        private void _ModifyWaypointLocation(Waypoint wp)
        {
            Coordinate modifiedLoc = __GetWaypointModifiedLocation(wp);
            if (modifiedLoc.IsValid)
            {
                _waypointLocs[modifiedLoc] = wp.Location;
                wp.Location = modifiedLoc;
            }
        }
        #endregion Find Core
        #region Strings and Presentation
        /// <summary>
        /// A negative difference is flipped so descents use the descent rates on its size; zero
        /// uses the climb branch and costs nothing. The third argument is feet times hours per
        /// foot, so 3000 ft at 500 fpm gives 0.1.
        /// </summary>
        public AltitudeChangeCost CalcAltChangeCost(int altFt, int nextAltFt)
        {
            int altDiff = nextAltFt - altFt;

            // CHANGE ALTITUDE:
            double altChangeSecTime, climbFeetDist;

            if (altDiff < 0)
            {
                altDiff *= -1;
                float fuelForAltChange = (float)(altDiff * FuelLostPerDescentFt);
                altChangeSecTime = altDiff * TimeLostPerDescentFt;
                climbFeetDist = altDiff * DescendHrsPerFt;
                return new AltitudeChangeCost(fuelForAltChange, altChangeSecTime, climbFeetDist);
            }
            else
            {
                float fuelForAltChange = (float)(altDiff * FuelLostPerClimbFt);
                altChangeSecTime = altDiff * TimeLostPerClimbFt;
                climbFeetDist = altDiff * ClimbHrsPerFt;
                return new AltitudeChangeCost(fuelForAltChange, altChangeSecTime, climbFeetDist);
            }
        }

        /// <summary>
        /// Pauses 70 ms before and after a blocking Present.
        /// </summary>
        public static void PresentFresh()
        {
            Utilities.ThreadSleep(70);
            RealPlan.Present();
            Utilities.ThreadSleep(70);
        }

        /// <summary>
        /// Blocks until the next map render. It enables the visualizer, subscribes the render
        /// handler, requests a redraw, then polls every 20 ms until the handler clears the flag,
        /// the abort flag is set, or map rendering is disabled. The finally block disables the
        /// visualizer again, even after the abort return.
        /// </summary>
        public static void Present()
        {
            RealPlan.Visualizer.SetDisabled(false);
            try
            {
                AviationMap aviationMap = AviationMap.Instance;

                s_WaitingForNextMapRender = true;
                aviationMap.OnNextMapRender += AvMap_OnNextMapRender;
                aviationMap.SetMapChanged("RealPlan-Present");
                while (s_WaitingForNextMapRender)
                {
                    if (s_AbortNow) return;
                    Utilities.ThreadSleep(20);
                    if (CurrentState.App.IsMapRenderingDisabled) break;
                }
                Utilities.ThreadSleep(20);
            }
            catch (Exception ex)
            {
                Log.Error("RealPlan.Present() - exception: {0}", ex);
            }
            finally
            {
                RealPlan.Visualizer.SetDisabled(true);
            }
        }

        /// <summary>
        /// Clearing this flag is what ends Present's wait loop.
        /// </summary>
        private static void AvMap_OnNextMapRender()
        {
            RealPlan.s_WaitingForNextMapRender = false;
        }
        #endregion
    }
}
