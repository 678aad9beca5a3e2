/*
 * Pairs a Distance with an Angle bearing, either given directly or computed from two Coordinate
 * points by Utilities.Geo.FindDistanceCourse, which fills both fields through out parameters. Null
 * and validity come from the distance alone.
 */
namespace lorriRo
{
   public struct DistanceBearing
   {
      public static bool MagneticBearings = false;
      Angle       _bearing;
      Distance    _distance;
      public Angle    Bearing  {get {return _bearing;}}
      public Distance Distance {get {return _distance;}}

      /// <summary>
      /// A pair holding Distance.Null counts as null whatever its bearing.
      /// </summary>
      public bool IsNull {get {return _distance.IsNull;}}
      public bool IsValid {get {return _distance.IsValid;}}

      //=============================================================================================
      public DistanceBearing(Coordinate fromPoint, Coordinate toPoint)
      {
         Utilities.Geo.FindDistanceCourse(fromPoint, toPoint, out _distance, out _bearing);
      }
      //=============================================================================================
      public override string ToString()
      {
         return _distance.ToString() + " @ " + _bearing.ToString();
      }

      //=============================================================================================
      public DistanceBearing(Distance dist, Angle bearing)
      {
         _distance  = dist;
         _bearing   = bearing;
      }

      /// <summary>
      /// Built from Distance.Null and Angle.Null, so IsNull is true for it.
      /// </summary>
      static public DistanceBearing Null = new DistanceBearing(Distance.Null, Angle.Null);
   }
}
