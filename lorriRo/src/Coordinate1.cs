/*
 * Stores a latitude or longitude as a signed 32-bit count of base units. One arc minute is 2^15
 * units, so a full circle is 707,788,800 units and fits in an int. Factory methods turn degrees,
 * minutes, DMS, radians and Distance values into units. Most of them go through FromBaseUnits,
 * which folds the value into [-180, +180) degrees; the _DontNormalize variants and the
 * Distance-based factories keep the raw count. Properties read the count back as degrees, minutes
 * or radians. Operators work on raw counts without re-normalizing, so callers use Normalize or the
 * shift pair to bring results back into range.
 */
using System;
using System.Xml.Serialization;
using static lorriRo.MathUtil;
using lorriRo.Core;


namespace lorriRo
{
   /// <summary>
   /// Represents a signed value which orthogonal to 'Distance. Used for Latitude and Longitude.
   /// </summary>
   [Serializable]
   public struct Coordinate1
   {
      #region Conversion Constants
      //================================================================================================
      // Size Constants
      public const double RadiansPerDegree           = Math.PI / 180;
      public const double DegreesPerRadian           = 360 / (Math.PI * 2);

      /// <summary>
      /// One degree is 60 minutes of 32,768 units each: 60 * 32,768 = 1,966,080.
      /// </summary>
      public const int    BaseUnitsPerDegree         = 1966080; 
      /// <summary>
      /// Works out to exactly 1 / 1,966,080. It refers to BaseUnitsPer360Degrees, which is declared
      /// further down; that is legal for constants.
      /// </summary>
      public const double DegreesPerBaseUnit         = 360.0/BaseUnitsPer360Degrees;

      /// <summary>
      /// 180 * 1,966,080. The full circle, 707,788,800, is well below Int32.MaxValue
      /// (2,147,483,647), so a normalized value and its 360-degree shifts fit in an int.
      /// </summary>
      public const int    BaseUnitsPer180Degrees     = 353894400;
      public const int    BaseUnitsPer360Degrees     = BaseUnitsPer180Degrees * 2;
      //================================================================================================
      // Bit-shifting Constants
      public const int    BaseUnitBitShiftsToMinute  = 15;
      /// <summary>
      /// Because one arc minute is 2^15 units, BaseUnits &gt;&gt; 15 gives whole minutes, rounded
      /// toward negative infinity; the half-minute below is 16,384 units.
      /// </summary>
      public const int    BaseUnitsPerMinute         = 1 << BaseUnitBitShiftsToMinute;
      public const int    BaseUnitsPerHalfMinute     = 1 << (BaseUnitBitShiftsToMinute - 1);
      //================================================================================================
      /// <summary>The raw base unit value of the coordinate.</summary>
      public int BaseUnits;   
      //================================================================================================
      public const double MinutesPerBaseUnit        = 1.0 / BaseUnitsPerMinute;

      /// <summary>
      /// Adding 0.5 before the int cast rounds to the nearest unit, giving about 112.6 million
      /// units per radian; RadiansPerBaseUnit is the reciprocal of this rounded value.
      /// </summary>
      public const int    BaseUnitsPerRadian        = (int)(BaseUnitsPer360Degrees / (Math.PI * 2) + 0.5);
      public const double RadiansPerBaseUnit        = 1.0 / BaseUnitsPerRadian;
      
      public const int    BaseUnitsPer90Degrees     = BaseUnitsPer360Degrees / 4;

      /// <summary>
      /// Bounds used by FromBaseUnits, Normalize and the shortest-difference methods. FromBaseUnits
      /// treats the upper bound as exclusive, while Normalize treats it as inclusive.
      /// </summary>
      public const int    MaxValue_NormalizedBaseUnits = BaseUnitsPer180Degrees;
      public const int    MinValue_NormalizedBaseUnits = -BaseUnitsPer180Degrees;
      //================================================================================================
      public const int    RadiusOfEarthInMeters = 6378100;
      /// <summary>
      /// Adding 0.5 before the int cast rounds to the nearest foot.
      /// </summary>
      public const int    RadiusOfEarthInFeet   = (int)(RadiusOfEarthInMeters * Distance.FeetPerMeter + 0.5);
      //================================================================================================
      // Coordinate -> Distance Conversion Constants
      // - Assumes Earh is perfect sphere w/ radius of 20,925,525 ft
      // - Distance between latitude degrees is the same throughout the Earth
      // - Radiis of the lines of longitude decreases with increasing latitude.
      public const int    FeetPerDegreeLatitude = (int)(RadiusOfEarthInFeet * 2 * Math.PI / 360 + 0.5);

      /// <summary>
      /// The FromDistance* factories use this as units per 2,048 feet. They apply it per 1,024-foot
      /// block and halve the product.
      /// </summary>
      public const int    BaseUnitsPer2KFootLatitude = 11025;

      /// <summary>
      /// 32K units is one minute (1 &lt;&lt; 15), and FeetPerDegreeLatitude / 60 is about 6,087,
      /// the feet in one minute of latitude.
      /// </summary>
      public const int    FeetPer32KBaseUnits = 6087;

      /// <summary>
      /// 32,768 squared, which is 2^30, held as a double; MinutesPerBaseUnitSq is its reciprocal.
      /// </summary>
      public const double BaseUnitsPerMinuteSq = 1073741824;
      public const double MinutesPerBaseUnitSq = 1.0/BaseUnitsPerMinuteSq;
      //================================================================================================
      public const int    BaseUnitsPersSecond = BaseUnitsPerMinute / 60;

      public const int    BaseUnitsPerQuarterMinute = 1 << (BaseUnitBitShiftsToMinute - 2);

      /// <summary>
      /// Close to BaseUnitsPerMinute / Distance.FeetPerNauticalMile (32,768 / 6,076.115 ≈ 5.393).
      /// </summary>
      public const double BaseUnitsPerFoot   = 5.392919218525256;
      //================================================================================================
      public const int    BaseUnitBitShiftsToApproxRadians  = 27;
      /// <summary>
      /// A count shifted right by 27 gives blocks of 2^27 units. Multiplying that block count by
      /// this factor (2^27 / BaseUnitsPerRadian, about 1.19) gives approximate radians.
      /// </summary>
      public const double RadianConversionFactorAfterBitShift = 
         (1UL << BaseUnitBitShiftsToApproxRadians) / (double)BaseUnitsPerRadian;
      #endregion

      /// <summary>
      /// Whole signed angle, not a component: e.g. -20,643,840 units read as -10.5 degrees.
      /// </summary>
      public double Degrees { get { return BaseUnits * DegreesPerBaseUnit; } }

      //=============================================================================================
      #region Constructor
      //=============================================================================================
      /// <summary>Create a coordinate object from base units</summary>
      /// <param name="baseUnits">Units</param>
      private Coordinate1(int baseUnits)
      {
         // Stores the count as given. The private constructor never normalizes, so public callers
         // choose between FromBaseUnits and FromBaseUnits_DontNormalize.
         BaseUnits = baseUnits;
      }

      //=============================================================================================
      /// <summary>Create a coordinate object from base units</summary>
      /// <param name="baseUnits">Units</param>
      static public Coordinate1 FromBaseUnits(int baseUnits)
      {
         // Values at or above +180 degrees are folded down, so +180 itself becomes -180 and the
         // result lies in [-180, +180) degrees.
         while (baseUnits >= MaxValue_NormalizedBaseUnits)
         {
            // Below three half-circles, one 360-degree subtraction suffices. For example, 200
            // degrees (393,216,000) becomes -314,572,800, which is -160 degrees.
            if (baseUnits < 3 * MaxValue_NormalizedBaseUnits)
            {
               baseUnits -= BaseUnitsPer360Degrees;
            }
            else
            {
               // Values further out remove whole circles at once. Int32.MaxValue / 707,788,800 is
               // 3 cycles, leaving 24,117,247 units, about 12.27 degrees.
               int cycles = baseUnits / BaseUnitsPer360Degrees;
               baseUnits -= cycles * BaseUnitsPer360Degrees;
            }
         }
         // Exactly -180 degrees is kept, which matches the exclusive upper bound above.
         while (baseUnits < MinValue_NormalizedBaseUnits)
         {
            if (baseUnits > 3 * MinValue_NormalizedBaseUnits)
            {
               baseUnits += BaseUnitsPer360Degrees;
            }
            else
            {
               // Dividing a negative count by the negative circle size gives a positive, truncated
               // cycle count. For Int32.MinValue that is 3 cycles, ending at -24,117,248 units.
               int cycles = baseUnits / -BaseUnitsPer360Degrees;
               baseUnits += cycles * BaseUnitsPer360Degrees;
            }
         }
         return new Coordinate1(baseUnits);
      }

      //=============================================================================================
      public string ToDecimal3()
      {
         // Formats degrees with at least one integer digit and three decimals, using the current
         // culture's decimal separator.
         return Degrees.ToString("#0.000");
      }

      //=============================================================================================
      public string ToDecimal4()
      {
         return Degrees.ToString("#0.0000");
      }
      
      
      //=============================================================================================
      public bool IsPos { get { return BaseUnits > 0; } }
      /// <summary>
      /// IsPos and IsNeg are both false for zero.
      /// </summary>
      public bool IsNeg { get { return BaseUnits < 0; } }

      //=============================================================================================
      public double Minutes { get { return BaseUnits * MinutesPerBaseUnit; } }

      //=============================================================================================
      public double Radians { get { return BaseUnits * RadiansPerBaseUnit; } }


      //=============================================================================================
      /// <summary>Normalize the raw base units contained in the <see cref="Coordinate"/></summary>
      public void Normalize()
      {
         // Steps one full circle at a time, so the result range here is [-180, +180] inclusive;
         // unlike FromBaseUnits, +180 degrees stays +180.
         while (BaseUnits < MinValue_NormalizedBaseUnits)
         {
            BaseUnits += BaseUnitsPer360Degrees;
         }
         while (BaseUnits > MaxValue_NormalizedBaseUnits)
         {
            BaseUnits -= BaseUnitsPer360Degrees;
         }
      }

      //=============================================================================================
      /// <summary>Shift the raw base units contained in the <see cref="Coordinate"/> to small positive angle</summary>
      public void ShiftToPositiveAngle()
      {
         // Moves a normalized negative value into [0, 360) degrees, e.g. -170 becomes +190; the
         // 707,788,800-unit circle still fits an int.
         if (BaseUnits < 0)
         {
            BaseUnits += BaseUnitsPer360Degrees;
         }
      }

      //=============================================================================================
      /// <summary>Shift the raw base units contained in the <see cref="Coordinate"/> back into the normalized range</summary>
      public void ShiftBackToNormalized()
      {
         // Reverses ShiftToPositiveAngle for values above +180, e.g. +190 back to -170. A single
         // subtraction only covers inputs below 540 degrees.
         if (BaseUnits > MaxValue_NormalizedBaseUnits)
         {
            BaseUnits -= BaseUnitsPer360Degrees;
         }
      }

      //=============================================================================================
      public override string ToString()
      {
         return Degrees.ToString("#0.00000");
      }

      #endregion

      //=============================================================================================
      /// <summary>Create a coordinate object from base units WITHOUT normalizing the result</summary>
      /// <param name="baseUnits">Units</param>
      static public Coordinate1 FromBaseUnits_DontNormalize(int baseUnits)
         {return new Coordinate1(baseUnits);}

      //=============================================================================================
      /// <summary>Create a coordinate object from base units</summary>
      /// <param name="baseUnits">Units</param>
      static public Coordinate1 FromBaseUnits(long baseUnits)
      {
         // Counts that fit an int take the int overload; only larger values use the long loops
         // below, which follow the same steps.
         if(baseUnits == (int)baseUnits)
            return FromBaseUnits((int)baseUnits);
         while (baseUnits >= MaxValue_NormalizedBaseUnits)
         {
            if (baseUnits < 3 * MaxValue_NormalizedBaseUnits)
            {
               baseUnits -= BaseUnitsPer360Degrees;
            }
            else
            {
               // Long arithmetic keeps huge counts exact. After both loops the value lies within
               // ±180 degrees, so the final cast to int keeps every bit.
               long cycles = baseUnits / BaseUnitsPer360Degrees;
               baseUnits -= cycles * BaseUnitsPer360Degrees;
            }
         }
         while (baseUnits < MinValue_NormalizedBaseUnits)
         {
            if (baseUnits > 3 * MinValue_NormalizedBaseUnits)
            {
               baseUnits += BaseUnitsPer360Degrees;
            }
            else
            {
               long cycles = baseUnits / -BaseUnitsPer360Degrees;
               baseUnits += cycles * BaseUnitsPer360Degrees;
            }
         }
         return new Coordinate1((int)baseUnits);
      }
      
      //=============================================================================================
      /// <summary>Create a coordinate object from arc degrees</summary>
      /// <param name="degrees">Angle, in arc degrees</param>
      static public Coordinate1 FromDegrees(double degrees)
         {return FromBaseUnits((int)Math.Round(degrees * BaseUnitsPerDegree));}
         
      //=============================================================================================
      /// <summary>Create a coordinate object from arc degrees</summary>
      /// <param name="degrees">Angle, in arc degrees</param>
      static public Coordinate1 FromDegrees(int degrees, bool normalize = true)
      {
         // Multiplies in int arithmetic: e.g. 190 degrees gives 373,555,200 units. With normalize
         // set this becomes -170 degrees; without it the value stays at 190.
         int units = degrees * BaseUnitsPerDegree;
         if(Math.Abs(units) > MaxValue.BaseUnits)
            units = Math.Sign(units) * MaxValue.BaseUnits;
         return normalize
              ? FromBaseUnits(units)
              : FromBaseUnits_DontNormalize(units);
      }
         
      //=============================================================================================
      /// <summary>Create a coordinate object from arc minutes</summary>
      /// <param name="minutes">Angle, in arc minutes</param>
      static public Coordinate1 FromMinutes(double minutes)
         {return FromBaseUnits((int)Math.Round(minutes * BaseUnitsPerMinute));}
         
      //=============================================================================================
      /// <summary>Create a coordinate object from arc minutes</summary>
      /// <param name="minutes">Angle, in arc minutes</param>
      static public Coordinate1 FromMinutes(int minutes)
         {return FromBaseUnits(minutes * BaseUnitsPerMinute);}
         
      //=============================================================================================
      /// <summary>Create a coordinate object from arc degrees and minutes</summary>
      /// <param name="degrees">Arc degrees</param>
      /// <param name="minutes">Arc minutes</param>
      static public Coordinate1 FromDegreesAndMinutes(int degrees, int minutes)
      {
         // Negating minutes makes both parts point the same way: (-10, 30) gives -19,660,800 -
         // 983,040 = -20,643,840 units, i.e. -10.5 degrees. With degrees 0, the sign must come
         // from minutes.
         if(degrees < 0)
            minutes *= -1;   // preserve sign
         return FromBaseUnits(degrees * BaseUnitsPerDegree + minutes * BaseUnitsPerMinute);
      }
         
      //=============================================================================================
      /// <summary>Create a coordinate from degrees-minutes-seconds</summary>
      /// <param name="degrees">Arc degrees</param>
      /// <param name="minutes">One-sixtieth of degree</param>
      /// <param name="seconds">One-sixtieth of minute</param>
      static public Coordinate1 FromDMS(int degrees, int minutes, int seconds)
      {
         // As in FromDegreesAndMinutes, a negative degree count carries its sign to the minutes
         // and seconds.
         if(degrees < 0)
         {
            minutes *= -1;   // preserve sign
            seconds *= -1;   // preserve sign
         }
         // BaseUnitsPersSecond is 32,768 / 60 truncated to 546, so 60 seconds come to 32,760
         // units, 8 fewer than one minute.
         return FromBaseUnits(degrees * BaseUnitsPerDegree + 
                              minutes * BaseUnitsPerMinute +
                              seconds * BaseUnitsPersSecond);
      }
         
      //=============================================================================================
      /// <summary>Create a coordinate object from arc radians</summary>
      /// <param name="radians">Angle, in radians</param>
      static public Coordinate1 FromRadians(double radians)
         {return FromBaseUnits((int)Math.Round(RadiansToBaseUnits(radians)));}

      /// <summary>
      /// Scales by the rounded BaseUnitsPerRadian and clamps to ±Int32.MaxValue (about ±19
      /// radians), which keeps the later round-and-cast within int range; π gives about 353,894,400
      /// units.
      /// </summary>
      static public double RadiansToBaseUnits(double radians)
      {
         double units = radians * BaseUnitsPerRadian;
         if(Math.Abs(units) > MaxValue.BaseUnits)
            units = Math.Sign(units) * MaxValue.BaseUnits;
         return units;
      }
      
      //=============================================================================================
      /// <summary>Create a coordinate object from arc radians, but don't normalize the units</summary>
      /// <param name="radians">Angle, in radians</param>
      static public Coordinate1 FromRadians_DontNormalize(double radians)
      {
         // Same scale and clamp as RadiansToBaseUnits, but the rounded count skips normalization,
         // so 4 radians stays above +180 degrees.
         double units = radians * BaseUnitsPerRadian;
         if(Math.Abs(units) > MaxValue.BaseUnits)
            units = Math.Sign(units) * MaxValue.BaseUnits;
         return FromBaseUnits_DontNormalize((int)Math.Round(units));
      }
      
      //=============================================================================================
      /// <summary>Create a coordinate latitude object from <see cref="Distance"/> object.</summary>
      /// <param name="dist">Value that represents the Earth-based distance</param>
      static public Coordinate1 FromDistanceLatitude(Distance dist)
      {
         // (quarterFeet + 2048) >> 12 rounds to the nearest 1,024-foot block. Then * 11,025 >> 1
         // gives 5,512.5 units per block: 6,076 feet (24,304 quarter feet) → 6 blocks → 33,075
         // units, about 1.01 minutes. The result moves in 1,024-foot steps and is not normalized.
         return new Coordinate1(BaseUnitsPer2KFootLatitude * (dist._QuarterFeet + 2048 >> 12) >> 1);
      }
         
      //=============================================================================================
      /// <summary>Create a coordinate longitude object from <see cref="Distance"/> object.</summary>
      /// <param name="dist">Value that represents the Earth-based distance</param>
      static public Coordinate1 FromDistanceLongitude(Distance dist, Coordinate1 latitude)
      {
         // Uses the same block rounding as FromDistanceLatitude, then stretches by 1 /
         // cos(latitude). At 60 degrees, the 33,075 units of that example double to 66,150.
         int baseUnits = BaseUnitsPer2KFootLatitude * (dist._QuarterFeet + 2048 >> 12) >> 1;
         double scale = 1.0 / Math.Cos(latitude.Radians);
         return new Coordinate1((int)Math.Round(baseUnits * scale));
      }
      
      //=============================================================================================
      static public int FindShortestLongitudeBaseUnitDifference(Coordinate1 start, Coordinate1 end)
      {
         // For normalized inputs, the raw difference lies in (-360, +360) degrees, and one
         // correction each way maps it into [-180, +180]. For example, start 170 and end -170 give
         // -340, corrected to +20.
         int difference = end.BaseUnits - start.BaseUnits;
         if(difference > MaxValue_NormalizedBaseUnits)
            difference -= BaseUnitsPer360Degrees;
         if(difference < MinValue_NormalizedBaseUnits)
            difference += BaseUnitsPer360Degrees;
         return difference;
      }
      
      //=============================================================================================
      static public Coordinate1 FindShortestLongitudeDifference(Coordinate1 start, Coordinate1 end)
      {
         // Same computation as FindShortestLongitudeBaseUnitDifference, wrapped in a Coordinate1
         // without further normalization.
         int difference = end.BaseUnits - start.BaseUnits;
         if(difference > MaxValue_NormalizedBaseUnits)
            difference -= BaseUnitsPer360Degrees;
         if(difference < MinValue_NormalizedBaseUnits)
            difference += BaseUnitsPer360Degrees;
         return new Coordinate1(difference);
      }
      
      //=============================================================================================
      static public readonly Coordinate1 MaxValue = new Coordinate1(Int32.MaxValue);
      /// <summary>
      /// MaxValue and MinValue hold the int extremes, far outside the normalized range.
      /// RadiansToBaseUnits and FromDegrees use MaxValue.BaseUnits as their clamp.
      /// </summary>
      static public readonly Coordinate1 MinValue = new Coordinate1(Int32.MinValue);
      static public readonly Coordinate1 Zero     = new Coordinate1(0);

      //=============================================================================================
      public static Coordinate1 operator +(Coordinate1 left, Coordinate1 right)
      {
         // Sums raw counts without normalizing. Two normalized values can reach ±360 degrees, so
         // call Normalize when the result must be in range.
         return new Coordinate1(left.BaseUnits + right.BaseUnits);
      }
      //=============================================================================================
      public static Coordinate1 operator -(Coordinate1 left, Coordinate1 right)
      {
         return new Coordinate1(left.BaseUnits - right.BaseUnits);
      }
      //=============================================================================================
      public static bool operator <(Coordinate1 left, Coordinate1 right)
      {
         // Compares raw counts with no wrap-around: 179 degrees is greater than -179, although
         // they are 2 degrees apart.
         return left.BaseUnits < right.BaseUnits;
      }
      //=============================================================================================
      public static bool operator >(Coordinate1 left, Coordinate1 right)
      {
         return left.BaseUnits > right.BaseUnits;
      }
      //=============================================================================================
      /// <summary>
      /// Return the ratio "top-over-bottom" of Coordinate objects.
      /// </summary>
      /// <param name="top"></param>
      /// <param name="bottom"></param>
      /// <returns>A double value.</returns>
      public static double operator /(Coordinate1 top, Coordinate1 bottom)
      {
         // Ratio of raw counts as doubles; a zero bottom gives infinity or NaN rather than an
         // exception.
         return (double)top.BaseUnits / (double)bottom.BaseUnits;
      }
      //=============================================================================================
      public double SinOf()
      {
         // Trigonometry is delegated to TrigMath with this value.
         return TrigMath.SinOf(this);
      }
      //=============================================================================================
      public double CosOf()
      {
         return TrigMath.CosOf(this);
      }
      //=============================================================================================
      public float FCosOf()
      {
         // Same cosine, narrowed to float.
         return (float)TrigMath.CosOf(this);
      }
   }
}
