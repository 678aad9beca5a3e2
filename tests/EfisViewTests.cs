using System.Diagnostics;
using lorriRo.Data;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // Job 27, as a user reaches it through the start (stubs/Host, its own process): on a device whose
    // geographic data is installed (the sample's, from the seed), with the map at PAO, Map Mode -> "3D EFIS"
    // turns the left half of the main map into the synthetic-vision view, drawn on its own render thread
    // through its own GL context: sky above the ground.
    public class EfisViewTests
    {
        [Fact]
        public void MapModeThreeDEfisDrawsSkyAboveTheGround()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("efis");
            try
            {
                // The first start copies the seed databases and geographic data (a slower machine that
                // stopped before it had starts again); then the mark a completed download leaves.
                string dir = Path.Combine(work, "device", "files", ".local", "share", "iFly") + "/";
                StartTests.FirstStart(host, work);
                _WriteGeographicData(dir);

                // Accept the warnings, Back closes the licence refusals (on the main map it does
                // nothing: more presses than dialogs), then the MapMode
                // button (second slot) and "3D EFIS" in the map-mode form.
                var steps = new List<string> { "--wait", "10000", "--tap", "550,760", "--wait", "1500" };
                for (int i = 0; i < 7; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                // Text Search (main menu) finds PAO, whose airport form shows it on the map: the sample's area.
                steps.AddRange(new[] { "--shot", "map.png", "--key", "Menu", "--wait", "1500", "--tap", "140,499", "--wait", "2500", "--tap", "1208,602", "--wait", "500",
                    "--tap", "128,657", "--wait", "500", "--tap", "1080,602", "--wait", "2500", "--tap", "400,81", "--wait", "2500", "--tap", "1090,249", "--wait", "3000" });
                // "Enable Location Access?" comes late when a form was up at its first check (20 s later): Back closes it.
                steps.AddRange(new[] { "--key", "Back", "--wait", "1500", "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--tap", "94,740", "--wait", "2000", "--tap", "240,140", "--wait", "5000", "--shot", "efis.png" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("FORM SHOWN!: Form[ConfigureMapModeForm", log);
                Assert.Contains("Renderer3D.Load() - completed", log);
                Assert.DoesNotContain("no GL context", log);
                Assert.DoesNotContain("Draw3D - exception", log);
                Assert.DoesNotContain("Resources/Images/", string.Join("\n", log.Split('\n').Where(l => l.Contains("not found"))));
                using var map = SKBitmap.Decode(Path.Combine(work, "map.png"));
                using var efis = SKBitmap.Decode(Path.Combine(work, "efis.png"));
                foreach (var (x, y, sky) in new[] { (60, 120, true), (320, 150, true), (580, 120, true), (100, 620, false), (320, 600, false), (560, 620, false) })
                {
                    SKColor c = efis.GetPixel(x, y), m = map.GetPixel(x, y);
                    Assert.NotEqual(m, c);
                    Assert.True(sky ? c.Blue > c.Red + 40 && c.Blue > c.Green + 40 : c.Green > c.Red + 40 && c.Green > c.Blue + 40, $"{(sky ? "sky" : "ground")} at {x},{y}: {c}");
                }
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// The download-complete mark a completed data download leaves (the device cannot complete one: the licence
        /// server refuses it); the geographic data the EFIS loads (elevations, hi-rez water and airports) is the sample's,
        /// which the first start copies from the seed.
        /// </summary>
        static void _WriteGeographicData(string dir)
        {
            File.WriteAllText(dir + "Assets/User/IsDataDownloadComplete.txt", "");
        }
    }
}
