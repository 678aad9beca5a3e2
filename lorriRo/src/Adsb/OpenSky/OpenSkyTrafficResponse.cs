/*
 * Reads an OpenSky states response by scanning the text by hand. The constructor takes the time
 * value, then walks each inner bracketed state array and hands its contents to
 * OpenSkyTraffic.TryParse. TryParse splits one array on commas and maps its 18 positions to typed
 * properties, using GetStr, GetInt and GetFloat to turn the literal null into a null value. The
 * scan stops at the first array TryParse rejects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace lorriRo.Adsb.OpenSky
{
    public class OpenSkyTrafficResponse
    {
        #region Automatic Code Generation

        /// <summary>
        /// Seconds value taken from the text; it stays 0 when the input lacks the expected prefix
        /// and suffix.
        /// </summary>
        public int Time { get; set; }

        public OpenSkyTrafficResponse(string str)
        {
            // Only text that starts exactly with {"time": and ends with ]]} is parsed; anything
            // else, including an empty states list, leaves Time at 0.
            if (str.StartsWith("{\"time\":") && str.EndsWith("]]}"))
            {
                // Parse Time
                // {"time":1587842545, "states":[]]}
                var timeStartPos = str.IndexOf(':');
                var timeEndPos = str.IndexOf(',');

                // Parse startPos
                // {"time":1587842545, "states":[["78054d",	, , , , , , , , , , , , ]]}
                var startPos = str.IndexOf("[[") + 1;    // skipping "states":"[["
            
                // Time is the text between the first colon and the first comma, so the time field
                // must come first; for {"time":1587842545,... the colon is at index 7 and the
                // substring from index 8 up to the comma is 1587842545.
                Time = int.Parse(str.Substring(timeStartPos + 1, timeEndPos - timeStartPos - 1));

                // startPos points at the second bracket of [[, the opening bracket of the first
                // state, and endPos at the first ] after it, so each pass takes the text strictly
                // between one [ and its ].
                var endPos = str.IndexOf("]", startPos);
                while( endPos > startPos )
                {
                    var result = OpenSkyTraffic.TryParse(str.Substring(startPos + 1, endPos - startPos - 1));
                    if (result == null)
                        break;

                    // Skips the ] and the comma so startPos lands on the next state's [ when
                    // states are joined by ],[ with no space; after the last state it lands on the
                    // closing }, IndexOf returns -1 and the loop ends.
                    startPos = endPos + 2;  // ", "
                    endPos = str.IndexOf("]", startPos);
                }
            }

        }

        #endregion
    }

    /// <summary>
    /// One aircraft state parsed from a single OpenSky state array; nullable members stay null when
    /// the source field is the literal null.
    /// </summary>
    public class OpenSkyTraffic
    {
        public uint TransponderId { get; set; }
        public string Callsign { get; set; }
        public string OriginCountry { get; set; }
 
        public int? LastPositionUpdateSeconds { get; set; }
        public int? LastGeneralUpdateSeconds { get; set; }

        public float? Lat { get; set; }
        public float? Lon { get; set; }
        public float? BaroAltitudeMeters { get; set; }
        public bool OnGround { get; set; }

        public float? SpeedMetersPerSec { get; set; }
        public float? TrackDegrees { get; set; }
        public float? VerticalSpeedMetersPerSec { get; set; }

        public object Sensors { get; set; }
        public float? GeoAltitudeMeters { get; set; }

        public string Squawk { get; set; }
        public bool IsSpecialPurpose { get; set; }
        public int PositionSource { get; set; }
        public int Category { get; set; }

        public static OpenSkyTraffic TryParse(string str)
        {
            //Format: ["4d2204", "RFR160  ", "Norway", 1587841184, 1587771828, 12.0224, 58.3801, null, true, 0, 261.566772, null, null, null, "4777", false, 0, 0]
            //ICAO24 transponder id: "4d2204"
            //call sign: "RFR160  ",
            //origin country: "Norway",
            //timestamp: 1587841184,
            //last position: 1587771828,
            //longitude: 12.0224,
            //latitude: 58.3801,
            //baro_altitude: null,
            //on_groud: true,
            //velocity: 0,
            //true_track: 261.566772,
            //vertical_rate: null,
            //sensors: null,
            //geo_altiude: null,
            //squawk: "4777",
            //special_purpose: false,
            //position_source: 0,
            //category: 0

            var parts = str.Split(',');

            // Exactly 18 comma-separated parts are required, and the first must parse as
            // hexadecimal, e.g. "4d2204" gives 5054980; otherwise null is returned. A comma inside
            // a quoted field changes the count and rejects the entry.
            if( parts.Length == 18 && uint.TryParse(GetStr(parts[0]), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var transponderId))
            {
                // Part 12 is never read, so Sensors stays null; parts 8, 15, 16 and 17 go through
                // bool.Parse and int.Parse, which throw rather than return null on other text.
                return new OpenSkyTraffic
                {
                    TransponderId = transponderId,
                    Callsign = GetStr(parts[1]),
                    OriginCountry = GetStr(parts[2]),
                    LastPositionUpdateSeconds = GetInt(parts[3]),
                    LastGeneralUpdateSeconds = GetInt(parts[4]),
                    Lon = GetFloat(parts[5]),
                    Lat = GetFloat(parts[6]),
                    BaroAltitudeMeters = GetFloat(parts[7]),
                    OnGround = bool.Parse(parts[8]),
                    SpeedMetersPerSec = GetFloat(parts[9]),
                    TrackDegrees = GetFloat(parts[10]),
                    VerticalSpeedMetersPerSec = GetFloat(parts[11]),
                    GeoAltitudeMeters = GetFloat(parts[13]),
                    Squawk = GetStr(parts[14]),
                    IsSpecialPurpose = bool.Parse(parts[15]),
                    PositionSource = int.Parse(parts[16]),
                    Category = int.Parse(parts[17]),
                };
            }

            return null;
        }

        private static string GetStr(string str)
        {
            // Removes every double quote and then surrounding whitespace, so "RFR160  " becomes
            // RFR160 and a quoted "null" also yields null.
            str = str.Replace("\"", "").Trim();
            if (str == ("null"))
                return null;

            return str;
        }

        private static int? GetInt(string str)
        {
            // Only the exact text null maps to null; there is no trimming here, and other
            // non-integer text makes int.Parse throw.
            if (str == "null")
                return null;
            return int.Parse(str);
        }

        private static float? GetFloat(string str)
        {
            if (str == "null")
                return null;
            // The invariant culture makes the period the decimal separator, e.g. 58.3801, whatever
            // the machine's regional settings.
            return float.Parse(str, CultureInfo.InvariantCulture);
        }

    }
}
