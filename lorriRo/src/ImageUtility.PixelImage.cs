using System;
using System.Collections.Generic;
using System.Drawing;
using SkiaSharp;

namespace lorriRo
{
    public static partial class ImageUtility
    {
        /// <summary>
        /// A small icon kept as the offsets of its visible pixels from its anchor. Images are read once from "Obstructions/{name}.png" under the images folder
        /// and shared.
        /// </summary>
        public class PixelImage
        {
            private static Dictionary<string, PixelImage> s_shapes;

            public readonly string Name;
            private Point[] _offsets;
            public Point MinPoint;
            public Point MaxPoint;

            private PixelImage(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Creates the shared image table; images already loaded are kept.
            /// </summary>
            public static void InitializeShapes()
            {
                if (s_shapes == null)
                    s_shapes = new Dictionary<string, PixelImage>();
            }

            /// <summary>
            /// Returns the named image, reading it on first use; throws when the file is missing.
            /// </summary>
            public static PixelImage Load(string name)
            {
                InitializeShapes();
                lock (s_shapes)
                {
                    if (!s_shapes.TryGetValue(name, out var image))
                    {
                        image = _Read(name, Constants.ImagesDir + "Obstructions/" + name + ".png");
                        s_shapes.Add(name, image);
                    }
                    return image;
                }
            }

            /// <summary>
            /// One image a size, indexed like Obstruction.IconSize (Small, Medium, Large, Huge):
            /// entry i is "{name}{i}". Sizes below smallest have no image and stay null.
            /// </summary>
            public static PixelImage[] LoadArray(string name, int smallest = 1)
            {
                var images = new PixelImage[4];
                for (int i = smallest; i < images.Length; i++)
                    images[i] = Load(name + i);
                return images;
            }

            /// <summary>
            /// Moves the anchor to the middle of the bottom row, so the icon stands on its point.
            /// </summary>
            public void CenterOnBottom()
            {
                int dx = (MinPoint.X + MaxPoint.X) / 2;
                int dy = MaxPoint.Y;
                for (int i = 0; i < _offsets.Length; i++)
                    _offsets[i] = new Point(_offsets[i].X - dx, _offsets[i].Y - dy);
                MinPoint = new Point(MinPoint.X - dx, MinPoint.Y - dy);
                MaxPoint = new Point(MaxPoint.X - dx, MaxPoint.Y - dy);
            }

            private static PixelImage _Read(string name, string path)
            {
                using (var bitmap = SKBitmap.Decode(path))
                {
                    if (bitmap == null)
                        throw new System.IO.FileNotFoundException("PixelImage not found", path);
                    var offsets = new List<Point>();
                    int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            var c = bitmap.GetPixel(x, y);
                            if (c.Alpha == 0)
                                continue;
                            offsets.Add(new Point(x, y));
                            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                        }
                    }
                    var image = new PixelImage(name) { _offsets = offsets.ToArray() };
                    if (offsets.Count > 0)
                    {
                        image.MinPoint = new Point(minX, minY);
                        image.MaxPoint = new Point(maxX, maxY);
                    }
                    return image;
                }
            }
        }
    }
}
