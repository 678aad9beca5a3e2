/*
 * Draws METAR station symbols: a flight-category dot image, a wind barb built from a staff,
 * pennants, full barbs and half barbs, and optional pressure and airport text. It also holds
 * winds-aloft bounds and serialization, and the compact TAF header record. A BarbData is filled
 * from a METAR stub or a wind sample, and that step rejects calm or directionless winds. Its
 * BarbDrawData then turns direction and length into screen offsets through Rotate. DrawWindBarb
 * draws the staff, and DrawBarbs adds the barbs along it. Taf.Stub packs a flight-rule timeline
 * into two 32-bit words and decodes it by half-hour.
 */
using lorriRo.Data;
using Microsoft.VisualBasic.CompilerServices;
using Plugin.InAppBilling;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Serialization;

namespace lorriRo
{
    public partial class Weather
    {
        /// <summary>
        /// Draws one station symbol per Draw call. Geometry comes from the instance's circle and
        /// line sizes. The image arrays and the triangle point buffer are static, so every instance
        /// shares them.
        /// </summary>
        public class WindBarbRenderer
        {
            /// <summary>
            /// Per-barb working state: pens, speeds, direction in degrees and the staff's inner
            /// end. The Configure_ methods fill the wind fields, and DrawData holds the derived
            /// screen geometry.
            /// </summary>
            public class BarbData
            {
                /// <summary>
                /// Tuple order is (drawing pen, outline pen) as passed to SetGraphics. The drawing
                /// routines stroke InnerPen first when it is non-null and OuterPen on top of it.
                /// </summary>
                public (iPen OuterPen, iPen InnerPen) pens;
                /// <summary>
                /// Pens for gust barbs. They fall back to the same tuple as pens when no gust pen
                /// is given.
                /// </summary>
                public (iPen OuterPen, iPen InnerPen) gustPens;
                public iBrush fillBrush;
                public int lineLength;

                /// <summary>
                /// Created once and reused. Its Configure must run after the wind fields are set,
                /// because it reads windDirDeg, lineLength and center.
                /// </summary>
                public BarbDrawData DrawData = new BarbDrawData();

                /// <summary>
                /// Knots as a byte. The METAR configure paths reject 255 along with speeds of 3 or
                /// less.
                /// </summary>
                public byte windSpd;
                public int gustSpd;
                public int windDirDeg;
                public bool isWindVariable;

                /// <summary>
                /// The staff's inner end, which is the point the barb lines lead toward. The
                /// Configure_ methods overwrite it.
                /// </summary>
                public Point center;

                /// <summary>
                /// Stores the pens, brush and staff length. Passing no gust pen reuses the main
                /// pair, so gust barbs then look the same as wind barbs.
                /// </summary>
                public void SetGraphics(iPen pen, iPen outlinePen, iBrush fillBrush, int lineLength, iPen gustPen = null,
                    iPen gustPenOutline = null)
                {
                    pens = (pen, outlinePen);
                    this.fillBrush = fillBrush;
                    this.lineLength = lineLength;
                    gustPens = gustPen == null ? pens : (gustPen, gustPenOutline);
                }

                /// <summary>
                /// Both values stay 0 until Setup is called. At 0, Configure_ForMetarLayer skips
                /// the rotation and the centre-shift adjustment.
                /// </summary>
                private int _windDirOffset;
                private int _mapRotateDeg;

                public void Setup(int windDirOffset, int mapRotateDeg)
                {
                    _windDirOffset = windDirOffset;
                    _mapRotateDeg = mapRotateDeg;
                }

                /// <summary>
                /// Fills the fields from a METAR stub for a map layer. Returns false for speeds of
                /// 3 or less, for 255, for a point at (0,0) or for a null direction. windSpd and
                /// center are assigned before these checks, so they hold the rejected stub's values
                /// after a false return.
                /// </summary>
                public bool Configure_ForMetarLayer(Metar.Stub m)
                {
                    windSpd = m.WindSpeed;
                    center = (Point) m.tempPoint;

                    if (windSpd <= 3 || windSpd == 255 || (center.X == 0 && center.Y == 0)) return false;

                    Angle dir = m.WindDir;
                    if (dir.IsNull) return false;

                    gustSpd = m.GustSpeed;
                    windDirDeg = dir.Degrees360;


                    // Map rotation turns the drawn direction. For example, 350 + 20 = 370 wraps to
                    // 10, and 10 − 30 = −20 wraps to 340. A single wrap step is enough while the
                    // rotation stays within ±360.
                    if (_mapRotateDeg != 0)
                    {
                        windDirDeg += _mapRotateDeg;
                        if (windDirDeg >= 360)
                            windDirDeg -= 360;
                        else if (windDirDeg < 0)
                            windDirDeg += 360;
                    }

                    // The offset changes only the local dir used for the centre shift below.
                    // windDirDeg has already been taken, so the drawn barb angle does not include
                    // it.
                    if (dir.IsValid && _windDirOffset != 0)
                    {
                        dir.Degrees += _windDirOffset;
                        dir.Normalize();
                    }

                    // Moves the centre 8.5 px toward dir, truncated to whole pixels. At 90° the
                    // shift is dx = 8, dy = 0. At 180° it is dx = 0, dy = 8 (down).
                    int dy = (int) (dir.CosOf() * -8.5);
                    int dx = (int) (dir.SinOf() * 8.5);

                    center.X += dx;
                    center.Y += dy;

                    return true;
                }

                /// <summary>
                /// Like Configure_ForMetarLayer but takes the centre directly. It applies no
                /// rotation, offset or shift. It returns false under the same speed and direction
                /// rules, and in that case center keeps its previous value.
                /// </summary>
                public bool Configure_BarbRenderer(Metar.Stub m, Point ctr)
                {
                    windSpd = m.WindSpeed;

                    if (windSpd <= 3 || windSpd == 255) return false;

                    Angle dir = m.WindDir;
                    if (dir.IsNull) return false;

                    gustSpd = m.GustSpeed;
                    windDirDeg = dir.Degrees360;

                    center = ctr;
                    return true;
                }

                /// <summary>
                /// Fills the fields from a gridded wind sample. center and lineLength are set
                /// before the validity test, so they change even when false is returned. An invalid
                /// direction resets windDirDeg to 0.
                /// </summary>
                public bool Configure_ForHiRezWinds(Winds.Wind wind, Point ctr, int lineLength)
                {
                    center = ctr;
                    this.lineLength = lineLength;

                    // The byte cast keeps only the low 8 bits of EncodedSpeed.
                    windSpd = (byte)wind.EncodedSpeed;

                    Angle dir = wind.Direction;
                    if (!dir.IsValid)
                    {
                        windDirDeg = 0;
                        return false;
                    }

                    windDirDeg = wind.Direction.Degrees360;

                    // Adds the map rotation and wraps a result of 360 or more once.
                    if (_mapRotateDeg != 360)
                    {
                        windDirDeg += _mapRotateDeg;
                        if (windDirDeg >= 360) windDirDeg -= 360;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Screen geometry for one barb: the staff's outer point ep, the per-slot step along
            /// the staff, and the rotated long and short barb offsets. g must be assigned before
            /// any drawing that uses this object.
            /// </summary>
            public class BarbDrawData
            {
                public Graphics g;
                public (iPen OuterPen, iPen InnerPen) pens;
                public (iPen OuterPen, iPen InnerPen) gustPens;
                public iBrush fillBrush;

                public Point ep;
                public Point startOfsDelta;
                public Point longOfs;
                public Point shortOfs;

                /// <summary>
                /// Computes geometry from d.windDirDeg and d.lineLength using the c offsets. For
                /// example, with dir = 90° and lineLength 20, Rotate(0, −20) gives (20, 0), so ep
                /// lies 20 px right of center.
                /// </summary>
                public void Configure(DrawConfig c, BarbData d)
                {
                    pens = d.pens;
                    gustPens = d.gustPens;
                    fillBrush = d.fillBrush;

                    Angle dir = Angle.FromDegrees(d.windDirDeg);

                    Point offset = WindBarbRenderer.Rotate(0f, -d.lineLength, dir);
                    Point location = d.center;

                    ep = new Point(location.X + offset.X, location.Y + offset.Y);

                    // ep is the first point of the wind line, the one pointed TO by the arrow

                    longOfs = WindBarbRenderer.Rotate(c.m1, c.m1Y, dir);
                    // The barb offsets are the config vectors rotated with the staff, so they keep
                    // the same angle to it at any direction. The defaults are (11, −3.3) for a
                    // full barb and (6, −1.8) for a half barb.
                    shortOfs = WindBarbRenderer.Rotate(c.m2, c.m2Y, dir);

                    // Rotate(0, m3) points opposite to the ep offset. Each slot index therefore
                    // moves m3 pixels from ep toward center, and slot 4 lies 19.2 px in with the
                    // default 4.8.
                    startOfsDelta = WindBarbRenderer.Rotate(0f, c.m3, dir);
                }

                /// <summary>
                /// Horizontal staff for a vertical profile chart. It draws the staff immediately
                /// through g, so g must already be set. When pointsRight is true, ep sits
                /// lineLength px to the left of center.
                /// </summary>
                public void Configure_ForVertProfile(DrawConfigI c, BarbData d, bool pointsRight)
                {
                    pens = d.pens;
                    gustPens = d.gustPens;
                    fillBrush = d.fillBrush;

                    // For zero speed or a variable wind it returns after copying the pens. ep and
                    // the offsets then keep the values they had before.
                    if (d.windSpd <= 0 || d.isWindVariable) return;

                    int offsetX = pointsRight ? -d.lineLength : d.lineLength;

                    Point loc = d.center;
                    int locX = loc.X;
                    int locY = loc.Y;

                    ep = new Point(locX + offsetX, locY);

                    // ep is the first point of the wind line, the one pointed TO by the arrow

                    if (pens.InnerPen != null)
                        g.DrawLine(pens.InnerPen, ep.X, ep.Y, locX, locY);
                    g.DrawLine(pens.OuterPen, ep.X, ep.Y, locX, locY);

                    // The offsets are fixed, not rotated. With pointsRight and m1 = 11, m1Y = −3,
                    // the long barb runs (−3, −11), up and slightly left, and the slots step right
                    // toward center by m3.
                    longOfs = pointsRight ? new Point(c.m1Y, -c.m1) : new Point(-c.m1Y, c.m1);
                    shortOfs = pointsRight ? new Point(c.m2Y, -c.m2) : new Point(-c.m2Y, c.m2);
                    startOfsDelta = pointsRight ? new Point(c.m3, 0) : new Point(-c.m3, 0);
                }
            }

            /// <summary>
            /// Floating-point barb geometry for rotated barbs. m1/m1Y is the full-barb vector,
            /// m2/m2Y the half-barb vector, and m3 the spacing between slots along the staff.
            /// </summary>
            public class DrawConfig
            {
                public readonly double m1;
                public readonly double m1Y;
                public readonly double m2;
                public readonly double m2Y;
                public readonly double m3;

                public DrawConfig(double m1, double m1Y, double m2, double m2Y, double m3)
                {
                    this.m1 = m1;
                    this.m1Y = m1Y;
                    this.m2 = m2;
                    this.m2Y = m2Y;
                    this.m3 = m3;
                }
            }

            /// <summary>
            /// Integer form of DrawConfig for the unrotated vertical-profile layout, where x and y
            /// are swapped by hand.
            /// </summary>
            public class DrawConfigI
            {
                public readonly int m1;
                public readonly int m1Y;
                public readonly int m2;
                public readonly int m2Y;
                public readonly int m3;

                public DrawConfigI(int m1, int m1Y, int m2, int m2Y, int m3)
                {
                    this.m1 = m1;
                    this.m1Y = m1Y;
                    this.m2 = m2;
                    this.m2Y = m2Y;
                    this.m3 = m3;
                }
            }

            /// <summary>
            /// Set from the constructor's radius and line length. They fix where the dot, the barb
            /// centre and the text land relative to the airport point.
            /// </summary>
            public int CircleDiameter;
            public int LineLength;
            public int CircleOffset;
            public int TextXOffset;
            /// <summary>
            /// Indexed by (int)metar.FR in Draw. The load order Gray, VFR, MFR, IFR, LIFR must
            /// therefore match that type's numeric values.
            /// </summary>
            public static SKImage[] skDotImages;
            public static SKImage[] skOldDotImages;
            public static SKImage[] skTafImages;
            private static iColor s_ForeColor;
            public bool OmitText;


            /// <summary>
            /// Runs once per type, before first use. Loading fails at this point if an image file
            /// cannot be decoded, and that failure leaves the type unusable.
            /// </summary>
            static WindBarbRenderer()
            {
                s_ForeColor = new iColor(iColors.Black, iColors.Gray_Light);

                Log.Info("Loading Metar/Taf icons...");

                string dir = Constants.ImagesDir + "Wx/";

                skDotImages = _LoadMetarImages(dir, false, "Gray", "VFR", "MFR", "IFR", "LIFR");
                skOldDotImages = _LoadMetarImages(dir, true, "Gray", "VFR", "MFR", "IFR", "LIFR");
                // Uses the same file names and flag as skDotImages.
                skTafImages = _LoadMetarImages(dir, false, "Gray", "VFR", "MFR", "IFR", "LIFR");
            }

            /// <summary>
            /// Decodes one PNG per name, in the given order, into an array of the same length.
            /// </summary>
            private static SKImage[] _LoadMetarImages(string path, bool isExpired, params string[] names)
            {
                SKImage[] images = new SKImage[names.Length];

                int index = 0;
                foreach (string name in names)
                {
                    string expire = isExpired ? "Old-" : "";

                    // For example, name "VFR" with isExpired true gives path +
                    // "Metar-Old-VFR.png".
                    SKBitmap bitmap = Bitmap.SKDecode($"{path}Metar-{expire}{name}.png", SKAlphaType.Unpremul);
                    images[index++] = SKImage.FromBitmap(bitmap);
                }

                return images;
            }

            private SKPaint _imgPaint = new SKPaint() {FilterQuality = SKFilterQuality.Low};

            /// <summary>
            /// Full barb offset (11, −3.3), half barb (6, −1.8) and slot spacing 4.8 px, all before
            /// rotation.
            /// </summary>
            private DrawConfig _drawConfig = new DrawConfig(11, -3.3, 6f, -1.8, 4.8);
            /// <summary>
            /// One BarbData per renderer, reused on every Draw. Concurrent Draw calls on one
            /// instance would share it.
            /// </summary>
            private BarbData _drawData = new BarbData();


            public WindBarbRenderer(int circleRadius, int lineLength)
            {
                CircleDiameter = 2 * circleRadius;
                LineLength = lineLength;
                CircleOffset = 4 + LineLength - circleRadius;
                TextXOffset = 4 + circleRadius + LineLength;
            }

            /// <summary>
            /// Reused by every triangle draw in the process. Drawing from more than one thread at
            /// once would share this buffer.
            /// </summary>
            static SKPoint[] _triPoints = new SKPoint[3];

            /// <summary>
            /// Strokes the staff from ep to center, then adds any gust barbs and then the wind
            /// barbs. DrawData.Configure must have run for d beforehand. The path is reset and
            /// reused for each segment.
            /// </summary>
            internal static void DrawWindBarb(Graphics g, BarbData d, SKPath path)
            {
                BarbDrawData ctx = d.DrawData;
                ctx.g = g;

                Point ep = ctx.ep;
                Point center = d.center;
                path.Reset();

                path.MoveTo(ep.X, ep.Y);
                path.LineTo(center.X, center.Y);


                // InnerPen, the outline in Draw (gray, width 4), is stroked first. OuterPen (width
                // 2) then lies on top of it, which gives an outlined line.
                var pens = d.pens;

                if (pens.InnerPen != null)
                    g._sgraphics.DrawPath(path, pens.InnerPen);
                g._sgraphics.DrawPath(path, pens.OuterPen);

                int gust = d.gustSpd;

                // Gust barbs are drawn only when the gust exceeds the wind by more than 4 kt. Wind
                // 10 with gust 15 draws them, and gust 14 does not. spdCull = windSpd makes
                // DrawBarbs skip the slots already taken by wind barbs.
                if (gust > d.windSpd + 4)
                {
                    DrawBarbs(d, d.windSpd, true, false, path);
                }

                // draw actual barb(s)
                DrawBarbs(d, 0, gust < 8, gust >= 48, path);
            }

            /// <summary>
            /// Lays out symbols from the outer end: 50 kt pennants (triggered at 48) use two slots
            /// each, 10 kt barbs (triggered at 8) use one, and a half barb for 3 or more is added
            /// only if fewer than 4 slots are used. Wind 65 gives a pennant at 0, a barb at 2 and a
            /// half barb at 3. Wind 20 with gust 35 draws wind barbs at 0 and 1, and gust barbs at
            /// 2 and a half barb at 3 in gust pens.
            /// </summary>
            public static void DrawBarbs(BarbData d, int spdCull, bool allowLowWindSpecialCase, bool doubleFirstIndex,
                SKPath path)
            {
                bool isGust = spdCull > 0;
                int index = 0;
                int spd = isGust ? d.gustSpd : d.windSpd;
                BarbDrawData ctx = d.DrawData;

                // Below 8 kt, when allowed, a single half barb goes in slot 1 rather than at the
                // very end.
                if (spd < 8 & allowLowWindSpecialCase)
                {
                    _DrawWindBarb(ctx, 1, ctx.shortOfs, path, isGust);
                    return;
                }

                Point ofs = ctx.longOfs;

                // spdCull drops by the same step as spd. A pennant is skipped while the remaining
                // cull is 53 or more, meaning that amount is already shown by the wind barbs.
                while (spd >= 48)
                {
                    if (spdCull < 53)
                        _DrawWindTriangle(ctx, index, ofs, path, isGust);
                    index += 2;
                    spd -= 50;
                    spdCull -= 50;
                }

                // A barb is drawn only once the cull has fallen below 8. For example, gust 35 with
                // cull 20 skips the first two steps and draws at the third.
                while (spd >= 8)
                {
                    if (spdCull < 8)
                        _DrawWindBarb(ctx, index, ofs, path, isGust);
                    index++;
                    // With doubleFirstIndex (gust of 48 or more), the step after slot 0 jumps to
                    // slot 2 and leaves slot 1 empty.
                    if (index == 1 & doubleFirstIndex) index++;
                    spd -= 10;
                    spdCull -= 10;
                }

                // short start barb - no indent
                if (spd >= 3 && index < 4)
                {
                    _DrawWindBarb(ctx, index, ctx.shortOfs, path, isGust);
                }
            }

            /// <summary>
            /// Strokes one straight barb from slot index along the staff, out by ofs. It uses gust
            /// pens when isGust is true.
            /// </summary>
            private static void _DrawWindBarb(BarbDrawData dd, int index, Point ofs, SKPath path, bool isGust)
            {
                Point start = dd.ep;
                Point delta = dd.startOfsDelta;
                int x1 = start.X + index * delta.X;
                int y1 = start.Y + index * delta.Y;
                int x2 = x1 + ofs.X;
                int y2 = y1 + ofs.Y;

                path.Reset();
                path.MoveTo(x1, y1);
                path.LineTo(x2, y2);

                var g = isGust ? dd.gustPens : dd.pens;

                if (g.InnerPen != null)
                    dd.g._sgraphics.DrawPath(path, g.InnerPen);
                dd.g._sgraphics.DrawPath(path, g.OuterPen);
            }

            /// <summary>
            /// Fills a pennant. Its base runs along the staff from slot index to index + 1.5, and
            /// its tip sits at the long-barb offset from the first base point. It is stroked with
            /// both pens and then filled with fillBrush.
            /// </summary>
            private static void _DrawWindTriangle(BarbDrawData dd, int index, Point ofs, SKPath path, bool isGust)
            {
                Point start = dd.ep;
                Point delta = dd.startOfsDelta;
                int x1 = start.X + index * delta.X;
                int y1 = start.Y + index * delta.Y;
                int x2 = x1 + ofs.X;
                int y2 = y1 + ofs.Y;
                // The half-slot is rounded after multiplying. With step 4.8 and index 0, the far
                // base point is 7 px along.
                int x3 = start.X + (int) Math.Round((index + 1.5) * delta.X);
                int y3 = start.Y + (int) Math.Round((index + 1.5) * delta.Y);

                SKPoint[] points = _triPoints;
                points[0] = new SKPoint(x1, y1);
                points[1] = new SKPoint(x2, y2);
                points[2] = new SKPoint(x3, y3);

                path.Reset();
                path.AddPoly(points);


                var g = isGust ? dd.gustPens : dd.pens;

                Graphics gg = dd.g;

                if (g.InnerPen != null)
                    gg.SKDrawPolygon(g.InnerPen, path);
                gg.SKDrawPolygon(g.OuterPen, path);
                gg.SKFillPolygon(dd.fillBrush, path);
            }


            /// <summary>
            /// Standard 2-D rotation of (x, y) by angle, rounded to whole pixels. For example, (0,
            /// −20) at 90° becomes (20, 0), and at 180° becomes (0, 20).
            /// </summary>
            private static Point Rotate(double x, double y, Angle angle)
            {
                Point result = default;

                double cos = angle.CosOf();
                double sin = angle.SinOf();

                result.X = (int) Math.Round(x * cos - y * sin);
                result.Y = (int) Math.Round(x * sin + y * cos);

                return result;
            }

            /// <summary>
            /// Draws one station symbol near the airport point: the dot, a barb and the text. A
            /// null metar draws only a placeholder message. Any exception is logged and swallowed,
            /// so a partly drawn symbol can remain.
            /// </summary>
            public void Draw(Graphics g, Bitmap bitmap, Point offset, Metar metar)
            {
                try
                {
                    if (metar == null)
                    {
                        iFont.Drawing.DrawText("No Nearby\n  Weather", iFonts.Tahoma12, bitmap,
                            iColors.UI.ButtonTextDisabled, offset.X + 1, offset.Y + 6);
                        return;
                    }

                    offset.Y += 9; // offset is location of airport, find upper left corner of box we're going to put the oictur e in
                    offset.X += 4;


                    Point ctr = offset;
                    // A missing Winds block gives a null direction and speed −1, and the direction
                    // index di becomes −1.
                    Angle dir = metar.Winds != null ? metar.Winds.Winddir : Angle.Null;
                    int spd = metar.Winds != null ? metar.Winds.WindSpeed : -1;

                    int di = dir.IsValid ? dir.Degrees360 : -1;

                    int xx, yy;

                    // Moves the dot horizontally by direction bucket. At 90°, xx = −14. At 270°,
                    // xx = 0. An invalid direction (−1) falls to −7.
                    if (di > 20 && di < 135)
                        xx = -14;
                    else if (di > 195 && di < 330)
                        xx = 0;
                    else
                        xx = -7;


                    // Vertical shift by direction. At 180° it is −CircleOffset. At 0° or 350° it
                    // is 0. At 90° it is half of CircleOffset, for example −9 when CircleOffset is
                    // 18.
                    if (di > 110 && di < 225)
                        yy = -CircleOffset;
                    else if (di < 45 || di > 300)
                        yy = 0;
                    else
                        yy = -(CircleOffset >> 1);

                    // A directionless light wind, or a wind and gust both below 3 kt, places the
                    // dot at the fixed position (−7, about half the offset up).
                    bool isVariable = di == -1 && spd < 8;
                    int gust = metar.Winds != null ? metar.Winds.GustSpeed : 0;

                    if (isVariable || (spd < 3 && gust < 3))
                    {
                        xx = -7;
                        yy = -CircleOffset >> 1;
                    }

                    // The dot's box is CircleDiameter square, placed at ctr + CircleOffset plus
                    // the direction shift.
                    SKRect dest = iRect.Create(
                        ctr.X + CircleOffset + xx,
                        ctr.Y + CircleOffset + yy,
                        CircleDiameter, CircleDiameter);


                    // metar.FR is used directly as an array index, so a value outside 0–4 throws
                    // and is caught below.
                    SKImage image = metar.IsOld ? skOldDotImages[(int) metar.FR] : skDotImages[(int) metar.FR];

                    g.Canvas.DrawImage(image, dest, _imgPaint);
                    DrawConfig drawConfig = _drawConfig;


                    BarbData drawData = _drawData;
                    // Horizontally this matches the dot's centre: ctr + CircleOffset + radius =
                    // ctr + 4 + LineLength. Vertically it sits one pixel higher, because +3 is
                    // used instead of +4.
                    Point barbCenter = new Point(xx + ctr.X + 4 + LineLength, yy + ctr.Y + 3 + LineLength);
                    // Night mode swaps in a lighter gray pen and brush in place of black.
                    iPen pen = CurrentState.IsNightMode ? iPens.Lighter2Gray_Width2 : iPens.Black_Width2;
                    iPen outlinePen = iPens.Gray_Width4;
                    iBrush fillBrush = CurrentState.IsNightMode ? iBrushes.Gray_Lighter2 : iBrushes.Black;

                    drawData.SetGraphics(pen, outlinePen, fillBrush, LineLength);
                    // On calm wind, windDirDeg and the other fields can keep values from the
                    // previous call, so DrawWindBarb below runs only when a barb was configured.
                    bool hasBarb = drawData.Configure_BarbRenderer(metar.ToStub(), barbCenter);

                    drawData.DrawData.Configure(drawConfig, drawData);

                    if (metar.Winds != null && hasBarb)
                        using (SKPath path = new SKPath())
                            DrawWindBarb(g, drawData, path);

                    // The pressure line (or "???" when absent) and the airport ID are drawn in
                    // 50×20 boxes to the right of the symbol, 16 px apart vertically.
                    if (!OmitText)
                    {
                        string pressure = metar.Pressure?.ToDisplayString() ?? "???";
                        int x = offset.X + TextXOffset;

                        Rectangle pressureRect = new Rectangle(x, offset.Y - 4, 50, 20);
                        Rectangle airportRect = new Rectangle(x, offset.Y + 12, 50, 20);

                        iFont.Drawing.DrawText(pressure, iFonts.Tahoma11, bitmap, s_ForeColor, pressureRect);
                        iFont.Drawing.DrawText(metar.AirportID, iFonts.Tahoma11, bitmap, s_ForeColor, airportRect);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("WindBarbRenderer.Draw() - failed: {0}", e);
                }
            }
        }


        public partial class WindsAloft : Utilities.IBinSerializable, IHasByteSize, IHasBoundingRegion, IDisposable, IIsDisposed
        {
            /// <summary>
            /// Reported station, time, location and per-level forecasts for winds aloft.
            /// </summary>
            public string Airport;
            public DateTime DateReported_UTC;
            public Coordinate Location;
            public List<WindsAloftForcastLevel> Forcasts;
            /// <summary>
            /// Filled lazily. A maximum latitude of exactly 0 base units is treated as not yet
            /// computed.
            /// </summary>
            private GeoRectangle _boundingRegion;

            /// <summary>
            /// Holds nothing to release. IsDisposed is always false.
            /// </summary>
            public void Dispose()
            {
            }

            public bool IsDisposed => false;

            /// <summary>
            /// Computes the box on first request and then returns the cached value.
            /// </summary>
            public GeoRectangle GetBoundingRegion()
            {
                if (_boundingRegion.MaxCoordinate.Latitude.BaseUnits == 0) _CalculateBoundingBox();
                return _boundingRegion;
            }

            /// <summary>
            /// Builds a box ±163840 base units in latitude around Location. The longitude
            /// half-width is divided by cos(latitude), so the east–west span grows toward the
            /// poles.
            /// </summary>
            private void _CalculateBoundingBox()
            {
                double yy = Location.Latitude.CosOf();
                const int d0 = 163840;
                // For example, at 60° latitude, cos is 0.5, so xx = 327680 base units of
                // longitude.
                int xx = (int) (d0 / yy);
                Coordinate ctr = Location;
                Coordinate1 d2 = Coordinate1.FromBaseUnits(ctr.Latitude.BaseUnits - d0);
                Coordinate1 d1 = Coordinate1.FromBaseUnits(ctr.Longitude.BaseUnits - xx);
                Coordinate min = new Coordinate(d2, d1);
                Coordinate1 d4 = Coordinate1.FromBaseUnits(ctr.Latitude.BaseUnits + d0);
                Coordinate1 d3 = Coordinate1.FromBaseUnits(ctr.Longitude.BaseUnits + xx);
                Coordinate max = new Coordinate(d4, d3);

                _boundingRegion = new GeoRectangle(min, max);
            }

            /// <summary>
            /// Estimate: the airport string, 8 for the date, the owned forecast list and a further
            /// 8, with ByteSize.CalculateSize adding the object's own overhead.
            /// </summary>
            long IHasByteSize.GetByteSize()
            {
                return ByteSize.CalculateSize(this
                    , ByteSize.OfString(this.Airport)
                    + 8                                            // date
                    + ByteSize.OfListOwned(Forcasts, WindsAloftForcastLevel.ByteSize)
                    + 8);
            }


            public WindsAloft()
            {
                Forcasts = new List<WindsAloftForcastLevel>();
            }

            /// <summary>
            /// Delegates to Serialize. Deserialize must read back in the same order.
            /// </summary>
            public void BinSerialize(BinaryWriter writer)
            {
                Serialize(writer);
            }

            /// <summary>
            /// Order: the airport string, then the report time as an OLE Automation date double,
            /// then the forecast count and forecasts, then the location.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(Airport);
                writer.Write(DateReported_UTC.ToOADate());

                // −1 marks a null list, which keeps it distinct from an empty list, written as 0.
                if (Forcasts == null)
                    writer.Write(-1);
                else
                {
                    writer.Write(Forcasts.Count);
                    foreach (var forcast in Forcasts) forcast.BinSerialize(writer);
                }

                Utilities.BinSerializer.AddObject(Location, writer);
            }

            public void BinDeserialize(BinaryReader reader)
            {
                Deserialize(reader);
            }
        }


        //
        // TAF
        //

        public partial class Taf : IHasByteSize, IHasBoundingRegion, IDataFileItem<Taf.Stub, Taf>
        {
            public partial class Parser
            {
                private static Regex _reg1 = LikeOperator.CreateRegex("####");

                private static readonly sbyte[] _tafdecoder_actions =
                {
                    0,
                    1,
                    0,
                    1,
                    1,
                    1,
                    2,
                    1,
                    3,
                    1,
                    4,
                    1,
                    5,
                    1,
                    6,
                    1,
                    7,
                    1,
                    8,
                    1,
                    9,
                    1,
                    10,
                    1,
                    13,
                    1,
                    14,
                    2,
                    2,
                    15,
                    2,
                    11,
                    0,
                    2,
                    12,
                    0
                };
            }


            /// <summary>
            /// Byte-sized kinds of TAF change group.
            /// </summary>
            public enum ChangeKind : byte
            {
                Initial,
                FromGroup,
                Becoming,
                Temporary
            }

            public enum TafCloudAmount : byte
            {
                NoSignificantWeather,
                Few,
                Scattered,
                Broken,
                Overcast,
                VerticalVisibility,
                SkyClear,
            }

            /// <summary>
            /// Bits 0–28 are weather and descriptor flags. Bits 29–31 carry vicinity and intensity.
            /// </summary>
            [Flags]
            public enum TafWeather : uint
            {
                None,
                Patches = 1 << 0,
                Blowing = 1 << 1,
                Mist = 1 << 2,
                LowDrifting = 1 << 3,
                DustStorm = 1 << 4,
                Dust = 1 << 5,
                Drizzle = 1 << 6,
                FunnelCloud = 1 << 7,
                Fog = 1 << 8,
                Smoke = 1 << 9,
                Freezing = 1 << 10,
                Hail = 1 << 11,
                SmallHail = 1 << 12,
                Haze = 1 << 13,
                IceCrystals = 1 << 14,
                Shallow = 1 << 15,
                IcePellets = 1 << 16,
                SandSwhirls = 1 << 17,
                Partial = 1 << 18,
                Spray = 1 << 19,
                Rain = 1 << 20,
                Sand = 1 << 21,
                SnowGrains = 1 << 22,
                Showers = 1 << 23,
                Snow = 1 << 24,
                Squalls = 1 << 25,
                Sandstorm = 1 << 26,
                Thunderstorm = 1 << 27,
                VolcanicAsh = 1 << 28,

                InVicinity = 1 << 29, // not actually a weather type tho
                Light = 1 << 30,
                Heavy = 1u << 31,
                /// <summary>
                /// Unknown sets both the Light and Heavy bits. A test for either flag alone
                /// therefore also matches Unknown.
                /// </summary>
                Unknown = (1u << 30) | (1u << 31)
            }

            /// <summary>
            /// A Celsius reading with its time held as a signed minute offset from a baseline fixed
            /// when the type is first used. short.MinValue marks Null.
            /// </summary>
            public struct Temperature
            {
                public static Temperature Null;

                /// <summary>
                /// The time this type was first used, rounded to a whole minute. Offsets of ±32767
                /// minutes cover about ±22.7 days around it.
                /// </summary>
                private static readonly DateTime BaselineTime;

                /// <summary>
                /// Counts the two 16-bit fields in memory. Serialize writes the 32-bit coded date
                /// plus the 16-bit temperature.
                /// </summary>
                public static readonly long ByteSize;

                public short DegreesCelsius;
                private short _minutesOffset;

                static Temperature()
                {
                    ByteSize = 4;

                    DateTime now = Time.Now;

                    DateTime baseline = new DateTime(2012, 1, 1, 0, 0, 0);

                    TimeSpan sp = now - baseline;
                    int minutes = (int) Math.Round(sp.TotalMinutes);

                    // Adding whole minutes to the fixed start date gives the start-up time rounded
                    // to the nearest minute.
                    BaselineTime = baseline.AddMinutes(minutes);

                    Temperature.Null = default;
                    // default(Temperature) has offset 0 and is valid, at BaselineTime. Only this
                    // marked value is Null.
                    Temperature.Null._minutesOffset = short.MinValue;
                }

                public override string ToString()
                {
                    if (IsNull) return "<NullTemp>";
                    return "Temp[" + DegreesFahrenheit + "°F @ " + Date.ToShortTimeString() + "]";
                }

                public bool IsNull => _minutesOffset == short.MinValue;

                public bool IsValid => _minutesOffset != short.MinValue;

                /// <summary>
                /// Setting rounds to minutes and clamps to −32767..32767. Out-of-range times
                /// therefore pin to the edges and never produce the Null marker.
                /// </summary>
                public DateTime Date
                {
                    get
                    {
                        DateTime t = BaselineTime;
                        t = t.AddMinutes(_minutesOffset);
                        return t;
                    }
                    set
                    {
                        TimeSpan sp = value - BaselineTime;
                        int mins = (int) (Math.Round(sp.TotalMinutes));

                        _minutesOffset = (short) MathUtil.Clamp(mins, short.MinValue + 1,
                            (int) (short.MaxValue));
                    }
                }

                /// <summary>
                /// Goes through Date. The setter calls .Value, which throws when the coarse date
                /// yields no date.
                /// </summary>
                public CoarseDate CourseDate
                {
                    get => new CoarseDate(Date);
                    set => Date = value.ToNullableDate().Value;
                }

                /// <summary>
                /// Integer °F with +3 before the division. For example, 21 °C gives (3 + 189) / 5 =
                /// 38, plus 32 = 70. Negative values truncate toward zero: −10 gives −17 + 32 = 15.
                /// </summary>
                public int DegreesFahrenheit => ((3 + 9 * DegreesCelsius) / 5) + 32;

                public string ToNiceString()
                {
                    // Truncates instead: 21 °C gives 69.8, shown as 69.
                    return ((int) (1.8 * DegreesCelsius + 32)) + " f (" + DegreesCelsius + " c)";
                }

                /// <summary>
                /// The date passes through CoarseDate, so the precision kept is whatever CoarseDate
                /// holds.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(CourseDate.CodedValue);
                    writer.Write(DegreesCelsius);
                }

                public void Deserialize(BinaryReader reader)
                {
                    CourseDate = new CoarseDate {CodedValue = reader.ReadUInt32()};
                    DegreesCelsius = reader.ReadInt16();
                }
            }


            //
            // TAF
            //
            public struct Stub : IDataFileHeader<Stub, Taf>, IHasByteSize, IHasBoundingRegion
            {
                /// <summary>
                /// Default stub. AirportID encodes as 0, so IsNull is true.
                /// </summary>
                public static Stub Null = default;

                /// <summary>
                /// Shared by all stubs and keyed by airport. DeserializeItem looks here for stubs
                /// whose FilePosition is 0.
                /// </summary>
                public static Dictionary<String5, Taf> TafUpdates = new Dictionary<String5, Taf>();

                public String5 AirportID;
                private Coordinate _mLocation;
                public CoarseDate PostedDate_UTC;
                public CoarseDate StartTimeUTC, EndTimeUTC;

                public Coordinate Location
                {
                    get => _mLocation;
                    set => _mLocation = value;
                }

                /// <summary>
                /// Run-length flight-rule timeline starting at StartTimeUTC. Each 4-bit nibble of
                /// _FRCounts holds a run length minus 1 (1–16 half-hours), and the matching nibble
                /// of _FRTypes holds the FRType. That allows eight runs, at most 64 hours.
                /// </summary>
                private uint _FRTypes;
                private uint _FRCounts;
                /// <summary>
                /// Cached result for ActiveFR, recomputed when the startup-minute counter reaches
                /// _nextCheckMinutes.
                /// </summary>
                private FRType _activeFR;
                private ushort _nextCheckMinutes;

                #region Operators

                public bool IsNull => AirportID.EncodedValue == 0;

                public bool IsValid => AirportID.EncodedValue != 0;

                public override string ToString()
                {
                    return $"TAF[{AirportID}]={ActiveFR}";
                }

                #endregion

                #region Serialization

                /// <summary>
                /// 0 means the full TAF comes from TafUpdates rather than the data file.
                /// </summary>
                private int _mFilePosition;

                /// <summary>
                /// The field order here must match Deserialize exactly.
                /// </summary>
                private void Serialize(BinaryWriter writer)
                {
                    writer.Write(AirportID.EncodedValue);
                    writer.Write(FilePosition);
                    Location.SerializeBaseUnits(writer);
                    writer.Write(PostedDate_UTC.CodedValue);
                    writer.Write(StartTimeUTC.CodedValue);
                    writer.Write(EndTimeUTC.CodedValue);
                    writer.Write(_FRCounts);
                    writer.Write(_FRTypes);
                }

                private static Taf.Stub Deserialize(BinaryReader reader)
                {
                    Stub d = default;

                    d.AirportID.EncodedValue = reader.ReadUInt32();
                    d.FilePosition = reader.ReadInt32();
                    d.Location = Coordinate.FromDeserialization(reader);
                    d.PostedDate_UTC = new CoarseDate {CodedValue = reader.ReadUInt32()};
                    d.StartTimeUTC = new CoarseDate {CodedValue = reader.ReadUInt32()};
                    d.EndTimeUTC = new CoarseDate {CodedValue = reader.ReadUInt32()};

                    d._FRCounts = reader.ReadUInt32();
                    d._FRTypes = reader.ReadUInt32();

                    return d;
                }

                #endregion

                #region Methods / Properties

                /// <summary>
                /// Expands the first 80 half-hours (40 hours) through GetFR. Slots past the encoded
                /// runs come back as UNKNOWN or as the zero type.
                /// </summary>
                public FRType[] FRArray
                {
                    get
                    {
                        FRType[] frTypes = new FRType[80];

                        for (int i = 0; i < 80; i++) frTypes[i] = GetFR(i);

                        return frTypes;
                    }
                }

                /// <summary>
                /// Setting 0 makes the next ActiveFR read recompute the cached value.
                /// </summary>
                public void InvalidateActiveChange()
                {
                    _nextCheckMinutes = 0;
                }

                /// <summary>
                /// Compares raw CoarseDate coded values against EndTimeUTC, using the manual
                /// forecast time when one is set.
                /// </summary>
                public bool IsExpired
                {
                    get
                    {
                        if (IsManualForecastTime)
                        {
                            return ForecastTimeUTC_Coarse.CodedValue > EndTimeUTC.CodedValue;
                        }
                        return Time.CoarseUtcNow.CodedValue > EndTimeUTC.CodedValue;
                    }
                }

                /// <summary>
                /// Recomputes at most once per startup minute. Because Stub is a struct, the cache
                /// update stays on the copy the getter runs on, so reading through a copy does not
                /// refresh the stored value.
                /// </summary>
                public FRType ActiveFR
                {
                    get
                    {
                        if (Time.MinutesSinceStartup >= _nextCheckMinutes)
                        {
                            if (IsManualForecastTime)
                                _activeFR = GetFR(new CoarseDate(ForecastTimeUTC));
                            else
                                _activeFR = GetFR(Time.CoarseUtcNow);

                            _nextCheckMinutes = (ushort) (Time.MinutesSinceStartup + 1);
                        }

                        return _activeFR;
                    }
                }

                /// <summary>
                /// Converts elapsed minutes since StartTimeUTC into a half-hour index. For example,
                /// 95 minutes gives index 3.
                /// </summary>
                public FRType GetFR(CoarseDate time)
                {
                    int diff = (int) StartTimeUTC.FindPositiveMinutesDifference(time);
                    int halfHourIndex = diff / 30;

                    return GetFR(halfHourIndex);
                }

                /// <summary>
                /// Walks the runs and subtracts each length until the offset falls inside one, then
                /// returns that run's type nibble. For example, runs of 4 and 6 with offset 5: 5 −
                /// 4 = 1, then 1 − 6 &lt; 0, so the second run's type is returned. A negative
                /// offset returns the first run's type.
                /// </summary>
                public FRType GetFR(int halfHourOffset)
                {
                    int bits = 0;

                    while (halfHourOffset >= 0)
                    {
                        if (bits > 28)
                        {
                            if (halfHourOffset > 0)
                                return FRType.UNKNOWN;

                            break;
                        }

                        // Nibbles that were never written read as a one-half-hour run of type
                        // value 0.
                        int encodedCount = (int) ((_FRCounts >> bits) & 15);
                        int dur = encodedCount + 1;

                        halfHourOffset -= dur;

                        if (halfHourOffset < 0 || bits == 28)
                            break;

                        bits += 4;
                    }

                    // Still non-negative after all eight runs means the offset is past the encoded
                    // span.
                    if (halfHourOffset >= 0)
                        return FRType.UNKNOWN;

                    return (FRType) (byte) ((_FRTypes >> bits) & 15);
                }

                /// <summary>
                /// Run-length encodes half-hour flight rules into the two words, splitting runs at
                /// 16. frs[0] is read unconditionally. For example, [A, A, B, B] gives runs A×2 and
                /// B×2, stored as nibble counts 1 and 1. At most eight runs are stored, and the
                /// loop ends once bits reaches 32.
                /// </summary>
                public void SetFRs(FRType[] frs)
                {
                    _FRCounts = 0;
                    _FRTypes = 0;

                    int bits = 0;
                    int j = 1;
                    int count = 0;
                    FRType type = frs[0];

                    while (j < frs.Length && bits < 32)
                    {
                        count++;
                        FRType secondType = frs[j++];

                        // A run is written when the type changes, when it reaches 16 or when the
                        // input ends.
                        if (secondType != type || count == 16 || j == frs.Length)
                        {
                            // write
                            if (j == frs.Length) count++;

                            // check overflow
                            if (bits <= 28)
                            {
                                // Stores count − 1, so a 16-long run fits in 4 bits as 15.
                                _FRCounts |= (uint) ((count - 1) << bits);
                                _FRTypes |= (uint) (byte) type << bits;

                                bits += 4;
                                count = 0;
                                type = secondType;
                            }
                        }
                    }
                }

                public int FilePosition
                {
                    get => _mFilePosition;
                    set => _mFilePosition = value;
                }


                public int IdLength => AirportID.Length;


                /// <summary>
                /// Stubs with FilePosition 0 return the shared updated TAF, or null (with a logged
                /// error) when none is registered. Otherwise a TAF is read from reader and the
                /// stub's ID, location and posted date are copied onto it.
                /// </summary>
                public Taf DeserializeItem(int dataVersion, BinaryReader reader)
                {
                    if (FilePosition == 0)
                    {
                        if (TafUpdates.TryGetValue(AirportID, out var taf))
                        {
                            return taf;
                        }

                        Log.ErrorLimited("Taf.DeserializeItem() - failed to find Update: {0}", AirportID);
                        return null;
                    }

                    Taf t = new Taf();
                    t.Deserialize(reader);
                    t.AirportID = AirportID;
                    t.Location = Location;
                    t.PostedDate_UTC = PostedDate_UTC;

                    return t;
                }


                /// <summary>
                /// Matches on the encoded airport ID only.
                /// </summary>
                bool IDataFileHeader<Stub, Taf>.IsExactIdMatch(uint idCode)
                {
                    return idCode == AirportID.EncodedValue;
                }

                public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
                {
                    throw new System.NotSupportedException("TAFs should only be searched via ExactIdMatch.");
                }

                /// <summary>
                /// Adapter that routes stub reads and writes to the stub's private Serialize and
                /// Deserialize. SerializationFormat starts at 1.
                /// </summary>
                public class Serializer : ISerializer<Stub>
                {
                    private ushort _serializationFormat = 1;

                    public ushort SerializationFormat
                    {
                        get => _serializationFormat;
                        set => _serializationFormat = value;
                    }

                    public BinaryReader Reader { get; set; }

                    public Taf.Stub Deserialize(BinaryReader reader)
                    {
                        return Taf.Stub.Deserialize(reader);
                    }

                    public void Serialize(Stub taf, BinaryWriter writer)
                    {
                        taf.Serialize(writer);
                    }
                }

                /// <summary>
                /// A fixed record size for the stub.
                /// </summary>
                long IHasByteSize.GetByteSize()
                {
                    return 36;
                }

                /// <summary>
                /// A zero-area box at the station's location.
                /// </summary>
                GeoRectangle IHasBoundingRegion.GetBoundingRegion()
                {
                    return new GeoRectangle(Location, Location);
                }

                #endregion
            }
        }
    }
}
