using System;
using System.Collections.Generic;
using SkiaSharp;

namespace lorriRo
{
    public static partial class ImageUtility
    {
        /// <summary>
        /// Drawing of the terrain band of the vertical profile.
        /// </summary>
        public static class VertProf
        {
            /// <summary>
            /// One terrain sample: its pixel column X, the pixel row Y of the terrain top, and
            /// MaxY, the row of the warning altitude (terrain at or below it, y >= MaxY, is safe).
            /// </summary>
            public struct ProfileLineSample
            {
                public int X;
                public int Y;
                public int MaxY;

                public ProfileLineSample(int x, int y, int maxY)
                {
                    X = x;
                    Y = y;
                    MaxY = maxY;
                }
            }

            /// <summary>
            /// Fills the terrain under the profile line, column by column from leftMargin, with
            /// the terrain top interpolated between samples. Rows at or below a sample's MaxY are
            /// safe, up to safeThreshold rows above it warning, higher critical; the top two rows
            /// of the safe and critical parts use their darker colours as an outline.
            /// </summary>
            public static void DrawVerticalProfileLines(Bitmap image, Color565 safeColorBlack, Color565 safeColor, Color565 warningColor,
                Color565 criticalColor, Color565 criticalColorBlack, List<ProfileLineSample> samples, int safeThreshold, int leftMargin)
            {
                if (image == null || samples == null || samples.Count == 0)
                    return;
                int width = image.Width;
                int height = image.Height;
                uint safe = _ToPixel(safeColor), safeDark = _ToPixel(safeColorBlack), warn = _ToPixel(warningColor);
                uint crit = _ToPixel(criticalColor), critDark = _ToPixel(criticalColorBlack);

                IntPtr bits = image.LockPixels();
                try
                {
                    unsafe
                    {
                        var prev = samples[0];
                        for (int i = 0; i < samples.Count; i++)
                        {
                            var cur = samples[i];
                            int x0 = Math.Max(leftMargin, i == 0 ? cur.X : prev.X + 1);
                            for (int x = x0; x <= cur.X && x < width; x++)
                            {
                                int span = cur.X - prev.X;
                                double t = span > 0 ? (x - prev.X) / (double)span : 1d;
                                int top = (int)Math.Round(prev.Y + (cur.Y - prev.Y) * t);
                                int maxY = (int)Math.Round(prev.MaxY + (cur.MaxY - prev.MaxY) * t);
                                uint* column = (uint*)bits + x;
                                for (int y = Math.Max(0, top); y < height; y++)
                                {
                                    uint pixel;
                                    bool outline = y - top < 2;
                                    if (y >= maxY)
                                        pixel = outline ? safeDark : safe;
                                    else if (maxY - y <= safeThreshold)
                                        pixel = warn;
                                    else
                                        pixel = outline ? critDark : crit;
                                    column[y * width] = pixel;
                                }
                            }
                            prev = cur;
                        }
                    }
                }
                finally
                {
                    image.UnlockPixels();
                }
                image.MarkImageDirty("DrawVerticalProfileLines");
            }

            private static uint _ToPixel(Color565 c)
            {
                return 0xFF000000u | ((uint)c.b << 16) | ((uint)c.g << 8) | (uint)c.r;
            }
        }
    }
}
