using System.Diagnostics;
using Xunit;

namespace lorriRo.Tests
{
    // Job 19/20/9: the weather the data server serves (Servers --sample: weather.zip, fboinfo.zip,
    // airportnotams.zip with their version files, the winds-aloft index and package, a radar frame),
    // fetched by the program's own weather update from the start as stubs/Host runs it.
    public class WeatherTests
    {
        [Fact]
        public void StartDownloadsAndDeploysTheServedWeatherOnceAndLoadsWindsAndRadar()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("wx");
            try
            {
                // The first start copies the seed databases and runs the first weather update.
                string first = StartTests.Start(host, work, new[] { "--wait", "12000" });
                foreach (string type in new[] { "weather", "fboinfo", "airportnotams" })
                    Assert.Contains("Deploying Zip folder: " + Path.Combine(work, "device") + "/files/.local/share/iFly/Data/wxdata/" + type + "/", first);
                Assert.Contains("DataFile.Enable(): 3 Hdrs (" + Path.Combine(work, "device") + "/files/.local/share/iFly/Data/wxdata/weather/Metars.DB)", first);
                Assert.Contains("Winds.InitFromFiles() - completed: 1", first);
                // The TFR layer's tree comes with the weather too, beside Metars.DB.
                Assert.True(File.Exists(Path.Combine(work, "device/files/.local/share/iFly/Data/wxdata/weather/tfrs.str")), "no tfrs.str");
                // And the AIRMET: the program's MET source reads the deployed METs.bin as the update does, its count enabling
                // Map Mode's AIRMET/SIGMET; the MET layer's search finds it round HWD, with the text a tap there shows.
                TestSetup.StartApp();
                MET.Suas.DataFilePath = Path.Combine(work, "device/files/.local/share/iFly/Data/wxdata/weather/METs.bin");
                Assert.True(MET.Suas.LoadMets());
                Assert.Equal(1, MET.Suas.Instance.MetCount);
                var hwd = Coordinate.FromDegrees(37.6589, -122.1217);
                var shapes = new List<GeoShape>();
                MET.Suas.Instance.Search(hwd, ref shapes);
                var airmet = Assert.Single(shapes);
                Assert.True(GeoPoly.ContainsCoordinate(hwd, airmet.Box, airmet._firstPart.Points));
                Assert.StartsWith("** Active: AIRMET: IFR **", Airspace.Processing.GetText(new Data.MetaDataResult { Item = airmet }, true));

                // The next start finds every package's local version equal to the server's and
                // downloads none again; once Back has closed the start's dialogs the map renders,
                // and the radar frame is fetched.
                var steps = new List<string> { "--wait", "4000" };
                for (int i = 0; i < 12; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--wait", "20000" });
                string next = StartTests.Start(host, work, steps.ToArray());
                Assert.Contains("PerformWeatherUpdate() - started.", next);
                Assert.DoesNotContain("Unzipping to folder", next);
                Assert.Contains("Nexrad Update Complete [1]", next);
                Assert.Single(Directory.GetFiles(Path.Combine(work, "device/files/.local/share/iFly/Data/wxdata/Radar/Conus"), "Conus_*.pix"));
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // Job 19's cloud forecast: the region the sample serves (wxdata/Clouds/Conus.zip), read by the
        // program's own region reader for the current hour, holds the overcast and mist at HWD and
        // few clouds with 10 miles at PAO.
        [Fact]
        public void ServedCloudForecastHoldsTheOvercastAtHayward()
        {
            string work = Directory.CreateTempSubdirectory("lorriRo-clouds-").FullName;
            try
            {
                Servers.SampleData.Write(work);
                System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(work, "wx", "wxdata", "Clouds", "Conus.zip"), work);
                var region = new Clouds.Region(Path.Combine(work, "Conus_36N124W4X3.CloudDB"));
                Assert.False(region.IsCorrupted);
                var hwd = region.GetData(0, Coordinate.FromDegrees(37.6589, -122.1217));
                Assert.Equal(2.0, hwd.VisibilityMiles);
                Assert.Equal(600, hwd.CloudCeiling);
                var pao = region.GetData(0, Coordinate.FromDegrees(37.4611, -122.1150));
                Assert.True(pao.VisibilityMiles >= 9.9 && pao.TotalCoverage < 20, pao.ToString());
                region.Dispose();
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // A cloud forecast region whose slices reach 48 hours ahead (the last hour the region's
        // hour table holds) loads, and its last slice is read at 48 hours.
        [Fact]
        public void CloudForecastRegionReachingFortyEightHoursLoads()
        {
            string work = Directory.CreateTempSubdirectory("lorriRo-clouds48-").FullName;
            try
            {
                int[] hours = { 0, 24, 48 };
                var area = new GeoRectangle(Coordinate.FromDegrees(37.0, -123.0), Coordinate.FromDegrees(38.0, -122.0));
                const int nLt = 5, nLg = 5;
                string path = Path.Combine(work, "Conus_37N123W1X1.CloudDB");
                using (var w = new BinaryWriter(File.Create(path)))
                {
                    Clouds.Region.SerializeHeader(w, DateTime.UtcNow, hours.Length);
                    for (int i = 0; i < hours.Length; i++)
                        new Clouds.MetaData { Coverage = area, CenterCoord = Coordinate.FromDegrees(37.5, -122.5), Resolution = Coordinate1.FromDegrees(0.25), HoursAhead = (byte)hours[i],
                            DataStartPosition = i * nLt * nLg * Clouds.Cloud.SerializedByteSize }.Serialize(w);
                    for (int i = 0; i < hours.Length; i++)
                        for (int cell = 0; cell < nLt * nLg; cell++)
                            new Clouds.Cloud { VisibilityMeters = i == 2 ? 3200 : 16000, _cloudCeiling = 255, TotalCoverage = 10 }.Serialize(w);
                }
                var region = new Clouds.Region(path);
                Assert.False(region.IsCorrupted);
                Assert.Equal(48, region.MaxHoursAhead);
                var center = Coordinate.FromDegrees(37.5, -122.5);
                Assert.True(region.GetData(0, center).VisibilityMiles >= 9.9);
                Assert.Equal(2.0, region.GetData(48, center).VisibilityMiles);
                region.Dispose();
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // The forecast's Flight Rule shader (Clouds3.SkiaShaderSource) gives no alpha to values up to
        // Weather.GetMinVis() but keeps the palette colour, which the map then adds under every VFR cell;
        // and _InitPalettes draws this palette over the altitude one: up to there it is opaque black.
        [Fact]
        public void FlightRulePaletteAddsNoColourWhereTheForecastIsVfr()
        {
            TestSetup.StartApp();
            using var palette = Bitmap.SKDecode(Constants.ImagesDir + "Palettes/FR_Palette.png", SkiaSharp.SKAlphaType.Unpremul);
            for (int i = 0; i <= Weather.GetMinVis(); i++)
                Assert.Equal(SkiaSharp.SKColors.Black, palette.GetPixel(i, 0));
        }
    }
}
