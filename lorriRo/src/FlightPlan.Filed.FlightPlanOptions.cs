/*
 * Holds the pick lists of codes shown for filed-plan equipment, surveillance, flight type, special
 * handling and wake turbulence, and turns stored codes back into display text. Each entry begins
 * with its code, then a separator and a description. Lookups find an entry by its leading code and
 * then cut the code away at fixed offsets, so the entry layout must stay as it is. The bind
 * methods turn a stored equipment or surveillance string into the main text and sub text of a text
 * box, and the toggle keeps paired ADS-B choices from being selected together.
 */
using System;

namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			public static class Options
			{
				/// <summary>
				/// Entries here use " = " after the code, unlike the other lists, which use " - ";
				/// the PBN lookup matches on the code prefix alone.
				/// </summary>
				public static readonly string[] SpecialEquipOptions_PBN = new string[]
				{
					"A1 = RNAV 10 (RNP 10)",
					"B1 = RNAV 5, All",
					"B2 = RNAV 5, GNSS",
					"B3 = RNAV 5, DME/DME",
					"B4 = RNAV 5, VOR/DME",
					"B5 = RNAV 5, INS or IRS",
					"B6 = RNAV 5, LORANC",
					"C1 = RNAV 2, All",
					"C2 = RNAV 2, GNSS",
					"C3 = RNAV 2, DME/DME",
					"C4 = RNAV 2, DME/DME/IRU",
					"D1 = RNAV 1, All",
					"D2 = RNAV 1, GNSS",
					"D3 = RNAV 1, DME/DME",
					"D4 = RNAV 1, DME/DME/IRU",
					"L1 = RNP 4",
					"O1 = Basic RNP 1, All",
					"O2 = Basic RNP 1, GNSS",
					"O3 = Basic RNP 1, DME/DME",
					"O4 = Basic RNP 1, DME/DME/IRU",
					"S1 = RNP APCH",
					"S2 = RNP APCH with BARO-VNAV",
					"T1 = RNP AR APCH w/RF (auth req'd)",
					"T2 = RNP AR APCH w/o RF (auth req'd)"
				};

				public static readonly string[] SpecialEquipOptions = new string[]
				{
					"S - VOR, VHF, RTF, ILS",
					"A - GBAS Landing System",
					"B - LPV (APV with SBAS)",
					"C - LORAN C",
					"D - DME",
					"E1 - FMC WPR ACARS",
					"E2 - D-FIS ACARS",
					"E3 - PDC ACARS",
					"F - ADF",
					"G - GNSS",
					"H - HF RTF",
					"I - Inert'l Nav",
					"J1 - CPDLC ATN VDL Mode 2",
					"J2 - CPDLC FANS 1/A HFDL",
					"J3 - CPDLC FANS 1/A VDL Mode A",
					"J4 - CPDLC FANS 1/A VDL Mode 2",
					"J5 - CPDLC FANS 1/A SAT COM (INMARSAT)",
					"J6 - CPDLC FANS 1/A SAT COM (MTSAT)",
					"J7 - CPDLC FANS 1/A SAT COM (Iridium)",
					"K - MLS",
					"L - ILS",
					"M1 - ATC RTF SATCOM (INMARSAT)",
					"M2 - ATC RTF (MTSAT)",
					"M3 - ATC RTF (Iridium)",
					"O - VOR",
					"R - PBN Approved",
					"T - TACAN",
					"U - UHF RTF",
					"V - VHF RTF",
					"W - RVSM",
					"X - MNPS",
					"Y - VHF with 8.33 kHz channel spacing",
					"Z - Other",
				};
				public static readonly string[] SurveilEquipOptions = new string[]
				{
					"N - NIL",
					"A - Xpdr, Mode A",
					"C - Xpdr, Modes A & C",
					"E - Xpdr, Mode S, ID, Alt & Squitter",
					"H - Xpdr, Mode S, ID, Alt & Enhc Surv",
					"I - Xpdr, Mode S, ID no Alt",
					"L - Xpdr, Mode S, ID, Alt, Squitter & Enhc Surv",
					"P - Xpdr, Mode S, Alt no ID",
					"S - Xpdr, Mode S, ID & Alt",
					"X - Xpdr, Mode S, no ID no Alt",
				};
				public static readonly string[] SurveilAdsbOptions = new string[]
				{
					"B1 - ADS-B, Ded 1090 MHz Out",
					"B2 - ADS-B, Ded 1090 MHz In/Out",
					"U1 - ADS-B, UAT Out",
					"U2 - ADS-B, UAT In/Out",
					"V1 - ADS-B, VDL Mode 4 Out",
					"V2 - ADS-B, VDL Mode 4 In/Out",
					"D1 - ADS-C, FANS",
					"G1 - ADS-C, ATN",
				};
				public static readonly string[] FlightTypeOptions = new string[]
				{
					"G - General Aviation",
					"S - Scheduled Air Service",
					"N - Non-Scheduled Air Transport",
					"M - Military",
					"X - Other"
				};
				public static readonly string[] SpecialHandlingOptions = new string[]
				{
					"NONE - No Special Handling",
					"FFR - Fire Fight",
					"FLTCK - Flight Check",
					"HAZMAT - Hazardous Matl",
					"HEAD - Head of State",
					"HOSP - Medical",
					"MARSA - Military",
					"MEDEVAC - Emergency Evac.",
					"SAR - Search & Rescue",
					"NONRVSM - in RVSM Airspc",
					"STATE - Military/Police",
					"ATFMX - Exempted",
					"HUM - Humanitarian",
					"ALTRV - Altitude Reservation",
				};
				public static readonly string[] WakeTurbulenceOptions = new string[]
				{
					"Default",
					"LIGHT",
					"MEDIUM",
					"HEAVY"
				};

				/// <summary>
				/// Combined codes containing '+' come back unchanged, and null or empty gives
				/// "Unknown". Otherwise the first entry starting with the code wins, so a
				/// one-letter code such as "B" returns the B1 entry.
				/// </summary>
				public static string GetSpecialEquipDescription_PBN(string code)
				{
					if( !string.IsNullOrEmpty( code ) )
					{
						if( code.Contains( "+" ) )
						{
							return code;
						}
						foreach( var opt in FiledPlan.Options.SpecialEquipOptions_PBN )
						{
							if( opt.StartsWith( code ) )
							{
								return opt;
							}
						}
					}
					return "Unknown";
				}

				public static void Surveillance_BindTextBox(string surveilEquip, out string text, out string subText)
				{
					// The description is taken from the raw string before an empty value is
					// replaced by the placeholder, so an empty value gets an empty sub text.
					text = surveilEquip;
					subText = GetSurveilAdsbDescription( surveilEquip );
					if( string.IsNullOrEmpty( surveilEquip ) )
					{
						text = "<Not Selected>";
					}
				}
				public static void SpecialEquip_BindTextBox(string specialEquip, string pbnCode, out string text, out string subText)
				{
					// A value starting with '<' is the placeholder text and is treated as nothing
					// selected. Precondition: specialEquip is not null, as StartsWith is called on
					// it.
					if( specialEquip.StartsWith( "<" ) )
					{
						specialEquip = "";
						pbnCode = "";
					}
					else if( specialEquip.StartsWith( "N" ) ||
							specialEquip.Contains( "+ N" ) )
					{
						// A value starting with N, or containing "+ N", is reduced to plain N, and
						// the PBN code is dropped.
						specialEquip = "N";
						pbnCode = "";
					}
					if( specialEquip.Contains( "+" ) )
					{
						text = specialEquip;
						// A combined value gets a PBN line only if it contains R and a PBN code is
						// set; otherwise it has no sub text.
						if( specialEquip.Contains( "R" ) && !string.IsNullOrEmpty( pbnCode ) )
						{
							subText = "PBN: " + GetSpecialEquipDescription_PBN( pbnCode );
						}
						else
						{
							subText = null;
						}							
					}
					else // never have a 'R' and a '+' together
					{
						text = specialEquip;
						if( string.IsNullOrEmpty( specialEquip ) )
						{
							text = "<Not Selected>";
						}
						// A lone R shows the PBN description even when pbnCode is empty, which
						// then reads "PBN: Unknown".
						if( specialEquip == "R" )
						{
							subText = "PBN: " + GetSpecialEquipDescription_PBN( pbnCode );
						}
						else
						{
							subText = GetSpecialEquipDescriptionOnly( specialEquip );
						}
					}
				}
				public static string GetSpecialEquipDescriptionOnly(string code)
				{
					var fullDesc = GetSpecialEquipDescription(code);
					int pos = fullDesc.IndexOf(' ');
					// Skips the code and the " - " after it: "D - DME" has its first space at 1,
					// giving "DME"; "E1 - FMC WPR ACARS" gives "FMC WPR ACARS". With no space, as
					// for "", the whole text is returned.
					return (pos <= 0 ) ? fullDesc : fullDesc.Substring(pos + 3);
				}
				public static string GetSpecialEquipDescription(string code)
				{
					if( string.IsNullOrEmpty( code ) )
					{
						return "";
					}
					if( code == "N" )
					{
						return "N - NIL";
					}
					if( code.Contains( "+" ) )
					{
						return code; // we're currently not doing decorations to "R + A B C"
					}
					// Adding " - " makes the match exact on the code, so "E" cannot match the E1
					// entry; an unmatched code such as Q gives "Q - Unknown".
					code += " - ";
					foreach( var opt in SpecialEquipOptions )
					{
						if( opt.StartsWith( code ) )
						{
							return opt;
						}
					}
					return code + "Unknown";
				}

				// NOTE: Two checkboxes that have "1" or "2" FIRST,
				// _cannot_ BOTH! be checked at the same time.
				// So - we need to check toggle ON the new one (on which mousedown==true)
				// AND toggle OFF the other one (ex: G1 off when D1 selected)
				// This should be easy, just replace 1 with 2 (or vice versa) and toggle off?
				public static void ToggleSurveilAdsbOption(ref string currentSetting, string code)
				{
					// A code already present is switched off by removing it from the string.
					// Precondition: currentSetting is not null.
					if( currentSetting.Contains( code ) )
					{
						currentSetting = currentSetting.Replace( code, "" );
						return;
					}
					// The first character is the surveillance letter, so ADS-B codes can only be
					// present when the string is longer than one character.
					if( currentSetting.Length > 1 ) // not zero (not "") or just "1"
					{
						string altCode;
						if( code == "D1" )
						{
							altCode = "G1"; // toggle off (it's not null, we know this bc we would have been in the "contains()" case above
						}
						else if( code == "G1" )
						{
							altCode = "D1";
						} else if( code.EndsWith("1"))
						{
							// B1, U1 and V1 pair with their 2 variant and the other way round,
							// while D1 and G1 pair with each other. Example: "EB1" plus B2 removes
							// B1 and becomes "EB2".
							altCode = code.Replace( '1', '2' );
						}
						else // ends in "2"
						{
							altCode = code.Replace( '2', '1' );
						}
						if( currentSetting.Contains( altCode ) )
						{
							currentSetting = currentSetting.Replace( altCode, "" );
						}
					}
					// New codes go at the end, so the string lists codes in the order they were
					// selected.
					currentSetting = currentSetting + code;
				}
				public static string GetSurveilAdsbDescription(string code)
				{
					if( string.IsNullOrEmpty( code ) )
					{
						return "";
					}
					if( code.StartsWith( "<" ) )
					{
						return "";
					}
					// The first character names the transponder; the rest is read as two-character
					// ADS-B codes starting at index 1.
					var surveilStr = GetSurveilEquipDescription( code[0] );
					string moreInfo = null;
					// Example: "EB1U2" reads B1, then U2. A trailing odd character is never read,
					// and pairs with no matching entry are skipped.
					for( int i = 2; i < code.Length; i+=2 )
					{
						var searchCode = code.Substring( i-1, 2 ) + " - ";
						string str = null;
						foreach( var opt in SurveilAdsbOptions )
						{
							if( opt.StartsWith( searchCode ) )
							{
								str = opt;
								break;
							}
						}
						if( str != null )
						{
							// The first match keeps the ADS family by dropping only the code
							// (offset 5); later matches also drop "ADS-B, " (offset 12), giving
							// e.g. "ADS-B, Ded 1090 MHz Out, UAT In/Out".
							if (moreInfo == null)
								moreInfo = str.Substring( 5 );
							else
								moreInfo = moreInfo + ", " + str.Substring(12);
						}
					}
					if( moreInfo == null )
					{
						return surveilStr;
					}
					return surveilStr + " : " + moreInfo;
				}
				private static string GetSurveilEquipDescription(char code)
				{
					foreach( var opt in SurveilEquipOptions )
					{
						if( opt[ 0 ] == code )
						{
							// Offset 4 drops the letter and the " - " after it.
							return opt.Substring( 4 );
						}
					}
					return "Unknown";
				}
				public static string GetFlightTypeDescription(char letter)
				{
					foreach( var opt in FlightTypeOptions )
					{
						if( opt[ 0 ] == letter )
						{
							return opt;
						}
					}
					// An unknown letter still shows itself, e.g. "Q - Unknown".
					return $"{letter} - Unknown";
				}
			}
		}
	}
}
