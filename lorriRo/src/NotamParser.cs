/*
 * Turns raw NOTAM text into a ParsedNotam holding UTC effective and expiry times, header fields, a
 * type and item id, readable text with abbreviations expanded, and a priority score. Parse first
 * makes sure the rules are loaded: NotamParseRules.txt in the data directory, or the built-in
 * lines when that gives none. The rules may replace the four header and date patterns and fill the
 * shared static regsearches list and typeScores dictionary. Parse then strips dates, then the
 * header and type, and last runs CalcPriorityScore, which also rewrites the text. All rule state
 * is static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static lorriRo.Adsb.AirportNOTAM;
using static lorriRo.Utilities;

namespace lorriRo
{
    public static class NotamParser
	{
		/// <summary>
		/// MinValue marks a missing date; Exists tests against it.
		/// </summary>
		public static DateTime NoDate => DateTime.MinValue;

		public static bool Exists(DateTime date)
        {
			return date != NoDate;
        }

		/// <summary>
		/// Runs FindDates on a sample text and discards the result.
		/// </summary>
		public static void TEST()
        {
			string stripped;
            FindDates("(A8383/22) - TWY F BTN TWY WF AND TWY Y CLSD. 14 DEC 19:18 2022 EST UNTIL 14 DEC 23:59 2022 PERM.", out stripped);
		}

        #region regular expressions
        /// <summary>
        /// Compact date range anchored at the end of text, e.g. "2212141918-2212142359EST" gives
        /// effective year 22, month 12, day 14, 19:18 and expiry 23:59 the same day, zone EST.
        /// </summary>
        static Regex regDates = new Regex(@"(?<year1>\d\d)(?<month1>\d\d)(?<day1>\d\d)(?<hour1>\d\d)(?<minute1>\d\d)-(?<perm>(PERM)|(?<year2>\d\d)(?<month2>\d\d)(?<day2>\d\d)(?<hour2>\d\d)(?<minute2>\d\d))(?<zone>\w\w\w)?$");
		/// <summary>
		/// Header such as "!ABC 12/345 DEF " gives accountable ABC, id 12/345, affected DEF; the
		/// built-in rule lines replace this pattern with one lacking the trailing space.
		/// </summary>
		static Regex regHeader = new Regex(@"^!(?<accountablelocation>\w{3,4}) (?<notamid>\d+/\d+) (?<affectedlocation>\w{3,4}) ");
		/// <summary>
		/// Matches e.g. "RWY 09/27", giving type RWY and num "09/27".
		/// </summary>
		static Regex regType1 = new Regex(@"^(?<type>(RWY)|(TWY)) (?<num>[A-Z0-9/]*)");
		static Regex regType2 = new Regex(@"^(?<type>(APRON)|(IAP)|(AD)|(OBST)|(NAV)|(COM)|(SVC)|(AIRSPACE)|(OPD)|(SID)|(STAR)|(SPECIAL)|(ODP)) ");
		/// <summary>
		/// Ordered list of rewrite rules; null until the first Init.
		/// </summary>
		static List<NotamRegReplace> regsearches = null;
		public class ParsedNotam
		{
			public string AirportCode = "";
            public string ParsedText = "";
            public DateTime Effective = NoDate;
            /// <summary>
            /// MaxValue means no expiry.
            /// </summary>
            public DateTime Expires = DateTime.MaxValue;
			public string AccountableLocation = "";
			public string NotamId = "";
			public string AffectedLocation = "";
			public string Type = "";
			public string ItemId = "";
			public int PriorityScore;
			public string ToHtmlString()
			{
				string html = "<style>table, th, td {border: 1px solid black;border-collapse: collapse;}</style>";
				html += "<table><tr><td>Accountable Airport</td><td>" + AccountableLocation + "</td></tr>";
				html += "<tr><td>Affected Airport</td><td>" + AffectedLocation + "</td></tr>";
				html += "<tr><td>Notam Number</td><td>" + NotamId + "</td></tr>";
				html += "<tr><td>Type</td><td>" + Type + "</td></tr>";
				html += "<tr><td>ID</td><td>" + ItemId + "</td></tr>";
				// Hours from now; negative once the time has passed.
				TimeSpan difEff = Effective - DateTime.UtcNow;
				TimeSpan difEx= Expires - DateTime.UtcNow;
				html += "<tr><td>Effective</td><td>" + Effective.ToShortDateString() + " " + Effective.ToShortTimeString() + " (" + difEff.TotalHours + ")</td></tr>";
				html += "<tr><td>Expires</td><td>" + Expires.ToShortDateString() + " " + Expires.ToShortTimeString() + " (" + difEx.TotalHours + ")</td></tr>";
				html += "<tr><td>SCORE</td><td>" + PriorityScore.ToString() + "</td></tr>";
				html += "<tr><td colspan=2>" + ParsedText.Replace("\r\n", "\r\n<BR />") + "</td></tr></table>";
				return html;
			}

			// returns 0 if not a special word, 2 if location etc, 3 if id, 1 if airport code.
			public int MatchesSpecialWord(string word)
            {
				if (word == AirportCode)
					return 1;
				if (word == AccountableLocation || word == AffectedLocation)
					return 2;
				if (word == NotamId || word == Type || word == ItemId)
					return 3;
				return 0;
            }
		}
		/// <summary>
		/// One rewrite rule; without a score field, score stays at value 0 and type Always, so it
		/// adds nothing.
		/// </summary>
		struct NotamRegReplace
		{
			public Regex regex;
			public string regexString;
			public string replaceText;
			public Score score;
		}
		#endregion


        #region initializaation


        static void InitIfNeeded()
        {
			// An empty list also triggers loading.
			if (regsearches == null || regsearches.Count == 0)
				Init();
		}
		static public void Init()
		{
			// A fresh empty list, so if loading from the file fails or yields no rules the check
			// below falls back to the built-in lines.
			regsearches = new List<NotamRegReplace>();
			string filename = System.IO.Path.Combine(Constants.DataDir, "NotamParseRules.txt");

			if (System.IO.File.Exists(filename))
            {
				InitFromFile(filename);
			}
			if (regsearches == null || regsearches.Count == 0)
            {
				InitFromHardCode();
            }
		}

		static void InitFromHardCode()
        {
			// Format: "KEY:pattern" sets one of the four patterns; after "TYPESCORES:" lines are
			// type~value[~arr|dep]; after "PARSERULES:" lines are
			// regex~replacement[~score[~arr|dep]]. Rules run in this order, so longer phrases like
			// "CLSD TO ACFT" and "AP CLSD" must come before "ACFT", "CLSD" and "AP". An empty
			// replacement deletes text such as coordinates.
			string[] lines = {
			"NOTAMDATE:(?<year1>\\d\\d)(?<month1>\\d\\d)(?<day1>\\d\\d)(?<hour1>\\d\\d)(?<minute1>\\d\\d)-(?<perm>(PERM)|(?<year2>\\d\\d)(?<month2>\\d\\d)(?<day2>\\d\\d)(?<hour2>\\d\\d)(?<minute2>\\d\\d))(?<zone>\\w\\w\\w)?$",
			"NOTAMHEADER:^!(?<accountablelocation>\\w{3,4}) (?<notamid>\\d+/\\d+) (?<affectedlocation>\\w{3,4})",
			"NOTAMTYPE1:^(?<type>(RWY)|(TWY)) (?<num>[A-Z0-9/]*)",
			"NOTAMTYPE2:^(?<type>(APRON)|(IAP)|(AD)|(OBST)|(NAV)|(COM)|(SVC)|(AIRSPACE)|(OPD)|(SID)|(STAR)|(SPECIAL)|(ODP)) ",
			"",
			"TYPESCORES:",
			"AD~10",
			"OBST~-10",
			"RWY~8",
			"TWY~5",
			"IAP~4~ARR",
			"STAR~2~ARR",
			"SID~4~DEP",
			"COM~1",
			"",
			"PARSERULES:",
			"\\bOBST\\b~OBSTRUCTION",
			"\\(ASN .*?\\)~",
			"\\(ASR .*?\\)~",
			"\\d{6}(N|S)\\d{7}(W|E)~",
            "\\d{6}\\.\\d\\d(N|S)\\d{7}\\.\\d\\d(W|E)~",
            "\\bUNREL\\b~UNRELIABLE~-2",
            "\\bAP RDO\\b~AIRPORT RADIO",
			"\\bHEL OPS\\b~HELICOPTER OPERATIONS",
			"\\bTKOF\\b~TAKEOFF~4~DEP",
			"\\bLDG\\b~LANDING~4~ARR",
			"\\bEXC FOR\\b~EXCEPT FOR",
			"\\bCLSD TO ACFT\\b~CLOSED TO AIRCRAFT~2",
			"\\bACFT\\b~AIRCRAFT",
			"\\bRDO ALTIMETER\\b~RADIO ALTIMETER",
			"\\bRDO\\b~RADIO",
			"\\bAMDT\\b~AMENDMENT",
			"\\bRVR\\b~RUNWAY VISUAL RANGE",
			"\\bU/S\\b~UNSERVICABLE~-1",
			"\\bLGT\\b~LIGHT",
			"\\bLGTD\\b~LIGHTED",
			"\\bALL CATS\\b\\.~ALL CATEGORIES",
			"\\bALL CATS\\b~ALL CATEGORIES",
			"\\bCL\\b~CENTERLINE~-5",
			"\\bWIP\\b~WORK IN PROGRESS",
			"\\bADJ\\b~ADJACENT",
			"\\bFLT VISION\\b~FLIGHT VISION",
			"\\bEQPT\\b~EQUIPMENT",
			"\\bTWY\\b~TAXIWAY",
			"\\bAP CLSD\\b~AIRPORT CLOSED~10",
			"\\bCLSD\\b~CLOSED~5",
			"\\bBTN\\b~BETWEEN",
			"\\bGP NOT MNT\\b~GLIDE PATH NOT MONITORED ",
			"\\bAP\\b~AIRPORT",
			"\\bABN\\b~BEACON",
			"\\bAVBL\\b~AVAILABLE",
			"\\bWX\\b~WEATHER",
			"\\bBCST\\b~BROADCAST",
			"\\bVIS\\b~VISIBILITY",
			"\\bEXC\\b~EXCEPT",
			"\\bPCL\\b~PILOT CONTROLLED LIGHTING",
			"\\bINTST\\b~INTENSITY",
			"\\bCONS\\b~CONTINUOUS",
			"\\bREDL\\b~RUNWAY EDGE LIGHTS~-4",
			"\\bHLDG\\b~HOLDING",
			"\\bPSN\\b~POSITION",
			"\\bNOT STD\\b~NOT STANDARD",
			};
           
            InitFromLines(lines);
        }

        /// <summary>
        /// A section switch: a header line selects which parser reads the following lines. Header
        /// and blank lines have no '~', so they are skipped by both.
        /// </summary>
        static void InitFromLines(string[] lines)
        {
            try
            {
                bool parseLines = false;
                bool readScores = false;
                Dictionary<string, Score> tScores = new Dictionary<string, Score>();
                List<NotamRegReplace> regexes = new List<NotamRegReplace>();
                foreach (string line in lines)
                {
                    // read in the score for each type of notam.
                    if (readScores)
                    {
                        string[] fields = line.Split('~');
                        if (fields.Length >= 2)
                        {
                            Score score = new Score();
                            // A non-numeric value throws, and the catch abandons the whole load; a
                            // duplicate type key in Add does the same.
                            score.value = int.Parse(fields[1]);
                            score.type = Score.ScoreType.Always;
                            if (fields.Length >= 3) // if it's only for arrival or departure, specify.
                            {
                                if (fields[2].ToLower().Contains("arr"))
                                {
                                    score.type = Score.ScoreType.Arrival;
                                }
                                // Checked after "arr", so a field containing both words ends as
                                // Departure.
                                if (fields[2].ToLower().Contains("dep"))
                                {
                                    score.type = Score.ScoreType.Departure;
                                }
                            }
                            tScores.Add(fields[0], score);
                        }
                    }
                    if (parseLines)
                    {
                        string[] fields = line.Split('~');
                        if (fields.Length >= 2)
                        {
                            NotamRegReplace regrep = new NotamRegReplace();
                            // An invalid pattern throws here and abandons the load.
                            regrep.regex = new Regex(fields[0]);
                            regrep.regexString = fields[0];
                            regrep.replaceText = fields[1];
                            // E.g. "\bTKOF\b~TAKEOFF~4~DEP" splits into four fields, giving a
                            // score of 4 applied only to departures.
                            if (fields.Length >= 3) // if there's a score, a penalized or bonus score.
                            {
                                regrep.score = new Score();
                                regrep.score.value = int.Parse(fields[2]);
                                regrep.score.type = Score.ScoreType.Always;
                                if (fields.Length >= 4) // if it's only for arrival or departure, specify.
                                {
                                    if (fields[3].ToLower().Contains("arr"))
                                    {
                                        regrep.score.type = Score.ScoreType.Arrival;
                                    }
                                    if (fields[3].ToLower().Contains("dep"))
                                    {
                                        regrep.score.type = Score.ScoreType.Departure;
                                    }
                                }
                            }
                            regexes.Add(regrep);
                        }
                    }


                    // now see what to do with other lines.
                    if (line.StartsWith("NOTAMDATE:"))
                    {
                        // Pattern replacements take effect at once, even if a later line makes the
                        // load fail.
                        regDates = new Regex(line.Substring(10));
                    }
                    else if (line.StartsWith("NOTAMHEADER:"))
                    {
                        regHeader = new Regex(line.Substring(12));
                    }
                    else if (line.StartsWith("NOTAMTYPE1:"))
                    {
                        regType1 = new Regex(line.Substring(11));
                    }
                    else if (line.StartsWith("NOTAMTYPE2:"))
                    {
                        regType2 = new Regex(line.Substring(11));
                    }
                    else if (line.StartsWith("PARSERULES:"))
                    {
                        parseLines = true;
                        readScores = false;
                    }
                    else if (line.StartsWith("TYPESCORES:"))
                    {
                        readScores = true;
                        parseLines = false;
                    }
                    

                }
                // The rule list and type scores are assigned only after every line parsed, so a
                // failed load leaves the previous ones.
                regsearches = regexes;
                typeScores = tScores;
            }
            catch (Exception)
            {
            }
        }


		static void InitFromFile(string filename)
        {
            try
            {
				// Read errors are swallowed; Init then falls back to the built-in lines.
				InitFromLines(System.IO.File.ReadAllLines(filename));
			}
			catch (Exception)
            {
            }
        }
        #endregion

        static public ParsedNotam Parse(AptNotam rawNotam, bool isDeparture, bool isArrival, bool debugMode = false)
        {
			InitIfNeeded();
			ParsedNotam parsed = new ParsedNotam();
			parsed.ParsedText = rawNotam.NotamText;
			parsed.AirportCode = rawNotam.airportCode;

			Match match;
			// The compact form is tried first; it must end the text because of the $ anchor.
			match = regDates.Match(rawNotam.NotamText);
			if (match.Success)
            {
				SetDatePropertiesFromDatesMatch(rawNotam, parsed, match);
			}
			else
			{
				string stripped;
				List<DateTime> dates = FindDates(rawNotam.NotamText, out stripped);
				// When the compact form is missing, text-style dates are found and removed
				// instead.
				parsed.ParsedText = stripped;
				if (dates.Count >= 1)
                {
					// First date is Effective, second is Expires; with only one date Expires keeps
					// its MaxValue default, and any third date is ignored.
					parsed.Effective = dates[0];
					if (dates.Count >= 2)
						parsed.Expires = dates.Count >= 2 ? dates[1] : NoDate;
				}
				else
					parsed.Effective = NoDate;

			}


			// Normalises line endings: every \r is dropped, then each \n becomes \r\n, so "A\nB"
			// and "A\r\nB" both end as "A\r\nB".
			parsed.ParsedText = parsed.ParsedText.Replace("\r", "").Replace("\n", "\r\n");
			match = regHeader.Match(parsed.ParsedText);
			if (match.Success)
            {
				SetPropertiesFromHeaderMatch(parsed, match);
			}
			// Runs last because it rewrites ParsedText as well as scoring it.
			parsed.PriorityScore = CalcPriorityScore(parsed, isDeparture, isArrival, debugMode);

			return parsed;
		}

		/// <summary>
		/// Default value is 0 with type Always.
		/// </summary>
		public struct Score
		{
			public int value;
			public ScoreType type;
			public enum ScoreType
            {
				Always,
				Arrival,
				Departure
            }
		}
		/// <summary>
		/// Maps a type word such as "RWY" to its score; set together with regsearches.
		/// </summary>
		static Dictionary<string, Score> typeScores;

		private static void SetDatePropertiesFromDatesMatch(AptNotam rawNotam, ParsedNotam parsed, Match match)
		{
			string zoneStr = match.Groups["zone"].ToString();
			// Two-digit years are taken as 2000-2099.
			int year1 = int.Parse(match.Groups["year1"].ToString()) + 2000;
			int month1 = int.Parse(match.Groups["month1"].ToString());
			int day1 = int.Parse(match.Groups["day1"].ToString());
			int hour1 = int.Parse(match.Groups["hour1"].ToString());
			int minute1 = int.Parse(match.Groups["minute1"].ToString());
			parsed.Effective = GetUTCTime(year1, month1, day1, hour1, minute1, 0, zoneStr);

			if (match.Groups["perm"].Value != "")
			{
				parsed.Expires = DateTime.MaxValue;
			}
			else
			{
				int year2 = int.Parse(match.Groups["year2"].ToString()) + 2000;
				int month2 = int.Parse(match.Groups["month2"].ToString());
				int day2 = int.Parse(match.Groups["day2"].ToString());
				int hour2 = int.Parse(match.Groups["hour2"].ToString());
				int minute2 = int.Parse(match.Groups["minute2"].ToString());
				parsed.Expires = GetUTCTime(year2, month2, day2, hour2, minute2, 0, zoneStr);
			}

			// Removes the matched date text from the raw text.
			parsed.ParsedText = rawNotam.NotamText.Remove(match.Index, match.Length);
		}

		/// <summary>
		/// Matches either "PERM" or a form like " 14 DEC 19:18 2022 EST" with optional three-letter
		/// zone. In the TEST sample it finds " 14 DEC 19:18 2022 EST", " 14 DEC 23:59 2022 " and
		/// "PERM".
		/// </summary>
		static Regex regDateVersion2 = new Regex(@"((?<perm>(PERM))|\s(?<day1>\d\d)\s+(?<month1>\w\w\w)\s+(?<hour1>\d\d):(?<minute1>\d\d)\s+(?<year1>\d\d+)\s*(?<zone>\w\w\w\b)?)");
		private static List<DateTime> FindDates(string notamText, out string withoutDatesStr)
		{
			// notam parser 2
			MatchCollection matches = regDateVersion2.Matches(notamText);
			List<DateTime> dates = new List<DateTime>(2);
			withoutDatesStr = notamText;
			if (matches.Count > 0)
			{
				foreach (Match match in matches)
				{
					if (match.Groups["perm"].ToString().Length > 0)
					{
						DateTime dt = DateTime.MaxValue;
						dates.Add(dt);
					}
					else
					{
						// For the TEST sample the first date becomes 15 Dec 2022 00:18 UTC (EST is
						// -5), the second stays 23:59 as given, and PERM gives MaxValue.
						DateTime dt = MatchDate(match, DateTimeKind.Utc);
						dates.Add(dt);
					}
				}
				// Removes everything from the first match to the end of the last, including text
				// between them such as "UNTIL", so the TEST sample ends as "(A8383/22) - TWY F BTN
				// TWY WF AND TWY Y CLSD.".
				int startIndex = matches[0].Index;
				Match lastMatch = matches[matches.Count - 1];
				int indexAtEnd = lastMatch.Index + lastMatch.Length;

				// eat up a trailing period.
				if (indexAtEnd < withoutDatesStr.Length && withoutDatesStr[indexAtEnd] == '.')
				{
					indexAtEnd++;
				}

				int lengthOfDatesText = indexAtEnd - startIndex;
				withoutDatesStr = withoutDatesStr.Remove(startIndex, lengthOfDatesText);
			}
			return dates;
		}

		static DateTime MatchDate(Match match, DateTimeKind zone = DateTimeKind.Utc)
		{
			int year = int.Parse(match.Groups["year1"].ToString());
			// "22" becomes 2022; "2022" is kept.
			if (year < 100)
				year += 2000;
			int month = MonthInt(match.Groups["month1"].ToString());
			int day = int.Parse(match.Groups["day1"].ToString());
			int hour = int.Parse(match.Groups["hour1"].ToString());
			int min = int.Parse(match.Groups["minute1"].ToString());
			string zoneStr = match.Groups["zone"].ToString();
			if (zoneStr.Length > 0)
            {
				return GetUTCTime(year, month, day, hour, min, 0, zoneStr);
            }
			// Without a zone the time is kept as written and only labelled with the given kind.
			return new DateTime(year, month, day, hour, min, 0, zone);
		}


		/// <summary>
		/// Digit strings parse as numbers; names must be upper-case three-letter abbreviations, and
		/// unknown ones are logged and taken as January.
		/// </summary>
		static int MonthInt(string monthStr)
        {
			if (char.IsDigit(monthStr[0]))
				return int.Parse(monthStr);
			switch(monthStr)
            {
				case "JAN":
					return 1;
				case "FEB":
					return 2;
				case "MAR":
					return 3;
				case "APR":
					return 4;
				case "MAY":
					return 5;
				case "JUN":
					return 6;
				case "JUL":
					return 7;
				case "AUG":
					return 8;
				case "SEP":
					return 9;
				case "OCT":
					return 10;
				case "NOV":
					return 11;
				case "DEC":
					return 12;
				default:
					Log.Error("MonthInt - invalid: {0}", monthStr);
					return 1;
            }
        }
		private static void SetPropertiesFromHeaderMatch(ParsedNotam parsed, Match match)
		{
			parsed.AccountableLocation = match.Groups["accountablelocation"].ToString();
			parsed.NotamId = match.Groups["notamid"].ToString();
			parsed.AffectedLocation = match.Groups["affectedlocation"].ToString();

			// The pattern is anchored at the start, so only the leading header is removed; Trim
			// then lets the type patterns, also anchored, match.
			parsed.ParsedText = regHeader.Replace(parsed.ParsedText, "");
			parsed.ParsedText = parsed.ParsedText.Trim();
			// RWY/TWY are tried first; other types get an empty ItemId, and with no match Type
			// stays "".
			match = regType1.Match(parsed.ParsedText);
			if (match.Success)
			{
				parsed.Type = match.Groups["type"].ToString();
				parsed.ItemId = match.Groups["num"].ToString();

				parsed.ParsedText = regType1.Replace(parsed.ParsedText, "");
			}
			else
			{
				match = regType2.Match(parsed.ParsedText);
				if (match.Success)
				{
					parsed.Type = match.Groups["type"].ToString();
					parsed.ItemId = "";

					parsed.ParsedText = regType2.Replace(parsed.ParsedText, "");
				}
			}
		}

		/// <summary>
		/// Applies every rule in order and detects a match by a change in text length, so a
		/// replacement of equal length is not scored, while in debug mode the added tags always
		/// change it. Each rule scores once, however many times it matched. E.g. text "CLSD" with
		/// type RWY: CLSD to CLOSED adds 5, type adds 8, giving 13, or -37 if already expired.
		/// </summary>
		static int CalcPriorityScore(ParsedNotam parsedNotam, bool isDeparture, bool isArrival, bool debugMode)
        {
			int ret = 0;
			foreach (var regReplace in regsearches)
			{
				int lenBefore = parsedNotam.ParsedText.Length;
				if (debugMode)
				{
					parsedNotam.ParsedText = regReplace.regex.Replace(parsedNotam.ParsedText, "<B>" + regReplace.replaceText + "</B>");
				}
				else
				{
					parsedNotam.ParsedText = regReplace.regex.Replace(parsedNotam.ParsedText, regReplace.replaceText);
				}

				// if we found a match, apply its score.
				if (lenBefore != parsedNotam.ParsedText.Length)
				{
					if (regReplace.score.type == Score.ScoreType.Always ||
						(regReplace.score.type == Score.ScoreType.Departure && isDeparture) ||
						(regReplace.score.type == Score.ScoreType.Arrival && isArrival))
						ret += regReplace.score.value;
				}
			}

			if (typeScores.ContainsKey(parsedNotam.Type))
			{
				Score typeScore = typeScores[parsedNotam.Type];
				if (typeScore.type == Score.ScoreType.Always ||
					(typeScore.type == Score.ScoreType.Departure && isDeparture) ||
					(typeScore.type == Score.ScoreType.Arrival && isArrival))
					ret += typeScore.value;
			}

			// finally, lower the score of notams that have expired or are not yet effective.
			if (DateTime.Now > parsedNotam.Expires)
				ret -= 50;
			// Notams taking effect more than a day ahead lose 10.
			if (DateTime.Now.AddDays(1) < parsedNotam.Effective)
				ret -= 10;


			return ret;
		}

		/// <summary>
		/// Subtracts the zone's offset: 19:18 EST (-5) becomes 00:18 the next day. An unknown or
		/// empty zone leaves the time as UTC.
		/// </summary>
		private static DateTime GetUTCTime(int year2, int month2, int day2, int hour2, int minute2, int second2, string zoneStr)
		{
			DateTime expires = new DateTime(year2, month2, day2, hour2, minute2, second2, DateTimeKind.Utc);
			double zone2;
			if (timeZoneOffsets.TryGetValue(zoneStr, out zone2))
			{
				expires = expires.AddHours(-zone2);
			}
			return expires;
		}

		/// <summary>
		/// Zone abbreviation to hours ahead of UTC, with fractions for half and quarter hours. The
		/// built-in date patterns capture exactly three characters, so only three-letter keys can
		/// be reached through them.
		/// </summary>
		static Dictionary<string, double> timeZoneOffsets = new Dictionary<string, double>()
	{
		{ "BIT", -12 },
		{ "IDLW", -12 },
		{ "NUT", -11 },
		{ "SST", -11 },
		{ "CKT", -10 },
		{ "HST", -10 },
		{ "SDT", -10 },
		{ "TAHT", -10 },
		{ "MART", -9.5 },
		{ "MIT", -9.5 },
		{ "AKST", -9 },
		{ "GAMT", -9 },
		{ "GIT", -9 },
		{ "HDT", -9 },
		{ "AKDT", -8 },
		{ "PST", -8 },
		{ "MST", -7 },
		{ "PDT", -7 },
		{ "CST", -6 },
		{ "CT", 1 },
		{ "EAST", -6 },
		{ "GALT", -6 },
		{ "MDT", -6 },
		{ "ACT", -5 },
		{ "CDT", -5 },
		{ "COT", -5 },
		{ "EASST", -5 },
		{ "EST", -5 },
		{ "ET", 1 },
		{ "PET", -5 },
		{ "AMT", -4 },
		{ "AST", -4 },
		{ "BOT", -4 },
		{ "CLT", -4 },
		{ "COST", -4 },
		{ "ECT", -4 },
		{ "EDT", -4 },
		{ "FKT", -4 },
		{ "GYT", -4 },
		{ "PYT", -4 },
		{ "VET", -4 },
		{ "NST", -3.5 },
		{ "NT", -3.5 },
		{ "ADT", -3 },
		{ "AMST", -3 },
		{ "ART", -3 },
		{ "BRT", -3 },
		{ "CLST", -3 },
		{ "FKST", -3 },
		{ "GFT", -3 },
		{ "PMST", -3 },
		{ "PYST", -3 },
		{ "ROTT", -3 },
		{ "SRT", -3 },
		{ "UYT", -3 },
		{ "WGT", -3 },
		{ "NDT", -2.5 },
		{ "BRST", -2 },
		{ "FNT", -2 },
		{ "GST", -2 },
		{ "PMDT", -2 },
		{ "UYST", -2 },
		{ "WGST", -2 },
		{ "AZOT", -1 },
		{ "CVT", -1 },
		{ "EGT", -1 },
		{ "AZOST", 0 },
		{ "EGST", 0 },
		{ "GMT", 0 },
		{ "UTC", 0 },
		{ "WET", 0 },
		{ "BST", 1 },
		{ "CET", 1 },
		{ "DFT", 1 },
		{ "IST", 1 },
		{ "MET", 1 },
		{ "WAT", 1 },
		{ "WEST", 1 },
		{ "CAT", 2 },
		{ "CEST", 2 },
		{ "EET", 2 },
		{ "HAEC", 2 },
		{ "KALT", 2 },
		{ "MEST", 2 },
		{ "SAST", 2 },
		{ "WAST", 2 },
		{ "EAT", 3 },
		{ "EEST", 3 },
		{ "FET", 3 },
		{ "IDT", 3 },
		{ "IOT", 3 },
		{ "MSK", 3 },
		{ "SYOT", 3 },
		{ "TRT", 3 },
		{ "IRST", 3.5 },
		{ "AZT", 4 },
		{ "GET", 4 },
		{ "MUT", 4 },
		{ "RET", 4 },
		{ "SAMT", 4 },
		{ "SCT", 4 },
		{ "VOLT", 3 },
		{ "AFT", 4.5 },
		{ "IRDT", 4.5 },
		{ "AQTT", 5 },
		{ "HMT", 5 },
		{ "MAWT", 5 },
		{ "MVT", 5 },
		{ "ORAT", 5 },
		{ "PKT", 5 },
		{ "TFT", 5 },
		{ "TJT", 5 },
		{ "TMT", 5 },
		{ "UZT", 5 },
		{ "YEKT", 5 },
		{ "SLST", 5.5 },
		{ "NPT", 5.75 },
		{ "ALMT", 6 },
		{ "BIOT", 6 },
		{ "BTT", 6 },
		{ "KGT", 6 },
		{ "OMST", 6 },
		{ "VOST", 6 },
		{ "CCT", 6.5 },
		{ "MMT", 6.5 },
		{ "CXT", 7 },
		{ "DAVT", 7 },
		{ "HOVT", 7 },
		{ "ICT", 7 },
		{ "KRAT", 7 },
		{ "NOVT", 7 },
		{ "THA", 7 },
		{ "WIB", 7 },
		{ "AWST", 8 },
		{ "BNT", 8 },
		{ "CHOT", 8 },
		{ "CIST", -8 },
		{ "HKT", 8 },
		{ "HOVST", 8 },
		{ "IRKT", 8 },
		{ "MYT", 8 },
		{ "PHT", 8 },
		{ "PHST", 8 },
		{ "SGT", 8 },
		{ "ULAT", 8 },
		{ "WITA", 8 },
		{ "WST", 8 },
		{ "ACWST", 8.75 },
		{ "CWST", 8.75 },
		{ "CHOST", 9 },
		{ "JST", 9 },
		{ "KST", 9 },
		{ "PWT", 9 },
		{ "TLT", 9 },
		{ "ULAST", 9 },
		{ "WIT", 9 },
		{ "YAKT", 9 },
		{ "ACST", 9.5 },
		{ "AEST", 10 },
		{ "AET", 10 },
		{ "CHST", 10 },
		{ "CHUT", 10 },
		{ "DDUT", 10 },
		{ "PGT", 10 },
		{ "VLAT", 10 },
		{ "ACDT", 10.5 },
		{ "LHST", 10.5 },
		{ "AEDT", 11 },
		{ "KOST", 11 },
		{ "MIST", 11 },
		{ "NCT", 11 },
		{ "NFT", 11 },
		{ "PONT", 11 },
		{ "SAKT", 11 },
		{ "SBT", 11 },
		{ "SRET", 11 },
		{ "VUT", 11 },
		{ "ANAT", 12 },
		{ "FJT", 12 },
		{ "GILT", 12 },
		{ "MAGT", 12 },
		{ "MHT", 12 },
		{ "NZST", 12 },
		{ "PETT", 12 },
		{ "TVT", 12 },
		{ "WAKT", 12 },
		{ "CHAST", 12.75 },
		{ "NZDT", 13 },
		{ "PHOT", 13 },
		{ "TKT", 13 },
		{ "TOT", 13 },
		{ "CHADT", 13.75 },
		{ "LINT", 14 }
		};

	}
}
