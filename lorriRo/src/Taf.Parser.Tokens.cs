/*
 * Splits a TAF report into tokens and sends each one, by pattern, to the Parse and Start methods
 * that fill _currentTaf and its change groups. The tests run in a fixed order and the first match
 * wins, so a token shape that fits two patterns goes to the earlier one. Change keywords open a
 * new group before that group's own tokens arrive. Some branches consume the next token as well by
 * advancing i.
 */
using System;
using System.Text.RegularExpressions;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Taf
        {
            public partial class Parser
            {
                /// <summary>
                /// Matches wind groups such as "24015G25KT" (240 degrees, 15 knots, gusting 25) and
                /// "VRB03KT".
                /// </summary>
                private static readonly Regex s_Wind = new Regex(@"^(\d{3}|VRB)\d{2,3}(G\d{2,3})?KT$");
                /// <summary>
                /// Matches visibility groups such as "P6SM", a four-digit metre value like "9999",
                /// "M1/4SM" and "3SM".
                /// </summary>
                private static readonly Regex s_Visibility = new Regex(@"^(P6SM|\d{4}|M?\d+/\d+SM|M?\d+(SM|KM|KTS))$");
                /// <summary>
                /// Matches cloud layers with a three-digit height, such as "BKN030CB", vertical
                /// visibility "VV005", and "SKC" or "NSW".
                /// </summary>
                private static readonly Regex s_Cloud = new Regex(@"^((FEW|SCT|BKN|OVC)\d{3}(CB|TCU)?|VV\d{3}|SKC|NSW)$");
                /// <summary>
                /// Matches present-weather groups such as "-SHRA", "+TSRA" and "VCFG", with one or
                /// more phenomenon codes after the optional intensity, proximity and descriptor.
                /// </summary>
                private static readonly Regex s_Weather = new Regex(@"^[+-]?(VC)?(MI|PR|BC|DR|BL|SH|TS|FZ)?(DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)+$");

                /// <summary>
                /// Walks the TAF token by token: the header (airport, issue time, valid period),
                /// then the groups. FM, BECMG, TEMPO and PROB start a new change; the other tokens
                /// fill the current one. "1 1/2SM" is read as one visibility. Unknown tokens are
                /// skipped, and RMK ends the forecast.
                /// </summary>
                private void ParseInternal(string text)
                {
                    _data = text;
                    // '=' is treated as a separator, so a trailing end-of-report marker never
                    // becomes a token.
                    string[] tokens = text.Split(new[] { ' ', '\t', '\r', '\n', '=' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        string token = tokens[i];
                        if (token == "RMK") break;
                        if (token == "TAF" || token == "AMD" || token == "COR") continue;

                        // Only the first matching token is taken as the airport. Once AirportID is
                        // set, later short codes fall through to the other tests.
                        if (_currentTaf.AirportID.EncodedValue == 0 && Regex.IsMatch(token, @"^[A-Z][A-Z0-9]{2,3}$"))
                        {
                            ParseAirport(token);
                        }
                        else if (Regex.IsMatch(token, @"^\d{6}Z$"))
                        {
                            // An issue time like "051130Z" becomes "051130", without the Z.
                            ParseDateTime(token.Substring(0, 6));
                        }
                        else if (Regex.IsMatch(token, @"^\d{4}/\d{4}$"))
                        {
                            // A valid period like "0512/0612" covers day 05 at 12Z through day 06
                            // at 12Z.
                            ParseEffective(token);
                        }
                        else if (Regex.IsMatch(token, @"^FM\d{6}$"))
                        {
                            // The group is opened first so that the time from "FM051800" lands in
                            // the new change and not the previous one.
                            StartFromGroup();
                            ParseDateTime(token.Substring(2));
                        }
                        else if (token == "BECMG")
                        {
                            StartBecoming();
                        }
                        else if (token == "TEMPO")
                        {
                            StartTempo();
                        }
                        else if (Regex.IsMatch(token, @"^PROB\d{2}$"))
                        {
                            // For example, "PROB30" passes "30".
                            ParseProbability(token.Substring(4));
                            // "PROB30 TEMPO" is one change: TEMPO takes the probability.
                            if (i + 1 < tokens.Length && tokens[i + 1] == "TEMPO")
                            {
                                StartTempo();
                                // Skips the TEMPO token that was just consumed, so it does not
                                // open a second change.
                                i++;
                            }
                            else
                            {
                                StartProbability();
                            }
                        }
                        else if (s_Wind.IsMatch(token))
                        {
                            ParseWind(token);
                        }
                        else if (Regex.IsMatch(token, @"^\d$") && i + 1 < tokens.Length && Regex.IsMatch(tokens[i + 1], @"^\d/\d(SM|KM|KTS)$"))
                        {
                            ParseVisibility(token + " " + tokens[i + 1]);
                            i++;
                        }
                        else if (s_Visibility.IsMatch(token))
                        {
                            ParseVisibility(token);
                        }
                        else if (s_Cloud.IsMatch(token))
                        {
                            ParseCloud(token);
                        }
                        else if (Regex.IsMatch(token, @"^T[XN]?M?\d{2}/\d{4}Z$"))
                        {
                            // Matches temperature forecasts such as "TX25/0518Z" and
                            // "TNM02/0606Z".
                            ParseTemp(token);
                        }
                        else if (Regex.IsMatch(token, @"^QNH\d{4}INS$"))
                        {
                            ParseAltimeter(token);
                        }
                        else if (Regex.IsMatch(token, @"^[56]\d{5}$"))
                        {
                            // Six-digit groups starting with 6 or 5 are the icing and turbulence
                            // groups.
                            ParseIceTurb(token);
                        }
                        else if (s_Weather.IsMatch(token))
                        {
                            // Weather is tested last. A token that matches nothing above is
                            // ignored.
                            ParseWeather(token);
                        }
                    }
                }
            }
        }
    }
}
