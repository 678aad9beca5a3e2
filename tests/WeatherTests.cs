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
    }
}
