/*
 * Turns single TAF groups into data on the parser's change in progress, held in _currentChange.
 * Cloud, temperature and altimeter groups add to that change, while the Start methods append it to
 * _currentTafChanges and open a fresh change of a given kind. ParseProbability stores a pending
 * value in _probability, and StartTempo or StartProbability moves it onto the change they open.
 * The probability group must therefore be parsed before the group that starts the change. Marked
 * reads the text between the _mark and _p cursors in _data.
 */
using System;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Taf : IHasByteSize, IHasBoundingRegion, Data.IDataFileItem<Taf.Stub, Taf>
        {
            public partial class Parser
            {
                private void ParseCloud(string token)
                {
                    Weather.Taf.TafCloudAmount amount;
                    int height;
                    // For a vertical visibility group, the three digits after the two-letter
                    // prefix are the height, scaled by 100. For example, "VV005" gives 500.
                    if (token.StartsWith("VV"))
                    {
                        amount = Weather.Taf.TafCloudAmount.VerticalVisibility;
                        height = int.Parse(token.Substring(2, 3)) * 100;
                    }
                    else
                    {
                        // The first three characters pick the amount, so any token shorter than
                        // three characters throws here. Nothing in this method catches that, so
                        // the exception reaches the caller, and the same is true for a bad height.
                        switch (token.Substring(0, 3))
                        {
                            case "NSW":
                                amount = Weather.Taf.TafCloudAmount.NoSignificantWeather;
                                height = 0;
                                break;
                            case "FEW":
                                amount = Weather.Taf.TafCloudAmount.Few;
                                // The height is the three digits after the code, times 100. For
                                // example, "BKN025" gives 2500.
                                height = int.Parse(token.Substring(3, 3)) * 100;
                                break;
                            case "SCT":
                                amount = Weather.Taf.TafCloudAmount.Scattered;
                                height = int.Parse(token.Substring(3, 3)) * 100;
                                break;
                            case "BKN":
                                amount = Weather.Taf.TafCloudAmount.Broken;
                                height = int.Parse(token.Substring(3, 3)) * 100;
                                break;
                            case "OVC":
                                amount = Weather.Taf.TafCloudAmount.Overcast;
                                height = int.Parse(token.Substring(3, 3)) * 100;
                                break;
                            case "SKC":
                                amount = Weather.Taf.TafCloudAmount.SkyClear;
                                height = 0;
                                break;
                            // Any unknown three-letter prefix is still recorded, as no significant
                            // weather at height zero, instead of being skipped.
                            default:
                                amount = Weather.Taf.TafCloudAmount.NoSignificantWeather;
                                height = 0;
                                break;
                        }
                    }

                    _currentChange.AddCloud(new Weather.Taf.Cloud
                    {
                        Amount = amount,
                        Height = height,
                    });
                }

                private void ParseTemp(string token)
                {
                    try
                    {
                        int prefix = 0;
                        // A two-letter TX or TN prefix moves every field one character right. For
                        // "TX25/1512Z" the temperature is "25", the day "15" and the hour "12".
                        // For "T25/1512Z" the same values are read from offsets 1, 4 and 6.
                        if (token.StartsWith("TX") || token.StartsWith("TN"))
                        {
                            prefix = 1;
                        }
                        int temp = int.Parse(token.Substring(1 + prefix, 2));
                        // The clamp keeps the later cast to short within range.
                        temp = MathUtil.Clamp(temp, short.MinValue, short.MaxValue);
                        int day = int.Parse(token.Substring(4 + prefix, 2));
                        int hour = int.Parse(token.Substring(6 + prefix, 2));
                        int year;
                        int month;
                        // Only the day and hour appear in the group, so the year and month are
                        // derived from the day.
                        GuessYearMonth(day, out year, out month);
                        DateTime date = SafeDateTime(month, year, day, hour, 0);
                        _currentChange.AddTemperature(new Weather.Taf.Temperature
                        {
                            Date = date,
                            DegreesCelsius = (short)temp
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any failure while parsing the fields or building the date is logged, and
                        // the token is dropped without changing the current change.
                        Log.Warn("Taf.Parser.ParseTemp() - failed: {0}, {1}", token, ex);
                    }
                }

                private void ParseAltimeter(string token)
                {
                    // Three characters are skipped at the front and three dropped at the end. A
                    // ten-character token such as "QNH2992INS" yields "2992", which is stored as
                    // the raw integer.
                    int alt = int.Parse(token.Substring(3, token.Length - 6));
                    _currentChange.Altimeter = alt;
                }

                private void StartFromGroup()
                {
                    // The change in progress is committed before it is replaced, so its clouds and
                    // temperatures stay in the list.
                    _currentTafChanges.Add(_currentChange);
                    _currentChange = new Weather.Taf.Change
                    {
                        Kind = Weather.Taf.ChangeKind.FromGroup,
                    };
                }

                private void StartBecoming()
                {
                    _currentTafChanges.Add(_currentChange);
                    _currentChange = new Weather.Taf.Change
                    {
                        Kind = Weather.Taf.ChangeKind.Becoming,
                    };
                }

                private void ParseProbability(string token)
                {
                    _probability = int.Parse(token);
                }

                private void StartTempo()
                {
                    _currentTafChanges.Add(_currentChange);
                    _currentChange = new Weather.Taf.Change
                    {
                        Kind = Weather.Taf.ChangeKind.Temporary,
                    };
                    // The pending probability is cleared after it is used, so it applies to only
                    // one change.
                    if (_probability.HasValue)
                    {
                        _currentChange.Probability = _probability;
                        _probability = null;
                    }
                }

                private void StartProbability()
                {
                    // This opens a Temporary change, the same as StartTempo, and it also takes any
                    // pending probability.
                    _currentTafChanges.Add(_currentChange);
                    _currentChange = new Weather.Taf.Change
                    {
                        Kind = Weather.Taf.ChangeKind.Temporary,
                    };
                    if (_probability.HasValue)
                    {
                        _currentChange.Probability = _probability;
                        _probability = null;
                    }
                }

                // returns the substring from _mark up to (but not including) _p
                private string Marked()
                {
                    // For example, _mark 4 and _p 9 give the five characters at indices 4 to 8.
                    return _data.Substring(_mark, _p - _mark);
                }
            }
        }
    }
}
