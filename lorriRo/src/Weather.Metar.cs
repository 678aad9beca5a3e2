using System;
using System.Linq;
using System.Text;
using System.IO;
using lorriRo.Data;
using System.Text.RegularExpressions;
using Distance = lorriRo.Distance;
using Coordinate = lorriRo.Coordinate;

namespace lorriRo
{
  public partial class Weather
  {
    //-------------------------------------------------------
    public partial class Metar : IDataFileItem<Metar.Stub, Metar>
    {
      public CoarseDate ReportedDate_UTC;     // it's been seen that this isn't 100% reliable (.e.g, Spokane Airport)
      public String5 AirportID;

      private byte[] _metarText;
      public string Text // CLIENT_STRING
      {
        // ASCII storage: characters outside ASCII become '?'. Text throws if _metarText was never
        // set.
        get { return Encoding.ASCII.GetString(_metarText, 0, _metarText.Length); }
        set { _metarText = Encoding.ASCII.GetBytes(value); }
      }
      public uint LOD;
      public ReportModifier Modifier;
      public ParsedWinds Winds;
      public ParsedVisibility Visibility;
      public ParsedWeather WeatherConditions;
      public ParsedSkyCondition SkyCondition;
      public ParsedTemps Temps;
      public ParsedPressure Pressure;
      public FRType FR;
      public string Remarks;
      public bool Hydrated = false;

      protected static DataFile<Stub, Metar> s_MetarData = null;

      // calculated...
      public Coordinate Location { get; set; }

      //--------------------------------------------
      //
      public Airport.Header Airport { get { return lorriRo.Airport.DataFile.GetHeader(AirportID.Value); } }


      // reported time is in UTC
      public bool IsOld
      {
        get
        {
          var ageThreshold = Weather.MetarAgedThreshold;
          // Coded values are compared directly, so CoarseDate ordering is relied on to match time
          // order.
          return ReportedDate_UTC.CodedValue < ageThreshold.CodedValue;
        }
      }
      public bool IsExpired
      {
        get
        {
          var ageThreshold = Weather.MetarExpiredThreshold;
          return ReportedDate_UTC.CodedValue < ageThreshold.CodedValue;
        }
      }


      //--------------------------------------------------------------------------------------------------
      //
      public virtual bool Parse(string line)
      {
        bool ret = false;      
        // Lines of 24 characters or fewer return false without logging.
        if (line.Length > 24)     // i've seen as short as 24 characters
        {
          try
          {
            int index = line.IndexOf(' ');          // we always have a space
            // "METAR " or "SPECI " prefix: the ID is the four characters after the prefix, and the
            // stored text drops the prefix.
            if (index == 5 && (line.StartsWith("METAR ") || line.StartsWith("SPECI ")))             // Standard Metar  METAR CYYC B/W###
            {                               // only sure-fire ICAO specific prefixes
              ReportedDate_UTC = Time.CoarseUtcNow;

              string ID = line.Substring(6, 4);                  // skip over prefix
              AirportID = ID;
              Text = line.Substring(6);
              ret = true;
            }
            else if (index <= 4 && index >= 3)             // Standard Metar  CYYC B/W###
            {
              ReportedDate_UTC = Time.CoarseUtcNow;

              string ID = line.Substring(0, index);              // skip over airport ID
              AirportID = ID;
              Text = line;
              ret = true;
            }
            else if (line.Length > 16)    // Standard Metar, or other formats of special updates that reference airport ID up front
            {
              string date = line.Substring(0, 16);     // date string - some are 28 chars long, but we don't care about after this space

              // A 16-character "yyyy/MM/dd HH:mm" stamp, then a space, then the ID at index 17.
              if (Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeString(date, _dateStampPattern, Microsoft.VisualBasic.CompareMethod.Binary))       // at most, we need 16 chars
              {
                // The Following worked while we were testing with home sim... who knows if it is correct.
                if (date[14] > '5')      // seconds exceed 60?
                  date = date.Substring(0, 14) + "59";        // it has been seen that seconds are 75 (??). 

                // parse time func fails if seconds >= 60, which is happening from sim
                ReportedDate_UTC = new CoarseDate(DateTime.ParseExact(date, "yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                
                // Do a simple sanity check on the TIME from ADSB, if it's incorrect we might as well not even have a clock because all the weather is instantly invalid
                // When this happens, it can screw test cases and log files as well, so put out a warning...
                DateTime utcNow = Time.UtcNow;
                CoarseDate min = new CoarseDate(utcNow - TimeSpan.FromHours(1));            // i've actually seen these dates be off by 4+ hours.
                CoarseDate max = new CoarseDate(utcNow + TimeSpan.FromHours(1));
                // A time more than an hour from the local clock is only logged; the report is
                // still kept.
                if (ReportedDate_UTC.CodedValue < min.CodedValue || ReportedDate_UTC.CodedValue > max.CodedValue)
                  if (LogDateWarning)
                    Log.WarnLimited("ParseMetar - appears that UTC clock is incorrect: {0} vs {1}, {2}, {3}", utcNow, ReportedDate_UTC, ReportedDate_UTC.ToDateTime() - utcNow, date);


                AirportID = line.Substring(17, 4);
                Text = line;
                ret = true;
              }
              else if (Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeString(line, _stationIdPattern, Microsoft.VisualBasic.CompareMethod.Binary))
              {
                // note - Apparently we *always* have a date, and they are *always* accurate to the minute.
                if (line.StartsWith("\n"))
                  line = line.Substring(1);

                // A header line before a newline is dropped when character 4 is not a space.
                // Returns false when the newline is within the last 10 characters or is not
                // followed by a 4-character ID and a space.
                if (line[4] != ' ')
                {
                  int pastDash = line.IndexOf('\n');    // get rid of the divider.
                  if (pastDash > line.Length - 10)
                    return false;

                  if (line[pastDash + 5] != ' ')
                    return false;

                  line = line.Substring(pastDash + 1);
                }
                // A DDHHMMZ group at 5–11 gives the report time, using the current year, month and
                // day as context. Otherwise the time is now.
                if (line[11] == 'Z' && line[12] == ' ')
                {
                  // new date format, year, month, day, zulu(UTC)
                  ReportedDate_UTC = Taf.Parser.ParseDateTime(line.Substring(5, 6), Time.UtcNow.Year, Time.UtcNow.Month, Time.UtcNow.Day);
                  if (ReportedDate_UTC.CodedValue == 0)       // parsing issue.
                    ReportedDate_UTC = Time.CoarseUtcNow;
                }
                else
                  ReportedDate_UTC = Time.CoarseUtcNow;
                AirportID = line.Substring(0, 4);
                Text = line;
                ret = true;
              }
              else
                Log.WarnLimited("Metar Failed to parse: {0}", line);
            }
          }
          catch (Exception e)
          {
            Log.Warn("MetarUpdate.Parse() - failed: {0}, {1}", line, e.Message);
            ret = false;
          }
        }
        return ret;
      }

      public Metar.Stub ToStub()
      {
        Metar.Stub stub = new Stub();
        stub.AirportID = AirportID;
        stub.FR = FR;
        stub.Location = Location;
        stub.LOD = LOD;
        stub.ReportedDate_UTC = ReportedDate_UTC;
        if (Winds != null)
        {
          stub.WindDir = Winds.Winddir;
          // Speeds are cast to byte, so values above 255 wrap. Without winds, WindSpeed 255 and a
          // null direction mark "no wind data".
          stub.WindSpeed = (byte)Winds.WindSpeed;
          stub.GustSpeed = (byte)Winds.GustSpeed;
        }
        else
        {
          stub.WindSpeed = 255;
          stub.GustSpeed = 0;
          stub.WindDir = Angle.Null;
        }
        // Note, I felt compelled to put in ADSB correction here... but we don't really have access
        // to the Rapid-Update information that the Metar records.

        return stub;
      }
      public void ParseDetailsToWinds()
      {
        string str = Text;
        // Remarks are stripped first so the wind parser cannot match groups in the remarks.
        ParseRemarks(ref str);
        ParseWinds(ref str);
      }

      //--------------------------------------------------------------------------------------------------
      //
      public void ParseDetails()
      {
        string str = Text;
        // Order matters: each parser consumes its group from str, and temps must follow sky so
        // cloud groups are not read as temperatures.
        ParseRemarks(ref str);
        ParseWinds(ref str);
        ParseVisibility(ref str);
        ParseWeather(ref str);
        ParseSkyConditions(ref str);
        ParseTemp(ref str);   // parse this after the sky conditions
        ParsePressure(ref str);

        var airport = Airport;
        if (airport.IsValid)
        {
          // Only a missing location is filled from the airport; an existing one is kept.
          if (Location.IsNull)
            Location = airport.Location;

          // Density altitude needs a valid pressure, valid temps and the airport elevation.
          // Otherwise the previous value is kept.
          if (Pressure != null && Pressure.IsValid && Temps != null && Temps.IsValid)
          {
            Altitude elev = Altitude.FromFeet(airport.MoreInfo.Elevation);
            DensityAltitude = _CalculateDensityAltitude(elev, Pressure.ValueD, Temps.Temperature, Temps.Dewpoint);
          }
        }
        SetFR();

        Hydrated = true;
      }

      //--------------------------------------------------------------------------------------------------
      //
      public void SetFR()
      {
        // The worse of the visibility and sky categories wins. This relies on FRType values being
        // ordered by severity.
        if (Visibility != null)
          FR = Visibility.FR;
        if (SkyCondition != null)
          if (SkyCondition.FR > FR)                   // Vis might be BETTER than ceiling.
            FR = SkyCondition.FR;
        // NOTE: This presumes that FRType sorting is right such that we can do comparisons...
        if (FR <= FRType.LIFR)      // we don't know something, can't be certain it's less than LIFR.
          if (Visibility == null || SkyCondition == null)
            FR = FRType.UNKNOWN;
      }


      //--------------------------------------------------------------------------------------------------
      //
      //                                                1                                                2
      //                                      012345678901234567890123456789012345678901234567890123456789012345678
      //                 "KGEG 211523Z 36009KT 10SM FEW045 SCT190 M16/M29 A3012 RMK AO2 SLP197 T11561290 10167 20156 53014="
      //                "CUT 2816392211 19014G23KT P3.25YY BND O26BR 09016KT 28SM BKN085 24/18 A2951 RMK "
      //                "CUT 2506485211 11017G32KT FEW055 SCT069TCU BKN089 BKN130 M03/M09 A2956 RMK AO2 SLP064 T10281094 PK WND 12040/0203 11029/22 TCU SE-S"
      //                "KCFE 260101Z 0/0 0SM SKC M15/M25 A2978 RMK A01 SFC VSBY 1/32 RWY30 1/32V1/16 LTG DSNT S-W 3159/33M2488 3166/08M2480"       

      //"KCPW 150053Z 26012KT 2 1/2SM FU VC FEW030 BKN055 05/M56 A2986 RMK AO2 SLP105 CIG 1000"
      //"KAJO 072335Z 18008KT 10SM CLR 19/M52 A2991 RMK CO4 QFE084"}
      //"KCZP 102000Z 06008KT 12KM VCTS SH BKN009CB OVC012 27/20 Q1008="//KCZP 152000Z 06004KT 15KM SCT009CB BKN012 BKN120 27/24 Q1007="
      //"GCLP 180800Z 18011KT CAVOK 28/23 Q1012 NOSIG="
      //"KNCA SPECI 092108Z 19017G25KT 5SM +TSRA BR FEW120CB BKN200 25/25 A2956 RMK PRESRR SLP000 P0000 60000 T02720250="
      //" KPAH 211852Z AUTO 6SM -TSRA HZ BKN046 OVC075 M07/ A2955=", 
      //"KLVS 131553Z 12015G25KT 9999 SCT090 M22/ M31/ A3000 RMK AO2 SLP161 T11221313 56011 $=",


      public void ParsePressure(ref string rawText)
      {
        Metar.ParsedPressure p = new Weather.Metar.ParsedPressure();
        // Each parser expects a leading space so a token match can rely on a space before the
        // group.
        _EnsureSpace(ref rawText);
        if (p.Parse(ref rawText, true))
          Pressure = p;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseTemp(ref string rawText)
      {
        Metar.ParsedTemps temps = new Weather.Metar.ParsedTemps();
        try
        {
          _EnsureSpace(ref rawText);
          if (temps.Parse(ref rawText))
            Temps = temps;
        }
        catch (Exception e)
        {
          Log.Exceptions.Log("MetarParse", e);
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseRemarks(ref string rawText)     // once we have found Remarks, we can strip off everything after that point
      {
        Match match = null;
        _EnsureSpace(ref rawText);
        match = Regex.Match(rawText, " RMK .*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (match != null && match.Success)
        {
          this.Remarks = match.Value.Trim();            // eliminate leading space, not needed.  Will have "RMK " at beginning.
          // A remark of only "RMK AO2" is treated as empty.
          if (Remarks == "RMK AO2")
            Remarks = "";
          // Everything from " RMK " on is removed before later parsers run.
          rawText = rawText.Substring(0, match.Index);      // remove the remarks.
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseWinds(ref string rawText)
      {
        Metar.ParsedWinds winds = new Weather.Metar.ParsedWinds();
        _EnsureSpace(ref rawText);
        if (winds.Parse(ref rawText))
          this.Winds = winds;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseVisibility(ref string rawText)
      {
        Metar.ParsedVisibility vis = new Weather.Metar.ParsedVisibility();
        _EnsureSpace(ref rawText);
        if (vis.parse(ref rawText))
          this.Visibility = vis;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseWeather(ref string rawtext)
      {
        Metar.ParsedWeather weather = new Weather.Metar.ParsedWeather();
        _EnsureSpace(ref rawtext);
        if (weather.Parse(ref rawtext))
          this.WeatherConditions = weather;
      }

      //--------------------------------------------------------------------------------------------------
      //
      protected static void _EnsureSpace(ref string rawText)
      {
        if (rawText != null && rawText.Length > 0)
          if (rawText[0] != ' ')
            rawText = " " + rawText;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void ParseSkyConditions(ref string rawText)
      {
        Metar.ParsedSkyCondition sk = new Weather.Metar.ParsedSkyCondition();
        _EnsureSpace(ref rawText);
        if (sk.Parse(ref rawText))
          this.SkyCondition = sk;
      }

      //--------------------------------------------------------------------------------------------------
      //
      public override string ToString()
      {
        return ToString(true);
      }

      //--------------------------------------------------------------------------------------------------
      //
      public string ToString(bool includeRemarksAndFR)
      {
        StringBuilder sb = new StringBuilder();
        if (includeRemarksAndFR)
          sb.Append("[" + this.FR.ToString() + ":" + this.LOD.ToString() + "] ");
        // These sections are ordered as they read in the report (thus winds are first and Metar guy2)...
        if (Winds != null) _AppendLine(sb, Winds.ToString());
        if (Visibility != null) _AppendLine(sb, Visibility.ToString());
        else sb.Append("Vis: MISSING");
        if (WeatherConditions != null) _AppendLine(sb, WeatherConditions.ToString());
        if (SkyCondition != null) _AppendLine(sb, SkyCondition.ToString(true));
        else _AppendLine(sb, "Ceil: MISSING");
        if (Temps != null) _AppendLine(sb, Temps.ToString());
        if (Pressure != null) _AppendLine(sb, "Press. " + Pressure.DisplayString(includeRemarksAndFR));
        // Example: 1200 ft gives "DensAlt. 1200'".
        if (DensityAltitude.IsValid) _AppendLine(sb, "DensAlt. " + DensityAltitude.Feet.ToString() + "'");
        if (includeRemarksAndFR && !string.IsNullOrEmpty(Remarks))
          _AppendLine(sb, Remarks.Replace("RMK", "Remark: "));
        return sb.ToString();
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void _AppendLine(StringBuilder sb, string text)
      {
        if (sb.Length > 0)
          sb.AppendLine();
        sb.Append(text);
      }

      //--------------------------------------------------------------------------------------------------
      //
      public static string DistUnitStr(DistanceUnit unit)
      {
        switch (unit)
        {
          case DistanceUnit.Miles: return "mi";
          case DistanceUnit.NauticalMiles: return "nm";
          case DistanceUnit.Meters: return "m";
          case DistanceUnit.Kilometers: return "km";
        }
        return "";
      }

      //--------------------------------------------------------------------------------------------------
      //
      //Basic Calculations
      //--------------------------------------------------------------------------------------------------
      //
      public Altitude _CalculateDensityAltitude(Altitude elevation, double altimeterInHg, double tempC, double dewpointC)
      {
        // Converts inches of mercury to millibars. Example: 29.92 inHg × 33.86389 ≈ 1013.2 mb.
        double stp = altimeterInHg * 33.86389;      // == Station Pressure
        // Vapor pressure is taken at the dew point, so it is the actual water vapor pressure
        // rather than the saturation value.
        double epmb = _CalcVaporPressure(dewpointC);         //== epmb = water vapor pressure in millibars
        //            ======================Step 1=====================
        double h = _CalcGeoPotentialAltH(elevation);      //((fieldelev - h) / 10000
        //            ================================================

        //            ======================Step 2=====================
        double abspressmb = _CalcAbsolutePressure(stp, h);       //abspressmb is the absolute pressure
        //            ================================================

        //            ======================Step 3=====================
        double airdensity = _CalcAirDensity(abspressmb, epmb, tempC); //airdensity is the air density in kilograms/cubic Meter
        //            ================================================

        //            ======================Step 4=====================
        double zm = _CalcGeopotentialAltitude(airdensity); //zm is the geopotential altitude in meters
        //            ================================================

        //            ======================Step 5=====================
        Altitude da = _CalcAltitudeFromGeoPotentialAltH(zm);  // Finally, we calculate our density altitude in feet
        //            ================================================
        if (da.Feet > 36090 || da.Feet < -15000)  // troposphere max is about 36089ft this problem is represents a “hot cold” condition, and reached with a high
        {                                        // density altitude or low density altitude.  This normally occurs only when elevation is near zero (at msl),
          Log.Warn("DensityAltitude - couldn't be calculated: {0}", da);
          return Altitude.Null;
        }
        return da;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private double _CalcVaporPressure(double t)
      {
        double tab;
        // This is a complicated formula for vaporpressure in millbars
        tab = 0.99999683 + t * (-0.0090826951 + t * (7.8736169E-05 + t * (-6.1117958E-07 + t * (4.3884187E-09 + t * (-2.9883885E-11 + t * (2.1874425E-13 + t * (-1.7892321E-15 + t * (1.1112018E-17 + t * -3.0994571E-20))))))));
        // Example: at 0 °C tab is about 0.99999683, so this returns about 6.1078 mb.
        return (6.1078 / Math.Pow(tab, 8));
      }

      //--------------------------------------------------------------------------------------------------
      //
      private double _CalcAirDensity(double abspressmb, double e, double tc)
      {
        double mwd, rhoair, tk, pmt, ca, cwv;
        tk = tc + 273.15;               // K = oC + 273.15
        //===========================  Begin  Step  2  CALCULATIONS  ============================== 
        mwd = e;                        //Conversion of mb to Mp Pascals; So mwd will be in pascals
        mwd = mwd * 100;                //One millibar = 100 Pascals, One hectoPascals = 100 Pascals
        pmt = (abspressmb - e);
        pmt = pmt * 100;                //convert abs Press from millibars to Pascals
        ca = 461.4964 * tk;
        cwv = 287.0531 * tk;
        // Density = dry-air partial pressure / (Rd·T) + vapor pressure / (Rv·T), in kg/m³, with
        // pressures in pascals.
        rhoair = (mwd / ca) + (pmt / cwv);
        return (rhoair);
      }

      //--------------------------------------------------------------------------------------------------
      //
      private double _CalcGeopotentialAltitude(double d)
      {
        double h, zm;
        double z;

        // Density is scaled to g/m³ before the fit, so the constants below assume those units.
        h = d * 1000;   // convert d to grams / Cubic M                
        z = 0.23496924566952423 * Math.Log(2395.771308 * h / 2934817.83);
        zm = -44.33076923076923 * (Math.Exp(z) - 1);
        zm = zm * 1000;
        //            ================================================
        return zm;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private Altitude _CalcAltitudeFromGeoPotentialAltH(double h)
      {
        // Radius of the earth in meters...
        return Altitude.FromFeet((int)Math.Round(6369000 * h / (6369000 - h) * Distance.FeetPerMeter));
      }

      //--------------------------------------------------------------------------------------------------
      //
      private double _CalcGeoPotentialAltH(Altitude elev)
      {
        double z = elev.Feet * Distance.MetersPerFoot;
        // Geometric elevation in meters to geopotential height. Example: 1000 ft = 304.8 m → about
        // 304.79 m.
        return 6369000 * z / (6369000 + z);
      }

      //--------------------------------------------------------------------------------------------------
      //
      private double _CalcAbsolutePressure(double As, double h)
      {
        // The station pressure is reduced by elevation using the 0.190263 exponent, then raised
        // back by its reciprocal, about 5.2559.
        double sp = Math.Pow(As, 0.190263) - (8.417286E-05 * h);
        return Math.Pow(sp, 5.255882646652266);
      }

      //--------------------------------------------------------------------------------------------------
      //
      public Weather.Metar.Stub CreateHeader()
      {
        return this.ToStub();
      }

      //--------------------------------------------------------------------------------------------------
      //
      public void Serialize(System.IO.BinaryWriter writer)
      {
        // The length is written as Int16, so text over 32767 bytes would not round-trip.
        // Deserialize reads the same layout.
        writer.Write((Int16)_metarText.Length);
        writer.Write(_metarText);         // odd... _weather converts to UTF8 value unnecessarily when writing strings
      }


      //--------------------------------------------------------------------------------------------------
      //
      protected void Deserialize(System.IO.BinaryReader reader)
      {
        Int16 mLen = reader.ReadInt16();
        _metarText = reader.ReadBytes(mLen);
      }
    }
  }
}
