using System.Diagnostics;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // Charts on a device without a licence (jobs 2 and 21), from the start as stubs/Host runs it: the
    // data server's sample sectional streams over PAO and a pan streams its next tiles, the map legends
    // open (the map's long press, Switch Maps), PAO's airport diagram streams and opens; the IFR modes and
    // the plates stay locked. Zoomed out past the sectional, the VFR map draws the seed's composite.
    public class ChartsTests
    {
        [Fact]
        public void FromTheStartTheSectionalStreamsAndPansTheLegendsAndPaoDiagramOpenAndIfrStaysLocked()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("charts");
            try
            {
                StartTests.Start(host, work, new[] { "--wait", "8000" });

                // The next start: the first-run prompts (VFR only), Back past the licence server's refusals and
                // the other dialogs, then Text Search "PAO" and its airport information.
                var steps = TestSetup.FirstRunToMap();
                steps.AddRange(SearchPao);
                // Show on Map; pan north; Switch Maps → Browse Map Legends → Airports; Back; a long press → QuickView Options →
                // More Options → Browse Map Legends → Airspace; Back twice; Map Mode → IFR Low, Close.
                steps.AddRange(new[] { "--tap", "1090,249", "--wait", "6000", "--shot", "map.png", "--drag", "640,200,640,700", "--wait", "6000", "--shot", "pan.png",
                    "--tap", "16,580", "--wait", "2000", "--tap", "170,642", "--wait", "2000", "--tap", "266,683", "--wait", "4000", "--shot", "legend.png",
                    "--key", "Back", "--wait", "2000",
                    "--hold", "900,300,1500", "--wait", "2000", "--tap", "1050,454", "--wait", "2500", "--tap", "1150,253", "--wait", "2000", "--tap", "1140,361",
                    "--wait", "2000", "--tap", "1070,469", "--wait", "4000", "--shot", "airspace.png", "--key", "Back", "--wait", "2000", "--key", "Back", "--wait", "2000",
                    "--tap", "94,740", "--wait", "2000", "--tap", "260,53", "--wait", "2000", "--tap", "282,776", "--wait", "2000" });
                // PAO's information again: View Diagram.
                steps.AddRange(SearchPao);
                steps.AddRange(new[] { "--tap", "1136,637", "--wait", "8000", "--shot", "diagram.png" });
                string log = StartTests.Start(host, work, steps.ToArray());

                // The chart's description came in the streamed GTJ zip, its tiles are streamed, and they draw.
                Assert.Contains("TileLayer2.LoadChartInfos() - found in cache: +1", log);
                Assert.Contains("CondoFile Not Local - Must be Streamed: Sec_SanFrancisco.dat", log);
                Assert.DoesNotContain("Shader Compiler error", log);
                using (var map = SKBitmap.Decode(Path.Combine(work, "map.png")))
                using (var pan = SKBitmap.Decode(Path.Combine(work, "pan.png")))
                {
                    Assert.True(_Share(map, c => Math.Abs(c.Red - 0xF2) < 8 && Math.Abs(c.Green - 0xEC) < 8 && Math.Abs(c.Blue - 0xD8) < 8) > 0.3, "no chart over PAO");
                    Assert.NotEqual(map.Pixels, pan.Pixels);
                    // The chart's PAO ring (its blue) lies where the program puts PAO: the map's centre after Show on Map.
                    var ring = (from x in Enumerable.Range(604, 73) from y in Enumerable.Range(360, 81) let c = map.GetPixel(x, y)
                                where Math.Abs(c.Red - 0x1E) < 30 && Math.Abs(c.Green - 0x4C) < 30 && Math.Abs(c.Blue - 0xB0) < 30 select (x, y)).ToList();
                    Assert.True(Math.Abs(ring.Average(p => p.x) - 640) < 3 && Math.Abs(ring.Average(p => p.y) - 400) < 3,
                        $"the chart's PAO is drawn at {ring.Average(p => p.x):0.#},{ring.Average(p => p.y):0.#}, not at 640,400");
                }
                // The pan north asked for the top row's tiles, which the first view did not need.
                Assert.Single(Directory.GetFiles(Path.Combine(work, "device"), "10000", SearchOption.AllDirectories));

                Assert.Contains("'Legend: Airports", log);
                using (var legend = SKBitmap.Decode(Path.Combine(work, "legend.png")))
                    Assert.True(_Share(legend, c => c.Red > 250 && c.Green > 250 && c.Blue > 250) > 0.3, "no legend shown");
                // The map's long press offers the legends in VFR mode (AviationMap.IsVFRorIFR) and opens the one chosen; this
                // second legend of the start draws too (the legend has no airport to center the map on).
                Assert.Contains("Select Option ==> Browse Map Legends", log);
                Assert.Contains("'Legend: Airspace", log);
                using (var airspace = SKBitmap.Decode(Path.Combine(work, "airspace.png")))
                    Assert.True(_Share(airspace, c => c.Red > 250 && c.Green > 250 && c.Blue > 250) > 0.3, "no second legend shown");

                // The licence check stays: IFR Low is not taken and no plate is fetched.
                Assert.DoesNotContain("=> LowIFR", log);
                Assert.Empty(Directory.GetFiles(Path.Combine(work, "device"), "P_CA*", SearchOption.AllDirectories));

                Assert.Contains("LoadChartImage(): False, False, pao_apd_n_00375ad_airport diagram.pdf", log);
                Assert.Contains("VFR => NonGeorefPlates, True : ShowNonGeorefChart", log);
                using (var diagram = SKBitmap.Decode(Path.Combine(work, "diagram.png")))
                    Assert.True(_Share(diagram, c => c.Red > 250 && c.Green > 250 && c.Blue > 250) > 0.2, "no diagram shown");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // PAO's diagram, loaded from the sample's condo as the diagram job loads it (Charts.Controller.LoadChartImage), with a
        // step after its buffer is taken that fails: the failed load returns no image and frees the buffer it took.
        [Fact]
        public void AChartImageLoadThatFailsAfterTakingItsBufferFreesIt()
        {
            TestSetup.StartApp();
            if (Charts.GeorefPlateLayer.PlateOverlay == null)
                new Charts.GeorefPlateLayer(AviationMap.VectorLayerType.PlateOverlay, Constants.Width, Constants.Height);
            string servers = Directory.CreateTempSubdirectory("lorriRo-chartimage-").FullName;
            // The chart folders the app's start sets (Constants.Initialize), which the condo files are sorted by.
            Constants.PlatesDir ??= servers + "/plates/";
            Constants.AptDiagramsDir ??= servers + "/diagrams/";
            Constants.AptImagesDir ??= servers + "/realviews/";
            try
            {
                Servers.SampleData.Write(servers);
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                var owned = (System.Collections.IDictionary)typeof(lorriRo.Platforms.Platform_Droid).GetField("_ownedMemoryBlocks", flags).GetValue(Platform.Instance);
                int blocks = owned.Count;
                Action<IntPtr, System.Drawing.Size, Bitmaps.Bitbank> failing = (pBits, size, bb) => throw new InvalidOperationException("a failing step");
                var image = (Bitmaps.Bitbank)typeof(Charts.Controller).GetMethod("LoadChartImage", flags).Invoke(Charts.GeorefPlateLayer.PlateOverlay.Controller,
                    new object[] { Path.Combine(servers, "rel", "__stream", "diagrams", "CA", "A_CA-PAO"), "pao_apd_n_00375ad_airport diagram.pdf", false, false, false, failing });
                Assert.Equal(IntPtr.Zero, image.pBits);
                Assert.Equal(blocks, owned.Count);
            }
            finally
            {
                try { Directory.Delete(servers, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void FromTheStartTheVfrMapZoomedOutPastTheSectionalDrawsTheComposite()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("composite");
            try
            {
                StartTests.FirstStart(host, work);
                // The next start to the map, PAO's Show on Map, then Zoom Out seven times: past the sectional's zooms.
                var steps = TestSetup.FirstRunToMap();
                steps.AddRange(SearchPao);
                steps.AddRange(new[] { "--tap", "1090,249", "--wait", "6000" });
                for (int i = 0; i < 7; i++)
                    steps.AddRange(new[] { "--tap", "1220,660", "--wait", "2500" });
                steps.AddRange(new[] { "--shot", "composite.png" });
                string log = StartTests.Start(host, work, steps.ToArray());

                // The seed's composite is found (no prompt to download it), and zoomed out the map shows it.
                Assert.Contains("LoadChartInfos() - found: 1, Composite, VFR", log);
                Assert.DoesNotContain("Charts Folder Missing: Composite", log);
                Assert.DoesNotContain("Composite Map Not Found", log);
                Assert.Contains("StatusMessage[1.7]: 'Composite: US [width", log);
                // Its picture (land and water) lies where the program puts its corners: PAO, at the map's centre, at its place in it.
                using var shot = SKBitmap.Decode(Path.Combine(work, "composite.png"));
                var chart = (from x in Enumerable.Range(540, 200) from y in Enumerable.Range(300, 200) let c = shot.GetPixel(x, y)
                             where _Near(c, 0xF2, 0xEC, 0xD8) || _Near(c, 0xB8, 0xD8, 0xEC) select (x, y)).ToList();
                int left = chart.Min(p => p.x), top = chart.Min(p => p.y), width = chart.Max(p => p.x) - left + 1, height = chart.Max(p => p.y) - top + 1;
                double paoX = left + (-122.1150 - Servers.SampleCharts.West) / (Servers.SampleCharts.East - Servers.SampleCharts.West) * width;
                double paoY = top + (Servers.SampleCharts.North - 37.4611) / (Servers.SampleCharts.North - Servers.SampleCharts.South) * height;
                Assert.True(width > 40 && Math.Abs(paoX - 640) < 3 && Math.Abs(paoY - 400) < 3, $"the composite ({width} x {height} at {left},{top}) puts PAO at {paoX:0.#},{paoY:0.#}");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        /// <summary>Menu → Text Search "PAO" on the keyboard → its airport information.</summary>
        internal static readonly string[] SearchPao = { "--key", "Menu", "--wait", "1500", "--tap", "118,499", "--wait", "2500", "--tap", "1207,602", "--wait", "400",
            "--tap", "128,657", "--wait", "400", "--tap", "1080,602", "--wait", "2500", "--tap", "340,81", "--wait", "3000" };

        static bool _Near(SKColor c, byte r, byte g, byte b) => Math.Abs(c.Red - r) < 12 && Math.Abs(c.Green - g) < 12 && Math.Abs(c.Blue - b) < 12;

        static double _Share(SKBitmap bitmap, Func<SKColor, bool> match) => bitmap.Pixels.Count(match) / (double)bitmap.Pixels.Length;
    }
}
