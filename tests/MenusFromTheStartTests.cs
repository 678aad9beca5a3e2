using System.Diagnostics;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // From the start (stubs/Host in its own process, as StartTests runs it), past the first-run
    // prompts to the main map, then as a user taps them: Setup → Units → Compass → Magnetic North
    // (the course tape keeps drawing); Text Search of an address, geocoded by the stand-in the
    // GeocodingUrl setting points at; Register / Login, where the form refuses an empty e-mail and
    // the licence stand-in refuses the login; a flight plan typed in, its More Options menu and its
    // Briefing / Filing button. The clock is synched from the time-server stand-in on the way.
    public class MenusFromTheStartTests
    {
        [Fact]
        public void MagneticNorthAddressSearchLoginAndMoreOptionsRunFromTheStart()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("menus");
            try
            {
                StartTests.Start(host, work, new[] { "--wait", "8000" });

                // Welcome, VFR only, no HELO; Back closes the licence server's refusals and the
                // location prompt (shown about half a minute in), whatever their order.
                var s = new List<string> { "--wait", "4000", "--tap", "640,560", "--wait", "2000", "--tap", "509,456", "--wait", "2000", "--tap", "509,628", "--wait", "8000" };
                Back(s, 18);
                s.AddRange(new[] { "--wait", "2000" });
                s.AddRange(new[] { "--key", "Menu", "--wait", "1500", "--tap", "84,545", "--wait", "1500", "--tap", "230,453", "--wait", "1500",
                    "--tap", "384,561", "--wait", "1500", "--tap", "538,669", "--wait", "3000" });
                Back(s, 3);
                s.AddRange(new[] { "--key", "Menu", "--wait", "1500", "--tap", "118,499", "--wait", "2000" });
                Type(s, "250 UNIVERSITY AVE PALO ALTO");
                s.AddRange(new[] { "--wait", "1000", "--shot", "typed.png", "--tap", "1210,238", "--wait", "3000", "--shot", "found.png" });
                Back(s, 3);
                s.AddRange(new[] { "--key", "Menu", "--wait", "1500", "--tap", "140,407", "--wait", "3000", "--tap", "509,594", "--wait", "2500",
                    "--tap", "910,217", "--wait", "1000", "--tap", "330,217", "--wait", "500" });
                Type(s, "PILOT@EXAMPLE.COM");
                s.AddRange(new[] { "--tap", "740,217", "--wait", "800" });
                Type(s, "SECRET1");
                s.AddRange(new[] { "--tap", "910,217", "--wait", "4000" });
                Back(s, 3);
                s.AddRange(new[] { "--tap", "246,740", "--wait", "2000", "--tap", "134,127", "--wait", "2000" });
                Type(s, "KPAO KHWD");
                // More Options (closed by its Close item), then Briefing / Filing.
                s.AddRange(new[] { "--wait", "1500", "--tap", "1210,343", "--wait", "2500", "--tap", "213,772", "--wait", "1500", "--tap", "366,774", "--wait", "1500",
                    "--tap", "480,772", "--wait", "2000" });
                string log = StartTests.Start(host, work, s.ToArray());

                Assert.Contains("SynchOnlineUtcTime completed", log);
                Assert.DoesNotContain("SynchOnlineUtcTime() - server connect failed", log);
                Assert.Contains("Compass North Setting ==> Magnetic North", log);
                Assert.DoesNotContain("InvalidOperationException", log);
                // The geocoded address heads the results, selected.
                using (var typed = SKBitmap.Decode(Path.Combine(work, "typed.png")))
                using (var found = SKBitmap.Decode(Path.Combine(work, "found.png")))
                {
                    Assert.NotEqual(typed.Pixels, found.Pixels);
                    var row = found.GetPixel(1050, 70);
                    Assert.True(row.Blue > 80 && row.Red < 40 && row.Green < 40, "no selected address row: " + row);
                }
                Assert.DoesNotContain("SearchGoogleMaps() - failed", log);
                Assert.Contains("FORM SHOWN!: Form[LicenseLoginForm", log);
                Assert.Contains("Server.UserLogin() - Rejected", log);
                Assert.Contains("'Login Failed'", log);
                Assert.DoesNotContain("FormPanel.OnMouseUp() - exception", log);
                string plan = log.Substring(log.LastIndexOf("FORM SHOWN!: Form[FlightPlanForm", StringComparison.Ordinal));
                // More Options opens; Briefing / Filing runs to its first check (no aircraft profile yet).
                Assert.Contains("FORM SHOWN!: Form[PopupMenuForm", plan);
                Assert.Contains("iButton[Briefing / Filing]", plan);
                Assert.Contains("Invalid Aircraft Tail Number", plan);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        static void Back(List<string> steps, int n)
        {
            for (int i = 0; i < n; i++)
                steps.AddRange(new[] { "--key", "Back", "--wait", "1200" });
        }

        /// <summary>Taps the keys of the program's on-screen keyboard (1280x800) for text.</summary>
        static void Type(List<string> steps, string text)
        {
            var rows = new[] { ("1234567890", 547, 65), ("QWERTYUIOP", 602, 65), ("ASDFGHJKL", 657, 128), ("ZXCVBNM", 712, 192) };
            foreach (char c in text)
            {
                string at = c == ' ' ? "477,767" : c == '.' ? "795,767" : c == '@' ? "922,767" : null;
                foreach (var (keys, y, x0) in rows)
                    if (at == null && keys.IndexOf(c) >= 0)
                        at = (x0 + (int)Math.Round(keys.IndexOf(c) * 127.1)) + "," + y;
                steps.AddRange(new[] { "--tap", at, "--wait", "250" });
            }
        }
    }
}
