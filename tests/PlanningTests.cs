using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.Forms;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// The planning jobs 13 and 24 through the program's own code, over the sample's terrain (Servers --sample) and winds
    /// installed as the winds update installs them, stamped from the program's own clock.
    /// </summary>
    public class PlanningTests : IDisposable
    {
        /// <summary>
        /// The winds a test installed are taken away again (an install that brings no region files empties the folder and
        /// unloads the regions), so no other test flies in a 60 kt wind it never asked for; so is the terrain.
        /// </summary>
        public void Dispose()
        {
            if (Winds.Database.IsReadyForUse)
                Winds.Database.Instance.InstallDatafiles(Directory.CreateTempSubdirectory("plnowinds").FullName + "/", Winds.Database.Instance.TimeStampUTC, "");
            TestSetup.RemoveTerrain();
        }

        static void Setup() => TestSetup.StartApp();

        static void WriteTerrain() => TestSetup.WriteTerrain();

        /// <summary>The sample's ridge top (Servers --sample: between PAO and HWD, from 37.527N to 37.593N, 122.22W to 122.02W).</summary>
        const short Ridge = Servers.SampleGeography.Ridge;

        /// <summary>
        /// VORs: three on a line north to south over the flat ground east of the sample's ridge (84 nm, long enough for the
        /// optimiser to try 6000 ft), and three on a line north to south over the ridge.
        /// </summary>
        static void WriteNavaids() => TestSetup.WriteNavaids(("ALF", 38.3, -121.7), ("BRV", 37.6, -121.7), ("CHL", 36.9, -121.7),
            ("RNO", 38.0, -122.12), ("RMD", 37.56, -122.12), ("RSO", 37.1, -122.12));

        /// <summary>
        /// A winds region over the navaids, installed as the winds update installs a download (index and region files).
        /// The forecast is stamped at the program's current hour and runs 96 hours, so it is recent whenever the test runs.
        /// Levels 2000–10000 ft; every cell a 60 kt wind from the north (a tailwind going south) at tailwindFeet, from the
        /// south elsewhere.
        /// </summary>
        static void InstallWinds(params int[] tailwindFeet)
        {
            DateTime now = Time.UtcNow;
            var stamp = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            string unzip = Directory.CreateTempSubdirectory("plwinds").FullName + "/";
            int[] levels = { 2000, 4000, 6000, 8000, 10000 };
            sbyte[] hours = { 0, 96 };
            using (var w = new BinaryWriter(File.Create(unzip + "winds_30N130W20X20.WindDB")))
            {
                w.Write(Winds.Region.NewestDataFormat); w.Write(Winds.Region.NewestDataFormat); w.Write(stamp.Ticks);
                w.Write(Coordinate1.FromDegrees(30.0).BaseUnits); w.Write(Coordinate1.FromDegrees(-130.0).BaseUnits); w.Write(Coordinate1.FromDegrees(1.0).BaseUnits);
                w.Write((short)21); w.Write((short)21);
                w.Write((byte)hours.Length); foreach (sbyte h in hours) w.Write(h);
                w.Write((byte)levels.Length); foreach (int ft in levels) w.Write((ushort)ft);
                foreach (sbyte h in hours)
                    foreach (int ft in levels)
                        for (int cell = 0; cell < 21 * 21; cell++) { w.Write((byte)(tailwindFeet.Contains(ft) ? 0 : 128)); w.Write((byte)60); }
            }
            string index = "2001\n" + stamp.ToString("yyyyMMddHH") + "\n1\nwinds:ALWAYS\n";
            Winds.Database.Instance.InstallDatafiles(unzip, stamp, index);
        }

        // Job 13: the single-altitude optimiser, run as the altitude-planning form runs it (the winds query set to the plan's
        // departure, the flight-plan profile's route data), picks the level with the tailwind over the levels with headwinds.
        [Fact]
        public void AltitudeOptimiserPicksTheTailwindLevel()
        {
            Setup();
            WriteTerrain();
            WriteNavaids();
            InstallWinds(6000);
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:ALF;AN:BRV;AN:CHL;");
            Winds.Database.Instance.SetQueryMinutesAheadToDefault("VertFlightplanForm-Showing");
            Assert.True(Winds.Database.IsEnabled);

            var data = VerticalProfileRenderer.GetFlightPlanRenderer().Data;
            Assert.True(new FlightPlan.AltitudeOptimizer(plan, data).Optimize(true, true));
            Assert.Equal(6000, plan.Route[1].TargetAltitude.Feet);
        }

        // Job 13's terrain rule: over the ridge the optimiser keeps the minimum height above it (1250 ft) even when the only
        // tailwind is below the ridge top (the terrain reaches it through the profile's route data, read from the elevation file).
        [Fact]
        public void AltitudeOptimiserKeepsAboveTheRidge()
        {
            Setup();
            WriteTerrain();
            WriteNavaids();
            InstallWinds(4000);
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:RNO;AN:RMD;AN:RSO;");
            Winds.Database.Instance.SetQueryMinutesAheadToDefault("VertFlightplanForm-Showing");

            var data = VerticalProfileRenderer.GetFlightPlanRenderer().Data;
            Assert.True(new FlightPlan.AltitudeOptimizer(plan, data).Optimize(true, true));
            int feet = plan.Route[1].TargetAltitude.Feet;
            Assert.True(feet >= Ridge + 1250, feet.ToString());
        }

        // Job 13's flight-rule altitudes: a leg flown west of north (CHL to RNO, a south-westerly magnetic course) takes the
        // even ladder, as a north-easterly one takes the odd ladder: a 4200 ft minimum rounds up to 4500 ft VFR, 6000 ft IFR.
        [Fact]
        public void FlightRuleAltitudeOfALegWestOfNorthIsOnTheEvenLadder()
        {
            Setup();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:CHL;AN:RNO;AN:ALF;");

            int feet = FlightPlan.GetLowestFRAltitudeFt(4200, plan.Route[0], out bool isNE);
            Assert.False(isNE);
            Assert.Equal(plan.IsIFR ? 6000 : 4500, feet);
        }

        // Job 13's terrain marks: a plan flown 700 ft over the ridge top (under the 1000 ft inform height, over the 500 ft
        // warning height) is a terrain Warning over it, the route's worst.
        [Fact]
        public void LegFlownAFewHundredFeetOverTheRidgeIsATerrainWarning()
        {
            Setup();
            WriteTerrain();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:RNO;AN:RMD;AN:RSO;");
            foreach (var wp in plan.Route)
                wp.TargetAltitude = Altitude.FromFeet(Ridge + 700);
            plan.Route.UpdateRouteData();
            Assert.Equal(Waypoint.ElevationAlertType.Warning, plan.Route.Max(wp => wp.WorstAlertStatus));
        }

        // Job 24: the profile ahead of the aircraft (the vertical-profile form's renderer) draws the ridge ahead, higher than
        // the aircraft, in the critical colour, and the ground before it, well below, in the safe colour.
        [Fact]
        public void ProfileAheadDrawsTheRidgeAboveTheAircraftInTheCriticalColour()
        {
            Setup();
            // The sample's terrain: sea-level ground and a 6000 ft ridge running east-west.
            WriteTerrain();
            var saved = (CurrentState.PersistentState.CurrentLocation, CurrentState.PersistentState.CurrentCourse, CurrentState.PersistentState.CurrentAltitude, CurrentState.Aircraft.Speed);
            try
            {
                // The start hands the projection its aircraft-state updater (AppLogic.Startup_2).
                RouteData.RouteData_CurrentProjection.AirplaneStateUpdater ??= (Action<AircraftState>)Delegate.CreateDelegate(typeof(Action<AircraftState>),
                    CurrentState.App, typeof(AppLogic).GetMethod("_UpdateCurrentProjectionAirplaneState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));
                // Where the GPS puts the aircraft: 3000 ft, heading north at 120 kt, 10.5 nm south of the ridge.
                var state = CurrentState.PersistentState;
                state.CurrentLocation = Coordinate.FromDegrees(Servers.SampleGeography.RidgeSouth - 10.5 / 60, -122.12);
                state.CurrentCourse = Angle.Zero;
                state.CurrentAltitude = Altitude.FromFeet(3000);
                CurrentState.Aircraft.Speed = Speed.FromKnots(120);

                var renderer = new VerticalProfileRenderer(RouteData.RouteType.CurrentProjection, VerticalProfileRenderer.GetFullSize(false),     // the form's size
                    VerticalProfileRenderer.SizeRatingType.FullForm, 0);
                var data = (RouteData.RouteData_CurrentProjection)renderer.Data;
                data.ZoomIndex = 1;      // 25 nm ahead
                renderer.RenderSky();
                renderer.Render(true, false, false);

                int At(double nmAhead) => renderer.FindX(renderer.PaddingSampleCount + (int)Math.Round(nmAhead / data.SampleSpacing.InNauticalMiles));
                var overRidge = renderer.FinalImage.GetPixel(At(11), renderer.FindY(Altitude.FromFeet(4000)));
                Assert.True(overRidge.R > 150 && overRidge.G < 100, overRidge.ToString());
                var beforeRidge = renderer.FinalImage.GetPixel(At(5), renderer.FindY(Altitude.Zero) + 2);     // the ground at sea level
                Assert.True(beforeRidge.G > 100 && beforeRidge.R < 100, beforeRidge.ToString());
                var skyBeforeRidge = renderer.FinalImage.GetPixel(At(5), renderer.FindY(Altitude.FromFeet(4000)));
                Assert.NotEqual(overRidge, skyBeforeRidge);
            }
            finally
            {
                // The aircraft is put back where it was (other tests fly near the sample's area).
                (CurrentState.PersistentState.CurrentLocation, CurrentState.PersistentState.CurrentCourse, CurrentState.PersistentState.CurrentAltitude, CurrentState.Aircraft.Speed) = saved;
            }
        }

        // Job 13: the altitude-planning form, shown as the flight plan form shows it, draws the plan's altitude line in its
        // profile: halfway along the last leg, at the plan's cruise level, the route pen's magenta.
        [Fact]
        public void AltitudePlanningDrawsThePlansAltitudeLine()
        {
            Setup();
            WriteTerrain();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:ALF;AN:BRV;AN:CHL;");
            var uiBefore = UI.Instance;
            UI.Initialize();
            if (MapLayers.RouteLayer.Instance == null)
                new MapLayers.RouteLayer(AviationMap.VectorLayerType.Route);     // the map's route layer, as the map's start makes it
            var saved = (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm);
            CurrentState.MainUIThread = System.Threading.Thread.CurrentThread;
            MainActivity.Instance ??= new _MainActivity();
            var form = VerticalFlightPlanForm.Show(null, false);
            try
            {
                Assert.True((bool)typeof(VerticalFlightPlanForm).GetMethod("_DrawForm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { "test" }));
                var renderer = VerticalProfileRenderer.GetFlightPlanRenderer();
                int x = renderer.FindX(Distance.FromFeet((plan.Route[1].DistanceFromStart.Feet + plan.Route[2].DistanceFromStart.Feet) / 2));
                int y = renderer.FindY(plan.Route[1].ExpectedAltitude);
                var column = Enumerable.Range(y - 3, 7).Select(yy => renderer.FinalImage.GetPixel(x, yy)).ToList();
                Assert.Contains(column, px => px.R > 150 && px.B > 150 && px.G < 100);
            }
            finally
            {
                form.Close();
                (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm) = saved;
                // Without a UI thread here, the UI is not left in place for other code to wait on (a later modal box would).
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, uiBefore);
            }
        }
    }
}
