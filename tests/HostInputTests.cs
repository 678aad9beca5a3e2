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
            string host = TestSetup.Host, work = TestSetup.NewWork("gps");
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
