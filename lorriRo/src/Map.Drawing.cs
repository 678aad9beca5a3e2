/*
 * Turns geographic coordinates into screen pixels and draws map features from them: labels kept
 * apart from each other, great-circle legs and turn arcs, geographic rectangles and radius
 * circles. Single-point helpers choose precise or fast projection from
 * MapProjection.RequiresPreciseScreenXY. Bulk conversion of coordinate arrays into SKPoint arrays
 * reuses fixed-length buffers from a per-thread cache, which _SetPointCache must select before
 * each conversion. Built SKPaths are stamped with Map.ValidFrame. BitmapGraphics pairs a Graphics
 * with a name and pixel size and forwards drawing calls either to that Graphics or to the static
 * routines here.
 */
using System.Drawing;
using SkiaSharp;
using SkiaSharp.Views.Android;
using System.Collections;
using System.Threading;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace lorriRo;

public partial class Map
{
    public class Drawing
    {
        #region Static Thread Local Stroage for PointCaches
        /// <summary>
        /// One point-array cache per thread so threads never share scratch arrays. Entries are
        /// never removed.
        /// </summary>
        public static Dictionary<Thread, SKPoint[][]> s_ThreadPoints = new Dictionary<Thread, SKPoint[][]>();
        /// <summary>
        /// Counts how often FastGeopointArraytoPointArray had to replace the caller's array: hits
        /// took a cached buffer, misses allocated a new one. Both are plain increments with no
        /// lock.
        /// </summary>
        private static int s_cacheHits;
        private static int s_cacheMisses;

        /// <summary>
        /// Each thread sees its own copy of this field; _SetPointCache points it at that thread's
        /// entry in s_ThreadPoints.
        /// </summary>
        [ThreadStatic]
        private static SKPoint[][] s_CurrentSKPointsCache;
        /// <summary>
        /// Cache slots run from 0 to 69, so only point counts below 70 can use a cached buffer; 70
        /// or more always allocates.
        /// </summary>
        private const int PointsCacheSize = 70;
        /// <summary>
        /// Last thread whose cache was picked; lets _SetPointCache return without a lookup.
        /// </summary>
        public static Thread s_LastMapThread;
        #endregion

        /// <summary>
        /// Label fonts by size, fetched from iFonts on every read rather than stored.
        /// </summary>
        private static iFont s_FontSmall { get { return iFonts.Tahoma8; } }
        private static iFont s_FontMedium { get { return iFonts.Tahoma9; } }
        private static iFont s_FontLarge { get { return iFonts.Tahoma10; } }



        #region BitmapGraphics struct
        /// <summary>
        /// Because this is a struct, copies share the same Graphics object, so drawing through any
        /// copy lands on the same surface.
        /// </summary>
        public struct BitmapGraphics
        {
            public readonly string Name;
            public readonly Graphics Graphics;
            /// <summary>
            /// Pixel size of the surface; GreatCircleLines tests points against it to decide
            /// whether anything falls on screen.
            /// </summary>
            public readonly Size Size;

            /// <summary>
            /// Reads through Graphics, so on a default instance with a null Graphics this throws,
            /// unlike ToString, which uses a null-conditional.
            /// </summary>
            public SKCanvas Canvas => Graphics.Canvas;

            public override string ToString()
            {
                return $"Gpx<{Name}>:{Graphics?.ToString()}";
            }

            public BitmapGraphics(string name, Graphics g, Size size)
            {
                Name = name;
                Size = size;
                Graphics = g;
            }

            #region Other
            /// <summary>
            /// Passes this struct as the target, so the lines go through DrawLines below with its
            /// two-point guard, and Size is used for the on-screen test.
            /// </summary>
            internal void GreatCircleLines(List<Coordinate> geoPoints, iPen pen, int steps, MapProjection projection, ref Point[] screenPoints, ref bool areAnyPointsOnScreen, Waypoint.TurnInfo turnInfo)
            {
                Drawing.GreatCircleLines(geoPoints, pen, steps, projection, this, ref screenPoints, ref areAnyPointsOnScreen, turnInfo);
            }

            internal void DrawEllipse(iPen pen, int x, int y, int width, int height)
            {
                Graphics.DrawEllipse(pen, x, y, width, height);
            }

            internal void GreatCircleLine(Coordinate point1, Coordinate point2, iPen pen, int steps, MapProjection projection)
            {
                // Unlike GreatCircleLines, a single leg is drawn straight onto the wrapped
                // Graphics.
                Drawing.GreatCircleLine(point1, point2, pen, steps, projection, Graphics);
            }

            public void DrawImage(Bitmap image, int x, int y)
            {
                Graphics.DrawImage(image, x, y, true);
            }

            internal void FillEllipse(iBrush brush, int x, int y, int width, int height)
            {
                Graphics.FillEllipse(brush, x, y, width, height);
            }

            /// <summary>
            /// Needs at least two points to make a line.
            /// </summary>
            internal void DrawLines(iPen pen, Point[] points)
            {
                // Covers empty and single-point arrays, which can come back from GreatCircleLines
                // when no leg was built.
                if (points.Length < 2)
                    return;

                Graphics.DrawLines(pen, points, false);
            }
            #endregion
        }
        #endregion

        #region SKPoint Methods
        /// <summary>
        /// Keeps fractional pixel positions by using the float form of the precise projection.
        /// </summary>
        public static SKPoint CoordToScreenPoint_PreciseSK(Coordinate coord, MapProjection projection)
        {
            float x, y;
            projection.CoordToScreenXY_PreciseF(coord, out x, out y);
            return new SKPoint(x, y);
        }

        /// <summary>
        /// Precise projection, rounded to whole pixels by the int form of the call.
        /// </summary>
        public static Point CoordToScreenPoint_Precise(Coordinate coord, MapProjection projection)
        {
            int x, y;
            projection.CoordToScreenXY_Precise(coord, out x, out y);
            return new Point(x, y);
        }

        /// <summary>
        /// Goes through the integer Point, so any fraction is lost even when the projection is
        /// precise.
        /// </summary>
        public static SKPoint CoordToScreenPointSK(Coordinate coord, MapProjection projection)
        {
            var result = CoordToScreenPoint(coord, projection);
            return new SKPoint(result.X, result.Y);
        }

        /// <summary>
        /// Projections that set RequiresPreciseScreenXY get the precise call; all others get the
        /// fast one.
        /// </summary>
        public static Point CoordToScreenPoint(Coordinate point, MapProjection projection)
        {
            if (projection.RequiresPreciseScreenXY)
            {
                return CoordToScreenPoint_Precise(point, projection);
            }
            return FastCoordToScreenPoint(point, projection);
        }

        /// <summary>
        /// Same choice as above, returned as separate x and y values.
        /// </summary>
        public static void CoordToScreenPoint(Coordinate point, MapProjection projection, out int x, out int y)
        {
            var pt = CoordToScreenPoint(point, projection);
            x = pt.X;
            y = pt.Y;
        }

        public static SKPoint FastCoordToScreenPointSK(Coordinate coord, MapProjection projection)
        {
            var result = FastCoordToScreenPoint(coord, projection);
            return new SKPoint(result.X, result.Y);
        }

        /// <summary>
        /// Uses the projection's plain CoordToScreenXY without the extra flag that other callers
        /// pass.
        /// </summary>
        public static Point FastCoordToScreenPoint(Coordinate coord, MapProjection projection)
        {
            projection.CoordToScreenXY(coord, out var x, out var y);
            return new Point(x, y);
        }
        #endregion

        #region Labels
        /// <summary>
        /// Each call starts a new list of placed rectangles, so labels avoid only the other labels
        /// in this call, and earlier labels in the list get first choice of position.
        /// </summary>
        public static void DrawLabels(List<Label> labels, Map map)
        {
            var rects = new ArrayList();
            foreach (var label in labels)
            {
                DrawLabel(label, rects, map);
            }
        }

        /// <summary>
        /// Centres the label over its point, then tries shifting it down and up one pixel at a
        /// time, up to 10 pixels, until it clears every rectangle already placed. Returns false
        /// when off screen or no room was found.
        /// </summary>
        public static bool DrawLabel(Label thisLabel, ArrayList rects, Map map)
        {
            // The anchor comes from the map's current projection, so labels must be redrawn after
            // the projection changes.
            Point point = CoordToScreenPoint(thisLabel.GeoLocation, map.Projection);
            int x = point.X;
            int y = point.Y;
            int labelX = 0;
            int yShift = 0;
            int labelY = 0;
            Size size = new Size();
            Rectangle rectangle = new Rectangle();
            bool placed = false;
            iFont selectedFont = null;
            bool result = false;
            // Any size not listed falls back to the medium font.
            switch (thisLabel.Size)
            {
                case LabelSize.Small:
                    selectedFont = s_FontSmall;
                    break;
                case LabelSize.Normal:
                    selectedFont = s_FontMedium;
                    break;
                case LabelSize.Large:
                    selectedFont = s_FontLarge;
                    break;
                default:
                    selectedFont = s_FontMedium;
                    break;
            }

            // Labels whose anchor is on or past the image edge are skipped.
            if (x > 0 && x < map.ImageManager.Size.Width && y > 0 && y < map.ImageManager.Size.Height)
            {
                // The measured size sets both the centring offset and the box that is tested
                // against placed labels.
                size = selectedFont.MeasureText(thisLabel.Text);
                // Centres horizontally: a label 60 pixels wide with its anchor at x 100 starts at
                // x 70.
                x -= size.Width / 2;
                if (y < 1)
                    labelY = 1;

                var canvas = map.ImageManager.BaseCanvas;
                // Each pass tries y + yShift first, then y − yShift; yShift runs from 0 to 10, so
                // the first pass tries the anchor row twice, and after shift 10 fails the loop
                // stops with nothing drawn.
                do
                {
                    labelX = x;
                    labelY = y + yShift;
                    // Pulls a label that runs off the right edge back inside, keeping at least one
                    // pixel from the left.
                    if (labelX + size.Width >= map.ImageManager.Size.Width)
                    {
                        // With an 800-pixel image, a 60-pixel label at x 770 moves to 800 − 60 − 2
                        // = 738.
                        labelX = (map.ImageManager.Size.Width - size.Width) - 2;
                        if (labelX < 0)
                        {
                            labelX = 1;
                        }
                    }
                    if (labelY < 1)
                    {
                        labelY = 1;
                    }
                    // The anchor row is the box's top edge, so the label hangs below its point.
                    rectangle = new Rectangle(labelX, labelY, size.Width, size.Height);
                    if (LabelIntersectsWith(rects, rectangle))
                    {
                        // Mirror attempt above the anchor, with the same edge clamping as the
                        // downward try.
                        labelX = x;
                        labelY = y - yShift;

                        if (labelX + size.Width >= map.ImageManager.Size.Width)
                        {
                            labelX = (map.ImageManager.Size.Width - size.Width) - 2;
                            if (labelX < 0)
                            {
                                labelX = 1;
                            }
                        }
                        if (labelY < 1)
                        {
                            labelY = 1;
                        }
                        rectangle = new Rectangle(labelX, labelY, size.Width, size.Height);
                        if (LabelIntersectsWith(rects, rectangle))
                        {
                            // Both the downward and upward positions collide, so the next pass
                            // moves one pixel further out.
                            yShift++;
                        }
                        else
                        {
                            placed = true;
                        }
                    }
                    else
                    {
                        placed = true;
                    }
                    if (placed)
                    {
                        // Records the placed rectangle so later labels avoid it; the list order
                        // decides which label wins.
                        rects.Add(rectangle);
                        // A border is drawn only when there is also a background fill.
                        if (thisLabel.BackgroundBrush != null)
                        {
                            // The background goes through BaseImageG while the text goes to
                            // BaseCanvas; both belong to the image manager's base layer.
                            map.ImageManager.BaseImageG.FillRectangle(thisLabel.BackgroundBrush, rectangle);
                            if (thisLabel.BorderPen != null)
                            {
                                map.ImageManager.BaseImageG.DrawRectangle(thisLabel.BorderPen, rectangle);
                            }
                        }
                        iFont.Drawing.DrawText(thisLabel.Text, selectedFont, canvas, thisLabel.DrawBrush.CurrentColor, labelX, labelY, 1f);
                        result = true;
                    }
                } while (!((yShift > 10) || placed));
            }
            // False both for anchors off screen and for labels with no free spot within ten
            // pixels.
            return result;
        }
        #endregion

        #region LabelIntersectsWith
        /// <summary>
        /// Linear scan over every placed rectangle, so the cost of each placement attempt grows
        /// with the number of labels already drawn.
        /// </summary>
        private static bool LabelIntersectsWith(ArrayList rects, Rectangle newRect)
        {
            foreach (Rectangle rectangle in rects)
            {
                if (rectangle.IntersectsWith(newRect))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Path Maker Routines
        /// <summary>
        /// Clears the list it is given, so the caller's list holds only this leg afterwards.
        /// </summary>
        private static void GreatCirclePointsCreate(List<Point> points, Coordinate point1, Coordinate point2, int steps, MapProjection projection)
        {
            points.Clear();
            // Copies the enumeration into a list so its count can decide the projection mode and
            // the path is generated only once.
            var gc = new List<Coordinate>(FindGreatCircleCoordinates(point1, point2, steps, false));
            foreach (var loc in gc)
            {
                int screenX;
                int screenY;
                // Precise projection only for short paths, as a cost trade-off.
                if (projection.RequiresPreciseScreenXY && gc.Count < 20)
                {
                    projection.CoordToScreenXY_Precise(loc, out screenX, out screenY);
                }
                else
                {
                    // The fast projection is used for long paths and for projections that do not
                    // require precision.
                    projection.CoordToScreenXY(loc, out screenX, out screenY, true);
                }
                var point = new Point(screenX, screenY);
                points.Add(point);
            }
        }

        /// <summary>
        /// Delegates to GreatCirclePath; skipFirstPoint is passed through unchanged.
        /// </summary>
        public static IEnumerable<Coordinate> FindGreatCircleCoordinates(Coordinate point1, Coordinate point2, int steps, bool skipFirstPoint)
        {
            var gcPath = new GreatCirclePath(point1, point2);
            return gcPath.FindPoints(steps, skipFirstPoint);
        }

        /// <summary>
        /// screenPoints acts as a cache: it is computed only when null or empty, so callers must
        /// clear it when the projection changes. areAnyPointsOnScreen is only ever set, never
        /// cleared.
        /// </summary>
        internal static void GreatCircleLines(List<Coordinate> geoPoints, iPen pen, int steps, MapProjection projection, BitmapGraphics bmg, ref Point[] screenPoints, ref bool areAnyPointsOnScreen, Waypoint.TurnInfo turnInfo)
        {
            Coordinate point;
            Coordinate point2;
            // Builds the screen points only when the cached array is missing or empty; otherwise
            // the earlier array is drawn again as it is.
            if ((screenPoints == null) || (screenPoints.Length == 0))
            {
                var points = new List<Point>();
                if (turnInfo != null)
                {
                    int x;
                    int y;
                    var numberOfIncrements = turnInfo.NumberOfIncrements;
                    var indexToFix = 0;
                    // With turn info the arc to the last waypoint replaces the straight legs.
                    foreach (var coordinate in turnInfo.GetArcCoordinates(geoPoints[geoPoints.Count - 1]))
                    {
                        if (indexToFix == 0 || indexToFix == numberOfIncrements)
                        {
                            projection.CoordToScreenXY_Precise(coordinate, out x, out y);
                        }
                        else
                        {
                            projection.CoordToScreenXY_Precise(coordinate, out x, out y);
                        }
                        var item = new Point(x, y);
                        points.Add(item);
                        indexToFix++;
                    }
                }
                else
                {
                    // Walks consecutive pairs; with fewer than two geoPoints the loop does not run
                    // and the result is empty.
                    for (int i = 0; i <= (geoPoints.Count - 2); i++)
                    {
                        point = geoPoints[i];
                        point2 = geoPoints[i + 1];
                        // Identical consecutive points are skipped, so they do not produce a
                        // zero-length arc.
                        if ((point.Latitude.BaseUnits != point2.Latitude.BaseUnits) | (point.Longitude.BaseUnits != point2.Longitude.BaseUnits))
                        {
                            var leg = new List<Point>();
                            GreatCirclePointsCreate(leg, point, point2, steps, projection);
                            points.AddRange(leg);
                            // Drops each leg's end point except on the last leg, because the next
                            // leg starts at the same place.
                            if (i != (geoPoints.Count - 2))
                            {
                                // For three waypoints whose legs have 5 points each, the result is
                                // 5 − 1 + 5 = 9 points, with the shared middle point kept once.
                                points.RemoveAt(points.Count - 1);
                            }

                        }
                    }
                }
                // An empty result is stored as an empty array, so the next call will try to build
                // it again.
                screenPoints = points.ToArray();
            }
            if (screenPoints.Length != 0)
            {
                bmg.DrawLines(pen, screenPoints);
                // The on-screen scan is skipped once the flag is already true, for example from an
                // earlier call.
                if (!areAnyPointsOnScreen)
                {
                    var width = bmg.Size.Width;
                    var height = bmg.Size.Height;
                    foreach (var screenPoint in screenPoints)
                    {
                        // Uses a half-open test: x equal to the width or y equal to the height
                        // counts as off screen.
                        if ((screenPoint.X >= 0 && screenPoint.X < width && screenPoint.Y >= 0) && screenPoint.Y < height)
                        {
                            areAnyPointsOnScreen = true;
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Draws steps points along the great circle between two points; steps must be at least 1
        /// or indexing steps-1 fails.
        /// </summary>
        internal static void GreatCircleLine(Coordinate point1, Coordinate point2, iPen pen, int steps, MapProjection projection, Graphics surface)
        {
            // One screen point per step, including both ends.
            var screenPoints = new Point[steps];
            double x1 = 0.0;
            double y1 = 0.0;
            double z1 = 0.0;
            double x2 = 0.0;
            double y2 = 0.0;
            double z2 = 0.0;
            double x3 = 0.0;
            double y3 = 0.0;
            double z3 = 0.0;
            double x = 0.0;
            double y = 0.0;
            double lon = 0.0;
            double phi = 0.0;
            double angularDistance = 0.0;
            double lon1 = point1.Longitude.Radians;
            double lat1 = point1.Latitude.Radians;
            double lon2 = point2.Longitude.Radians;
            double lat2 = point2.Latitude.Radians;
            // Converts both ends to unit vectors centred on the Earth, with z pointing toward the
            // north pole.
            x1 = Math.Cos(lon1) * Math.Cos(lat1);
            y1 = Math.Sin(lon1) * Math.Cos(lat1);
            z1 = Math.Sin(lat1);
            x2 = Math.Cos(lon2) * Math.Cos(lat2);
            y2 = Math.Sin(lon2) * Math.Cos(lat2);
            z2 = Math.Sin(lat2);
            // The dot product of unit vectors gives the central angle; if it is zero the points
            // coincide and nothing is drawn.
            angularDistance = Math.Acos(((x1 * x2) + (y1 * y2)) + (z1 * z2));
            if (angularDistance == 0.0)
            {
                return;
            }
            // Unit vector at right angles to the start, in the plane of the arc; the path is
            // start*cos(phi) + this*sin(phi).
            x3 = (x2 - (x1 * Math.Cos(angularDistance))) / Math.Sin(angularDistance);
            y3 = (y2 - (y1 * Math.Cos(angularDistance))) / Math.Sin(angularDistance);
            z3 = (z2 - (z1 * Math.Cos(angularDistance))) / Math.Sin(angularDistance);
            int i = 0;
            for (i = 0; i <= (steps - 1); i++)
            {
                if (steps > 0)
                {
                    // Spreads the steps evenly along the arc: with 5 steps, phi is 0, 0.25, 0.5,
                    // 0.75 and 1 times the angular distance.
                    phi = (1.0 * i) / (steps - 1);
                    phi *= angularDistance;
                }
                else
                {
                    phi = 0.0;
                }
                x = (x1 * Math.Cos(phi)) + (x3 * Math.Sin(phi));
                y = (y1 * Math.Cos(phi)) + (y3 * Math.Sin(phi));
                // Latitude comes from the z component and longitude from atan2 of y and x, which
                // gives results across all four quadrants.
                double lat = Math.Asin((z1 * Math.Cos(phi)) + (z3 * Math.Sin(phi)));
                lon = Math.Atan2(y, x);
                int screenX;
                int screenY;
                Coordinate loc = Coordinate.FromRadians(lat, lon);
                // Every interpolated point uses the precise projection, whatever the projection
                // requires.
                projection.CoordToScreenXY_Precise(loc, out screenX, out screenY);
                screenPoints[i] = new Point(screenX, screenY);
            }
            // Skips drawing when both ends land on the same pixel.
            if ((((int)Math.Round((double)screenPoints[0].X)) != ((int)Math.Round((double)screenPoints[steps - 1].X)))
                    || (((int)Math.Round((double)screenPoints[0].Y)) != ((int)Math.Round((double)screenPoints[steps - 1].Y))))
            {
                surface.DrawLines(pen, screenPoints, false);
            }
        }

        /// <summary>
        /// Projects the min and max corners; Min and Max put the screen box the right way round
        /// even though north, with its larger latitude, has the smaller screen y.
        /// </summary>
        internal static void DrawGeoMBR(iPen pen, GeoRectangle MBR, MapProjection projection, Graphics surface)
        {
            int x;
            int y;
            projection.CoordToScreenXY(MBR.MinCoordinate, out x, out y);
            int x2;
            int y2;
            projection.CoordToScreenXY(MBR.MaxCoordinate, out x2, out y2);
            // If the min corner maps to (100, 300) and the max corner to (250, 120), the box runs
            // from left 100, top 120 to right 250, bottom 300.
            Rectangle rect = Rectangle.FromLTRB(Math.Min(x, x2), Math.Min(y, y2), Math.Max(x, x2), Math.Max(y, y2));
            surface.DrawRectangle(pen, rect);
        }

        /// <summary>
        /// Same corner handling as DrawGeoMBR; the filled screen rectangle is returned to the
        /// caller.
        /// </summary>
        internal static Rectangle FillGeoMBR(iBrush brsh, GeoRectangle MBR, MapProjection projection, Graphics surface)
        {
            int x;
            int y;
            projection.CoordToScreenXY(MBR.MinCoordinate, out x, out y);
            int x2;
            int y2;
            projection.CoordToScreenXY(MBR.MaxCoordinate, out x2, out y2);
            Rectangle rect = Rectangle.FromLTRB(Math.Min(x, x2), Math.Min(y, y2), Math.Max(x, x2), Math.Max(y, y2));
            surface.FillRectangle(brsh, rect);

            return rect;
        }

        /// <summary>
        /// Fills 37 points for a circle of the given radius at 10-degree steps; the last one
        /// repeats the first to close it. Factors are scaled by 1024, so 0x400 means no scaling.
        /// </summary>
        public static void GeoCirclePointsCreate(Coordinate centerLoc, Point centerPoint, Distance radius, MapProjection projection, int xFactor1024, int yFactor1024, ref Point[] points)
        {
            int x;
            int y;
            // Uses the destination-point relation on a sphere: each point sits at the angular
            // radius from the centre on bearing theta, measured from north.
            double sinLat0 = centerLoc.Latitude.SinOf();
            double cosLat0 = centerLoc.Latitude.CosOf();
            double lonR0 = centerLoc.Longitude.Radians;
            // Nautical miles to radians: one radian of Earth's arc is about 3437.75 nm.
            double deltaToRadius = radius.InNauticalMiles / 3437.746770784939;
            double cosDelta = Math.Cos(deltaToRadius);
            double sinDelta = Math.Sin(deltaToRadius);

            // Reuses the caller's array when it already holds exactly 37 points; otherwise a new
            // one replaces it through the ref parameter.
            if ((points == null) || (points.Length != 37))
            {
                points = new Point[37];
            }
            for (int i = 0; i < 37; i++)
            {
                // Bearings run 0, 10, ... 360 degrees, so index 36 is the same direction as index
                // 0.
                var theta = Angle.FromDegrees(i * 10);
                double latR = Math.Asin((sinLat0 * cosDelta) + (cosLat0 * sinDelta * theta.CosOf()));
                double lonR;
                // At a pole the longitude is undefined, so the centre longitude is used.
                if (Math.Cos(latR) == 0)
                {
                    lonR = centerLoc.Longitude.Radians;
                }
                else
                {
                    var lat2 = Coordinate1.FromRadians(latR);

                    // Wraps longitude into [-pi, pi).
                    lonR = ((lonR0 + Math.Asin((theta.SinOf() * sinDelta) / lat2.CosOf()) + Math.PI) % (Math.PI * 2)) - Math.PI;
                }
                projection.CoordToScreenXY_Precise(Coordinate.FromRadians(latR, lonR), out x, out y);
                var point = new Point(x, y);

                // The offset from centerPoint is scaled only when a factor differs from 1024.
                if ((xFactor1024 != 0x400) || (yFactor1024 != 0x400))
                {
                    int dx = point.X - centerPoint.X;
                    int dy = point.Y - centerPoint.Y;
                    // Fixed-point scaling: 512 halves the distance from the centre.
                    int scaledX = (dx * xFactor1024) >> 10;
                    int scaledY = (dy * yFactor1024) >> 10;
                    point = new Point(centerPoint.X + scaledX, centerPoint.Y + scaledY);
                }
                points[i] = point;
            }
            // Copies point 0 so the outline closes exactly, even if rounding placed bearing 360
            // one pixel away.
            points[36] = points[0];
        }

        /// <summary>
        /// Projects the start point, moves it by whole pixels and maps it back;
        /// Map.CenterOnLocation uses this with the track offset and ZeroProjection to find the new
        /// map centre.
        /// </summary>
        public static Coordinate FindOffsetLatLon(Coordinate startPoint, Point XYoffset, MapProjection projection)
        {
            int screenX;
            int screenY;

            projection.CoordToScreenXY_Precise(startPoint, out screenX, out screenY);

            screenX += XYoffset.X;
            screenY += XYoffset.Y;

            return projection.ScreenXYToCoord(screenX, screenY);
        }
        #endregion

        #region Convert Geo Point List to Pixel Point List

        /// <summary>
        /// Slot i holds an array of exactly i points, so a count below 70 reuses a fixed-size
        /// buffer.
        /// </summary>
        private static SKPoint[][] _InitSK()
        {
            // Builds 70 arrays, slot 0 of length zero up to slot 69 of length 69.
            var cache = new SKPoint[PointsCacheSize][];
            for (var i = 0; i < PointsCacheSize; i++)
            {
                var point = new SKPoint[i];
                cache[i] = point;
            }
            return cache;
        }

        /// <summary>
        /// Reuses the part's existing SKPath by resetting it, refills it from the part's
        /// coordinates, and stamps SKPathFrame with ValidFrame so callers can tell whether the path
        /// belongs to the current frame.
        /// </summary>
        public static void FastGeopointArraytoPointArray(GeoShape.Part part, MapProjection projection, bool closeIt = false)
        {
            var path = part.SKPath;
            if (path is null)
            {
                path = new SKPath();
            }
            else
            {
                path.Reset();

            }
            SKPoint[] points = default;
            var coords = part.Points;
            // Passes false here because closing is left to AddPoly's close flag; starting from
            // null means a cached buffer or a new array is taken.
            FastGeopointArraytoPointArray(coords, ref points, projection, coords.Length, false);
            path.AddPoly(points, closeIt);
            part.SKPath = path;
            part.SKPathFrame = ValidFrame;
        }


        /// <summary>
        /// Same as the plain overload but passes dochecks as true through to the worker methods.
        /// </summary>
        public static void FastGeopointArraytoPointArray_Checked(Coordinate[] coords, ref SKPoint[] points, MapProjection projection, bool closeIt = false)
        {
            FastGeopointArraytoPointArray(coords, ref points, projection, coords.Length, closeIt, true);
        }

        public static void FastGeopointArraytoPointArray(Coordinate[] coords, ref SKPoint[] points, MapProjection projection, bool closeIt = false)
        {
            FastGeopointArraytoPointArray(coords, ref points, projection, coords.Length, closeIt);
        }

        /// <summary>
        /// The lock guards both the dictionary and s_LastMapThread, which are shared by all
        /// threads.
        /// </summary>
        private static void _SetPointCache()
        {
            lock (s_ThreadPoints)
            {
                var thread = Thread.CurrentThread;
                // When the same thread calls again, its thread-static cache is already set, so the
                // lookup is skipped.
                if (thread == s_LastMapThread) return;
                s_LastMapThread = thread;
                SKPoint[][] pointSet;
                if (!s_ThreadPoints.TryGetValue(s_LastMapThread, out pointSet))
                {
                    // The first call on a thread creates its buffer set, which then stays in the
                    // dictionary.
                    pointSet = _InitSK();
                    s_ThreadPoints[s_LastMapThread] = pointSet;
                }
                s_CurrentSKPointsCache = pointSet;
            }
        }

        /// <summary>
        /// Results can be cache arrays shared on the thread; the contents are only good until the
        /// next call for the same count on that thread.
        /// </summary>
        public static void FastGeopointArraytoPointArray(Coordinate[] coords, ref SKPoint[] points, MapProjection projection, int count, bool closeIt = false, bool dochecks = false)
        {
            // Must run first so that s_CurrentSKPointsCache refers to this thread's buffers before
            // a slot is taken.
            _SetPointCache();
            // Closing needs one extra slot: 10 coordinates closed give 11 points.
            int pointCount = closeIt ? (count + 1) : count;
            if ((points == null) || (points.Length != pointCount))
            {
                // Cached buffers are reused only when the length matches; the caller's array is
                // kept when it already has the right size.
                if (pointCount < PointsCacheSize)
                {
                    s_cacheHits++;
                    // The cached slot's length equals pointCount, so a later call for the same
                    // count keeps it without another lookup.
                    points = s_CurrentSKPointsCache[pointCount];
                }
                else
                {
                    s_cacheMisses++;
                    points = new SKPoint[pointCount];
                }
            }

            // The sentinel starts at int.MinValue so the first projected point is never treated as
            // a repeat.
            var lastPoint = new SKPoint(int.MinValue, int.MinValue);
            int pointsIndex = 0;
            int skippedPoints = 0;
            // The fast path needs both the fast-math flag and a prepared _fast helper; otherwise
            // the precise per-point path is used.
            if (projection.UsesFastMath && projection._fast.IsPrepared)
            {
                _FastGeopointArraytoPointArray(ref pointsIndex, ref lastPoint, ref skippedPoints, coords, points, projection, count, dochecks);
            }
            else
            {
                _FastGeopointArraytoPointArray_Slow(ref pointsIndex, ref lastPoint, ref skippedPoints, coords, points, projection, count, dochecks);
            }
            // Array.Resize copies to a new array, so a trimmed result no longer points at the
            // cache.
            if (skippedPoints > 0)
            {
                if (closeIt)
                {
                    // Trimming keeps room for the closing point: 10 coordinates with 2 dropped
                    // leave pointsIndex 8, so the array becomes 9 long and slot 8 receives point
                    // 0.
                    Array.Resize(ref points, pointsIndex + 1);
                }
                else
                {
                    Array.Resize(ref points, pointsIndex);
                }
            }
            // Closing adds the first point to the end of the array.
            if (closeIt)
            {
                // With nothing dropped, pointsIndex equals count, which is the extra slot set
                // aside by pointCount.
                points[pointsIndex] = points[0];
            }
        }

        private static void _FastGeopointArraytoPointArray(ref int pointsIndex, ref SKPoint lastPoint, ref int skippedPoints, Coordinate[] coords, SKPoint[] points, MapProjection projection, int count,
                                                            bool doChecks2 = false)
        {
            // The caller has already checked that _fast is prepared, so the unchecked conversion
            // is used directly.
            var fast = projection._fast;
            {
                for (var i = 0; i < count; i++)
                {
                    var coord = coords[i];
                    int x;
                    int y;
                    fast.FastCoordToScreenXY_Unchecked(coord, out x, out y);
                    var point = new SKPoint(x, y);
                    points[pointsIndex++] = point;
                    // Repeats of the same pixel are dropped once more than three points are kept.
                    if (lastPoint.X == point.X && lastPoint.Y == point.Y && pointsIndex > 3)
                    {
                        // The check comes after the increment, so the first three points are
                        // always kept: pixels A, A, A, A, B become A, A, A, B, with one point
                        // skipped.
                        pointsIndex--;
                        skippedPoints++;
                    }
                    lastPoint = point;
                }
            }
        }

        private static void _FastGeopointArraytoPointArray_Slow(ref int pointsIndex, ref SKPoint lastPoint, ref int skippedPoints, Coordinate[] coords, SKPoint[] points, MapProjection projection, int count,
                                                                bool doChecks2 = false)
        {
            for (var i = 0; i < count; i++)
            {
                var coord = coords[i];
                int x;
                int y;
                // Converts through projection.F with the precise call; repeated pixels are dropped
                // by the same rule as on the fast path.
                projection.F.CoordToScreenXY_Precise(coord, out x, out y);
                var point = new SKPoint(x, y);
                points[pointsIndex++] = point;
                if (lastPoint.X == point.X && lastPoint.Y == point.Y && pointsIndex > 3)
                {
                    pointsIndex--;
                    skippedPoints++;
                }
                lastPoint = point;
            }
        }

        #endregion
    }
}
