using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SkiaSharp;

namespace lorriRo
{
    /// <summary>
    /// Image loading and pixel helpers. Pixel buffers are 32 bits a pixel in Skia's RGBA 8888
    /// order (R in the lowest byte of a uint), with a pitch in bytes; the "16Bit" names are kept
    /// from the time the buffers held RGB565 pixels. The work is done in managed code and Skia.
    /// </summary>
    public static unsafe partial class ImageUtility
    {
        #region Paints

        /// <summary>
        /// Plain paint for copying bitmaps onto a canvas.
        /// </summary>
        public static readonly SKPaint s_blitPaint = new SKPaint() { IsAntialias = false };

        private static readonly Dictionary<(uint, float), SKPaint> s_linePaints = new Dictionary<(uint, float), SKPaint>();

        /// <summary>
        /// Returns a shared, anti-aliased stroke paint with round ends for the colour and width;
        /// callers must not change or dispose it.
        /// </summary>
        public static SKPaint GetLinePaint(SKColor color, float width)
        {
            var key = ((uint)color, width);
            lock (s_linePaints)
            {
                if (!s_linePaints.TryGetValue(key, out var paint))
                {
                    paint = new SKPaint()
                    {
                        Color = color,
                        StrokeWidth = width,
                        Style = SKPaintStyle.Stroke,
                        IsAntialias = true,
                        StrokeCap = SKStrokeCap.Round,
                        StrokeJoin = SKStrokeJoin.Round,
                    };
                    s_linePaints.Add(key, paint);
                }
                return paint;
            }
        }

        #endregion

        #region Colours and gradients

        /// <summary>
        /// Scales each channel by factor, adds offset, then moves the result towards white by pale
        /// (0 = unchanged, 1 = white). Channels are clamped to 0..255; alpha is kept.
        /// </summary>
        public static Color BrightenColor(Color color, float factor, int offset, float pale)
        {
            int r = _Clamp((int)(color.R * factor) + offset);
            int g = _Clamp((int)(color.G * factor) + offset);
            int b = _Clamp((int)(color.B * factor) + offset);
            if (pale > 0)
            {
                r = _Clamp(r + (int)((255 - r) * pale));
                g = _Clamp(g + (int)((255 - g) * pale));
                b = _Clamp(b + (int)((255 - b) * pale));
            }
            return Color.FromArgb(color.A, r, g, b);
        }

        /// <summary>
        /// Fills the rectangle with the gradient's top colour at the top edge down to its bottom
        /// colour at the bottom edge, in the day or night colours as the mode is now. A null
        /// gradient fills nothing.
        /// </summary>
        public static void GradientFill(Bitmap bitmap, Rectangle rect, iGradientColor gradient)
        {
            if (gradient == null)
                return;
            GradientFill(bitmap, rect, gradient.TopColor, gradient.BottomColor);
        }

        /// <summary>
        /// Fills the rectangle with a gradient when one is given; otherwise with the colour,
        /// brightened at the top and darkened at the bottom by factor (0.2 gives 1.2 and 0.8), or
        /// flat when factor is 0.
        /// </summary>
        public static void GradientFill(Bitmap bitmap, Rectangle rect, iColor color, float factor = 0f, iGradientColor gradient = null)
        {
            if (gradient != null)
            {
                GradientFill(bitmap, rect, gradient.TopColor, gradient.BottomColor);
                return;
            }
            if (factor == 0f)
            {
                GradientFill(bitmap, rect, color, color);
                return;
            }
            Color current = color.CurrentColor;
            GradientFill(bitmap, rect, (iColor)BrightenColor(current, 1 + factor, 0, 0), (iColor)BrightenColor(current, 1 - factor, 0, 0));
        }

        /// <summary>
        /// Vertical gradient from top (upper edge) to bottom (lower edge).
        /// </summary>
        public static void GradientFill(Bitmap bitmap, Rectangle rect, iColor top, iColor bottom)
        {
            if (bitmap == null || rect.Width <= 0 || rect.Height <= 0)
                return;
            SKColor topColor = top;
            SKColor bottomColor = bottom;
            var canvas = bitmap.GetCanvas();
            using (var paint = new SKPaint() { Style = SKPaintStyle.Fill, IsAntialias = false })
            {
                if (topColor == bottomColor)
                {
                    paint.Color = topColor;
                    canvas.DrawRect(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), paint);
                    return;
                }
                using (var shader = SKShader.CreateLinearGradient(new SKPoint(rect.X, rect.Top), new SKPoint(rect.X, rect.Bottom),
                    new[] { topColor, bottomColor }, null, SKShaderTileMode.Clamp))
                {
                    paint.Shader = shader;
                    canvas.DrawRect(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), paint);
                }
            }
            bitmap.MarkImageDirty("GradientFill");
        }

        #endregion

        #region Drawing on canvases

        /// <summary>
        /// Draws the icon into the target through its Graphics, scaled to the rectangle when the
        /// sizes differ.
        /// </summary>
        public static void DrawImage(AlphaBitmap icon, Bitmap target, Graphics g, Rectangle dest)
        {
            if (icon == null || g == null)
                return;
            Point? resize = (dest.Width != icon.Width || dest.Height != icon.Height) ? new Point(dest.Width, dest.Height) : (Point?)null;
            icon.Paint(g.Canvas, dest.Location, false, 1f, resize);
            target?.MarkImageDirty("DrawImage");
        }

        /// <summary>
        /// Draws the points as one connected line of the given width (closed back to the first
        /// point when close is set).
        /// </summary>
        public static void DrawLines(SKCanvas canvas, SKColor color, SKPoint[] points, int width, bool close)
        {
            if (canvas == null || points == null || points.Length < 2)
                return;
            using (var path = _CreatePath(points, points.Length, close))
            {
                canvas.DrawPath(path, GetLinePaint(color, Math.Max(1, width)));
            }
        }

        public static void DrawLines(Graphics g, Color565 color, SKPoint[] points, int width, bool close)
        {
            DrawLines(g.Canvas, color.ToSKColor(), points, width, close);
        }

        /// <summary>
        /// Draws a round dot of the given radius on each point from firstIndex on. In dark mode a
        /// colour darker than 255 - threshold in every channel would vanish on the dark map, so
        /// paintColor is drawn instead.
        /// </summary>
        public static void DrawDots(SKCanvas canvas, SKColor color, SKPoint[] points, int radius, bool isDarkMode, uint threshold, Color paintColor, int firstIndex = 0)
        {
            if (canvas == null || points == null)
                return;
            color = _PickInkColor(color, isDarkMode, threshold, paintColor);
            using (var paint = new SKPaint() { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true })
            {
                for (int i = firstIndex; i < points.Length; i++)
                {
                    canvas.DrawCircle(points[i], Math.Max(1, radius), paint);
                }
            }
        }

        /// <summary>
        /// Highlighter dots: drawn as one shape, multiplied onto the map by day (white paper takes
        /// the colour, dark ink stays dark) and screened by night, so overlapping dots of one
        /// stroke do not build up. The mask of the caller is not needed for that.
        /// </summary>
        public static void DrawTransparentDots(SKCanvas canvas, SKColor color, SKPoint[] points, int radius, uint[] highlighterMask, bool isDarkMode, uint threshold, Color paintColor)
        {
            if (canvas == null || points == null || points.Length == 0)
                return;
            color = _PickInkColor(color, isDarkMode, threshold, paintColor);
            using (var path = new SKPath())
            using (var paint = new SKPaint() { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true, BlendMode = isDarkMode ? SKBlendMode.Screen : SKBlendMode.Multiply })
            {
                foreach (var p in points)
                    path.AddCircle(p.X, p.Y, Math.Max(1, radius));
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Highlighter line, blended like DrawTransparentDots.
        /// </summary>
        public static void DrawTransparentLines(SKCanvas canvas, SKColor color, SKPoint[] points, int width, uint[] highlighterMask, bool isDarkMode, uint threshold, Color paintColor)
        {
            if (canvas == null || points == null || points.Length < 2)
                return;
            color = _PickInkColor(color, isDarkMode, threshold, paintColor);
            using (var path = _CreatePath(points, points.Length, false))
            using (var paint = new SKPaint()
            {
                Color = color,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1, width),
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true,
                BlendMode = isDarkMode ? SKBlendMode.Screen : SKBlendMode.Multiply
            })
            {
                canvas.DrawPath(path, paint);
            }
        }

        private static SKColor _PickInkColor(SKColor color, bool isDarkMode, uint threshold, Color paintColor)
        {
            uint limit = 255u - Math.Min(255u, threshold);
            if (isDarkMode && color.Red <= limit && color.Green <= limit && color.Blue <= limit)
                return new SKColor(paintColor.R, paintColor.G, paintColor.B, color.Alpha);
            return color;
        }

        private static SKPath _CreatePath(SKPoint[] points, int count, bool close)
        {
            var path = new SKPath();
            path.MoveTo(points[0]);
            for (int i = 1; i < count; i++)
                path.LineTo(points[i]);
            if (close)
                path.Close();
            return path;
        }

        #endregion

        #region Loading

        /// <summary>
        /// Loads an image file with an optional mask file (the mask's brightness is the opacity).
        /// </summary>
        public static AlphaBitmap LoadBitmapFromFile(string filename, string maskFilename)
        {
            if (string.IsNullOrEmpty(maskFilename) || !File.Exists(maskFilename))
                return new AlphaBitmap(filename, false);
            return new AlphaBitmap(filename, maskFilename);
        }

        /// <summary>
        /// Decodes an image file into a new pixel buffer.
        /// </summary>
        public static Bitmaps.Bitbank LoadBitbankFromFile(string filename)
        {
            using (var skBitmap = SKBitmap.Decode(filename))
            {
                if (skBitmap == null)
                    throw new FileNotFoundException("Image not found or not readable", filename);
                return _SKBitmapToBitbank(Path.GetFileName(filename), skBitmap);
            }
        }

        /// <summary>
        /// Copies the bitmap's pixels into a new pixel buffer.
        /// </summary>
        public static Bitmaps.Bitbank BitmapToBitbank(string name, Bitmap bitmap)
        {
            return _SKBitmapToBitbank(name, bitmap.SKBitmap);
        }

        /// <summary>
        /// Copies a pixel buffer into a new Bitmap of the same size.
        /// </summary>
        public static Bitmap BitbankToBitmap(string name, Bitmaps.Bitbank bitbank)
        {
            var bitmap = new Bitmap(bitbank.Width, bitbank.Height);
            IntPtr dst = bitmap.LockPixels();
            try
            {
                _CopyRows(bitbank.pBits, bitbank.Pitch, dst, bitbank.Width * 4, bitbank.Width, bitbank.Height);
            }
            finally
            {
                bitmap.UnlockPixels();
            }
            bitmap.MarkImageDirty("BitbankToBitmap." + name);
            return bitmap;
        }

        private static Bitmaps.Bitbank _SKBitmapToBitbank(string name, SKBitmap source)
        {
            var bb = new Bitmaps.Bitbank(name, source.Width, source.Height);
            var info = new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var pixmap = source.PeekPixels())
            {
                if (pixmap == null || !pixmap.ReadPixels(info, bb.pBits, bb.Pitch, 0, 0))
                        throw new InvalidOperationException("Could not read the pixels of " + name);
            }
            return bb;
        }

        /// <summary>
        /// Decodes a JPEG (or PNG) held in the first length bytes into the buffer at dst, as RGBA
        /// 8888 rows of width * 4 bytes; the buffer must be large enough. Returns 0 on success and
        /// sets width, height and pitch; any other value means the data could not be decoded.
        /// </summary>
        public static int JpegDecode(byte[] bytes, int length, IntPtr dst, ref int width, ref int height, ref int pitch)
        {
            if (bytes == null || length <= 0 || dst == IntPtr.Zero)
                return -1;
            using (var data = SKData.CreateCopy(new ReadOnlySpan<byte>(bytes, 0, Math.Min(length, bytes.Length))))
            using (var codec = SKCodec.Create(data))
            {
                if (codec == null)
                    return -2;
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                var result = codec.GetPixels(info, dst);
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                    return -3;
                width = info.Width;
                height = info.Height;
                pitch = info.RowBytes;
                return 0;
            }
        }

        #endregion

        #region Pixel buffers

        /// <summary>
        /// Fills the rectangle of a buffer (width x height pixels, pitch bytes a row) with the
        /// colour as it is now (day or night); the rectangle is clipped to the buffer.
        /// </summary>
        public static void FillRectangle(IntPtr pixels, int width, int height, int pitch, Rectangle area, iColor color)
        {
            Rectangle r = Rectangle.Intersect(area, new Rectangle(0, 0, width, height));
            uint value = _ToRgba(color.CurrentColor);
            for (int y = r.Top; y < r.Bottom; y++)
            {
                uint* row = (uint*)((byte*)pixels + y * pitch);
                for (int x = r.Left; x < r.Right; x++)
                    row[x] = value;
            }
        }

        /// <summary>
        /// Fills a whole buffer of the given size (rows of size.Width pixels) with the colour.
        /// </summary>
        public static void ClearImage(IntPtr pixels, Size size, Color color)
        {
            uint value = _ToRgba(color);
            uint* p = (uint*)pixels;
            int count = size.Width * size.Height;
            for (int i = 0; i < count; i++)
                p[i] = value;
        }

        /// <summary>
        /// Copies the source buffer into the destination with its top-left corner at (x, y),
        /// clipped to the destination.
        /// </summary>
        public static void Blit16Bit(IntPtr dst, int x, int y, int dstWidth, int dstHeight, int dstPitch, IntPtr src, int srcWidth, int srcHeight, int srcPitch)
        {
            int sx = Math.Max(0, -x), sy = Math.Max(0, -y);
            int w = Math.Min(srcWidth - sx, dstWidth - (x + sx));
            int h = Math.Min(srcHeight - sy, dstHeight - (y + sy));
            if (w <= 0 || h <= 0)
                return;
            // Rows run bottom-up when copying downwards within one buffer, so no row is read after
            // it has been overwritten.
            bool backwards = src == dst && y > 0;
            for (int i = 0; i < h; i++)
            {
                int row = backwards ? h - 1 - i : i;
                byte* s = (byte*)src + (sy + row) * srcPitch + sx * 4;
                byte* d = (byte*)dst + (y + sy + row) * dstPitch + (x + sx) * 4;
                Buffer.MemoryCopy(s, d, w * 4, w * 4);
            }
        }

        /// <summary>
        /// Copies src into dst at (x, y); dst and src may be the same bitmap (a scroll).
        /// </summary>
        public static void Blit16Bit(Bitmap dst, Bitmap src, int x, int y)
        {
            IntPtr dstPtr = dst.LockPixels();
            IntPtr srcPtr = ReferenceEquals(dst, src) ? dstPtr : src.LockPixels();
            try
            {
                Blit16Bit(dstPtr, x, y, dst.Width, dst.Height, dst.Width * 4, srcPtr, src.Width, src.Height, src.Width * 4);
            }
            finally
            {
                if (!ReferenceEquals(dst, src))
                    src.UnlockPixels();
                dst.UnlockPixels();
            }
            dst.MarkImageDirty("Blit16Bit");
        }

        /// <summary>
        /// Copies srcRect of the source, scaled by zoom (nearest pixel), to dstLoc in the
        /// destination, clipped to the destination.
        /// </summary>
        public static void FastBlitZoom(IntPtr src, Size srcSize, int srcPitch, Rectangle srcRect, IntPtr dst, Size dstSize, int dstPitch, Point dstLoc, double zoom)
        {
            if (zoom <= 0)
                return;
            srcRect = Rectangle.Intersect(srcRect, new Rectangle(Point.Empty, srcSize));
            int w = (int)(srcRect.Width * zoom);
            int h = (int)(srcRect.Height * zoom);
            int x0 = Math.Max(0, dstLoc.X), y0 = Math.Max(0, dstLoc.Y);
            int x1 = Math.Min(dstSize.Width, dstLoc.X + w), y1 = Math.Min(dstSize.Height, dstLoc.Y + h);
            for (int y = y0; y < y1; y++)
            {
                int sy = srcRect.Top + Math.Min(srcRect.Height - 1, (int)((y - dstLoc.Y) / zoom));
                uint* s = (uint*)((byte*)src + sy * srcPitch);
                uint* d = (uint*)((byte*)dst + y * dstPitch);
                for (int x = x0; x < x1; x++)
                {
                    int sx = srcRect.Left + Math.Min(srcRect.Width - 1, (int)((x - dstLoc.X) / zoom));
                    d[x] = s[sx];
                }
            }
        }

        /// <summary>
        /// Rotates and zooms a source area into the destination: the source point
        /// (srcCenterX, srcCenterY) lands on (dstCenterX, dstCenterY), turned by angleRad
        /// (positive is clockwise on screen) and scaled by zoom. Only source pixels inside
        /// [srcXMin, srcXMax) x [srcYMin, srcYMax) are copied; the other destination pixels are
        /// left as they are, or cleared to transparent when clearOutside is set.
        /// </summary>
        public static void RotateFromToIntAccHelper16BitAreaMappedZoom(
            IntPtr src, int srcWidth, int srcHeight, int srcCenterX, int srcCenterY,
            int srcXMin, int srcXMax, int srcYMin, int srcYMax, int srcPitch,
            IntPtr dst, int dstWidth, int dstHeight, int dstCenterX, int dstCenterY, int dstPitch,
            double angleRad, double zoom, bool clearOutside = false)
        {
            if (zoom <= 0)
                return;
            srcXMin = Math.Max(0, srcXMin); srcYMin = Math.Max(0, srcYMin);
            srcXMax = Math.Min(srcWidth, srcXMax); srcYMax = Math.Min(srcHeight, srcYMax);
            // Each destination pixel is mapped back into the source by the inverse rotation.
            double cos = Math.Cos(angleRad) / zoom;
            double sin = Math.Sin(angleRad) / zoom;
            for (int y = 0; y < dstHeight; y++)
            {
                uint* d = (uint*)((byte*)dst + y * dstPitch);
                double dy = y - dstCenterY;
                for (int x = 0; x < dstWidth; x++)
                {
                    double dx = x - dstCenterX;
                    int sx = srcCenterX + (int)Math.Round(dx * cos + dy * sin);
                    int sy = srcCenterY + (int)Math.Round(-dx * sin + dy * cos);
                    if (sx >= srcXMin && sx < srcXMax && sy >= srcYMin && sy < srcYMax)
                        d[x] = *(uint*)((byte*)src + sy * srcPitch + sx * 4);
                    else if (clearOutside)
                        d[x] = 0;
                }
            }
        }

        /// <summary>
        /// Night version of a buffer: each colour channel becomes (c * multiplier) >> shift (3 and
        /// 3 give 3/8), then moves towards the pixel's grey by (1 - 1/2^desaturate) when
        /// desaturate is above 0. Alpha is kept.
        /// </summary>
        public static void DarkenImage(IntPtr src, IntPtr dst, int width, int height, uint multiplier, int shift, int desaturate = 0)
        {
            uint* s = (uint*)src;
            uint* d = (uint*)dst;
            int count = width * height;
            for (int i = 0; i < count; i++)
            {
                uint c = s[i];
                int r = (int)((c & 0xFF) * multiplier >> shift);
                int g = (int)(((c >> 8) & 0xFF) * multiplier >> shift);
                int b = (int)(((c >> 16) & 0xFF) * multiplier >> shift);
                if (desaturate > 0)
                {
                    int grey = (r + g + g + b) >> 2;
                    r = grey + ((r - grey) >> desaturate);
                    g = grey + ((g - grey) >> desaturate);
                    b = grey + ((b - grey) >> desaturate);
                }
                d[i] = (c & 0xFF000000) | ((uint)_Clamp(b) << 16) | ((uint)_Clamp(g) << 8) | (uint)_Clamp(r);
            }
        }

        /// <summary>
        /// Night version of a bitmap: every colour channel scaled by brightness/256 (160 gives
        /// 62.5 %). Both bitmaps must have the same size.
        /// </summary>
        public static void DarkenImage(SKBitmap src, SKBitmap dst, int brightness)
        {
            if (src == null || dst == null)
                return;
            using (var canvas = new SKCanvas(dst))
            using (var paint = new SKPaint())
            {
                float f = brightness / 256f;
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    f, 0, 0, 0, 0,
                    0, f, 0, 0, 0,
                    0, 0, f, 0, 0,
                    0, 0, 0, 1, 0,
                });
                paint.BlendMode = SKBlendMode.Src;
                canvas.DrawBitmap(src, 0, 0, paint);
            }
        }

        /// <summary>
        /// Inverted night version of a buffer (white paper becomes dark): each channel becomes
        /// ((255 - c) * multiplier) >> 3. Alpha is kept.
        /// </summary>
        public static void InvertImage(IntPtr src, IntPtr dst, int width, int height, int multiplier)
        {
            uint* s = (uint*)src;
            uint* d = (uint*)dst;
            int count = width * height;
            for (int i = 0; i < count; i++)
            {
                uint c = s[i];
                uint r = ((255 - (c & 0xFF)) * (uint)multiplier) >> 3;
                uint g = ((255 - ((c >> 8) & 0xFF)) * (uint)multiplier) >> 3;
                uint b = ((255 - ((c >> 16) & 0xFF)) * (uint)multiplier) >> 3;
                d[i] = (c & 0xFF000000) | ((uint)_Clamp((int)b) << 16) | ((uint)_Clamp((int)g) << 8) | (uint)_Clamp((int)r);
            }
        }

        /// <summary>
        /// Inverts the colours of the locked bitmap in place (a plate's white paper turns black);
        /// in night mode the result is also halved, to save battery.
        /// </summary>
        public static void InvertColors2(BitmapData data, bool nightMode)
        {
            InvertImage(data.Scan0, data.Scan0, data.Width, data.Height, nightMode ? 4 : 8);
        }

        /// <summary>
        /// Halves every colour channel of the locked bitmap in place.
        /// </summary>
        public static void DarkenBitmap50(BitmapData data)
        {
            DarkenImage(data.Scan0, data.Scan0, data.Width, data.Height, 1, 1);
        }

        /// <summary>
        /// Halves every colour channel of the buffer in place.
        /// </summary>
        public static void DarkenBitmap50(Bitmaps.Bitbank bitbank)
        {
            for (int y = 0; y < bitbank.Height; y++)
            {
                IntPtr row = bitbank.pBits + y * bitbank.Pitch;
                DarkenImage(row, row, bitbank.Width, 1, 1, 1);
            }
        }

        /// <summary>
        /// Blends src onto the locked destination at (x, y) with opacity 0..255; source pixels of
        /// the transparent colour are skipped.
        /// </summary>
        public static void AlphaBlend(Bitmap dst, BitmapData dstData, Bitmap src, BitmapData srcData, int x, int y, int opacity, Color transparentColor)
        {
            uint transparent = _ToRgba(transparentColor) & 0x00FFFFFF;
            int w = Math.Min(src.Width, dst.Width - x);
            int h = Math.Min(src.Height, dst.Height - y);
            for (int row = Math.Max(0, -y); row < h; row++)
            {
                uint* s = (uint*)((byte*)srcData.Scan0 + row * srcData.Stride);
                uint* d = (uint*)((byte*)dstData.Scan0 + (y + row) * dstData.Stride);
                for (int col = Math.Max(0, -x); col < w; col++)
                {
                    uint sc = s[col];
                    if ((sc & 0x00FFFFFF) == transparent)
                        continue;
                    uint dc = d[x + col];
                    uint r = ((sc & 0xFF) * (uint)opacity + (dc & 0xFF) * (uint)(255 - opacity)) / 255;
                    uint g = (((sc >> 8) & 0xFF) * (uint)opacity + ((dc >> 8) & 0xFF) * (uint)(255 - opacity)) / 255;
                    uint b = (((sc >> 16) & 0xFF) * (uint)opacity + ((dc >> 16) & 0xFF) * (uint)(255 - opacity)) / 255;
                    d[x + col] = (dc & 0xFF000000) | (b << 16) | (g << 8) | r;
                }
            }
        }

        /// <summary>
        /// Opacity mask of a georeferenced plate drawn over the map: white paper becomes clear and
        /// dark ink opaque, so each mask byte is 255 - min(r, g, b) of its pixel.
        /// </summary>
        public static void CreateGeoPlateOpacityMask(uint* pixels, byte* mask, int width, int height)
        {
            int count = width * height;
            for (int i = 0; i < count; i++)
            {
                uint c = pixels[i];
                uint min = Math.Min(c & 0xFF, Math.Min((c >> 8) & 0xFF, (c >> 16) & 0xFF));
                mask[i] = (byte)(255 - min);
            }
        }

        private static void _CopyRows(IntPtr src, int srcPitch, IntPtr dst, int dstPitch, int width, int height)
        {
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy((byte*)src + y * srcPitch, (byte*)dst + y * dstPitch, width * 4, width * 4);
        }

        private static uint _ToRgba(Color c)
        {
            return ((uint)c.A << 24) | ((uint)c.B << 16) | ((uint)c.G << 8) | c.R;
        }

        private static int _Clamp(int value)
        {
            return value < 0 ? 0 : (value > 255 ? 255 : value);
        }

        #endregion
    }
}
