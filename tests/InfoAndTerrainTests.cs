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
    /// <summary>Airport information (job 6), the map popup's diagram and the airport images (jobs 7, 2); terrain and glide range (job 22).</summary>
    public class InfoAndTerrainTests
    {
        static void Setup()
        {
            TestSetup.StartApp();
            CurrentState.FlightPlan ??= new FlightPlan();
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
                TestSetup.OnUiThread(() =>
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

        // Job 6: an FBO's detail screen shows the fuels it prices and no row for a fuel it does not offer.
        [Fact]
        public void FboDetailShowsOnlyTheFuelsItPrices()
        {
            Setup();
            var fbo = new FBO.Info { AirportID = "PAO", FBOCompanyName = "Palo Alto Self Serve", FBOManager = "", FBOPhoneNumber = "650-555-0145",
                Prices = new FBO.FuelPrice { TypesAvailable = FBO.FuelType.Self100LL, Self100LL = 699 } };
            ViewFBOForm form = null;
            TestSetup.OnUiThread(() => form = new ViewFBOForm(CurrentState.AppForm, fbo, default(Airport.Header)));

            var rows = form.MainScrollPanel.DrawnControls.Select(c => c.Text).ToList();
            Assert.Equal("$6.99", rows[rows.IndexOf("100LL(Self)") + 1]);
            Assert.DoesNotContain("8087(Self)", rows);
        }

        // Jobs 7 and 2, from the start as stubs/Host runs it: a tap on PAO on the map opens the popup, whose View Diagram
        // opens PAO's streamed diagram; zoomed in on PAO, the airport images layer streams PAO's RealView image and draws it.
        [Fact]
        public void FromTheStartThePopupOpensPaoDiagramAndZoomedInPaoRealViewDraws()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("realview");
            try
            {
                StartTests.Start(host, work, new[] { "--wait", "8000" });
                // The first-run prompts (VFR only), Back past the licence server's refusals and the other dialogs, Text Search
                // "PAO", its information's Show on Map; a tap on PAO, View Diagram; Back, a pinch out on PAO.
                var steps = TestSetup.FirstRunToMap();
                steps.AddRange(ChartsTests.SearchPao);
                steps.AddRange(new[] { "--tap", "1090,249", "--wait", "6000",
                    "--tap", "640,390", "--wait", "2500", "--tap", "1150,203", "--wait", "8000", "--shot", "diagram.png", "--key", "Back", "--wait", "2000",
                    "--key", "Back", "--wait", "1500", "--pinch", "600,400,680,400,300,400,980,400", "--wait", "8000", "--shot", "realview.png" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("FORM SHOWN!: Form[ContextOptionsForm", log);
                Assert.Contains("LoadChartImage(): False, False, pao_apd_n_00375ad_airport diagram.pdf", log);
                using (var diagram = SkiaSharp.SKBitmap.Decode(Path.Combine(work, "diagram.png")))
                    Assert.True(diagram.Pixels.Count(c => c.Red > 250 && c.Green > 250 && c.Blue > 250) > diagram.Pixels.Length / 5, "no diagram shown");

                Assert.Contains("RealView Image Prepared: PAO, 1024x1024, I_CA-PAO.dat", log);
                Assert.DoesNotContain(log.Split('\n'), l => l.Contains("realviews/") && l.Contains("failed"));
                // The picture's grass around PAO (the centre).
                using (var shot = SkiaSharp.SKBitmap.Decode(Path.Combine(work, "realview.png")))
                    Assert.True(shot.Pixels.Count(c => Math.Abs(c.Red - 0x6E) < 10 && Math.Abs(c.Green - 0x8C) < 10 && Math.Abs(c.Blue - 0x50) < 10) > shot.Pixels.Length / 20, "no RealView drawn");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // Job 22: a 16-bit terrain sector's row for the risk analysis keeps a stored elevation below sea level, as the
        // sector's own lookup gives it.
        [Fact]
        public unsafe void SixteenBitSectorRowForTheRiskAnalysisKeepsAnElevationBelowSeaLevel()
        {
            var samples = new short[16, 16];
            samples[0, 0] = -100;
            var bytes = new byte[ElevationSector.Sector_16_Bits.ByteCount];
            int offset = 0;
            var sector = new ElevationSector.Sector_16_Bits(0, 0, Altitude.FromFeet(-100), Altitude.Zero, samples, bytes, ref offset);
            var row = new short[2];
            fixed (short* start = row)
            {
                short* next = start;
                sector.GetElevationRowP2000(0, 0, 2, bytes, ref next);
            }
            Assert.Equal(sector.GetElevation(0, 0, bytes), row[0]);
            Assert.Equal(new short[] { -100, 0 }, row);
        }

        // Job 22: as the map draws, terrain loaded past the cleaning threshold is let go sooner (regions unused for over a
        // minute), not only once they are five minutes old.
        [Fact]
        public void TerrainLoadedPastTheCleaningThresholdIsLetGoAfterAMinute()
        {
            Setup();
            TestSetup.WriteTerrain();
            var service = ElevationService.Instance;
            var saved = (Time.ApplicationTime, service.AggressiveThresholdKB, service.AdjustedAggressiveThresholdBytes);
            try
            {
                var start = saved.ApplicationTime + Time.FromSeconds(10);          // past the gap after any earlier cleaning
                Time.ApplicationTime = start;
                service.AggressiveThresholdKB = ByteCount.FromKB(1);
                service.AdjustedAggressiveThresholdBytes = null;
                var coord = Coordinate.FromDegrees(Servers.SampleGeography.CentreLat, Servers.SampleGeography.CentreLon);
                Assert.Equal(6000, service.GetElevation(0, false, coord).Feet);     // the ridge's region is loaded
                Time.ApplicationTime = start + Time.FromSeconds(120);               // two minutes on
                service.CleanCaches();
                Assert.Equal(0, service.TotalBytesLoaded.Bytes);
            }
            finally
            {
                (Time.ApplicationTime, service.AggressiveThresholdKB, service.AdjustedAggressiveThresholdBytes) = saved;
                TestSetup.RemoveTerrain();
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
