/*
 * Stores an Earth-scale length as a signed count of quarter feet. Int32.MinValue is reserved as
 * the Null marker, and MaxValue/MinValue sit just inside the int range. Factories convert feet,
 * meters, miles and nautical miles into that count, rounding normal input and clamping
 * out-of-range doubles; most accessors convert back from whole feet. The static DisplayMode picks
 * the units used by InSelectedUnits, ToString(format), GetText and GetUnitsAbbrev for all
 * instances at once. Arithmetic operators compare operands against thresholds and route results
 * that could overflow through _GetCheckedResult, which clamps to MaxValue or MinValue.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using lorriRo.Core;
using static lorriRo.MathUtil;


namespace lorriRo
{
   /// <summary>
   /// A structure representing a value which can span the Earth and orthogonal to 
   /// <see cref="Angle"/> and <see cref="Coordinate"/>. Internally, units are stored in 
   /// quarter feet.
   /// </summary>
   [XmlRoot("Distance")]
   public struct Distance
   {
      /// <summary>
      /// <para>The current display mode, which determines unit of measure and format when converting
      /// the <see cref="Distance"/> to a string representation.</para>
      /// <para>To change units, assign a new value to this variable, which is global,
      /// immediately affecting all objects</para>
      /// </summary>
      public static DisplayModeEnum DisplayMode = DisplayModeEnum.NauticalMiles;

      /// <summary>
      /// The number of units (1/4 feet) that this objects represents.
      /// </summary>
      [XmlIgnore]
      public int _QuarterFeet;      
      
      /// <summary>
      /// Int32.MinValue marks Null. MinValue (-2,147,483,640 quarter feet) stays above it, so no
      /// clamped result reads as Null.
      /// </summary>
      private const int NullValueQuarterFeet = Int32.MinValue;

      /// <summary>
      /// 536,870,910 feet is 2,147,483,640 quarter feet, 7 below Int32.MaxValue; FromFeet(double)
      /// clamps to ±this.
      /// </summary>
      private const int MaxFeet = 536870910;
      private const int MinFeet = -MaxFeet;

      public const double FeetPerMeter          = 3.28083989501312;
      public const double MetersPerFoot         = 0.30480000000000035;
      public const double FeetPerNauticalMile   = 6076.11549;              // Note: no decimals after 5 places
      /// <summary>
      /// Whole-foot value used by FromNauticalMiles(int) and DistPerNauticalMile: 100 nm is 607,600
      /// feet here, versus about 607,611.5 through the double overload.
      /// </summary>
      public const int    FeetPerNauticalMileRounded  = 6076;
      public const double NauticalMilesPerFoot  = 1 / FeetPerNauticalMile;
      public const double MilesPerFoot          = 1 / 5280.0;
      public const double KilometersPerMile     = 1.609344;
      public const int    FeetPerMile           = 5280;
      public const int    QuarterFeetPerMile    = FeetPerMile * 4;
      
      public const double NauticalMilesPerRadian = 3437.746770784939;
      public const double RadiansPerNauticalMile = 0.0002908882086657216;
      public const int    FeetPerRadian          = 20888147;
      public const double RadiansPerFoot         = 4.787404071792486e-08;
      
      //=============================================================================================
      public double FeetDouble
      {
         // Exact value including the fraction, e.g. 5 quarter feet → 1.25.
         get {return _QuarterFeet * 0.25;}
      }
      //=============================================================================================
      [XmlIgnore]
      public int Feet
      {
         // An arithmetic right shift floors: 5 quarter feet → 1 foot, and -1 quarter foot → -1
         // foot.
         get {return _QuarterFeet >> 2;}
         // Stores whole feet only; the shift is exact only for feet within ±536,870,911.
         set {_QuarterFeet = value << 2;}
      }

      //=============================================================================================
      [XmlIgnore]
      public int QuarterFeet
      {
         get {return _QuarterFeet;}
         set {_QuarterFeet = value;}
      }

      //=============================================================================================
      [Conditional("DEBUG")]
      private void _ErrorOnNull()
      {
         // Because of Conditional("DEBUG"), calls to this method exist only in builds with the
         // DEBUG symbol; it logs when the value is the Null marker.
         if(IsNull) Log.Error("Dist.[Property].Get() - called for Null 'Dist' not allowed: {0}", this);
      }

      //=============================================================================================
      // Query/Properties
      public bool IsZero {get {return _QuarterFeet == 0;}}
      /// <summary>
      /// Tests the raw field against the Int32.MinValue marker; IsValid is the exact negation.
      /// </summary>
      public bool IsNull {get {return _QuarterFeet == Distance.NullValueQuarterFeet;}}
      public bool IsValid {get {return _QuarterFeet != Distance.NullValueQuarterFeet;}}
      
      //=============================================================================================
      // Accessors (Meters, Degrees)
      public double InMeters    {get {return Feet * MetersPerFoot;}}               // Meters
      /// <summary>
      /// These conversions start from Feet, so the quarter-foot fraction is floored away before
      /// scaling.
      /// </summary>
      public double InRadians   {get {return Feet * RadiansPerFoot;}}               // Radians
      
      public double InNauticalMiles {
         get {return  Feet * NauticalMilesPerFoot;}                // NM
         set {
            // Rounds to quarter feet, then keeps only whole feet through the Feet setter: 0.0001
            // nm is 0.6076 ft → 2 quarter feet → 0 feet stored. Out-of-range input is clamped by
            // FromFeet.
            Distance result = FromFeet(value * FeetPerNauticalMile);
            Feet = result.Feet;
         }
      }
      
      public double InMiles {
         get {return Feet * MilesPerFoot;}                      // Mile (official, 5280 ft)
         set {
            // Same round-then-whole-feet path as InNauticalMiles, at 5,280 feet per mile.
            Distance result = FromFeet(value * FeetPerMile);
            Feet = result.Feet;
         }
      }

      /// <summary>
      /// Written to XML as the attribute "nm", while the quarter-foot members are XmlIgnore. A
      /// round trip through this attribute therefore keeps three decimals of a nautical mile, about
      /// 6 feet.
      /// </summary>
      [XmlAttribute("nm")]
      public double RoundedNauticalMiles {
         // decimal.Round uses banker's rounding at the third decimal: 1.0005 → 1.000 and 1.0015 →
         // 1.002.
         get {return Decimal.ToDouble(decimal.Round(new decimal(Feet * NauticalMilesPerFoot), 3));}
         set {InNauticalMiles = value;}
      }

      //=============================================================================================
      /// <summary>Create a distance object from quarter feet.</summary>
      /// <param name="quarterFeet">Quarter feet</param>
      private Distance(int quarterFeet)
      {
         _QuarterFeet = quarterFeet;
      }

      //=============================================================================================
      // To String
      public string ToStringNM()
      {
         // Uses no decimals from 607,600 feet (100 × 6,076) in either sign, and one decimal below
         // that.
         int decimals = 1;
         int feet = Feet;
         if(feet >= 607600 || feet <= -607600)
            decimals = 0;
         return ToStringNM(decimals, true);
      }
      
      public string ToStringNM(int decimalPlaces)
      {
         return ToStringNM(decimalPlaces, true);
      }
      
      public string ToStringNM(int decimalPlaces, bool includeUnits)
      {
         // Null returns a marker before any conversion; its Feet would otherwise read as about
         // -88,000 nm.
         if(IsNull) return "<Null>";
         string unit = includeUnits ?" nm" :"";
         // Clamped to 0–7 so that the Substring below stays within the 11-character template.
         decimalPlaces = MathUtil.Clamp(decimalPlaces, 0, 7);
         if(decimalPlaces == 0)
            return ((int)Math.Round(InNauticalMiles)).ToString() + unit;
         // Keeps "#0." plus decimalPlaces zeros, e.g. 2 gives "#0.00".
         string format = "#0.00000000".Substring(0, decimalPlaces + 3);
         return InNauticalMiles.ToString(format) + unit;
      }

      public override string ToString()
      {
         // Returns "<NullFeet>", a different marker from the "<Null>" of ToStringNM.
         if(_QuarterFeet == Distance.NullValueQuarterFeet) return "<NullFeet>";
         // Under 8,000 quarter feet (2,000 ft) in either direction, whole feet are shown.
         if(_QuarterFeet < 8000 && _QuarterFeet > -8000)
            return Feet.ToString() + " ft";

         int absQtrFt = Math.Abs(_QuarterFeet);
         // 243,040 quarter feet is 10 × 6,076 feet. From there one decimal is used, and from
         // 2,430,446.196 (100 × 6,076.11549 × 4) no decimals.
         if(absQtrFt < 243040)
            return ToStringNM(2);

         if(absQtrFt >= 2430446.196)
            return ToStringNM(0);
         return ToStringNM(1);
      }
      
      //=============================================================================================
      public double InSelectedUnits()
      {
         // Unknown enum values fall through default to nautical miles; kilometers come from meters
         // × 0.001.
         switch(DisplayMode)
         {
         default:
         case DisplayModeEnum.NauticalMiles: 
            return InNauticalMiles;
         
         case DisplayModeEnum.Miles:
            return InMiles;
            
         case DisplayModeEnum.Kilometers:
            return InMeters * 0.001;
         }
      }

      //=============================================================================================
      // Display mode on
      public string ToString(string format)
      {
         // Same unit choice as InSelectedUnits, with a suffix added; unlike ToString(), Null is
         // not special-cased.
         switch(DisplayMode)
         {
         default:
         case DisplayModeEnum.NauticalMiles: 
            return InNauticalMiles.ToString(format) + " nm";
         
         case DisplayModeEnum.Miles:
            return InMiles.ToString(format) + " mi";
            
         case DisplayModeEnum.Kilometers:
            return (InMeters * 0.001).ToString(format) + " km";
         }
      }
      
      //=============================================================================================
      public static Distance FromQuarterFeet(int quarterFeet)
      {
         return new Distance(quarterFeet);
      }

      //=============================================================================================
      public static Distance FromFeet(int feet)
      {
         // Starts from the zero value and stores through the Feet setter, so MaxFeet lands exactly
         // on 2,147,483,640 quarter feet.
         Distance dist = new Distance();
         dist.Feet = feet;
         return dist;
      }

      //=============================================================================================
      public static Distance FromMeters(double meters)
      {
         return FromFeet(meters * FeetPerMeter);
      }

      //=============================================================================================
      public static Distance FromNauticalMiles(double nauticalMiles)
      {
         // Uses the fractional feet constant: 1.0 nm → 24,304.46 → 24,304 quarter feet.
         return FromFeet(nauticalMiles * FeetPerNauticalMile);
      }

      //=============================================================================================
      public static Distance FromNauticalMiles(int nauticalMiles)
      {
         // Int product with the rounded 6,076, handed to FromFeet(int), which does no range check.
         return FromFeet(nauticalMiles * FeetPerNauticalMileRounded);
      }

      //=============================================================================================
      public static Distance FromMiles(double miles)
      {
         return FromFeet(miles * FeetPerMile);
      }

      //=============================================================================================
      /// <summary>Create a distance object from 'feet'.</summary>
      /// <param name="feetD">Feet</param>
      public static Distance FromFeet(double feetD)
      {
         // Out-of-range input is logged and clamped by sign, e.g. 1e9 feet → MaxValue. Otherwise
         // feet × 4 is rounded, so 1.1 ft → 4.4 → 4 quarter feet.
         if(feetD > MaxFeet || feetD < MinFeet)
         {
            Log.Error("Feet.FromFeet(double) - result is out-of-bounds: {0} ft, " +
                      "not in range {1} ... {2} ft", feetD, MinFeet, MaxFeet);
            return feetD > 0 ?MaxValue :MinValue;
         }
         return new Distance((int)Math.Round(feetD * 4));
      }

      //=============================================================================================
      public static Distance BetweenCoords(Coordinate c1, Coordinate c2)
      {
         // Delegates to Coordinate.FindDistance.
         return c1.FindDistance(c2);
      }

      //=============================================================================================
      public Distance Abs()
      {
         // Null is skipped so its marker survives. When called on a variable, this struct method
         // changes that variable as well as returning the result.
         if(IsValid && _QuarterFeet < 0)
            _QuarterFeet = -_QuarterFeet;
         return this;
      }
   
      //=============================================================================================
      /// <summary>
      /// Returns a string of appropriate formatting and contents based on
      /// the magnitude and units of the current value.
      /// </summary>
      /// <param name="text">The formatted text, as a numeric value</param>
      /// <param name="type">The type of units: "nm", "km", "mi", "ft"</param>
      public void GetText(out string text, out string type)
         {GetText(out text, out type, false);}
   
      public void GetText(out string text, out string type, bool showTenthsPrecision)
         {GetText(out text, out type, showTenthsPrecision, true);}

      public void GetText(out string text, out string type, bool showTenthsPrecision, bool allowFeet)
      {
         if(IsValid)
         {
            double valueInUnits;
            // Feet take precedence for magnitudes under 1,000 feet when allowFeet is set, whatever
            // DisplayMode is.
            if(allowFeet && Math.Abs(Feet) < 1000)
            { // approximately 1000
               valueInUnits = Feet;
               type = "ft";
            }
            else if(DisplayMode == DisplayModeEnum.Kilometers)
            {
               valueInUnits = InMeters * .001;
               type = "km";
            }
            else if(DisplayMode == DisplayModeEnum.Miles)
            {
               valueInUnits = InMiles;
               type = "mi";
            }
            else
            {
               valueInUnits = InNauticalMiles;
               type = "nm";
            }

            // Feet always fall through to the "#,##0" format; other units get decimals only below
            // the thresholds.
            if(type != "ft")
               if (Math.Abs(valueInUnits) < 99.95 ||
                    (showTenthsPrecision && Math.Abs(valueInUnits) < 999.5))
               {  // approximately 100.0
                  // 99.95 and 0.995 are where the shorter format would round up a digit: 99.94 nm
                  // → "99.9" but 99.96 → "100", and 0.994 → "0.99" but 0.996 → "1.0". With
                  // showTenthsPrecision, values up to 999.5 keep one decimal.
                  if (Math.Abs(valueInUnits) < 0.995)
                  { // approximately 1.0
                     text = valueInUnits.ToString("#0.00");
                  }
                  else
                  {
                     text = valueInUnits.ToString("#0.0");
                  }
                  return;
               }

            text = valueInUnits.ToString("#,##0");
         }
         else
         {
            // An invalid (Null) value yields placeholder text and an empty unit.
            text = "---";
            type = "";
         }
      }

      //=============================================================================================
      // Operator overloads
      public override int GetHashCode()
      {
         // The raw count is the hash, matching Equals, which compares the same field.
         return _QuarterFeet;
      }
   
      public override bool Equals(object obj)
      {
         if(obj == null || !(obj is Distance))
            return false;
         Distance other = (Distance)obj;
         return this._QuarterFeet == other._QuarterFeet;
      }
      
      public static bool operator ==(Distance left, Distance right)
      {
         return left._QuarterFeet == right._QuarterFeet;
      }
      
      public static bool operator !=(Distance left, Distance right)
      {
         return left._QuarterFeet != right._QuarterFeet;
      }
      
      public static bool operator ==(Distance? lhs, Distance? rhs)
      {
         // When either side is a Distance?, a missing value equals Distance.Null, and two missing
         // values are equal.
         if(lhs.HasValue)
         {
            if(rhs.HasValue)
               return lhs.Value._QuarterFeet == rhs.Value._QuarterFeet;
            else
               return lhs.Value.IsNull;
         }
         if(rhs.HasValue)
            return rhs.Value.IsNull;
         return true;
      }

      public static bool operator !=(Distance? lhs, Distance? rhs)
      {
         return !(lhs == rhs);
      }
   
      private static Distance _GetCheckedResult(long quarterFeet)
      {
         // Clamps at the int limits to MaxValue or MinValue (±2,147,483,640); in-range values are
         // kept as they are.
         if(quarterFeet >= int.MaxValue)
            return Distance.MaxValue;
         if(quarterFeet <= int.MinValue)
            return Distance.MinValue;
         return new Distance((int)quarterFeet);
      }
   
      private static Distance _GetCheckedResult(double quarterFeet)
      {
         if(quarterFeet >= int.MaxValue)
            return Distance.MaxValue;
         if(quarterFeet <= int.MinValue)
            return Distance.MinValue;
         // The cast truncates the double toward zero.
         return new Distance((int)quarterFeet);
      }
   
      public static Distance operator *(Distance left, double scalar)
      {
         double result = left._QuarterFeet * scalar;
         // When |scalar| is 1 or less, the product cannot grow past the operand, so the checked
         // path is skipped. The cast truncates, e.g. 10 × 0.25 = 2.5 → 2 quarter feet.
         if(scalar > 1 || scalar < -1)
            return _GetCheckedResult(result); // we might overflow/underflow
         return new Distance((int)result);    // the multiplicand is unchanged or decreased
      }
   
      public static Distance operator *(Distance left, int scalar)
      {
         // Below 20000000 quarter feet and a scalar of at most 100 in magnitude the product stays
         // under 2^31; operands of larger magnitude take the checked path.
         if(left._QuarterFeet > 20000000 || left._QuarterFeet < -20000000 || scalar > 100 || scalar < -100)
            return _GetCheckedResult((long)left._QuarterFeet * (long)scalar); // we might overflow/underflow
         return new Distance(left._QuarterFeet * scalar);  // the multiplicand is unchanged or decreased
      }
   
      public static Distance operator +(Distance left, Distance right)
      {
         // When both operands are below 1,073,741,820 quarter feet, their sum stays below
         // 2,147,483,640. Larger operands are added as long and then clamped.
         if(left._QuarterFeet >= Distance.MaxFeet * 2 || right._QuarterFeet >= Distance.MaxFeet * 2)
            return _GetCheckedResult((long)left._QuarterFeet + (long)right._QuarterFeet); // we might overflow/underflow
         return new Distance(left._QuarterFeet + right._QuarterFeet);  // we cannot possibly overflow
      }
   
      public static Distance operator -(Distance left, Distance right)
      {
         // Both bounds are checked here, so the direct difference is used only when each operand
         // lies within ±1,073,741,820.
         if(left._QuarterFeet >= Distance.MaxFeet * 2 || right._QuarterFeet >= Distance.MaxFeet * 2 ||
            left._QuarterFeet <= -Distance.MaxFeet * 2 || right._QuarterFeet <= -Distance.MaxFeet * 2)
            return _GetCheckedResult((long)left._QuarterFeet - (long)right._QuarterFeet); // we might overflow/underflow
         return new Distance(left._QuarterFeet - right._QuarterFeet);  // we cannot possibly overflow
      }

      public static bool operator >(Distance left, Distance right)
      {
         // Raw comparisons: Null, at Int32.MinValue, sorts below every other value.
         return left._QuarterFeet > right._QuarterFeet;
      }
         
      public static bool operator <(Distance left, Distance right)
      {
         return left._QuarterFeet < right._QuarterFeet;
      }

      public static bool operator >=(Distance left, Distance right)
      {
         return left._QuarterFeet >= right._QuarterFeet;
      }
         
      public static bool operator <=(Distance left, Distance right)
      {
         return left._QuarterFeet <= right._QuarterFeet;
      }
      
      [Conditional("DEBUG")]
      private static void ErrorOnNull(Distance d1, Distance d2)
      {
         // Calls exist only in DEBUG builds; the method passes both values to Log.Warn when either
         // is Null.
         if(d1.IsNull || d2.IsNull) Log.Warn("Operator made using Null 'Dist', not allowed: {0}, {1}", d1, d2);
      }

      [Conditional("DEBUG")]
      private static void ErrorOnNull(Distance d1)
      {
         if(d1.IsNull) Log.Warn("Operator made using Null 'Dist', not allowed: {0}", d1);
      }
      
      //=============================================================================================
      static public readonly Distance MaxValue = FromFeet(MaxFeet);
      /// <summary>
      /// MaxFeet and MinFeet are ints, so these use FromFeet(int) and never reach the logging path
      /// of FromFeet(double), which itself reads MaxValue and MinValue.
      /// </summary>
      static public readonly Distance MinValue = FromFeet(MinFeet);
      static public readonly Distance Null     = new Distance(NullValueQuarterFeet);
      static public readonly Distance Zero     = new Distance(0);

      //=============================================================================================
      public enum DisplayModeEnum
      {
         NauticalMiles,
         Miles,
         Kilometers
      };

      //=============================================================================================
      public string DisplayString(int roundingFactor)
      {
         // Passes whole feet, dropping the quarter-foot fraction.
         return MathUtil.GetDisplayString(Feet, roundingFactor, " ft");
      }

      private static string[] s_Decimals = {"", ".06", ".125", ".19",
                                          ".25", ".31", ".375", ".44",
                                          ".5", ".56", ".625", ".69",
                                          ".75", ".81", ".875", ".94"};

      public static readonly Distance DistPerNauticalMile = Distance.FromFeet(FeetPerNauticalMileRounded);
      /// <summary>
      /// 20,888,147 feet is 83,552,588 quarter feet, well inside the int range.
      /// </summary>
      public static readonly Distance DistPerRadian = Distance.FromFeet(FeetPerRadian);

      //=============================================================================================
      public static string GetUnitsAbbrev()
      {
         // These abbreviations match the suffixes written by ToString(format).
         switch(DisplayMode)
         {
         default:
         case DisplayModeEnum.NauticalMiles: 
            return "nm";
         
         case DisplayModeEnum.Miles:
            return "mi";

         case DisplayModeEnum.Kilometers:
            return "km";
         }
      }
      
      //=============================================================================================
      public string InSelectedUnitsFormatted()
      {
         double inSelectedUnits = InSelectedUnits();
         // Negative values are always below 100, so they always get one decimal; no unit is
         // appended.
         string format = inSelectedUnits < 100.0 ? "#0.0" : "#0";
         return inSelectedUnits.ToString(format);
      }
   }
}
