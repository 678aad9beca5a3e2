using System.Diagnostics;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // The start as stubs/Host runs it (its own process: the program keeps its state in statics and
    // ends the process itself): the asset copy, both launch stages, AppForm and the master timer
    // loop must reach a first screen the program drew, with every image it loads on the way
    // found in the APK assets, and the Menu key must change what the screen shows.
    public class StartTests
    {
        [Fact]
        public void StartReachesFirstScreenWithItsImages()
        {
            string baseDir = AppContext.BaseDirectory;
            string root = baseDir;
            while (!Directory.Exists(Path.Combine(root, "stubs", "Host")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string config = new DirectoryInfo(baseDir.TrimEnd('/')).Parent.Name;
            string host = Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "lorriRo.Host.dll");
            Assert.True(File.Exists(host), host);

            string work = Path.Combine(Path.GetTempPath(), "lorriRo-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardError = true, RedirectStandardOutput = true };
                foreach (var a in new[] { host, "--data", "device", "--servers", "servers", "--wait", "9000", "--shot", "1.png", "--key", "Menu", "--wait", "1500", "--shot", "2.png" })
                    psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                p.OutputDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                string err = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "the start did not end");
                Assert.True(p.ExitCode == 0, err);

                // Every image the start loaded was found.
                string log = string.Join("\n", Directory.GetFiles(Path.Combine(work, "device"), "log_*.txt", SearchOption.AllDirectories).Select(File.ReadAllText));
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
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }
    }
}
