using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using lorriRo.Application;
using lorriRo.SerialDevices;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>One short test for each job no other test file reaches, through the program's own code.</summary>
    [Collection("ApplicationTime")]    // the timer test and the layer-lock test both move the program's clock
    public class JobsTests
    {
        static string TempDir(string name) => Directory.CreateTempSubdirectory(name).FullName + Path.DirectorySeparatorChar;

        static void EnsurePlatformAndSettings()
        {
            if (Platform.Instance == null)
                Platform.Instance = new lorriRo.Platforms.Platform_Droid();
            CurrentState.Settings ??= new Settings();
        }

        // Job 26: an AHRS on a serial port is recognised by its text, then its data sets pitch and roll.
        [Fact]
        public void AhrsLineIsRecognisedAndSetsPitchAndRoll()
        {
            EnsurePlatformAndSettings();
            CurrentState.Settings.AHRSRollAlertThreshold = 1000;    // alerts off: only the attitude is looked at
            CurrentState.Settings.AHRSPitchAlertThreshold = 1000;
            var gyro = new GyroController();
            var rule = (GenericSerialPortRule)gyro.GetRules().Single();
            Assert.False(rule.CanHandle(new SerialPortSample(Encoding.ASCII.GetBytes("$GPGGA,1,2,3"), null)));
            Assert.True(rule.CanHandle(new SerialPortSample(Encoding.ASCII.GetBytes("RPYL,-123,45,0,"), null)));
            Assert.Equal("LEVIL AHRS", gyro.ToString());

            gyro.LevilAhrsReceived(Encoding.ASCII.GetBytes("RPYL,-300,105,0,"));
            Assert.Equal(30, gyro.Roll);      // roll is sent negated, in tenths
            Assert.Equal(10, gyro.Pitch);

            // Trim is added, and pitch past vertical folds back.
            CurrentState.Settings.PitchAdjustment = 90;
            gyro.LevilAhrsReceived(Encoding.ASCII.GetBytes("RPYL,0,50,0,"));
            Assert.Equal(85, gyro.Pitch);
            CurrentState.Settings.PitchAdjustment = 0;
        }

        // Job 28: timers count down, expire, and survive a save/load of their settings string.
        [Fact]
        public void CountDownTimerExpiresAndItsSettingsReload()
        {
            TestSetup.StartApp();       // the expiry chime makes the alert sounds from the start's sounds folder
            if (Alerting.TerrainAlert.Updater.Instance == null)
                new Alerting.TerrainAlert.Updater(null, null);    // the expiry chime asks whether terrain callouts are inhibited
            var timer = new iTimer("Tank", 2) { RestartMode = iTimer._RestartMode.RunOnce };
            iTimer.Timers.Add(timer);
            try
            {
                Assert.Equal("0:02", timer.DisplayText);
                iTimer.UpdateAll();             // an update now: the next one counts from it, not from an earlier test's last tick
                timer.Start();
                Time.ApplicationTime += Time.FromSeconds(1);
                iTimer.UpdateAll();             // one second later
                Assert.Equal(1, timer.SecondsRemaining);
                Assert.True(timer.IsRunning);
                Time.ApplicationTime += Time.FromSeconds(1);
                iTimer.UpdateAll();
                Assert.True(timer.IsExpired);
                timer.OnExpirationAcknowledged();
                Assert.True(timer.IsPaused);    // runs once: stays stopped after the pilot acknowledges

                bool savingWas = Settings.IsSavingDisabled;
                Settings.IsSavingDisabled = true;
                iTimer.OnTimerChanged();
                Settings.IsSavingDisabled = savingWas;
                Assert.EndsWith("~Tank|2|0|0|False", iTimer.SerializedTimers);
                iTimer.LoadTimers();
                var back = iTimer.Timers.Last();
                Assert.Equal("Tank", back.Name);
                Assert.Equal(2, back.DurationSeconds);
                Assert.True(back.IsReset);
            }
            finally
            {
                iTimer.Timers.Clear();
            }
        }

        // Job 36: a checklist made from a sample is exported as text and imported back with its nesting.
        [Fact]
        public void SampleChecklistExportsAndImportsWithItsGroups()
        {
            Constants.ChecklistDir ??= TempDir("checklists");
            var list = Checklist.Templates.CreateNamedTemplate(Checklist.Templates.EmergencyName, "Emerg");
            string path = TempDir("checklist") + "Emerg.txt";
            Assert.True(list.ExportToFile(path));

            var back = Checklist.ImportFromFile(path);
            Assert.Equal("Emerg", back.Name);
            Assert.Equal(list.Groups.Select(g => g.Name), back.Groups.Select(g => g.Name));
            var sub = back.Groups[0].EnumerateItems().OfType<Checklist.Group>().First();
            Assert.Equal("IF ENGINE STARTS", sub.Name);
            Assert.Equal(1, sub.NestedLevel);
            Assert.Equal(new[] { "Throttle: 1800 RPM", "Engine: SHUTDOWN", "Engine: INSPECT" },
                sub.EnumerateItems().Cast<Checklist.Item>().Select(i => i.Text));

            // An item before any group header cannot be placed: the import fails.
            Assert.Null(Checklist.Import(new StringReader("Mixture: RICH\n> Group\n"), "bad"));
        }

        // Job 36: the checklist form's relayout (after a check, expand or collapse) puts back its title-row and bottom buttons.
        static List<string> ChecklistButtonsAfterTwoRelayouts()
        {
            TestSetup.StartApp();
            Constants.ChecklistDir ??= TempDir("checklists");
            Forms.ChecklistForm form = null;
            TestSetup.OnUiThread(() =>
            {
                form = new Forms.ChecklistForm(null, Checklist.Templates.CreateNamedTemplate(Checklist.Templates.EmergencyName, "Relayout"), false);
                var relayout = typeof(Forms.ChecklistForm).GetMethod("_RedoLayout", BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes);
                relayout.Invoke(form, null);
                relayout.Invoke(form, null);
            });
            return form.DrawnPanel.DrawnControls.OfType<Controls.iButton>().Select(b => b.Text).ToList();
        }

        [Fact]
        public void ChecklistRelayoutLeavesOneTitleRow() => Assert.Single(ChecklistButtonsAfterTwoRelayouts(), t => t == "OPTIONS");

        [Fact]
        public void ChecklistRelayoutLeavesOneRowOfBottomButtons() => Assert.Single(ChecklistButtonsAfterTwoRelayouts(), t => t == "Close");

        // Job 37: the preset's loading gives take-off weight and CG, checked against the envelope.
        [Fact]
        public void WeightAndBalanceSumsMomentsAndChecksTheEnvelope()
        {
            var wb = WBProfile.Presets.CreateNamedPreset(null, WBProfile.PIPER_PA_28_161);
            wb.ProcessLimits();
            wb.UpdateResults();
            var tow = wb.Results.TowResult;
            Assert.Equal(1520 + 175, tow.Weight);    // empty aircraft plus the front-seat pilot; no fuel without an aircraft
            Assert.Equal((1520 * 85.4f + 175 * 80.5f) / 1695, tow.Arm, 3);
            Assert.True(wb.IsCgWeightSafe(tow.Arm, tow.Weight, out _));

            // Too heavy for the envelope, then too far aft.
            Assert.False(wb.IsCgWeightSafe(88f, 2600, out int max));
            Assert.Equal(2450, max);
            Assert.False(wb.IsCgWeightSafe(95f, 2000, out _));
        }

        // Job 37: a CG limit whose arm does not parse is not taken as edited: the keypad stays open for another try.
        [Fact]
        public void MomentKeypadStaysOpenWhenTheArmDoesNotParse()
        {
            TestSetup.StartApp();
            var moment = new WBProfile.Moment(2000, 85f);
            Forms.WBProfileMomentForm form = null;
            TestSetup.OnUiThread(() =>
            {
                var f = form = (Forms.WBProfileMomentForm)typeof(Forms.WBProfileMomentForm).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
                    .Invoke(new object[] { null, null, moment, false, false });
                T Field<T>(string name) => (T)typeof(Forms.WBProfileMomentForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Field<Controls.iTextBox>("_tbWeight").Text = "2100";
                Field<Controls.iTextBox>("_tbArmCG").Text = "";
                Field<Controls.iButton>("BtnDone").Text = "Done";
                typeof(Forms.WBProfileMomentForm).GetMethod("BtnDone_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { null, System.Drawing.Point.Empty });
            });
            Assert.False(form._wasClosed);
            Assert.Equal(2000, moment.Weight);
        }

        // Job 38: an aircraft profile saves to the profile folder and loads back by name, with its W&B.
        [Fact]
        public void AircraftProfileSavesAndLoadsBackByName()
        {
            Constants.AircraftProfileDir ??= TempDir("aircraft");
            var acp = new AircraftProfile
            {
                AircraftID = "N4821K",
                AircraftDescription = new FlightPlan.AircraftType.Info("P28A|Cherokee|Piper|L/P"),
                CruiseSpeedKnots = 112,
                GlideRatio = 9.5,
            };
            acp.WBProfile = WBProfile.Presets.CreateNamedPreset(acp, WBProfile.PIPER_PA_28_161);
            Assert.True(acp.Save());

            var back = AircraftProfile.GetByName(acp.Name);
            Assert.NotNull(back);
            Assert.Equal("N4821K", back.AircraftID);
            Assert.Equal("P28A", back.AircraftDescription.ICAOCode);
            Assert.Equal(112, back.CruiseSpeedKnots);
            Assert.Equal(9.5, back.GlideRatio);
            Assert.Equal(acp.WBProfile.Stations.Select(s => s.Name), back.WBProfile.Stations.Select(s => s.Name));
            acp.Delete();
            Assert.Null(AircraftProfile.GetByName(acp.Name));
        }

        // Job 40: custom waypoints are imported from a KML file into a group and saved with it.
        [Fact]
        public void KmlPlacemarksBecomeCustomWaypointsOfTheGroup()
        {
            EnsurePlatformAndSettings();
            Data.CustomLocation.FolderPath ??= TempDir("cwp");
            string kml = Data.CustomLocation.FolderPath + "Strips.kml";
            File.WriteAllText(kml, "<?xml version=\"1.0\"?><kml><Document>" +
                "<Placemark><name>Farm Strip</name><description>grass</description>" +
                "<Point><coordinates>-121.25,37.125,0</coordinates></Point></Placemark>" +
                "<Placemark><name>Lake</name><Point><coordinates>-120.5,38.5</coordinates></Point></Placemark>" +
                "<Placemark><name>Broken</name><Point></Point></Placemark>" +
                "</Document></kml>");
            var group = new Data.CustomLocation.Group("Strips");
            new Data.CustomLocation.KmlImporter().Parse(group, kml);

            Assert.Equal(new[] { "Farm Strip", "Lake" }, group.Locations.Select(l => l.Name));
            Assert.Equal(Coordinate.FromDegrees(37.125, -121.25), group.Locations[0].Location);   // KML gives longitude first
            Assert.Equal("grass", group.Locations[0].Description);

            var back = new Data.CustomLocation.Group("Strips");
            Assert.True(back.Load());
            Assert.Equal(group.Locations.Select(l => l.Location), back.Locations.Select(l => l.Location));
        }

        // Job 40: a renamed group keeps its waypoints, so their later edits are saved to it.
        [Fact]
        public void RenamedCustomWaypointGroupStillOwnsItsWaypoints()
        {
            TestSetup.StartApp();       // the groups' controller loads the waypoint icons and fonts
            Data.CustomLocation.FolderPath ??= TempDir("cwp");
            string kml = Data.CustomLocation.FolderPath + "Barns.kml";
            File.WriteAllText(kml, "<?xml version=\"1.0\"?><kml><Document>" +
                "<Placemark><name>Red Barn</name><Point><coordinates>-121.5,37.25,0</coordinates></Point></Placemark>" +
                "</Document></kml>");
            var group = Data.CustomLocation.Controller.Instance.AddGroup("Barns");
            new Data.CustomLocation.KmlImporter().Parse(group, kml);

            group.Name = "Old Barns";
            Assert.Same(group, group.Locations[0].GetGroup());
        }

        // Job 42: user files are not uploaded for an account without a valid licence.
        [Fact]
        public void DeviceSyncRefusesWithoutAValidLicence()
        {
            EnsurePlatformAndSettings();
            Assert.False(Updating.DeviceSynch.UploadFoldersToServer(true, false, true, out int count,
                Updating.DeviceSynch.ServerPath.Main));
            Assert.Equal(0, count);
            Assert.True(Updating.DeviceSynch.IsAutoSynchDisabled);
        }

        // Job 45: settings are saved to the user folder and read back.
        [Fact]
        public void SettingsSaveAndLoadBack()
        {
            EnsurePlatformAndSettings();
            Constants.UserDir ??= TempDir("user");
            // The start makes the user folder before the settings are read or saved (Constants), and Save
            // writes to the path it first took from it; without the folder the save fails and is only logged.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Settings.FilePath)));
            Settings loaded = null;
            var worker = new System.Threading.Thread(() =>
            {
                var saved = CurrentState.MainThread;
                CurrentState.MainThread = System.Threading.Thread.CurrentThread;   // Save runs on the program's main thread only
                try
                {
                    var s = new Settings { ShowFlightTrails = false, AutoTaxiExitZoom = 7 };
                    s.Save();
                    loaded = Settings.Load();
                }
                finally { CurrentState.MainThread = saved; }
            });
            worker.Start();
            worker.Join();
            Assert.True(File.Exists(Settings.FilePath));
            Assert.False(loaded.ShowFlightTrails);
            Assert.Equal(7, loaded.AutoTaxiExitZoom);
        }
            // Job 44: the published versions are read from the server (here on this machine) and compared with this build.
        [Fact]
        public void LatestVersionsAreReadFromTheVersionsFile()
        {
            EnsurePlatformAndSettings();
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            string prefix = "http://127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            using var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var served = System.Threading.Tasks.Task.Run(() =>
            {
                var ctx = listener.GetContext();
                var bytes = Encoding.UTF8.GetBytes("Data:2612\nMaps:7\nCharts:9\nSoftware:9001002\nBeta:0\n");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            });
            string savedUrl = Updating.UpdaterConstants.ProductionVersionsUrl;
            bool savedNet = Constants.IsNetworkCapable;
            Updating.UpdaterConstants.ProductionVersionsUrl = prefix + "CurrentProductionVersions.txt";
            Constants.IsNetworkCapable = true;
            try
            {
                var app = new AppLogic();
                // The body of the "ReadLatestVersions" thread the app starts after its what's-new check.
                typeof(AppLogic).GetMethod("_ReadLatestVersions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(app, null);
                served.Wait(5000);
                Assert.Equal(2612, app.LatestDataVersion);          // first line
                Assert.Equal(9001002, app.LatestSoftwareVersion);   // fourth line
                Assert.Equal(Constants.SoftwareVersionNumber > 9001002, app.IsBetaRelease);
            }
            finally
            {
                Updating.UpdaterConstants.ProductionVersionsUrl = savedUrl;
                Constants.IsNetworkCapable = savedNet;
            }
        }
            // Job 9: fuel prices of an airport's FBOs are packed into the price data and read back for the layer and the FBO panel.
        [Fact]
        public void FuelPricesOfEachFboArePackedAndReadBack()
        {
            var cheap = new FBO.FuelPrice { Full100LL = 689, Self100LL = 612, AdditionalDaysOld = 3 };
            var jet = new FBO.FuelPrice { FullJETA = 745 };
            var header = FBO.FuelPriceHeader.AddPriceToData(4711, new System.Collections.Generic.List<FBO.FuelPrice> { cheap, jet });

            var all = header.GetAllPrices();
            Assert.Equal(2, all.Length);
            Assert.True(all[0].IsEqualTo(cheap));
            Assert.Equal(FBO.FuelType.Full100LL | FBO.FuelType.Self100LL, all[0].TypesAvailable);
            Assert.Equal(FBO.FuelType.FullJETA, header.GetPricesByIndex(1).TypesAvailable);
            Assert.Equal("7.45", FBO.FuelPrice.FormatPrice(header.GetPricesByIndex(1).FullJETA));
            Assert.Equal("6.12", FBO.FuelPrice.FormatPrice(612));
        }
            // Job 46: a bug report carries the log of the previous run (the newest log is this run's) and the reason.
        [Fact]
        public void BugReportAttachesThePreviousRunsLog()
        {
            EnsurePlatformAndSettings();
            string saved = Log.LogFolderPath;
            Log.LogFolderPath = TempDir("logs");
            try
            {
                foreach (var name in new[] { "log_1.txt", "log_2.txt", "log_3.txt" })
                {
                    File.WriteAllText(Log.LogFolderPath + name, name);
                    System.Threading.Thread.Sleep(30);     // created one after the other, as runs are
                }
                var args = new object[] { true, "map froze", null, null, null, null };
                typeof(BugReporter).GetMethod("_PrepBugReport", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(null, args);
                Assert.Equal("log@bugreports.example", args[3]);
                Assert.Contains("Reason = map froze", (string)args[4]);
                Assert.Equal(new[] { Log.LogFolderPath + "log_2.txt" }, (System.Collections.Generic.List<string>)args[5]);
            }
            finally
            {
                Log.LogFolderPath = saved;
            }
        }
            // Job 21: a plate file name gives its airport, type and name; a plan keeps its pinned plate as a line and finds it again.
        [Fact]
        public void PlateFromItsFileNameIsKeptWithThePlanAndMatchedAgain()
        {
            var plate = new Charts.FileSet();
            plate.PopulateFromFilename(@"charts\KSFO_IAP_N_00375IL28L_ILS OR LOC RWY 28L.pdf");
            Assert.Equal("KSFO", plate.AirportCode);
            Assert.Equal(Charts.Type.Approach, plate.ChartType);
            Assert.Equal("ILS OR LOC RWY 28L", plate.NiceName);

            plate.HasGeorefInfo = true;
            plate.LastRenderedGeoArea = new GeoRectangle(Coordinate.FromDegrees(37.5, -122.5), Coordinate.FromDegrees(37.75, -122.25));
            string line = plate.ToSerializedString(null, true);
            Assert.StartsWith("PLT|KSFO|ILS OR LOC RWY 28L|Approach|geo|", line);

            var back = Charts.FileSet.FromSerializedString(null, line);
            Assert.True(Charts.FileSet.AreEquivalent(plate, back));
            Assert.Equal(plate.LastRenderedGeoArea, back.LastRenderedGeoArea);
            Assert.Null(Charts.FileSet.FromSerializedString(null, "PLT|KSFO"));   // too few fields
        }
            // Job 25: an instrument layout is written in the settings file's format and loaded back; a corrupt file is dropped.
        [Fact]
        public void InstrumentLayoutLoadsBackAndACorruptFileIsDropped()
        {
            EnsurePlatformAndSettings();
            string name = MapControls.InstrumentSettings.GetSavedFilename(isPanelMode: true, isEfisActive: false);
            Assert.StartsWith("instSettingsPanel", name);
            string path = TempDir("instr") + name;

            var layout = new MapControls.InstrumentSettings { ConfiguredScreenSize = Constants.Width + "x" + Constants.Height };
            layout.InstrumentGroups.Add(new MapControls.InstrumentGroup { Name = "Panel", InstrumentInfos = MapControls.InstrumentInfo.GetPanelInstrumentsDefaults(true) });
            using (var fs = File.Create(path))
                MapControls.InstrumentSettings.Serializer.Serialize(fs, layout);

            MapControls.InstrumentSettings loaded = null;
            MapControls.InstrumentSettings.LoadSettingsFromFile(path, true, false, ref loaded, false);
            var altimeter = loaded.GetGroup("panel").GetInstrument(MapControls.InstrumentType.Altimeter);
            Assert.Equal(layout.InstrumentGroups[0].GetInstrument(MapControls.InstrumentType.Altimeter).X, altimeter.X);
            Assert.Equal(layout.InstrumentGroups[0].InstrumentInfos.Count, loaded.InstrumentGroups[0].InstrumentInfos.Count);

            File.WriteAllText(path, "<InstrumentSettings><broken");
            MapControls.InstrumentSettings bad = null;
            Assert.Null(MapControls.InstrumentSettings.LoadSettingsFromFile(path, true, false, ref bad, false));
            Assert.False(File.Exists(path));    // the next start falls back to the defaults
        }

        // Job 25: the course tape showing 170 eases toward a real course of 190 (-170 as the GPS gives it) the short way, up through south.
        [Fact]
        public void CourseTapeEasesTheShortWayRoundThroughSouth()
        {
            TestSetup.StartApp();
            var saved = CurrentState.PersistentState.CurrentCourse;
            var tape = new MapControls.CourseTapeControl2();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var shown = typeof(MapControls.CourseTapeControl2).GetField("_currentRenderCourse", flags);
            shown.SetValue(tape, Angle.FromDegrees(170));
            try
            {
                CurrentState.PersistentState.CurrentCourse = Angle.FromDegrees(190);
                typeof(MapControls.CourseTapeControl2).GetMethod("_updateRenderTiming", flags).Invoke(tape, null);
            }
            finally
            {
                CurrentState.PersistentState.CurrentCourse = saved;
            }
            Assert.InRange(((Angle)shown.GetValue(tape)).DegreesD, 170.1, 180);
        }

        // Job 25: on a course of 200 (-160 as the GPS gives it), a target bearing 120 lies 80 degrees left, off the tape: the left edge arrow shows;
        // on a course of 185, one bearing 175 is marked on the tape.
        [Fact]
        public void CourseTapeMarksATargetAcrossSouthOnItsSide()
        {
            TestSetup.StartApp();
            CurrentState.FlightData ??= Data.FlightData.Instance;
            var saved = (CurrentState.PersistentState.CurrentCourse, CurrentState.FlightData.CurrentBearing, CurrentState.AviationMap.ImageManager);
            var manager = typeof(AviationMap).GetProperty(nameof(AviationMap.ImageManager));
            manager.SetValue(CurrentState.AviationMap, new ImageLayerManager("Panel", 500, 40, false, false));    // a screen to draw on
            SkiaSharp.SKColor[] BottomRow(int course, int bearing)
            {
                var tape = new MapControls.CourseTapeControl2 { Info = new MapControls.InstrumentInfo(MapControls.InstrumentType.NewCourseTape, 0, 0) };
                tape.Initialize("instNewCourseTape", CurrentState.AviationMap);
                CurrentState.PersistentState.CurrentCourse = Angle.FromDegrees(course);
                CurrentState.FlightData.EnsureUpdated();
                CurrentState.FlightData.CurrentBearing = Angle.FromDegrees(bearing);
                tape.IsDirty = true;
                tape.Render();
                var shot = CurrentState.AviationMap.ImageManager.MergedImage.SKBitmap;
                return Enumerable.Range(0, 500).Select(x => shot.GetPixel(x, 37)).ToArray();
            }
            SkiaSharp.SKColor Marker(string name) => SkiaSharp.SKBitmap.Decode(Constants.ImagesDir + "CourseTapeControl/" + name).GetPixel(6, 10);
            try
            {
                var row = BottomRow(200, 120);
                Assert.Equal(Marker("LeftMarker.png"), row[6]);
                Assert.NotEqual(Marker("RightMarker.png"), row[493]);
                row = BottomRow(185, 175);      // 10 degrees left, on the tape: the marker 80 px left of the centre
                Assert.Equal(Marker("BottomMarker.png"), row[170]);
            }
            finally
            {
                CurrentState.PersistentState.CurrentCourse = saved.CurrentCourse;
                CurrentState.FlightData.CurrentBearing = saved.CurrentBearing;
                manager.SetValue(CurrentState.AviationMap, saved.ImageManager);
            }
        }

        // Job 25: the vertical speed gauge's needle for a steep descent is not where it is for a steep climb.
        [Fact]
        public void VerticalSpeedGaugeTellsASteepDescentFromASteepClimb()
        {
            TestSetup.StartApp();
            var saved = (CurrentState.Aircraft.VerticalSpeed, CurrentState.AviationMap.ImageManager);
            var manager = typeof(AviationMap).GetProperty(nameof(AviationMap.ImageManager));
            manager.SetValue(CurrentState.AviationMap, new ImageLayerManager("Panel", 400, 400, false, false));    // a screen to draw on
            var gauge = MapControls.VerticalSpeedGauge.Instance;
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            gauge.InitializeControl();
            double NeedleAt(int fpm)
            {
                CurrentState.Aircraft.VerticalSpeed = VerticalSpeed.FromFPM(fpm);
                typeof(MapControls.VerticalSpeedGauge).GetMethod("OnRender", flags).Invoke(gauge, null);
                return ((MapControls.AnalogValue)typeof(MapControls.VerticalSpeedGauge).GetField("_needleAngle", flags).GetValue(gauge)).TargetValue;
            }
            try
            {
                double turn = NeedleAt(3000) - NeedleAt(-3000);
                Assert.True(Math.Abs(Math.IEEERemainder(turn, 2 * Math.PI)) > 0.1, $"the needles are {turn} radians apart");
            }
            finally
            {
                CurrentState.Aircraft.VerticalSpeed = saved.VerticalSpeed;
                manager.SetValue(CurrentState.AviationMap, saved.ImageManager);
            }
        }
            // Job 8: fly-in destinations are kept in the program's data file and found near a point by category.
        [Fact]
        public void DestinationsNearAPointAreFoundByCategory()
        {
            EnsurePlatformAndSettings();
            Constants.DestDir ??= TempDir("dest");
            var cafe = new Data.Destination { DestinationID = 11, Title = "Pie Cafe", Summary = "Pie", ReferenceAirport = "KHAF",
                GroupNameFlags = Data.Destination.Group.NameFlags.Restaurants, Location = Coordinate.FromDegrees(37.51, -122.50) };
            var golf = new Data.Destination { DestinationID = 12, Title = "Links", Summary = "18 holes", ReferenceAirport = "KHAF",
                GroupNameFlags = Data.Destination.Group.NameFlags.Golf, Location = Coordinate.FromDegrees(37.52, -122.49) };
            var far = new Data.Destination { DestinationID = 13, Title = "Far Diner", Summary = "", ReferenceAirport = "KRNO",
                GroupNameFlags = Data.Destination.Group.NameFlags.Restaurants, Location = Coordinate.FromDegrees(39.5, -119.8) };
            Data.Destination.CreateDestDFFile(1, new System.Collections.Generic.List<Data.Destination> { cafe, golf, far }, Data.Destination.MainDestDateFileIndex);

            var near = Data.Destination.Controller.Instance.FindDestinations(Coordinate.FromDegrees(37.5, -122.5), Distance.FromNauticalMiles(20), false,
                Data.Destination.Group.NameFlags.Restaurants).ToList();
            var found = Assert.Single(near);
            Assert.Equal("Pie Cafe", found.Title);
            Assert.Equal("KHAF", found.ReferenceAirport);
            Assert.Equal(11, found.DestinationID);
        }

        // Job 8: a destination read back from its data file shows its summary decoded.
        [Fact]
        public void DestinationReadBackShowsItsDecodedDescription()
        {
            EnsurePlatformAndSettings();
            var inn = new Data.Destination { DestinationID = 21, Title = "Creek Inn", Summary = "Rooms &amp; breakfast", ReferenceAirport = "KHAF",
                GroupNameFlags = Data.Destination.Group.NameFlags.Lodging, Location = Coordinate.FromDegrees(37.51, -122.50) };
            var df = Data.DataFile<Data.Destination.Header, Data.Destination>.CreateFromData(TempDir("dest") + "Destination_2.DB",
                new Data.Destination.Header.Serializer(), Data.Destination.DataFileFormatVersion, null,
                new System.Collections.Generic.List<Data.Destination> { inn }, false);

            var back = df.DeserializeItem(Assert.Single(df.Headers));
            Assert.Equal("Creek Inn", back.Title);
            Assert.Equal("Rooms & breakfast", back.Description);
        }
    }
}
