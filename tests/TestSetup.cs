using System.Reflection;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;

namespace lorriRo.Tests
{
    /// <summary>
    /// The set-up the test classes share. The program keeps its state in statics, so what the app's start sets is set once
    /// for the test process, the same whichever class comes first (StartApp); what a test puts in place for itself (the
    /// sample's terrain, navaids) it takes away or replaces. The start-driven tests run stubs/Host (Host, NewWork).
    /// </summary>
    static class TestSetup
    {
        /// <summary>stubs/Host as the build put it, in the configuration of these tests.</summary>
        internal static readonly string Host = _FindHost();

        static string _FindHost()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "Host")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            return Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "lorriRo.Host.dll");
        }

        /// <summary>A new working folder for stubs/Host, the sample's servers (Servers --sample) in its "servers" folder.</summary>
        internal static string NewWork(string name)
        {
            string work = Directory.CreateTempSubdirectory("lorriRo-" + name + "-").FullName;
            Servers.SampleData.Write(Path.Combine(work, "servers"));
            return work;
        }

        /// <summary>A second start's steps to the bare map: the first-run prompts (Welcome, VFR only, no HELO), then Back past
        /// the licence server's refusals and the other dialogs, whatever their order.</summary>
        internal static List<string> FirstRunToMap()
        {
            var steps = new List<string> { "--wait", "4000", "--tap", "640,560", "--wait", "2000", "--tap", "509,456", "--wait", "2000", "--tap", "509,628", "--wait", "8000" };
            for (int i = 0; i < 16; i++)
                steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
            return steps;
        }

        /// <summary>The plan file a start opens with --view (plan.fpl in the working folder): a direct route between two of the
        /// sample's airports (or an airport and the OAK VORTAC), in the Garmin flight plan form the program imports.</summary>
        internal static void WritePlan(string work, string from, string to)
        {
            var places = new Dictionary<string, string> { ["KPAO"] = "37.461111|-122.115", ["KSQL"] = "37.5119|-122.2495", ["KHWD"] = "37.6589|-122.1217", ["OAK"] = "37.726|-122.224" };
            string Waypoint(string id) => "<waypoint><identifier>" + id + "</identifier><type>" + (id == "OAK" ? "VOR" : "AIRPORT") + "</type><lat>" + places[id].Split('|')[0] +
                "</lat><lon>" + places[id].Split('|')[1] + "</lon><comment /></waypoint>";
            File.WriteAllText(Path.Combine(work, "plan.fpl"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<flight-plan xmlns=\"http://www8.garmin.com/xmlschemas/FlightPlan/v1\"><created>20260101T10:00:00Z</created><waypoint-table>" +
                Waypoint(from) + Waypoint(to) + "</waypoint-table><route><route-name>" + from + " TO " + to + "</route-name><flight-plan-index>1</flight-plan-index>" +
                "<route-point><waypoint-identifier>" + from + "</waypoint-identifier></route-point><route-point><waypoint-identifier>" + to +
                "</waypoint-identifier></route-point></route></flight-plan>");
        }

        /// <summary>Runs the action as the program's UI thread (the activity and the UI in place), where forms are built.</summary>
        internal static void OnUiThread(Action action)
        {
            Exception failure = null;
            var ui = new System.Threading.Thread(() =>
            {
                var savedUiThread = CurrentState.MainUIThread;
                var savedActivity = MainActivity.Instance;
                bool hadUi = UI.Instance != null;
                CurrentState.MainUIThread = System.Threading.Thread.CurrentThread;
                MainActivity.Instance ??= new _MainActivity();
                UI.Initialize();
                try { action(); }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    CurrentState.MainUIThread = savedUiThread;
                    MainActivity.Instance = savedActivity;
                    if (!hadUi)
                        typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, null);
                }
            });
            ui.Start();
            ui.Join();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>What the app's start sets up that the in-process tests reach, in this process (nothing is drawn).</summary>
        internal static void StartApp()
        {
            // The folders the app's start sets (Constants.Initialize), marked done so nothing resets them (the route's
            // elevation lookup would): the app is the test output, which carries the fonts and images, the data a temp folder.
            if (!Constants.WasInitialized)
            {
                string root = Directory.CreateTempSubdirectory("approot").FullName + "/";
                Constants.ResourcesDir ??= Path.Combine(AppContext.BaseDirectory, "Assets", "Resources") + "/";
                Constants.FontsDir = Constants.ResourcesDir + "Fonts/";
                Constants.DataDir ??= root + "data/";
                Constants.UserDir ??= root + "User/";
                Constants.AircraftProfileDir ??= root + "User/Aircraft/";
                Constants.CloudsDir ??= root + "wxdata/clouds/";
                Constants.WindsDir ??= root + "wxdata/winds/";
                Constants.WasInitialized = true;
            }
            Constants.UserDir ??= Directory.CreateTempSubdirectory("approot").FullName + "/User/";  // put back unset by a test that ran first
            Directory.CreateDirectory(Constants.UserDir);     // the start makes the user folder (settings and logs go there)
            if (Constants.FboDir == null || Constants.StaticDataDir == null)
            {
                string root = Directory.CreateTempSubdirectory("appdata").FullName + "/";
                Constants.FboDir ??= root + "wxdata/fboinfo/";      // no fuel prices downloaded
                Constants.StaticDataDir ??= root + "static/";
            }
            // The elevation folder is taken from StaticDataDir the first time it is asked for; a route in an earlier test may
            // have asked before any was set (giving a folder relative to the working directory): let it be taken again.
            if (ElevationMap.DataFolder != Constants.StaticDataDir + "Elevations/")
                typeof(ElevationMap).GetField("s_DataFolder", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Constants.ImagesDir ??= Constants.ResourcesDir + "Images/";
            Constants.UIImagesDir ??= Constants.ImagesDir + "UI/";
            Constants.SoundsDir ??= Constants.ResourcesDir + "Sounds/";     // read once, when the alert sounds are first made
            Constants.AutoInitializeDataFiles = false;
            if (Constants.Width == 0)
                Constants.SetScreenDimensions(1280, 800);     // the host's screen, as the activity sets it
            // The folders the map's cloud and wind layers give their databases when the map is set up.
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
                // The map on the host's view, as the start makes it.
                UI.Initialize();
                MainActivity._imgView ??= new SkiaSharp.Views.Android.SKGLSurfaceView(null);
                CurrentState.AviationMap = new AviationMap();
                CurrentState.AviationMap.Initialize();
                // Without a UI thread here, the UI is not left in place for other code to wait on.
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, null);
            }
            if (CurrentState.Gps == null)
            {
                var gps = new GPS();      // a GPS with no fix yet
                gps.Initialize();
                CurrentState.Gps = gps;
            }
            // The weather controller as the main module makes it (no weather downloaded).
            CurrentState.WeatherController ??= new Weather.Controller(Constants.DataDir + "metars.qtr", Constants.DataDir + "tafs2.qtr", Constants.DataDir + "winds.qtr");
            if (Licensing.License.Instance == null)
                Licensing.License.Initialize();     // this device's licence as the start loads it: none
            if (CurrentState.App == null)
            {
                CurrentState.App = new AppLogic();
                CurrentState.App.Init2();        // the aircraft state and the flight data, as at start
            }
        }

        /// <summary>VORTACs written with the program's data-file writer, as the navaid database the program reads.</summary>
        internal static void WriteNavaids(params (string Id, double Lat, double Lon)[] navaids)
        {
            var folder = Directory.CreateTempSubdirectory("navaids").FullName;
            NavDB.NavaidInfo.DataFile = DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>.CreateFromData(Path.Combine(folder, "Navaids2.DB"),
                new NavDB.NavaidInfo.Header.Serializer(), NavDB.NavaidInfo.DataFileFormatVersion, null, navaids.Select(v => _Navaid(v.Id, v.Lat, v.Lon)).ToList(), false);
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
        /// The sample's terrain (Servers --sample: sea-level ground and one 6000 ft ridge between PAO and HWD), its elevation
        /// files of every level written to the elevation folder; the maps are reloaded as a data update does once new files are in.
        /// </summary>
        internal static void WriteTerrain()
        {
            _ReloadMaps();          // the files may be open (another test's terrain)
            Servers.SampleGeography.WriteElevations(ElevationMap.DataFolder);
            _ReloadMaps();
        }

        /// <summary>Takes the terrain away again, as if none had been looked for: no elevation data is left behind for other tests.</summary>
        internal static void RemoveTerrain()
        {
            _ReloadMaps();
            if (Directory.Exists(ElevationMap.DataFolder))
                for (int level = 0; level < ElevationService.DetailLevelCount; level++)
                    File.Delete(ElevationMap.DataFolder + ElevationMap.GetSavedFilename(level, false));
            Array.Clear((Array)typeof(ElevationMap).GetField("s_DataFilesFound", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            ElevationService.Instance.ResetMaps();
        }

        /// <summary>Closes the maps of every level and lets them be looked for again.</summary>
        static void _ReloadMaps()
        {
            var maps = (ElevationMap[])typeof(ElevationService).GetField("_mapArray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ElevationService.Instance);
            for (int level = 0; level < maps.Length; level++)
            {
                maps[level]?.Disable();
                maps[level] = null;
                ElevationMap.DoesDataFileExist(level, false, false);
            }
            ElevationService.Instance.ResetMaps();
        }
    }
}
