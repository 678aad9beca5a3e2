using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    public partial struct Obstruction
    {
        /// <summary>
        /// This class parses the Obstruction Database File.
        /// </summary>
        public class Importer
        {
            /// <summary>
            /// The offset employed before 0x80 is added for larger increment.
            /// </summary>
            public static Altitude MinAGL = Altitude.FromFeet(60);

            /// <summary>
            /// Parses the <paramref name="reader"/> and creates a List of terrain Obstruction structs from the
            /// fixed-column obstruction data, one record per line.
            /// </summary>
            /// <param name="reader">StreamReader containing database data</param>
            /// <param name="obstructionTypes">The list of Obstruction types (names) that were found in the dataset (emptied and reset on this call)</param>
            /// <returns>A list of terrain Obstruction structs</returns>
            private static List<Obstruction> ParseDataFile(TextReader reader, out List<string> obstructionTypes)
            {
                string dataline; // intermediate variable

                // Process the header data (we don't really care about, but must read to get position to data records )
                ObstructionType.ClearTypes();
                // The four header lines are skipped; recordNum starts at 4 so record numbers match
                // the file line numbers.
                reader.ReadLine(); // Skip header line
                reader.ReadLine(); // Skip header line
                reader.ReadLine(); // Skip header line
                reader.ReadLine(); // Skip header line

                List<Obstruction> result = new List<Obstruction>(8192);

                int recordNum = 4;
                int obstrWithError = 0;
                int unsupportedErs = 0;
                int unverifiedCount = 0;
                
                while ((dataline = reader.ReadLine()) != null)
                {
                    recordNum++;
                    // Progress is written to the console with a carriage return, which points to
                    // command-line importer use.
                    Console.Write("\r...Record: " + recordNum);

                    Obstruction obstr = _ParseDataLine(dataline);
                    
                    // Index 0 means the type list overflowed, so these records are counted but not
                    // imported.
                    if (obstr.Type.TypeIndex == 0)
                    {
                        unsupportedErs++;                        
                    }
                    else
                    {
                        result.Add(obstr);

                        if (obstr.HasAltitudeError || obstr.HasLocationError) obstrWithError++;
                        if (!obstr.IsVerified) unverifiedCount++;                        
                    }
                }

                var clevels = new Dictionary<string, int>();
                clevels.Add("< 10ft", 0);
                clevels.Add("10 - 25ft", 0);
                clevels.Add("25 - 50ft", 0);
                clevels.Add("50 - 100ft", 0);
                clevels.Add("100 - 250ft", 0);
                clevels.Add("250 - 500ft", 0);
                clevels.Add("500 - 1000ft", 0);
                clevels.Add("1000 - 2000ft", 0);
                clevels.Add("2000 - 3000ft", 0);
                clevels.Add("3000 - 4000ft", 0);
                clevels.Add("4000 - 5000ft", 0);
                clevels.Add("> 5000ft", 0);

                foreach (var obstr in result)
                {
                    // Buckets use the decoded and rounded-up AGL, not the source text, so a 9 ft
                    // source value counts as 20 ft.
                    if (obstr.AglFt <= 10) clevels["< 10ft"]++;
                    else if (obstr.AglFt <= 25) clevels["10 - 25ft"]++;
                    else if (obstr.AglFt <= 50) clevels["25 - 50ft"]++;
                    else if (obstr.AglFt <= 100) clevels["50 - 100ft"]++;
                    else if (obstr.AglFt <= 250) clevels["100 - 250ft"]++;
                    else if (obstr.AglFt <= 500) clevels["250 - 500ft"]++;
                    else if (obstr.AglFt <= 1000) clevels["500 - 1000ft"]++;
                    else if (obstr.AglFt <= 2000) clevels["1000 - 2000ft"]++;
                    else if (obstr.AglFt <= 3000) clevels["2000 - 3000ft"]++;
                    else if (obstr.AglFt <= 4000) clevels["3000 - 4000ft"]++;
                    else if (obstr.AglFt <= 5000) clevels["4000 - 5000ft"]++;
                    else if (obstr.AglFt > 5000) clevels["> 5000ft"]++;
                }

                Console.WriteLine();
                foreach (var success in clevels)
                {
                    Console.WriteLine("..." + success.Key + "=" + success.Value);
                }

                result.TrimExcess ();
                // Hands out the shared static list itself, so later imports or loads will change
                // what the caller sees.
                obstructionTypes = ObstructionType.NameList;
                Console.WriteLine();

                return result;
            }

            /// <summary>
            /// Parses the data line, converting it into a Obstruction struct element.
            /// </summary>
            /// <returns>The data line.</returns>
            /// <param name="dataline">Dataline.</param>
            private static Obstruction _ParseDataLine(string dataline)
            {
                // Column and offset values follow the fixed-column layout of the source file; a
                // short line throws here.
                bool isVerified = dataline [10] == 'O';


                // Chars 35-45 (LatDeg, LatMin, LatSec), char 46 (LatDirection)
                string latDeg    = dataline.Substring(35, 2);   // (0-90)
                string latMin    = dataline.Substring(38, 2);   // (0-60)
                string latSec    = dataline.Substring(41, 5);   // (0-60)
                char latDir      = dataline [46]; // N/S indicator

                // Chars 48-59 (LonDeg, LonMin, LonSec), char 60 (LonDirection)
                string lonDeg    = dataline.Substring(48, 3);    // 0-180 degrees
                string lonMin    = dataline.Substring(52, 2);    // 0-60 minutes
                string lonSec    = dataline.Substring(55, 5);	// 0-60 seconds
                char lonDir      = dataline [60];	// W/E indicator

                string typeName  = dataline.Substring(62, 18);	// e.g. "TOWER", "WINDMILL"
                char quantityChar = dataline [81];   // Quantity digit
                string aglText	 = dataline.Substring(83, 5);   // AGL in feet

                string mslText	= dataline.Substring(89, 5);	// MSL in feet
                string lightingText = dataline.Substring(95, 1);	// Lighting code

                char locationErrChar = dataline [97];	// Location error code (digit)
                char altitudeErrChar = dataline [99];	// Altitude error code (letter)
                string markingText = dataline.Substring(101, 1);	// Marking code

                #region Convert Lat/Lon to proper values

                bool isSouth = (latDir == 'S');
                Coordinate1 lat = _ParseCoordinate(latDeg, latMin, latSec, isSouth);

                bool isWest = (lonDir == 'W');
                Coordinate1 lon = _ParseCoordinate(lonDeg, lonMin, lonSec, isWest);

                Coordinate loc = new Coordinate(lat, lon);
                #endregion

                #region Initialize type name

                // Trim typeName
                int typeNameLen;
                for (typeNameLen = typeName.Length - 1; typeNameLen >= 0; --typeNameLen)
                {
                    if (typeName [typeNameLen] != ' ') break;
                }

                typeName = typeName.Substring(0, typeNameLen + 1);
                // The type name has its trailing spaces removed first, so padded and unpadded
                // spellings share one index.
                byte typeIdx = GetTypeIndex(typeName); // index 0 is used when the type list overflows.

                #endregion

                #region Count - Digit ASCII

                // Converts an ASCII digit to its value; a blank or non-digit gives a default of 1.
                int count = Char.IsDigit(quantityChar) ? (quantityChar - 48) : 1; // default almost always 1

                #endregion

                // Lighting
                LightingTypeCode lightingCode = ParseEnum<LightingTypeCode> (lightingText, LightingTypeCode.Unsupported);

                // Marking
                MarkingTypeCode markingCode = ParseEnum<MarkingTypeCode> (markingText, MarkingTypeCode.Unsupported);

                // Get Position Error Index (Horizontal)

                int locationErrorIndex;

                if (Char.IsDigit(locationErrChar))
                {
                    // '1' maps to index 0, so digits 1 to 9 give indices 0 to 8; '0' would give
                    // -1.
                    locationErrorIndex = locationErrChar - '1';
                }
                else
                {
                    // A blank means the best tolerance; any other non-digit means unknown.
                    if (locationErrChar == ' ') locationErrorIndex = 0;
                    else locationErrorIndex = 8;
                }
             
                // Get Altitude Error Index (Vertical)

                int altitudeErrorIndex = altitudeErrChar == ' ' ? 0 : altitudeErrChar - 'A';
                if (altitudeErrorIndex < 0 || altitudeErrorIndex > AltitudeTolerances.Length - 1) altitudeErrorIndex = AltitudeTolerances.Length - 1;
                Altitude altitudeError = Altitude.FromFeet(AltitudeTolerances [altitudeErrorIndex]);
                bool cantFindElevationError = (altitudeErrorIndex == AltitudeTolerances.Length - 1);


                //   _ 
                //  [ ] 
                // _[ ]  (MSL = AGL + Terrain)
                // |   |  <Terrain>
                // -------------

                Altitude agl = Altitude.FromFeet(_ParseIntString(aglText));

                // Max MSL - the reported MSL plus the altitude error.
                int msl = _ParseIntString(mslText) + altitudeError.Feet;

                // We can use the estimated AGL measurement to limit the MSL when its error is unknown.
                // Add in 1.5x the AGL height to give room for terrain adjustments (a structure may be on elevated terrain).  
                if(cantFindElevationError)  // Max error "unknown" code
                {
                    // Example: 1000 ft terrain with 375 ft AGL caps MSL at 1562 ft.
                    var terrainElev = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, true, loc);
                    var compactArea = Altitude.FromFeet((int)(1.5 * agl.Feet)); // 375 ft AGL becomes 562 extra feet
                    Altitude maxMSL = terrainElev + compactArea;

                    if (msl > maxMSL.Feet) msl = maxMSL.Feet;
                }
					
                ushort verMsl;

                // This equation double clamps the MSL value to be sure (normally MSL_MinFeet - MSL_MaxFeet)
                verMsl = (ushort) ((MathUtil.Clamp(msl, MSL_MinFeet, MSL_MaxFeet) - MSL_MinFeet + (MSL_Precision - 1)) / MSL_Precision);

			    // Return the converted struct
                return new Obstruction(loc, (byte)typeIdx, 
                    verMsl, agl, 
                    lightingCode, markingCode, 
                    isVerified, count,
                    locationErrorIndex, altitudeErrorIndex);
                        
            }

            /// <summary>
            /// Gets the index of the type.
            /// 
            /// Appends unknown types to the name list.  When more than 255 types exist, index 0 is returned.
            /// </summary>
            /// <returns>Returns the index of the found type, or inserted value in the ObstuctionType names array.</returns>
            /// <param name="typeStr">Type string.</param>
            private static byte GetTypeIndex(string typeStr)
            {
                int idx = ObstructionType.NameList.IndexOf(typeStr);
                if (idx < 0)
                {
                    idx = ObstructionType.NameList.Count;
                    ObstructionType.NameList.Add (typeStr);
                }

                // Indices from 256 up cannot fit a byte, but the name is still appended, so the
                // list keeps growing.
                if (idx > 255)
                {
                    Log.Error("Obstruction.Importer.TypeIndex overflow!  Can't be more than 255 types total!: {0}", typeStr);
                    idx = 0;
                }

                return (byte)idx;
            }


            /// <summary>
            /// Parses the int string.
            /// </summary>
            /// <returns>The int string.</returns>
            /// <param name="strVal">String value.</param>
            private static int _ParseIntString(string strVal)
            {
                try
                {
                    // Int32.Parse accepts the surrounding spaces of the fixed columns; a blank
                    // field logs an error and gives 0.
                    return Int32.Parse(strVal);
                }
                catch(Exception ex)
                {
                    Log.Error("ObstructionImporter._ParseIntString() - failed with exception: {0}, {1}", strVal, ex);
                    return 0;
                }
            }

            /// <summary>
            /// Parses the enum from the <paramref name="strVal"/> string argument.
            /// </summary>
            /// <returns>The enum.</returns>
            /// <param name="strVal">String value.</param>
            private static T ParseEnum<T>(string strVal, T defaultValue)
            {
                try
                {
                    // On failure the error is logged and defaultValue is returned, so each bad row
                    // produces a log entry.
                    return (T) Utilities.Enums.Parse (typeof(T), strVal);
                }
                catch(Exception ex)
                {
                    Log.Error("ObstructionImporter.ParseEnum() - failed with exception: {0}, {1}", strVal, ex);
                    return defaultValue;
                }
            }

            /// <summary>
            /// Parses the coordinate that is built from_degrees, minutes, seconds, isNegative.
            /// </summary>
            /// <returns>The coordinate.</returns>
            /// <param name="deg">Deg.</param>
            /// <param name="min">Minute.</param>
            /// <param name="sec">Second.</param>
            /// <param name="isNegative">If set to <c>true</c> is negative.</param>
            private static Coordinate1 _ParseCoordinate(string deg, string min, string sec, bool isNegative)
            {
                try
                {
                    var strDeg = Int32.Parse(deg);
                    var strMin = Int32.Parse(min);
                    var strSec = Double.Parse(sec, CurrentState.Culture);

                    // Example: 40°30'36" gives 40 + 0.5 + 0.01 = 40.51 degrees.
                    double degValue = strDeg + (strMin * 1.0 / 60) + (strSec * (1.0 / 3600));
                    if (isNegative) degValue *= -1;
					
                    return Coordinate1.FromDegrees (degValue);
                }
                catch(Exception ex)
                {
                    Log.Error("ObstructionImporter._ParseCoordinate() - failed with exception: {0}, {1}, {2}, {3}", deg, min, sec, ex);
                    // A failed parse places the obstruction at zero instead of dropping the
                    // record.
                    return Coordinate1.Zero;
                }
            }
        }
    }
}
