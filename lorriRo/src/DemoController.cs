/*
 * Runs a simulated ownship in place of the real GPS. BeginDemoMode disconnects the GPS, marks a
 * fix and starts a background thread. That thread's DemoLoop either advances a recorded track
 * playback, or integrates speed, course and climb each tick and feeds the result to the GPS as
 * ordinary updates. StartSimulation and SetDemoMode_FPPlayback pick the mode and start point
 * before calling BeginDemoMode; TerminateDemoMode stops the loop and playbacks and, two seconds
 * later, puts the aircraft back on the ground. UI controls steer the simulation only through
 * static target and rate fields, which the loop thread reads each tick without locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using lorriRo.Elevations;
using lorriRo.MapControls;

using System.Threading;
using static lorriRo.GPS;
using Plugin.InAppBilling;
using static lorriRo.Application.MainMenuController;


namespace lorriRo
{
    /// <summary>
    /// All simulation state is static, so there is one simulation state per process, shared between
    /// UI callers and the loop thread.
    /// </summary>
    public class DemoController
    {
        #region Vars
        /// <summary>
        /// Read on every loop tick; when true, each tick has a 1 in 100 chance of adding one random
        /// traffic report.
        /// </summary>
        public static bool IncludeDemoTraffic = false;

        /// <summary>
        /// Turn rate in degrees of course per tick. The loop steps _DemoTurnRateCurrent toward this
        /// target by _DemoTurnRateChangePerTick, so going from 0 to 3 takes three ticks.
        /// </summary>
        static double _DemoTurnRateTarget = 0d;
        static Time _DemoTurnRateChanged = Time.MinimumValue;
        static double _DemoTurnRateCurrent = 0d;
        static double _DemoTurnRateChangePerTick = 1d; // Rate of change of turning rate (in degrees), per tick.

        /// <summary>
        /// Climb angle in degrees. Null means no target; the loop then ramps the current angle back
        /// to zero. The current angle moves 0.25 degrees per tick, so 0 to 2 degrees takes eight
        /// ticks.
        /// </summary>
        static double? _DemoClimbAngleTarget = 0;
        static double _DemoClimbRateCurrent = 0;
        static Time _DemoClimbAngleChanged = Time.MinimumValue;
        static double _DemoClimbRateChangePerTick = 0.25; // Rate of change of climb rate (in angle degrees - converted to fpm), per tick.
        public static double DemoTurnRateTarget
        {
            get { return _DemoTurnRateTarget; }
            // Setting the target also records the application time of the change.
            set { _DemoTurnRateTarget = value; _DemoTurnRateChanged = Time.ApplicationTime; }
        }
        public static double? DemoClimbAngleTarget
        {
            get { return _DemoClimbAngleTarget; }
            set { _DemoClimbAngleTarget = value; _DemoClimbAngleChanged = Time.ApplicationTime; }
        }
        /// <summary>
        /// Applied on every tick while non-zero. Below 50 knots it is added directly; otherwise
        /// speed is scaled by DemoSpeedChange/50, so at 100 knots a change of 1 adds 2 knots per
        /// tick.
        /// </summary>
        public static int DemoSpeedChange = 0; // Speed change per update
        public static Speed DemoSpeed = Speed.Zero;
        /// <summary>
        /// Kept as double feet so tiny per-tick climbs add up; 500 fpm over a 70 ms tick is about
        /// 0.58 ft. DemoAltitude rounds to whole feet only when read.
        /// </summary>
        static double _demoAltitudeFeet = 1000;
        /// <summary>
        /// Null until the free-flying loop sets it each tick; TerminateDemoMode sets it back to
        /// null.
        /// </summary>
        public static double? DemoAltitudeFPM = null;
        /// <summary>
        /// Vertical speed from the sim controls. It is used only while the climb angle is zero, and
        /// reset to 0 whenever an angle drives the climb.
        /// </summary>
        public static double SimControlsAltitudeFPM = 0d;
        public static Altitude DemoAltitude
        {
            get { return Altitude.FromFeet((int)Math.Round(_demoAltitudeFeet)); }
            set { _demoAltitudeFeet = value.Feet; }
        }
        /// <summary>
        /// Default start point; BeginDemoMode replaces it and each free-flying tick moves it.
        /// </summary>
        public static Coordinate _demoLocation = Coordinate.FromDegrees(35.11, -96.48);
        static DemoController.DemoModeEnum _demoMode = DemoController.DemoModeEnum.off;
        public static MapControls.SimulationControl DemoModeControl;
        
        /// <summary>
        /// Each tick's movement uses the measured elapsed time, so a longer sleep gives bigger
        /// steps at the same ground speed.
        /// </summary>
        public static int DemoLoopSleepTime = 70; // Default is 70ms, set higher for slower computers
        public static DemoModeEnum DemoMode { get { return _demoMode; } }
        public static Angle DemoCourse;
        /// <summary>
        /// A fixed seed makes the random traffic sequence repeat the same way on every run.
        /// </summary>
        static System.Random rnd = new Random(1);
        static int counter = 0;

        public static Time SuspendDemoExpiration;
        /// <summary>
        /// DemoLoop keeps running only while it is this thread, so clearing or replacing it ends an
        /// older loop.
        /// </summary>
        private static Thread demoThread;
        private static bool _stopDemoLoop;
        /// <summary>
        /// Counted by the loop and compared by MonitorDemoLoop against _lastDemoIncrements to spot
        /// a stalled loop.
        /// </summary>
        private static int _demoIncrements;
        private static int _lastDemoIncrements;
        private const int randomTrafficMax = 100;

        #endregion

        /// <summary>
        /// Replays the current flight plan at a fixed speed. Each route line becomes a track point
        /// timed by how long that line takes to fly; for example, a 10 nm line at 120 knots is 1/12
        /// hour, which adds 300000 ms to the next point's offset.
        /// </summary>
        public static void SetDemoMode_FPPlayback(int knots)
        {
            DemoSpeed = Speed.FromKnots(knots);

            // Create the track points for the flight plan
            _demoMode = DemoModeEnum.playbackFP;
            List<TrackPoint> points_ = new List<TrackPoint>();
            int offsetMsec = 0;
            // An empty route is replaced by the built-in demo plan, so there is always something
            // to replay.
            if (CurrentState.FlightPlan.Route.Count == 0)
            {
                FlightPlan flightPlan_ = new FlightPlan()
                {
                    Name = "Demo Flight",
                    DataString = "AA:AXX;SA:9500';AG:36.41060842, -105.29008230;AG:36.38707123, -105.29021708;AG:36.36749013, -105.29516551;AG:36.35288239, -105.29651642;AG:36.32892558, -105.28948466;AG:36.29999237, -105.27472331;AG:36.26291911, -105.25929921;AG:36.20280660, -105.23509471;SA:10500';AG:36.16066132, -105.23503011;AG:36.12534332, -105.23726451;AG:36.09305471, -105.24730072;SA:8500';AG:36.04883575, -105.26262767;AG:36.00838420, -105.28427785;SA:9500';AG:35.97225291, -105.32564036;AG:35.94526825, -105.38373413;SA:10500';AG:35.92143097, -105.42785034;AG:35.87849935, -105.45090332;SA:10000';AG:35.82594299, -105.43783569;AG:35.78129323, -105.38839925;SA:9000';AG:35.73160553, -105.37994690;AG:35.69609528, -105.38788808;AG:35.65638682, -105.41016947;AG:35.63798574, -105.46062876;SA:11000';AG:35.62167409, -105.56436564;AG:35.60870616, -105.73855082;SA:10000';AG:35.60034993, -105.86329651;AG:35.59711914, -105.95764516;AG:35.59504801, -106.03443960;AG:35.61042887, -106.05599060;AG:35.62196503, -106.05925090;AG:35.63065338, -106.05471039;AG:35.63431295, -106.05739950;AG:35.63713582, -106.06380310;AG:35.63431295, -106.07302399;AA:SAF;AG:35.16338145, -107.00804240;",

                };

                flightPlan_.ApplyDataString(true, false);
                CurrentState.FlightPlan = flightPlan_;
            }

            var wps = CurrentState.FlightPlan.Route.ToArray();
            WaypointList.RouteLine lastLine = null;
            // The last waypoint is skipped. Every route line of the earlier waypoints gives one
            // point at its start, and the closing point below adds the end of the final line.
            for (int i = 0; i < wps.Length - 1; i++)
            {
                var wp = wps[i];
                foreach (var line in wp.RouteLines)
                {
                    var point = new TrackPoint()
                    {
                        Altitude = line.StartAltitude,
                        Location = line.StartLocation,
                        MsecOffset = offsetMsec,
                        Course = line.Course,
                        Speed = DemoSpeed
                    };
                    points_.Add(point);
                    double hours = line.Length.InNauticalMiles / DemoSpeed.Knots;
                    offsetMsec += (int)(hours * 3600000);
                    lastLine = line;
                }
            }
            // The replay ends at the end of the last line, so the last leg is flown too.
            if (lastLine != null)
                points_.Add(new TrackPoint() { Altitude = lastLine.EndAltitude, Location = lastLine.EndLocation, MsecOffset = offsetMsec, Course = lastLine.Course, Speed = DemoSpeed });

            // DemoLoop advances this playback on each tick while it is active.
            CurrentState.Gps.Playback.Start(points_, true);
            // Demo mode starts at the first track point. A route of one waypoint has no route
            // line and so no track point: it starts at that waypoint.
            BeginDemoMode(points_.Count > 0 ? points_[0].Location : wps[0].Location);
        }

        /// <summary>
        /// Starts free simulation at the map's focal point. If the focal point lies on a route
        /// line, the start takes that line's course. The user chooses between a default and an
        /// entered start altitude.
        /// </summary>
        public static void StartSimulation()
        {
            iDialogResult result = iDialogResult.No;

                string message = "When starting simulation mode, iFly will auto-position your ownship to center of map (so you can control where it starts), and gives you the option of starting at a Default Altitude or your own specified Altitude.\n\n" +
                                    "WARNING: Entering simulation mode while in flight is dangerous.  The aircraft position, speed, bearing, altitude, NMEA output data, etc, is simulated and will not reflect reality.  Please use this feature only while on the ground.";

                iMessageBox.HighlightConfirmButton();
                // Yes means the default altitude and No means entering one; result is read again
                // after positioning.
                result = iMessageBox.ShowModal(null, message, "Warning", iMessageBox.Buttons.YesNo, "Default Alt.", "Specify Alt.", null);

                _demoMode = DemoModeEnum.simulation;

            Coordinate startLocation = CurrentState.AviationMap.ModifiedCenterLocation;
            Log.EnableAlwaysFlush(3); // start the real cycling of the Log right here
            // This overwrites the center location read just above with the screen focal point.
            AviationMap.Instance.GetScreenFocalPoint(out startLocation);
            {
                CurrentState.PersistentState.CurrentLocation = startLocation;
            Log.Info("Starting SIM Mode at: {0}", CurrentState.PersistentState.CurrentLocation);
                if (CurrentState.FlightPlan.Route.Count>1)
                {
                    Waypoint closestWaypoint = null;
                    // The course is taken only when the hit is on a route line and not on a
                    // waypoint.
                    if (AviationMap.DetectMouseOverRoute(AviationMap.Instance._map, CurrentState.FlightPlan.Route, CurrentState.AviationMap.CenterLocation, ref closestWaypoint, ref startLocation, true, PixelCount.Farther.Value)
                        && closestWaypoint == null
                        && CurrentState.AviationMap.MouseDownClosestLineOnRoute != null)
                    {
                        CurrentState.PersistentState.CurrentCourse = CurrentState.AviationMap.MouseDownClosestLineOnRoute.Course;
                        // A line without a valid course falls back to zero, so the loop never
                        // starts from a null course.
                        if (CurrentState.PersistentState.CurrentCourse.IsNull)
                        {
                            Log.Warn("Starting SIM - invalid Course, setting to zero");
                            CurrentState.PersistentState.CurrentCourse = Angle.Zero;
                        }
                    }
                }
            }


            Altitude startAlt = Altitude.Null;
            if (result == iDialogResult.No)
            {
                // Only a valid entry replaces the stored altitude. startAlt is still passed to
                // _ShowSimControls, which treats a null value as the ground.
                startAlt = MainMenuController.UserEnterAltitude("Starting Alt", CurrentState.PersistentState.CurrentAltitude);
                if (startAlt.IsValid == true)
                {
                    CurrentState.PersistentState.CurrentAltitude = startAlt;
                }
            }

            CurrentState.FlightPlan.AutoDetectTarget(true);
            AviationMap.Instance.TrackingAirplane = true;

            CurrentState.App.MessageControl.AddMessage(3, "Starting Simulation Mode...", 1);

            // 2.1 s falls before DemoLoop's 2.2 s start delay ends, so the altitude chosen there
            // is normally in place by the first tick.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(2100), () =>
            {
                _ShowSimControls(startAlt);

            });

            BeginDemoMode(CurrentState.PersistentState.CurrentLocation);
        }
        /// <summary>
        /// Runs when any playback or loop is live, or when the mode is not off. The stop flag and
        /// the cleared demoThread each end the loop at its next check.
        /// </summary>
        public static void TerminateDemoMode()
        {
            if (IsActive || _demoMode != DemoModeEnum.off)
            {
                Log.Info("Stopping SIM Mode at: {0}", CurrentState.PersistentState.CurrentLocation);
                DemoAltitudeFPM = null;
                DemoModeControl.Visible = false;
                _stopDemoLoop = true;
                _demoMode = DemoModeEnum.off;
                CurrentState.Gps.Playback.Stop();
                if (demoThread != null)
                {
                    DemoSpeed = Speed.Zero;
                    CurrentState.Gps.Speed = Speed.Zero;
                    demoThread = null;
                    CurrentState.Gps.ResetFromDemoMode();
                }
                if (AdsbDevice.Playback != null && AdsbDevice.Playback.IsRunning)
                {
                    AdsbDevice.Playback.Stop("Shutting off or changing demo mode", false);
                }

               

                // After two seconds, the aircraft is placed at ground elevation with zero speed
                // and AGL. One GPS update tagged "SimDone" is registered, and the flight phase is
                // reset.
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () =>
                {
                    Altitude alt = ElevationService.Instance.GetElevation(1, useFilteredData: true, coord: CurrentState.Gps.Location);
                    CurrentState.Gps.SetAltitude(alt, Time.ApplicationTime);
                    
                    CurrentState.Aircraft.Altitude = alt;
                    CurrentState.Aircraft.Altitude_Displayed = alt;
                    AviationMap.Instance.SetAirplaneAltitude(alt);
                    CurrentState.Aircraft.AGL_Displayed = Altitude.Zero;
                    CurrentState.Aircraft.Speed = Speed.Zero;
                    CurrentState.Aircraft.AGL = Altitude.Zero;
                    // This replaces the altitude set a few lines above with an unfiltered
                    // elevation at the aircraft's own location.
                    CurrentState.Aircraft.Altitude = ElevationService.Instance.GetElevation(0, useFilteredData: false, coord: CurrentState.Aircraft.Location);
                    GPS.Instance.RegisterUpdate(CurrentState.Gps.Location, alt, Speed.Zero, Angle.Zero, false, "SimDone");

                    FlightPhaseManager.Instance.Reset();



                });

            }
        }
        /// <summary>
        /// Picks the altitude at which the controls start. A null start altitude, or one below the
        /// ground, is raised to the ground. For example, 500 ft over 1200 ft ground becomes 1200.
        /// Then, with no current route line, it takes the expected altitude of the target's
        /// previous real waypoint (or of the target itself); otherwise it takes the line's start
        /// altitude if that is higher. A valid start altitude above the ground is kept unchanged.
        /// </summary>
        static void _ShowSimControls(Altitude startAlt)
        {
            Altitude useAlt = ElevationService.Instance.GetElevation(0, useFilteredData: true, coord: CurrentState.PersistentState.CurrentLocation);
            var calcAlt = startAlt;
            if (startAlt.IsNull == true || calcAlt < useAlt)
            {
                calcAlt = useAlt;

                var routeLine = CurrentState.FlightData.CurrentRouteLine;
                if(routeLine == null)
                {
                    if (CurrentState.FlightPlan.CurrentTargetWaypoint != null)
                    {
                        var waypoint = CurrentState.FlightPlan.CurrentTargetWaypoint;
                        if (waypoint.PreviousRealWaypoint != null) waypoint = waypoint.PreviousRealWaypoint;
                        if (waypoint.ExpectedAltitude.IsValid)
                        {
                            calcAlt = waypoint.ExpectedAltitude;
                        }
                    }
                }
                else if(routeLine.StartAltitude > calcAlt) calcAlt = routeLine.StartAltitude;
            }
            DemoAltitude = calcAlt;
            CurrentState.AviationMap.SetAirplaneAltitude(calcAlt);

            DemoModeControl.Visible = true;
        }
        /// <summary>
        /// True while the GPS is being overridden or an ADS-B playback with a stream is running.
        /// </summary>
        public static bool IsActive
        {
            get
            {
                if (DemoController.IsActive_GPSOverriding) return true;
                if (AdsbDevice.Playback != null && AdsbDevice.Playback.Stream!= null && AdsbDevice.Playback.IsRunning) return true;
                return false;
            }
        }
        /// <summary>
        /// True while a GPS track playback is active or the simulation thread is alive.
        /// </summary>
        public static bool IsActive_GPSOverriding
        {
            get
            {
                if (GPS.Instance.Playback != null && GPS.Instance.Playback.IsActive) return true;
                if (demoThread != null && demoThread.IsAlive) return true;
                return false;
            }
        }
        public static bool IsDemoSuspended
        {
            get
            {
                // A SuspendDemoExpiration still at its default value makes this false.
                return Time.ApplicationTime < SuspendDemoExpiration;
            }
        }
        /// <summary>
        /// Errors from disconnecting are swallowed, so a start never fails on a missing GPS.
        /// Assigning a new demoThread makes any older loop exit on its next check.
        /// </summary>
        public static void BeginDemoMode(Coordinate initialLocation)
        {
            try
            {
                CurrentState.Gps.Disconnect();
            }
            catch { }

            _demoLocation = initialLocation;
            CurrentState.Gps.HasFix = true;
            CurrentState.Gps.SetHorizontalAccuracy(1, "BeginDemoMode");
            CurrentState.Gps.VerticalAccuracy = 1;

            // MonitorDemoLoop is passed as the thread's monitor callback.
            demoThread = ThreadHandler.CreateThread("SimulationMode", DemoLoop, MonitorDemoLoop);
            demoThread.IsBackground = true;
            demoThread.Priority = ThreadPriority.Normal;
            demoThread.Start();
            CurrentState.FlightPlan.SetCurrentTargetWaypoint(null, "DemoModeStarting");
            if (!AviationMap.Instance.TrackingAirplane) AviationMap.Instance.TrackingAirplane = true;
        }
        /// <summary>
        /// Compares the counter with its value at the previous call and returns a message only when
        /// it has not moved. A call during DemoLoop's initial 2.2 s sleep also sees no change.
        /// </summary>
        static string MonitorDemoLoop()
        {
            if (_demoIncrements == _lastDemoIncrements)
                return "DemoLoop is stagnant at " + _demoIncrements;
            _lastDemoIncrements = _demoIncrements;
            return null;
        }
        static void DemoLoop()
        {
            // The counter and the stop flag are reset only after this sleep, but a stop or a new
            // start during it still ends this loop: it runs only while it is the current demoThread.
            Utilities.ThreadSleep(2200); // Allow for the iFly restart
            _demoIncrements = 0;
            _stopDemoLoop = false;
            // Elapsed time comes from integer tick-count differences, which stay correct across
            // the tick count wrapping around. The first tick's difference is close to zero.
            int lastEnv = Environment.TickCount;
            
            while (!_stopDemoLoop && demoThread == Thread.CurrentThread)
            {
                _demoIncrements++;
                int newEnv = Environment.TickCount;
                int msDif = newEnv - lastEnv;
                lastEnv = newEnv;

                try
                {
                    // When the playback has just ended, its last GPS values are copied into the
                    // demo state so free flight carries on from the final playback position.
                    if (CurrentState.Gps.Playback.IsActive)
                    {
                        CurrentState.Gps.Playback.Update();
                        if (!CurrentState.Gps.Playback.IsActive)
                        {
                            if (GPS.Instance.Speed.HasValue)
                                DemoSpeed = CurrentState.Gps.Speed.Value;
                            if (GPS.Instance.Course.HasValue)
                                DemoCourse = CurrentState.Gps.Course.Value;
                            if (GPS.Instance.Altitude.HasValue)
                                _demoAltitudeFeet = CurrentState.Gps.Altitude.Value.Feet;
                            if (GPS.Instance.Location.IsValid)
                                _demoLocation = CurrentState.Gps.Location;
                        }
                    }
                    else
                    {
                        #region Turn Rate / Climb Rate
                        // Steps the turn rate toward its target and clamps it, so it never
                        // overshoots.
                        if (_DemoTurnRateTarget < _DemoTurnRateCurrent)
                        {
                            _DemoTurnRateCurrent -= _DemoTurnRateChangePerTick; ;
                            if (_DemoTurnRateCurrent < _DemoTurnRateTarget) _DemoTurnRateCurrent = _DemoTurnRateTarget;
                        }
                        else if (_DemoTurnRateTarget > _DemoTurnRateCurrent)
                        {
                            _DemoTurnRateCurrent += _DemoTurnRateChangePerTick; ;
                            if (_DemoTurnRateCurrent > _DemoTurnRateTarget) _DemoTurnRateCurrent = _DemoTurnRateTarget;
                        }
                        // The course moves by whole degrees per tick, regardless of elapsed time.
                        // At 70 ms sleeps, about 14 ticks a second, a rate of 3 turns roughly 40
                        // degrees a second.
                        DemoCourse.AddDegrees((int)_DemoTurnRateCurrent);
                        // A null target still ramps a non-zero climb angle back to 0 before
                        // climbing stops.
                        if (_DemoClimbAngleTarget.HasValue || _DemoClimbRateCurrent != 0)
                        {
                            double target = _DemoClimbAngleTarget.HasValue ? _DemoClimbAngleTarget.Value : 0;
                            if (target < _DemoClimbRateCurrent)
                            {
                                _DemoClimbRateCurrent -= (_DemoClimbRateChangePerTick);
                                if (_DemoClimbRateCurrent < target) _DemoClimbRateCurrent = target;
                            }
                            else if (target > _DemoClimbRateCurrent)
                            {
                                _DemoClimbRateCurrent += (_DemoClimbRateChangePerTick);
                                if (_DemoClimbRateCurrent > target) _DemoClimbRateCurrent = target;
                            }
                        }
                        if (DemoSpeedChange != 0)
                        {
                            if (DemoSpeed.Knots < 50)
                            {
                                DemoSpeed.Knots += DemoSpeedChange;
                            }
                            else
                            {
                                DemoSpeed.Knots += (int)(DemoSpeed.Knots * (DemoSpeedChange / 50.0));
                            }
                        }

                        if (_DemoClimbRateCurrent != 0)
                        {
                            SimControlsAltitudeFPM = 0;
                            // Vertical speed = tan(angle) × knots × 6076.12 ft per nm / 60. For
                            // example, 3 degrees at 100 knots gives about 530 fpm.
                            double fpm = Math.Tan(_DemoClimbRateCurrent * 0.0174533 /*deg to rad*/) * DemoSpeed.Knots * 6076.12 / 60;
                            DemoAltitudeFPM = fpm;
                        }
                        else
                        {
                            DemoAltitudeFPM = SimControlsAltitudeFPM;
                        }

                        if (DemoAltitudeFPM.Value != 0)
                        {
                            // msDif / 60000 converts milliseconds to minutes; 600 fpm over 70 ms
                            // adds 0.7 ft.
                            double feetAlt = DemoAltitudeFPM.Value * (msDif * (1d / 60000));
                            _demoAltitudeFeet += feetAlt;
                        }
                        #endregion
                        Angle angleToMove = DemoCourse;
                        // Distance = knots × ms / 3600000; 120 knots over 70 ms is about 0.0023
                        // nm, roughly 14 ft.
                        Distance distance = Distance.FromNauticalMiles(DemoSpeed.Knots * msDif / 3600000d);
                        _demoLocation = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(_demoLocation, distance, angleToMove);

                        // Sent as a normal GPS update tagged "SIM", so the rest of the app sees a
                        // moving aircraft.
                        CurrentState.Gps.RegisterUpdate(_demoLocation, DemoAltitude, DemoSpeed, DemoCourse, false, "SIM");
                        CurrentState.Gps.SetHorizontalAccuracy(1, "DemoLoop");
                    }

                    // Traffic is added during track playback as well as free flight.
                    if (DemoController.IncludeDemoTraffic)
                    {
                        AddRandomTraffic();
                    }
                    Utilities.ThreadSleep(DemoController.DemoLoopSleepTime);
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("DemoLoop() - encountered exception: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Creates a random aircraft 1 to 49 nm away, within about 90 degrees either side of the
        /// current GPS course. Its altitude is 1000 to 9999 ft above the elevation at that spot.
        /// </summary>
        private static void AddRandomTraffic()
        {
            if (rnd.Next(0, randomTrafficMax) == 0)
            {
                // add traffic!
                var myAlt = rnd.Next(1000, 10000);
                var myBearing = rnd.Next(0, 359);
                var mySpeed = randomTrafficMax;
                var myClimb = 0;
                // Only about one aircraft in five gets a climb rate, between -1000 and 999 fpm.
                if (rnd.Next(0, 5) == 0)
                {
                    myClimb = rnd.Next(-1000, 1000);
                }
                mySpeed = rnd.Next(randomTrafficMax, 500);
                // Draws above 400 knots become 0, giving some stationary traffic.
                if (mySpeed > 400) mySpeed = 0;

                int bearingChange = rnd.Next(0, 180);
                // Wraps the relative bearing into degrees. For example, a course of 350 with a
                // draw of 150 gives 60 + 350 = 410, then 50.
                bearingChange -= 90;
                bearingChange += CurrentState.Gps.Course.Value.Degrees;
                if (bearingChange < 0) bearingChange += 360;
                if (bearingChange > 360) bearingChange -= 360;

                int myNmFromMe = rnd.Next(1, 50);
                var spot = Utilities.Geo.FindCoordinateAtDistanceAndBearing(CurrentState.Gps.Location, Distance.FromNauticalMiles(myNmFromMe), Angle.FromDegrees(bearingChange));
                var elevation = ElevationService.Instance.GetElevation(0, false, spot);
                myAlt += elevation.Feet;
                TrafficReport report = new TrafficReport();
                report.ID = new TrafficReportIdentifier((uint)(rnd.Next(0, int.MaxValue)), AddressType.Reserved14);
                report.ReportedAltitude = Altitude.FromFeet(myAlt);
                report.IsAltitudeValid = true;
                counter++;
                report.CallSign = "DEMO" + counter;
                report.EmergencyPriorityCode = EmergencyPriorityCode.NoEmergency;
                report.EmitterCategory = EmitterCategory.NoAircraftTypeInformation;

                report.Heading = Angle.FromDegrees(myBearing);
                report.IsHorizontalVelocityAvailable = true;
                report.HorizontalVelocityKnots = (ushort)mySpeed;
                report.IsVerticalVelocityAvailable = true;
                report.ReportedLocation = spot;
                report.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(myClimb);
                report.OnDecoded(true);
                report.UpdateCounter++;

                // The report table is shared with other code, so adding to it happens under a lock
                // on the table.
                lock (TrafficReport.ExistingReports)
                {
                    TrafficReport.ExistingReports.Add(report.ID.Address, report);
                }
            }
        }

        /// <summary>
        /// Current controller mode. StartSimulation sets simulation, SetDemoMode_FPPlayback sets
        /// playbackFP, and TerminateDemoMode sets off.
        /// </summary>
        public enum DemoModeEnum
        {
            off = 0,
            simulation = 1,
            playbackFP = 2,
            playbackADSB = 3,
        }
    }
}
