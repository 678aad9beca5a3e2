/*
 * Turns winds-aloft reports into WindsAloft objects and stores them in a binary form, and declares
 * the weather enums for flight rules, cloud display modes and map layers. Parser takes either a
 * space-separated ADS-B text or a web text and builds a WindsAloft holding an airport, a UTC
 * report time and a list of levels, one per altitude. Each WindsAloftForcastLevel writes and reads
 * its own fields. WindsAloft.Deserialize reads a level count and then that many levels from the
 * same stream, and SectorSerializer hands a whole WindsAloft to that code.
 */
using System;
using System.IO;
using System.Linq;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class WindsAloft : Utilities.IBinSerializable, IHasByteSize, IHasBoundingRegion, IDisposable, IIsDisposed
        {
            /// <summary>
            /// One forecast altitude with its wind direction in degrees, speed in knots and an
            /// optional temperature.
            /// </summary>
            public class WindsAloftForcastLevel : Utilities.IBinSerializable
            {
                public static readonly long ByteSize = 32;

                public int Altitude;
                public int Direction;
                public int Speed;
                /// <summary>
                /// Null when the report gave no temperature for this level; Serialize and
                /// Deserialize keep that with a flag.
                /// </summary>
                public int? DegreesCelsius;

                /// <summary>
                /// The temperature part is added only when it has a value, for example "Winds[9000
                /// ft, 230 deg, 45 knots, -7 C]".
                /// </summary>
                public override string ToString()
                {
                    if (DegreesCelsius.HasValue)
                    {
                        return "Winds[" + Altitude + " ft, "
                               + Direction + " deg, "
                               + Speed + " knots, "
                               + DegreesCelsius.Value + " C]";
                    }
                    return "Winds[" + Altitude + " ft, "
                           + Direction + " deg, "
                           + Speed + " knots]";
                }

                /// <summary>
                /// Forwards to Serialize so the interface and direct callers write the same bytes.
                /// </summary>
                public void BinSerialize(BinaryWriter writer)
                {
                    Serialize(writer);
                }

                /// <summary>
                /// Writes Altitude, Direction and Speed as Int32s, then a bool flag, then the
                /// temperature Int32 only when the flag is true. A level is 13 bytes without a
                /// temperature and 17 bytes with one.
                /// </summary>
                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(Altitude);
                    writer.Write(Direction);
                    writer.Write(Speed);
                    if (DegreesCelsius.HasValue)
                    {
                        writer.Write(true);
                        writer.Write(DegreesCelsius.Value);
                    }
                    else
                    {
                        writer.Write(false);
                    }
                }

                public void BinDeserialize(BinaryReader reader)
                {
                    Deserialize(reader);
                }

                /// <summary>
                /// Reads in exactly the order Serialize writes, so a change to either method must
                /// be made in both.
                /// </summary>
                public void Deserialize(BinaryReader reader)
                {
                    Altitude = reader.ReadInt32();
                    Direction = reader.ReadInt32();
                    Speed = reader.ReadInt32();
                    var hasTemp = reader.ReadBoolean();
                    if (hasTemp)
                    {
                        DegreesCelsius = reader.ReadInt32();
                    }
                    else
                    {
                        // Cleared so that a reused instance does not keep a temperature from an
                        // earlier read.
                        DegreesCelsius = null;
                    }
                }
            }

            /// <summary>
            /// Reads the airport, then the report time stored as an OLE Automation date double,
            /// then an Int32 level count followed by that many levels, then a location flag byte.
            /// </summary>
            public void Deserialize(BinaryReader reader)
            {
                Airport = reader.ReadString();
                DateReported_UTC = DateTime.FromOADate(reader.ReadDouble());
                var count = reader.ReadInt32();
                // A negative count leaves Forcasts as it was and reads no levels. A zero count
                // gives a new empty list.
                if (count >= 0)
                {
                    Forcasts = new System.Collections.Generic.List<WindsAloftForcastLevel>();
                    for (var i = 0; i < count; ++i)
                    {
                        var item = new WindsAloftForcastLevel();
                        item.BinDeserialize(reader);
                        Forcasts.Add(item);
                    }
                }
                // A nonzero byte means a coordinate follows in the stream. A zero byte means no
                // coordinate follows, and the location is set to Coordinate.Null.
                var locationNull = reader.ReadByte();
                if (locationNull != 0)
                {
                    Location = Coordinate.Null;
                    Location.BinDeserialize(reader);
                }
                else
                {
                    Location = Coordinate.Null;
                }
            }

            /// <summary>
            /// Adapts WindsAloft to the generic serializer interface by handing each call to the
            /// object's own methods.
            /// </summary>
            public class SectorSerializer : lorriRo.Data.ISerializer<WindsAloft>
            {
                /// <summary>
                /// Format 1 unless a caller sets another value.
                /// </summary>
                private ushort _serializationFormat = 1;
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }
                public BinaryReader Reader { get; set; }

                public SectorSerializer()
                {

                }

                public WindsAloft Deserialize(BinaryReader reader)
                {
                    var result = new WindsAloft();
                    result.Deserialize(reader);
                    return result;
                }

                public void Serialize(WindsAloft winds, BinaryWriter writer)
                {
                    // A null WindsAloft writes nothing, so the stream holds no record for it.
                    if (null != winds)
                    {
                        winds.Serialize(writer);
                    }
                }
            }

            public class Parser
            {
                /// <summary>
                /// Tokens are separated by spaces or line breaks. Empty tokens from repeated
                /// separators are dropped after the split.
                /// </summary>
                private static char[] _windsSplitters = " \r\n".ToCharArray();
                /// <summary>
                /// The characters that may come before the temperature digits in an ADS-B code.
                /// Only '-' makes the temperature negative.
                /// </summary>
                private static char[] _delimiterWinds = "+-=M".ToCharArray();

                public WindsAloft ParseFromADSB(string text)
                {
                    try
                    {
                        var winds = new WindsAloft();
                        var now = DateTime.Today;
                        // NUL characters are removed first so that padding does not stick to a
                        // token. Token 1 is the airport, token 2 is a DDHHMM time, and tokens 0
                        // and 3 are not read.
                        var tokens = text.Replace("\0", "").Split(_windsSplitters).Where(t => t.Length != 0).ToArray();
                        winds.Airport = tokens[1];
                        var timeStamp = tokens[2];
                        // The time needs at least six characters, for day, hour and minute. If the
                        // token list is too short, the index lookup above throws instead, and the
                        // outer catch returns null.
                        if (timeStamp.Length < 6)
                        {
                            Log.WarnLimited("ADSB.WindsAloft.Parse() - no Airport or invalid timeStamp: {0}", text);
                            return null;
                        }
                        // Year and month come from today's date, and only the day, hour and minute
                        // come from the report. A non-numeric time throws to the outer catch.
                        var day = int.Parse(timeStamp.Substring(0, 2));
                        var hour = int.Parse(timeStamp.Substring(2, 2));
                        var minute = int.Parse(timeStamp.Substring(4, 2));
                        winds.DateReported_UTC = SafeDateTime(now.Year, now.Month, day, hour, minute);
                        // The tokens after the first four are split evenly: first all the
                        // altitudes, then all the codes. For example, 8 tokens give count 2, with
                        // altitudes at 4 and 5 and codes at 6 and 7.
                        var count = (tokens.Length - 4) / 2;
                        // A report with more than 20 levels is rejected as a whole.
                        if (count > 20)
                        {
                            return null;
                        }
                        var tokenIndex = 3;
                        var failedParseCount = 0;
                        for (var i = 0; i < count; ++i)
                        {
                            ++tokenIndex;

                            var altitudeString = tokens[tokenIndex];
                            // A level's code sits count places after its altitude.
                            var code = tokens[tokenIndex + count];
                            try
                            {
                                var valid = true;
                                // The altitude must be all digits and at most six characters long.
                                // The code needs at least four characters, and its first four must
                                // be digits.
                                foreach (var c in altitudeString) if (c < '0' || c > '9') { valid = false; Log.WarnLimited("WindsAloft.ParseADSB() - invalid altitude: {0}, {1}", altitudeString, text); break; }
                                if (code.Length < 4 || altitudeString.Length > 6) 
                                { 
                                    valid = false; 
                                    Log.WarnLimited("WindsAloft.ParseADSB() - invalid code or Alt: {0}, {1}, {2}", code, altitudeString, text); 
                                }
                                else
                                {
                                    for (var j = 0; j < 4; j++)
                                    {
                                        if (!char.IsDigit(code[j]))
                                        {                                        
                                            Log.WarnLimited("WindsAloft.ParseADSB() - invalid code[{0}]: {1}, {2}", j, code, text);
                                            valid = false;
                                            break;
                                        }
                                    }
                                }
                                // A level that fails these checks is skipped without adding to
                                // failedParseCount. Only exceptions add to that count.
                                if (!valid)
                                {
                                    continue; //bad feeds here
                                }
                                var altitude = int.Parse(altitudeString);                                
                                int direction;
                                int speed;
                                int? temp;
                                // The "9900" code means light and variable. It is tested first
                                // because 99 × 10 would otherwise go through the over-360 rule
                                // below.
                                if (code.StartsWith("9900"))
                                {
                                    // light and variable direction (< 7knots)
                                    direction = 0;
                                    speed = 0;
                                }
                                else
                                {
                                    var directionString = code.Substring(0, 2);
                                    var speedString = code.Substring(2, 2);
                                    direction = int.Parse(directionString) * 10;
                                    speed = int.Parse(speedString);
                                    // Directions above 360 carry 100 knots of extra speed. For
                                    // example, "7325" gives 730, which becomes 230 degrees at 125
                                    // knots.
                                    if (direction > 360)
                                    {
                                        direction -= 500;
                                        speed += 100;
                                    }
                                }
                                temp = null;
                                // A temperature is read only when the code has six or more
                                // characters. After a delimiter, the digits that follow are used,
                                // so "2714-05" gives -5. With no delimiter and exactly six
                                // characters, the last two digits are made negative, so "234547"
                                // gives -47. Otherwise the temperature stays null.
                                if (code.Length >= 6)
                                {
                                    var deltaIndex = code.IndexOfAny(_delimiterWinds);
                                    if (deltaIndex != -1)
                                    {
                                        var deltaString = code.Substring(deltaIndex + 1);
                                        temp = int.Parse(deltaString);
                                        if (code[deltaIndex] == '-') temp = temp * -1;
                                    }
                                    else if (code.Length == 6)
                                        temp = -int.Parse(code.Substring(4, 2));
                                }
                                
                                winds.Forcasts.Add(new WindsAloftForcastLevel()
                                {
                                    Altitude = altitude,
                                    DegreesCelsius = temp,
                                    Direction = direction,
                                    Speed = speed,
                                });
                            }
                            catch (Exception ex)
                            {
                                // Each level that throws is counted. Only the first one is logged
                                // in detail, and a total is logged after the loop when there was
                                // more than one.
                                ++failedParseCount;
                                if (failedParseCount <= 1)
                                {
                                    Log.WarnLimited("WindsAloftParserFromADSB() - failed: {0}, {1}, {2}, {3}, {4}",
                                                    tokenIndex, altitudeString, code, text, ex);
                                }
                            }
                        }
                        if (failedParseCount > 1)
                        {
                            Log.WarnLimited("WindsAloftParserFromADSB() - total failed parses: #{0}", failedParseCount);
                        }
                        return winds;
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorLimited("WindsAloft.ParseFromADSB() - failed with exception: {0}, {1}", text, ex);
                        return null;
                    }
                }

                /// <summary>
                /// Token 0 is the airport, and each later token is a code for a fixed altitude. No
                /// exception is caught here, so a bad code throws to the caller.
                /// </summary>
                public WindsAloft ParseFromWeb(string text, DateTime reportedDate)
                {
                    var winds = new WindsAloft();
                    var tokens = text.Split(" \r\n".ToCharArray()).Where(t => t.Length != 0).ToArray();
                    // The codes are matched from the last one backward, starting at the top
                    // altitude. With 7 codes, they map to 9000 through 39000. A tenth code takes
                    // altitudeIndex below zero, and the array access throws.
                    int[] altitudes = { 3000, 6000, 9000, 12000, 18000, 24000, 30000, 34000, 39000 };
                    winds.Airport = tokens[0];
                    winds.DateReported_UTC = reportedDate;
                    var count = tokens.Length - 1;
                    var altitudeIndex = altitudes.Length - 1;
                    // Each level is inserted at the front, so Forcasts ends up in ascending
                    // altitude order.
                    for (var token = count; token >= 1; token--)
                    {
                        var code = tokens[token];
                        var altitude = altitudes[altitudeIndex];
                        int? temperature = null;
                        // Everything after the first four characters is parsed as the temperature,
                        // and any sign written there is kept.
                        if (code.Length > 4)
                        {
                            temperature = int.Parse(code.Substring(4));
                        }
                        int direction;
                        int speed;
                        if (code.StartsWith("9900"))
                        {
                            // light and variable direction (< 7knots)
                            direction = 0;
                            speed = 0;
                            // Negating a null temperature leaves it null.
                            if (altitude >= 30000)
                            {
                                temperature = -temperature;
                            }
                        }
                        else
                        {
                            direction = int.Parse(code.Substring(0, 2)) * 10;
                            speed = int.Parse(code.Substring(2, 2));
                            // At 30000 ft and above, the temperature digits have no sign and are
                            // read as negative. The "9900" calm code gets the same handling in its
                            // own branch above.
                            if (altitude >= 30000)
                            {
                                temperature = -temperature;
                            }                            
                            // For example, "731960" at 30000 ft gives 230 degrees, 119 knots and
                            // -60 C.
                            if (direction > 360)
                            {
                                direction -= 500;
                                speed += 100;
                            }
                        }
                        var level = new WindsAloftForcastLevel() { Altitude = altitude, DegreesCelsius = temperature, Direction = direction, Speed = speed };
                        winds.Forcasts.Insert(0, level);
                        --altitudeIndex;
                    }
                    return winds;
                }

                /// <summary>
                /// Rolls an hour over 23 into the next day, extra days into the next month, and a
                /// month over 12 into the next year. For example, day 30 at hour 24 in April
                /// becomes 1 May at hour 0. A day or minute that is still out of range makes the
                /// DateTime constructor throw.
                /// </summary>
                private DateTime SafeDateTime(int year, int month, int day, int hour, int minute)
                {
                    while (hour > 23)
                    {
                        hour -= 24;
                        day += 1;
                    }
                    // Measured once for the starting month. Each month step removes that same
                    // number of days.
                    var daysInMonth = DateTime.DaysInMonth(year, month);
                    while (day > daysInMonth)
                    {
                        day -= daysInMonth;
                        month += 1;
                    }
                    while (month > 12)
                    {
                        month -= 12;
                        year += 1;
                    }
                    return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
                }
            }
        }


        /// <summary>
        /// Stored in a byte. UNKNOWN and NotSet share the value 0, while Unknown is the separate
        /// value 5, so a comparison has to use the one that is meant.
        /// </summary>
        public enum FRType : byte
        {
            UNKNOWN = 0,
            VFR = 1,
            MVFR = 2,
            IFR = 3,
            LIFR = 4,
            /// <summary>No category asked for: as a minimum it lets every category through.</summary>
            NotSet = UNKNOWN,
            /// <summary>A category that could not be worked out (no report gives it).</summary>
            Unknown = 5,
        }

        /// <summary>
        /// The order must match CvgTot through CvgHigh in FullCloudMode. For example, Mid (2) added
        /// to CvgTot (5) gives CvgMid (7). Count equals _MAXVALUE_, which is 4, the number of real
        /// members.
        /// </summary>
        public enum CloudCoverageMode
        {
            TOTAL,
            Low,
            Mid,
            High,
            _MAXVALUE_,
            Count = _MAXVALUE_
        }

        public enum CloudMode : byte
        {
            _None,
            FR,
            Vis,
            Ceil,
            Nexrad,
            Cvg,
            CvgConv,
            Base,
            Top,
            _MAXVALUE_,

            // The names the mode switch uses.
            None = _None,
            /// <summary>
            /// These aliases share values with the members above. A switch cannot list both names
            /// of one value, and an enum name lookup may return either name.
            /// </summary>
            IFR = Vis,
            LIFR = Nexrad,
            Cient = Ceil,
        }

        /// <summary>
        /// Uses the same numbers as CloudMode from _None to Nexrad (0–4). From there it splits
        /// coverage into four members, so CvgConv is 9 here and 6 in CloudMode, and a plain cast
        /// between the two enums only holds up to Nexrad.
        /// </summary>
        public enum FullCloudMode : byte
        {
            _None,
            FR,
            GroundVis,
            Ceiling,
            Nexrad,
            CvgTot,
            CvgLow,
            CvgMid,
            CvgHigh,
            CvgConv,
            BaseAlt,
            TopAlt,

            // The names the mode switch and the shaders use.
            None = _None,
            IFR = GroundVis,
            LIFR = Nexrad,
            /// <summary>First coverage mode; CloudCoverageMode values are offsets from it.</summary>
            CvgHiLowMid = CvgTot,
            /// <summary>Vis to VisFR: the modes drawn with the flight-rules palette.</summary>
            Vis = FR,
            VisFR = GroundVis,
        }

        /// <summary>
        /// A layer number from 0 to 3. It matches WeatherLayers by 1 &lt;&lt; value: Clouds 0
        /// becomes 1, and METs 3 becomes 8.
        /// </summary>
        public enum WeatherLayer : byte
        {
            Clouds,
            Winds,
            MetarTAFs,
            METs
        }

        /// <summary>
        /// Bit flags, so several layers can be combined with | and tested with &amp;. _None (0)
        /// means no layer.
        /// </summary>
        [Flags]
        public enum WeatherLayers : uint
        {
            _None = 0,
            Clouds = 1,
            Winds = 2,
            MetarTAFs = 4,
            METs = 8,
        }
    }
}
