/*
 * Decodes the parts of a raw METAR report (visibility, winds, present weather, temperature and dew
 * point, altimeter pressure and sky cover) and exposes stored reports through a shared data file.
 * Each parser class takes the report text by reference, looks for its own group with a regular
 * expression, and on success removes or cuts away the text it read, so parsers run later see only
 * the remainder. Visibility and sky cover each derive a flight-rules category, from distance and
 * from the lowest broken or overcast layer. The static Data property opens the data file lazily
 * under a lock, and DeserializeItem picks a report from pending updates, the file, the station
 * table, or the stub's own fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.CompilerServices;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class Metar : Data.IDataFileItem<Metar.Stub, Metar>
		{
			#region Contants
			/// <summary>
			/// Location of the report data file; the Data property creates it empty when it does
			/// not exist.
			/// </summary>
			public static string MetarsPath = Constants.WeatherDir + "Metars.DB";
			#endregion

			#region File Members
			private static Regex _dateStampPattern = LikeOperator.CreateRegex("####/##/## ");
			private static Regex _stationIdPattern = LikeOperator.CreateRegex("[A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]*");
			private static bool LogDateWarning = true;
			/// <summary>
			/// Passed both when the file is created and when it is opened, so both sides agree on
			/// the stored layout.
			/// </summary>
			public static int DataFileFormatVersion = 1001;
			/// <summary>
			/// Guards the one-time opening of s_MetarData inside the Data property.
			/// </summary>
			private static object s_DataLock = new object();
			#endregion
			#region Very Core Functions

			/// <summary>
			/// Holds a decoded visibility group and the flight-rules category derived from it.
			/// </summary>
			public class ParsedVisibility
			{
				public double Visibility;
				public DistanceUnit VisibilityUnits;
				public FRType FR;
				public bool IsCavok = false;

				/// <summary>
				/// Tries three forms in order: a number with unit letters, a four-digit metric
				/// value, then CAVOK. For example, "10SM " gives Visibility 10 in Miles, and SetFR
				/// then yields VFR. On false, rawText is left unchanged.
				/// </summary>
				public bool parse(ref string rawText)
				{
					Match metma = null;
					_EnsureSpace(ref rawText);

					// Captures digits, spaces and slashes before one to three of S, M, K followed
					// by a space, so "1 1/2SM " gives the text "1 1/2" and the unit "SM".
					metma = Regex.Match(rawText, @"(?<visibility>\d[ 0123456789/]*)(?<visunit>[SMK]{1,3} )", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if ((metma != null && metma.Success))
					{
						Visibility = ParseFractionalNumber(metma.Groups["visibility"].Value);
						switch (metma.Groups["visunit"].Value.Trim())
						{
							case "SM":
								VisibilityUnits = DistanceUnit.Miles;
								break;
							case "KM":
								VisibilityUnits = DistanceUnit.Kilometers;
								break;
							case "KTS":
								VisibilityUnits = DistanceUnit.NauticalMiles;
								break;
							default:
								VisibilityUnits = DistanceUnit.Miles;
								break;
						}
						SetFR();
						// Removes the whole match, including the trailing space, so later parsers
						// cannot read the group again.
						rawText = rawText.Remove(metma.Index, metma.Length);
						return true;
					}
					else
					{
						// Four-digit metric visibility in meters, bounded by spaces. The value is
						// stored in meters, so 9999 stays 9999 m.
						metma = Regex.Match(rawText, " (?<visibility>\\d\\d\\d\\d)([A-Z]{2,3})? ", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						if (metma.Success)
						{
							var iVisMeters = int.Parse(metma.Groups["visibility"].Value);
							Visibility = iVisMeters;
							VisibilityUnits = DistanceUnit.Meters;
							SetFR();
							// Removes only the four digits (Index + 1 skips the leading space) and
							// keeps the spaces and any letter suffix; " 0800NDV " becomes "  NDV
							// ".
							rawText = rawText.Remove(metma.Index + 1, 4);
							return true;
						}
						else if (rawText.IndexOf(" CAVOK ") != -1)
						{
							IsCavok = true;
							FR = FRType.VFR;
							return true;
						}
					}
					return false;
				}

				/// <summary>
				/// Splits on spaces and sums the parts, reading each one as either a plain number
				/// or num/den; "1 3/4" gives 1 + 0.75 = 1.75.
				/// </summary>
				private static double ParseFractionalNumber(string numberText)
				{
					double dValue = 0;
					double dLastValue = 0;
					double den = 0;
					var strValueParts = numberText.Trim().Split(' ');
					foreach (string nValue in strValueParts)
					{
						try
						{
							if (nValue.IndexOf("/") != -1)
							{
								double num = Utilities.ParseDouble(nValue.Substring(0, nValue.IndexOf("/")));
								den = Utilities.ParseDouble(nValue.Substring(nValue.IndexOf("/") + 1));
								dLastValue = num / den;
							}
							else if (nValue.Length == 0)
								dLastValue = 0;
							else
								dLastValue = (double)Utilities.ParseDouble(nValue);
						}
						catch
						{
						}
						// A zero denominator gives infinity or NaN, and both fail this test, so
						// such a part is left out of the sum. Parts larger than 70000 in magnitude
						// are dropped the same way.
						if (Math.Abs(dLastValue) <= 70000)
							dValue = dValue + dLastValue;
					}
					return dValue;
				}

				/// <summary>
				/// Converts the value to statute miles, then applies the thresholds 5, 3 and 1: 4
				/// SM gives MVFR and 2 SM gives IFR.
				/// </summary>
				private void SetFR()
				{
					double dVisStatuteMiles = 0;
					// A value of zero or less skips the conversion and falls through to LIFR. A
					// unit not listed in the switch leaves 0, which also gives LIFR.
					if (Visibility > 0)
					{
						switch (VisibilityUnits)
						{
							case DistanceUnit.Kilometers:
								// Kilometres are scaled to metres first, so 8 km becomes 8000 m
								// before it is divided by metres per mile.
								dVisStatuteMiles = (1000 * Visibility) / Utilities.Geo.MetersPerMile;
								break;
							case DistanceUnit.Meters:
								dVisStatuteMiles = Visibility / Utilities.Geo.MetersPerMile;
								break;
							case DistanceUnit.Miles:
								dVisStatuteMiles = Visibility;
								break;
							case DistanceUnit.NauticalMiles:
								// Dividing by this factor makes the number larger, so 1 becomes
								// about 1.15.
								dVisStatuteMiles = Visibility / 0.8689927583936801;
								break;
						}
					}
					else
						dVisStatuteMiles = Visibility;
					if (dVisStatuteMiles >= 5)
						FR = FRType.VFR;
					else if (dVisStatuteMiles >= 3)
						FR = FRType.MVFR;
					else if (dVisStatuteMiles >= 1)
						FR = FRType.IFR;
					else
						FR = FRType.LIFR;
				}

				/// <summary>
				/// With CAVOK set, the stored number is ignored and a fixed "&gt; 6 mi" is shown.
				/// </summary>
				public string DisplayString()
				{
					string str = null;
					if (IsCavok == true)
						str = "> 6 mi";
					else
						str = Visibility.ToString() + " " + DistUnitStr(VisibilityUnits);

					return str;
				}

				public override string ToString()
				{
					string str = null;
					if (IsCavok == true)
						str = "Vis > 6 mi";
					else
						str = "Vis. " + Visibility.ToString() + " " + DistUnitStr(VisibilityUnits);
					return str;
				}
			}

			/// <summary>
			/// Holds a decoded wind group, in knots, plus an optional variable-direction range.
			/// </summary>
			public class ParsedWinds
			{
				public Angle Winddir;
				public Angle VarWindDir1;
				public Angle VarWindDir2;
				public int WindSpeed;
				public int GustSpeed;

				/// <summary>
				/// "27015G25KT" gives direction 270, speed 15 and gust 25, with no conversion.
				/// "VRB03MPS" gives a null direction and 3 × 1.94384 = 5.83, which rounds to 6 kt.
				/// </summary>
				public bool Parse(ref string rawtext)
				{
					System.Text.RegularExpressions.Match match = null;
					match = System.Text.RegularExpressions.Regex.Match(rawtext, "(?<winddir>\\d\\d\\d|VRB)(?<windspeed>\\d\\d)(G(?<gust>\\d\\d))? *(?<windunit>[A-Z]{2,3})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
					if (match != null && match.Success == true)
					{
						WindSpeed = int.Parse(match.Groups["windspeed"].Value);
						if (match.Groups["winddir"].Value == "VRB")
							Winddir = Angle.Null;
						else
							Winddir = Angle.FromDegrees(int.Parse(match.Groups["winddir"].Value));

						// With no G group, GustSpeed keeps its earlier value, 0 on a new instance.
						if (match.Groups["gust"].Value != string.Empty)
							GustSpeed = int.Parse(match.Groups["gust"].Value);

						double knotMultiplier = 1.0f;
						switch (match.Groups["windunit"].Value)
						{
							case "MPS":
								knotMultiplier = 1.94384; // 1.94384 kts per (m/s)
								break;
							case "KMH":
								knotMultiplier = 0.539957; // 0.539957 kts per (km/h)
								break;
						}
						// Only MPS and KMH are converted; any other unit letters are taken as
						// knots.
						if (knotMultiplier != 1.0)
						{
							WindSpeed = (int)Math.Round(knotMultiplier * WindSpeed);
							GustSpeed = (int)Math.Round(knotMultiplier * GustSpeed);
						}

						// Keeps only the text after the wind group, so anything before it is
						// dropped too.
						rawtext = rawtext.Substring(match.Index + match.Length);

						// Searches only the remainder, so "240V300" after the wind gives 240 and
						// 300, and the text up to its end is dropped as well.
						match = System.Text.RegularExpressions.Regex.Match(rawtext, "(?<var1>\\d\\d\\d)V(?<var2>\\d\\d\\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
						if (match != null && match.Success == true)
						{
							VarWindDir1 = Angle.FromDegrees(int.Parse(match.Groups["var1"].Value));
							VarWindDir2 = Angle.FromDegrees(int.Parse(match.Groups["var2"].Value));
							rawtext = rawtext.Substring(match.Index + match.Length);
						}

						return true;
					}
					return false;
				}

				public override string ToString()
				{
					return "Wind " + DisplayString();
				}

				/// <summary>
				/// Direction 270, 15 kt and gust 25 give "270°@ 15kt, gusts 25kt". With shorten,
				/// the result is "270°@ 15kt, gst 25" and the variable range is left off.
				/// </summary>
				public string DisplayString(bool shorten = false)
				{
					string str = null;
					if (WindSpeed <= 0)
						str = "Calm";
					else
					{
						if (Winddir.IsNull)
							str = "Var";
						else
							str = string.Format("{0:000}°", Winddir.Degrees360);
						str += "@ " + WindSpeed.ToString() + "kt";
						if (GustSpeed != 0)
						{
							if (shorten == true)
								str += ", gst " + GustSpeed.ToString();
							else
								str += ", gusts " + GustSpeed.ToString() + "kt";
						}
						// The range is appended only when the two bounds differ.
						if (shorten == false && VarWindDir1 != VarWindDir2)
							str += " var btwn " + string.Format("{0:000}°", VarWindDir1.Degrees360) + " - " + string.Format("{0:000}°", VarWindDir2.Degrees360);
					}
					return str;
				}
			}

			/// <summary>
			/// One present-weather group split into intensity or proximity, descriptor and
			/// phenomenon.
			/// </summary>
			public class WeatherPhenomenon
			{
				public enum WeatherQualifier
				{
					None,
					Light, // '-'
					Heavy, // '+'
					Vicinity // 'VC
				}

				public enum WeatherDescriptor
				{
					None,
					Shallow, // 'MI
					Patches, // 'BC'
					Partial, // 'PR'
					Drifting, // 'DR'
					Blowing, // 'BL'
					Showers, // 'SH'
					Thunderstorm, // 'TS'
					Freezing // 'FZ'
				}

				public enum WeatherCondition
				{
					Drizzle, // 'DZ'
					Rain, // 'RA'
					Snow, // 'SN'
					SnowGrains, // 'SG'
					IceCrystals, // ' IC'
					IcePellets, // 'PL'
					Hail, // 'GR'
					SmallHailorSnowPellets, // 'GS'
					Mist, // 'BR'
					Fog, // 'FG'
					Smoke, // 'FU'
					VolcanicAsh, // 'VA'
					WidespreadDust, // 'DU'
					Sand, // 'SA'
					Haze, // 'HZ'
					Spray, // 'PY'
					WellDevelopedDustorSandWhirls, // 'PO'
					Squall, // 'SQ'
					FunnelCloud, // 'FC'
					SandStorm, // 'SS'
					DustStorm, // 'DS'
					Unknown // 'UP'
				}

				public WeatherQualifier Qualifier;
				public WeatherDescriptor Descriptor;
				public WeatherCondition Condition;

				/// <summary>
				/// Vicinity is not printed, and descriptor and condition use their enum names, so
				/// "-SHRA" reads "Lt Showers Rain".
				/// </summary>
				public override string ToString()
				{
					string str = null;
					if (Qualifier == WeatherQualifier.Light)
						str += "Lt ";
					else if (Qualifier == WeatherQualifier.Heavy)
						str += "Hvy ";

					if (Descriptor != WeatherDescriptor.None)
						str += Descriptor.ToString() + " ";

					str += Condition.ToString();

					return str;
				}
			}

			public class ParsedWeather
			{
				public WeatherPhenomenon[] Phenomena;
				public bool IsCavok = false;

				/// <summary>
				/// Combines two IndexOf results into the earlier non-negative one: (-1, 12) gives
				/// 12, (5, 12) gives 5, and two negatives give the second.
				/// </summary>
				private static int _FirstIndex(int a, int b)
				{
					if (a < 0)
						return b;
					if (b < 0)
						return a;
					return Math.Min(a, b);
				}

				/// <summary>
				/// Collects every phenomenon found before the first trend or cloud keyword. On
				/// success it cuts rawText just after the last match. Phenomena stays null when
				/// only CAVOK is found.
				/// </summary>
				public bool Parse(ref string rawText)
				{
					WeatherPhenomenon _phenomenon = null;
					List<WeatherPhenomenon> _phenomena_list = new List<WeatherPhenomenon>();
					Match wewema = null;
					MatchCollection mc = null;
					int index = 0;
					string preText = null;

					_EnsureSpace(ref rawText);

					int preTextIdx = 0;
					// Weather phenomena are looked for only before the first occurrence of any
					// trend or cloud keyword. That keeps cloud groups such as "FEW020" from being
					// read as weather.
					preTextIdx = rawText.IndexOf("TEMPO");
					preTextIdx = _FirstIndex(rawText.IndexOf("BECMG"), preTextIdx);
					preTextIdx = _FirstIndex(rawText.IndexOf("FEW"), preTextIdx);
					preTextIdx = _FirstIndex(rawText.IndexOf("SCT"), preTextIdx);
					preTextIdx = _FirstIndex(rawText.IndexOf("OVC"), preTextIdx);
					preTextIdx = _FirstIndex(rawText.IndexOf("BKN"), preTextIdx);

					// A keyword at position 0, or no keyword at all, means the whole text is
					// searched.
					if (preTextIdx > 0)
						preText = rawText.Substring(0, preTextIdx);
					else
						preText = rawText;
					// The pattern is not tied to spaces, so a group anywhere in the prefix can
					// match. "-SHRA" gives qualifier "-", descriptor "SH" and condition "RA".
					mc = Regex.Matches(preText, "(?<qualifier>-|\\+|VC)?(?<descriptor>MI|BC|PR|DR|BL|SH|TS|FZ)?(?<condition>DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS| TCU )", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (mc.Count > 0)
					{
						foreach (Match m in mc)
						{
							wewema = m;

							_phenomenon = new WeatherPhenomenon();

							switch (wewema.Groups["qualifier"].Value)
							{
								case "+":
									_phenomenon.Qualifier = WeatherPhenomenon.WeatherQualifier.Heavy;
									break;
								case "-":
									_phenomenon.Qualifier = WeatherPhenomenon.WeatherQualifier.Light;
									break;
								case "VC":
									_phenomenon.Qualifier = WeatherPhenomenon.WeatherQualifier.Vicinity;
									break;
								default:
									_phenomenon.Qualifier = WeatherPhenomenon.WeatherQualifier.None;
									break;
							}

							switch (wewema.Groups["descriptor"].Value)
							{
								case "MI":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Shallow;
									break;
								case "BC":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Patches;
									break;
								case "PR":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Partial;
									break;
								case "DR":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Drifting;
									break;
								case "BL":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Blowing;
									break;
								case "SH":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Showers;
									break;
								case "TS":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Thunderstorm;
									break;
								case "FZ":
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.Freezing;
									break;
								default:
									_phenomenon.Descriptor = WeatherPhenomenon.WeatherDescriptor.None;
									break;
							}

							switch (wewema.Groups["condition"].Value)
							{
								case "DZ":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Drizzle;
									break;
								case "RA":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Rain;
									break;
								case "SN":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Snow;
									break;
								case "SG":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.SnowGrains;
									break;
								case "IC":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.IceCrystals;
									break;
								case "PL":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.IcePellets;
									break;
								case "GR":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Hail;
									break;
								case "GS":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.SmallHailorSnowPellets;
									break;
								case "UP":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Unknown;
									break;
								case "BR":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Mist;
									break;
								case "FG":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Fog;
									break;
								case "FU":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Smoke;
									break;
								case "VA":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.VolcanicAsh;
									break;
								case "DU":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.WidespreadDust;
									break;
								case "SA":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Sand;
									break;
								case "HZ":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Haze;
									break;
								case "PY":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Spray;
									break;
								case "PO":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.WellDevelopedDustorSandWhirls;
									break;
								case "SQ":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.Squall;
									break;
								case "FC":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.FunnelCloud;
									break;
								case "SS":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.SandStorm;
									break;
								case "DS":
									_phenomenon.Condition = WeatherPhenomenon.WeatherCondition.DustStorm;
									break;
							}

							_phenomena_list.Add(_phenomenon);

							// Tracks the end of the furthest match so that a single cut can remove
							// every decoded group.
							if (index < wewema.Index + wewema.Length)
								index = wewema.Index + wewema.Length;
						}
						// " -RA BR FEW020" becomes " FEW020". Any unread text before the last
						// match is dropped with it.
						rawText = rawText.Substring(index);


						Phenomena = _phenomena_list.ToArray();
						return true;
					}
					// Checked only when no phenomenon matched.
					if (rawText.IndexOf("CAVOK") != -1)
					{
						IsCavok = true;
						return true;
					}
					return false;
				}

				/// <summary>
				/// Joins the phenomena with ", ". The result is null when Phenomena was never set.
				/// </summary>
				public override string ToString()
				{
					string str = null;
					if (Phenomena != null)
					{
						foreach (var wp in Phenomena)
						{
							if (!string.IsNullOrEmpty(str))
								str += ", ";
							str += wp.ToString();
						}
					}
					return str;
				}
			}

			public class ParsedTemps
			{
				public bool IsValid;
				public double Temperature;
				public double Dewpoint;

				/// <summary>
				/// "M05/M10" gives -5 and -10, because M is read as a minus sign.
				/// </summary>
				public bool Parse(ref string rawtext)
				{
					Match tuetma = null;

					// A leading space is added so that a group at the very start still matches the
					// pattern, which needs a space before it.
					if (rawtext != string.Empty && rawtext[0] != ' ')
						rawtext = " " + rawtext;
					tuetma = Regex.Match(rawtext, " (?<temperature>M?\\d\\d)/(?<dewpoint>M?\\d\\d) ", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (tuetma.Success)
					{
						Temperature = int.Parse(tuetma.Groups["temperature"].Value.Replace("M", "-"));
						Dewpoint = int.Parse(tuetma.Groups["dewpoint"].Value.Replace("M", "-"));
						// Removes the digits and the trailing space but keeps the leading space;
						// "A 12/08 Q1013" becomes "A Q1013".
						rawtext = rawtext.Remove(tuetma.Index + 1, tuetma.Length - 1);
						IsValid = true;
						return true;
					}
					return false;
				}

				public override string ToString()
				{
					return "Temp " + DisplayString();
				}

				public string DisplayString()
				{
					return Temperature.ToString() + "°C, DewPt " + Dewpoint.ToString() + "°C";
				}
			}
			public class ParsedPressure
			{
				public enum PressureUnits : byte
				{
					InchesMercury, // inHg
					Hectopascals // mBar
				}

				public bool IsValid;
#pragma warning disable IDE1006 // Naming Styles
				/// <summary>
				/// Pressure in hundredths: 2992 stands for 29.92.
				/// </summary>
				public int Value100 = 0;
#pragma warning restore IDE1006 // Naming Styles
				public PressureUnits Units;

				public double ValueD => Value100 * 0.01;

				/// <summary>
				/// A decimal view of Value100. The setter rounds half to even, so 29.925 is stored
				/// as 2992.
				/// </summary>
				public decimal Value
				{
					get
					{
						return Value100 * 0.01M;
					}
					set
					{
						Value100 = (int)Math.Round((value * 100.0M));
					}
				}

				public string ToDisplayString()
				{
					return Value.ToString("00.00");
				}

				/// <summary>
				/// "A2992" gives Value100 2992, read as 29.92 inHg. "Q1013" gives 1013 × 2.95333727
				/// = 2991.7, which rounds to 2992. Both branches set InchesMercury. With
				/// removeMatch false, the text stays for other readers.
				/// </summary>
				public bool Parse(ref string rawtext, bool removeMatch)
				{
					Match atthtma = null;
					_EnsureSpace(ref rawtext);
					// Needs a space before the group and a space or end of line after it, so an A
					// or Q inside another word is not read.
					atthtma = Regex.Match(rawtext, " (?<indicator>Q|A)(?<pressure>\\d\\d\\d\\d)( |$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (atthtma.Success)
					{
						string indicator = atthtma.Groups["indicator"].Value;
						string pressure = atthtma.Groups["pressure"].Value;
						switch (indicator)
						{
							case "A":
								IsValid = true;
								Units = PressureUnits.InchesMercury;
								Value100 = (int)Math.Round(Utilities.ParseDouble(pressure));
								break;
							case "Q":
								IsValid = true;
								Units = PressureUnits.InchesMercury;
								Value100 = (int)Math.Round(Utilities.ParseDouble(pressure) * 2.95333727); // convert millibars to inHg 
								break;
						}

						if (removeMatch)
							rawtext = rawtext.Remove(atthtma.Index + 1, atthtma.Length - 1);
						return true;
					}
					return false;
				}

				public override string ToString()
				{
					return "Pressure " + DisplayString(true);
				}

				/// <summary>
				/// The mbar suffix applies only when Units was set to Hectopascals by code outside
				/// Parse.
				/// </summary>
				public string DisplayString(bool includeInHg = false)
				{
					if (Units == PressureUnits.Hectopascals)
						return Value.ToString("#0.00") + " mbar";
					else if (includeInHg)
						return Value.ToString("#0.00") + " inHg";
					else
						return Value.ToString("#0.00");
				}
			}

			public partial class Cloud
			{
				public CloudCoverage Coverage;
				public CloudModifier Modifier;
				/// <summary>
				/// In feet: the three digits of a layer are hundreds, so "025" becomes 2500.
				/// </summary>
				public int AGL; // See also: Cloud Coverage Code
			}

			/// <summary>
			/// Holds decoded sky cover and the flight-rules category derived from the ceiling.
			/// </summary>
			public class ParsedSkyCondition
			{
				public enum SkyCondition
				{
					None,
					Clouds,
					VerticalVis,
					SKC,
					NSC,
					CLR,
					CAVOK
				}

				public Cloud[] Clouds;
				public int VerticalVisibility;
				public SkyCondition Condition;
				public FRType FR;

				/// <summary>
				/// Tries, in order: a clear-sky keyword, then cloud layers, then vertical
				/// visibility, then CAVOK. The first form found wins and the later forms are not
				/// examined.
				/// </summary>
				public bool Parse(ref string rawtext)
				{
					Match csctma = null;
					MatchCollection mc = null;
					Cloud cloud = null;
					List<Cloud> cloudList = new List<Cloud>();
					int index = 0;

					_EnsureSpace(ref rawtext);

					// NCD is stored as CLR. The whole match, spaces included, is removed below.
					csctma = Regex.Match(rawtext, " NSC | SKC | CLR | NCD ", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (csctma.Success)
					{
						switch (csctma.Value.Trim())
						{
							case "SKC":
								Condition = SkyCondition.SKC;
								break;
							case "NSC":
								Condition = SkyCondition.NSC;
								break;
							case "CLR":
								Condition = SkyCondition.CLR;
								break;
							case "NCD":
								Condition = SkyCondition.CLR;
								break;
						}
						FR = FRType.VFR;
						rawtext = rawtext.Remove(csctma.Index, csctma.Length);
						return true;
					}
					// Every FEW, SCT, BKN or OVC group with three digits becomes a layer, in text
					// order.
					mc = Regex.Matches(rawtext, "(?<cloudtype>FEW|SCT|BKN|OVC)(?<agl>\\d\\d\\d)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (mc.Count > 0)
					{
						this.Condition = SkyCondition.Clouds;
						foreach (Match m in mc)
						{
							csctma = m;
							cloud = new Cloud();
							cloud.AGL = int.Parse(csctma.Groups["agl"].Value) * 100;
							switch (csctma.Groups["cloudtype"].Value)
							{
								case "FEW":
									cloud.Coverage = CloudCoverage.FEW;
									break;
								case "SCT":
									cloud.Coverage = CloudCoverage.SCT;
									break;
								case "BKN":
									cloud.Coverage = CloudCoverage.BKN;
									break;
								case "OVC":
									cloud.Coverage = CloudCoverage.OVC;
									break;
							}
							cloudList.Add(cloud);

							if (index < csctma.Index + csctma.Length)
								index = csctma.Index + csctma.Length;
						}
						this.Clouds = cloudList.ToArray();
						SetFR();
						// Cuts the text after the last layer, which drops everything before it.
						rawtext = rawtext.Substring(index);
						return true;
					}
					// "///" gives 0 and "VV002" gives 200 ft, both LIFR. This group is not removed
					// from rawtext.
					csctma = Regex.Match(rawtext, " VV(?<vis>[0123456789/]{3})", RegexOptions.IgnoreCase | RegexOptions.Multiline);
					if (csctma.Success)
					{
						Condition = SkyCondition.VerticalVis;
						if (csctma.Groups["vis"].Value == "///")
							VerticalVisibility = 0;
						else
							VerticalVisibility = int.Parse(csctma.Groups["vis"].Value) * 100;
						SetFR();
						return true;
					}
					else if (rawtext.IndexOf(" CAVOK ") != -1)
					{
						FR = FRType.VFR;
						Condition = SkyCondition.CAVOK;
						return true;
					}
					return false;
				}

				/// <summary>
				/// The ceiling starts at 5000, so FEW or SCT alone stays VFR. "BKN025 OVC040" gives
				/// 2500, which is MVFR. The thresholds are 3000, 1000 and 500 ft. Clear-sky and
				/// CAVOK conditions keep 5000.
				/// </summary>
				public void SetFR()
				{
					int agl = 5000;
					if (Condition == SkyCondition.Clouds)
					{
						foreach (Cloud c in this.Clouds)
						{
							if ((c.Coverage == CloudCoverage.BKN | c.Coverage == CloudCoverage.OVC) && c.AGL < agl)
								agl = c.AGL;
						}
					}
					else if (Condition == SkyCondition.VerticalVis)
						agl = VerticalVisibility;

					if (agl >= 3000)
						FR = FRType.VFR;
					else if (agl >= 1000)
						FR = FRType.MVFR;
					else if (agl >= 500)
						FR = FRType.IFR;
					else
						FR = FRType.LIFR;
				}

				public override string ToString()
				{
					return ToString(false);
				}
				/// <summary>
				/// Joins the descriptions, each with the sky prefix, using ", ".
				/// </summary>
				public string ToString(bool useAbbrev)
				{
					string str = "";
					foreach (string s in GetDescriptions(true, useAbbrev))
					{
						if (str.Length > 0)
							str += ", " + s;
						else
							str += s;
					}
					return str;
				}

				/// <summary>
				/// Lazily yields one phrase per item: one for each clear-sky form, or one per
				/// layer. aglStr stays empty, so it adds nothing.
				/// </summary>
				public IEnumerable<string> GetDescriptions(bool useSkyPrefix, bool useAbbrev)
				{
					string skyPrefix = useSkyPrefix ? "Sky " : "", clrBelowStr = useAbbrev ? "Clr blw " : "Clear below ";
					string aglStr = "";

					if (Condition == SkyCondition.CLR)
						yield return clrBelowStr + "12,000'";
					else if (Condition == SkyCondition.NSC)
						yield return useAbbrev ? "No Significant" : "No Significant Clouds";
					else if (Condition == SkyCondition.SKC) // Sky clear flag
						yield return skyPrefix + "Clear";
					else if (Condition == SkyCondition.CAVOK)
						yield return clrBelowStr + "5,000'";
					else if (Condition == SkyCondition.VerticalVis)
						yield return skyPrefix + (useAbbrev ? "Obscur " : "Obscured ") + Altitude.FromFeet(VerticalVisibility).ToString() + aglStr;
					else if (Condition == SkyCondition.Clouds)
					{
						bool first = true;
						foreach (Cloud c in this.Clouds)
						{
							// Only the first layer gets the "Clouds " label when a prefix is asked
							// for.
							if (useSkyPrefix & first)
							{
								if (useAbbrev)
									yield return "Clouds " + c.DisplayString(useAbbrev) + aglStr;
								else
									yield return "Clouds " + c.DisplayString(useAbbrev) + aglStr + " (" + c.DisplayString(true) + ")";
							}
							else
							{
								if (useAbbrev)
									yield return c.DisplayString(true) + aglStr;
								else
								{
									// Narrow displays leave out the abbreviated form in
									// parentheses.
									if (Constants.Width < 710)
										yield return c.DisplayString(false) + aglStr;
									else
										yield return c.DisplayString(false) + aglStr + " (" + c.DisplayString(true) + ")";
								}
							}
							first = false;
						}
					}
				}
			}
			#endregion

			#region IDataFileItem
			public Metar()
			{
			}

			/// <summary>
			/// Packs the search bytes into a 32-bit value and compares it with the airport code.
			/// The result is only ever Exact or None.
			/// </summary>
			public lorriRo.Data.ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, lorriRo.Data.ResultMatchType hdrMatchResult)
			{
				if (NavDB.StaticString.ConvertBytes4ToUint32(searchText) == Airport.AirportCode._value)
					return lorriRo.Data.ResultMatchType.Exact;
				else
					return lorriRo.Data.ResultMatchType.None;
			}

			/// <summary>
			/// A non-negative file position means the report is stored. There, a pending entry in
			/// MetarUpdates takes precedence over reading the file. Otherwise the station table is
			/// tried, and as a last step a Metar is built from the stub alone.
			/// </summary>
			public static Metar DeserializeItem(Stub stub)
			{
				if (stub.FilePosition >= 0L)
				{
					if (Stub.MetarUpdates.TryGetValue(stub.AirportID, out var tmpMetar))
						return tmpMetar;
					else
						return Data.DeserializeItem(stub);
				}
				else if (CurrentState.WeatherController.SayWeatherStationsTable.TryGetValue(stub.AirportID, out var tmpStub))
					return tmpStub.Item3;
				else
				{
					// Only the identifier, LOD, location, category, wind and time are filled in;
					// the other parsed parts stay null.
					var m = new Metar();
					m.AirportID = stub.AirportID;
					m.LOD = stub.LOD;
					m.Location = stub.Location;
					m.FR = stub.FR;
					m.Winds = new ParsedWinds() { GustSpeed = stub.GustSpeed, WindSpeed = stub.WindSpeed, Winddir = stub.WindDir };
					m.ReportedDate_UTC = stub.ReportedDate_UTC;
					return m;
				}
			}

			/// <summary>
			/// Starts as Altitude.Null until a value is assigned.
			/// </summary>
			public Altitude DensityAltitude = Altitude.Null;


			/// <summary>
			/// Creates an empty file when none exists, then opens it once under double-checked
			/// locking. The outer test avoids taking the lock after the first open, and the inner
			/// test stops two threads from both opening it. The result is null if the file still
			/// does not exist.
			/// </summary>
			public static lorriRo.Data.DataFile<Stub, Metar> Data
			{
				get
				{
					if (System.IO.File.Exists(MetarsPath) == false)
						lorriRo.Data.DataFile<Stub, Metar>.CreateFromData(MetarsPath, new Stub.Serializer(), DataFileFormatVersion, null, new List<Metar>(), false);
					if ((s_MetarData == null) & System.IO.File.Exists(MetarsPath) == true)
					{
						lock (s_DataLock)
						{
							if ((s_MetarData == null) & System.IO.File.Exists(MetarsPath) == true)
							{
								s_MetarData = new lorriRo.Data.DataFile<Stub, Metar>(MetarsPath, new Stub.Serializer(), null, DataFileFormatVersion, false, null);
								// Set inside the lock, before the instance is returned to any
								// caller.
								s_MetarData.Uses4CharacterID = true;
							}
						}
					}
					return s_MetarData;
				}
			}
			#endregion
		}
	}
}
