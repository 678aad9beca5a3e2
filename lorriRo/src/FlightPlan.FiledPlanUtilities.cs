/*
 * Provides helpers around filed plans: time formatting and comparison for FSS and for display, the
 * leg of a route a filing covers, and aircraft-type lookup. Timing turns DateTimes and durations
 * into FSS and readable strings and reads the yyyyMMddHHmm stamp from record file names. FiledLeg
 * picks the take-off and landing waypoints for one leg of a route. AircraftType.FindMatches scans
 * a text database line by line, builds Info records with Info.FromString, and ranks them as exact
 * or partial matches.
 */
using System;
using System.Collections.Generic;
using static lorriRo.GeoShape;
using System.Globalization;
using System.IO;

using Environment = System.Environment;

namespace lorriRo
{
	//======================================================================================

	public partial class FlightPlan
	{
		//=================================================================================================

		public partial class FiledPlan
		{
			#region Timing
			
			public static class Timing
			{
				/// <summary>
				/// The window, in minutes either way, within which a departure-time change still
				/// counts as similar.
				/// </summary>
				const double AllowedChangeInDepartureTimeMinutes = 120;

				#region Format Conversions
				/// <summary>
				/// Converts a DateTime to the format required by FSS.
				/// </summary>
				/// <param name="dt">the DateTime of format yyyyMMddHHmm</param>
				public static string GetFssTimeFormat(DateTime dt)
				{
					// The seconds are always written as ":00.0". For example, hour 9 and minute 5
					// give "T09:05:00.0".
					return string.Format("{0}-{1}-{2}T{3}:{4}:00.0",
						dt.Year.ToString("0000"), dt.Month.ToString("00"), dt.Day.ToString("00"),
						dt.Hour.ToString("00"), dt.Minute.ToString("00"));
				}

				/// <summary>
				/// Converts a Time to the PT HH:mm format required by FSS.
				/// </summary>
				/// <param name="duration">The duration to use.  Null and less than 1 minute will default to 1 hour</param>
				public static string GetFssDurationFormat(Time duration)
				{
					if (duration.IsNull || duration < Time.FromMinutes(1))
					{
						// FSS doesn't handle PT00:xx:00
						duration = Time.FromHours(1);
					}

					// Splits into whole hours and the truncated remaining minutes. For example, 90
					// minutes gives "PT1H30M", and 45 seconds falls back to "PT1H0M".
					int hours = (int)duration.ToHours();
					Time minutes = duration - Time.FromHours(hours);
					int nMinutes = (int)minutes.ToMinutes();
					// Carries a minute part of 60 or more into the hours.
					while (nMinutes >= 60)
					{
						nMinutes -= 60;
						++hours;
					}

					return string.Format("PT{0}H{1}M", hours, nMinutes);
				}

				/// <summary>
				/// Converts milliseconds into a readable time format string.
				/// </summary>
				public static string GetDisplayDurationFormat(long msec)
				{
					string sign = "";
					// A negative input is made positive and marked with a leading "-".
					if (msec < 0)
					{
						msec = -msec;
						sign = "-";
					}
					Time duration = Time.FromMilliseconds(msec);

					int hours = (int)duration.ToHours();
					Time minutes = duration - Time.FromHours(hours);
					int nMinutes = (int)minutes.ToMinutes();
					if (hours > 0)
					{
						// From 48 hours on, whole days are shown, and minutes are dropped. For
						// example, 50 h gives "2 days, 2 hr", 72 h gives "3 days", and 200 h gives
						// "8 days", since hours are also dropped from 7 days up.
						if (hours >= 24 * 2)
						{
							int days = hours / 24;
							hours -= (days * 24);
							if (hours < 1 || days >= 7)
							{
								return sign + days.ToString() + " days";
							}
							return sign + days.ToString() + " days, " + hours.ToString() + " hr";
						}
						// Below 48 hours, hours are not folded into days. 2 h exactly gives "2
						// hrs", 1 h exactly gives "1 hr, 0 min", and 30 h 15 m gives "30 hr, 15
						// min".
						if (nMinutes == 0 && hours > 1)
						{
							return sign + hours.ToString() + " hrs";
						}
						return sign + hours.ToString() + " hr, " + nMinutes.ToString() + " min";
					}
					return sign + nMinutes.ToString() + " min";
				}

				/// <summary>
				/// Converts a DateTime to a readable format string
				/// </summary>
				public static string GetDisplayTimeFormat(DateTime dt)
				{
					// The time part follows the current culture's short time pattern. Formatting
					// the year with "00" still writes it in full.
					string timeStr = dt.ToShortTimeString();
					var year = dt.Year;
					return dt.Month.ToString() + "/" + dt.Day.ToString() + "/" + year.ToString("00") + ", " + timeStr;
				}
				#endregion Format Conversions

				#region Comparison
				public static bool IsDepartureTimeClose(TimeSpan deltaTime)
				{
					return IsDepartureTimeSimilar(deltaTime.TotalMinutes);
				}

				public static bool IsDepartureTimeSimilar(double minutes)
				{
					// The bound is inclusive: 120 minutes is similar and 121 is not.
					return Math.Abs(minutes) <= AllowedChangeInDepartureTimeMinutes;
				}
				#endregion Comparison

				#region MatchingUtilities
				public static TimeSpan DepartureTimeChange(FlightPlan.FiledPlan ffp, FlightPlan fp)
				{
					// Positive when the filed record departs later than the flight plan.
					return ffp.DepartureTimeUTC - fp.DepartureTimeUTC;
				}

				public static TimeSpan CalcDepartureTimeDelta(string filename1, string filename2)
				{
					DateTime dt = FlightPlan.FiledPlan.Timing.ParseFilenameDateStamp(filename1);
					var nuke = FlightPlan.FiledPlan.Timing.ParseFilenameDateStamp(filename2);
					// Positive when the second file's stamp is later than the first's.
					return nuke - dt;
				}

				public static DateTime ParseFilenameDateStamp(string filenameBase)
				{
					try
					{
						var x = FlightPlan.FiledPlan.Naming.ExtractDepartureTimePrefix(filenameBase);
						// Reads the stamp prefix of the base name exactly as yyyyMMddHHmm in the
						// invariant culture.
						return DateTime.ParseExact(x, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("ParseFilenameDateStamp - parse failed (bad file name?): {0}", ex);
						// Callers get DateTime.MinValue instead of an exception, so an unparsable
						// name sorts before any real time.
						return DateTime.MinValue;
					}
				}
				#endregion MatchingUtilities
			}
			#endregion Timing
		}

		//=================================================================================================
		#region FiledLeg

		/// <summary>
		/// Represents an (arbitrary, usually intermediate) trip between two airports on the route.
		/// </summary>
		public class FiledLeg
		{
			public FlightPlan Plan;
			public Waypoint TakeOffWP;
			public Waypoint LandingWP;
			public bool IsMultiLegPlan;

			#region Construction
			public FiledLeg(FlightPlan fp, Coordinate currLoc, bool isTakeOff)
			{
				Plan = fp;

				// By default, the leg is the entire flight
				TakeOffWP = fp.Route.FirstWaypoint;
				// By default, the leg runs from the first waypoint to the first landing airport
				// after it. With no such airport, it runs to the last waypoint.
				LandingWP = fp.GetLandingAirport(TakeOffWP) ?? fp.Route.LastWaypoint;

				IsMultiLegPlan = false;

				// If it is a multi-leg flight...
				if (LandingWP != fp.Route.LastWaypoint)
				{
					// A landing before the route's end means several legs, so the leg is rebuilt
					// around the take-off point from _FindNearestTakeOffPoint.
					Waypoint wp = _FindNearestTakeOffPoint();
					
					// Use the nearest take off point to the current location, if possible
					if (isTakeOff)
					{
						TakeOffWP = wp;
						LandingWP = Plan.GetLandingAirport(TakeOffWP);
					}
					else
					{
						LandingWP = wp;
						// Going backwards to the take off point can be trickier
						TakeOffWP = LandingWP.PreviousTakeOffLocation ?? Plan.Route.FirstWaypoint;
					}
				}

				// True whenever the chosen leg does not span the whole route.
				IsMultiLegPlan = TakeOffWP != fp.Route.FirstWaypoint || LandingWP != fp.Route.LastWaypoint;
			}

			private Waypoint _FindNearestTakeOffPoint()
			{
				var nearest = TakeOffWP;
				return TakeOffWP;
			}

			#endregion Construction
		}
		#endregion FiledLeg	

		//=================================================================================================
		#region AircraftType
		//
		public class AircraftType
		{
			#region Type Info Database
			
			// This is the full defnition of aircraft types
			public static readonly string FilePath1 = Constants.StaticDataDir + "AircraftInfo.txt";

			// This is the cut down database used for display
			public static readonly string FilePath2 = Constants.AssetsDir + "AircraftInfo.txt";

			public static List<FlightPlan.AircraftType.Info> FindMatches(string search, out bool tooManyFound)
			{
				tooManyFound = false;
				// Lower-casing makes all the comparisons below case-insensitive. A null search
				// throws here.
				search = search.ToLower();
				string path = FilePath1;
				// The display database is used when present. Otherwise the full definition file is
				// read.
				if (File.Exists(FilePath2))
				{
					path = FilePath2;
				}

				var exactMatches = new List<FlightPlan.AircraftType.Info>();
				var partialMatches = new List<FlightPlan.AircraftType.Info>();
				using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var reader = new StreamReader(fileStream);

					while (!reader.EndOfStream)
					{
						string line = reader.ReadLine();
						// A cheap substring test on the raw line skips parsing lines that cannot
						// match.
						if (line != null && line.ToLower().Contains(search))
						{
							var infos = FlightPlan.AircraftType.Info.FromString(line);
							if (infos != null)
							{
								foreach (var info in infos)
								{
									if (info != null)
									{
										string code = info.ICAOCode.ToLower();
										string manu = info.Manufacturer.ToLower();
										string model = info.Model.ToLower();
										// Matches on an exact code, an exact manufacturer, or a
										// model or code prefix all go to the first tier. Any other
										// substring hit in the code, manufacturer or model goes to
										// the second tier.
										if (code == search)
										{
											exactMatches.Add(info);
										}
										else if (manu == search || model.StartsWith(search) || code.StartsWith(search))
										{
											exactMatches.Add(info);
										}
										else if (code.Contains(search) || manu.Contains(search) || model.Contains(search))
										{
											partialMatches.Add(info);
										}

										// tooManyFound is set once the two lists hold 101 entries
										// together, and the rest of the current line's infos are
										// skipped.
										if (exactMatches.Count + partialMatches.Count >= 101)
										{
											tooManyFound = true;
											break;
										}
									}
								}
							}
						}
					}
				}
				
				// With no first-tier hit and a 3- or 4-character search, a manual entry is
				// offered. For example, "abc" becomes code "ABC" with an unknown manufacturer.
				if (exactMatches.Count == 0 && search.Length >= 3 && search.Length <= 4)
				{
					// adding an unknown type is only proper if the search is the width of an aircraft code and if it cannot be mis-read.
					// The biggest problem here is that there could be legacy data in the database that fails.
					// That is mostly fixed now (since 5/2019), but might as well keep the check.
					partialMatches.Add(new Info(search.ToUpper(), "Unknown", "Unknown / Manually Entered", "ZZZ"));
				}

				// The order is first-tier matches, then partial matches, then the shared
				// UnknownType entry, which is always last.
				exactMatches.AddRange(partialMatches);

				exactMatches.Add(Info.UnknownType);

				return exactMatches;
			}

			#endregion Type Info Database

			#region Info
			public class Info
			{
				public string ICAOCode;
				public string Classification;
				public string Category;
				public string Manufacturer;
				public string Model;
				public double? WingSpanFt;
				public double? LengthFt;
				public double? HeightFt;
				public int? TakeOffDistanceFt;
				public int? LandingDistanceFt;
				public int? AbsoluteCeilingFt;
				public int? OptimumCeilingFt;
				public int? MaximumSpeedKt;
				public int? OptimumSpeedKt;
				public int? FuelCapacity;
				public int? MaxTakeoffWeightLbs;
				public int? MaxRangeNm;
				public int? Seats;
				public int? MaxClimbRatefpm;

				public Info() { }

				public Info(string icaoCode, string manufacturer, string model, string classification)
				{
					ICAOCode = icaoCode;
					Manufacturer = manufacturer;
					Model = model;
					Classification = classification;
					Category = "";
				}

				/// <summary>
				/// Reads the pipe form ICAO|Model|Manufacturer[|Classification] written by
				/// ToDataString. With fewer than three fields, a warning is logged and every field
				/// stays null.
				/// </summary>
				public Info(string dataLine) : this()
				{
					if (string.IsNullOrEmpty(dataLine))
					{
						return;
					}
					var fields = dataLine.Split('|');
					if (fields.Length >= 3)
					{
						ICAOCode = fields[0];
						Model = fields[1];
						Manufacturer = fields[2];
						if (fields.Length >= 4)
						{
							Classification = fields[3];
						}
					}
					else
					{
						Log.Warn("AircraftType.Info.Construct() - bad data line: {0}", dataLine);
					}
				}

				public override string ToString()
				{
					return ToDataString();
				}

				public string ToDataString()
				{
					return ICAOCode + "|" + Model + "|" + Manufacturer + "|" + Classification;
				}

				public int MinRunwayLength
				{
					get
					{
						// The result is the largest of 1200 ft and the known take-off and landing
						// distances. For example, take-off 900 and landing 1500 give 1500, and
						// both null give 1200.
						const int defaultHoldingLength = 1200;
						var length = defaultHoldingLength;
						if (TakeOffDistanceFt != null)
						{
							length = Math.Max(length, TakeOffDistanceFt.Value);
						}
						if (LandingDistanceFt != null)
						{
							length = Math.Max(length, LandingDistanceFt.Value);
						}
						return length;
					}
				}

				public char ClassLetter
				{
					get
					{
						if (!string.IsNullOrEmpty(Classification))
						{
							return Classification[0];
						}
						return '-';	// Error
					}
				}

				public AircraftProfile.AircraftClass ClassCategory
				{
					get
					{
						// Only a leading 'G' or 'H' maps to a known class. Any other letter,
						// including the '-' for an empty classification, gives _UNKNOWN.
						switch (ClassLetter)
						{
							case 'G': return AircraftProfile.AircraftClass.Gyro;
							case 'H': return AircraftProfile.AircraftClass.Helicopter;
						}
						return AircraftProfile.AircraftClass._UNKNOWN;
					}
				}

				public bool IsHelicopter => ClassCategory == AircraftProfile.AircraftClass.Helicopter;
				public bool IsGyro => ClassCategory == AircraftProfile.AircraftClass.Gyro;
				public bool IsHELO => ClassCategory <= AircraftProfile.AircraftClass.Helicopter;

				public static Info UnknownType = new Info("ZZZZ", "", "Unknown / Experimental", "ZZZ");

				public string DisplayName
				{
					get
					{
						// Model is preferred over manufacturer, and "n/a" counts as missing.
						// Either one is cut to 25 characters. For example, code "ABCD" and model
						// "X" give "ABCD (X)".
						bool hasModel = !string.IsNullOrEmpty(Model) && Model != "n/a";
						bool hasManu = !string.IsNullOrEmpty(Manufacturer) && Manufacturer != "n/a";
						if (hasModel)
						{
							if (Model.Length > 25)
							{
								return ICAOCode + " (" + Model.Substring(0, 25) + ")";
							}
							return ICAOCode + " (" + Model + ")";
						}
						else if(hasManu)
						{
							if (Manufacturer.Length > 25)
							{
								return ICAOCode + " (" + Manufacturer.Substring(0, 25) + ")";
							}
							return ICAOCode + " (" + Manufacturer + ")";
						}
						return ICAOCode;
					}
				}

				public bool IsEqualTo(Info other)
				{
					// Only code, manufacturer and model are compared. Classification and the
					// numeric fields are ignored, and a null other throws.
					if (ICAOCode == other.ICAOCode
						&& Manufacturer == other.Manufacturer
						&& Model == other.Model)
					{
						return true;
					}
					return false;
				}

				public static List<Info> FromString(string text)
				{
					try
					{
						var infos = new List<Info>();
						string[] tokens = text.Split("~".ToCharArray());

						// Tokens 0 to 16 hold fields shared by every record. From index 17, each
						// Manufacturer/Model pair makes one Info. For example, 21 tokens give
						// pairs at 17 and 19, so two infos. Fewer than 19 tokens give an empty
						// list.
						for (int field = 17; field <= tokens.Length - 2; field += 2)
						{
							Info info = new Info();
							info.Manufacturer = tokens[field + 0];
							info.Model = tokens[field + 1];
							info.ICAOCode = tokens[0];
							info.Classification = tokens[1];
							info.Category = tokens[2];
							info.WingSpanFt = ParseDouble(tokens[3]);
							info.LengthFt = ParseDouble(tokens[4]);
							info.HeightFt = ParseDouble(tokens[5]);
							info.TakeOffDistanceFt = ParseInt(tokens[6]);
							info.LandingDistanceFt = ParseInt(tokens[7]);
							info.AbsoluteCeilingFt = ParseInt(tokens[8]);
							info.OptimumCeilingFt = ParseInt(tokens[9]);
							info.MaximumSpeedKt = ParseInt(tokens[10]);
							info.OptimumSpeedKt = ParseInt(tokens[11]);
							info.FuelCapacity = ParseInt(tokens[12]);
							info.MaxTakeoffWeightLbs = ParseInt(tokens[13]);
							info.MaxRangeNm = ParseInt(tokens[14]);
							info.Seats = ParseInt(tokens[15]);
							info.MaxClimbRatefpm = ParseInt(tokens[16]);

							infos.Add(info);
						}

						return infos;
					}
					catch (System.Exception)
					{
						// Any parse failure rejects the whole line as null, not just the bad
						// record.
						Log.Warn("AircraftType.FromString - bad data line: {0}", text);
						return null;
					}
				}

				public static double? ParseDouble(string text)
				{
					if (text.Trim() == "")
					{
						return null;
					}
					// The parse uses the invariant culture. Whitespace-only text returns null, and
					// null text throws.
					return System.Double.Parse(text, CultureInfo.InvariantCulture);
				}

				public static int? ParseInt(string text)
				{
					if (text.Trim() == "")
					{
						return null;
					}
					// Unlike ParseDouble, this uses the current culture. Text such as "1.5"
					// throws, and FromString catches that.
					return System.Int32.Parse(text);
				}
			}
			#endregion Info
		}
		#endregion AircraftType
	}
}
