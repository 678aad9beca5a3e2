using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.Forms;
using lorriRo.MapLayers;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>Airport information (job 6); terrain and glide range (job 22).</summary>
    public class InfoAndTerrainTests
    {
        static void Setup()
        {
            TestSetup.StartApp();
            CurrentState.FlightPlan ??= new FlightPlan();
        }

        /// <summary>Runs the action as the program's UI thread (the activity and the UI in place), where forms are built.</summary>
        static void OnUiThread(Action action)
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

        // Job 6: the airport information form lists the sample airport's runways and frequencies, offers to call a number
        // among them, and its charts button reads "View Diagram" on a device without an IFR licence.
        [Fact]
        public void AirportInfoListsRunwaysAndFrequenciesAndItsChartsButtonFollowsTheLicence()
        {
            Setup();
            string dir = Directory.CreateTempSubdirectory("itapt").FullName + "/";
            Servers.SampleData.Write(dir);
            var oldAirports = (Airport.DataFile, Airport.DataFilePath);
            try
            {
                Airport.DataFile = null;
                Airport.DataFilePath = dir + Servers.SampleData.ReleaseFolder + Servers.SampleData.GroupID + "/Airports4H.DB";
                Airport.Initialize(true);
                var pao = NavDB.Find.AirportsByText("PAO", false).Single().Airport;
                pao.MoreInfo.Communications.Add(new Airport.CommInfo { Name = "CD", Frequencies = { "PHONE 650-555-0142 (WHEN TWR CLSD)" } });

                AirportInfoDisplay form = null;
                OnUiThread(() =>
                {
                    // Built as UI.DisplayAirportInfo builds it, then laid out as showing it does.
                    form = (AirportInfoDisplay)Activator.CreateInstance(typeof(AirportInfoDisplay), BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new object[] { CurrentState.AppForm, false, pao, false }, null);
                    form.RefreshLayout(pao, true);
                    form.RefreshLayout(true);
                });

                var rows = form.MainScrollPanel.DrawnControls.Select(c => c.Text).ToList();
                string Row(string label) => rows[rows.IndexOf(label) + 1];
                Assert.Equal("13/31, 2443 x 70 ft, Unknown", Row("Rwy Summary"));
                Assert.Contains("Runway 13/31 Details", rows);
                Assert.Equal("2443 x 70 ft", Row("Size"));
                Assert.Equal(("118.600", "125.000", "135.275"), (Row("TWR"), Row("GND"), Row("ATIS")));
                Assert.Contains(form.MainScrollPanel.DrawnControls, c => c is Controls.iButton && c.Text == "Call: 650-555-0142");

                Assert.False(Licensing.License.Instance.IncludesIFR);
                var buttons = form.DrawnPanel.DrawnControls.OfType<Controls.iButton>().Select(b => b.Text).ToList();
                Assert.Contains("View Diagram", buttons);
                Assert.DoesNotContain("View Plates", buttons);
            }
            finally
            {
                (Airport.DataFile, Airport.DataFilePath) = oldAirports;
            }
        }

        // Job 22: the glide ring reaches as far as the glide carries over low ground and stops at high ground, and a place is
        // judged against the ring in its own direction (as the nearest-airports list colours them in an emergency).
        [Fact]
        public void GlideRangeStopsAtHighGroundAndEachPlaceIsJudgedInItsDirection()
        {
            Setup();
            Time.UpdateApplicationTime();
            // The sample's terrain: sea-level ground, and its 6000 ft ridge from 3 NM north of the aircraft on.
            TestSetup.WriteTerrain();
            var aircraft = Coordinate.FromDegrees(Servers.SampleGeography.RidgeSouth - 3 / 60.0, (Servers.SampleGeography.RidgeWest + Servers.SampleGeography.RidgeEast) / 2);

            var state = CurrentState.Aircraft;
            var profile = AircraftProfile.Current;
            var saved = (state.Location, state.Altitude, state.AGL, state.Course, state.Speed, profile.GlideRatio, profile.BestGlideSpeedKnots, CurrentState.Settings.ShowGlideRingOnMap);
            try
            {
                profile.GlideRatio = 10;
                profile.BestGlideSpeedKnots = 70;
                CurrentState.Settings.ShowGlideRingOnMap = true;
                state.Location = aircraft;
                state.Altitude = state.AGL = Altitude.FromFeet(3000);
                state.Course = Angle.Zero;          // heading north, towards the high ground
                state.Speed = Speed.FromKnots(70);

                // The aircraft layer as the map loads it; its glide range takes the elevation map. A map to draw on.
                new AirplaneLayer(Constants.ImagesDir + "PositionIcons/", "Airplane", new Dictionary<int, int[]> { { 10, new[] { 1 } } });
                var glide = AirplaneLayer.GlideRange.It;
                var map = new Map("GlideTest", 800, 600, null, false, false);
                map.Projection.PreCompute(10, aircraft, 800, 600, Map.PIXELS_PER_METER, 100000, Angle.Zero);
                bool ready = false;
                for (int frame = 0; frame < 4 && !ready; frame++)      // a quarter of the ring each frame
                    ready = glide.PrepareToDraw(map);
                Assert.True(ready);

                Coordinate At(double nm, int bearing) => Utilities.Geo.FindCoordinateAtDistanceAndBearing(aircraft, Distance.FromNauticalMiles(nm), Angle.FromDegrees(bearing));
                Assert.Equal(0, glide.FindLocationGlideStatus(At(2, 0)));      // short of the high ground
                Assert.NotEqual(0, glide.FindLocationGlideStatus(At(4, 0)));   // on it
                Assert.Equal(0, glide.FindLocationGlideStatus(At(4, 90)));     // as far, over low ground (a turn away)
                Assert.Equal(0, glide.FindLocationGlideStatus(At(3, 180)));    // behind: the turn back costs height
                Assert.NotEqual(0, glide.FindLocationGlideStatus(At(4, 180)));
                Assert.NotEqual(0, glide.FindLocationGlideStatus(At(8, 90)));  // beyond the glide
            }
            finally
            {
                (state.Location, state.Altitude, state.AGL, state.Course, state.Speed, profile.GlideRatio, profile.BestGlideSpeedKnots, CurrentState.Settings.ShowGlideRingOnMap) = saved;
                TestSetup.RemoveTerrain();
            }
        }
    }
}
