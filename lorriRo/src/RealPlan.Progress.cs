/*
 * Supports route finalization with four pieces. The first is water shape databases, one per
 * altitude band, opened on first use, whose matching shapes become terrain obstructions. The
 * second is a light latitude/longitude pair with a line helper that precomputes its values to
 * answer distance, side, projection and segment-crossing queries. The third is a progress tracker
 * that weights each route leg by its share of the route distance and blends stitching, path and
 * fuel-stop sub-leg work into a fraction capped at 0.99, with a remaining-time estimate. The
 * fourth is per-aircraft planning settings saved as a pipe-separated string. Progress is built
 * from the plan's waypoint chain; planning code then feeds LegProgress and StitchingProgress
 * updates, and UpdateProgress rolls them up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace lorriRo
{
    /// <summary>
    /// A RealPlan is the final stage of planning. It is an absolute performance-fine-tuned version of a LogicalPlan. This class contains the intra-leg pathing graph and
    /// manages incrementally improving a route plan until it is completely resolved.
    /// </summary>
    public partial class RealPlan
    {
        internal partial class ElevationProcessor
        {
            private partial struct DirectionalIncrements
            {
                /// <summary>
                /// Stores the four increments as sbyte fields; each int is narrowed by an explicit
                /// cast, which in an unchecked context keeps only the low 8 bits, so only values
                /// within -128..127 survive unchanged.
                /// </summary>
                public DirectionalIncrements(int ltIncrStraight, int ltIncrLeft, int lgIncrStraight, int lgIncrLeft)
                {
                    LtIncrStraight = (sbyte)ltIncrStraight;
                    LtIncrLeft = (sbyte)ltIncrLeft;
                    LgIncrStraight = (sbyte)lgIncrStraight;
                    LgIncrLeft = (sbyte)lgIncrLeft;
                }
            }
        }

        #region HYDRO
        /// <summary>
        /// Water shapes are split into altitude bands of FeetPerIndex feet. Each band lives in its
        /// own database file, opened on first use and then cached in HydroBlobSet for the life of
        /// the process.
        /// </summary>
        internal static class Hydro
        {
            /// <summary>
            /// Band files are named by appending the band index and ".str" to this prefix, e.g.
            /// band 4 opens BasePath + "4.str".
            /// </summary>
            private static string BasePath = Constants.StaticDataDir + "Hydro/HB";

            /// <summary>
            /// One slot per altitude band; a null slot means that band's database has not been
            /// opened yet. The array length also fixes the highest usable band at 31.
            /// </summary>
            private static readonly GeoShape.Database[] HydroBlobSet = new GeoShape.Database[32];
            public static readonly int FeetPerIndex = 1000;

            /// <summary>
            /// Returns the cached database for a band, opening and caching it on first use.
            /// Out-of-range indices are clamped to 0..31, so altitudes of 32,000 ft and above all
            /// share the top band and a negative index reads band 0.
            /// </summary>
            private static GeoShape.Database _GetBlobsDB(int index)
            {
                var rp = RealPlan.ActiveInstance;
                // Make sure we stay within bounds
                index = MathUtil.Clamp(index, 0, HydroBlobSet.Length - 1);
                var db = HydroBlobSet[index];
                if (db == null)
                {
                    var dbPath = BasePath + index + ".str";
                    db = new GeoShape.Database("HB" + index, dbPath, false, false, GeoShape.ConstructorMethod);
                    HydroBlobSet[index] = db;
                }
                return db;
            }

            /// <summary>
            /// Integer division truncates toward zero, so 4,500 ft gives band 4 and anything from
            /// -999 to 999 ft gives band 0.
            /// </summary>
            private static int _GetIndex(Altitude agl)
            {
                return agl.Feet / FeetPerIndex;
            }

            /// <summary>
            /// Searches the band for msl for water shapes in area and appends one terrain
            /// obstruction per shape part to obstructions. It then drops any newly added
            /// obstruction whose bounds miss area. Returns true only if at least one new
            /// obstruction survived; entries already in the list before the call are not touched.
            /// </summary>
            public static bool GetHydroBlobs(Altitude msl, GeoRectangle area, List<Shape> obstructions)
            {
                int blobIndex = _GetIndex(msl);
                GeoShape.Database db = _GetBlobsDB(blobIndex);

                List<GeoShape> hydroShapes = new List<GeoShape>();
                db.TreeData.Search(area, ref hydroShapes);
                // Remembers where this call's additions begin, so the cleanup loop inspects only
                // those.
                int startCount = obstructions.Count;
                // The ceiling is set 2,000 ft above the query altitude, so an obstruction built
                // for msl 4,500 ft spans -1,000 ft to 6,500 ft.
                _ConvertHydroShapes(hydroShapes, msl + Altitude.FromFeet(2000), obstructions, blobIndex);
                // Walking backward from the end keeps the remaining indices valid while RemoveAt
                // shifts later items.
                for (int i = obstructions.Count - 1; i >= startCount; i--)
                {
                    Shape obs = obstructions[i];
                    if (!area.Intersects(obs.Bounds))
                    {
                        obstructions.RemoveAt(i);
                    }
                }

                return obstructions.Count > startCount;
            }

            /// <summary>
            /// Builds a Shape for each part of each water shape and flags it as both terrain-only
            /// and water-only. Each shape gets a vertical range from -1,000 ft to maxMSL, and every
            /// vertex is marked as water. altIndex is passed through to the Shape constructor
            /// unchanged.
            /// </summary>
            private static void _ConvertHydroShapes(List<GeoShape> hydroShapes, Altitude maxMSL, List<Shape> obstructions, int altIndex)
            {
                foreach (var hydroShape in hydroShapes)
                {
                    foreach (var hydroPart in hydroShape.Parts)
                    {
                        var hydroObs = new Shape("Hydro", hydroPart, hydroShape, altIndex);
                        hydroObs.IsTerrainOnly = true;
                        hydroObs.IsHydroOnly = true;
                        hydroObs.HasTerrain = true;
                        hydroObs.HasHydro = true;
                        hydroObs.MSL.Low = Altitude.FromFeet(-1000);
                        hydroObs.MSL.High = maxMSL;
                        obstructions.Add(hydroObs);
                        foreach (var vert in hydroObs.Points)
                        {
                            vert.IsHydro = true;
                        }
                    }
                }
            }
        }
        #endregion
        #region Vec2 struct

        /// <summary>
        /// This utility class is used primarily by RealPlan and related classes, in order to greatly reduce the performance cost of the Coordinate object.
        /// Ultimately this class could be factored out and made more generally useful. 
        /// <para>
        /// This struct manages a (latitude,longitude) pair, using doubles at a high precision <em>matching</em> the precision of the Coordinate class, though
        /// it doesn't provide nearly as many utility methods.
        /// </para>
        /// </summary>
        public struct Vec2
        {
            /// <summary>
            /// Sentinel for "no point" with both parts NaN. IsNull and IsValid test only Lg, so any
            /// Vec2 with a NaN longitude counts as null.
            /// </summary>
            public static Vec2 NULL = new Vec2(double.NaN, double.NaN);
            public double Lg;
            public double Lt;

            /// <summary>
            /// Arguments are latitude first, then longitude, while ToString prints longitude first.
            /// </summary>
            public Vec2(double lt, double lg)
            {
                Lt = lt;
                Lg = lg;
            }

            public bool IsNull { get { return double.IsNaN(Lg); } }
            public bool IsValid { get { return !double.IsNaN(Lg); } }

            /// <summary>
            /// Linear interpolation per component: lerp 0 gives p1, 1 gives p2 and 0.25 gives the
            /// point a quarter of the way along; values outside 0..1 extrapolate along the same
            /// line.
            /// </summary>
            public static Vec2 Lerp(Vec2 p1, Vec2 p2, double lerp)
            {
                var invLerp = 1.0 - lerp;
                var lg = p1.Lg * invLerp + p2.Lg * lerp;
                var lt = p1.Lt * invLerp + p2.Lt * lerp;
                return new Vec2(lt, lg);
            }
            public override string ToString()
            {
                return Lg + "," + Lt;
            }

            /// <summary>
            /// Scales the pair to unit length in place; a zero vector divides 0 by 0 and becomes
            /// NaN, which IsNull then reports.
            /// </summary>
            public void Normalize()
            {
                var mag = System.Math.Sqrt(Lg * Lg + Lt * Lt);
                Lg = Lg / mag;
                Lt = Lt / mag;
            }

            /// <summary>
            /// Exact floating-point comparison with no tolerance; NaN never equals itself, so NULL
            /// does not compare equal to NULL here.
            /// </summary>
            public bool IsEqualTo(Vec2 v)
            {
                return Lg == v.Lg && Lt == v.Lt;
            }

            /// <summary>
            /// Results within ±0.00001 are snapped to exactly 0, so nearly perpendicular vectors
            /// test as perpendicular.
            /// </summary>
            public double Dot(Vec2 v2)
            {
                var d = Lt * v2.Lt + Lg * v2.Lg;
                if (d < 0.00001 && d > -0.00001)
                {
                    d = 0;
                }
                return d;
            }

            public Coordinate ToCoord()
            {
                return Coordinate.FromDegrees(Lt, Lg);
            }

            public static Vec2 FromCoord(Coordinate c)
            {
                return new Vec2(c.Latitude.Degrees, c.Longitude.Degrees);
            }
        }
        #endregion
        #region Helper classes

        /// <summary>
        /// This utility helps us determine how far a node is from a line, and whether it "crossed" a line between calls
        /// </summary> 
        public class LineDistanceCalc
        {
            /// <summary>
            /// The line is kept in implicit form A·Lg + B·Lt + C = 0 with B fixed at -1, i.e. Lt =
            /// A·Lg + C. For any point, A·Lg - Lt + C is its perpendicular distance times
            /// Denominator, and the sign tells which side it lies on. Most methods compare that
            /// unscaled value against ScaledMaxDistanceFromLine instead of dividing by Denominator.
            /// </summary>
            public double A; // aka "m", the slope
            public const int B = -1; // -1
            public double C; // aka "b", the intercept

            public double Denominator; // = sqrt(a^2 + b^2)
            public double RLgFactor; // The amount to scale the along axis from vertex to determine R.Lg
            public double RLtFactor; // The amount to scale the along axis from vertex to determine R.Lt

            /// <summary>
            /// Foot of the perpendicular from (0,0) onto the line; FindClosestPoint adds a
            /// point-dependent offset to it.
            /// </summary>
            public Vec2 PointS;

            public bool IsMajorAxisZ; // True if the line's latitude span is greater than its longitude span
            public Vec2 LineStart;
            public Vec2 LineEnd;
            public double MajorAxisStart; // The MajorAxis setting's reference location coordinate value (Lt or Lg) 
            public double MajorAxisSpan; // The entire span of the MajorAxis location coordinate value (Lt or Lg)
            public double InvMajorAxisSpan;// = 1/MajorAxisSpan (Avoid performing dozens of div ops in a class instance)  

            public bool IsRightSideNegative;// = true if the line's end longitude is less than its start longitude

            /// <summary>
            /// True if the line's start and end share the same longitude. This value is set via _Initialize().
            /// </summary>
            public bool IsVertical;

            /// <summary>
            /// The band width, in degrees, within which a point is considered close to the line. This is used to
            /// determine if you are ever going to be sufficiently close to a line to even bother calling something expensive like IsLineIntersection()  
            /// </summary>
            public const double MaxDegFromLine = 0.002;

            /// <summary>
            /// Raw side values are distance × Denominator, so the band is scaled the same way; e.g.
            /// slope 1 gives Denominator ≈ 1.414 and a threshold of ≈ 0.00283.
            /// </summary>
            public double ScaledMaxDistanceFromLine; //= MaxDegFromLine * Denominator; 

            public LineDistanceCalc(Vec2 lineStart, Vec2 lineEnd)
            {
                _Initialize(lineStart, lineEnd);
            }

            /// <summary>
            /// Denominator is exactly 1 only when the slope A is 0, i.e. when start and end share a
            /// latitude.
            /// </summary>
            public bool IsHorizontal { get { return this.Denominator == 1; } }

            /// <summary>
            /// Derives slope and intercept from the two ends, then precomputes projection and
            /// major-axis values. A vertical line (equal longitudes) has its end longitude nudged
            /// by 1e-12, so the slope becomes a very large finite number instead of a division by
            /// zero.
            /// </summary>
            private void _Initialize(Vec2 lineStart, Vec2 lineEnd)
            {
                IsVertical = lineStart.Lg == lineEnd.Lg;
                if (IsVertical)
                {
                    lineEnd.Lg += 1E-12;
                }
                // Example: from (Lt 0, Lg 0) to (Lt 1, Lg 2), m = 1/2 = 0.5, b = 0 and Denominator
                // = sqrt(1.25) ≈ 1.118.
                var m = (lineEnd.Lt - lineStart.Lt) / (lineEnd.Lg - lineStart.Lg);
                var b = lineStart.Lt - m * lineStart.Lg;
                A = m;
                C = b;
                var mSquared = m * m;
                this.Denominator = System.Math.Sqrt(mSquared + 1);
                ScaledMaxDistanceFromLine = MaxDegFromLine * Denominator;

                // Offset from start to end, after any vertical nudge; used to pick the major axis.
                Vec2 endOffset = new Vec2(lineEnd.Lt - lineStart.Lt, lineEnd.Lg - lineStart.Lg);
                this.InitializeForFindingIntersections(mSquared, lineStart, endOffset);
                IsRightSideNegative = lineEnd.Lg < lineStart.Lg;
            }

            /// <summary>
            /// Precomputes projection constants. The point-dependent part of a projection is d·(A,
            /// -1)/(A²+1) in (Lg, Lt), with d = A·Lg - Lt. The constant part, PointS = (-A·C,
            /// C)/(A²+1), does not depend on the point. It then picks the major axis: latitude when
            /// the line spans more latitude than longitude, otherwise longitude, so normalized
            /// positions divide by the larger span.
            /// </summary>
            private void InitializeForFindingIntersections(double aSquared, Vec2 lineStart, Vec2 endOffset)
            {
                var invASquaredPlusOne = 1 / (aSquared + 1);
                this.RLgFactor = A * invASquaredPlusOne;
                this.RLtFactor = -1 * invASquaredPlusOne;

                var rLg = -A * C * invASquaredPlusOne;
                var rLt = 1 * C * invASquaredPlusOne;// equiv: b*invASquaredPlusOne;
                this.PointS = new Vec2(rLt, rLg);

                // Set up the MajorAxis information
                var axis1 = endOffset.Lt;
                if (axis1 < 0)
                {
                    axis1 = -axis1;
                }
                var axis2 = endOffset.Lg;
                if (axis2 < 0)
                {
                    axis2 = -axis2;
                }
                IsMajorAxisZ = axis1 > axis2;
                MajorAxisStart = IsMajorAxisZ ? lineStart.Lt : lineStart.Lg;
                MajorAxisSpan = IsMajorAxisZ ? endOffset.Lt : endOffset.Lg;
                // A zero span (start equals end) is replaced with 0.001 and logged, so
                // InvMajorAxisSpan stays finite.
                if (MajorAxisSpan == 0)
                {
                    MajorAxisSpan = 0.001f;
                    Log.Error("LineDistanceCalc Error, null line!");
                }
                InvMajorAxisSpan = 1 / MajorAxisSpan;

            }

            /// <summary>
            /// Crossing test spread over successive calls. The caller passes the same polarity
            /// variable for a sequence of points, and the method returns true when the new point's
            /// side differs from the stored one or the stored side was Same. polarity is then
            /// overwritten with the new side. isClose reports whether the point lies within the
            /// MaxDegFromLine band; the caller's initial polarity decides the first result.
            /// </summary>
            public bool IsLineIntersection(Vec2 point, ref Polarity polarity, out bool isClose)
            {
                var distanceFromLine = this.A * point.Lg - point.Lt + this.C;
                Polarity newPolarity;
                if (distanceFromLine < 0)
                {
                    distanceFromLine = -distanceFromLine;
                    newPolarity = Polarity.Negative;
                }
                else
                {
                    // A point exactly on the line gets Same, which makes both this call and the
                    // next one report an intersection.
                    newPolarity = distanceFromLine == 0 ? Polarity.Same : Polarity.Positive;
                }

                isClose = distanceFromLine < this.ScaledMaxDistanceFromLine;
                if (this.IsVertical && System.Math.Abs(distanceFromLine) < 7)
                {
                    newPolarity = Polarity.Same;
                }
                bool isIntersection = newPolarity != polarity || polarity == Polarity.Same;
                polarity = newPolarity;
                return isIntersection;
            }

            /// <summary>
            /// Returns the signed, unscaled side value (distance × Denominator); it is positive
            /// when the point's Lt is below A·Lg + C.
            /// </summary>
            public double CheckPointDistance(Vec2 point)
            {
                var distanceFromLine = this.A * point.Lg - point.Lt + this.C;

                if (this.IsVertical && System.Math.Abs(distanceFromLine) < 7)
                {
                    distanceFromLine = 0;
                }
                return distanceFromLine;
            }

            /// <summary>
            /// Tests whether segment p1–p2 crosses this line within its start-to-end extent. The
            /// endpoints must lie on opposite sides or touch the line (product of side values ≤ 0).
            /// The crossing's normalized position along this line must then fall in 0..1. On
            /// success intersection is the interpolated crossing point, otherwise Vec2.NULL.
            /// </summary>
            public bool FindPreciseIntersection(Vec2 p1, Vec2 p2, out Vec2 intersection)
            {
                var dist1 = this.A * p1.Lg - p1.Lt + this.C;
                var dist2 = this.A * p2.Lg - p2.Lt + this.C;
                if (dist1 * dist2 <= 0)
                {
                    var normalizedDistanceFromTheStart = this.FindIntersectionWithLineSegment(p1, p2, out var lerp);
                    // Check for intersections only happening on a visible line segment, not a theoretical line extension
                    if (normalizedDistanceFromTheStart >= 0 && normalizedDistanceFromTheStart <= 1)
                    {
                        // Finally, calculate the point
                        {
                            intersection = Vec2.Lerp(p1, p2, lerp);
                            return true;
                        }
                    }
                }
                intersection = Vec2.NULL;
                return false;
            }

            /// <summary>
            /// Same test as FindPreciseIntersection, without computing the crossing point.
            /// </summary>
            public bool IsLineIntersection(Vec2 p1, Vec2 p2)
            {
                var dist1 = this.A * p1.Lg - p1.Lt + this.C;
                var dist2 = this.A * p2.Lg - p2.Lt + this.C;
                if (dist1 * dist2 > 0)
                {
                    return false;
                }

                var normalizedDistanceFromStart = this.FindIntersectionWithLineSegment(p1, p2, out var lerp);
                // Check for intersections only happening on a visible line segment, not a theoretical line extension
                return normalizedDistanceFromStart >= 0 && normalizedDistanceFromStart <= 1;
            }

            /// <summary>
            /// Returns true if the point is within the default MaxDeg band width from this line's vectors
            /// </summary>
            /// <param name="point"></param>
            /// <returns></returns>
            public bool IsCloseToLine(Vec2 point, out double distanceFromLineNumerator)
            {
                // The out value is the absolute unscaled distance (true distance × Denominator),
                // not degrees.
                distanceFromLineNumerator = this.A * point.Lg - point.Lt + this.C;
                if (distanceFromLineNumerator < 0)
                {
                    distanceFromLineNumerator = -distanceFromLineNumerator;
                }
                return distanceFromLineNumerator <= ScaledMaxDistanceFromLine;
            }

            /// <summary>
            /// Same band test, without returning the distance.
            /// </summary>
            public bool IsCloseToLine(Vec2 point)
            {
                var distanceFromLineNumerator = this.A * point.Lg - point.Lt + this.C;
                if (distanceFromLineNumerator < 0)
                {
                    distanceFromLineNumerator = -distanceFromLineNumerator;
                }

                return distanceFromLineNumerator <= ScaledMaxDistanceFromLine;
            }

            /// <summary>
            /// Absolute unscaled distance; divide by Denominator to get the perpendicular distance
            /// in degrees.
            /// </summary>
            public double FindDistanceToLine(Vec2 point)
            {
                var d = A * point.Lg - point.Lt + C;
                return d < 0 ? 0 - d : d;
            }
            /// <summary>
            /// isNegative is true when the point lies on the side where Lt exceeds A·Lg + C.
            /// </summary>
            public double FindDistanceToLine(Vec2 point, out bool isNegative)
            {
                var d = A * point.Lg - point.Lt + C;
                isNegative = d < 0;
                return isNegative ? 0 - d : d;
            }

            /// <summary>
            /// Returns the foot of the perpendicular from point onto the infinite line: the point
            /// minus d·(A, -1)/(A²+1), plus PointS. E.g. for line Lt = Lg (A 1, C 0) and point (Lt
            /// 0, Lg 2): d = 2, the offset is (Lg 1, Lt -1), and the result is (Lt 1, Lg 1).
            /// </summary>
            public Vec2 FindClosestPoint(Vec2 point)
            {
                var d = A * point.Lg + -1 * point.Lt;
                var rLg = d * RLgFactor;
                var rLt = d * RLtFactor;

                return new Vec2(PointS.Lt + (point.Lt - rLt), PointS.Lg + (point.Lg - rLg));
            }

            /// <summary>
            /// Returns only the point-dependent offset that FindClosestPoint subtracts, without the
            /// point itself or PointS.
            /// </summary>
            public Vec2 FindPointR(Vec2 point)
            {
                var d = A * point.Lg + -1 * point.Lt;
                var rLg = d * RLgFactor;
                var rLt = d * RLtFactor;

                return new Vec2(rLt, rLg);
            }

            /// <summary>
            /// Projects the point onto the line and reports where the projection falls: 0 at the
            /// start, 1 at the end, below 0 or above 1 beyond them.
            /// </summary>
            public double FindNormalizedDistanceFromStartLocation(Vec2 point)
            {
                var closest = this.FindClosestPoint(point);
                return this.FindNormalizedDistanceFromStartLocation_ClosestPoint(closest);
            }
            public double FindNormalizedDistanceFromStartLocation(Vec2 point, out Vec2 closestPoint)
            {
                closestPoint = this.FindClosestPoint(point);
                return this.FindNormalizedDistanceFromStartLocation_ClosestPoint(closestPoint);
            }
            /// <summary>
            /// Measured only along the major axis. For a line from (Lt 0, Lg 0) to (Lt 1, Lg 2) the
            /// major axis is longitude with span 2, so a closest point at Lg 1 gives 0.5.
            /// </summary>
            public double FindNormalizedDistanceFromStartLocation_ClosestPoint(Vec2 closestPoint)
            {
                var majorValue = IsMajorAxisZ ? closestPoint.Lt : closestPoint.Lg;
                var diff = majorValue - MajorAxisStart;

                return diff * this.InvMajorAxisSpan;
            }
            /// <summary>
            /// Estimates where segment startPoint–endPoint meets this line, assuming its ends lie
            /// on opposite sides. lerp = distS / (distS + distE) is the crossing's fraction along
            /// the segment, and the return value blends the two ends' normalized positions along
            /// this line by that fraction. E.g. distS 1 and distE 3 give lerp 0.25; positions 0.2
            /// and 0.6 then give 0.25·0.6 + 0.75·0.2 = 0.3.
            /// </summary>
            public double FindIntersectionWithLineSegment(Vec2 startPoint, Vec2 endPoint, out double lerp)
            {
                var distS = FindDistanceToLine(startPoint);
                var normalizedDistA = FindNormalizedDistanceFromStartLocation(startPoint);
                var distE = FindDistanceToLine(endPoint);
                var normalizedDistB = FindNormalizedDistanceFromStartLocation(endPoint);
                var distT = distS + distE;
                // When both ends sit on the line the sum is near 0; it is raised to 1e-7 so the
                // division stays finite.
                if (System.Math.Abs(distT) < 0.0000001)
                {
                    distT = distT == 0 ? 0.0000001 : System.Math.Sign(distT) * 0.0000001;
                }

                lerp = distS / distT;
                var invLerp = 1.0 - lerp;
                return lerp * normalizedDistB + invLerp * normalizedDistA;
            }
        }
        #endregion

        #region Progress Class
        /// <summary>
        /// Tracks the progress of planning a route, leg by leg, and estimates the remaining time.
        /// </summary>
        public class Progress
        {
            /// <summary>
            /// Owning plan; the constructor reads its fuel-stop estimates.
            /// </summary>
            public RealPlan RP;


            /// <summary>
            /// The total completion of planning, from 0 to 1
            /// </summary>
            public float CurrentProgress;

            /// <summary>
            /// Elapsed time since planning commenced
            /// </summary>
            public Time TimeElapsed;

            /// <summary>
            /// Indexes Legs directly, so CurrentLegIndex must be within 0..Legs.Count-1 whenever
            /// this is read.
            /// </summary>
            public LegProgress CurrentLeg { get { return Legs[CurrentLegIndex]; } }
            public int CurrentLegIndex;

            /// <summary>
            /// Sums every leg's progress weighted by its CompletionValue (the weights add to 1),
            /// re-evaluating unfinished legs first, and caps the total at 0.99. After 3 s and at
            /// least 3% progress it extrapolates the remaining time linearly: 6,000 ms at 0.25
            /// gives an expected 24,000 ms total and 18,000 ms remaining. Estimates above 1e9 ms
            /// set TimeRemaining to Time.Null instead.
            /// </summary>
            public void UpdateProgress()
            {
                float progress = 0;
                foreach (var leg in Legs)
                {
                    if (leg.IsDone)
                    {
                        progress += leg.CompletionValue;
                    }
                    else
                    {
                        leg.EvaluateProgress();
                        var legProgress = leg.CompletionValue * leg.CurrentProgress;
                        progress += legProgress;
                    }
                }
                if (progress > 0.99f)
                {
                    progress = 0.99f;
                }

                CurrentProgress = progress;
                // Elapsed time is measured from TimeStarted, which only OnStarted sets; until then
                // TimeStarted is Time.Null.
                TimeElapsed = Time.ApplicationTime - TimeStarted;
                if (TimeElapsed.Milliseconds > 3000 && CurrentProgress >= 0.03f)
                {
                    float expectedTotalMs = TimeElapsed.Milliseconds / CurrentProgress;
                    if (expectedTotalMs > 1e9f)
                    {
                        TimeRemaining = Time.Null;
                        return;
                    }
                    TimeRemaining = Time.FromMilliseconds((long)expectedTotalMs - TimeElapsed.Milliseconds);
                }
            }

            /// <summary>
            /// Sets the reference time for the elapsed and remaining figures; call it when planning
            /// begins, before UpdateProgress.
            /// </summary>
            public void OnStarted()
            {
                TimeStarted = Time.ApplicationTime;
            }

            public Time TimeStarted = Time.Null;
            public Time TimeRemaining = Time.Null;

            public List<LegProgress> Legs = new List<LegProgress>();

            /// <summary>
            /// Walks the real waypoint chain from the plan's start waypoint and creates one parent
            /// LegProgress per consecutive pair. Each leg's weight is the direct distance between
            /// its waypoints divided by the last waypoint's distance from start. The final leg
            /// instead takes whatever weight remains, so the weights sum to 1. E.g. legs of 40, 35
            /// and 25 nm on a 100 nm route get 0.4, 0.35 and the remaining 0.25.
            /// </summary>
            public Progress(RealPlan rp, FlightPlan fp)
            {
                RP = rp;

                Waypoint wpA = null;
                Waypoint wpB = rp._startWP;
                var totalDist = fp.Route.LastWaypoint.DistanceFromStart.InNauticalMiles;

                var remainingPathProgress = 1.0;
                while (wpB != null)
                {
                    if (wpA != null)
                    {
                        // The quotient is cast to float and widened back, so each weight carries
                        // only float precision.
                        double completionValue = (float)(wpB.Location.FindDistance(wpA.Location).InNauticalMiles / totalDist);
                        if (wpB == fp.Route.LastWaypoint)
                        {
                            completionValue = remainingPathProgress; // Account for rounding errors
                        }
                        else
                        {
                            remainingPathProgress -= completionValue;
                        }
                        // The plan's fuel-stop estimate is recomputed and then read from its
                        // field, and passed with the maximum guesses to size the leg's expected
                        // sub-leg work.
                        RP.CalculateFuelStopGuesses(rp.FuelCapacity, 0, rp.FuelCapacity);
                        int guesses = RP._estimatedFuelStopCount;
                        var leg = new LegProgress(null, wpA.Location, wpB.Location, wpA.ObjectCodeName, wpB.ObjectCodeName, (float)completionValue, guesses, RP._maxFuelStopGuesses);
                        Legs.Add(leg);
                    }
                    wpA = wpB;
                    wpB = wpB.NextRealWaypoint;
                }
            }

            /// <summary>
            /// Progress for one route leg or one fuel-stop sub-leg. A parent leg, created without a
            /// parent, tracks route stitching, end-point stitching, path progress and its sub-legs'
            /// progress. A sub-leg tracks only end-point stitching and path progress. Sub-leg calls
            /// change only the parent's CurrentSubLeg and counters, since they go through
            /// ParentLeg.
            /// </summary>
            public class LegProgress
            {
                /// <summary>
                /// Reference to parent object; a parent leg refers to itself
                /// </summary>
                public LegProgress ParentLeg;

                /// True if not created with a parentLeg
                public bool IsParentLeg;

                public Coordinate StartLoc;
                public String5 StartCode;

                public Coordinate EndLoc;
                public String5 EndCode;

                public Distance TotalDist;
                public int VertsInScope;
                public StitchingProgress RouteStitching;
                public StitchingProgress EndPointStitching;

                public bool IsDone;
                public bool IsParentPathDone;

                public float CurrentProgress;
                public float CompletionValue;
                /// <summary>
                /// Share that one completed sub-leg adds within the sub-leg portion, equal to
                /// 1/ExpectedSubLegTrials.
                /// </summary>
                private float _subLegCompletionRatio;
                /// <summary>
                /// Fraction of the leg's progress given to sub-legs; _invTotalSubLegCompletionRatio
                /// holds 1 minus it and weights the leg's own work. All three ratios are written
                /// together under a lock.
                /// </summary>
                private float _totalSubLegCompletionRatio;
                private float _invTotalSubLegCompletionRatio;

                public int GuessesPerFuelStop;
                public int ExpectedFuelStopCount;
                public int ExpectedSubLegTrials;
                public int SubLegsCompleted;
                public LegProgress CurrentSubLeg;
                public int ID;

                public bool IsSubLeg
                {
                    get { return !IsParentLeg; }
                }

                /// <summary>
                /// Share of the leg's path covered; UpdatePathCompletion keeps it at most 0.9 and
                /// OnDone sets it to 1.
                /// </summary>
                public float PathProgress;
                /// <summary>
                /// Weight of path progress against end-point stitching (_epsRatio); the two weights
                /// add to 1.
                /// </summary>
                private float _pathProgressRatio = 0.9f;
                private float _epsRatio = 0.1f;

                /// <summary>
                /// Parent legs pass null and get ParentLeg pointing to themselves. Only parent legs
                /// get RouteStitching, so it stays null on sub-legs. EvaluateSubLegs then sizes the
                /// expected sub-leg work from the fuel-stop estimate.
                /// </summary>
                public LegProgress(LegProgress parentLeg, Coordinate startLoc, Coordinate endLoc, string startCode, string endCode, float completionValue, int estimatedFuelStopCount, int guessesPerFuelStop)
                {
                    // IDs come from a static counter shared by every LegProgress, so each instance
                    // gets a distinct, increasing number.
                    ID = s_NextID++;
                    IsParentLeg = (parentLeg == null);
                    ParentLeg = parentLeg ?? this;
                    StartLoc = startLoc;
                    StartCode = new String5(startCode);
                    EndLoc = endLoc;
                    EndCode = new String5(endCode);
                    TotalDist = startLoc.FindDistance(endLoc);
                    CompletionValue = completionValue; // Used by parent only
                    EndPointStitching = new StitchingProgress(this);
                    if (IsParentLeg)
                    {
                        RouteStitching = new StitchingProgress(this);
                    }
                    EvaluateSubLegs(estimatedFuelStopCount, guessesPerFuelStop);
                }

                /// <summary>
                /// Creates a sub-leg under the parent with weight 1 and makes it the parent's
                /// CurrentSubLeg, replacing any earlier one. Calling this on a sub-leg still
                /// attaches the new sub-leg to the same parent.
                /// </summary>
                public LegProgress CreateNextSubLeg(Coordinate startLoc, Coordinate endLoc, string startCode, string endCode, int fuelStopCountForLeg, int maxGuesses)
                {
                    ParentLeg.CurrentSubLeg = new LegProgress(ParentLeg, startLoc, endLoc, startCode, endCode, 1, fuelStopCountForLeg, maxGuesses);
                    return ParentLeg.CurrentSubLeg;
                }
                /// <summary>
                /// Counts one finished sub-leg on the parent. Because CurrentSubLeg is cleared
                /// first, a repeated call before the next sub-leg starts is ignored. When the count
                /// reaches the expected trials, the expectation grows to 1.42 × completed,
                /// truncated; ParentLeg.ParentLeg is the parent itself. E.g. 24 completed raises it
                /// to 34, which shrinks each sub-leg's share.
                /// </summary>
                public void OnSubLegCompleted(LegProgress subLeg)
                {
                    if (ParentLeg.CurrentSubLeg != null)  // Prevent duplicates
                    {
                        ParentLeg.CurrentSubLeg = null;
                        ParentLeg.SubLegsCompleted++;
                        if (ParentLeg.SubLegsCompleted >= ParentLeg.ExpectedSubLegTrials)
                        {
                            // increase the expected number of subLegs
                            var newExpectedSubLegTrials = (int)(1.42 * ParentLeg.ParentLeg.SubLegsCompleted);
                            ParentLeg._OnIncreaseSubLegTrials(newExpectedSubLegTrials);
                        }
                    }
                }

                /// <summary>
                /// Rolls the parent back to a caller-supplied completed count and drops the current
                /// sub-leg; the expected trial count and ratios are left as they were.
                /// </summary>
                public void OnSubLegsFailed(int resetSubLegsCompleted)
                {
                    ParentLeg.CurrentSubLeg = null;
                    ParentLeg.SubLegsCompleted = resetSubLegsCompleted;
                }

                public override string ToString()
                {
                    return "Leg#" + ID + "[" + (string)StartCode + " => " + (string)EndCode + ", " + CurrentProgress + "]";
                }

                /// <summary>
                /// Sizes the expected sub-leg trials from a fuel-stop count and guesses per stop.
                /// Negative counts become 0, and nothing changes unless fuelStopCount exceeds the
                /// count already prepared, so expectations only grow. With G guesses the count
                /// starts at 2G for one stop, and each further stop gives 2G + G × previous. For 2
                /// stops and 3 guesses that is 6, then 6 + 18 = 24; earlier expected trials are
                /// added on top.
                /// </summary>
                public void EvaluateSubLegs(int fuelStopCount, int guessCount)
                {
                    if (fuelStopCount < 0)
                    {
                        fuelStopCount = 0;
                    }
                    if (fuelStopCount == ExpectedFuelStopCount && guessCount == GuessesPerFuelStop)
                    {
                        // Minor optimization, pre-exit if we've already prepared for the item
                        return;
                    }
                    if (fuelStopCount <= ExpectedFuelStopCount)
                    {
                        return;
                    }
                    // This is how many total guesses we estimated for each fuel stop. 
                    GuessesPerFuelStop = guessCount;
                    ExpectedFuelStopCount = fuelStopCount;
                    if (ExpectedFuelStopCount == 0)
                    {
                        ExpectedSubLegTrials = 0;
                        return;
                    }

                    // Start with the final stage
                    var expectedSubLegTrials = 2 * GuessesPerFuelStop;
                    for (int fuelStops = 2; fuelStops <= ExpectedFuelStopCount; ++fuelStops)
                    {
                        expectedSubLegTrials = 2 * GuessesPerFuelStop + GuessesPerFuelStop * expectedSubLegTrials;
                    }
                    // Keep the trials already expected
                    if (ExpectedSubLegTrials > 0)
                    {
                        expectedSubLegTrials += ExpectedSubLegTrials;
                    }
                    _OnIncreaseSubLegTrials(expectedSubLegTrials);
                }

                /// <summary>
                /// Accepts only a larger trial count. The sub-legs' share of progress is N·r / (1 +
                /// N·r), where N is the trial count and r = 0.3 / (1 + fuel stops). For N 24 and 2
                /// stops: r = 0.1, N·r = 2.4, share ≈ 0.706, own-work weight ≈ 0.294, and each
                /// sub-leg counts 1/24. More expected trials push the share toward 1.
                /// </summary>
                private void _OnIncreaseSubLegTrials(int expectedSubLegTrials)
                {
                    if (expectedSubLegTrials > ExpectedSubLegTrials)
                    {
                        ExpectedSubLegTrials = expectedSubLegTrials;
                        const float legConsumptionRatio = 0.3f; // How much of the progress the sub legs occupy
                        var layerRatio = legConsumptionRatio / (1 + ExpectedFuelStopCount); // Ratio of progress per subleg, adjusted for the number of fuel stops
                        var baseLayerRatio = ExpectedSubLegTrials * layerRatio;
                        // Pairs with the lock in EvaluateProgress, so the reader never mixes
                        // ratios from different updates.
                        lock (this) // Just to make sure we can write both at once and they will be in synch
                        {
                            _totalSubLegCompletionRatio = baseLayerRatio / (1.0f + baseLayerRatio);
                            _invTotalSubLegCompletionRatio = 1.0f - _totalSubLegCompletionRatio;
                            _subLegCompletionRatio = 1.0f / ExpectedSubLegTrials;
                        }
                    }
                }

                /// <summary>
                /// The path share is the distance from the start divided by the sum of distances to
                /// start and end, scaled by 0.9. A node 30 nm from the start and 10 nm from the end
                /// gives 0.9 × 30/40 = 0.675.
                /// </summary>
                public void UpdatePathCompletion(Coordinate lastNodeLoc)
                {
                    var distA = StartLoc.FindDistance(lastNodeLoc);
                    var distB = EndLoc.FindDistance(lastNodeLoc);
                    var totalDist = distA + distB;
                    PathProgress = _pathProgressRatio * distA.Feet / totalDist.Feet;
                }

                /// <summary>
                /// Fixes the leg at full progress; from then on EvaluateProgress returns early and
                /// UpdateProgress adds the full CompletionValue.
                /// </summary>
                public void OnDone()
                {
                    IsDone = true;
                    PathProgress = 1;
                    CurrentProgress = 1;
                }

                /// <summary>
                /// After this the leg's own work counts as 1, while sub-leg progress is still
                /// blended in.
                /// </summary>
                public void OnParentDone()
                {
                    IsParentPathDone = true;
                }

                /// <summary>
                /// Recomputes CurrentProgress. A parent leg gives 20% to route stitching and 80% to
                /// 0.1 × end-point stitching + 0.9 × path progress; a sub-leg uses only that blend.
                /// With fuel stops, the value is scaled by the own-work weight, and completed
                /// sub-legs plus the running sub-leg's fraction add their share. With the 24-trial
                /// figures, own work of 0.5 gives 0.147 and 12 sub-legs add 12/24 × 0.706 ≈ 0.353,
                /// for 0.5. The result is capped at 0.99.
                /// </summary>
                public void EvaluateProgress()
                {
                    if (IsDone)
                    {
                        return;
                    }
                    float progress;
                    if (IsParentPathDone)
                    {
                        progress = 1;
                    }
                    else if (IsParentLeg)
                    {
                        progress = 0.2f * RouteStitching.CurrentProgress + 0.8f * (_epsRatio * EndPointStitching.CurrentProgress + _pathProgressRatio * PathProgress);
                    }
                    else
                    {
                        // Sub legs weigh only the end point stitching and the path progress
                        progress = (_epsRatio * EndPointStitching.CurrentProgress + _pathProgressRatio * PathProgress);
                    }

                    // Add in progress from the sub legs
                    if (ExpectedFuelStopCount > 0)
                    {
                        float completion = SubLegsCompleted;
                        if (CurrentSubLeg != null)
                        {
                            // If we are processing a sub-subLeg, then evaluate it's progress and add it as well
                            CurrentSubLeg.EvaluateProgress();
                            completion += CurrentSubLeg.CurrentProgress;
                        }
                        lock (this)
                        {
                            progress *= _invTotalSubLegCompletionRatio;
                            if (completion > 0)
                            {
                                var subProgress = _subLegCompletionRatio * completion * _totalSubLegCompletionRatio;
                                progress += subProgress;
                            }
                        }
                    }
                    if (progress > 0.99f)
                    {
                        progress = 0.99f;
                    }

                    CurrentProgress = progress;
                }

                /// <summary>
                /// Counts the points of every source obstruction behind the given shapes.
                /// </summary>
                private int _GetVertsProcessed(List<Shape> shapes)
                {
                    int count = 0;
                    foreach (var shapeGroup in shapes)
                    {
                        foreach (var shape in shapeGroup.GetSourceObstructions())
                        {
                            count += shape.PointCount;
                        }
                    }
                    return count;
                }

                private static int s_NextID = 1;
            }

            /// <summary>
            /// Tracks stitching work split into LayerCount layers. Each layer expects the square of
            /// its point count in processed vertices. Progress within a layer is VertsProcessed /
            /// (count² × LayerCount), added to the share of layers already finished. Initialize
            /// must run before the first OnNewLayerStarted, since it sets the starting index to -1
            /// and the LayerCount the ratios use.
            /// </summary>
            public class StitchingProgress
            {
                public LegProgress Owner;
                public int LayerCount;
                public int CurrentLayerIndex;
                public int CurrentLayerVertCount;
                private float _invExpectedVertsProcessed;
                private float _invLayerProgress;

                public float VertsProcessed;
                public float PreviousLayerProgress;

                /// <summary>
                /// Stored as a reciprocal so CurrentProgress can multiply. The setter also folds in
                /// 1/LayerCount, so LayerCount must be set before this is assigned.
                /// </summary>
                public float ExpectedVertsProcessed
                {
                    get { return 1 / _invExpectedVertsProcessed; }
                    set
                    {
                        _invExpectedVertsProcessed = 1 / value;
                        _invLayerProgress = _invExpectedVertsProcessed / LayerCount;
                    }
                }

                /// <summary>
                /// E.g. with 4 layers and a second layer of 100 points: previous progress is 0.25
                /// and expected work 10,000, and 5,000 processed adds 5,000 / (10,000 × 4) = 0.125,
                /// for 0.375. The total is capped at 0.99 until OnDone. Before any layer starts the
                /// reciprocal is 0, so progress reads 0.
                /// </summary>
                public float CurrentProgress
                {
                    get
                    {
                        if (IsDone)
                        {
                            return 1;
                        }
                        var layerProgress = VertsProcessed * _invLayerProgress;
                        if (layerProgress > 1)
                        {
                            layerProgress = 1;
                        }
                        var progress = PreviousLayerProgress + layerProgress;
                        if (progress > 0.99f)
                        {
                            progress = 0.99f;
                        }
                        return progress;
                    }
                }

                public bool IsDone { get; private set; }

                public StitchingProgress(LegProgress owner)
                {
                    Owner = owner;
                }

                public void Initialize(int layerCount)
                {
                    LayerCount = layerCount;
                    CurrentLayerIndex = -1;
                }

                public void OnDone()
                {
                    IsDone = true;
                }

                /// <summary>
                /// Adds to the current layer's count; OnNewLayerStarted resets it to 0.
                /// </summary>
                public void Update(float vertsProcessed)
                {
                    VertsProcessed += vertsProcessed;
                }

                /// <summary>
                /// Advances to the next layer: resets the vertex count and records finished layers
                /// as CurrentLayerIndex / LayerCount. It then sets the expected work to the square
                /// of the total points in shapesToStitch.
                /// </summary>
                public void OnNewLayerStarted(IEnumerable<Shape> shapesToStitch)
                {
                    VertsProcessed = 0;
                    CurrentLayerIndex += 1;

                    PreviousLayerProgress = (float)CurrentLayerIndex / LayerCount;
                    int totalCount = 0;
                    foreach (var shape in shapesToStitch)
                    {
                        totalCount += shape.PointCount;
                    }

                    CurrentLayerVertCount = totalCount;
                    ExpectedVertsProcessed = CurrentLayerVertCount * CurrentLayerVertCount;
                }
            }
        }
        #endregion

        #region Settings

        /// <summary>
        /// The options that restrict and tune how the RealPlan finalization phase plans a route.
        /// </summary>
        public partial class Settings
        {
            /// <summary>
            /// Shared instance, created on first read of Current.
            /// </summary>
            private static Settings s_Current; 

            /// <summary>
            /// Name of the aircraft these settings were captured for
            /// </summary>
            public string AircraftName;

            public double StartingFuel;

            public double FuelRefillCapacity;

            /// <summary>
            /// The minimum fuel on board, derived from FuelMinimumMinutes and the aircraft's burn rate
            /// </summary>
            public double FuelMinimum;

            public bool FindFuelStops;

            /// <summary>
            /// Aircraft figures captured by _SetBaseValues; HandleChangedAircraft compares the
            /// current profile against them.
            /// </summary>
            private double _baseFuelCapacity;
            private double _baseBurnRate;
            private int _baseCeilingAltitude;

            /// <summary>
            /// Created on first access and loaded from the stored RealPlan options string; later
            /// accesses return the same object.
            /// </summary>
            public static Settings Current
            {
                get
                {
                    if (Settings.s_Current == null)
                    {
                        Settings.s_Current = new RealPlan.Settings();
                        Settings.s_Current.LoadFromSaveString(CurrentState.Settings.RealPlanOptions);
                    }

                    return Settings.s_Current;
                }
            }

            /// <summary>
            /// Stores the current settings string under the name of the aircraft these settings
            /// belonged to. It then restores the new aircraft's saved string, or applies its
            /// defaults if none was saved.
            /// </summary>
            private void AircraftProfile_CurrentChanged(AircraftProfile acp)
            {
                if (!string.IsNullOrEmpty(AircraftName))
                {
                    // Settings are stashed under AircraftName and looked up by AircraftID;
                    // LoadFromSaveString and SetDefaultValues both put the aircraft ID there.
                    s_SavedSettingsPerAircraftID[AircraftName] = ToSaveString();
                }
                if (s_SavedSettingsPerAircraftID.TryGetValue(acp.AircraftID, out var savedSettings))
                {
                    LoadFromSaveString(savedSettings);
                }
                else
                {
                    SetDefaultValues(acp);
                }
            }

            /// <summary>
            /// Resets fuel from the profile: take-off fuel from the weight-and-balance profile when
            /// positive, otherwise full capacity, for both starting and refill fuel. It then
            /// recomputes minimum fuel, lowers the ceiling to the service ceiling if it was above
            /// it, and recaptures base values. A null profile leaves everything unchanged, and
            /// other options are always kept.
            /// </summary>
            public void SetDefaultValues(AircraftProfile acp)
            {
                if (acp != null)
                {
                    double fuel = acp.FuelCapacity;
                    WBProfile wb = acp.WBProfile;
                    if (wb != null)
                    {
                        double tofu = wb.GetTakeOffFuelUnits();
                        if (tofu > 0)
                        {
                            fuel = tofu;
                        }
                    }
                    AircraftName = acp.AircraftID;
                    StartingFuel = fuel;
                    FuelRefillCapacity = fuel;
                    SetDefaultMinFuel(acp);
                    if (CeilingAltitude.Feet > acp.ServiceCeiling)
                    {
                        CeilingAltitude = Altitude.FromFeet(acp.ServiceCeiling);
                    }

                    this._SetBaseValues();
                }
            }

            /// <summary>
            /// Looks up the modifier by the setting's underlying integer, so the enum values act as
            /// indices into WaterAvoidanceValues.
            /// </summary>
            public int WaterAvoidanceModifier
            {
                get
                {
                    return WaterAvoidanceValues[(int)WaterAvoidanceSetting];
                }
            }

            /// <summary>
            /// Any mode other than None shows visuals; ALL turns on each specific view below, while
            /// a single mode turns on only its own.
            /// </summary>
            public bool ShowVisuals
            {
                get { return CurrentVisualMode != VisualMode.None; }
            }
            public bool ShowWinds
            {
                get { return CurrentVisualMode == VisualMode.ALL || CurrentVisualMode == VisualMode.Winds; }
            }
            public bool ShowPaths
            {
                get { return CurrentVisualMode == VisualMode.ALL || CurrentVisualMode == VisualMode.Paths; }
            }
            public bool ShowObstructions
            {
                get { return CurrentVisualMode == VisualMode.ALL || CurrentVisualMode == VisualMode.Obstruction; }
            }
            public bool ShowHighlights
            {
                get { return CurrentVisualMode == VisualMode.ALL || CurrentVisualMode == VisualMode.Highlights; }
            }

            /// <summary>
            /// Converts minutes of reserve into fuel at the burn rate, rounded to one decimal: 45
            /// minutes at 10 per hour gives 7.5.
            /// </summary>
            public void SetDefaultMinFuel(AircraftProfile acp)
            {
                FuelMinimum = System.Math.Round(FuelMinimumMinutes / 60 * acp.FuelBurnRate, 1);
            }

            /// <summary>
            /// Writes 13 pipe-separated fields in the order LoadFromSaveString reads them. They
            /// are: aircraft ID, starting fuel, refill capacity, minimum minutes, avoid-water,
            /// water setting, ADS-B, find fuel stops, ceiling ft, minimum AGL ft, maintenance
            /// cents/hour, ignored airspaces and visual mode. Ignored airspaces are comma-separated
            /// and may be empty. The ID is taken from AircraftProfile.Current rather than
            /// AircraftName.
            /// </summary>
            public string ToSaveString()
            {
                string ignoredAirspaces = "";
                if (IgnoredAirspaces.Count > 0)
                {
                    StringBuilder b = new StringBuilder();
                    foreach (var item in IgnoredAirspaces)
                    {
                        if (b.Length > 0)
                        {
                            b.Append(',');
                        }

                        b.Append(item.ToString());
                    }
                    ignoredAirspaces = b.ToString();
                }
                return _ToSaveString(AircraftProfile.Current.AircraftID, StartingFuel, FuelRefillCapacity, FuelMinimumMinutes, AvoidWater, WaterAvoidanceSetting, AdsbEquipped, FindFuelStops, CeilingAltitude.Feet, MinAGL.Feet, MaintCostCentsHr, ignoredAirspaces, CurrentVisualMode);
            }

            /// <summary>
            /// Parses a save string in ToSaveString's field order, accepting 12 fields (without
            /// visual mode) or 13. Fields are applied as they are parsed, so an exception is logged
            /// and leaves earlier fields set. If the field count is wrong or the ID is not the
            /// current aircraft's, the current aircraft's defaults overwrite fuel, ceiling and base
            /// values.
            /// </summary>
            public void LoadFromSaveString(string saveString)
            {
                var o = this;
                try
                {
                    AircraftProfile current = AircraftProfile.Current;
                    bool savedDataIsForCurrentAircraft = false;
                   
                    var items = saveString.Split('|');
                    if (12 <= items.Length && items.Length <= 13)
                    {
                        int iPos = 0;
                        string aircraftID = items[iPos++];
                        o.AircraftName = aircraftID;
                        o.StartingFuel = double.Parse(items[iPos++]);
                        o.FuelRefillCapacity = double.Parse(items[iPos++]);
                        o.FuelMinimumMinutes = double.Parse(items[iPos++]);
                        // Minimum fuel depends on the minutes just read and the current profile's
                        // burn rate, so this must follow FuelMinimumMinutes.
                        o.SetDefaultMinFuel(current);
                        o.AvoidWater = bool.Parse(items[iPos++]);
                        o.WaterAvoidanceSetting = (WaterAvoidance)Enum.Parse(typeof(WaterAvoidance), items[iPos++], true);
                        o.AdsbEquipped = bool.Parse(items[iPos++]);
                        o.FindFuelStops = bool.Parse(items[iPos++]);
                        o.CeilingAltitude = Altitude.FromFeet(int.Parse(items[iPos++]));
                        o.MinAGL = Altitude.FromFeet(int.Parse(items[iPos++]));
                        o.MaintCostCentsHr = int.Parse(items[iPos++]);

                        var ignoredAirspaces = items[iPos++];
                        if (ignoredAirspaces.Length > 0)
                        {
                            var airspaceItems = ignoredAirspaces.Split(',');
                            if (airspaceItems.Length > 0)
                            {
                                // The list is replaced only when the field is non-empty; an empty
                                // field keeps the existing ignored airspaces.
                                o.IgnoredAirspaces.Clear();
                                for (int i = 0; i < airspaceItems.Length; i++)
                                {
                                    o.IgnoredAirspaces.Add((Map.VectorLayer.Type)Enum.Parse(typeof(Map.VectorLayer.Type), airspaceItems[i], true));
                                }
                            }
                        }

                        // Added in a following update, so existing saves won't have it, and new ones will
                        if (items.Length > iPos)
                        {
                            // Fallback to default no-restriction value if any peculiarity happens
                            if (!Enum.TryParse(items[iPos++], out VisualMode visualMode))
                            {
                                visualMode = VisualMode.ALL;
                            }

                            o.CurrentVisualMode = visualMode;
                        }

                        // Baselines are taken from the current profile, whichever aircraft the
                        // string names.
                        this._SetBaseValues();
                        savedDataIsForCurrentAircraft = aircraftID == current.AircraftID;
                    }
                    if (!savedDataIsForCurrentAircraft)
                    {
                        o.SetDefaultValues(current);
                    }

                }
                catch (Exception ex)
                {
                    Log.Error("RealPlan.Settings.FromSaveString() - failed: '{0}', {1}", saveString, ex);
                }
            }

            /// <summary>
            /// Inverse of SetDefaultMinFuel: 7.5 units at 10 per hour gives 45 minutes. It is
            /// skipped when the burn rate is not positive or the minimum reaches capacity, which
            /// keeps the previous minutes.
            /// </summary>
            public void CaptureMinFuelRatio()
            {
                var acp = AircraftProfile.Current;
                if (acp.FuelBurnRate > 0 && FuelMinimum < acp.FuelCapacity)
                {
                    FuelMinimumMinutes = 60 * FuelMinimum / AircraftProfile.Current.FuelBurnRate;
                }
            }

            /// <summary>
            /// Captures the current profile's ceiling, capacity and burn rate, then refreshes the
            /// minimum-fuel minutes from FuelMinimum.
            /// </summary>
            private void _SetBaseValues()
            {
                var current = AircraftProfile.Current;
                _baseCeilingAltitude = current.ServiceCeiling;
                _baseFuelCapacity = current.FuelCapacity;
                _baseBurnRate = current.FuelBurnRate;
                CaptureMinFuelRatio();
            }

            /// <summary>
            /// Returns false when the current profile's ceiling, capacity and burn rate all equal
            /// the captured baselines. Otherwise it reapplies defaults, which recaptures the
            /// baselines, and returns true.
            /// </summary>
            public bool HandleChangedAircraft()
            {
                var cap = AircraftProfile.Current;
                if (cap.ServiceCeiling == _baseCeilingAltitude && cap.FuelCapacity == _baseFuelCapacity && cap.FuelBurnRate == _baseBurnRate)
                {
                    return false;
                }

                this.SetDefaultValues(cap);
                return true;
            }

            /// <summary>
            /// Joins each item's ToString with '|'. Booleans print True/False and enums print their
            /// names, which bool.Parse and Enum.Parse read back.
            /// </summary>
            private string _ToSaveString(params object[] items)
            {
                StringBuilder b = new StringBuilder();
                foreach (var item in items)
                {
                    if (b.Length > 0)
                    {
                        b.Append('|');
                    }

                    b.Append(item.ToString());
                }
                return b.ToString();

            }
        }
        #endregion
    }
}
