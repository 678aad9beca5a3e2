using System;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    [Collection("ApplicationTime")]    // the timer test and the layer-lock test both move the program's clock
    public class MapTests
    {
        // The code compares map modes by order ("at or above Raster" means raster charts are
        // drawn; loading waits for the tile layer only above P1; radar and weather controls show
        // from Chart/_Clouds up), so the order is a rule of its own; VFR and IFR are also read by number.
        [Fact]
        public void ModeOrderSeparatesMapFreeVectorAndRasterModes()
        {
            var raster = new[] { AviationMap.ModeType.VFR, AviationMap.ModeType.LowIFR, AviationMap.ModeType.HighIFR, AviationMap.ModeType.Custom };
            foreach (var mode in raster)
            {
                Assert.True(mode >= AviationMap.ModeType.Raster, mode + " draws raster tiles");
                Assert.True(mode > AviationMap.ModeType.P1, mode + " waits for the tile layer");
            }
            Assert.True(AviationMap.ModeType.Vector < AviationMap.ModeType.Raster);
            Assert.True(AviationMap.ModeType.Vector <= AviationMap.ModeType.P1, "vector mode has no tile layer to wait for");
            Assert.True(AviationMap.ModeType.Vector >= AviationMap.ModeType.Chart && AviationMap.ModeType.Vector >= AviationMap.ModeType._Clouds);
            foreach (var mode in new[] { AviationMap.ModeType.InstrumentsPanel, AviationMap.ModeType.NonGeorefPlates, AviationMap.ModeType.Preview })
            {
                Assert.True(mode < AviationMap.ModeType.Chart, mode + " shows no radar");
                Assert.True(mode < AviationMap.ModeType._Clouds, mode + " hides the weather form");
                Assert.True(mode < AviationMap.ModeType.Charts, mode + " shows no georeferenced map");
            }

            // IsVFRorIFR reads VFR and the IFR modes as the values 60 to 62 (the long press's Browse Map Legends).
            TestSetup.StartApp();
            var map = CurrentState.AviationMap;
            var field = typeof(AviationMap).GetField("_mapMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var before = field.GetValue(map);
            try
            {
                foreach (var mode in new[] { AviationMap.ModeType.VFR, AviationMap.ModeType.LowIFR, AviationMap.ModeType.HighIFR, AviationMap.ModeType.Custom,
                    AviationMap.ModeType.Vector, AviationMap.ModeType.InstrumentsPanel })
                {
                    field.SetValue(map, map.MapModes[mode]);
                    Assert.True(map.IsVFRorIFR == (mode == AviationMap.ModeType.VFR || AviationMap.IsIfrModeType(mode)), mode + " is VFR or IFR");
                }
            }
            finally
            {
                field.SetValue(map, before);
            }
        }

        static MapProjection Projection(Coordinate center, int scale)
        {
            var proj = new MapProjection("MapTests", 800, 600);
            proj.PreCompute(10, center, 800, 600, Map.PIXELS_PER_METER, scale, Angle.Zero);
            return proj;
        }

        [Fact]
        public void ZoomAndPanChangeTheProjection()
        {
            var center = Coordinate.FromDegrees(45.0, -100.0);
            var east = Coordinate.FromDegrees(45.0, -99.9);
            var proj = Projection(center, 100000);

            proj.CoordToScreenXY(center, out int cx, out int cy);
            Assert.InRange(cx, 399, 401);
            Assert.InRange(cy, 299, 301);
            proj.CoordToScreenXY(east, out int ex, out int ey);
            Assert.True(ex > cx, "east is to the right on a north-up map");
            Assert.InRange(ey, cy - 1, cy + 1);

            // Zooming out (twice the scale) halves the distance on screen.
            var zoomedOut = Projection(center, 200000);
            zoomedOut.CoordToScreenXY(east, out int zx, out _);
            Assert.InRange(zx - cx, (ex - cx) / 2 - 1, (ex - cx) / 2 + 1);

            // Panning east brings the east point to the middle.
            var panned = Projection(east, 100000);
            panned.CoordToScreenXY(east, out int px, out _);
            Assert.InRange(px, 399, 401);
            Assert.True(panned.ScreenXYToCoord(400, 300).Longitude.BaseUnits > center.Longitude.BaseUnits);
        }

        [Fact]
        public void Color565KeepsFiveSixFiveBitsAndWidensThemBack()
        {
            var red = ImageUtility.Color565.FromColor(System.Drawing.Color.FromArgb(255, 0, 0));
            Assert.Equal(31, red.R);
            Assert.Equal(0, red.G);
            Assert.Equal(255, red.r);
            var gray = ImageUtility.Color565.FromColor(System.Drawing.Color.FromArgb(188, 188, 188));
            Assert.Equal(gray.Value, ImageUtility.Color565.FromARGB(unchecked((int)0xFFBCBCBC)).Value);
            // Out-of-range channels are clamped to the field widths.
            Assert.Equal(0xFFFF, ImageUtility.Color565.FromRGB565Values(40, 99, 40).Value);
        }

        static void Pinned(uint[] a, uint[] b, Action<IntPtr, IntPtr> action)
        {
            var ha = System.Runtime.InteropServices.GCHandle.Alloc(a, System.Runtime.InteropServices.GCHandleType.Pinned);
            var hb = System.Runtime.InteropServices.GCHandle.Alloc(b, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { action(ha.AddrOfPinnedObject(), hb.AddrOfPinnedObject()); }
            finally { ha.Free(); hb.Free(); }
        }

        // The map's layer locks (Lock.Locker, the image manager's overlays and fading): a writer kept waiting past its
        // wait time by a lock that was never released takes the lock once that lock expires, and does not wait for ever.
        [Fact]
        public void AWriterWaitingOnAnExpiredLayerLockTakesIt()
        {
            var locker = new Lock.Locker("Overlays");
            Time.UpdateApplicationTime();
            locker.LockWrite("Stale", 100);
            var waiter = System.Threading.Tasks.Task.Run(() => locker.LockWrite("Add", 50));
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (!waiter.IsCompleted && DateTime.UtcNow < until)
            {
                Time.UpdateApplicationTime();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(waiter.IsCompleted, "the writer still waits");
            Assert.False(locker.IsSafeToWrite("Other"));
        }

        [Fact]
        public void ZoomedBlitRepeatsPixelsAndClipsToTheTarget()
        {
            uint[] src = { 0xFF0000FF, 0xFF00FF00 };
            uint[] dst = new uint[3 * 2];
            Pinned(src, dst, (s, d) => ImageUtility.FastBlitZoom(s, new System.Drawing.Size(2, 1), 8, new System.Drawing.Rectangle(0, 0, 2, 1),
                d, new System.Drawing.Size(3, 2), 12, new System.Drawing.Point(0, 0), 2.0));
            Assert.Equal(new uint[] { 0xFF0000FF, 0xFF0000FF, 0xFF00FF00, 0xFF0000FF, 0xFF0000FF, 0xFF00FF00 }, dst);
        }

        [Fact]
        public void QuarterTurnRotationMovesRowsIntoColumns()
        {
            // A 3x1 strip rotated 90 degrees about its middle becomes a 1x3 column.
            uint[] src = { 1, 2, 3 };
            uint[] dst = new uint[3];
            Pinned(src, dst, (s, d) => ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(s, 3, 1, 1, 0, 0, 3, 0, 1, 12,
                d, 1, 3, 0, 1, 4, Math.PI / 2, 1.0));
            Assert.Equal(new uint[] { 1, 2, 3 }, dst);
        }

        [Fact]
        public void NightDarkeningScalesColourAndKeepsAlpha()
        {
            uint[] px = { 0x80C86432 };   // A=0x80, B=0xC8, G=0x64, R=0x32
            uint[] dark = new uint[1];
            Pinned(px, dark, (s, d) => ImageUtility.DarkenImage(s, d, 1, 1, 1, 1));
            px = dark;
            Assert.Equal(0x80643219u, px[0]);
        }

        // Chart tiles arrive as JPEG bytes and are decoded straight into a tile's pixel block.
        [Fact]
        public void TileJpegDecodesIntoRgbaRows()
        {
            byte[] jpeg;
            using (var bmp = new SkiaSharp.SKBitmap(4, 3))
            {
                bmp.Erase(new SkiaSharp.SKColor(0, 0, 255));
                using var img = SkiaSharp.SKImage.FromBitmap(bmp);
                using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 95);
                jpeg = data.ToArray();
            }
            IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * 3 * 4);
            try
            {
                int width = 0, height = 0, pitch = 0;
                Assert.Equal(0, ImageUtility.JpegDecode(jpeg, jpeg.Length, block, ref width, ref height, ref pitch));
                Assert.Equal((4, 3, 16), (width, height, pitch));
                uint pixel = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(block, 16 + 4);
                Assert.InRange(pixel >> 16 & 0xFF, 240u, 255u);   // blue, R in the low byte
                Assert.InRange(pixel & 0xFF, 0u, 15u);
                Assert.NotEqual(0, ImageUtility.JpegDecode(new byte[] { 1, 2, 3 }, 3, block, ref width, ref height, ref pitch));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(block);
            }
        }

        // Job 1: an aircraft icon whose file is missing (a setting from another device) gives way to the plain airplane.
        [Fact]
        public void MissingAircraftIconFallsBackToTheAirplane()
        {
            TestSetup.StartApp();
            new MapLayers.AirplaneLayer(Constants.ImagesDir + "PositionIcons/", "NoSuchIcon", new Dictionary<int, int[]>());
            Assert.Contains("AircraftIcon-Airplane#", MapLayers.AirplaneLayer.Icon.Name);
        }

        #region The map's screen, through the start (stubs/Host in its own process)

        // Job 1: over the sample airports (a plan opened from a file puts them on the map, a pan
        // brings them to the middle, ZoomIn to where labels show), the switch to Vector shows in
        // the next PNG without a touch (the streamed chart gives way to the airports' vector drawing), a pan and a zoom leave one
        // set of what the map draws (each frame starts on the background: no rose, line or label
        // of an earlier frame stays), and the own ship the simulation puts at the map's centre
        // shows with its rose.
        [Fact]
        public void MapShowsModeSwitchPanZoomAndOwnShipEachOnce()
        {
            string work = _NewWork("map");
            try
            {
                TestSetup.WritePlan(work, "KPAO", "KHWD");
                var steps = new List<string> { "--drag", "208,349,640,400", "--wait", "2000" };
                for (int i = 0; i < 7; i++)       // the composite's zooms, then the sectional's, to 60 nm
                    steps.AddRange(new[] { "--tap", "1220,584", "--wait", "1500" });
                steps.AddRange(new[] { "--wait", "1000", "--shot", "vfr.png",
                    "--tap", "94,740", "--wait", "2000", "--tap", "80,97", "--wait", "2500", "--shot", "vector.png",
                    "--drag", "500,300,700,400", "--wait", "2500", "--shot", "pan.png",
                    "--tap", "1220,584", "--wait", "2500", "--shot", "zoom.png",
                    // Main menu, Start Simulation Mode, Show Simulation Controls; Back takes the default altitude.
                    "--key", "Menu", "--wait", "2000", "--tap", "177,637", "--wait", "2000", "--tap", "330,545", "--wait", "1500",
                    "--key", "Back", "--wait", "1500", "--shot", "ownship.png" });
                string log = _StartToMainMap(work, new[] { "--view", "plan.fpl" }, steps);

                Assert.Contains("StatusMessage[1.7]: 'Vector [width", log);
                Assert.Contains("Starting SIM Mode at:", log);
                int vfr = _Drawn(work, "vfr.png"), vector = _Drawn(work, "vector.png"), pan = _Drawn(work, "pan.png"), zoom = _Drawn(work, "zoom.png");
                Assert.True(Math.Abs(vector - vfr) > 1000, $"the mode switch did not show: {vfr} -> {vector}");
                Assert.True(pan < vector * 1.3 && zoom < pan * 1.3, $"earlier frames stay: {vector}, {pan}, {zoom}");
                Assert.True(_Drawn(work, "ownship.png") > zoom + 3000, "the own ship did not show");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // Job 39: Tools -> Sketch -> "On Map", a pen stroke dragged over the map shows in the next
        // PNG (the sketch layer draws it into the map's base image), and stays once sketch mode is
        // left; the sketch is saved.
        [Fact]
        public void PenStrokeOnTheMapShowsAndStaysAfterSketchMode()
        {
            string work = _NewWork("sketch");
            try
            {
                string log = _StartToMainMap(work, new string[0], new List<string> {
                    "--tap", "990,740", "--wait", "2000", "--tap", "1060,729", "--wait", "2500", "--tap", "80,125", "--wait", "2500", "--shot", "sketch.png",
                    "--drag", "400,300,800,500", "--wait", "2500", "--shot", "stroke.png",
                    "--tap", "18,740", "--wait", "2500", "--shot", "after.png" });

                Assert.Contains("FORM SHOWN!: Form[SelectSketchForm", log);
                Assert.True(File.Exists(Path.Combine(work, "device", "files", ".local", "share", "iFly", "Assets", "User", "#Sketches", "Map.ism")));
                using var sketch = SKBitmap.Decode(Path.Combine(work, "sketch.png"));
                using var stroke = SKBitmap.Decode(Path.Combine(work, "stroke.png"));
                using var after = SKBitmap.Decode(Path.Combine(work, "after.png"));
                // Points along the stroke clear of the rose's ring, letters and own ship: the pen's red
                // is there after the stroke and after sketch mode, not before.
                foreach (double t in new[] { 0.05, 0.35, 0.65, 0.8 })
                {
                    int x = (int)(400 + 400 * t), y = (int)(300 + 200 * t);
                    Assert.False(_PenNear(sketch, x, y), $"red at {x},{y} before the stroke");
                    Assert.True(_PenNear(stroke, x, y), $"the stroke does not show at {x},{y}");
                    Assert.True(_PenNear(after, x, y), $"the stroke is gone after sketch mode at {x},{y}");
                }
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        static string _NewWork(string name) => TestSetup.NewWork(name);

        /// <summary>The first start (it copies the seed databases; a slower machine that stopped before
        /// starts again), then the next start with the steps once the main map shows: Back closes the
        /// first-run prompts, the licence refusals and the location prompt that follows them (on the
        /// main map it does nothing). The log of that start.</summary>
        static string _StartToMainMap(string work, string[] before, List<string> steps)
        {
            string host = TestSetup.Host;
            StartTests.FirstStart(host, work);
            var all = new List<string>(before) { "--wait", "4000" };
            for (int i = 0; i < 24; i++)
                all.AddRange(new[] { "--key", "Back", "--wait", "1500" });
            all.AddRange(steps);
            return StartTests.Start(host, work, all.ToArray());
        }

        /// <summary>Pixels of the map's middle (clear of the instruments, buttons and status line) not of
        /// its most common colour, the background.</summary>
        static int _Drawn(string work, string png)
        {
            using var shot = SKBitmap.Decode(Path.Combine(work, png));
            var pixels = new List<SKColor>();
            for (int y = 200; y < 680; y++)
                for (int x = 150; x < 1150; x++)
                    pixels.Add(shot.GetPixel(x, y));
            var bg = pixels.GroupBy(c => c).OrderByDescending(g => g.Count()).First().Key;
            return pixels.Count(c => Math.Max(Math.Abs(c.Red - bg.Red), Math.Max(Math.Abs(c.Green - bg.Green), Math.Abs(c.Blue - bg.Blue))) > 40);
        }

        static bool _PenNear(SKBitmap shot, int x, int y)
        {
            for (int dy = -4; dy <= 4; dy++)
            {
                var c = shot.GetPixel(x, y + dy);
                if (c.Red > 200 && c.Green < 160 && c.Blue < 160)
                    return true;
            }
            return false;
        }

        #endregion
    }
}
