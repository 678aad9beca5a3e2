using System;
using Xunit;

namespace lorriRo.Tests
{
    public class MapTests
    {
        // The code compares map modes by order ("at or above Raster" means raster charts are
        // drawn; loading waits for the tile layer only above P1; radar and weather controls show
        // from Chart/_Clouds up), so the order is a rule of its own.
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
    }
}
