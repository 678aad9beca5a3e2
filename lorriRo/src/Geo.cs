/*
 * Computes distances, courses, arcs, circles and line intersections on Coordinate, Angle and
 * Distance values, and supplies magnetic variation from a spherical harmonic field model. Distance
 * and course routines compare the latitude and longitude differences in base units against a fixed
 * limit. Below that limit they use a flat approximation that scales longitude by the cosine of the
 * mean latitude; above it they switch to spherical trigonometry. Arc, circle and projection
 * routines step a bearing around a center and apply the spherical destination formula. Variation
 * rounds a position to a quarter-degree cell and looks it up in a cache under a lock. On a miss it
 * builds a GeoMagVarCalculator from the coefficient file and asks it for the declination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;
using lorriRo.Data;

namespace lorriRo
{
  public partial class Utilities
  {
    public class Geo
    {
      /// <summary>
      /// Runs DistanceCourseOld and rescales its distance in feet to radians of arc by a fixed
      /// factor, the same factor CalcGeoCircle applies to its radius. The course is passed through
      /// unchanged, so it keeps DistanceCourseOld's direction convention.
      /// </summary>
      public static void RadianDistanceCourse(Coordinate fromPoint, Coordinate toPoint, out double distRadians, out Angle initialCourse)
      {
        Distance distance;
        DistanceCourseOld(fromPoint, toPoint, out distance, out initialCourse);
        distRadians = distance.Feet * 4.787404071792486e-08;
      }

      public const double TwoPi = 2 * System.Math.PI;
      public const double DegreesPerRadian = 180 / System.Math.PI;
      /// <summary>
      /// Nautical miles per radian of arc. CrossTrackErrorSlow divides by it to get an angle and
      /// multiplies by it to return miles. Twice this value is the factor in the haversine
      /// distances below.
      /// </summary>
      public const double EarthRadiansToNautical = 3437.746770784939;
      public const int ApproximateEarthRadius = 6367000;
      public const double FeetPerMeter = 3.2808333333333333;
      public const double HalfPi = System.Math.PI / 2;
      public const double KilometerPerNautical = 1.852;
      public const double MetersPerMile = 1609.344;
      public const double MetersPerNautical = 1852;
      public const double NauticalPerStatute = 0.8689927583936801;
      public const double StatutePerNautical = 1.1507575757575759;
      private const double _2PI = 2.0*System.Math.PI;

      /// <summary>
      /// Filled lazily by Variation with the assets path on first use. GeoMagVarCalculator.Create
      /// receives it on every cache miss.
      /// </summary>
      private static string IGRF_Filename;

      /// <summary>
      /// Maps a quarter-degree cell key to a declination in degrees, rounded to a quarter degree.
      /// It is read and written only inside the Lock.Execute block in Variation.
      /// </summary>
      private static Dictionary<string, double> variationCache = new Dictionary<string, double>();

      ///<summary>Only good to about a km</summary>
      public static double FeetPerCoordinateBaseUnit = 0.18542832916259766;

      /// <summary>
      /// Builds a polyline from startPoint to endPoint around centerPoint by stepping the bearing
      /// from the center downward by 0.1 radian. theta2 is the bearing to the start and theta1 the
      /// bearing to the end, both from DistanceCourseOld. The radius is the center-to-end distance,
      /// because the second call overwrites distRadians. The list always holds startPoint first and
      /// endPoint last, so it has at least two entries even when no step fits between them.
      /// </summary>
      public static ArrayList CalcGeoArc(Coordinate centerPoint, Coordinate startPoint, Coordinate endPoint)
      {
        double distRadians;
        Angle theta1, theta2;
        ArrayList arcPoints = new ArrayList();

        RadianDistanceCourse(centerPoint, startPoint, out distRadians, out theta2);
        RadianDistanceCourse(centerPoint, endPoint, out distRadians, out theta1);
        double theta2rad = theta2.InRadians();
        double theta1rad = theta1.InRadians();
        // If the end bearing is larger, 2π is removed from it so the downward sweep still reaches
        // it, keeping the sweep under a full turn. Example: start 1.05 rad and end 0.5 rad give
        // intermediate bearings near 0.95, 0.85, 0.75, 0.65 and 0.55.
        if (theta1rad > theta2rad)
        {
          theta1rad -= Geo.TwoPi;
        }

        // Make sure we have at least one point in the arc.
        arcPoints.Add(startPoint);

        double _DeltaAngle = -0.1;

        double i = theta2rad + _DeltaAngle;
        while (i > theta1rad)
        {
          Angle theta = Angle.FromRadians(i);
          Coordinate1 arcLat, arcLon;

          // Spherical destination formula: latitude = asin(sin lat0 · cos d + cos lat0 · sin d ·
          // cos θ), for center latitude lat0, arc radius d and bearing θ.
          arcLat = Coordinate1.FromRadians(System.Math.Asin((centerPoint.Latitude.SinOf() * System.Math.Cos(distRadians)) + (centerPoint.Latitude.CosOf() * System.Math.Sin(distRadians) * theta.CosOf())));
          double cosLat = arcLat.CosOf();
          // At a pole the cosine is zero, the longitude is undefined and the division below would
          // fail, so the center longitude is reused.
          if (cosLat == 0)
          {
            arcLon = centerPoint.Longitude;
          }
          else
          {
            // The longitude offset is subtracted from the center longitude. The value is then
            // shifted by π, reduced with the C# remainder over 2π and shifted back. CalcGeoArcCCW
            // and CalcGeoCircle use the same rule.
            arcLon = Coordinate1.FromRadians(
              (centerPoint.Longitude.Radians - System.Math.Asin(theta.SinOf() * System.Math.Sin(distRadians) / cosLat) + System.Math.PI) % (System.Math.PI * 2) - System.Math.PI);
          }
          arcPoints.Add(new Coordinate(arcLat, arcLon));
          i += _DeltaAngle;
        }
        arcPoints.Add(endPoint);

        return arcPoints;
      }

      /// <summary>
      /// Mirror of CalcGeoArc that sweeps the bearing upward by 0.1 radian from the start bearing
      /// to the end bearing. Here theta1 is the start bearing. As in CalcGeoArc, the radius comes
      /// from the second call, so it is the center-to-end distance. The start and end points are
      /// always the first and last entries.
      /// </summary>
      public static ArrayList CalcGeoArcCCW(Coordinate centerPoint, Coordinate startPoint, Coordinate endPoint)
      {
        double distRadians;
        Angle theta1, theta2;
        ArrayList arcPoints = new ArrayList();

        RadianDistanceCourse(centerPoint, startPoint, out distRadians, out theta1);
        RadianDistanceCourse(centerPoint, endPoint, out distRadians, out theta2);
        double theta2rad = theta2.InRadians();
        double theta1rad = theta1.InRadians();
        // When the end bearing is smaller, 2π is added so the upward sweep reaches it. Example:
        // start 6.0 rad and end 0.3 rad make the end 6.58, giving steps near 6.1, 6.2 and on up to
        // 6.5.
        if (theta2rad < theta1rad)
        {
          theta2rad += Geo.TwoPi;
        }

        // Make sure we have at least one point in the arc.
        arcPoints.Add(startPoint);

        double _DeltaAngle = 0.1;

        double i = theta1rad + _DeltaAngle;
        while (i < theta2rad)
        {
          Angle theta = Angle.FromRadians(i);
          Coordinate1 arcLat, arcLon;

          arcLat = Coordinate1.FromRadians(System.Math.Asin((centerPoint.Latitude.SinOf() * System.Math.Cos(distRadians)) + (centerPoint.Latitude.CosOf() * System.Math.Sin(distRadians) * theta.CosOf())));
          double cosLat = arcLat.CosOf();
          if (cosLat == 0)
          {
            arcLon = centerPoint.Longitude;
          }
          else
          {
            arcLon = Coordinate1.FromRadians(
              (centerPoint.Longitude.Radians - System.Math.Asin(theta.SinOf() * System.Math.Sin(distRadians) / cosLat) + System.Math.PI) % (System.Math.PI * 2) - System.Math.PI);
          }
          arcPoints.Add(new Coordinate(arcLat, arcLon));
          i += _DeltaAngle;
        }
        arcPoints.Add(endPoint);

        return arcPoints;
      }

      /// <summary>
      /// Samples a circle of the given radius around centerPoint at bearings from 2π - 0.1 down
      /// toward zero in 0.1 radian steps, which yields 62 points; bearing 0 itself is never
      /// sampled. closePoly appends the first point again so the ring ends where it starts, giving
      /// 63 entries.
      /// </summary>
      public static ArrayList CalcGeoCircle(Coordinate centerPoint, Distance radius, bool closePoly)
      {
        ArrayList circlePoints = new ArrayList();
        double pi2C = Geo.TwoPi;

        // The radius in feet is converted to radians of arc with the same fixed factor that
        // RadianDistanceCourse uses.
        double distRadians = radius.Feet * 4.787404071792486e-08;

        for (double i = pi2C - .1; i > 0; i -= .1)
        {
          Angle theta = Angle.FromRadians(i);
          Coordinate1 arcLat, arcLon;

          arcLat = Coordinate1.FromRadians(System.Math.Asin((centerPoint.Latitude.SinOf() * System.Math.Cos(distRadians)) + (centerPoint.Latitude.CosOf() * System.Math.Sin(distRadians) * theta.CosOf())));
          double cosLat = arcLat.CosOf();
          if (cosLat == 0)
          {
            arcLon = centerPoint.Longitude;
          }
          else
          {
            arcLon = Coordinate1.FromRadians(
              (centerPoint.Longitude.Radians - System.Math.Asin(theta.SinOf() * System.Math.Sin(distRadians) / cosLat) + System.Math.PI) % (System.Math.PI * 2) - System.Math.PI);
          }
          circlePoints.Add(new Coordinate(arcLat, arcLon));
        }

        if (closePoly)
          circlePoints.Add(circlePoints[0]);

        return circlePoints;
      }

      public static Angle ConvertTrueToMagnetic(Angle trueCourse, Coordinate point)
      {
        // The variation is cached per quarter-degree cell. If the coefficient file is missing it
        // is zero, so the result is just the normalized true course.
        Angle variation = Variation(point);
        Angle magCourse = trueCourse - variation;
        magCourse.Normalize();
        return magCourse;
      }

      ///<summary>Negative is left</summary>
      public static Angle CourseDifference(Angle course1, Angle course2)
      {
        // Plain Angle subtraction of course1 from course2. Any wrapping into a signed range
        // depends on Angle's operator.
        return course2 - course1;
      }

      /// <summary>
      /// Cross track error, computed with the slow trigonometric method.
      /// </summary>
      public static Distance CrossTrackErrorSlow(Coordinate fromA, Coordinate toB, Coordinate currentLocationC)
      {
        // Cross-track distance by the spherical formula xtd = asin(sin(d13/R) · sin(crs13 -
        // crs12)) · R, with R = EarthRadiansToNautical. The first call supplies the A-to-B course
        // and the second the A-to-C distance and course; d13 keeps only the second distance. The
        // sign follows the sine of the course difference, so points on opposite sides of the track
        // give opposite signs.
        double Flight_Course_From_A = 0;
        double d13 = 0;
        double Flight_Course_From_A_To_B = 0;

        FindDistanceCourseSlow(fromA, toB, ref d13, ref Flight_Course_From_A_To_B);
        FindDistanceCourseSlow(fromA, currentLocationC, ref d13, ref Flight_Course_From_A);

        double d = Math.Asin(Math.Sin(d13 / Geo.EarthRadiansToNautical) * Math.Sin(Flight_Course_From_A -
            Flight_Course_From_A_To_B)) * Geo.EarthRadiansToNautical;

        return Distance.FromNauticalMiles(d);
      }

      /// <summary>
      /// Same formula as CrossTrackErrorSlow, built on FindDistanceCourse so that nearby points use
      /// the flat approximation. The A-to-C distance in feet is scaled to radians by a fixed
      /// factor, and the result is scaled back with Distance.FeetPerRadian. The sign rule is the
      /// same, and DistanceFromRoute depends on it.
      /// </summary>
      public static Distance CrossTrackError(Coordinate fromA, Coordinate toB, Coordinate currentLocationC)
      {
        Angle Flight_Course_From_A;
        Distance d13;
        Angle Flight_Course_From_A_To_B;
        FindDistanceCourse(fromA, toB, out d13, out Flight_Course_From_A_To_B);
        FindDistanceCourse(fromA, currentLocationC, out d13, out Flight_Course_From_A);

        Angle diff = Flight_Course_From_A - Flight_Course_From_A_To_B;

        return Distance.FromFeet(Math.Asin(Math.Sin(d13.Feet * 4.7874042082389982e-8) * diff.SinOf()) * Distance.FeetPerRadian);
      }

      /// <summary>
      /// Good Great circle distance (non-precise) and don't use Slow (Trig) method for really long range
      /// </summary>
      public static Distance FindDistance(Coordinate from, Coordinate to, bool useGreatCirclePath = true)
      {
        // Component differences in base units decide the method. Beyond the fixed 1966080 limit on
        // either axis, and with useGreatCirclePath set, the spherical law of cosines is used.
        // Otherwise, and always when useGreatCirclePath is false, the flat squared-units result is
        // returned.
        Coordinate diff = Coordinate.FromBaseUnits(to.Latitude.BaseUnits - from.Latitude.BaseUnits,
          to.Longitude.BaseUnits - from.Longitude.BaseUnits);
        if (useGreatCirclePath)
        {
          if (diff.Latitude.BaseUnits > 1966080 ||
              diff.Latitude.BaseUnits < -1966080 ||
              diff.Longitude.BaseUnits > 1966080 ||
              diff.Longitude.BaseUnits < -1966080)
          {
            Coordinate1 offset = from.Longitude - to.Longitude;
            // Math.Min clamps values that rounding pushes above 1, so Acos stays defined.
            return Distance.FromFeet(Distance.FeetPerRadian *
                      System.Math.Acos(
                      System.Math.Min(1, (from.Latitude.SinOf() * to.Latitude.SinOf()) +
                      (from.Latitude.CosOf() * to.Latitude.CosOf() * offset.CosOf()))));
          }
        }

        return Convert_DistanceSquaredUnits_ToDistance(_FindDistance_SquaredUnits(from, to, diff));
      }

      /// <summary>
      /// The square root is truncated to whole base units before scaling, and the feet value is
      /// truncated again. Example: 10000 squared units give 100 units, about 18.5 feet, stored as
      /// 18. 25 squared units give 5 units and 0 feet.
      /// </summary>
      public static Distance Convert_DistanceSquaredUnits_ToDistance(long distSquaredUnits)
      {
        return Distance.FromFeet((int)((int)System.Math.Sqrt(distSquaredUnits) * FeetPerCoordinateBaseUnit));
      }

      /// <summary>
      /// Returns the squared flat separation without a square root, which is enough for ordering
      /// distances. Convert_DistanceSquaredUnits_ToDistance turns it into a Distance.
      /// </summary>
      public static long FindDistance_SquaredUnits(Coordinate from, Coordinate to)
      {
        Coordinate diff = Coordinate.FromBaseUnits(to.Latitude.BaseUnits - from.Latitude.BaseUnits,
          to.Longitude.BaseUnits - from.Longitude.BaseUnits);
        return _FindDistance_SquaredUnits(from, to, diff);
      }

      /// <summary>
      /// Equirectangular approximation. The latitude difference is used as is, and the longitude
      /// difference is scaled by the cosine of the mean latitude so both axes are in comparable
      /// units. from and to serve only to find that mean, and offset must already be to minus from.
      /// Squares are formed in long.
      /// </summary>
      public static long _FindDistance_SquaredUnits(Coordinate from, Coordinate to, Coordinate offset)
      {
        long dLat = offset.Latitude.BaseUnits;

        // Shifting the sum right by one halves it, rounding toward negative infinity for odd sums.
        double v = MathUtil.TrigMath.CosOf(Coordinate1.FromBaseUnits((from.Latitude.BaseUnits + to.Latitude.BaseUnits) >> 1));
        // Adding 0.5 before the cast rounds positive values half up; the cast itself truncates
        // toward zero.
        long dLon = (long)(0.5 + ((double)offset.Longitude.BaseUnits) * v);
        long dSquared = dLat * dLat + dLon * dLon;
        return dSquared;  
      }

      ///<returns>True if the destination is to the northeast of the origin</returns>
      public static bool IsNorthEast(Coordinate toLoc, Coordinate fromLoc)
      {
        // The true course from fromLoc to toLoc is reduced by the variation at fromLoc and
        // normalized. Any course from 0 up to but not including 180 degrees then returns true. The
        // destination is the first parameter.
        Angle course = FindCourse(fromLoc, toLoc);
        Angle diff = Variation(fromLoc);
        course._BaseUnits -= diff._BaseUnits;
        course.Normalize();
        return course.Degrees360 < 180;
      }

      /// <summary>
      /// Beyond the same base-unit limit as FindDistance, the great-circle initial course comes
      /// from FindDistanceCourse_LongRange. Otherwise the course is atan2 of the scaled east offset
      /// over the north offset, so 0 is north and π/2 is east. A latitude offset of 0 with a
      /// longitude offset of 100 gives π/2.
      /// </summary>
      public static Angle FindCourse(Coordinate from, Coordinate to)
      {
        Angle course;
        Coordinate diffxx = Coordinate.FromBaseUnits(to.Latitude.BaseUnits - from.Latitude.BaseUnits,
          to.Longitude.BaseUnits - from.Longitude.BaseUnits);
        if (diffxx.Latitude.BaseUnits > 1966080 ||
          diffxx.Latitude.BaseUnits < -1966080 ||
          diffxx.Longitude.BaseUnits > 1966080 ||
          diffxx.Longitude.BaseUnits < -1966080)
        {
          Distance dist;
          FindDistanceCourse_LongRange(from, to, out dist, out course);
          return course;
        }

        long latOff = diffxx.Latitude.BaseUnits;
        double v = MathUtil.TrigMath.CosOf(Coordinate1.FromBaseUnits((from.Latitude.BaseUnits + to.Latitude.BaseUnits) >> 1));
        long lonOff = (long)System.Math.Round(((double)diffxx.Longitude.BaseUnits) * v);
        // Near the poles the cosine is small, and scaling can round a nonzero longitude offset to
        // zero. In that case the offset keeps its sign as ±1, so the course still points east or
        // west.
        if (lonOff == 0 && diffxx.Longitude.BaseUnits != 0)
          lonOff = System.Math.Sign(diffxx.Longitude.BaseUnits);

        // Coincident points have no direction, so zero is returned before atan2 is reached.
        if (latOff == 0 && lonOff == 0)
          return Angle.Zero;

        course = Angle.FromRadians(System.Math.Atan2(lonOff, latOff));
        return course;
      }

      /// <summary>
      /// Returns distance in nautical miles by the haversine formula, whose factor is twice
      /// EarthRadiansToNautical, and initial course in radians. The course step recomputes the
      /// central angle with the law of cosines and takes the cosine of the course from the
      /// spherical triangle. It clamps that cosine to [-1, 1] so Acos stays defined. The course
      /// becomes 2π minus the Acos value when the sine of the longitude difference is negative. A
      /// zero distance sets the course to 0.
      /// </summary>
      public static void FindDistanceCourseSlow(Coordinate fromPoint, Coordinate toPoint, ref double distance,
        ref double course)
      {
        double FromN = fromPoint.Latitude.Radians;
        double ToN = toPoint.Latitude.Radians;
        double FromE = fromPoint.Longitude.Radians;
        double ToE = toPoint.Longitude.Radians;

        distance = 6875.493541569878 *
            Math.Asin(Math.Sqrt(Math.Pow(Math.Sin((FromN - ToN) / 2), 2) +
            Math.Cos(FromN) * Math.Cos(ToN) * Math.Pow(Math.Sin((FromE - ToE) / 2), 2)));

        if (distance > 0)
        {
          double diffE = ToE - FromE;
          double sin = Math.Sin(FromN) * Math.Sin(ToN) + Math.Cos(FromN) *
                Math.Cos(ToN) * Math.Cos(diffE);
          double C = Math.Acos(sin);
          double course2 = (Math.Sin(ToN) - sin * Math.Sin(FromN)) / (Math.Sin(C) * Math.Cos(FromN));
          if (course2 > 1)
            course2 = 1;
          if (course2 < -1)
            course2 = -1;
          double C2 = Math.Acos(course2);
          if (Math.Sin(diffE) < 0)
            C2 = (2 * Math.PI) - C2;
          course = C2;
        }
        else
          course = 0;
      }

      /// <summary>
      /// Typed counterpart of FindDistanceCourseSlow for nearby points. Differences within the
      /// base-unit limit use the flat scaled-longitude separation: feet come from
      /// FeetPerCoordinateBaseUnit and the course from atan2(east, north). Larger differences go to
      /// FindDistanceCourse_LongRange. Coincident points, or offsets that round to zero, give zero
      /// distance and zero course.
      /// </summary>
      public static void FindDistanceCourse(Coordinate from, Coordinate to, out Distance distance, out Angle course)
      {
        Coordinate diffxx = Coordinate.FromBaseUnits(to.Latitude.BaseUnits - from.Latitude.BaseUnits,
          to.Longitude.BaseUnits - from.Longitude.BaseUnits);
        if (diffxx.Latitude.BaseUnits > 1966080 ||
          diffxx.Latitude.BaseUnits < -1966080 ||
          diffxx.Longitude.BaseUnits > 1966080 ||
          diffxx.Longitude.BaseUnits < -1966080)
        {
          FindDistanceCourse_LongRange(from, to, out distance, out course);
          return;
        }

        long dLat = diffxx.Latitude.BaseUnits;
        double v = MathUtil.TrigMath.CosOf(Coordinate1.FromBaseUnits((from.Latitude.BaseUnits + to.Latitude.BaseUnits) >> 1));
        long dLon = (long)(0.5 + diffxx.Longitude.BaseUnits * v);
        if (dLat == 0 && dLon == 0)
        {
          distance = Distance.Zero;
          course = Angle.Zero;
          return;
        }

        // The square root is truncated to whole base units before conversion to feet, as in
        // Convert_DistanceSquaredUnits_ToDistance.
        int qd = (int)((int)System.Math.Sqrt(dLat * dLat + dLon * dLon) * FeetPerCoordinateBaseUnit);
        distance = Distance.FromFeet(qd);
        double crs = System.Math.Atan2(dLon, dLat);
        course = Angle.FromRadians(crs);
      }

      private static void FindDistanceCourse_LongRange2(Coordinate fromPoint, Coordinate toPoint,
       out Distance distance, out Angle course)
      {
        double FromN = fromPoint.Latitude.Radians;
        double ToN = toPoint.Latitude.Radians;
        double FromE = fromPoint.Longitude.Radians;
        double ToE = toPoint.Longitude.Radians;
        double localDistance;
        double localCourse;

        localDistance = 6875.493541569878 *
            Math.Asin(Math.Sqrt(Math.Pow(Math.Sin((FromN - ToN) / 2), 2) +
            Math.Cos(FromN) * Math.Cos(ToN) * Math.Pow(Math.Sin((FromE - ToE) / 2), 2)));

        distance = Distance.FromNauticalMiles(localDistance);

        if (distance.Feet > 0)
        {
          double diffE = ToE - FromE;
          double sin = Math.Sin(FromN) * Math.Sin(ToN) + Math.Cos(FromN) *
                Math.Cos(ToN) * Math.Cos(diffE);
          double C = Math.Acos(sin);
          double course2 = (Math.Sin(ToN) - sin * Math.Sin(FromN)) / (Math.Sin(C) * Math.Cos(FromN));
          if (course2 > 1)
            course2 = 1;
          if (course2 < -1)
            course2 = -1;
          double C2 = Math.Acos(course2);
          if (Math.Sin(diffE) < 0)
            C2 = (2 * Math.PI) - C2;
          localCourse = C2;
          if (double.IsNaN(localCourse))
          {
            localCourse = 0;
          }
          course = Angle.FromRadians(localCourse);
        }
        else
          course = Angle.Zero;
      }

      /// <summary>
      /// Great-circle version used by FindCourse and FindDistanceCourse. The haversine distance
      /// halves its differences in base units with integer division and reuses Coordinate1
      /// trigonometry. The course follows FindDistanceCourseSlow, and becomes zero when the
      /// arithmetic yields NaN.
      /// </summary>
      private static void FindDistanceCourse_LongRange(Coordinate fromPoint, Coordinate toPoint,
       out Distance distance, out Angle course)
      {
        double FromN = fromPoint.Latitude.Radians;
        double ToN = toPoint.Latitude.Radians;
        double FromE = fromPoint.Longitude.Radians;
        double ToE = toPoint.Longitude.Radians;
        double localDistance;
        double localCourse;
        Coordinate1 latDif = Coordinate1.FromBaseUnits((fromPoint.Latitude.BaseUnits - toPoint.Latitude.BaseUnits) / 2);
        Coordinate1 lonDif = Coordinate1.FromBaseUnits((fromPoint.Longitude.BaseUnits - toPoint.Longitude.BaseUnits) / 2);

        localDistance = 6875.493541569878 *
            Math.Asin(Math.Sqrt(Math.Pow(latDif.SinOf(), 2) +
            fromPoint.Latitude.CosOf() *
             toPoint.Latitude.CosOf() * Math.Pow(lonDif.SinOf(), 2)));

        distance = Distance.FromNauticalMiles(localDistance);

        if (distance.Feet > 0)
        {
          double diffE = ToE - FromE;
          double sin = Math.Sin(FromN) * Math.Sin(ToN) + Math.Cos(FromN) *
                Math.Cos(ToN) * Math.Cos(diffE);
          double C = Math.Acos(sin);
          double course2 = (Math.Sin(ToN) - sin * Math.Sin(FromN)) / (Math.Sin(C) * Math.Cos(FromN));
          if (course2 > 1)
            course2 = 1;
          if (course2 < -1)
            course2 = -1;
          double C2 = Math.Acos(course2);
          // The sine of the longitude difference picks the side, so differences wider than π
          // wrap correctly.
          if (Math.Sin(diffE) < 0)
            C2 = (2 * Math.PI) - C2;
          localCourse = C2;
          if (double.IsNaN(localCourse))
          {
            course = Angle.Zero;
          }
          else
            course = Angle.FromRadians(localCourse);
        }
        else
          course = Angle.Zero;
      }

      /// <summary>Calculates distance and Initial course (radians) to travel from one lat/lon to
      /// another lat/lon.  
      /// In mac C, will yield -NaN odd result if LatFrom is zero, e.g. equator.
      /// </summary>
      /// <example>
      /// From: 36.12, -86.67 To: 33.94, -118.40<br/>
      /// Dist:        <b>2887.26 Nm</b>, C-Code Value:<b>2887.259…</b><br/>
      /// Initial Course: <b>4.043 rads</b>, C-code Value:<b>4.04356…</b>
      /// </example>
      public static void DistanceCourseOld(Coordinate fromPoint, Coordinate toPoint, out Distance distance, out Angle initialCourse)
      {
        // Uses the spherical law of cosines for the central angle C, converted to feet with
        // Distance.FeetPerRadian, without clamping the Acos argument. The course branch is the
        // reverse of FindDistanceCourseSlow's. It keeps the Acos value when the sine of the
        // longitude difference is negative and uses 2π minus it otherwise, so for the same pair of
        // points the two methods return c and 2π - c. The arc generators take their bearings from
        // here and subtract their longitude offset.
        Coordinate1 diffE = toPoint.Longitude - fromPoint.Longitude;
        
        double C = System.Math.Acos((fromPoint.Latitude.SinOf() * toPoint.Latitude.SinOf()) +
              (fromPoint.Latitude.CosOf() * toPoint.Latitude.CosOf() * diffE.CosOf()));
        distance = Distance.FromFeet(C * Distance.FeetPerRadian);

        if (diffE.SinOf() < 0d)
        {
          initialCourse = Angle.FromRadians(System.Math.Acos((toPoint.Latitude.SinOf() - (fromPoint.Latitude.SinOf() * System.Math.Cos(C))) / (System.Math.Sin(C) * fromPoint.Latitude.CosOf())));
        }
        else
        {
          initialCourse = Angle.FromRadians(System.Math.PI * 2 - System.Math.Acos((toPoint.Latitude.SinOf() - (fromPoint.Latitude.SinOf() * System.Math.Cos(C))) / (System.Math.Sin(C) * fromPoint.Latitude.CosOf())));
        }
      }

      /// <summary>
      /// Returns the distance from point to the segment between routeStart and routeEnd. At each
      /// end, a second point 10 nautical miles off along bearing + 90 degrees defines a cap line at
      /// right angles to the route. The signed cross-track distance to each cap tells which side of
      /// that cap the point lies on.
      /// </summary>
      public static Distance DistanceFromRoute(Coordinate routeStart, Coordinate routeEnd, Coordinate point)
      {
        Distance distance;
        Angle bearing;
        FindDistanceCourse(routeStart, routeEnd, out distance, out bearing);

        Angle rtAngle = bearing + Angle.RightAngle;

        Coordinate startPlus = Geo.FindCoordinateAtDistanceAndBearing(routeStart, Distance.FromNauticalMiles(10), rtAngle);
        Coordinate endPlus = Geo.FindCoordinateAtDistanceAndBearing(routeEnd, Distance.FromNauticalMiles(10), rtAngle);

        Distance d1 = CrossTrackError(routeStart, startPlus, point);
        Distance d2 = CrossTrackError(routeEnd, endPlus, point);

        // have to check distance from from end point if doesn't fall between the end caps.
        if ((d1.Feet > 0 & d2.Feet > 0) |
          (d1.Feet < 0 & d2.Feet < 0))
        {
          // The same sign for both caps means the point lies beyond one end, so the nearer
          // endpoint is the answer, compared by the quarter-foot field.
          Distance d3 = Coordinate.FindDistanceTo(routeStart, point);
          Distance d4 = Coordinate.FindDistanceTo(routeEnd, point);
          if (d3._QuarterFeet < d4._QuarterFeet)
            return d3;
          return d4;
        }
        // Between the caps, the answer is the perpendicular distance to the route line, made
        // positive.
        return CrossTrackError(routeStart, routeEnd, point).Abs();
      }

      /// <summary>
      /// Treats base units as a flat plane, with x as longitude and y as latitude. Each location is
      /// extended 60000 feet along its course, and MathUtil.FindLineIntersect intersects the two
      /// lines. Coordinate.FromBaseUnits takes latitude first elsewhere in this class, so x1 is
      /// used as the latitude and x0 as the longitude. No intersection yields Coordinate.Null.
      /// </summary>
      public static Coordinate FindRouteIntersect(Coordinate prevLoc, Angle prevCourse, Coordinate nextLoc, Angle nextCourse)
      {
        Coordinate prevLocG = Geo.FindCoordinateAtDistanceAndBearing(prevLoc,
            Distance.FromFeet(60000), prevCourse);
        Coordinate nextLocG = Geo.FindCoordinateAtDistanceAndBearing(nextLoc,
            Distance.FromFeet(60000), nextCourse);

        Point pt0 = new Point(prevLoc.Longitude.BaseUnits, prevLoc.Latitude.BaseUnits);
        Point pt1 = new Point(prevLocG.Longitude.BaseUnits, prevLocG.Latitude.BaseUnits);
        Point pt2 = new Point(nextLoc.Longitude.BaseUnits, nextLoc.Latitude.BaseUnits);
        Point pt3 = new Point(nextLocG.Longitude.BaseUnits, nextLocG.Latitude.BaseUnits);

        double x0 = 0;
        double x1 = 0;
        if (MathUtil.FindLineIntersect(pt0, pt1, pt2, pt3, ref x0, ref x1))
        {
          return Coordinate.FromBaseUnits((int)x1, (int)x0);
        }
        else
        {
          return Coordinate.Null;
        }
      }


      /// <summary>
      /// A null distance returns origin unchanged, and distances under 2000 feet go to the _Precise
      /// version. Longer distances convert feet to degrees of arc with a fixed factor and apply the
      /// spherical destination formula with the lookup trigonometry of MathUtil.TrigMath. A bearing
      /// of 90 degrees has sine 1, so its offset is added to the longitude. The resulting longitude
      /// is not normalized here.
      /// </summary>
      public static Coordinate FindCoordinateAtDistanceAndBearing(Coordinate origin, Distance distance, Angle bearing)
      {
        if (distance.IsNull)
          return origin;

        if (distance.Feet < 2000)
          return FindCoordinateAtDistanceAndBearing_Precise(origin, distance, bearing);

        // This is a simplified calculation in lat/lon space. The long-range version is in FindCoordinateAtDistanceAndBearing_Precise()
        Coordinate1 distMeters = Coordinate1.FromDegrees(distance.Feet * 2.743032696949748e-06);
        double distRadians = distMeters.Radians;
        Coordinate1 arcLat = Coordinate1.FromRadians(
          System.Math.Asin(
            MathUtil.TrigMath.SinOf(origin.Latitude) * System.Math.Cos(distRadians) +
            MathUtil.TrigMath.CosOf(origin.Latitude) * System.Math.Sin(distRadians) * bearing.CosOf()));

        Coordinate1 arcLon;
        if (MathUtil.TrigMath.CosOf(arcLat) == 0)
        {
          arcLon = origin.Longitude;
        }
        else
        {
          double s1 = bearing.SinOf();
          double s2 = System.Math.Sin(distRadians);
          double c2 = MathUtil.TrigMath.CosOf(arcLat);
          double div = s1 * s2 / c2;
          // Rounding can push the ratio just past ±1, where Asin returns NaN, so it is clamped to
          // its sign.
          if (System.Math.Abs(div) > 1)
            div = System.Math.Sign(div);
          Coordinate1 arc = Coordinate1.FromRadians(System.Math.Asin(div));
          arcLon = Coordinate1.FromBaseUnits(origin.Longitude.BaseUnits + arc.BaseUnits);
        }

        return new Coordinate(arcLat, arcLon);
      }

      /// <summary>
      /// Returns the end point of the arc
      /// </summary>
      public static Coordinate FindCoordinateAtDistanceAndBearing_Precise(Coordinate origin, Distance distance, Angle bearing)
      {
        // This calculation in Cartesian space performs accurately at longer distances.
        Coordinate1 distMeters = Coordinate1.FromDegrees(distance.Feet * 2.743032696949748e-06);
        // Uses the same destination formula as FindCoordinateAtDistanceAndBearing, but with
        // System.Math trigonometry throughout, no clamp on the Asin argument, and a normalized
        // longitude. For a zero cosine, at a pole, the origin longitude is kept.
        double distRadians = distMeters.Radians;
        double val = System.Math.Asin(System.Math.Sin(origin.Latitude.Radians) * System.Math.Cos(distRadians) +
         System.Math.Cos(origin.Latitude.Radians) * System.Math.Sin(distRadians) *
          System.Math.Cos(bearing.InRadians()));
        Coordinate1 arcLat = Coordinate1.FromRadians(
          val);

        Coordinate1 arcLon;
        double cosLat = System.Math.Cos(val);
        if (cosLat == 0)
        {
          arcLon = origin.Longitude;
        }
        else
        {
          Coordinate1 arc = Coordinate1.FromRadians(
            System.Math.Asin(bearing.SinOf() * System.Math.Sin(distRadians) / cosLat));
          arcLon = Coordinate1.FromBaseUnits(origin.Longitude.BaseUnits + arc.BaseUnits);
          arcLon.Normalize();
        }

        return new Coordinate(arcLat, arcLon);
      }

      /// <summary>
      /// Treats radians of latitude and longitude as flat x/y values and intersects segment v1-v2
      /// with segment vp1-vp2. It returns Coordinate.Null for parallel lines, or when the crossing
      /// lies outside either segment.
      /// </summary>
      public static Coordinate FindIntersection(Coordinate v1, Coordinate v2, Coordinate vp1, Coordinate vp2)
      {
        // This uses different encoding from the larger RC.

        double lon1 = v1.Longitude.Radians;
        // Every positive longitude below is moved down by 2π, so all four lie in (-2π, 0]. This
        // measures a segment across the ±π seam the short way: 3.1 and -3.1 become -3.18 and -3.1.
        double lat1 = v1.Latitude.Radians;
        double lon2 = v2.Longitude.Radians;
        double lat2 = v2.Latitude.Radians;

        double lon3 = vp1.Longitude.Radians;
        double lat3 = vp1.Latitude.Radians;
        double lon4 = vp2.Longitude.Radians;
        double lat4 = vp2.Latitude.Radians;

        // Make myself PC compliant.
        // MAC Uses linux systems C normalization, whereas PC doesn't.
        if (lon1 > 0)
          lon1 -= Geo.TwoPi;
        if (lon2 > 0)
          lon2 -= Geo.TwoPi;
        if (lon3 > 0)
          lon3 -= Geo.TwoPi;
        if (lon4 > 0)
          lon4 -= Geo.TwoPi;

        double denominator, ua, ub;
        double xdV1, ydV1, xdV2, ydV2;

        xdV1 = lon2 - lon1;
        ydV1 = lat2 - lat1;
        xdV2 = lon4 - lon3;
        ydV2 = lat4 - lat3;

        // ua and ub are the fractions along the first and second segment. Example, as (lon, lat):
        // (-2,0)-(-1,1) against (-2,1)-(-1,0) gives a denominator of -2 and both fractions 0.5, so
        // the result is lon -1.5, lat 0.5.
        denominator = xdV1 * ydV2 - ydV1 * xdV2;
        if (denominator != 0)
        {
          ua = ((lon4 - lon3) * (lat1 - lat3) -
                          (lat4 - lat3) * (lon1 - lon3)) / denominator;
          ub = ((lon2 - lon1) * (lat1 - lat3) - (lat2 - lat1) * (lon1 - lon3)) / denominator;
          // Bounds are exclusive, unlike LineSegmentsIntersect in Draw, so touching at an endpoint
          // is not an intersection.
          if (ua > 0 && ua < 1 && ub > 0 && ub < 1)
          {
            double x = (lon1 + (ua * (lon2 - lon1)));
            return Coordinate.FromRadians((double)(lat1 + ua * (lat2 - lat1)), (double)x);
          }
          else
          {
            return Coordinate.Null;
          }
        }
        else
          return Coordinate.Null;
      }

      /// <summary> Find the Intersection of the provided lines, and choose to reverse the input turn d.</summary>
      /// <returns>
      /// If not found, we will try variousQuick combinations to find an intersection        
      /// </returns>
      /// <param name="wasTurnDirReversed"></param>
      /// <param name="turnDir"></param>
      /// <param name="course"></param>
      /// <param name="c1"></param>
      /// <param name="invThetaCourse">Inverts whatever we computed for the invTheta</param>
      /// <param name="c3"></param>
      /// <param name="thetaCourse"></param>
      public static Coordinate FindProjectedIntersection(Coordinate c1, Angle course,
          Coordinate c3, Angle invThetaCourse, Angle thetaCourse, ArincDB.TurnDirection turnDir, out bool wasTurnDirReversed)
      {
        // Projects a line from c1 along course and a line from c3 along invThetaCourse, starting
        // at 25 nautical miles, and intersects them with FindIntersection. Each miss doubles the
        // length. Once it reaches the 729120-foot limit, the search restarts at 25 nautical miles
        // using thetaCourse for the second line. A second exhaustion returns Coordinate.Null with
        // a warning. wasTurnDirReversed is true only for a hit found on that second pass.
        wasTurnDirReversed = false;

        // The outer while loop tries to provide intersections for common situations, by trying a few quick parameters.
        Distance extend = Distance.FromNauticalMiles(25);
        // Step 1 - try distance = 50, straight line from c3
        bool turnDirReversed = false;
        while (true)
        {
          Coordinate c2 = FindCoordinateAtDistanceAndBearing(c1, extend, course);

          Angle c2c3 = turnDirReversed ? thetaCourse : invThetaCourse;
          // Step 2 - find next point
          Coordinate c4 = FindCoordinateAtDistanceAndBearing(c3, extend, c2c3);

          // Step 3 - calculate deltaLat/Lon for third line
          // Step 4 - calculate delta for line 1
          Coordinate intersect = FindIntersection(c1, c2, c3, c4);

          if (intersect.IsValid)
          {
            wasTurnDirReversed = turnDirReversed;
            return intersect;
          }
          else
          {
            extend.Feet *= 2;
            if (extend.Feet >= 729120)
              if (turnDirReversed)
              {
                break;
              }
              else
              {
                // Try it backwards
                turnDir = ArincDB.TurnDirection.E;
                turnDirReversed = true;
                extend = Distance.FromNauticalMiles(25);
              }
          }
        }
        // wasTurnDirReversed is only set when an intersection is found, so it is false here.
        Log.WarnLimited("FindIntersection() - failed to find Intersection: {0}, {1}, {2}, {3}, {4}, {5}", c1, course, c3, invThetaCourse, turnDir, wasTurnDirReversed);
        return Coordinate.Null;
      }

      /// <summary>
      /// Returns the signed heading change in whole degrees from prevCourse to nextCourse, positive
      /// for a right turn. The raw change is first normalized to (-180, 180], then a turn direction
      /// of L or R forces the long way round where needed. Example: 350 to 10 gives 20, right, and
      /// with L it becomes -340. 10 to 350 gives -20, and with R it becomes 340. A zero change
      /// counts as right, so under L it becomes -360.
      /// </summary>
      public static int FindTurnDeg(Angle prevCourse, Angle nextCourse, ArincDB.TurnDirection turnDir, out bool isRightTurn)
      {
        int c1 = prevCourse.Degrees360;
        int c3 = nextCourse.Degrees360;
        if (c3 < c1)
          c3 += 360;
        int theta = c3 - c1; // This is the heading change, normalized to 180 to -180.
        if (theta > 180)
          theta -= 360;

        isRightTurn = theta >= 0;
        if (turnDir == ArincDB.TurnDirection.L)
        {
          if (isRightTurn)
          {
            // We need to turn in the opposite dir
            isRightTurn = false;
            theta -= 360;
          }
        }
        else if (turnDir == ArincDB.TurnDirection.R)
        {
          if (!isRightTurn)
          {
            isRightTurn = true;
            theta += 360;
          }
        }
        else if (Math.Abs(theta) > 180)
        {
          theta += theta < -180 ? 360 : -360;
          isRightTurn = !isRightTurn;
        }

        return theta;
      }

      /// <summary>
      /// Boolean form of FindIntersection, with the same seam shift and exclusive bounds. A change
      /// to either test applies to both only if it is made in both places.
      /// </summary>
      public static bool HasIntersection(Coordinate v1, Coordinate v2, Coordinate vp1, Coordinate vp2)
      {
        // This uses different encoding from the larger RC.

        double lon1 = v1.Longitude.Radians;
        double lat1 = v1.Latitude.Radians;
        double lon2 = v2.Longitude.Radians;
        double lat2 = v2.Latitude.Radians;

        double lon3 = vp1.Longitude.Radians;
        double lat3 = vp1.Latitude.Radians;
        double lon4 = vp2.Longitude.Radians;
        double lat4 = vp2.Latitude.Radians;

        // Make myself PC compliant.
        // MAC Uses linux systems C normalization, whereas PC doesn't.
        if (lon1 > 0)
          lon1 -= Geo.TwoPi;
        if (lon2 > 0)
          lon2 -= Geo.TwoPi;
        if (lon3 > 0)
          lon3 -= Geo.TwoPi;
        if (lon4 > 0)
          lon4 -= Geo.TwoPi;

        double denominator, ua, ub;
        double xdV1, ydV1, xdV2, ydV2;

        xdV1 = lon2 - lon1;
        ydV1 = lat2 - lat1;
        xdV2 = lon4 - lon3;
        ydV2 = lat4 - lat3;

        denominator = xdV1 * ydV2 - ydV1 * xdV2;
        if (denominator != 0)
        {
          ua = ((lon4 - lon3) * (lat1 - lat3) -
                          (lat4 - lat3) * (lon1 - lon3)) / denominator;
          ub = ((lon2 - lon1) * (lat1 - lat3) - (lat2 - lat1) * (lon1 - lon3)) / denominator;
          if (ua > 0 && ua < 1 && ub > 0 && ub < 1)
          {
            return true;
          }
          else
          {
            return false;
          }
        }
        else
          return false;
      }

      public static string NiceDirection(Angle bearing, Coordinate startPoint, bool magnetic)
      {
        if (magnetic)
          bearing = ConvertTrueToMagnetic(bearing, startPoint);

        // Formats whole degrees as three digits with a degree sign, so 5 becomes 005°. With
        // magnetic set, the local variation is subtracted first.
        return bearing.Degrees360.ToString("000") + "°";
      }

      public static string NiceDirection2(Angle bearing, Coordinate startPoint, bool magnetic)
      {
        if (magnetic)
          bearing = ConvertTrueToMagnetic(bearing, startPoint);

        // When the low four bits of BaseUnits are clear, the angle is shown as whole degrees;
        // otherwise it is shown with two decimals from Degrees360D.
        if (bearing.BaseUnits == ((bearing.BaseUnits >> 4) << 4)) // if it rounds to even degrees
          return bearing.Degrees360.ToString("000") + "°";

        return bearing.Degrees360D.ToString("000.00") + "°";
      }

      /// <summary>
      /// Maps a bearing to a clock hour, each hour covering 30 degrees centered on it, after
      /// bringing the value into [0, 360]. Example: 100 gives 115 / 30 = 3.8, truncated to 3.
      /// Anything below 15, or from 345 up to 360, gives 12.
      /// </summary>
      public static string DegreesToClock(double degrees)
      {
        for (; degrees > 360; degrees -= 360) { }
        for (; degrees < 0; degrees += 360) { }

        int h = (int)((degrees + 15) / 30);
        if (h <= 0)
          h = 12;
        return h.ToString();
      }

      /// <summary>
      /// Eight 45-degree sectors, each centered on its compass point, applied after bringing the
      /// value into [0, 360]. The lower edge of each sector belongs to it, so 22.5 is NE, and
      /// anything from 337.5 through 360 falls through to N.
      /// </summary>
      public static string DegreesToCompass(double degrees)
      {
        for (; degrees > 360; degrees -= 360) { }
        for (; degrees < 0; degrees += 360) { }

        if (degrees < 22.5)
          return "N";
        if (degrees < 67.5)
          return "NE";
        if (degrees < 112.5)
          return "E";
        if (degrees < 157.5)
          return "SE";
        if (degrees < 202.5)
          return "S";
        if (degrees < 247.5)
          return "SW";
        if (degrees < 292.5)
          return "W";
        if (degrees < 337.5)
          return "NW";
        return "N";
      }

      /// <summary>
      /// Latitude and longitude are rounded to the nearest quarter degree, so every position in a
      /// cell shares one cache key and one value. On a miss, a new calculator is built from the
      /// coefficient file and asked for the declination at the current time for that cell, with an
      /// altitude argument of 30. The answer is rounded to a quarter degree and cached. If the file
      /// is missing, zero is returned and nothing is cached, so the next call tries again.
      /// </summary>
      public static Angle Variation(Coordinate point)
      {
        var latDeg = System.Math.Round(point.Latitude.Degrees * 4) / 4;
        var lonDeg = System.Math.Round(point.Longitude.Degrees * 4) / 4;

        var cacheKey = latDeg.ToString() + lonDeg.ToString();
        
        Geo.GeoMagVarCalculator calc = null;
        // result starts as zero, and the caller gets zero if the delegate leaves it unset.
        Angle result = Angle.Zero;


        Lock.Execute(variationCache, "Geo.Variation", () => {
          if (variationCache.ContainsKey(cacheKey))
          {
            result = Angle.FromDegrees(variationCache[cacheKey]);
            return;
          }
          if (string.IsNullOrEmpty(IGRF_Filename))
            IGRF_Filename = Constants.AssetsDir + "IGRF13.COF";
          calc = Geo.GeoMagVarCalculator.Create(IGRF_Filename);
          if (calc == null)
          {
            result = Angle.Zero;
          }
          else
          {
            double var = System.Math.Round(calc.GetDeclination(Time.Now, latDeg, lonDeg, 30) * 4) / 4;
            variationCache.Add(cacheKey, var);
            result = Angle.FromDegrees(var);
          }
          return;
        },300);
        return result;
      }

      #region GeoMagVarCalculator class
      /// <summary>
      /// Evaluates a spherical harmonic magnetic field model read from a coefficient file.
      /// Initialize indexes the file's model header lines. GetDeclination picks a model for the
      /// date and reads its coefficients with getshc into gh1 and gh2. It builds date-adjusted sets
      /// in gha and ghb with extrapsh or interpsh, sums the field with shval3 into x, y and z, and
      /// derives angles with dihf. All intermediate results pass between these methods through
      /// instance fields, so their call order matters.
      /// </summary>
      class GeoMagVarCalculator
      {
        private const double FT2KM = 3280.8398950131236;
        private const double RAD2DEG = 57.29577951308232;

        /*******************************************************
         * Preprocessor macro to specify using internal string *
         * data rather than reading from data file             *
         *******************************************************/
        private const int IEXT = 0;

        /*******************************************
         * Preprocessor definitions for array size *
         *******************************************/
        private const int RECL        =  81;
        private const int MAXINBUFF   =  95;
        private const int MAXREAD     =  93;
        private const int MAXMOD      =  30;
        private const int MAXDEG      =  13;
        /// <summary>
        /// Coefficients are stored from index 1 up to nmax*(nmax+2). With MAXDEG 13 that is 195,
        /// which fits MAXCOEFF 196 with index 0 unused.
        /// </summary>
        private const int MAXCOEFF    = 196;

        /*******************
         * Data structures *
         *******************/
        private double[] gh1 = new double[MAXCOEFF];
        /// <summary>
        /// gh1 receives the first coefficient set read by getshc and gh2 the second. The second set
        /// is either the secular-change columns of the same model or the main coefficients of the
        /// next model.
        /// </summary>
        private double[] gh2 = new double[MAXCOEFF];
        /// <summary>
        /// gha holds coefficients adjusted to the requested date and ghb to one year later. shval3
        /// case 3 reads gha and case 4 reads ghb.
        /// </summary>
        private double[] gha = new double[MAXCOEFF];
        private double[] ghb = new double[MAXCOEFF];
        private int[] max1 = new int[MAXMOD];
        private int[] max2 = new int[MAXMOD];
        private int[] max3 = new int[MAXMOD];
        /// <summary>
        /// File offset of the line after each model header, where that model's coefficients start.
        /// </summary>
        private long[] irec_pos = new long[MAXMOD];
        private char[] mdfile = new char[256];
        private byte[] inbuff = new byte[MAXINBUFF];

        /************************************
         * Global variables for calculation *
         ************************************/
        private double d, f, h, i;
        /// <summary>
        /// Results for the date plus one year. d and dtemp together give the yearly change in
        /// declination.
        /// </summary>
        private double dtemp, ftemp, htemp, itemp;
        /// <summary>
        /// Field components for the requested date, rotated back to the geodetic frame at the end
        /// of shval3.
        /// </summary>
        private double x, y, z;
        private double xtemp, ytemp, ztemp;
        private int nmodel;
        private int nmax;
        private string[] modelnames = new string[MAXMOD];
        private char[,] args = new char[7,MAXREAD];
        private double[] epoch = new double[MAXMOD];
        private double[] yrmin = new double[MAXMOD];
        private double[] yrmax = new double[MAXMOD];
        /// <summary>
        /// Overall year range across all models, widened as Initialize reads each header.
        /// </summary>
        private double minyr = Double.MaxValue;
        private double maxyr = Double.MinValue;
        private char[] coord_fname = new char[256];
        private char[] out_fname = new char[256];
        private double[] altmin = new double[MAXMOD];
        private double[] altmax = new double[MAXMOD];
        private double minalt;
        private double maxalt;
        private int fileline;
        private CultureInfo cinfo;
        private Stream model;

        /// <summary>
        /// Splits on splitChar while skipping empty pieces, so runs of spaces act as one separator:
        /// "  a  b" gives [a, b]. The list is cleared first, so callers can reuse one list.
        /// </summary>
        private static void SplitString(char splitChar, string text, List<String> list)
        {
          list.Clear();
          int startIndex = 0;
          string str;
          for(int i=0; i<text.Length; i++)
          {
            if (text[i] == splitChar)
            {
              int l = i - startIndex;
              if (l > 0)
              {
                str = text.Substring(startIndex, l);
                list.Add(str);
              }

              startIndex = i + 1;
            }
          }

          if (startIndex < text.Length)
          {
            str = text.Substring(startIndex);
            list.Add(str);
          }
        }

        public static GeoMagVarCalculator Create(string IGRFFilename)
        {
          // Returns null when the file does not exist. Otherwise the header pass runs, and
          // failures inside it are logged rather than thrown.
          if (!Utilities.Paths.FileExists(IGRFFilename))
          {
            Log.ErrorLimited("GeoMagVarCalculator.Create() - file not found: {0}", IGRFFilename);
            return null;
          }
          GeoMagVarCalculator calc = new GeoMagVarCalculator();
          calc.Initialize(IGRFFilename);
          return calc;
        }

        /// <summary>
        /// Reads the file line by line and treats lines that begin with three spaces as model
        /// headers. For each header it records the byte offset of the next line, assuming every
        /// line ends with a two-character line ending. It then parses the name, epoch, three degree
        /// limits, year range and altitude range by position among the space-split fields. nmodel
        /// ends as the number of headers read, or 0 when there are none.
        /// </summary>
        private void Initialize(string IGRFFilename)
        {
          int n = -1;

          try
          {
            model = new FileStream(IGRFFilename, FileMode.Open, FileAccess.Read);
          
            StreamReader reader = new StreamReader(model);

            cinfo = CurrentState.Culture;
            // The decimal separator is set to '.' so the file's decimal numbers parse.
            cinfo.NumberFormat.NumberDecimalSeparator = ".";

            fileline = 0;
            int fp = 0;

            List<String> splits = new List<String>();

            while (!reader.EndOfStream)
            {
              string line = reader.ReadLine();
              fp += line.Length + 2;
              if (line.Length != 80)
              {
                reader.Close();
                Log.Error("MagVarCalc.Init() - Corrupt record in file {0} on line {1}, {2}", mdfile, fileline, CurrentState.PersistentState.CurrentLocation);
              }

              if (line.StartsWith("   "))
              {
                n++;
                if (n > MAXMOD)
                {
                  reader.Close();
                  Log.Error("MagVarCalc.Init() - too many models in file {0} on line {1}, {2}", mdfile, fileline, CurrentState.PersistentState.CurrentLocation);
                }

                irec_pos[n] = fp;
                SplitString(' ', line, splits);
                modelnames[n] = splits[0];
                epoch[n] = double.Parse(splits[1], cinfo);
                max1[n] = int.Parse(splits[2], cinfo);
                max2[n] = int.Parse(splits[3], cinfo);
                max3[n] = int.Parse(splits[4], cinfo);
                yrmin[n] = double.Parse(splits[5], cinfo);
                yrmax[n] = double.Parse(splits[6], cinfo);
                altmin[n] = double.Parse(splits[7], cinfo);
                altmax[n] = double.Parse(splits[8], cinfo);

                if (n == 0)
                {
                  minyr = yrmin[0];
                  maxyr = yrmax[0];
                }
                else
                {
                  if (yrmin[n] < minyr)
                    minyr = yrmin[n];
                  if (yrmax[n] > maxyr)
                    maxyr = yrmax[n];
                }
              }
            } // while
          }
          catch (Exception ex)
          {
            Log.Error("GeoMagVarCalculator.Initialize() - failed with exception: {0}", ex);
          }

          nmodel = n + 1;
        }

        /// <summary>
        /// Returns declination in degrees, or NaN near the poles or when the horizontal field is
        /// tiny. The decimal year from julday selects the first model whose end year exceeds the
        /// date, or the last model for dates after it. A model with no secular-change degree (max2
        /// zero) is interpolated toward the next model. Otherwise its main coefficients are
        /// extrapolated from the epoch with the secular terms. Both the date and one year later are
        /// evaluated.
        /// </summary>
        public double GetDeclination(DateTime date, double latitude, double longitude, double alt)
        {
          int extend = 0;
          int error, n;
          double decimal_date, decl;
          double minaltmin = 99999;
          double maxaltmax = 99999;

          decimal_date = julday(date.Month, date.Day, date.Year);
          n = 0;
          // Example: with models ending at 2020 and 2025 and a date of 2021.5, n stops at the
          // second model.
          while (n < nmodel)
          {
            if (decimal_date < yrmax[n])
              break;
            n++;
          }

          if (n == nmodel) /* after last model */
            n--;
          minalt = altmin[n] * 1000;
          maxalt = altmax[n] * 1000;
          // The altitude argument is scaled by 0.001 before being passed to shval3 as elevation.
          alt = alt * 0.001;

          if (max2[n] == 0)
          {
            /***********************************
            * it is an old style static model *
            ***********************************/
            getshc(model, 1, irec_pos[n], max1[n], 1);
            getshc(model, 1, irec_pos[n + 1], max1[n + 1], 2);

            nmax = interpsh(decimal_date, yrmin[n], max1[n], yrmin[n + 1], max1[n + 1], 3);
            nmax = interpsh(decimal_date + 1, yrmin[n], max1[n], yrmin[n + 1], max1[n + 1], 4);
          }
          else
          {
            /*************************
            * its a variable model  *
            *************************/
            getshc(model, 1, irec_pos[n], max1[n], 1);
            getshc(model, 0, irec_pos[n], max2[n], 2);

            nmax = extrapsh(decimal_date, epoch[n], max1[n], max2[n], 3);
            nmax = extrapsh(decimal_date + 1, epoch[n], max1[n], max2[n], 4);
          }

          error = shval3(1, latitude, longitude, alt, nmax, 3, 0, 0, 0, 0);
          error = dihf(3);
          error = shval3(1, latitude, longitude, alt, nmax, 4, 0, 0, 0, 0);
          error = dihf(4);

          decl = (dtemp - d) * RAD2DEG;
          if (decl > 180)
            decl -= 360;
          if (decl <= -180)
            decl += 360;
          decl *= 60;

          // Only d is returned, so this conversion to degrees sets the result. A horizontal
          // intensity under 100, or a latitude within 0.001 degrees of a pole, still replaces it
          // with NaN below.
          d *= RAD2DEG;
          i *= RAD2DEG;

          if (h < 100) /* poles */
          {
            d = Double.NaN;
            decl = Double.NaN;
          }

          if (h < 1000)
          {
            extend = 1;
            if (h < maxaltmax)
              maxaltmax = h;
          }
          else if ((h < 5000) && (extend == 0))
          {
            if (h < minaltmin)
              minaltmin = h;
          }

          if ((90 - Math.Abs(latitude)) <= 0.001) /* handle poles */
          {
            x = Double.NaN;
            y = Double.NaN;
            d = Double.NaN;
            decl = Double.NaN;
            extend = 0;
          }
          return d;
        }

        /// <summary>
        /// Reads a block of coefficient rows starting at file offset strec, one row per degree m
        /// from 1 to nmax_of_gh and order ii from 0 to m. iflag 1 takes the main g and h columns;
        /// otherwise it takes the secular-change columns. Each g is stored next, followed by h when
        /// the order is nonzero, from index 1 of gh1 or gh2. For degree 1 that puts g(1,0) at 1,
        /// g(1,1) at 2 and h(1,1) at 3. A row whose degree and order do not match the loop returns
        /// -2 at once.
        /// </summary>
        private int getshc(Stream fs, int iflag, long strec, int nmax_of_gh, int gh)
        {
          byte[] inbuff = new byte[MAXINBUFF];
          char[] irat = new char[9];
          int ii, m, l;
          int ios = 0, id1 = 0, id2 = 0;
          double g, h;

          l = 0;
          id2 = 0;

          // The shared stream is repositioned and a new reader wrapped around it, because each
          // call reads a different model block.
          fs.Seek(strec, SeekOrigin.Begin);
          StreamReader reader = new StreamReader(fs);
          List<String> splits = new List<String>();

          for (m = 1; m <= nmax_of_gh; ++m)
          {
            for (ii = 0; ii <= m; ++ii)
            {
              if (iflag == 1)
              {
                string line = reader.ReadLine();
                if (String.IsNullOrEmpty(line))
                  continue;
                SplitString(' ', line, splits);
                id1 = int.Parse(splits[0], cinfo);
                id2 = int.Parse(splits[1], cinfo);
                g = double.Parse(splits[2], cinfo);
                h = double.Parse(splits[3], cinfo);
                irat = splits[6].ToCharArray();
                int ifrom = int.Parse(splits[7], cinfo);
              }
              else
              {
                string line = reader.ReadLine();
                SplitString(' ', line, splits);
                id1 = int.Parse(splits[0], cinfo);
                id2 = int.Parse(splits[1], cinfo);
                g = double.Parse(splits[4], cinfo);
                h = double.Parse(splits[5], cinfo);
                irat = splits[6].ToCharArray();
                int ifrom = int.Parse(splits[7], cinfo);
              }
              if (m != id1 || ii != id2)
              {
                ios = -2;
                return ios;
              }

              l = l + 1;
              switch (gh)
              {
                case 1:
                  gh1[l] = g;
                  break;
                case 2:
                  gh2[l] = g;
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine getshc");
                  break;
              }

              if (id2 != 0)
              {
                l = l + 1;
                switch (gh)
                {
                  case 1:
                    gh1[l] = h;
                    break;
                  case 2:
                    gh2[l] = h;
                    break;
                  default:
                    System.Console.WriteLine("Error in subroutine getshc");
                    break;
                }
              } 
            } 
          } 
          return ios;
        } /* GETSHC */

        /// <summary>
        /// Converts a date to a decimal year: the day of the year over the year's length. Example:
        /// 1 March 2020 is 59 + 1 days plus 1 leap day, so day 61, giving 2020 + 61/366 ≈ 2020.167.
        /// 31 December of a common year gives year + 1.0.
        /// </summary>
        private double julday(int month, int day, int year)
        {
          int a;

          int[] mon = new int[] { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };

          /**********************************************
          * determine if year is a leap year *
          **********************************************/
          if ((((year % 4) == 0) && ((year % 100) != 0)) || ((year % 400) == 0))
            a = 1;
          else
            a = 0;

          int md = mon[month - 1] + day;
          if (month > 2)
            md += a;

          return year + (md / (365.0 + a));
        }

        private double degrees_to_decimal(int degrees, int minutes, int seconds)
        {
          double dec;
          double fminutes;
          double fseconds;

          fminutes = ((double)minutes / 60.0);
          fseconds = ((double)seconds / 3600.0);
          dec = Math.Abs(fseconds) + Math.Abs(fminutes) + Math.Abs(degrees);

          if (degrees < 0)
            dec = 0 - dec;
          else if (degrees == 0)
          {
            if (fminutes < 0)
              dec = 0 - dec;
            else if ((fminutes == 0) && (fseconds < 0))
              dec = 0 - dec;
          }
          return dec;
        }

        /// <summary>
        /// Builds the coefficients for date as main plus (date - epoch) times secular change. Terms
        /// common to both sets, up to k = smaller degree × (smaller degree + 2), are combined this
        /// way. Terms only in the main set are copied, and terms only in the secular set are just
        /// the scaled change. Returns the larger degree. Example: degrees 13 and 8 give k = 80, and
        /// indices 81 to 195 are copied.
        /// </summary>
        private int extrapsh(double date, double dte1, int nmax1, int nmax2, int gh)
        {
          int nmax;
          int k, l;
          double factor;

          factor = date - dte1;
          if (nmax1 == nmax2)
          {
            k = nmax1 * (nmax1 + 2);
            nmax = nmax1;
          }
          else
          {
            if (nmax1 > nmax2)
            {
              k = nmax2 * (nmax2 + 2);
              l = nmax1 * (nmax1 + 2);
              switch (gh)
              {
                case 3:
                  for (int ii = k + 1; ii <= l; ii++)
                    gha[ii] = gh1[ii];
                  break;
                case 4:
                  for (int ii = k + 1; ii <= l; ii++)
                    ghb[ii] = gh1[ii];
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine extrapsh");
                  break;
              }
              nmax = nmax1;
            }
            else
            {
              k = nmax1 * (nmax1 + 2);
              l = nmax2 * (nmax2 + 2);
              switch (gh)
              {
                case 3:
                  for (int ii = k + 1; ii <= l; ii++)
                    gha[ii] = factor * gh2[ii];
                  break;
                case 4:
                  for (int ii = k + 1; ii <= l; ii++)
                    ghb[ii] = factor * gh2[ii];
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine extrapsh");
                  break;
              }
              nmax = nmax2;
            }
          }
          switch (gh)
          {
            case 3:
              for (int ii = 1; ii <= k; ii++)
                gha[ii] = gh1[ii] + factor * gh2[ii];
              break;
            case 4:
              for (int ii = 1; ii <= k; ii++)
                ghb[ii] = gh1[ii] + factor * gh2[ii];
              break;
            default:
              System.Console.WriteLine("Error in subroutine extrapsh");
              break;
          }
          return nmax;
        } /* EXTRAPSH */

        /// <summary>
        /// Linearly interpolates between two models, where factor is the fraction of the way from
        /// dte1 to dte2 (0.5 halfway). Terms present only in the first model shrink toward zero,
        /// terms only in the second grow from zero, and the common terms mix both. Returns the
        /// larger degree.
        /// </summary>
        private int interpsh(double date, double dte1, int nmax1, double dte2, int nmax2, int gh)
        {
          int nmax;
          int k, l;
          double factor;

          factor = (date - dte1) / (dte2 - dte1);
          if (nmax1 == nmax2)
          {
            k = nmax1 * (nmax1 + 2);
            nmax = nmax1;
          }
          else
          {
            if (nmax1 > nmax2)
            {
              k = nmax2 * (nmax2 + 2);
              l = nmax1 * (nmax1 + 2);
              switch (gh)
              {
                case 3:
                  for (int ii = k + 1; ii<= l; ii++)
                    gha[ii] = gh1[ii] + factor * (-gh1[ii]);
                  break;
                case 4:
                  for (int ii = k + 1; ii <= l; ii++)
                    ghb[ii] = gh1[ii] + factor * (-gh1[ii]);
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine extrapsh");
                  break;
              }
              nmax = nmax1;
            }
            else
            {
              k = nmax1 * (nmax1 + 2);
              l = nmax2 * (nmax2 + 2);
              switch (gh)
              {
                case 3:
                  for (int ii = k + 1; ii <= l; ii++)
                    gha[ii] = factor * gh2[ii];
                  break;
                case 4:
                  for (int ii = k + 1; ii <= l; ii++)
                    ghb[ii] = factor * gh2[ii];
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine extrapsh");
                  break;
              }
              nmax = nmax2;
            }
          }
          switch (gh)
          {
            case 3:
              for (int ii = 1; ii <= k; ii++)
                gha[ii] = gh1[ii] + factor * (gh2[ii] - gh1[ii]);
              break;
            case 4:
              for (int ii = 1; ii <= k; ii++)
                ghb[ii] = gh1[ii] + factor * (gh2[ii] - gh1[ii]);
              break;
            default:
              System.Console.WriteLine("Error in subroutine extrapsh");
              break;
          }
          return nmax;
        } /* INTERPSH */

        /// <summary>
        /// Sums the field at geodetic latitude flat and longitude flon in degrees, at elevation
        /// elev, for coefficient set gh: 3 reads gha into x, y, z and 4 reads ghb into the temp
        /// fields. The position is converted to geocentric terms using the squared ellipsoid axes,
        /// and the Legendre terms are built by recursion in the order (1,0), (1,1), (2,0), (2,1)
        /// and so on. The result is rotated back to the geodetic frame. This class only passes iext
        /// 0, so the external-field block is skipped.
        /// </summary>
        private int shval3(int igdgc, double flat, double flon, double elev, int nmax, int gh, int iext, double ext1, double ext2, double ext3)
        {
          double earths_radius = 6371.2;
          double dtr = 0.01745329;
          double slat, clat, ratio;
          double aa, bb, cc, dd;
          double sd, cd, r;
          double a2;  /* WGS-84 semi-major ellipse constant squared (km^2) */
          double b2;  /* WGS-84 semi-minor ellipse constant squared (km^2) */
          double rr = 0, fm = 0, fn = 0;
          double argument;
          double[] sl = new double[MAXDEG + 1];
          double[] cl = new double[MAXDEG + 1];
          double[] p = new double[119];
          double[] q = new double[119];
          int ii, j, k, l, m, n, npq;
          int ios = 0;

          a2 = 40680631.59;
          b2 = 40408299.98;

          argument = flat * dtr;
          slat = Math.Sin(argument);

          /*****************************
          * avoid blowing up at poles *
          *****************************/
          if ((90.0 - flat) < 0.001)
            aa = 89.999; /*  300 ft from North pole  */
          else if ((90.0 + flat) < 0.001)
            aa = -89.999; /*  300 ft from South pole  */
          else
            aa = flat;

          argument = aa * dtr;
          clat = Math.Cos(argument);

          argument = flon * dtr;
          sl[1] = Math.Sin(argument);
          cl[1] = Math.Cos(argument);

          /*******************************
          * initialise recursion values *
          *******************************/
          switch (gh)
          {
            case 3:
              x = 0.0;
              y = 0.0;
              z = 0.0;
              break;
            case 4:
              xtemp = 0.0;
              ytemp = 0.0;
              ztemp = 0.0;
              break;
            default:
              System.Console.WriteLine("Error in subroutine shval3");
              break;
          }

          sd = 0.0;
          cd = 1.0;
          l = 1;
          n = 0;
          m = 1;
          // Number of (degree, order) terms: nmax 13 gives 13·16/2 = 104, within the 119-entry p
          // and q arrays.
          npq = nmax * (nmax + 3) / 2;

          /*********************************************
          * convert from geodetic to geocentric terms *
          *********************************************/
          aa = a2 * clat * clat;
          bb = b2 * slat * slat;
          cc = aa + bb;
          argument = cc;
          dd = Math.Sqrt(argument);
          argument = elev * (elev + 2.0 * dd) + (a2 * aa + b2 * bb) / cc;
          r = Math.Sqrt(argument);
          cd = (elev + dd) / r;
          sd = (a2 - b2) / dd * slat * clat / r;
          aa = slat;
          slat = slat * cd - clat * sd;
          clat = clat * cd + aa * sd;

          ratio = earths_radius / r;
          argument = 3.0;
          aa = Math.Sqrt(argument);
          // Seeds for the first four terms. From k = 5 on, the recursion below fills p and q.
          p[1] = 2.0 * slat;
          p[2] = 2.0 * clat;
          p[3] = 4.5 * slat * slat - 1.5;
          p[4] = 3.0 * aa * clat * slat;
          q[1] = -clat;
          q[2] = slat;
          q[3] = -3.0 * clat * slat;
          q[4] = aa * (slat * slat - clat * clat);

          /*********************************
          * sum over legendre polynomials *
          *********************************/
          for (k = 1; k <= npq; ++k)
          {
            // When the order passes the degree, the next degree starts at order 0, and its radius
            // factor (earth radius / r)^(n+2) is computed once.
            if (n < m)
            {
              m = 0;
              n = n + 1;
              rr = Math.Pow(ratio, n + 2);
              fn = n;
            }
            fm = m;

            /*******************
            * not on the pole *
            *******************/
            if (k >= 5)
            {
              if (m == n)
              {
                argument = 1.0 - 0.5 / fm;
                aa = Math.Sqrt(argument);
                j = k - n - 1;
                p[k] = (1.0 + 1.0 / fm) * aa * clat * p[j];
                q[k] = aa * (clat * q[j] + slat / fm * p[j]);
                // The sine and cosine of m·lon are built with the angle-addition rule from the m-1
                // values.
                sl[m] = sl[m - 1] * cl[1] + cl[m - 1] * sl[1];
                cl[m] = cl[m - 1] * cl[1] - sl[m - 1] * sl[1];
              }
              else
              {
                argument = fn * fn - fm * fm;
                aa = Math.Sqrt(argument);
                argument = (fn - 1.0) * (fn - 1.0) - fm * fm;
                bb = Math.Sqrt(argument) / aa;
                cc = (2.0 * fn - 1.0) / aa;
                ii = k - n;
                j = k - 2 * n + 1;
                p[k] = (fn + 1.0) * (cc * slat / fn * p[ii] - bb / (fn - 1.0) * p[j]);
                q[k] = cc * (slat * q[ii] - clat / fn * p[ii]) - bb * q[j];
              }
            }

            switch (gh)
            {
              case 3:
                aa = rr * gha[l];
                break;
              case 4:
                aa = rr * ghb[l];
                break;
              default:
                System.Console.WriteLine("Error in subroutine shval3");
                break;
            }

            // Order 0 uses one coefficient (g) and advances l by one. Other orders use g and h and
            // advance l by two, matching the layout getshc writes.
            if (m == 0)
            {
              switch (gh)
              {
                case 3:
                  x = x + aa * q[k];
                  z = z - aa * p[k];
                  break;
                case 4:
                  xtemp = xtemp + aa * q[k];
                  ztemp = ztemp - aa * p[k];
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine shval3");
                  break;
              }
              l = l + 1;
            }
            else
            {
              switch (gh)
              {
                case 3:
                  // When the cosine of latitude is not positive, the east term uses the q form
                  // instead of dividing by that cosine.
                  bb = rr * gha[l + 1];
                  cc = aa * cl[m] + bb * sl[m];
                  x = x + cc * q[k];
                  z = z - cc * p[k];
                  if (clat > 0)
                    y = y + (aa * sl[m] - bb * cl[m]) * fm * p[k] / ((fn + 1.0) * clat);
                  else
                    y = y + (aa * sl[m] - bb * cl[m]) * q[k] * slat;
                  l = l + 2;
                  break;
                case 4:
                  bb = rr * ghb[l + 1];
                  cc = aa * cl[m] + bb * sl[m];
                  xtemp = xtemp + cc * q[k];
                  ztemp = ztemp - cc * p[k];
                  if (clat > 0)
                    ytemp = ytemp + (aa * sl[m] - bb * cl[m]) * fm * p[k] / ((fn + 1.0) * clat);
                  else
                    ytemp = ytemp + (aa * sl[m] - bb * cl[m]) * q[k] * slat;
                  l = l + 2;
                  break;
                default:
                  System.Console.WriteLine("Error in subroutine shval3");
                  break;
              }
            }
            m = m + 1;
          }

          /*******************************************
          * correction to WGS-84 Use at Your Own Risk*
          *******************************************/
          if (iext != 0)
          {
            aa = ext2 * cl[1] + ext3 * sl[1];
            switch (gh)
            {
              case 3:
                x = x - ext1 * clat + aa * slat;
                y = y + ext2 * sl[1] - ext3 * cl[1];
                z = z + ext1 * slat + aa * clat;
                break;
              case 4:
                xtemp = xtemp - ext1 * clat + aa * slat;
                ytemp = ytemp + ext2 * sl[1] - ext3 * cl[1];
                ztemp = ztemp + ext1 * slat + aa * clat;
                break;
              default:
                System.Console.WriteLine("Error in subroutine shval3");
                break;
            }
          }

          switch (gh)
          {
            case 3:
              aa = x;
              x = x * cd + z * sd;
              z = z * cd - aa * sd;
              break;
            case 4:
              aa = xtemp;
              xtemp = xtemp * cd + ztemp * sd;
              ztemp = ztemp * cd - aa * sd;
              break;
            default:
              System.Console.WriteLine("Error in subroutine shval3");
              break;
          }

          return ios;
        } /* SHVAL3 */


        /// <summary>
        /// Derives, from x, y, z (gh 3) or their temp versions (gh 4), the horizontal intensity h,
        /// the total f, the inclination i = atan2(z, h) and the declination d. d uses the
        /// half-angle form 2·atan2(y, h + x), which equals atan2(y, x). Example: x = 1, y = 1 gives
        /// h ≈ 1.414 and d = 2·atan2(1, 2.414) ≈ π/4. When h + x is near zero, d is set to π. A
        /// field below the minimum leaves NaN. Each loop runs once.
        /// </summary>
        private int dihf(int gh)
        {
          int ans = gh;
          double minDenominator = 0.0001;
          int loop;
          double gn, fn, bb;

          switch (gh)
          {
            case 3:

              for (loop = 1; loop <= 1; loop++)
              {
                gn = x * x + y * y;
                fn = gn;
                h = Math.Sqrt(fn);
                gn = gn + z * z;
                f = Math.Sqrt(gn);

                if (f < minDenominator)
                {
                  d = Double.NaN;
                  i = Double.NaN;
                }
                else
                {
                  gn = z;
                  bb = h;
                  i = Math.Atan2(gn, bb);
                  if (h < minDenominator)
                  {
                    d = Double.NaN;
                  }
                  else
                  {
                    fn = h + x;
                    if (fn < minDenominator)
                    {
                      d = Math.PI;
                    }
                    else
                    {
                      gn = y;
                      bb = fn;
                      d = 2.0 * Math.Atan2(gn, bb);
                    }
                  }
                }
              }
              break;
            case 4:
              for (loop = 1; loop <= 1; loop++)
              {
                gn = xtemp * xtemp + ytemp * ytemp;
                fn = gn;
                htemp = Math.Sqrt(fn);
                gn = gn + ztemp * ztemp;
                ftemp = Math.Sqrt(gn);

                if (ftemp < minDenominator)
                {
                  dtemp = Double.NaN;
                  itemp = Double.NaN;
                }
                else
                {
                  gn = ztemp;
                  bb = htemp;
                  itemp = Math.Atan2(gn, bb);
                  if (htemp < minDenominator)
                  {
                    dtemp = Double.NaN;
                  }
                  else
                  {
                    fn = htemp + xtemp;
                    if (fn < minDenominator)
                    {
                      dtemp = Math.PI;
                    }
                    else
                    {
                      gn = ytemp;
                      bb = fn;
                      dtemp = 2.0 * Math.Atan2(gn, bb);
                    }
                  }
                }
              }
              break;
            default:
              System.Console.WriteLine("Error in subroutine dihf");
              break;
          }

          return ans;
        } /* DIHF */
      }
      #endregion GeoMagVarCalculator class
      ////////////////////////////////////////////////////////////////////////////
    }
  }
}
