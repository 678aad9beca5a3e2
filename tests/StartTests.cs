using System.Diagnostics;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // The start as stubs/Host runs it (its own process: the program keeps its state in statics and
    // ends the process itself): the asset copy, both launch stages, AppForm and the master timer
    // loop must reach a first screen the program drew, with every image it loads on the way
    // found in the APK assets, and the Menu key must change what the screen shows; the next start
    // on that device must reach the main map.
    public class StartTests
    {
        [Fact]
        public void StartReachesFirstScreenThenTheMainMap()
        {
            string host = TestSetup.Host;
            Assert.True(File.Exists(host), host);

            string work = TestSetup.NewWork("start");
            try
            {
                string log = Start(host, work, new[] { "--wait", "9000", "--shot", "1.png", "--key", "Menu", "--wait", "1500", "--shot", "2.png" });

                // Every image the start loaded was found.
                Assert.Contains("[BOOT-UP]", log);
                Assert.DoesNotContain("Exception on Startup2()", log);
                Assert.DoesNotContain("Resources/Images/", string.Join("\n", log.Split('\n').Where(l => l.Contains("not found"))));
                // The map view hands its software GL context to the program, which draws the map
                // through it: no GPU surface is refused for want of a context.
                Assert.Contains("UIViewGL.Init() - create GRContext", log);
                Assert.DoesNotContain("no context yet", log);

                // The first screen is not one flat colour: the program drew on it; Menu changed it.
                using var first = SKBitmap.Decode(Path.Combine(work, "1.png"));
                using var second = SKBitmap.Decode(Path.Combine(work, "2.png"));
                var counts = first.Pixels.GroupBy(c => c).Select(g => g.Count()).OrderByDescending(n => n).ToArray();
                Assert.True(counts.Length > 16 && counts[0] < first.Pixels.Length * 0.9, "first screen is blank");
                // The map area (the screen's corners, outside any dialog) is drawn, not left black.
                foreach (var (x, y) in new[] { (8, 8), (first.Width - 8, 8), (8, first.Height - 8), (first.Width - 8, first.Height - 8) })
                {
                    var c = first.GetPixel(x, y);
                    Assert.True(Math.Max(c.Red, Math.Max(c.Green, c.Blue)) > 32, $"map area black at {x},{y}: {c}");
                }
                Assert.NotEqual(first.Pixels, second.Pixels);

                // The first start copied the databases the program ships (Resources/Required), so
                // the next start on the same device renders the map: through the first-run
                // prompts and the licence server's refusals (Back closes whichever dialog is on
                // top, whatever the timers' order; on the main map it does nothing, so, as in the
                // README's steps, the presses go on for a minute: "Enable Location Access?" comes
                // 20 to 60 s in on a busy machine), to the main map, where Menu opens the main menu.
                var steps = new List<string> { "--wait", "4000" };
                for (int i = 0; i < 30; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "2000" });
                steps.AddRange(new[] { "--wait", "1500", "--shot", "3.png", "--key", "Menu", "--wait", "2000", "--shot", "4.png" });
                // Exit Application, then "Yes, Shutdown": the program ends its own process.
                steps.AddRange(new[] { "--tap", "140,729", "--wait", "2000", "--tap", "768,456", "--wait", "10000" });
                log = Start(host, work, steps.ToArray(), endsItself: true);
                Assert.DoesNotContain("Databases are INVALID", log);
                Assert.Contains("Caption = Include HELO", log);
                Assert.Contains("No Valid Subscription", log);
                Assert.Contains("TileLayer2.Render() - first called", log);
                Assert.Contains("FORM SHOWN!: Form[PopupMenuForm", log);
                using var map = SKBitmap.Decode(Path.Combine(work, "3.png"));
                using var menu = SKBitmap.Decode(Path.Combine(work, "4.png"));
                Assert.NotEqual(map.Pixels, menu.Pixels);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        /// <summary>A new device's first start, which copies the seed databases and geographic data; again (up to three
        /// starts) while a slower machine stopped it before they were in place.</summary>
        internal static void FirstStart(string host, string work)
        {
            string db = Path.Combine(work, "device", "files", ".local", "share", "iFly", "Data", "data", "Airports4H.DB");
            for (int i = 0; i < 3 && !File.Exists(db); i++)
                Start(host, work, new[] { "--wait", "3000" });
        }

        /// <summary>Runs stubs/Host in work (device storage "device") with the steps; the log of this start.
        /// endsItself: the program ends its process before the steps run out.</summary>
        internal static string Start(string host, string work, string[] steps, bool endsItself = false)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { host, "--data", "device", "--servers", "servers" }.Concat(steps))
                psi.ArgumentList.Add(a);
            var before = _Logs(work);
            using var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(180000), "the start did not end");
            Assert.True(endsItself ? p.ExitCode == 137 && err.Contains("the app ended itself") : p.ExitCode == 0, err);
            return string.Join("\n", _Logs(work).Except(before).Select(File.ReadAllText));
        }

        static string[] _Logs(string work) => Directory.Exists(Path.Combine(work, "device"))
            ? Directory.GetFiles(Path.Combine(work, "device"), "log_*.txt", SearchOption.AllDirectories) : new string[0];
    }
}
