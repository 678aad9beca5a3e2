using Xunit;

namespace lorriRo.Tests
{
    // The host's input steps (stubs/Host): a tablet GPS (--gps) gives the program's location
    // listener fixes that the program takes as its position.
    public class HostInputTests
    {
        [Fact]
        public void TabletGpsFixesBecomeTheProgramsPosition()
        {
            string baseDir = AppContext.BaseDirectory;
            string root = baseDir;
            while (!Directory.Exists(Path.Combine(root, "stubs", "Host")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string config = new DirectoryInfo(baseDir.TrimEnd('/')).Parent.Name;
            string host = Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "lorriRo.Host.dll");
            string work = Path.Combine(Path.GetTempPath(), "lorriRo-gps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            Servers.SampleData.Write(Path.Combine(work, "servers"));
            try
            {
                string log = StartTests.Start(host, work, new[] { "--gps", "37.4611,-122.115,3500,90,110", "--wait", "25000" });
                Assert.Contains("Selected GPS Provider: gps", log);
                Assert.Contains("Location message: pr:gps", log);
                // Fixes are taken 12 s after the start: the flight phase sees the signal and the speed.
                Assert.Contains("GPS signal acquired", log);
                Assert.Contains("Kts=110", log);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }
    }
}
