using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// The planning jobs 13 and 24 through the program's own code, over terrain written in the program's elevation file
    /// format and winds installed as the winds update installs them, stamped from the program's own clock.
    /// </summary>
    public class PlanningTests : IDisposable
    {
        /// <summary>
        /// The winds a test installed are taken away again (an install that brings no region files empties the folder and
        /// unloads the regions), so no other test flies in a 60 kt wind it never asked for.
        /// </summary>
        public void Dispose()
        {
            if (Winds.Database.IsReadyForUse)
                Winds.Database.Instance.InstallDatafiles(Directory.CreateTempSubdirectory("plnowinds").FullName + "/", Winds.Database.Instance.TimeStampUTC, "");
        }

        static void Setup()
        {
            // The folders the app's start sets (Constants.Initialize), marked done so nothing resets them.
            if (!Constants.WasInitialized)
            {
                string root = Directory.CreateTempSubdirectory("plroot").FullName + "/";
                Constants.ResourcesDir ??= Path.Combine(AppContext.BaseDirectory, "Assets", "Resources") + "/";
                Constants.FontsDir = Constants.ResourcesDir + "Fonts/";
                Constants.DataDir ??= root + "data/";
                Constants.UserDir ??= root + "User/";
                Constants.AircraftProfileDir ??= root + "User/Aircraft/";
                Constants.CloudsDir ??= root + "wxdata/clouds/";
                Constants.WindsDir ??= root + "wxdata/winds/";
                Constants.WasInitialized = true;
            }
            Constants.StaticDataDir ??= Constants.DataDir + "static/";
            // The elevation folder is taken from StaticDataDir the first time it is asked for; a route in an earlier test may
            // have asked before any was set (giving a folder relative to the working directory): let it be taken again.
            if (ElevationMap.DataFolder != Constants.StaticDataDir + "Elevations/")
                typeof(ElevationMap).GetField("s_DataFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Constants.ImagesDir ??= Constants.ResourcesDir + "Images/";
            Constants.AutoInitializeDataFiles = false;
            if (Constants.Width == 0)
                Constants.SetScreenDimensions(1280, 800);     // the host's default screen, as the activity sets it
            Clouds.Database.DataFolder ??= Constants.CloudsDir;
            Winds.Database.DataFolder ??= Constants.WindsDir;
            if (Platform.Instance == null)
                Platform.Instance = new lorriRo.Platforms.Platform_Droid();
            CurrentState.Settings ??= new Settings();
            // The alert settings the start's Settings.OnConstructed builds from the baseline (the profile's terrain thresholds).
            if (CurrentState.Settings.Alerts == null)
                CurrentState.Settings.SetAlerts(Alerting.AlertSettingsStore.LoadBaseline(CurrentState.Settings.CollisionAlertBaseline));
            CurrentState.PersistentState ??= new PersistentState();
            if (CurrentState.AviationMap == null)
            {
                UI.Initialize();
                MainActivity._imgView ??= new SkiaSharp.Views.Android.SKGLSurfaceView(null);
                CurrentState.AviationMap = new AviationMap();
                CurrentState.AviationMap.Initialize();
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, null);
            }
            if (CurrentState.Gps == null)
            {
                var gps = new GPS();
                gps.Initialize();
                CurrentState.Gps = gps;
            }
            if (CurrentState.App == null)
            {
                CurrentState.App = new AppLogic();
                CurrentState.App.Init2();
            }
        }

        // The terrain: the sample's (Servers --sample): sea-level ground but for a ridge 6000 ft high, east-west between PAO and HWD.
        const short Ridge = Servers.SampleGeography.Ridge;

        /// <summary>
        /// The sample's elevation files, written by its writer (SampleGeography.WriteElevations) where the route profiles read them.
        /// </summary>
        static void WriteTerrain()
        {
            string path = ElevationMap.DataFolder + ElevationMap.GetSavedFilename(0, false);
            if (!File.Exists(path))
                Servers.SampleGeography.WriteElevations(ElevationMap.DataFolder);
            // What a data update does once new files are in: look for the file again and reload the maps.
            ElevationMap.DoesDataFileExist(0, false, false);
            ElevationService.Instance.ResetMaps();
        }

        static NavDB.NavaidInfo _Navaid(string id, double lat, double lon)
        {
            var n = new NavDB.NavaidInfo
            {
                FacilityId = id, Name = id, City = id, Location = Coordinate.FromDegrees(lat, lon), uniqueId = id, TypeCodeStr = "VORTAC",
                EffectiveDate = new DateTime(2026, 1, 1), State = "CA", ClassCode = "", Hours = "", MagneticVariation = "", RadioCallName = id,
                MonitoringCategory = "", TACANChannel = "", Frequency = "113.90", FanMarkerType = "", FanMarkerBearing = "",
                ProtectedFreqAltitude = "", WeatherPhoneNumber = "", FssIdent = "", FssName = "", FssHours = "",
            };
            n.LocationID = n.Location.GetUniqueID();
            return n;
        }

        /// <summary>
        /// VORs written with the program's data-file writer: three on a line north to south over the flat ground east of
        /// the ridge, and three on a line north to south across the ridge.
        /// </summary>
        static void WriteNavaids()
        {
            var folder = Directory.CreateTempSubdirectory("plnav").FullName;
            NavDB.NavaidInfo.DataFile = DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>.CreateFromData(Path.Combine(folder, "Navaids2.DB"),
                new NavDB.NavaidInfo.Header.Serializer(), NavDB.NavaidInfo.DataFileFormatVersion, null,
                new List<NavDB.NavaidInfo> { _Navaid("ALF", 38.08, -121.7), _Navaid("BRV", 37.56, -121.7), _Navaid("CHL", 37.04, -121.7),
                    _Navaid("RNO", 38.08, -122.12), _Navaid("RMD", 37.56, -122.12), _Navaid("RSO", 37.04, -122.12) }, false);
        }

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

        // Job 24: the profile ahead of the aircraft (the vertical-profile form's renderer) draws the ridge ahead, higher than
        // the aircraft, in the critical colour, and the ground before it, well below, in the safe colour.
        [Fact]
        public void ProfileAheadDrawsTheRidgeAboveTheAircraftInTheCriticalColour()
        {
            Setup();
            // The sample's terrain (Servers --sample): sea-level ground and a 6000 ft ridge running east-west, in place of
            // the terrain above while this test runs.
            var maps = (ElevationMap[])typeof(ElevationService).GetField("_mapArray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ElevationService.Instance);
            void ReloadMaps()
            {
                for (int level = 0; level < maps.Length; level++)
                {
                    maps[level]?.Disable();
                    maps[level] = null;
                    ElevationMap.DoesDataFileExist(level, false, false);
                }
                ElevationService.Instance.ResetMaps();
            }
            ReloadMaps();
            Servers.SampleGeography.WriteElevations(ElevationMap.DataFolder);
            ReloadMaps();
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
                for (int level = 0; level < maps.Length; level++)
                    File.Delete(ElevationMap.DataFolder + ElevationMap.GetSavedFilename(level, false));
                ReloadMaps();
            }
        }
    }
}
