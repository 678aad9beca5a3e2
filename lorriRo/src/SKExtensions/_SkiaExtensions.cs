/*
 * Converts points, rectangles and colors between SkiaSharp and System.Drawing, and adds small
 * helpers for centers, scaling and canvas size. Conversions to System.Drawing cast floats to int,
 * which truncates toward zero, so fractional positions are lost; the other direction converts
 * exactly.
 */
using System.Drawing;
using SkiaSharp;

namespace lorriRo.SKExtensions
{
    public static class _SkiaExtensions
    {
        public static Point ToSD(this SKPoint p)
        {
            // Truncation, not rounding: (2.9, -1.7) becomes (2, -1).
            return new Point((int)p.X, (int)p.Y);
        }

        public static Point? ToSD(this SKPoint? p)
        {
            if (p == null) return null;
            return new Point((int)p.Value.X, (int)p.Value.Y);
        }

        public static Rectangle ToSD(this SKRect r)
        {
            // Width and Height are truncated separately from Left and Top, so a rect spanning 0.6
            // to 10.4 becomes x 0 with width 9, and its right edge moves from 10.4 to 9.
            return new Rectangle((int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
        }

        public static SKRect ToSK(this Rectangle r)
        {
            return iRect.Create(r.Left, r.Top, r.Width, r.Height);
        }

        public static SKPoint ToSK(this System.Drawing.Point p)
        {
            return new SKPoint(p.X, p.Y);
        }

        public static SKColor ToSK(this System.Drawing.Color c)
        {
            // SKColor takes alpha last, while FromArgb in the reverse conversion takes it first.
            return new SKColor(c.R,c.G,c.B,c.A);
        }

        public static SKPoint GetCenter(this SKRect r)
        {
            return new SKPoint(0.5f * (r.Left + r.Right), 0.5f * (r.Top + r.Bottom));
        }

        public static SKPoint GetCenter(this Rectangle r)
        {
            return new SKPoint(0.5f * (r.Left + r.Right), 0.5f * (r.Top + r.Bottom));
        }

        public static SKPoint Scale(this SKPoint p, float scale)
        {
            return new SKPoint(scale * p.X, scale * p.Y);
        }

        public static System.Drawing.Color ToSD(this SKColor c)
        {
            return System.Drawing.Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
        }

        public static int Width(this SKCanvas c)
        {
            // DeviceClipBounds is the current clip in device pixels, so a clipped canvas reports
            // the clip's size, not the surface's.
            return c.DeviceClipBounds.Width;
        }

        public static int Height(this SKCanvas c)
        {
            return c.DeviceClipBounds.Height;
        }
    }
}
