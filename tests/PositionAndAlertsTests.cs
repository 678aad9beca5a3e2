using System;
using System.IO;
using System.Text;
using lorriRo.Sketching;
using Xunit;

namespace lorriRo.Tests
{
    public class PositionAndAlertsTests
    {
        // The classic RMC example sentence and its published checksum.
        const string Rmc = "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W";

        [Fact]
        public void NmeaChecksumIsTheXorBetweenDollarAndStar()
        {
            Assert.Equal("6A", NMEAHelper.GetChecksum(new StringBuilder(Rmc)));
            // A star ends the summed part, so a sentence that already carries one sums the same.
            Assert.Equal("6A", NMEAHelper.GetChecksum(new StringBuilder(Rmc + "*6A")));
        }

        [Fact]
        public void NmeaTimeAndDateGiveUtcWithTheRightCentury()
        {
            Assert.Equal(new DateTime(1994, 3, 23, 12, 35, 19, DateTimeKind.Utc), NMEAHelper.DateTimeFromNMEA("123519", "230394"));
            Assert.Equal(new DateTime(2024, 7, 1, 8, 5, 2, 500, DateTimeKind.Utc), NMEAHelper.DateTimeFromNMEA("080502.50", "010724"));
        }

        static string Signed(string body) => body + "*" + NMEAHelper.GetChecksum(new StringBuilder(body));

        static GPS NewGps()
        {
            var gps = new GPS();
            gps.Initialize();
            return gps;
        }

        [Fact]
        public void NmeaSentencesMoveTheOwnShip()
        {
            var gps = NewGps();
            Coordinate reported = Coordinate.Null;
            gps.LocationChanged += c => reported = c;

            gps.Parse(Signed("$GPGGA,123519,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,"), false, "test");
            gps.Parse(Rmc + "*6A", false, "test");

            Assert.True(gps.HasFix);
            Assert.Equal(48.1173, gps.Location.Latitude.Degrees, 4);
            Assert.Equal(11.5167, gps.Location.Longitude.Degrees, 4);
            Assert.True(reported.IsEqualTo(gps.Location));
            Assert.Equal(22, gps.Speed.Value.Knots);
            Assert.Equal(84, gps.Course.Value.Degrees);
            Assert.Equal(1789, gps.Altitude.Value.Feet);   // 545.4 m
            Assert.True(gps.HasWaasLock);                   // GGA quality 2
        }

        [Fact]
        public void NmeaSentencesThatCannotBeTrustedChangeNothingOrDropTheFix()
        {
            var gps = NewGps();
            gps.Parse(Rmc + "*6A", false, "test");
            var before = gps.Location;

            gps.Parse("$GPRMC,123520,A,4907.038,N,01131.000,E,022.4,084.4,230394,003.1,W*00", false, "test");
            Assert.True(gps.Location.IsEqualTo(before));

            gps.Parse(Signed("$GPRMC,123521,V,,,,,,,230394,,"), false, "test");
            Assert.False(gps.HasFix);
            Assert.True(gps.SignalProblem);
        }

        // A platform fix off the earth's grid after a real one is no position: the ownship stays at the real fix.
        [Fact]
        public void PlatformFixOffTheGridKeepsTheLastRealFix()
        {
            var gps = NewGps();
            CurrentState.Gps ??= gps;
            var handler = new Application.LocationsHandler { _EarliestTimeForStandardPositionUpdate = Time.ApplicationTime };
            handler.ProcessLocationChanged(new Android.Locations.Location("gps") { Latitude = 37.46, Longitude = -122.12 });
            handler.ProcessLocationChanged(new Android.Locations.Location("gps") { Latitude = 95, Longitude = -122.12 });
            Assert.Equal(37.46, gps.Location.Latitude.Degrees, 4);
        }

        [Fact]
        public void GsaDilutionGivesTheSignalBarsUnlessIgnored()
        {
            var gps = NewGps();
            gps.Parse(Rmc + "*6A", false, "test");

            gps.Parse(Signed("$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,12.0,2.1"), true, "test");
            Assert.Equal(3, gps.SignalBars);                // ignored: a fix without accuracy

            gps.Parse(Signed("$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,12.0,2.1"), false, "test");
            Assert.Equal(1, gps.SignalBars);
            Assert.True(gps.SignalProblem);

            gps.Parse(Signed("$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1"), false, "test");
            Assert.Equal(4, gps.SignalBars);
            Assert.False(gps.SignalProblem);
        }

        [Fact]
        public void RecordedTrackSavesToTheTrailFolderAndReadsBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "trails" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var gps = NewGps();
                gps.LogFolder = dir;
                var start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

                for (int i = 0; i < 5; i++)
                {
                    Time.UtcNow = start.AddSeconds(2 * i);
                    gps.RegisterUpdate(Coordinate.FromDegrees(47.0 + i * 0.01, -122.0), Altitude.FromFeet(1000 + 100 * i),
                        Speed.FromKnots(100), Angle.FromDegrees(i < 3 ? 0 : 90), false, "test");
                }

                var files = GPS.Track.GetSortedLogFileList();
                Assert.Single(files);
                Assert.StartsWith("20240501100000", Path.GetFileName(files[0]));

                var points = new GPS.Track().LoadFlightLog(files[0]);
                Assert.Equal(5, points.Count);
                Assert.Equal(47.04, points[4].Location.Latitude.Degrees, 5);
                Assert.Equal(1400, points[4].Altitude.Feet, 1.0);
                Assert.Equal(8000, points[4].MsecOffset);
                Assert.Equal(start.AddSeconds(8), points[4].GetTime(start));

                // The past-flights list reads the trail's first and last RMC times and shows the flight time.
                var appendFlightTime = (Func<lorriRo.Forms.PastFlightsListForm, lorriRo.Forms.PastFlightsListForm.ListItem, string, string>)Delegate.CreateDelegate(
                    typeof(Func<lorriRo.Forms.PastFlightsListForm, lorriRo.Forms.PastFlightsListForm.ListItem, string, string>),
                    typeof(lorriRo.Forms.PastFlightsListForm).GetMethod("_AppendFlightTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));
                var shown = appendFlightTime(null, new lorriRo.Forms.PastFlightsListForm.ListItem(files[0], "May 01 (1 KB)\n  x"), "May 01 (1 KB)\n  x");
                Assert.Matches(@"^May 01 \(1 KB\) \[0:0[0-8]m\]\n  x$", shown);   // it reads the end time in the file's last 300 bytes

                // The drawn trail keeps the first point and the turn only.
                Assert.Equal(2, gps.ActiveTrack.OptimizedPoints.Count);
            }
            finally
            {
                Time.UtcNow = DateTime.UtcNow;      // the program's clock back to now for the tests after this one
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ParkedAircraftRecordsNothing()
        {
            var gps = NewGps();
            gps.LogFolder = null;
            gps.RegisterUpdate(Coordinate.FromDegrees(47, -122), Altitude.FromFeet(500), Speed.FromKnots(2), Angle.Zero, false, "test");
            Assert.Empty(gps.ActiveTrack.OptimizedPoints);
        }

        [Fact]
        public void PlaybackMovesTheOwnShipAlongThePointsAndStopsAtTheEnd()
        {
            var gps = NewGps();
            var points = new System.Collections.Generic.List<GPS.TrackPoint>
            {
                new GPS.TrackPoint { Location = Coordinate.FromDegrees(35.0, -97.0), Altitude = Altitude.FromFeet(3000), Speed = Speed.FromKnots(120), Course = Angle.Zero, MsecOffset = 0 },
                new GPS.TrackPoint { Location = Coordinate.FromDegrees(35.1, -97.0), Altitude = Altitude.FromFeet(4000), Speed = Speed.FromKnots(120), Course = Angle.Zero, MsecOffset = 10000 },
            };
            string shown = null;
            gps.Playback.TextSetter = s => shown = s;
            gps.Playback.Start(points, true);
            gps.Playback.SpeedScalar = new IntegerFloats.Scalar4 { Value = 100 };

            System.Threading.Thread.Sleep(40);
            gps.Playback.Update();
            Assert.True(gps.Playback.IsActive);
            Assert.InRange(gps.Location.Latitude.Degrees, 35.0001, 35.0999);
            Assert.Equal("100x", shown);

            System.Threading.Thread.Sleep(150);
            gps.Playback.Update();
            Assert.False(gps.Playback.IsActive);
            Assert.Equal(35.1, gps.Location.Latitude.Degrees, 4);
        }

        [Fact]
        public void EraseStepHidesStrokesAndUndoRedoFlipThem()
        {
            var stroke = new SketchCommand_Lines();
            var erase = new SketchCommand_Erase();
            erase.AddEraseCommand(stroke);

            erase.OnRedo();
            Assert.True(stroke.IsErased);
            Assert.False(((ISketchCommand)stroke).ShouldBeSerialized);

            erase.OnUndo();
            Assert.False(stroke.IsErased);
            Assert.True(((ISketchCommand)stroke).ShouldBeSerialized);
        }

        [Fact]
        public void AlertSeverityChoosesSoundAndPopUpAndInhibitionSilences()
        {
            var alert = new lorriRo.Alerting.AirspeedAlert();

            alert.Priority = new lorriRo.Alerting.AlertPriority(lorriRo.Alerting.AlertSeverity.Critical);
            Assert.Equal(lorriRo.Alerting.AlertSoundResponse.Squawk, alert.GetSoundResponse);
            Assert.Equal(lorriRo.Alerting.WarningMode.PopUp, alert.GetVisualResponse);

            alert.Priority = new lorriRo.Alerting.AlertPriority(lorriRo.Alerting.AlertSeverity.Inform);
            Assert.Equal(lorriRo.Alerting.AlertSoundResponse.Ding, alert.GetSoundResponse);
            Assert.Equal(lorriRo.Alerting.WarningMode.ShowButton, alert.GetVisualResponse);

            // The strongest response of all alerts wins.
            var sound = lorriRo.Alerting.AlertSoundResponse.Squawk;
            var visual = lorriRo.Alerting.WarningMode.Disabled;
            alert.UpdateResponse(ref sound, ref visual);
            Assert.Equal(lorriRo.Alerting.AlertSoundResponse.Squawk, sound);

            // Inhibited at this level: silent until it escalates past it.
            alert.InhibitionExpiration = Time.FromSeconds(60);
            Assert.Equal(lorriRo.Alerting.AlertSoundResponse.Silent, alert.GetSoundResponse);
            alert.Priority = new lorriRo.Alerting.AlertPriority(lorriRo.Alerting.AlertSeverity.Critical);
            Assert.Equal(lorriRo.Alerting.AlertSoundResponse.Squawk, alert.GetSoundResponse);
        }

        // The alert settings of the takeoff-low phase as the baseline makes them (terrain alerts off, no terrain thresholds)
        // write to the binary settings form and read back.
        [Fact]
        public void NewTakeoffLowAlertSettingsWriteAndReadBackInBinary()
        {
            lorriRo.Alerting.AlertSettings settings = null;
            lorriRo.Alerting.AlertSettings.EnsureComplete(ref settings, lorriRo.Alerting.BaselineMode.Moderate, FlightPhase.Takeoff_Low);
            var stream = new MemoryStream();
            settings.Serialize(new BinaryWriter(stream));
            stream.Position = 0;
            var back = lorriRo.Alerting.AlertSettings.Deserialize(new BinaryReader(stream));
            Assert.False(back.Terrain.IsEnabled);
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void AlertThatComesBackAfterGoingStaleWaitsTheActivationDelayAgain()
        {
            var uiBefore = UI.Instance;
            var timeBefore = lorriRo.Alerting.Alert.CurrentTime;
            if (uiBefore == null)   // OnStale repaints the alerts form through UI.Instance
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(UI)));
            try
            {
                var alert = new lorriRo.Alerting.AirspeedAlert();
                var delay = Time.FromSeconds(3);
                lorriRo.Alerting.Alert.CurrentTime = Time.FromSeconds(100);
                Assert.False(alert.OnActive(delay));
                lorriRo.Alerting.Alert.CurrentTime = Time.FromSeconds(103);
                Assert.True(alert.OnActive(delay));

                lorriRo.Alerting.Alert.CurrentTime = Time.FromSeconds(110);
                alert.OnStale();
                // The stale alert stays listed until the drop timeout, counted from going stale.
                Assert.Equal(110000, alert.LastActiveTime.Milliseconds);

                // Back 10 s later: it must persist for the delay again before it is active.
                lorriRo.Alerting.Alert.CurrentTime = Time.FromSeconds(120);
                Assert.False(alert.OnActive(delay));
                Assert.False(alert.IsActive);
                lorriRo.Alerting.Alert.CurrentTime = Time.FromSeconds(123);
                Assert.True(alert.OnActive(delay));
            }
            finally
            {
                lorriRo.Alerting.Alert.CurrentTime = timeBefore;
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, uiBefore);
            }
        }

        // The log of a start on a fresh device, its GPS at gps while Back closes the first-run prompts and the licence
        // refusals, then the steps after.
        static string _LogOfAFlightFromTheStart(string name, string gps, params string[] after)
        {
            string host = TestSetup.Host, work = TestSetup.NewWork(name);
            try
            {
                StartTests.FirstStart(host, work);
                var steps = new List<string> { "--gps", gps, "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(after);
                return StartTests.Start(host, work, steps.ToArray());
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void TerrainCalloutPlaysAllItsClipsFromTheShippedSoundsAndRepeats()
        {
            // Far from the ridge while Back closes the first-run prompts (it would close the alerts form too), then 0.4 NM
            // south of it at 3000 ft, heading at it: the Critical terrain alert opens the form, whose paint asks for "Terrain, Terrain".
            string log = _LogOfAFlightFromTheStart("callout", "37.2,-122.9,2500,90,120", "--gps", "37.52,-122.12,3000,0,100", "--wait", "35000");

            // The program's own tick plays the callout's clips to its end, so it plays again after its 10 s repeat.
            Assert.True(log.Split("executing: TerrainTerrain").Length > 2, "the terrain callout did not play again");
            // Its clips play (Resources/Sounds/AudioCallouts/Terrain.wav found).
            Assert.DoesNotContain("Sound file not found", log);
        }

        [Fact]
        public void NewWarningAlertOpensTheAlertsFormAndChimes()
        {
            // 0.5 NM south of the sample's tall tower on the ridge, 6600 ft, heading at it: its obstruction alert is a Warning.
            string log = _LogOfAFlightFromTheStart("popup", "37.532,-122.08,6600,0,100", "--wait", "8000");

            Assert.Contains("=> Alert<Obstruction, Warning", log);
            Assert.Contains("Showing Alerts Form: New Alert or Update", log);
            Assert.Contains("AlertSounds.PlayNextSound() executing: NewAlert", log);
        }
    }
}
