using System.Diagnostics;
using lorriRo.Data;
using lorriRo.Elevations;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // Job 27, as a user reaches it through the start (stubs/Host, its own process): on a device whose
    // geographic data is installed, Map Mode -> "3D EFIS" turns the left half of the main map into the
    // synthetic-vision view, drawn on its own render thread through its own GL context: sky above
    // the ground.
    public class EfisViewTests
    {
        [Fact]
        public void MapModeThreeDEfisDrawsSkyAboveTheGround()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "Host")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            string host = Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "lorriRo.Host.dll");
            string work = Path.Combine(Path.GetTempPath(), "lorriRo-efis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            Servers.SampleData.Write(Path.Combine(work, "servers"));
            try
            {
                // The first start copies the seed databases (a slower machine that stopped before it had
                // starts again); then the data a completed download leaves.
                string dir = Path.Combine(work, "device", "files", ".local", "share", "iFly") + "/";
                Start(host, work, "--wait", "3000");
                for (int i = 0; i < 2 && !File.Exists(dir + "Data/data/Airports4H.DB"); i++)
                    Start(host, work, "--wait", "3000");
                _WriteGeographicData(dir);

                // Accept the warnings, Back closes the licence refusals and "Composite Map Not Found"
                // (on the main map it does nothing: two more presses than dialogs), then the MapMode
                // button (second slot) and "3D EFIS" in the map-mode form.
                var steps = new List<string> { "--wait", "10000", "--tap", "550,760", "--wait", "1500" };
                for (int i = 0; i < 7; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--shot", "map.png", "--tap", "94,740", "--wait", "2000", "--tap", "240,140", "--wait", "5000", "--shot", "efis.png" });
                string log = Start(host, work, steps.ToArray());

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
        /// What the EFIS checks for and loads: the download-complete mark, the high-resolution airports
        /// database, the hi-rez water (sector trees of one sector and no shapes) and the elevations of
        /// levels 0-2 (one region of 256 x 256 samples, level n 15" x 2^n apart, around the map centre
        /// at 35.11N 96.48W; every sector one 0-bit constant: flat ground at 500 ft).
        /// </summary>
        static void _WriteGeographicData(string dir)
        {
            File.WriteAllText(dir + "Assets/User/IsDataDownloadComplete.txt", "");
            File.Copy(dir + "Data/data/Airports4H.DB", dir + "Data/data/AirportsHiRez.DB");

            Directory.CreateDirectory(dir + "Data/staticdata/Hydro");
            foreach (string level in new[] { "L0", "L3" })
            {
                using var w = new BinaryWriter(File.Create(dir + "Data/staticdata/Hydro/Hydro2_" + level + ".str"));
                w.Write(GeoShape.Database.GetCurrentSerializationFormat(GeoShape.Hydro.GetConstructorMethod()));
                new GeoRectangle(Coordinate.FromDegrees(34.0, -98.0), Coordinate.FromDegrees(36.0, -96.0)).Serialize(w);
                SectorTreeSettings.DefaultSingleResolution.Serialize(w);
                long pointer = w.BaseStream.Position;
                w.Write(0u);                                           // where the header table starts, filled in below
                uint top = (uint)w.BaseStream.Position;
                w.Write((ushort)0); w.Write(0u); w.Write((ushort)0); w.Write((ushort)0);   // no sub-sectors, shapes or large items
                uint headers = (uint)w.BaseStream.Position;
                w.Write(1); new Sector<GeoShape>.HeaderRecord(0, top).Serialize(w);
                w.BaseStream.Position = pointer;
                w.Write(headers);
            }

            Directory.CreateDirectory(dir + "Data/staticdata/Elevations");
            for (int lod = 0; lod < 3; lod++)
            {
                using var w = new BinaryWriter(File.Create(dir + "Data/staticdata/Elevations/" + ElevationMap.GetSavedFilename(lod, false)));
                double rad = Math.PI / 180, span = (1 << lod) * 256 / 240.0;
                w.Write(34.6 * rad); w.Write(-97.0 * rad); w.Write((34.6 + span) * rad); w.Write((-97.0 + span) * rad);
                w.Write(256); w.Write(256);                            // samples: one region
                w.Write((int)w.BaseStream.Position + 4);               // where the region starts
                for (int i = 0; i < 256; i++)
                {
                    w.Write((byte)ElevationSector.BitCount.Zero);
                    w.Write((ushort)0);
                }
                int count = 256 * 3 + ElevationSector.Sector_0_Bits.WriteArray(new[] { new ElevationSector.Sector_0_Bits(500) }, w)
                    + ElevationSector.Sector_4_Bits.WriteArray(Array.Empty<ElevationSector.Sector_4_Bits>(), w)
                    + ElevationSector.Sector_8_Bits.WriteArray(Array.Empty<ElevationSector.Sector_8_Bits>(), w)
                    + ElevationSector.Sector_16_Bits.WriteArray(Array.Empty<ElevationSector.Sector_16_Bits>(), w);
                w.Write(0);                                            // no data bytes
                w.Write(count + 8);                                    // the region's byte count, itself included
            }
        }

        /// <summary>Runs stubs/Host in work (device storage "device") with the steps; the log of this start.</summary>
        static string Start(string host, string work, params string[] steps)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { host, "--data", "device", "--servers", "servers" }.Concat(steps))
                psi.ArgumentList.Add(a);
            string logs = Path.Combine(work, "device");
            var before = Directory.Exists(logs) ? Directory.GetFiles(logs, "log_*.txt", SearchOption.AllDirectories) : new string[0];
            using var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(90000), "the start did not end");
            Assert.True(p.ExitCode == 0, err);
            return string.Join("\n", Directory.GetFiles(logs, "log_*.txt", SearchOption.AllDirectories).Except(before).Select(File.ReadAllText));
        }
    }
}
