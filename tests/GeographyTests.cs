using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // The sample's geographic data from the start (stubs/Host, its own process; jobs 22 and 14): flying
    // at 3000 ft towards the 6000 ft ridge between PAO and HWD, Vector mode draws the ridge in the terrain
    // warning colour and a terrain alert is raised, with no exception on the glide range's or the terrain
    // layer's path, and it draws the creek (rivers layer), the bay shore (land outline), the highway (roads layer) by
    // PAO and the state line; Check
    // Airspaces on a PAO-SQL plan lists the one airspace it crosses (SQL's class D), on a HWD-OAK plan the restricted area R-2599;
    // flying low at the sample's tower on the ridge raises the obstruction alert.
    public class GeographyTests
    {
        [Fact]
        public void NearTheRidgeTheMapWarnsAndCheckAirspacesListsTheClassD()
        {
            string host = TestSetup.Host;
            string work = TestSetup.NewWork("geo");
            try
            {
                TestSetup.WritePlan(work, "KPAO", "KSQL");
                StartTests.FirstStart(host, work);

                // 1.6 NM south of the ridge, 3000 ft, heading north at 100 kt. Back closes the first-run prompts and the
                // licence refusals; zoom in (the composite's zooms, then the sectional's, to 60 nm); Map Mode -> Vector; the flight
                // plan's More Options -> Check Airspaces.
                var steps = new List<string> { "--view", "plan.fpl", "--gps", "37.50,-122.12,3000,0,100", "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                for (int i = 0; i < 7; i++)
                    steps.AddRange(new[] { "--tap", "1220,584", "--wait", "1000" });
                steps.AddRange(new[] { "--tap", "94,740", "--wait", "2000", "--tap", "80,97", "--wait", "3000", "--shot", "vector.png",
                    "--tap", "246,740", "--wait", "2500", "--tap", "163,772", "--wait", "2500", "--tap", "307,499", "--wait", "3000" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("MapModeCtrl.SetMode(): VFR => Vector", log);
                Assert.Contains("AlertSeverity Changed: Ignore => Warning,  => TerrainAlert", log);
                Assert.DoesNotContain(log.Split("\n["), e => e.Contains("xception") && (e.Contains("GlideRange") || e.Contains("Terrain2D")));
                // The ridge ahead, above the aircraft, in the warning colour (on the ground it is drawn in relief colours).
                using var vector = SKBitmap.Decode(Path.Combine(work, "vector.png"));
                Assert.True(vector.Pixels.Count(c => c.Red > 180 && c.Green < 130 && c.Blue < 110) > 5000, "the ridge is not in the warning colour");
                // The creek in the water colour, the shore in the boundaries' green (the data's files found: no RepoFileMissing).
                Assert.True(vector.Pixels.Count(c => c == new SKColor(80, 144, 192)) > 100, "no creek");
                Assert.True(vector.Pixels.Count(c => c == new SKColor(0, 150, 0)) > 100, "no shore");
                // The highway in the roads' colour; the state line (California's coast, left of the shore) in the same green.
                Assert.True(vector.Pixels.Count(c => c == new SKColor(153, 148, 156)) > 100, "no road");
                Assert.True(vector.Pixels.Where((c, i) => i % vector.Width < 400).Count(c => c == new SKColor(0, 150, 0)) > 100, "no state line");
                Assert.Contains("FORM SHOWN!: Form[AirspaceCheckForm, 'Flight Plan - Airspace Check    [1 of 1]'", log);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void CheckAirspacesNamesTheRestrictedAreaBetweenHwdAndOak()
        {
            string host = TestSetup.Host;
            string work = TestSetup.NewWork("sua");
            try
            {
                TestSetup.WritePlan(work, "KHWD", "OAK");
                StartTests.FirstStart(host, work);

                // Back past the first-run prompts; the flight plan's More Options -> Check Airspaces, then its Info.
                var steps = new List<string> { "--view", "plan.fpl", "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--tap", "246,740", "--wait", "2500", "--tap", "163,772", "--wait", "2500", "--tap", "307,499", "--wait", "3000", "--tap", "460,69", "--wait", "2000" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("FORM SHOWN!: Form[AirspaceCheckForm, 'Flight Plan - Airspace Check    [1 of 1]'", log);
                Assert.Contains("MsgBox.ShowModal(): 'Airspace Information', ** Restricted R-2599 **", log);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void FlyingLowAtTheTowerOnTheRidgeRaisesTheObstructionAlert()
        {
            string host = TestSetup.Host;
            string work = TestSetup.NewWork("obst");
            try
            {
                StartTests.FirstStart(host, work);

                // 0.5 NM south of the 1000 ft tower (7020 ft MSL, its error added), 6600 ft, heading at it at 100 kt.
                var steps = new List<string> { "--gps", "37.532,-122.08,6600,0,100", "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("=> Alert<Obstruction, Warning", log);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }
    }
}
