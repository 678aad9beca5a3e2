/*
 * Builds and takes apart the fixed-layout base names of filed-plan record files, and the folder
 * paths and search patterns built on them. A name joins the departure time, the cruise speed, the
 * padded start and end codes and a checksum of the route text, with a ".IFR" marker for IFR plans.
 * The same length constants drive both composing and splitting, so they must stay in step with the
 * composed layout. Paths come from the Storage folders plus a ".xml" suffix, and history paths add
 * a word for the plan state. Search patterns replace fields that may differ with runs of '?',
 * depending on how loose a match is allowed.
 */
using System;


using Math = System.Math;
using static lorriRo.ArincDB;

namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			public static class Naming
			{
				/// <summary>
				/// Speeds above this are clamped before formatting, so the speed field never needs
				/// more than four digits.
				/// </summary>
				public const int MaxSpeedKnots = 9999;

				public const string AirspeedFormatString = "0000";
				public const string TimeFormatString = "yyyyMMddHHmm";
				/// <summary>
				/// Two five-character waypoint codes joined by one underscore: 5 + 1 + 5 = 11.
				/// </summary>
				public const int RouteStartEndLength = 11;
				public const int WaypointCodeLength = 5;
				public const int CRCLength = 6;

				public const int SpeedLength = 4; // "0000"

				public const string PdfExt = ".pdf";
				public const string XmlExt = ".xml";
				public const string IfrExt = ".IFR";

				public const int XmlExtLength = 4;
				public const int IfrExtLength = 3;

				/// <summary>
				/// Example: a 120-knot cruise, start ABCD and end WXYZ on an IFR plan give the
				/// 12-digit UTC stamp, then _0120_ABCD__WXYZ_-, six hex digits and .IFR.
				/// </summary>
				public static string GetAutoNameForPlan(FlightPlan fp, AircraftProfile acp = null)
				{
					return _ComposeAutoName( 
						AsTimeString( fp.DepartureTimeUTC ),
						_GetAirspeed( acp ),
						RouteStartEndAsString( fp ),
						CalcRouteCRC_ForFP( fp ),
						fp.IsIFR );
				}

				private static Speed _GetAirspeed(AircraftProfile acp)
				{
					// A null argument falls back to the current profile; if that is also null, or
					// its cruise speed is null, 100 knots is used.
					acp = acp ?? AircraftProfile.Current;
					return acp?.CruiseSpeed ?? Speed.FromKnots( 100 );
				}
				private static string _GetIfrPart(bool isIFR)
				{
					return isIFR ? IfrExt : "";
				}
				internal static string _ComposeAutoName(string departureTimeStr, Speed airspeed, string routeStartEnd, string crc, bool isIFR)
				{
					return _ComposeAutoName( departureTimeStr, airspeed, routeStartEnd, crc, _GetIfrPart( isIFR ) );
				}
				private static string _ComposeAutoName(string departureTimeStr, Speed airspeed, string routeStartEnd, string crc, string ifr)
				{
					// Example: 12000 knots is clamped to 9999, and 85 knots prints as 0085. The
					// route part and the checksum are joined by '-', not '_'.
					return $"{departureTimeStr}_{Math.Min(MaxSpeedKnots,airspeed.Knots).ToString( AirspeedFormatString )}_{routeStartEnd}-{crc}{ifr}";
				}
				/// <summary>
				/// Joins already-formatted parts unchanged, with start and end as separate fields,
				/// which fits the six-field layout of FilenameLengths2.
				/// </summary>
				public static string ComposeAutoName(string departureTimeStr, string airspeedKnots, string routeStart, string routeEnd, string crc, string ifr)
				{
					return $"{departureTimeStr}_{airspeedKnots}_{routeStart}_{routeEnd}-{crc}{ifr}";
				}

				public static string AsTimeString(DateTime departureTimeUTC)
				{
					return departureTimeUTC.ToString( TimeFormatString );
				}
				public static string ExtractDepartureTimePrefix(string filenameBase)
				{
					// Expects a base at least 12 characters long; Substring throws on a shorter
					// string.
					return filenameBase.Substring( 0, TimeFormatString.Length );
				}

				/// <summary>
				/// Field widths, in order, for the five-field split; changing the name layout means
				/// changing these too.
				/// </summary>
				public static int[]	FilenameLengths = new int[] {
					TimeFormatString.Length,
					AirspeedFormatString.Length,
					Naming.RouteStartEndLength,
					Naming.CRCLength,
					Naming.IfrExtLength
				};
				/// <summary>
				/// The same widths, with the route part split into two five-character waypoint
				/// codes for the six-field split.
				/// </summary>
				public static int[] FilenameLengths2 = new int[]
				{
					TimeFormatString.Length,
					AirspeedFormatString.Length,
					Naming.WaypointCodeLength,
					Naming.WaypointCodeLength,
					Naming.CRCLength,
					Naming.IfrExtLength
				};
				/// <summary>
				/// Runs of '?' as wide as each field; in a file search pattern each '?' matches one
				/// character, so these replace a field that may differ.
				/// </summary>
				private static string PatternForTimeString = Utilities.RepeatChar( '?', TimeFormatString.Length );
				private static string PatternForCRC = Utilities.RepeatChar( '?', CRCLength );
				private static string PatternForSpeed = Utilities.RepeatChar( '?', SpeedLength );
				public static readonly string IfrXmlExt = IfrExt + XmlExt;

				/// <summary>
				/// On failure the tuple holds empty strings rather than nulls, so callers must
				/// check the return value.
				/// </summary>
				public static bool SplitFilenameBase(string filenameBase, out (string time, string speed, string start, string end, string crc, string ifr) results)
				{
					if( Utilities.SplitByLengths( filenameBase, FilenameLengths2, out var split ) == false )
					{
						results = ("", "", "", "", "", "");
						return false;
					}
					results = (split[0], split[1], split[2], split[3],split[4],split[5]);
					return true;
				}
				public static bool SplitFilenameBase(string filenameBase, out (string time, string speed, string routeStartEnd, string crc, string ifr) results)
				{
					if( Utilities.SplitByLengths( filenameBase, FilenameLengths, out var split ) == false )
					{
						results = ("", "", "", "", "");
						return false;
					}
					results = (split[0], split[1], split[2], split[3],split[4]);
					return true;
				}

				/* FilenameExcludeTime
				 * 
				 * Particularly helpful for some error cases, when
				 * we want an approximate filepattern to match against.
				 */
				public static string FilenameExcludeTime(string filenameBase)
				{
					int departureTimeSize = TimeFormatString.Length;
					// Skips the 12 time characters and the separator after them, so the result
					// starts at the speed field.
					return Utilities.SafeSubString( filenameBase, departureTimeSize + 1, 0 );
				}

				public static string  RouteStartEndAsString(FiledPlan ffp)
				{
					return RouteStartEndAsString( ffp.DeparturePoint, ffp.Destination );
				}
				public static string RouteStartEndAsString(FlightPlan fp)
				{
					// A plan with no take-off point gets "NONE" as its start, and a missing end
					// repeats the start; e.g. start ABCD with no end becomes ABCD__ABCD_.
					var (start, end, _) = StartAndEnd( fp );
					start = start ?? "NONE";
					end = end ?? start;
					return RouteStartEndAsString( start, end );
				}
				private static string RouteStartEndAsString(string departurePoint, string destination)
				{
					// PadRight only lengthens, so a code over five characters, such as a location
					// code, is kept whole and makes this part longer than RouteStartEndLength. The
					// "XXXXX" fallback is reached only through the FiledPlan overload, since the
					// FlightPlan overload replaces nulls first.
					return (departurePoint?.PadRight( WaypointCodeLength, '_' ) ?? "XXXXX")
						+ "_"
						+ (destination?.PadRight( WaypointCodeLength, '_' ) ?? "XXXXX");
				}

				public static string CalcRouteCRC_ForFP(FlightPlan fp)
				{
					// The checksum covers the intermediate route text, not the start and end codes
					// already in the name; a plan with only a departure gives an empty route.
					var route = FiledPlan.RouteBuilder.ParseRoute(fp);
					return CalcRouteCRC_ForRoute( route );
				}
				public static string CalcRouteCRC_ForRoute(string route, int crcLength = CRCLength)
				{
					// Keeps the last six hex digits of the route's string hash, and a null route
					// hashes as 0. The hash is computed here, so the same route gives the same
					// checksum after the app restarts.
					return Utilities.EndN( (route == null ? 0 : _StableStringHash( route )).ToString("X"), crcLength, '0' );
				}
				private static int _StableStringHash(string s)
				{
					// Each character is XORed into the running value, which is then multiplied
					// with 32-bit wrap-around under unchecked. The final cast to int may be
					// negative, and ToString("X") then prints its two's-complement bits.
					unchecked
					{
						uint h = 2166136261;
						foreach( char c in s )
						{
							h ^= c;
							h *= 16777619;
						}
						return (int)h;
					}
				}
				
				public static string GetFilepathInRecents(FlightPlan fp, out string baseFilename, AircraftProfile acp = null)
				{
					// Also hands back the base name through the out parameter, so callers can
					// reuse it without recomputing it.
					baseFilename = fp.GetFiledPlanBaseName(acp);
					return _GetFilepathInRecents( baseFilename, fp.IsIFR );
				}
				public static string GetFilepathInRecents(FiledPlan ffp)
				{
					return _GetFilepathInRecents( ffp.FilenameBase, ffp.IsIFR );
				}
				private static string _GetFilepathInRecents(string baseFilename, bool isIFR)
				{
					// Recent copies use the plain .xml suffix whatever isIFR is.
					return FiledPlan.Storage.RecentFolder + baseFilename + _GetFilenameSuffix(isIFR);
				}

				internal static string GetFilepathInHistory(FiledPlan ffp)
				{
					return GetFilepathInHistory( ffp.FilenameBase, ffp.State, ffp.IsIFR );
				}
				private static string GetFilepathInHistory(string baseFilename, FiledPlanState state, bool isIFR)
				{
					// A null or empty base gives null rather than a bare folder path.
					if( string.IsNullOrEmpty( baseFilename ) )
						return null;
					
					var stateSuffix = GetFilenameStateSuffix( state );
					// Example: base B in state Filed gives HistoryFolder + "B.Filed.xml".
					return $"{FiledPlan.Storage.HistoryFolder}{baseFilename}.{stateSuffix}{_GetFilenameSuffix( isIFR )}";
				}
				public static string GetFilenameStateSuffix(FiledPlanState state)
				{
					// Several states share a word: both never-filed states map to Unfiled, and
					// archived filed or active plans map to Expired.
					switch( state )
					{
						case FiledPlanState.NeverFiled:
						case FiledPlanState.Archived_ButNeverFiled:
							return "Unfiled";

						case FiledPlanState.Filed:
							return "Filed";
						case FiledPlanState.Activated:
							return "Activated";
						case FiledPlanState.Archived_Filed:
						case FiledPlanState.Archived_Active:
							return "Expired";
						case FiledPlanState.Archived_Cancelled:
							return "Cancelled";
						case FiledPlanState.Archived_Closed:
							return "Closed";
					}

					// Any state not listed is logged and its enum name is used, so a path is still
					// built.
					Log.CodingError( "FFP.GetFilenameStateSuffix() - unexpected State: {0}", state );
					return state.ToString();
				}
				internal static string _GetFilePattern(bool isIFR)
				{
					// Matches every record file, or with isIFR only those ending in .IFR.xml.
					return "*" + _GetFilePatternSuffix(isIFR);
				}
				private static string _GetSimilarFilePattern(string filenameBase, bool isIFR)
				{
					string timePrefix = Naming.PatternForTimeString;	// ????????????
					string legend = FiledPlan.Naming.FilenameExcludeTime( filenameBase );  // 0335_TSIR__CYNJ_-FFFFFF

					// Only the time is replaced by '?' wildcards; speed, route and checksum are
					// kept.
					return       timePrefix + "_" + legend + _GetFilenameSuffix( isIFR );
				}
				internal static string _GetSearchFilePattern(string filenameBase, bool isIFR, FFPCompatibility maxCompat)
				{
					// Returns null when the base does not split into the five fixed-width fields.
					if( SplitFilenameBase( filenameBase, out (string time, string speed, string routeStartEnd, string crc, string ifr) split ) == false )
					{
						return null;
					}

					var (useTimePrefix, useSpeed, useCrc) = _GetSearchPatternKeeps(maxCompat);

					var departureTimePat = useTimePrefix ? split.time : Naming.PatternForTimeString;
					var speedPat = useSpeed ? split.speed : Naming.PatternForSpeed;
					var crcPat = useCrc ? split.crc : Naming.PatternForCRC;

					// The route start-end field is always kept; the IFR part of the split is
					// ignored, and the suffix comes from isIFR instead.
					return $"{departureTimePat}_{speedPat}_{split.routeStartEnd}-{crcPat}{_GetFilePatternSuffix(isIFR)}";
				}
				private static (bool useTimePrefix, bool useSpeed, bool useCrc) _GetSearchPatternKeeps(FFPCompatibility maxCompat)
				{
					// These comparisons depend on the declared order of FFPCompatibility: only
					// ExactMatch keeps the time, values below DepartureTime keep the speed, and
					// values below DepartureTime_Speed keep the checksum.
					bool useTimePrefix = maxCompat == FFPCompatibility.ExactMatch;
					bool useSpeed = maxCompat < FFPCompatibility.DepartureTime;
					bool useCrc = maxCompat < FFPCompatibility.DepartureTime_Speed;

					return (useTimePrefix, useSpeed, useCrc);
				}
				internal static string _GetFilenameSuffix(bool isIFR)
				{
					return XmlExt;
				}				
				internal static string _GetFilePatternSuffix(bool isIFR)
				{
					// Unlike _GetFilenameSuffix, this distinguishes IFR: their patterns need
					// ".IFR.xml".
					return isIFR ? IfrXmlExt : XmlExt;
				}

				public static string GetBasenameFromFilename(string filename)
				{
					// Only a trailing ".xml" is removed, so an IFR name keeps its marker:
					// name.IFR.xml becomes name.IFR.
					if( filename.EndsWith( XmlExt ) )
					{
						return filename.Substring( 0, filename.Length - XmlExtLength );
					}
					return filename;
				}
				public static (string, string, Waypoint) StartAndEnd(FlightPlan fp)
				{
					// No take-off point means all three results are null, which
					// RouteStartEndAsString turns into NONE.
					var wpStart = fp.GetTakeOffPoint(1);
					if( wpStart == null )
						return (null,null,null);
					
					var departurePoint = RouteBuilder.GetWaypointCode( wpStart, true );
					// The end is the landing airport found after the take-off point, or the
					// route's last waypoint when there is none.
					var wpEnd = fp.GetLandingAirport( wpStart ) ?? fp.Route.LastWaypoint;

					// The destination code is null only when the end is the very same waypoint
					// object as the start and the route has at most two waypoints; that waypoint
					// is still returned as the third item.
					var destination = ReferenceEquals( wpEnd, wpStart ) && fp.Route.Count <= 2 ? null :
						RouteBuilder.GetWaypointCode( wpEnd, true );

					return (departurePoint, destination, wpEnd);
				}
			}
		}
	}
}
