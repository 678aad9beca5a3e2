using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// Job 12, Real Plan, run as the options form's Go runs it, with the activity's UI thread and its master timer loop in
    /// place, over the sample's terrain (Servers --sample).
    /// </summary>
    public class RealPlanTests
    {
        static void Setup()
        {
            TestSetup.StartApp();
            // The plate overlay layer the map's start loads (showing a plan on the map asks whether plates are browsed).
            if (Charts.GeorefPlateLayer.PlateOverlay == null)
                new Charts.GeorefPlateLayer(AviationMap.VectorLayerType.PlateOverlay, Constants.Width, Constants.Height);
        }

        // Job 12: with a ceiling below the ridge top, Real Plan started as Go starts it (its search thread showing its status
        // form through the master timer's ticks) routes PAO to HWD around the ridge between them: the new active plan has
        // points inserted, none of its legs crosses the ridge, it ends at HWD, and the approval form comes up with it.
        [Fact]
        public void RealPlanRoutesAroundARidgeBelowTheCeiling()
        {
            var route = _RunRealPlan("AA:PAO;AA:HWD;", 4500, false);
            Assert.Equal("HWD", route.Route.LastWaypoint.ObjectCodeName.ToString());
            Assert.True(route.Route.Count > 2, route.ToSaveString(false));
            // Legs run node to node past the ridge's corners: they may graze a corner by less than one level-0 sample (15").
            const double sample = 1 / 240.0;
            bool OnRidge(double lat, double lon) => Servers.SampleGeography.Height(lat, lon) != Servers.SampleGeography.Ground
                && Servers.SampleGeography.Height(lat - sample, lon) != Servers.SampleGeography.Ground && Servers.SampleGeography.Height(lat + sample, lon) != Servers.SampleGeography.Ground
                && Servers.SampleGeography.Height(lat, lon - sample) != Servers.SampleGeography.Ground && Servers.SampleGeography.Height(lat, lon + sample) != Servers.SampleGeography.Ground;
            _AssertNoLegCrosses(route, OnRidge, "the ridge");
        }

        // Job 12 over the sample's water (staticdata/Hydro/HB0-HB31): with Avoid Water ticked, a 2500 ft ceiling and the form's
        // 2500 ft Min AGL, where no search reaches HWD (the plan retries with 1000 ft), Real Plan from the SFO VORTAC to HWD,
        // whose direct line crosses the bay north of the ridge, goes round the water: none of its legs crosses HB2's blob
        // (2000 ft, which every lower step's blob holds), as the program reads it.
        [Fact]
        public void RealPlanGoesRoundTheWaterWhenAvoidingIt()
        {
            var route = _RunRealPlan("AG:37.619,-122.374;AA:HWD;", 2500, true, 2500);
            Assert.Equal("HWD", route.Route.LastWaypoint.ObjectCodeName.ToString());
            var blobs = new List<RealPlan.Shape>();
            Assert.True(RealPlan.Hydro.GetHydroBlobs(Altitude.FromFeet(2000), new GeoRectangle(Coordinate.FromDegrees(37.55, -122.4), Coordinate.FromDegrees(37.8, -122.1)), blobs));
            // Legs run node to node past the blob's corners: they may graze one by less than 15".
            const double margin = 1 / 240.0;
            _AssertNoLegCrosses(route, (lat, lon) => blobs.Exists(b => RealPlan.Shape.IsPointInsideShape(Coordinate.FromDegrees(lat - margin, lon), b)
                && RealPlan.Shape.IsPointInsideShape(Coordinate.FromDegrees(lat + margin, lon), b) && RealPlan.Shape.IsPointInsideShape(Coordinate.FromDegrees(lat, lon - margin), b)
                && RealPlan.Shape.IsPointInsideShape(Coordinate.FromDegrees(lat, lon + margin), b)), "the water");
        }

        // Job 12: Run Real Plan again at once, while the first search still waits for its status form, stops the first search
        // (this runtime cannot abort its thread) and the second one makes the plan round the ridge.
        [Fact]
        public void RealPlanRunAgainAtOnceMakesThePlan()
        {
            var route = _RunRealPlan("AA:PAO;AA:HWD;", 4500, false, runTwice: true);
            Assert.Equal("HWD", route.Route.LastWaypoint.ObjectCodeName.ToString());
            Assert.True(route.Route.Count > 2, route.ToSaveString(false));
        }

        // Job 12: Remove on a Real Plan path that runs to the plan's end (nothing after its points) takes its points out.
        [Fact]
        public void RealPlanPathAtThePlansEndIsRemoved()
        {
            Setup();
            var plan = new FlightPlan();
            plan.ProcessInstructions("AG:37.46,-122.12;RP:37.55,-122.1;RP:37.6,-122.08;");
            plan.Route[0].PathOwner.UnAssign("Test", true);
            Assert.False(Assert.Single(plan.Route).IsRealPlanPoint);
        }

        /// <summary>
        /// Real Plan (the ceiling and Min AGL given, no fuel stops) on the plan the instructions make, over the sample's airports,
        /// terrain, water and ADS-B-required area (Servers --sample, where the seed brings them), run as Go runs it; the new active
        /// plan it makes, the approval form up with it.
        /// </summary>
        static FlightPlan _RunRealPlan(string instructions, int ceilingFt, bool avoidWater, int minAglFt = 1000, bool adsbEquipped = true, bool runTwice = false)
        {
            Setup();
            string dir = Directory.CreateTempSubdirectory("rpapt").FullName + "/";
            Servers.SampleData.Write(dir);
            // The water blobs and the ADS-B-required area where the program reads them (it keeps each open once read: copies
            // already there stay).
            Directory.CreateDirectory(Constants.StaticDataDir + "Hydro");
            Directory.CreateDirectory(Constants.DataDir);
            string rel = dir + Servers.SampleData.ReleaseFolder;
            foreach (var (from, to) in Directory.GetFiles(rel + "staticdata/Hydro", "HB*.str").Select(f => (f, Constants.StaticDataDir + "Hydro/" + Path.GetFileName(f)))
                .Append((rel + "data/ADSBRequired.str", Constants.DataDir + "ADSBRequired.str")))
                if (!File.Exists(to))
                    File.Copy(from, to);
            var saved = (Airport.DataFile, Airport.DataFilePath, CurrentState.AviationMap._map, CurrentState.App.MessageControl, CurrentState.MainThread, CurrentState.FlightPlan);
            try
            {
                Airport.DataFile = null;
                Airport.DataFilePath = dir + Servers.SampleData.ReleaseFolder + Servers.SampleData.GroupID + "/Airports4H.DB";
                Airport.Initialize(true);
                // The sample's terrain; the search reads levels 0 (ground under points), 2 (terrain outlines, over the leg's scope
                // and 0.4 degree around it), 3 (ground under nodes).
                TestSetup.WriteTerrain();

                var settings = RealPlan.Settings.Current;
                settings.CeilingAltitude = Altitude.FromFeet(ceilingFt);
                settings.MinAGL = Altitude.FromFeet(minAglFt);
                settings.AvoidWater = avoidWater;
                settings.FindFuelStops = false;
                settings.AdsbEquipped = adsbEquipped;
                var plan = CurrentState.FlightPlan = new FlightPlan();
                plan.ProcessInstructions(instructions);

                RunOnUiThreadWithTicks(() =>
                {
                    // The main map as the map's start first makes it (not laid out yet), and the message line the start's
                    // SetupControls adds to it.
                    CurrentState.AviationMap._map ??= new Map("Main", Constants.Width, Constants.Height, null, true, true, CurrentState.AviationMap.Projection, false);
                    if (CurrentState.App.MessageControl == null)
                        typeof(AppLogic).GetProperty(nameof(AppLogic.MessageControl)).SetValue(CurrentState.App, new MapControls.MessageControl { Size = new System.Drawing.Size(440, 40) });
                    RealPlan.SettingsForm.StartRealPlan();
                    if (runTwice)
                        RealPlan.SettingsForm.StartRealPlan();
                }, () => !RealPlan.IsActive && (RealPlan.Routes[0] == null || RealPlan.ApprovalForm.ActiveInstance != null), 60000);

                var route = RealPlan.Routes[0];
                Assert.NotNull(route);
                Assert.Same(route, CurrentState.FlightPlan);
                Assert.NotNull(RealPlan.ApprovalForm.ActiveInstance);
                return route;
            }
            finally
            {
                RealPlan.Settings.Current.AdsbEquipped = true;
                if (RealPlan.ApprovalForm.ActiveInstance != null)
                    AndroidHost.UiLooper.Send(() => RealPlan.ApprovalForm.ActiveInstance.Close());
                CurrentState.AviationMap._map = saved.Item3;
                typeof(AppLogic).GetProperty(nameof(AppLogic.MessageControl)).SetValue(CurrentState.App, saved.Item4);
                CurrentState.MainThread = saved.Item5;
                CurrentState.FlightPlan = saved.Item6;
                (Airport.DataFile, Airport.DataFilePath) = (saved.Item1, saved.Item2);
                TestSetup.RemoveTerrain();
            }
        }

        /// <summary>Fails if a point of a leg of the route (50 a leg) is on the obstacle.</summary>
        static void _AssertNoLegCrosses(FlightPlan route, Func<double, double, bool> onObstacle, string obstacle)
        {
            var points = route.Route.Select(w => (lat: w.Location.Latitude.Degrees, lon: w.Location.Longitude.Degrees)).ToList();
            for (int i = 1; i < points.Count; i++)
                for (int step = 0; step <= 50; step++)
                {
                    double lat = points[i - 1].lat + (points[i].lat - points[i - 1].lat) * step / 50;
                    double lon = points[i - 1].lon + (points[i].lon - points[i - 1].lon) * step / 50;
                    Assert.False(onObstacle(lat, lon), $"leg {i} crosses {obstacle} at {lat:F4}, {lon:F4}");
                }
        }

        // Job 12 from the start (stubs/Host): with the plan PAO-HWD opened from a file and an aircraft chosen in the flight plan
        // form (tail, type C172, its performance, Save), More Options -> Real Plan -> Run Real Plan zooms the map to the route,
        // where the streamed chart and the winds draw; the host survives it, the plan is made with points inserted around the
        // ridge and the approval form shows, and Done leaves the route on the map; the plan, saved as the plan form closes, holds
        // the path finder's altitudes: 2500 ft out of PAO, 6000 ft over the ridge.
        [Fact]
        public void RealPlanFromTheFlightPlanFormRunsAndTheHostSurvives()
        {
            string host = TestSetup.Host;
            string work = TestSetup.NewWork("rp");
            TestSetup.WritePlan(work, "KPAO", "KHWD");
            try
            {
                StartTests.FirstStart(host, work);
                var steps = new List<string> { "--view", "plan.fpl", "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                // The flight plan button; Aircraft, tail "n123", Done; type search "C172", Search; the first match, Select;
                // YES (its performance); Save.
                steps.AddRange("--tap 246,740 --wait 2500 --tap 634,264 --wait 2500 --tap 826,712 --wait 300 --tap 64,547 --wait 300 --tap 191,547 --wait 300 --tap 318,547 --wait 500 --tap 1128,767 --wait 2500".Split(' '));
                steps.AddRange("--tap 445,711 --wait 300 --tap 64,547 --wait 300 --tap 826,547 --wait 300 --tap 191,547 --wait 300 --tap 1128,767 --wait 2500 --tap 500,72 --wait 500 --tap 712,743 --wait 2500 --tap 768,473 --wait 2500 --tap 1060,767 --wait 2500".Split(' '));
                // Back closes what the map shows after Save; the flight plan form again, More Options, Real Plan, Run Real Plan; Done;
                // the flight plan form again and Close (which saves the plan).
                steps.AddRange("--key Back --wait 1500 --tap 246,740 --wait 2500 --tap 163,772 --wait 2500 --tap 267,729 --wait 2500 --tap 357,771 --wait 6000 --tap 824,169 --wait 3000 --shot route.png --tap 246,740 --wait 2500 --tap 1113,772 --wait 2500".Split(' '));
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("FORM SHOWN!: Form[SettingsForm, 'Real Plan'", log);
                var done = System.Text.RegularExpressions.Regex.Match(log, @"RealPlan\.Find\(\) - completed: (\d+) waypoints");
                Assert.True(done.Success, "Real Plan made no plan");
                Assert.True(int.Parse(done.Groups[1].Value) > 2, done.Value);
                Assert.Contains("FORM SHOWN!: Form[ApprovalForm", log);
                Assert.True(File.Exists(Path.Combine(work, "route.png")));
                string saved = File.ReadAllText(Path.Combine(work, "device", "files", ".local", "share", "iFly", "Assets", "User", "ActiveFlightPlan.ifp"));
                Assert.Matches(@"AA:PAO;SA:2500 ft;RP:[^;]+;SA:6000 ft;", saved);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Runs start on the host's main thread marked as the program's UI thread (the activity and the UI in place), then
        /// does what the activity's update loop does, ticking the program's master timer, until done() or the timeout.
        /// </summary>
        static void RunOnUiThreadWithTicks(Action start, Func<bool> done, int timeoutMs)
        {
            var savedUiThread = CurrentState.MainUIThread;
            var savedActivity = MainActivity.Instance;
            bool hadUi = UI.Instance != null;
            try
            {
                AndroidHost.UiLooper.Send(() =>
                {
                    CurrentState.MainUIThread = Thread.CurrentThread;
                    MainActivity.Instance ??= new _MainActivity();
                    UI.Initialize();
                    start();
                });
                long until = Environment.TickCount64 + timeoutMs;
                while (!done() && Environment.TickCount64 < until)
                {
                    lorriRo.Platforms.Platform_Droid.iTimer.MasterTimerTick(1);
                    Thread.Sleep(4);
                }
                Assert.True(done(), "Real Plan did not finish");
            }
            finally
            {
                AndroidHost.UiLooper.Send(() =>
                {
                    CurrentState.MainUIThread = savedUiThread;
                    MainActivity.Instance = savedActivity;
                    if (!hadUi)
                        typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, null);
                });
            }
        }

        // Job 12 with "ADSB Equipped" unticked (More Options): Real Plan routes PAO to HWD round the sample's ADS-B-required
        // area (data/ADSBRequired.str, as the seed brings it), which the route round the ridge's east end crosses when it is ticked.
        [Fact]
        public void RealPlanWithoutAdsbGoesRoundTheAdsbRequiredArea()
        {
            // The settings the start's Real Plan form shows for the C172 (README), the box unticked.
            var route = _RunRealPlan("AA:PAO;AA:HWD;", 14000, false, 2500, false);
            Assert.Equal("HWD", route.Route.LastWaypoint.ObjectCodeName.ToString());
            // No leg enters the circle (legs may run along the sides of its 36-sided outline, a little inside the circle).
            var centre = Coordinate.FromDegrees(Servers.SampleGeography.AdsbLat, Servers.SampleGeography.AdsbLon);
            _AssertNoLegCrosses(route, (lat, lon) => Coordinate.FromDegrees(lat, lon).FindDistance(centre).InNauticalMiles <= Servers.SampleGeography.AdsbNm * 0.99, "the ADS-B area");
        }

        // Job 12 with kilometres chosen as the distance unit: the approval form's route line gives the plan's distance in
        // nautical miles, and labels it "nm", not "km".
        [Fact]
        public void RealPlanApprovalLabelsItsDistanceInNauticalMiles()
        {
            var route = _RunRealPlan("AA:PAO;AA:HWD;", 14000, false, 2500);
            var saved = Distance.DisplayMode;
            try
            {
                Distance.DisplayMode = Distance.DisplayModeEnum.Kilometers;
                var texts = new List<string>();
                AndroidHost.UiLooper.Send(() =>
                {
                    int y = 0;
                    texts.AddRange(RealPlan.ApprovalForm.RealPlanControl.Create(route, RealPlan.RouteType.Fastest, true, true, null, ref y, false).DrawnControls.Select(c => c.Text));
                });
                string dist = route.Route.LastWaypoint.DistanceFromStart.InNauticalMiles.ToString("0.0");
                Assert.Equal("nm", texts[texts.IndexOf(dist) + 1]);
            }
            finally
            {
                Distance.DisplayMode = saved;
            }
        }
    }
}
