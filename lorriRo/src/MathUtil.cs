/*
 * Collects numeric helpers for code that works with screen points, rectangles and
 * latitude/longitude coordinates: clamping, angle wrapping, distances, line intersection,
 * point-in-polygon tests and display formatting. Sine and cosine are served two ways. The static
 * constructor fills dictionaries at whole-degree and tenth-of-degree steps for the Sin/Cos family,
 * and the nested TrigMath struct builds fixed-point quarter-circle tables with linear
 * interpolation in its own static constructor. DistanceFromLineCalculator precomputes a line
 * equation once so that many points can be tested against it cheaply. Its closest-point and
 * along-line methods need InitializeForFindingIntersections to have run first. Averager keeps a
 * bounded running mean behind a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;


namespace lorriRo
{
    /// <summary>
    /// All members are static, and the four trig dictionaries are filled by the static constructor
    /// before any member is first used, so the lookup methods index them directly.
    /// </summary>
    public static class MathUtil
    {
        #region Angle methods
        #region Const methods
        /// <summary>
        /// Keyed by whole degree 0 through 359 and read here by the int overload of CosDegrees.
        /// </summary>
        public static Dictionary<int, double> _CosCache = new Dictionary<int, double>();
        /// <summary>
        /// Keyed by tenths of a degree, 0 through 3599, so key 900 holds cos 90°; Cos and the
        /// double overload of CosDegrees look values up here.
        /// </summary>
        public static Dictionary<int, double> _CosCache2 = new Dictionary<int, double>();
        /// <summary>
        /// Sine counterpart of _CosCache with the same whole-degree keys, read here by
        /// SinDegrees(int).
        /// </summary>
        public static Dictionary<int, double> _SinCache = new Dictionary<int, double>();
        /// <summary>
        /// Sine counterpart of _CosCache2 with tenth-degree keys, read here by Sin and
        /// SinDegrees(double).
        /// </summary>
        public static Dictionary<int, double> _SinCache2 = new Dictionary<int, double>();
        public const double HalfPi = Math.PI / 2;
        public const float HalfPiF = (float)Math.PI / 2;
        public const double Pi = Math.PI; // double
        public const float PiF = (float)Math.PI; // float
        public const double TwoPi = Math.PI * 2;
        public const float TwoPiF = (float)Math.PI * 2;
        /// <summary>
        /// Multiplying degrees by this gives radians, e.g. 180 * RadiansPerDegree = Pi;
        /// DegreesPerRadian is its reciprocal.
        /// </summary>
        public const double RadiansPerDegree = Math.PI / 180;
        public const double DegreesPerRadian = 180 / Math.PI; 
        #endregion


        #region Point methods
        /// <summary>
        /// Rotation matrix
        /// https://en.wikipedia.org/wiki/Rotation_matrix
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static Point Rotate(double x, double y, Angle angle)
        {
            // Point is a struct, so it starts at (0,0), and both coordinates are overwritten
            // below.
            Point p = new Point();
            // Cos and sin come from the Angle value itself, so the rotation uses whatever
            // precision that type provides.
            double cosTheta = angle.CosOf();
            double sinTheta = angle.SinOf();

            // Standard rotation, counterclockwise when y grows upward, with each result rounded to
            // the nearest integer: rotating (10, 0) by an angle whose cos is 0 and sin is 1 gives
            // (0, 10). Math.Round rounds halves to even by default, so 2.5 becomes 2.
            p.X = (int)Math.Round((x * cosTheta - y * sinTheta));
            p.Y = (int)Math.Round((x * sinTheta + y * cosTheta));

            return p;
        }

        #endregion


        /// <summary>
        /// Extension-method form. The bounds are not checked against each other: with minVal 10 and
        /// maxVal 0, the value 5 yields 10 and 20 yields 0, because the lower test runs first.
        /// </summary>
        public static int Clamp(this int val, int minVal, int maxVal)
        {
            if(val < minVal)
            {
                val = minVal;
            }
            else
            if (val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }

        /// <summary>
        /// Same rule as the int overload, for short values; the comparisons promote to int but the
        /// assignments stay short.
        /// </summary>
        public static short Clamp(short val, short minVal, short maxVal)
        {
            if(val < minVal)
            {
                val = minVal;
            }
            else
            if (val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }

        /// <summary>
        /// Float overload; NaN fails both comparisons and is returned unchanged.
        /// </summary>
        public static float Clamp(float val, float minVal, float maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else 
            if (val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }

        /// <summary>
        /// Double overload, which Averager.AddValue also selects; NaN passes through untouched
        /// because both comparisons are false.
        /// </summary>
        public static double Clamp(double val, double minVal, double maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else
            if (val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }

        /// <summary>
        /// Long overload with the same order of tests, so the lower bound wins when minVal &gt;
        /// maxVal.
        /// </summary>
        public static long Clamp(long val, long minVal, long maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else 
            
            if(val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }


        /// <summary>
        /// Writes the clamped value back into the caller's variable as well as returning it, e.g. x
        /// = 15 with bounds 0..10 leaves x == 10.
        /// </summary>
        public static int Clamp(ref int val, int minVal, int maxVal)
        {
            if (val < minVal)
            {
                val = minVal;
            }
            else
            if (val > maxVal)
            {
                val = maxVal;
            }
            return val;
        }

        /// <summary>
        /// Runs once before MathUtil is first used and fills the whole-degree and tenth-degree
        /// tables, so the lookup methods never compute a trig function at call time.
        /// </summary>
        static MathUtil()
        {
            // 360 entries, keys 0..359; callers must reduce angles into this range first, as
            // CosDegrees(int) and SinDegrees(int) do with their wrap loop and % 360.
            for(int i = 0; i <= 359; i++)
            {
                double radians = MathUtil.DegreesToRadians(i);
                _CosCache.Add(i, Math.Cos(radians));
                _SinCache.Add(i, Math.Sin(radians));
            }

            // 3600 entries at 0.1° steps; entry i holds the value at i/10 degrees, e.g. key 2700
            // is 270°.
            for (int i = 0; i <= 3599; i++)
            {
                // Equivalent to DegreesToRadians(i / 10.0), written as i times the radians in a
                // tenth of a degree.
                double radians = i * (0.1 * Math.PI / 180);
                _CosCache2.Add(i, Math.Cos(radians));
                _SinCache2.Add(i, Math.Sin(radians));
            }
        }

        /// <summary>
        /// The casts truncate toward zero, so (2.7, -2.7) becomes (2, -2) rather than being
        /// rounded.
        /// </summary>
        public static Point ConvertToPoint(PointF pF)
        {
            return new Point((int)pF.X, (int)pF.Y);
        }


        #region Converting to and from radians, degrees to/from 0->359 degrees

        /// <summary>
        /// Converts degrees to radians
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public static double DegreesToRadians(double degrees)
        {
            // e.g. 90 degrees gives Pi/2, about 1.5708.
            return (degrees * RadiansPerDegree);
        }

        /// <summary>
        /// Converts radians to degrees
        /// </summary>
        /// <param name="X"></param>
        /// <returns></returns>
        public static double RadiansToDegrees(double X)
        {
            // e.g. Pi radians gives 180.
            return X * DegreesPerRadian;
        }
        #endregion

        #region Adding angles.
        /// <summary>
        /// Correctly adds "degrees" of angle together so they wrap around at 360 (degrees will always be returned from 0-360)
        /// </summary>
        /// <param name="deg1"></param>
        /// <param name="deg2"></param>
        /// <returns></returns>
        public static double AddDegrees(double deg1, double deg2)
        {
            // The result lies in (0, 360]: 370 becomes 10 and -30 becomes 330, while any multiple
            // of 360, including 0, comes out as 360 rather than 0.
            double angleSum = deg1 + deg2;
            while (angleSum <= 0)
            {
                angleSum += 360;
            }
            while (angleSum > 360)
            {
                angleSum -= 360;
            }
            return angleSum;
        }

        /// <summary>
        /// Correctly adds "degrees" of angle together so they wrap around at PI*2 (radians will always be returned from 0-PI*2)
        /// </summary>
        /// <param name="rad1"></param>
        /// <param name="rad2"></param>
        /// <returns></returns>
        public static double AddRadians(double rad1, double rad2)
        {
            // Same wrapping as AddDegrees but in radians over (0, TwoPi]; e.g. 1.5 Pi + Pi gives
            // 0.5 Pi, and 0 + 0 gives TwoPi.
            double angleSum = rad1 + rad2;
            while (angleSum <= 0)
            {
                angleSum += TwoPi;
            }
            while (angleSum > TwoPi)
            {
                angleSum -= TwoPi;
            }
            return angleSum;
        }
        #endregion
        #endregion

        #region Rectangle methods
        /// <summary>
        /// Moves r1 out of r2 toward one side, chosen by comparing the four overlap depths. r1 is
        /// passed by ref, so the caller's rectangle changes; r2 is unchanged. Horizontal pushes
        /// leave a 5-unit gap, while vertical pushes leave r1 touching r2's top or bottom edge.
        /// </summary>
        public static void ResolveRectangleOverlap(ref Rectangle r1, Rectangle r2)
        {
            // xOverlap1 is how far r1's right edge reaches past r2's left edge, i.e. the distance
            // to push r1 left. xOverlap2 is the distance to push it right, yOverlap1 up and
            // yOverlap2 down. Example: r1 = (0,0,10,10) and r2 = (8,2,10,10) give 2, 18, 8 and 12.
            int xOverlap1 = r1.Right - r2.Left;
            int xOverlap2 = r2.Right - r1.Left;
            int yOverlap1 = r1.Bottom - r2.Top;
            int yOverlap2 = r2.Bottom - r1.Top;

            // Continuing the example, xOverlap1 = 2 is below xOverlap2, yOverlap1 and yOverlap2,
            // so r1.X becomes 8 - 10 - 5 = -7.
            if (xOverlap1 < xOverlap2)
            {
                if (xOverlap1 < yOverlap1)
                {
                    if (xOverlap1 < yOverlap2)
                    {
                        r1.X = r2.Left - r1.Width - 5;
                    }
                    else
                    {
                        // Reached when the left push beats the upward depth but not the downward
                        // one; r1 is placed directly below r2.
                        r1.Y = r2.Bottom;
                    }
                }
                else if (yOverlap1 < yOverlap2)
                {
                    // Places r1's bottom edge on r2's top edge.
                    r1.Y = r2.Top - r1.Height;
                }
                else
                {
                    r1.Y = r2.Bottom;
                }
            }
            else if (xOverlap2 < yOverlap1)
            {
                // The right push wins only when it is strictly smaller than both vertical depths;
                // ties fall to the vertical moves.
                if (xOverlap2 < yOverlap2)
                {
                    // Places r1 five units to the right of r2.
                    r1.X = r2.Right + 5;
                }
                else
                {
                    r1.Y = r2.Bottom;
                }
            }
            else if (yOverlap1 < yOverlap2)
            {
                // Upward move when the upward depth is strictly smaller; equal vertical depths
                // fall through to the downward move.
                r1.Y = r2.Top - r1.Height;
            }
            else
            {
                r1.Y = r2.Bottom;
            }
        }

        /// <summary>
        /// Finds the bounding rectangle of a collection of points.
        /// </summary>
        /// <param name="points"></param>
        /// <returns>Rectangle</returns>
        public static Rectangle FindBoundingRectangle(IEnumerable<Point> points)
        {
            // Starts at the opposite extremes so that the first point sets all four edges; a
            // single point yields a zero-size rectangle at that point.
            int top = int.MaxValue;
            int left = int.MaxValue;
            int right = int.MinValue;
            int bottom = int.MinValue;

            foreach (Point p in points)
            {
                if (p.Y < top)
                {
                    top = p.Y;
                }
                if (p.X < left)
                {
                    left = p.X;
                }
                if (p.Y > bottom)
                {
                    bottom = p.Y;
                }
                if (p.X > right)
                {
                    right = p.X;
                }
            }

            // Width and height are right - left and bottom - top, e.g. points (1,2) and (4,7) give
            // X 1, Y 2, width 3, height 5.
            return new Rectangle(left, top, right - left, bottom - top);
        }
        #endregion

        #region Min Max methods
        public static int Min(params int[] values)
        {
            // With no arguments nothing replaces the starting value, so Min() returns int.MaxValue
            // and Max() likewise returns int.MinValue.
            int min = int.MaxValue;

            foreach (int v in values)
            {
                if (v < min)
                {
                    min = v;
                }
            }
            return min;
        }

        public static int Max(params int[] values)
        {
            // Starting at int.MinValue lets any element replace it, e.g. Max(-5, -2) gives -2.
            int max = int.MinValue;

            foreach (int v in values)
            {
                if (v > max)
                {
                    max = v;
                }
            }
            return max;
        }

        /// <summary>
        /// Clamps value into [minValue, maxValue]; if minValue &gt; maxValue, minValue wins, e.g.
        /// MinMax(10, 5, 7) returns 10. The argument order differs from Clamp: bounds first, value
        /// last.
        /// </summary>
        public static double MinMax(double minValue, double maxValue, double value)
        {
            return Math.Max(minValue, Math.Min(maxValue, value));
        }

        public static int MinMax(int minValue, int maxValue, int value)
        {
            // Int version of the same clamp, with the same bound order.
            return Math.Max(minValue, Math.Min(maxValue, value));
        }
        #endregion

        #region Device Latitude/Longitude

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        /// <param name="p1x"></param>
        /// <param name="p1y"></param>
        /// <param name="p2x"></param>
        /// <param name="p2y"></param>
        /// <returns></returns>
        public static double DistanceBetweenPoints(double p1x, double p1y, double p2x, double p2y)
        {
            // Plain Euclidean distance in doubles, e.g. (0,0) to (3,4) gives 5.
            return Math.Sqrt(Math.Pow(Math.Abs(p1x - p2x), 2) + Math.Pow(Math.Abs(p1y - p2y), 2));
        }

        /// <summary>
        /// Returns the squared distance so comparisons can skip the square root; it stays exact
        /// while dx*dx + dy*dy fits in an int.
        /// </summary>
        public static int DistanceSquaredBetweenPoints(Point p1, Point p2)
        {
            int dy = p1.Y - p2.Y;
            int dx = p1.X - p2.X;
            return dx*dx + dy*dy;
        }

        public static int DistanceBetweenPoints(Point p1, Point p2)
        {
            int dy = p1.Y - p2.Y;
            int dx = p1.X - p2.X;
            // The int cast truncates the square root, so (0,0) to (1,1) gives 1, not 1.414.
            return (int)Math.Sqrt(dx*dx + dy*dy);
        }

        /// <summary>
        /// Calculates the angle between points. Returns degrees from 0->360.
        /// </summary>
        /// <param name="px1"></param>
        /// <param name="py1"></param>
        /// <param name="px2"></param>
        /// <param name="py2"></param>
        /// <returns>degrees from 0-360</returns>
        public static double AngleBetweenPoints(double px1, double py1, double px2, double py2)
        {
            double dy = py2 - py1;
            double dx = px2 - px1;

            // Atan2 measures from +x, and adding 90 before wrapping shifts the zero. With y
            // growing downward, a target straight above returns 360 (not 0), to the right 90,
            // below 180 and to the left 270. For example, dx = 0 and dy = -1 give atan2 = -90°,
            // plus 90 is 0, which AddDegrees turns into 360.
            return MathUtil.AddDegrees(MathUtil.RadiansToDegrees(Math.Atan2(dy, dx)), 90);
        }

        public static double AsinH(double radians)
        {
            // Inverse hyperbolic sine as ln(x + sqrt(x² + 1)); e.g. 0 gives 0.
            return Math.Log(radians + Math.Sqrt(radians * radians + 1));
        }

        /// <summary>
        /// Ray-casting point-in-polygon test. The points are vertices in order, with the last
        /// joined back to the first, and an odd number of edge crossings means inside.
        /// </summary>
        public static bool ContainsPoint(Point[] points, Point testPoint)
        {
            int intersections = 0;
            // The ray runs from testPoint toward (int.MaxValue, int.MaxValue), so only crossings
            // at larger x and y than testPoint lie on it.
            Point start = new Point(int.MaxValue, int.MaxValue);
            Point mins = new Point(int.MaxValue, int.MaxValue);
            Point maxs = new Point(int.MinValue, int.MinValue);

            // Bounding-box pass: a point outside the vertices' extent is rejected before any edge
            // is tested.
            foreach (Point p in points)
            {
                mins.X = Math.Min(p.X, mins.X);
                mins.Y = Math.Min(p.Y, mins.Y);
                maxs.X = Math.Max(p.X, maxs.X);
                maxs.Y = Math.Max(p.Y, maxs.Y);
            }

            if (testPoint.X < mins.X || testPoint.X > maxs.X || testPoint.Y < mins.Y || testPoint.Y > maxs.Y)
            {
                return false;
            }

            // ip1 holds the last index, so each edge is visited once, including the closing edge
            // from the last vertex back to points[0].
            for (int i = 0, ip1 = points.Length - 1; i <= ip1; i++)
            {
                Point p2 = (i == points.Length - 1) ? points[0] : points[i + 1];
                double x = 0, y = 0;

                // An edge counts only when the infinite-line intersection lies on the ray's side
                // of testPoint and inside the edge's bounding box, which limits it to the segment
                // itself.
                if (MathUtil.FindLineIntersect(testPoint, start, points[i], p2, ref x, ref y) &&
                    x >= testPoint.X && y >= testPoint.Y &&
                    x >= Math.Min(points[i].X, p2.X) && x <= Math.Max(points[i].X, p2.X) &&
                    y >= Math.Min(points[i].Y, p2.Y) && y <= Math.Max(points[i].Y, p2.Y))
                {
                    intersections++;
                }
            }

            // An odd crossing count means inside, e.g. a point within a square crosses exactly one
            // edge.
            return ((intersections & 1) == 1);
        }

        public static double Cos(double radians)
        {
            // 572.957795 is 1800/π, which turns radians into tenths of a degree. C# % keeps the
            // dividend's sign, so the key may be negative, and the loop lifts it into 0..3599.
            // Example: -π/2 gives -900, then 2700, whose cosine is 0.
            int val = (int)(Math.Round(radians * 572.957795) % 3600);
            while (val < 0)
            {
                val += 3600;
            }

            return _CosCache2[val];
        }

        public static double CosDegrees(double degrees)
        {
            // Rounds to the nearest tenth of a degree, e.g. 45.04 gives key 450 and 45.06 gives
            // 451, before the same wrap.
            int val = (int)(Math.Round(degrees * 10) % 3600);
            while (val < 0)
            {
                val += 3600;
            }

            return _CosCache2[val];
        }

        public static double CosDegrees(int degrees)
        {
            // Lifts negative angles by whole turns before % 360, e.g. -30 becomes 330; values of
            // 360 or more are reduced by the %.
            while (degrees < 0)
            {
                degrees += 360;
            }

            return _CosCache[degrees % 360];
        }

        public static double CosH(double value)
        {
            // cosh x = (e^x + e^-x)/2, with e^-x taken as 1/pow so Exp runs once; e.g. 0 gives 1.
            double pow = Math.Exp(value);
            return (pow + 1 / pow) / 2;
        }

        /// <summary>
        /// Finds all the places where the two line segments (Line1Start -> Line1End), (Line2Start -> Line2End) overlap.
        /// Updates the x,y parameters to the intersection, if there is one.
        /// Returns true if there is an intersection, and returns false if not.
        /// </summary>
        /// <param name="Line1Start"></param>
        /// <param name="Line1End"></param>
        /// <param name="Line2Start"></param>
        /// <param name="Line2End"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static bool FindLineIntersect(Point Line1Start, Point Line1End, Point Line2Start, Point Line2End, ref double x, ref double y)
        {
            //
            // http://en.wikipedia.org/wiki/Linear_equation#Two-point_form_of_the_equation_of_a_line
            //
            double a, b, c;

            // Special case for when the slope of the first line is undefined (divide by 0).
            if (Line1End.X - Line1Start.X != 0)
            {
                b = ((double)(Line1End.Y - Line1Start.Y)) / ((double)(Line1End.X - Line1Start.X));
            }
            else /* line1endx - line1startx = 0; */
            {
                // When both lines are vertical, the result is no intersection, even if they share
                // the same x.
                if (Line2End.X - Line2Start.X == 0)
                {
                    return false;
                }

                c = ((double)(Line2End.Y - Line2Start.Y)) / ((double)(Line2End.X - Line2Start.X));
                a = ((c * Line2Start.X) - Line2Start.Y) * (-1);
                x = Line1Start.X;
                y = (c * Line1Start.X) - ((c * Line2Start.X) - Line2Start.Y);
                return true;
            }

            // Special case for when the slope of the second line is undefined (divide by 0).
            if (Line2End.X - Line2Start.X != 0)
            {
                c = ((double)(Line2End.Y - Line2Start.Y)) / ((double)(Line2End.X - Line2Start.X));
            }
            else /* line2endx - line2startx = 0; */
            {
                x = Line2Start.X;
                y = (b * Line2Start.X) - ((b * Line1Start.X) - Line1Start.Y);
                return true;
            }

            double d = -((b * Line1Start.X) - Line1Start.Y);
            a = -((c * Line2Start.X) - Line2Start.Y);

            // Equal slopes with different intercepts are parallel lines that never meet.
            if ((b == c) && (d != a))
            {
                return false;
            }
            else if (b == 0)
            {
                y = Line1Start.Y;
                x = (Line1Start.Y - a) / c;
            }
            else if (c == 0)
            {
                y = Line2Start.Y;
                x = (Line2Start.Y - d) / b;
            }
            else
            {
                // Solves b·x + d = c·x + a. For example, y = x (b 1, d 0) and y = -x + 4 (c -1, a
                // 4) give y = (0 - 4)/(-1 - 1) = 2 and x = (2 - 0)/1 = 2.
                y = ((d * (c / b)) - a) / ((c / b) - 1);
                x = (y - d) / b;
            }

            return true;
        }
        public static double Pow(double x, double y)
        {
            // Thin wrapper around Math.Pow.
            return Math.Pow(x, y);
        }

        /// <summary>
        /// Returns the sin of an angle in radians, looked up in a table of tenths of a degree.
        /// </summary>
        /// <param name="radians"></param>
        /// <returns></returns>
        public static double Sin(double radians)
        {
            // Same radians-to-tenths conversion and wrap as Cos, read from the sine table; e.g.
            // π/6 gives key 300 and returns 0.5 to table precision.
            int val = (int)(Math.Round(radians * 572.957795) % 3600);
            while (val < 0)
            {
                val += 3600;
            }

            return _SinCache2[val];
        }

        /// <summary>
        /// Returns the sin of an angle in degrees, looked up in a table of tenths of a degree.
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public static double SinDegrees(double degrees)
        {
            // Math.Round(-0.4) is 0, so -0.04 degrees gives key 0 and returns 0.
            int val = (int)(Math.Round(degrees * 10) % 3600);
            while (val < 0)
            {
                val += 3600;
            }

            return _SinCache2[val];
        }

        public static double SinDegrees(int degrees)
        {
            // Same whole-degree wrap as CosDegrees(int); e.g. -90 becomes 270 and returns -1.
            while (degrees < 0)
            {
                degrees += 360;
            }

            return _SinCache[degrees % 360];
        }

        public static double SinH(double value)
        {
            // sinh x = (e^x - e^-x)/2, calling Exp once; e.g. 0 gives 0.
            double pow = Math.Exp(value);
            return (pow - 1 / pow) / 2;
        }
        #endregion


        public static double FindPointDistance(Point startPoint, Point endPoint)
        {
            // Use you pythagorean to solve the triangle, kids.
            int a = (endPoint.Y - startPoint.Y);
            int b = (endPoint.X - startPoint.X);
            // Unlike DistanceBetweenPoints(Point, Point), the square root is kept as a double, so
            // (0,0) to (1,1) gives about 1.414.
            return Math.Sqrt(b * b + a * a);
        }

        /// <summary>
        /// Finds a point at a specified distance away and in a specified direction (r from theta in polar coordinates) from initial point
        /// </summary>
        /// <param name="initialPoint"></param>
        /// <param name="distance"></param>
        /// <param name="angleRadians"></param>
        /// <param name="newPoint"></param>
        public static void PointAtDistanceAndAngle(Point initialPoint, double distance, double angleRadians, out Point newPoint)
        {
            // Uses the tenth-degree table functions. Angle 0 moves the point toward smaller Y by
            // distance, and the sine term moves it toward smaller X. For example, from (100, 100),
            // distance 10 at angle π/2 gives (90, 100).
            int Y = (int)(MathUtil.Sin(angleRadians) * distance);
            // The int casts truncate toward zero, so offsets smaller than one unit are dropped.
            int X = (int)(MathUtil.Cos(angleRadians) * distance);
            newPoint = new Point(initialPoint.X - Y, initialPoint.Y - X);
        }

        public static int SnapToIncrement(int val, int incrementSize)
        {
            // Snaps to multiples of incrementSize measured from zero.
            return SnapToIncrement(val, incrementSize, 0);
        }

        public static int SnapToIncrement(int val, int incrementSize, int baseValue)
        {
            // Adding half an increment before the integer division rounds to the nearest multiple
            // measured from baseValue. With increment 10 and base 0, val 17 gives (17 + 5) / 10 =
            // 2, so 20, and val 14 gives 10. With base 3, val 17 gives (17 + 5 - 3) / 10 = 1, so
            // 13.
            int incrementHalf = incrementSize >> 1;
            int extraIncrements = (val + incrementHalf - baseValue) / incrementSize;
            return baseValue + extraIncrements * incrementSize;
        }

        public static bool InRange(int val, int minVal, int maxVal)
        {
            // Both bounds are inclusive, so InRange(10, 0, 10) is true.
            return val >= minVal && val <= maxVal;
        }

        #region Convert from c to f
        /// <summary>
        /// e.g. 100 °C gives 212.
        /// </summary>
        public static double ConvertCelsiusToFahrenheit(double c)
        {
            // https://en.wikipedia.org/wiki/Fahrenheit#Comparison_with_Celsius
            return 1.8 * c + 32;
        }

        /// <summary>
        /// e.g. 212 gives 100 and 32 gives 0.
        /// </summary>
        public static double ConvertFahrenheitToCelsius(double f)
        {
            // https://en.wikipedia.org/wiki/Fahrenheit#Comparison_with_Celsius
            return ((1.0 / 1.8) * (f - 32));
        }
        #endregion

        /// <summary>
        /// Counts set bits by testing and shifting out the lowest bit until none are left; e.g.
        /// 0b1011 gives 3, and 0 gives 0 without entering the loop.
        /// </summary>
        public static int FindBitCount(ushort mask)
        {
            int result = 0;

            while (mask > 0)
            {
                if ((mask & 1) != 0)
                {
                    result++;
                }
                mask >>= 1;
            }

            return result;
        }

        public static string GetDisplayString(int rawValue, int roundingResolution, string suffix)
        {
            // Rounds rawValue to the nearest multiple of roundingResolution when that is above 1,
            // then formats it and appends suffix if one is given. For example, 12345 with
            // resolution 100 and suffix " m" gives "12,300 m" under a culture that groups with
            // commas.
            int roundedValue = rawValue;
            if (roundingResolution > 1)
            {
                // Round to tens/hundreds/thousands/whatever.
                roundedValue = roundingResolution * ((int)Math.Round((1.0000000000001 * rawValue) / roundingResolution));
            }

            string s;
            // The format is chosen from the raw value, not the rounded one, so 9960 rounded to
            // 10000 still prints as "10000" without a separator. "#,##0" uses the current
            // culture's group separator.
            string format = Math.Abs(rawValue) < 10000 ? "0" : "#,##0"; // No comma separators for small values.
            if (string.IsNullOrEmpty(suffix))
            {
                s = roundedValue.ToString(format);
            }
            else
            {
                s = roundedValue.ToString(format) + suffix;
            }

            return s;
        }

        /// <summary>
        /// Finds the bounding rectangle of a collection of points.
        /// </summary>
        /// <param name="points"></param>
        /// <returns>Rectangle</returns>
        public static SkiaSharp.SKRect FindBoundingRectangle(IEnumerable<SkiaSharp.SKPoint> points)
        {
            // Float edges are seeded from the int extremes, so any coordinate within int range
            // replaces them on the first point.
            float top = int.MaxValue;
            float left = int.MaxValue;
            float right = int.MinValue;
            float bottom = int.MinValue;

            foreach (SkiaSharp.SKPoint p in points)
            {
                if (p.Y < top)
                {
                    top = p.Y;
                }
                if (p.X < left)
                {
                    left = p.X;
                }
                if (p.Y > bottom)
                {
                    bottom = p.Y;
                }
                if (p.X > right)
                {
                    right = p.X;
                }
            }

            // The edges are passed directly as left, top, right and bottom, whereas the Point
            // overload builds its rectangle from width and height.
            return iRect.CreateLTRB(left, top, right, bottom);
        }



        /// <summary>
        /// Running average over the most recent MaxSamples values. Each new value is clamped to
        /// 0..40000 and added to Total, the oldest sample is dropped once the count exceeds
        /// MaxSamples, and Average = Total / Samples.Count. Example with MaxSamples 3 after adding
        /// 1, 2, 3 and 4: samples 2, 3, 4, Total 9, Average 3.
        /// </summary>
        public class Averager
        {
            public readonly int MaxSamples;
            public double Total = 0;
            public double Average = 0;
            public List<double> Samples = new List<double>();

            public Averager(int maxSamples)
            {
                this.MaxSamples = maxSamples;
            }

            public void AddValue(double value)
            {
                // NaN is rejected before clamping, because Clamp passes NaN through and a NaN in
                // Total would carry into every later average.
                if (double.IsNaN(value))
                {
                    Log.WarnLimited("Averager.Add() - discarded invalid value");
                    return;
                }

                // Samples, Total and Average are updated together under a lock on the list, so
                // concurrent AddValue calls do not interleave their updates.
                lock (this.Samples)
                {
                    try
                    {
                        value = Clamp(value, 0, 40000);
                        this.Samples.Add(value);
                        this.Total += value;
                        // One sample is added per call, so evicting at most one keeps the count at
                        // MaxSamples once the list is full.
                        if (this.Samples.Count > this.MaxSamples)
                        {
                            // Subtracting the evicted value keeps Total equal to the sum of
                            // Samples without re-summing the list.
                            this.Total -= Samples[0];
                            this.Samples.RemoveAt(0);
                        }
                        this.Average = this.Total / this.Samples.Count;
                    }
                    catch (Exception e)
                    {
                        // To me, this feels like maybe a devastating situation...because if
                        // some local condition happens...we dont recover.  But it did happen
                        // so...add a sample.
                        Log.Error("Averager.AddValue() - failed with exception: {0}, {1}", value, e);
                        // On any exception the history is replaced by a one-sample list holding
                        // this value, and Total and Average restart from it.
                        List<double> newList = new List<double>();
                        newList.Add(value);
                        this.Total = value;
                        this.Average = value;
                        this.Samples = newList;
                    }
                }
            }

            /// <summary>
            /// Sets the total to 0 and removes the samples rapidly (no need to call add to remove a value).
            /// </summary>
            public void Reset()
            {
                // Average keeps its last value until the next AddValue recomputes it.
                this.Samples.Clear();
                this.Total = 0;
            }
        }
        /// <summary>
        /// Tests points against the line through LineStart and LineEnd in latitude/longitude base
        /// units, written as latitude = A·longitude + C. The raw distance A·lon - lat + C is not
        /// normalised; it is compared with ScaledMaxUnitsFromLine, which already includes the
        /// Denominator factor, so no per-point square root or division is needed.
        /// </summary>
        public class DistanceFromLineCalculator
        {
            /// <summary>
            /// Becomes true once InitializeForFindingIntersections has filled RXFactor, RYFactor,
            /// PointS and the major-axis fields; only this class can set it.
            /// </summary>
            public bool IsReadyToFindIntersections
            {
                get;
                private set;
            }

            /// <summary>
            /// The latitude coefficient of the line equation.
            /// </summary>
            public const int B = -1;

            /// <summary>
            /// The slope of the line.
            /// A == 1 means that the line increases by 1 latitude unit for every 
            /// longitude unit.
            /// </summary>
            public double A;

            /// <summary>
            /// The intercept of this line. Right hand side offset.
            /// </summary>
            public long C;

            /// <summary>
            /// SQRT( A^2 + B^2 ) (normalizing the A,B vector back to a ray)
            /// </summary>
            public double Denominator;

            /// <summary>
            /// The max distance from line constant - if this changes, the 
            /// scaledMaxUnitsFromLine must be updated as well.
            /// </summary>
            public Coordinate1 MaxDistanceFromLine;

            /// <summary>
            /// True when the line runs towards decreasing longitudes.
            /// </summary>
            public bool IsRightSideNegative;

            /// <summary>
            /// Number of bit shifts after which a distance must be 0 to be considered close.
            /// </summary>
            public byte CloseThresholdBitShifts;

            /// <summary>
            /// The denominator times MaxUnitsFromLine. ScaledMaxUnitsFromLine is better,
            /// because our distance uses these coordinates.
            /// </summary>
            public long ScaledMaxUnitsFromLine;

            /// <summary>
            /// Used to convert to R, along with ry factor
            /// </summary>
            public double RXFactor;

            /// <summary>
            /// factor to convert to R - most functions just use PointR
            /// </summary>
            public double RYFactor;

            /// <summary>
            /// Offset used to find the closest point on the line.
            /// </summary>
            public Coordinate PointS;

            /// <summary>
            /// True when FindNormalizedDistanceFromStartLocation
            /// should use latitudes - they have the greatest magnitude.
            /// </summary>
            public bool IsMajorAxisLatitude;

            /// <summary>
            /// LineEnd may be one longitude base unit away from the value passed in, because the
            /// constructor nudges it for vertical lines before storing it.
            /// </summary>
            public Coordinate LineStart;
            public Coordinate LineEnd;

            /// <summary>
            /// Just LineEnd - LineStart.
            /// </summary>
            public Coordinate EndOffset;

            /// <summary>
            /// The major axis span start units (latitude or longitude, whichever has the bigger change).
            /// </summary>
            public Coordinate1 MajorAxisStart;

            /// <summary>
            /// The major axis span units (latitude or longitude, whichever has the bigger change).
            /// </summary>
            public Coordinate1 MajorAxisSpan;

            /// <summary>
            /// Set to > 0 when the major axis span is much bigger than int1Max.
            /// We right shift this stuff so that all the span values fit into int1Max. Then
            /// when we do division we get good results.
            /// </summary>
            public int MajorAxisOffsetBitShifts;

            /// <summary>
            /// Whether or not to query beyond the end points.
            /// </summary>
            public bool QueryBeyondEndpoints;

            /// <summary>
            /// Sets up the line equation for the segment from lineStart to lineEnd.
            /// </summary>
            public DistanceFromLineCalculator(Coordinate lineStart, Coordinate lineEnd, Coordinate1 maxDistanceFromLine, bool findIntersectionPointValues)
            {
                // Equal longitudes would make the slope's denominator 0. Moving the end by one
                // unit gives a very steep but finite slope, e.g. a latitude span of 500 gives A =
                // 500.
                if (lineStart.Longitude.BaseUnits == lineEnd.Longitude.BaseUnits)
                {
                    // Avoid a division by zero in the slope for vertical lines.
                    lineEnd.Longitude.BaseUnits++;
                }

                double aSlope = ((double)(lineEnd.Latitude.BaseUnits - lineStart.Latitude.BaseUnits)) / ((double)(lineEnd.Longitude.BaseUnits - lineStart.Longitude.BaseUnits));
                // The comparison is made after the nudge, so a vertical line always reads false
                // here.
                this.IsRightSideNegative = lineEnd.Longitude.BaseUnits < lineStart.Longitude.BaseUnits;
                // c is the latitude where the line meets longitude 0, and it is truncated to long
                // when stored in C. Example: start (lat 10, lon 0) and end (lat 30, lon 10) give A
                // = 2, C = 10 and Denominator = sqrt(5), about 2.236.
                double c = lineStart.Latitude.BaseUnits - aSlope * lineStart.Longitude.BaseUnits;

                double aSquared = aSlope * aSlope;

                this.A = aSlope;
                this.C = (long)c;
                this.Denominator = Math.Sqrt(aSquared + 1);

                this.MaxDistanceFromLine = maxDistanceFromLine;

                // Multiplying the limit by sqrt(A² + 1) lets raw distances be compared directly;
                // with the example above and a limit of 100 units this is 223.
                this.ScaledMaxUnitsFromLine = (long)(maxDistanceFromLine.BaseUnits * this.Denominator);

                this.LineStart = lineStart;
                this.LineEnd = lineEnd;
                this.EndOffset = this.LineEnd - this.LineStart;


                // Callers that pass false must call InitializeForFindingIntersections() before
                // FindClosestPoint or the along-line methods; until then PointS, RXFactor,
                // RYFactor and the major-axis fields keep their default values.
                if (findIntersectionPointValues)
                {
                    this.InitializeForFindingIntersections(aSquared);
                }
            }

            public void InitializeForFindingIntersections()
            {
                // The guard makes the public overload idempotent, so repeated calls do nothing.
                if (!this.IsReadyToFindIntersections)
                {
                    double aSquared = this.A * this.A;
                    this.InitializeForFindingIntersections(aSquared);
                }
            }

            private void InitializeForFindingIntersections(double aSquared)
            {
                this.IsReadyToFindIntersections = true;

                double iaSquaredPlus1Inv = 1 / (aSquared + 1);

                // RXFactor and RYFactor are A/(A²+1) and -1/(A²+1). Multiplied by A·lon - lat,
                // they give the part of a point that lies along the line's normal (A, -1), which
                // FindPointR returns.
                this.RXFactor = this.A * iaSquaredPlus1Inv;
                this.RYFactor = B * iaSquaredPlus1Inv;

                // PointS is the foot of the perpendicular from the origin onto the line, at lat
                // C/(A²+1) and lon -A·C/(A²+1); with A = 2 and C = 10 that is lat 2, lon -4.
                // Coordinate.FromBaseUnits takes latitude first here.
                double minusABSquared = -this.A * this.C * iaSquaredPlus1Inv;
                double C = this.C * iaSquaredPlus1Inv;
                this.PointS = Coordinate.FromBaseUnits((int)C, (int)minusABSquared);

                // The span starts signed and is made absolute just below; longitude is handled the
                // same way.
                int latitudeSpanAbs = this.EndOffset.Latitude.BaseUnits;
                if (latitudeSpanAbs < 0)
                {
                    latitudeSpanAbs = -latitudeSpanAbs;
                }
                int longitudeSpanAbs = this.EndOffset.Longitude.BaseUnits;
                if (longitudeSpanAbs < 0)
                {
                    longitudeSpanAbs = -longitudeSpanAbs;
                }

                // The axis with the larger change measures position along the line, so the divisor
                // is as large as possible; ties choose longitude.
                this.IsMajorAxisLatitude = latitudeSpanAbs > longitudeSpanAbs;

                this.MajorAxisStart = this.IsMajorAxisLatitude ? this.LineStart.Latitude : this.LineStart.Longitude;
                this.MajorAxisSpan = this.IsMajorAxisLatitude ? this.EndOffset.Latitude : this.EndOffset.Longitude;

                this.MajorAxisOffsetBitShifts = 0;

                int absMajorAxisSpan = this.MajorAxisSpan.BaseUnits;
                if (absMajorAxisSpan < 0)
                {
                    absMajorAxisSpan = -absMajorAxisSpan;
                }
                // Halves the span until its magnitude is at most 2^20 (1048576), counting the
                // halvings; e.g. 3,000,000 needs two, leaving 750,000.
                // FindNormalizedDistanceFromStartLocation shifts its differences by the same
                // count, so the ratio is preserved.
                while (absMajorAxisSpan > 1048576)
                {
                    this.MajorAxisOffsetBitShifts++;
                    absMajorAxisSpan >>= 1;
                }

                if (0 < this.MajorAxisOffsetBitShifts)
                {
                    // The arithmetic shift keeps the sign, so a span of -3,000,000 becomes
                    // -750,000.
                    this.MajorAxisSpan.BaseUnits >>= this.MajorAxisOffsetBitShifts;
                }
            }

            /// <summary>
            /// Builds the same line traversed in the other direction. Start and end swap, EndOffset
            /// is negated, and the major-axis start and span are rebuilt from the new start. The
            /// line equation and projection factors are copied unchanged because they describe the
            /// same line. Fields not set in the initializer, such as IsRightSideNegative and
            /// IsReadyToFindIntersections, keep their defaults.
            /// </summary>
            public static DistanceFromLineCalculator InverseOf(DistanceFromLineCalculator inverse)
            {
                Coordinate newEndOffset = Coordinate.FromBaseUnits(-inverse.EndOffset.Latitude.BaseUnits, -inverse.EndOffset.Longitude.BaseUnits);
                Coordinate newLineEnd = inverse.LineEnd;
                Coordinate newLineStart = inverse.LineStart;
                bool newIsMajorAxisLatitude = inverse.IsMajorAxisLatitude;
                return new DistanceFromLineCalculator()
                {
                    A = inverse.A,
                    C = inverse.C,
                    Denominator = inverse.Denominator,
                    MaxDistanceFromLine = inverse.MaxDistanceFromLine,
                    ScaledMaxUnitsFromLine = inverse.ScaledMaxUnitsFromLine,
                    RXFactor = inverse.RXFactor,
                    RYFactor = inverse.RYFactor,
                    PointS = inverse.PointS,
                    LineStart = newLineEnd,
                    LineEnd = newLineStart,
                    EndOffset = newEndOffset,
                    IsMajorAxisLatitude = newIsMajorAxisLatitude,
                    MajorAxisStart = newIsMajorAxisLatitude ? newLineEnd.Latitude : newLineEnd.Longitude,
                    MajorAxisSpan = ShiftSpan(newIsMajorAxisLatitude ? newEndOffset.Latitude : newEndOffset.Longitude, inverse.MajorAxisOffsetBitShifts),
                    MajorAxisOffsetBitShifts = inverse.MajorAxisOffsetBitShifts,
                };
            }

            /// <summary>
            /// Lets InverseOf fill fields through an object initializer without running the slope
            /// calculation.
            /// </summary>
            private DistanceFromLineCalculator()
            { }

            /// <summary>
            /// Returns span with BaseUnits shifted right by bitShifts, so the shift can be applied
            /// inside an object initializer.
            /// </summary>
            private static Coordinate1 ShiftSpan(Coordinate1 span, int bitShifts)
            {
                span.BaseUnits >>= bitShifts;
                return span;
            }

            /// <summary>
            /// Walks the four corners around the rectangle and back to the first; the line passes
            /// through the box when two consecutive corners lie on opposite sides of it. The
            /// short-circuited &amp;&amp; stops at the first change of side and returns true; a
            /// corner exactly on the line counts as the non-negative side.
            /// </summary>
            public bool DetermineIntersectionWithBoundingBox(GeoRectangle rect)
            {
                bool wasNegative = false;

                // Only records MinCoordinate's side in wasNegative; its return value is ignored.
                this.IsLineIntersection(rect.MinCoordinate, ref wasNegative);
                if (!this.IsLineIntersection(new Coordinate(rect.MinCoordinate.Latitude, rect.MaxCoordinate.Longitude), ref wasNegative) &&
                    !this.IsLineIntersection(rect.MaxCoordinate, ref wasNegative) &&
                    !this.IsLineIntersection(new Coordinate(rect.MaxCoordinate.Latitude, rect.MinCoordinate.Longitude), ref wasNegative) &&
                    !this.IsLineIntersection(rect.MinCoordinate, ref wasNegative))
                {
                    return false;
                }

                return true;
            }

            public bool IsPointCloseEnough(Coordinate point)
            {
                // A·lon - lat + C is the signed latitude gap between the point and the line at the
                // point's longitude, and its magnitude is the perpendicular distance times
                // Denominator. For example, with A = 2 and C = 10, the point (lat 30, lon 5) gives
                // 10 - 30 + 10 = -10, within 223.
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                if (0 > rawPointDistance)
                {
                    rawPointDistance = -rawPointDistance;
                }

                return rawPointDistance <= this.ScaledMaxUnitsFromLine;
            }

            /// <summary>
            /// Variant for walking a sequence of points, where isDistanceNegative carries the
            /// previous point's side. A change of side returns true regardless of distance, since
            /// the line passed between the two points, while null only records the side. In both
            /// cases the current side is written back for the next call.
            /// </summary>
            public bool IsPointCloseEnough(Coordinate point, ref bool? isDistanceNegative)
            {
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                bool thisPointIsDistanceNegative = (0 > rawPointDistance);

                if (isDistanceNegative.HasValue && isDistanceNegative.Value != thisPointIsDistanceNegative)
                {
                    isDistanceNegative = thisPointIsDistanceNegative;
                    return true;
                }
                isDistanceNegative = thisPointIsDistanceNegative;

                if (0 > rawPointDistance)
                {
                    rawPointDistance = -rawPointDistance;
                }

                return rawPointDistance <= this.ScaledMaxUnitsFromLine;
            }

            public long FindDistanceToLine(Coordinate point)
            {
                // Unsigned raw distance, still scaled by Denominator; divide by Denominator to get
                // base units.
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;

                return (0 <= rawPointDistance) ? rawPointDistance : -rawPointDistance;
            }

            /// <summary>
            /// Also reports the side: negative means the point's latitude is larger than the line's
            /// at that longitude.
            /// </summary>
            public long FindDistanceToLine(Coordinate point, out bool isNegative)
            {
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                isNegative = (0 > rawPointDistance);

                return (isNegative) ? -rawPointDistance : rawPointDistance;
            }

            /// <summary>
            /// Gets the distance to the line relative to the maximum distance from the line, in 1/1024 units.
            /// </summary>
            public IntegerFloats.Scalar10 FindNormalizedDistanceToLine(Coordinate point)
            {
                // The result is 1024 at exactly the maximum distance; raw distance 10 against
                // ScaledMaxUnitsFromLine 223 gives (1024 × 10) / 223 = 45. The long division
                // throws if ScaledMaxUnitsFromLine is 0.
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                if (0 > rawPointDistance)
                {
                    rawPointDistance = -rawPointDistance;
                }

                return new IntegerFloats.Scalar10()
                {
                    _Units = (int)((1L << 10) * rawPointDistance / ScaledMaxUnitsFromLine)
                };
            }

            /// <summary>
            /// Same normalisation, for a raw distance the caller already has.
            /// </summary>
            private IntegerFloats.Scalar10 _ConvertDistanceToLineUnitsToNormalizedDistance(long distanceFromLineNumerator)
            {
                return new IntegerFloats.Scalar10()
                {
                    _Units = (int)((1L << 10) * distanceFromLineNumerator / ScaledMaxUnitsFromLine)
                };
            }

            /// <summary>
            /// Sets the shift to one more than the bit length of maxDFL, so IsLineIntersection
            /// reports close below 2^(bits + 1), between about two and four times maxDFL. For
            /// example, maxDFL 5 (binary 101) gives 4, so distances 0..15 count as close. A
            /// non-negative argument is expected.
            /// </summary>
            public void SetCloseThreshold(long maxDFL)
            {
                int closeThresholdBitShifts = 1; // ~ 0.5
                while (0 != maxDFL)
                {
                    closeThresholdBitShifts++;
                    maxDFL >>= 1;
                }
                this.CloseThresholdBitShifts = (byte)closeThresholdBitShifts;
            }

            /// <summary>
            /// Stores the current point's side in wasPreviousDistanceNegative and returns whether
            /// it differs from the previous side, i.e. whether the line passes between the two
            /// points. isClose uses CloseThresholdBitShifts, which is 0 until SetCloseThreshold
            /// runs; at 0, only a distance of exactly 0 is close.
            /// </summary>
            public bool IsLineIntersection(Coordinate point, ref bool wasPreviousDistanceNegative, out bool isClose)
            {
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                bool thisPointIsDistanceNegative = (0 > rawPointDistance);
                bool didSignChange = (thisPointIsDistanceNegative != wasPreviousDistanceNegative);
                wasPreviousDistanceNegative = thisPointIsDistanceNegative;

                if (thisPointIsDistanceNegative)
                {
                    rawPointDistance = -rawPointDistance;
                }

                isClose = ( 0 == (rawPointDistance >> CloseThresholdBitShifts) );

                return didSignChange;
            }
            public bool IsLineIntersection(Coordinate point, ref bool wasPreviousDistanceNegative)
            {
                // Sign-only form used by DetermineIntersectionWithBoundingBox, which needs no
                // distance magnitude.
                long rawPointDistance = (long)(this.A * point.Longitude.BaseUnits) - point.Latitude.BaseUnits + this.C;
                bool thisPointIsDistanceNegative = (0 > rawPointDistance);
                bool didSignChange = (thisPointIsDistanceNegative != wasPreviousDistanceNegative);
                wasPreviousDistanceNegative = thisPointIsDistanceNegative;

                return didSignChange;
            }

            public Coordinate FindClosestPoint(Coordinate point)
            {
                // Example with A = 0 and C = 100 (the line lat = 100) and the point (lat 30, lon
                // 50). A·lon - lat = -30, so pointR is (lat 30, lon 0). point - pointR is (lat 0,
                // lon 50), and adding PointS (lat 100, lon 0) gives (lat 100, lon 50).
                Coordinate pointR = this.FindPointR(point);

                // Removing the normal component leaves a point on the parallel line latitude =
                // A·longitude through the origin; PointS then shifts it onto this line.
                Coordinate reflPointR = point - pointR;

                Coordinate closestPoint = this.PointS + reflPointR;
                return closestPoint;
            }

            /// <summary>
            /// Project the specified point, onto this line.
            /// </summary>
            /// <param name="point">The point for which you would like to find the closest point of this Edge.</param>
            /// <returns>PointR: The point on this line segment, closest to the specified point.</returns>
            public Coordinate FindPointR(Coordinate point)
            {
                // Normal distance (from this line)
                double normPointDistFromLine = (this.A * point.Longitude.BaseUnits) + (B * point.Latitude.BaseUnits);

                double rxNum = normPointDistFromLine * RXFactor;

                // The latitude part is n·(-1/(A²+1)) and the longitude part n·A/(A²+1), the
                // point's projection onto the normal (A, -1). C is left out, so the projection is
                // taken against the parallel line through the origin.
                return Coordinate.FromBaseUnits((int)(normPointDistFromLine * this.RYFactor), (int)rxNum);
            }

            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point)
            {
                // The closest point is computed by the next overload but discarded here.
                Coordinate convenientlyUnused;
                return this.FindNormalizedDistanceFromStartLocation(point, out convenientlyUnused);
            }

            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point, out Coordinate closestPoint)
            {
                // Requires InitializeForFindingIntersections to have run, because FindClosestPoint
                // uses PointS and the R factors.
                closestPoint = this.FindClosestPoint(point);

                return this.FindNormalizedDistanceFromStartLocation(point, closestPoint);
            }

            public IntegerFloats.Scalar10 FindNormalizedDistanceFromStartLocation(Coordinate point, Coordinate closestPoint)
            {
                // Measures the closest point's offset from the start along the major axis, then
                // divides by the pre-shifted span, so the start maps to 0 and LineEnd to 1024.
                // Points beyond either end give values below 0 or above 1024. Example: span 1000
                // with the closest point 500 units past the start gives 512.
                var diff = (this.IsMajorAxisLatitude ? closestPoint.Latitude : closestPoint.Longitude) - this.MajorAxisStart;

                // Brings diff to the same scale as MajorAxisSpan, which was shifted by this count
                // during setup.
                if (0 < this.MajorAxisOffsetBitShifts)
                {
                    diff.BaseUnits >>= this.MajorAxisOffsetBitShifts;
                }

                int diffBaseUnitsAbs = diff.BaseUnits;
                if (diffBaseUnitsAbs < 0)
                {
                    diffBaseUnitsAbs = -diffBaseUnitsAbs;
                }

                int diffBitShifts = 0;
                // Keeps diff << 10 inside an int, since 2,000,000 × 1024 is about 2.05e9, just
                // under int.MaxValue. Each halving here is undone by shifting the quotient back
                // left below.
                while (diffBaseUnitsAbs > 2000000)
                {
                    diffBitShifts++;
                    diff.BaseUnits >>= 1;
                    diffBaseUnitsAbs >>= 1;
                }

                // Integer division truncates toward zero.
                int newDistNormalized_s10 = ((diff.BaseUnits << 10) / this.MajorAxisSpan.BaseUnits);

                if (0 < diffBitShifts)
                {
                    // If shifting back left would pass the limit, the result saturates at a fixed
                    // ceiling instead of wrapping negative.
                    int maxThatCanBeShiftedBy = 2147483637 >> diffBitShifts;
                    if (newDistNormalized_s10 >= maxThatCanBeShiftedBy)
                    {
                        newDistNormalized_s10 = 0x7FFFFFF5;
                    }
                    else
                    {
                        newDistNormalized_s10 <<= diffBitShifts;
                    }
                }

                return new IntegerFloats.Scalar10()
                {
                    _Units = newDistNormalized_s10
                };
            }

            /// <summary>
            /// Estimates where the segment startPoint→endPoint crosses this line, assuming the
            /// points lie on opposite sides. lerp is the fraction of the way from startPoint, found
            /// from the two unsigned distances, and the result blends the points' along-line
            /// positions by it. Example: distances 30 and 10 give lerp 30720/41 = 749, and
            /// positions 0 and 1024 give (749 × 1024) &gt;&gt; 10 = 749.
            /// </summary>
            public IntegerFloats.Scalar10 FindIntersectionWithLineSegment(Coordinate startPoint, Coordinate endPoint, out IntegerFloats.Scalar10 lerp)
            {
                long p1Dist = this.FindDistanceToLine(startPoint);
                IntegerFloats.Scalar10 p1NormFromStart = this.FindNormalizedDistanceFromStartLocation(startPoint);

                long p2Dist = this.FindDistanceToLine(endPoint);
                IntegerFloats.Scalar10 p2NormFromStart = this.FindNormalizedDistanceFromStartLocation(endPoint);

                // The +1 in the divisor avoids dividing by zero when both points lie on the line,
                // at the cost of slightly lowering lerp otherwise.
                lerp = new IntegerFloats.Scalar10()
                {
                    _Units = (int)((1L << 10) * p1Dist / (p1Dist + p2Dist + 1))
                };
                IntegerFloats.Scalar10 iLerp = new IntegerFloats.Scalar10()
                {
                    _Units = (1024 - lerp._Units)
                };

                // Weighted blend in 1/1024 units, with lerp weighting the end point and 1024 -
                // lerp weighting the start point.
                int lerpedIntersectNormFromStart_s10 = ((lerp._Units * p2NormFromStart._Units + iLerp._Units * p1NormFromStart._Units) >> 10);

                return new IntegerFloats.Scalar10()
                {
                    _Units = lerpedIntersectNormFromStart_s10
                };
            }
        }

        /// <summary>
        /// Fixed-point sine and cosine lookup tables with linear interpolation
        /// between entries, and a fast table-based arc sine.
        /// </summary>
        public struct TrigMath
        {
            /// <summary>
            /// Value at the start of the table entry, scaled by PrecisionFactor.
            /// </summary>
            public int ValueOrigin;

            /// <summary>
            /// Slope used to interpolate from this entry to the next, in fixed point.
            /// </summary>
            public int SlopeInterpolationsPerSecond;
            /// <summary>
            /// Slopes carry 15 extra fraction bits, so multiplying by an in-entry step (0..255) and
            /// shifting right by 15 gives a change in the 2^25 value scale.
            /// </summary>
            public const int InterpolationBitShifts =                              15;
            public const int InterpolationFactor =                              1<<15;
            public const double InverseInterpolationFactor =          1.0/InterpolationFactor;
            /// <summary>
            /// Values are fixed point with 25 fraction bits: 1.0 is 33,554,432 and 0.5 is
            /// 16,777,216.
            /// </summary>
            public const int PrecisionBitShift =                                   25;
            public const int PrecisionFactor =                               1<<PrecisionBitShift;
            public const double InversePrecisionFactor =           1.0/PrecisionFactor;
            /// <summary>
            /// Each table entry spans 256 index steps; an index's upper bits select the entry and
            /// its low 8 bits give the position within it.
            /// </summary>
            public const int SecondsToAngleIncrementBitsShift =                    8;
            public const int SecondsPerAngleIncrement =                    1<<SecondsToAngleIncrementBitsShift;
            public const double AngleIncrementsPerSecond =                1.0/SecondsPerAngleIncrement;
            /// <summary>
            /// One entry covers 1/15 of a degree, so 1350 entries span 90 degrees;
            /// AngleIncrementRadians is the same step in radians.
            /// </summary>
            public const double AngleIncrementDegrees =                0.06666666666666667;
            public const double AngleIncrementRadians =                0.0011635528346628863;

            public const int BaseUnitShiftsToTrigAngleUnit = 23;

            public TrigMath(double valueOrigin, double deltaPerMinute)
            {
                // Both arguments are scaled by PrecisionFactor and rounded. The static constructor
                // passes a slope already multiplied by InterpolationFactor, so the stored slope
                // has 40 fraction bits in total.
                this.ValueOrigin = (int)Math.Round(valueOrigin * PrecisionFactor);
                this.SlopeInterpolationsPerSecond = (int)Math.Round(deltaPerMinute * PrecisionFactor);
            }

            public override string ToString()
            {
                // Prints the start value and the change to the next entry as decimals with up to
                // seven places.
                return this.StartingValue.ToString("0.#######") + " + " + this.ChangeToNextEntry.ToString("0.#######");
            }

            public double StartingValue
            {
                get
                {
                    // e.g. ValueOrigin 16,777,216 reads as 0.5.
                    return this.ValueOrigin * InversePrecisionFactor;
                }
            }
            public double ChangeToNextEntry
            {
                get
                {
                    // Removes both scalings and multiplies by the 256 steps in one entry, giving
                    // the change across a whole entry; for a sine entry built below this equals
                    // 2·(sin1 - sin0).
                    return SecondsPerAngleIncrement * this.SlopeInterpolationsPerSecond * InversePrecisionFactor * InverseInterpolationFactor;
                }
            }
            public double NextEntryValue
            {
                get
                {
                    // The value the interpolation reaches at the end of this entry, which the
                    // constructor's clamping loops test.
                    return this.StartingValue + this.ChangeToNextEntry;
                }
            }

            static TrigMath()
            {
                // Holds the previous arc-sine table value, so each delta is the step to the next
                // entry.
                double calculated = 0;

                // Calculate the arc sin table.

                s_ArcSinValues_s4 = new short[65];
                s_ArcSinDeltas_s6 = new short[65];
                for (int i = 0; i <= 64; i++)
                {
                    // 65 samples of asin(i/64) for i = 0..64, stored in sixteenths of a degree:
                    // asin(0.5) = 30° is stored as 480 at i = 32, and i = 64 holds 90° as 1440.
                    double r = (double)i / 64;

                    short arcDegrees_s4 = (short)Math.Round((DegreesPerRadian * Math.Asin(r)) * 16.0);

                    s_ArcSinValues_s4[i] = arcDegrees_s4;
                    double d = arcDegrees_s4 - calculated;
                    calculated = arcDegrees_s4;
                    if (0 < i)
                    {
                        // The delta for entry i-1 is the step from i-1 to i, stored ×4 (64ths of a
                        // degree). The last slot stays 0 and is not read, because
                        // FastArcSinDegrees caps the index at 63.
                        s_ArcSinDeltas_s6[i - 1] = (short)Math.Round((d * 4.0));
                    }
                }

                TrigMath.SinCache = new TrigMath[1351];
                TrigMath.CosCache = new TrigMath[1351];
                double radians = 0;
                try
                {
                    // 1351 entries at 1/15° steps cover slightly more than 90°; lookups fold every
                    // angle into the first quadrant.
                    for (int i = 0; i < 1351; i++)
                    {
                        // sin0 is sampled half a step into entry i and sin1 at its end.
                        // valueOrigin = 2·sin0 - sin1 extrapolates the straight line through them
                        // back to the entry's start, and steepness is that line's slope per index
                        // step, 2·(sin1 - sin0) over 256 steps.
                        radians += AngleIncrementRadians / 2;
                        double sin0 = Math.Sin(radians);
                        radians += AngleIncrementRadians / 2;
                        double sin1 = Math.Sin(radians);
                        double steepness = 2.0 * (sin1 - sin0) * AngleIncrementsPerSecond;
                        double valueOrigin = sin0 - (sin1 - sin0);
                        double motionInterpolation = steepness * InterpolationFactor;
                        TrigMath data = new TrigMath(valueOrigin, motionInterpolation);

                        // Past a quarter turn, entries are limited so interpolated sine does not
                        // exceed 1: a falling slope is replaced by a flat 1.0 entry, and otherwise
                        // the slope is lowered in fixed steps until the next entry's value is at
                        // most 1.
                        if (radians > Math.PI / 2)
                        {
                            int adjustments = 0;
                            if (0 > data.SlopeInterpolationsPerSecond)
                            {
                                // Past the top already, hold at 1.
                                data = new TrigMath(1, 0);
                            }
                            else
                            {
                                // Reduce the slope until the next entry doesn't go over 1.
                                while (data.NextEntryValue > 1.0)
                                {
                                    adjustments++;
                                    data.SlopeInterpolationsPerSecond -= 46;
                                }
                            }
                        }

                        SinCache[i] = data;
                    }

                    radians = 0;
                    for (int i = 0; i < 1351; i++)
                    {
                        // Cosine entries start at the true cosine of the entry's start (vo0) and
                        // take their slope from the value half a step later, with that midpoint
                        // angle capped at π/2.
                        double vo0 = Math.Cos(radians);
                        radians += AngleIncrementRadians / 2;
                        if (radians > Math.PI / 2)
                        {
                            radians = Math.PI / 2;
                        }
                        double vo1 = Math.Cos(radians);
                        radians += AngleIncrementRadians / 2;

                        double steepness = 2.0 * (vo1 - vo0) * AngleIncrementsPerSecond * InterpolationFactor;

                        TrigMath data = new TrigMath(vo0, steepness);
                        // Past 90 degrees, keep the next entry from going below 0.
                        if (radians > Math.PI / 2)
                        {
                            int adjustments = 0;
                            // Raises the slope in fixed steps until the interpolated value at the
                            // next entry is not negative.
                            while (data.NextEntryValue < 0.0)
                            {
                                adjustments++;
                                data.SlopeInterpolationsPerSecond += 43;
                            }
                        }
                        CosCache[i] = data;
                    }
                }

                catch (Exception e)
                {
                    // If table building throws, the error is logged and the arrays, already
                    // allocated, keep whatever entries were filled so far.
                    Log.Critical("TrigData static initiailizer failed! Fix this!: {0}", e);
                }
            }

            public static double SinOf(Coordinate1 coord1)
            {
                // Converts the fixed-point result to a double by scaling by 2^-25.
                return SinOf_s25(coord1) * InversePrecisionFactor;
            }

            public static int SinOf_s25(Coordinate1 coord1)
            {
                // The angle is read in Coordinate1 base units: 512 base units make one index step,
                // and adding 256 before >> 9 rounds to the nearest step. 256 steps make one table
                // entry and 1,382,400 steps make a full circle. The angle is folded into the first
                // quadrant, the entry is interpolated, and the sign is restored, giving sine with
                // 25 fraction bits.
                int angleBaseUnitsOverCircle = coord1.BaseUnits;

                int index = (angleBaseUnitsOverCircle + SecondsPerAngleIncrement) >> 9;

                int axisShifts = 1;

                // Restrict to one full circle.
                while (index > 1382400)
                {
                    // Each change of a full circle in the index is matched in base units
                    // (1,382,400 × 512 = 707,788,800), so both stay in step for the remainder
                    // computed below.
                    index -= 1382400;
                    angleBaseUnitsOverCircle -= 707788800;
                }
                while (index < 0)
                {
                    index += 1382400;
                    angleBaseUnitsOverCircle += 707788800;
                }

                // The second half of the circle is the negated first half.
                if (index > 691200)
                {
                    // sin(θ + 180°) = -sin θ, so the angle drops half a turn and the sign flips.
                    index -= 691200;
                    angleBaseUnitsOverCircle -= 353894400;
                    axisShifts = -1;
                }

                // Reflect the second quadrant onto the first.
                if (index > 345600)
                {
                    // sin(180° - θ) = sin θ, so the angle is mirrored about 90° without a sign
                    // change.
                    index = 691200 - index;
                    angleBaseUnitsOverCircle = 353894400 - angleBaseUnitsOverCircle;
                }

                // interpolate is the table entry and lerp the step (0..255) within it; e.g. index
                // 1000 is entry 3, step 232.
                int interpolate = index >> SecondsToAngleIncrementBitsShift;
                int lerp = index - (interpolate << SecondsToAngleIncrementBitsShift);
                TrigMath data = SinCache[interpolate];

                // lerp times the slope, shifted right by 15, gives the change in 2^25 units.
                int change = (lerp * data.SlopeInterpolationsPerSecond) >> InterpolationBitShifts;
                if (interpolate < 7)
                {
                    // Near zero the leftover base units are significant.
                    int remainder = ((angleBaseUnitsOverCircle - (index << 9)) * data.SlopeInterpolationsPerSecond) >> 24;
                    change += remainder;
                }

                // axisShifts is ±1 and restores the sign removed by the half-turn fold.
                return axisShifts * (data.ValueOrigin + change);
            }

            public static double CosOf(Coordinate1 coord1)
            {
                return CosOf_s25(coord1) * InversePrecisionFactor;
            }

            /// <summary>
            /// Same scheme as SinOf_s25, using the cosine table and cosine's symmetries.
            /// </summary>
            public static int CosOf_s25(Coordinate1 coord1)
            {
                int angleBaseUnitsOverCircle = coord1.BaseUnits;

                int index = (angleBaseUnitsOverCircle + SecondsPerAngleIncrement) >> 9;

                int axisShifts = 1;

                // Restrict to one full circle.
                while (index > 1382400)
                {
                    index -= 1382400;
                    angleBaseUnitsOverCircle -= 707788800;
                }
                while (index < 0)
                {
                    index += 1382400;
                    angleBaseUnitsOverCircle += 707788800;
                }

                // Mirror the second half of the circle onto the first.
                if (index > 691200)
                {
                    // cos(360° - θ) = cos θ, so the second half mirrors onto the first without a
                    // sign change.
                    index = 1382400 - index;
                    angleBaseUnitsOverCircle = 707788800 - angleBaseUnitsOverCircle;
                }

                // The second quadrant is the negated, reflected first quadrant.
                if (index > 345600)
                {
                    // cos(180° - θ) = -cos θ, hence the mirror together with a sign flip.
                    index = 691200 - index;
                    angleBaseUnitsOverCircle = 353894400 - angleBaseUnitsOverCircle;
                    axisShifts = -1;
                }

                int interpolate = index >> SecondsToAngleIncrementBitsShift;
                int lerp = index - (interpolate << SecondsToAngleIncrementBitsShift);
                TrigMath data = CosCache[interpolate];

                int change = (lerp * data.SlopeInterpolationsPerSecond) >> InterpolationBitShifts;
                // Entries from 1342 upward are the last few before 90°, where cosine nears 0. The
                // remainder uses the same >> 24 scaling as in SinOf_s25.
                if (interpolate >= 1342)
                {
                    // Near 90 degrees the leftover base units are significant.
                    int remainder = ((angleBaseUnitsOverCircle - (index << 9)) * data.SlopeInterpolationsPerSecond) >> 24;
                    change += remainder;
                }

                return axisShifts * (data.ValueOrigin + change);
            }

            /// <summary>
            /// ratio_s12 is a ratio with 12 fraction bits (4096 = 1.0), and the result is asin in
            /// whole degrees, odd-symmetric for negative inputs. Example: 2048 (0.5) selects entry
            /// 32 with no remainder, 480 sixteenths, and (480 + 8) &gt;&gt; 4 gives 30.
            /// </summary>
            public static int FastArcSinDegrees(int ratio_s12)
            {
                int multiplier = 1;
                if (ratio_s12 < 0)
                {
                    multiplier = -1;
                    ratio_s12 = -ratio_s12;
                }

                // Cap
                if (ratio_s12 > 64*64 - 1)
                {
                    // Inputs at or above 1.0 are capped to 4095, so the entry index stays within
                    // 0..63.
                    ratio_s12 = 64*64 - 1;
                }

                int index = ratio_s12 >> 6;
                int arcSinIndex = s_ArcSinValues_s4[index];

                int lerp = ratio_s12 - (index << 6);
                short m = s_ArcSinDeltas_s6[index];

                // m is in 64ths of a degree per entry and lerp/64 is the fraction across that
                // entry, so m·lerp/256 is the offset in sixteenths, with 128 added to round.
                int x = (m * lerp + (1<<7)) >> 8;

                if (x != 0)
                {
                    arcSinIndex += x;
                }

                // Adding 8 before >> 4 rounds sixteenths to the nearest degree; the sign is
                // reapplied afterwards, so negative inputs round symmetrically.
                return (multiplier) * ((arcSinIndex + (1 << 3)) >> 4);
            }

            /// <summary>
            /// Each holds 1351 entries built by the static constructor; after folding, SinOf_s25
            /// and CosOf_s25 index at most entry 1350.
            /// </summary>
            private static TrigMath[] SinCache;
            private static TrigMath[] CosCache;
            /// <summary>
            /// Arc-sine values in sixteenths of a degree and per-entry steps in 64ths, with 65
            /// entries each.
            /// </summary>
            private static short[] s_ArcSinValues_s4;
            private static short[] s_ArcSinDeltas_s6;
        }
    }
}
