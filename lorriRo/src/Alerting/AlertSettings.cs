/*
 * Holds the alert configuration for one flight phase: dont-sink, terrain, obstruction and air
 * traffic settings. Each part can be stored two ways: as XML through proxy properties marked with
 * System.Xml.Serialization attributes, and as a binary stream written by Serialize and read back
 * by Deserialize in a fixed field order. After loading, AlertSettings.EnsureComplete walks down
 * the nested types and fills unset values (null, a negative number or Altitude.Null) with
 * per-phase and per-severity defaults, and drops parts that do not apply to the phase. Threshold
 * lists are parsed from comma-separated strings and severity grids from rows of characters.
 * FindThresholdIndex turns a measured altitude or time into a band index.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;


namespace lorriRo.Alerting
{
    /// <summary>
    /// Root element of the XML form. FlightPhase is stored as its phase attribute, and each nested
    /// settings object becomes a child element. A missing element leaves its field null until
    /// EnsureComplete runs.
    /// </summary>
    [XmlRoot("Alerts")]
    public class AlertSettings
    {
        [XmlAttribute("phase")]
        public FlightPhase FlightPhase;
        /// <summary>
        /// Kept only for Takeoff_Low. EnsureComplete sets it to null for every other phase and does
        /// not create it, so it exists only when the loaded data supplies it.
        /// </summary>
        public DontSinkThresholdSettings DontSinkThresholds;
        /// <summary>
        /// Always present after EnsureComplete. Serialize writes it with no presence flag, so it
        /// must not be null when saving.
        /// </summary>
        public TerrainSettings Terrain;
        /// <summary>
        /// Null when not configured. EnsureComplete completes it only if present, and the binary
        /// form stores a presence flag before it.
        /// </summary>
        public ObstructionSettings Obstructions;
        /// <summary>
        /// Like Obstructions: null unless supplied, completed only if present, and flagged in the
        /// binary form.
        /// </summary>
        public AirTrafficSettings AirTraffic;



        /// <summary>
        /// Minimum height above ground for the airport zone. It is reached through an integer feet
        /// proxy, so XML and binary data hold a plain number.
        /// </summary>
        public class DontSinkThresholdSettings
        {
            /// <summary>
            /// Defaults to 120 ft when neither XML nor the binary stream supplies a value.
            /// </summary>
            [XmlIgnore]
            public Altitude AirportZoneMinAGL = Altitude.FromFeet(120);
            /// <summary>
            /// Proxy for AirportZoneMinAGL in whole feet. The XML attribute name differs from the
            /// field name, so renaming either one changes the stored format.
            /// </summary>
            [XmlAttribute("TakeOffLowMinAGL")]
            public int _TakeOffLowMinAGLFeet
            {
                get { return AirportZoneMinAGL._Feet; }
                set { AirportZoneMinAGL._Feet = value; }
            }

            /// <summary>
            /// Reads the single Int32 written by Serialize. The two must stay in step, because the
            /// enclosing reader continues right after this value.
            /// </summary>
            public static DontSinkThresholdSettings Deserialize(BinaryReader reader)
            {
                return new DontSinkThresholdSettings
                {
                    _TakeOffLowMinAGLFeet = reader.ReadInt32()
                };
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_TakeOffLowMinAGLFeet);
            }
        };



        /// <summary>
        /// List of altitude band limits in feet, stored as one comma-separated attribute.
        /// FindThresholdIndex assumes ascending order. The parser keeps the order it is given,
        /// taking the first entry as lowest and the last as highest.
        /// </summary>
        public class AltitudeThresholds
        {
            /// <summary>
            /// Filled only through the _ListValues setter, which also updates the two cached
            /// bounds. Adding to the list directly leaves LowestThreshold and HighestThreshold as
            /// they were.
            /// </summary>
            [XmlIgnore]
            public readonly List<Altitude> List = new List<Altitude>();
            [XmlIgnore]
            private Altitude _lowestThreshold;
            [XmlIgnore]
            public Altitude LowestThreshold { get { return _lowestThreshold; } }
            [XmlIgnore]
            private Altitude _highestThreshold;
            [XmlIgnore]
            public Altitude HighestThreshold { get { return _highestThreshold; } }
            /// <summary>
            /// String proxy for List, used by both XML and binary storage. For example, the list 0,
            /// 100, 250 reads back as "0,100,250".
            /// </summary>
            [XmlAttribute("feet")]
            public string _ListValues
            {
                get
                {
                    // s_ValueList is one static buffer shared by every instance. It is emptied
                    // before each use, and ToString copies its content out at the end.
                    s_ValueList.Length = 0;
                    // An empty list gives an empty string. The setter cannot parse that back, so
                    // it logs an error and leaves the list empty.
                    if (List.Count > 0)
                    {
                        s_ValueList.Append(List[0].Feet.ToString());
                        for (int n = 1; n < List.Count; ++n)
                        {
                            Altitude alt = List[n];
                            s_ValueList.Append("," + alt.Feet.ToString());
                        }
                    }
                    return s_ValueList.ToString();
                }
                set
                {
                    try
                    {
                        // A null value throws here and a non-integer entry throws in int.Parse;
                        // both go to the catch below. int.Parse accepts spaces around an entry,
                        // but not an empty entry such as the middle one in "0,,100".
                        string[] strArr = value.Split(',');
                        List.Clear();
                        Altitude alt = Altitude.Zero;
                        bool isFirst = true;
                        // The bounds come from the first and last parsed entries, not from
                        // comparing values, so "500,100" gives lowest 500 and highest 100.
                        _lowestThreshold = Altitude.Zero;
                        foreach (string str in strArr)
                        {
                            alt = Altitude.FromFeet(int.Parse(str));
                            if (isFirst)
                            {
                                isFirst = false;
                                _lowestThreshold = alt;
                            }
                            List.Add(alt);
                        }
                        // alt holds the last parsed entry here, which for an ascending list is the
                        // highest limit.
                        _highestThreshold = alt;
                    }
                    catch (Exception ex)
                    {
                        // Only List is cleared on failure. The bounds keep whatever the loop
                        // assigned before the exception.
                        Log.Error("AltitudeThresholds.ListValues.Set() - failed with exception: {0}, {1}", value, ex);
                        List.Clear();
                    }
                }
            }
            private static StringBuilder s_ValueList = new StringBuilder();

            /// <summary>
            /// Reads the length-prefixed string written by Serialize and parses it through the
            /// _ListValues setter. A bad string therefore gives an empty list and a logged error
            /// rather than an exception.
            /// </summary>
            public static AltitudeThresholds Deserialize(BinaryReader reader)
            {
                return new AltitudeThresholds
                {
                    _ListValues = reader.ReadString()
                };
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_ListValues);
            }

            /// <summary>
            /// Returns the index of the lowest limit at or above the altitude, or -1 when the
            /// altitude is above the highest limit. The scan starts at the second-to-last entry
            /// because any altitude not above the highest limit falls at most in the last band.
            /// With 0,100,250,500,1000: 300 ft returns 3, since 250 at index 2 is the first limit
            /// below it. 1000 ft returns 4, 0 ft or less returns 0, and 1001 ft returns -1.
            /// </summary>
            public int FindThresholdIndex(Altitude altitude)
            {
                if (altitude.Feet <= _highestThreshold.Feet)
                {
                    int n;
                    for (n = List.Count - 2; n >= 0; --n)
                    {
                        Altitude alt = List[n];
                        if (altitude.Feet > alt.Feet)
                            return n + 1;
                    }
                    return 0;
                }
                return -1;
            }

            /// <summary>
            /// Replaces a null object with a new one, then fills an empty list from the default
            /// string. A list that failed to parse is also empty, so it gets defaults too. A list
            /// with entries is kept as is, whatever its length.
            /// </summary>
            public static void EnsureComplete(ref AltitudeThresholds thresholds, Func<BaselineMode, FlightPhase, string> getDefaultValuesMethod, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                if (thresholds == null) thresholds = new AltitudeThresholds();
                if (thresholds.List.Count == 0)
                {
                    thresholds._ListValues = getDefaultValuesMethod(baselineMode, flightPhase);
                }
            }
        };

        /// <summary>
        /// Same layout and rules as AltitudeThresholds, but for times, stored in whole seconds in a
        /// comma-separated seconds attribute.
        /// </summary>
        public class TimeThresholds
        {
            [XmlIgnore]
            public readonly List<Time> List = new List<Time>();
            [XmlIgnore]
            private Time _lowestThreshold;
            [XmlIgnore]
            public Time LowestThreshold { get { return _lowestThreshold; } }
            [XmlIgnore]
            private Time _highestThreshold;
            [XmlIgnore]
            public Time HighestThreshold { get { return _highestThreshold; } }
            /// <summary>
            /// Proxy for List in whole seconds. The int cast in _ToSeconds drops any fraction that
            /// ToSeconds returns, so a value of 2.7 is written as "2" and reads back as 2 s.
            /// </summary>
            [XmlAttribute("seconds")]
            public string _ListValues
            {
                get
                {
                    // Static buffer shared by every instance, emptied before each use as in
                    // AltitudeThresholds.
                    s_ValueList.Length = 0;
                    if (List.Count > 0)
                    {
                        s_ValueList.Append(_ToSeconds(List[0]));
                        for (int n = 1; n < List.Count; ++n)
                        {
                            Time t = List[n];
                            s_ValueList.Append("," + _ToSeconds(t));
                        }
                    }
                    return s_ValueList.ToString();
                }
                set
                {
                    try
                    {
                        // Parsing rules match AltitudeThresholds: null or non-integer input goes
                        // to the catch, the first entry becomes the lowest bound and the last the
                        // highest.
                        string[] strArr = value.Split(',');
                        List.Clear();
                        Time t = Time.Zero;
                        bool isFirst = true;
                        _lowestThreshold = Time.Zero;
                        foreach (string str in strArr)
                        {
                            t = Time.FromSeconds(int.Parse(str));
                            if (isFirst)
                            {
                                isFirst = false;
                                _lowestThreshold = t;
                            }
                            List.Add(t);
                        }
                        _highestThreshold = t;
                    }
                    catch (Exception ex)
                    {
                        // As with altitudes, only List is cleared; the bounds may keep values from
                        // the failed parse.
                        Log.Error("TimeThresholds.ListValues.Set() - failed with exception: {0}, {1}", value, ex);
                        List.Clear();
                    }
                }
            }
            private static StringBuilder s_ValueList = new StringBuilder();

            /// <summary>
            /// Reads the string written by Serialize. A parse failure leaves an empty list and a
            /// logged error.
            /// </summary>
            public static TimeThresholds Deserialize(BinaryReader reader)
            {
                return new TimeThresholds
                {
                    _ListValues = reader.ReadString()
                };
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_ListValues);
            }

            private string _ToSeconds(Time time)
            {
                return ((int)time.ToSeconds()).ToString();
            }

            /// <summary>
            /// Returns the index of the lowest limit at or above the time, or -1 past the highest
            /// limit. For an ascending list the result is never below minIndex. A time at or under
            /// List[minIndex] returns minIndex at once; otherwise the downward scan finds a higher
            /// band. With 10,20,40,80 s and minIndex 1: 5 s and 15 s return 1, 50 s returns 3, and
            /// 90 s returns -1. minIndex must be a valid index, or List[minIndex] throws.
            /// </summary>
            public int FindThresholdIndex(Time time, int minIndex)
            {
                if (time.Milliseconds <= _highestThreshold.Milliseconds)
                {
                    if (time.Milliseconds > List[minIndex].Milliseconds)
                    {
                        for (int n = List.Count - 2; n >= 0; --n)
                        {
                            Time t = List[n];
                            if (time.Milliseconds > t.Milliseconds)
                                return n + 1;
                        }
                        return 0;
                    }
                    else return minIndex;
                }
                return -1;
            }

            /// <summary>
            /// Same completion rule as AltitudeThresholds.EnsureComplete: null becomes a new
            /// object, and an empty list takes the default seconds string.
            /// </summary>
            public static void EnsureComplete(ref TimeThresholds thresholds, Func<BaselineMode, FlightPhase, string> getDefaultValuesMethod, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                if (thresholds == null) thresholds = new TimeThresholds();
                if (thresholds.List.Count == 0)
                {
                    thresholds._ListValues = getDefaultValuesMethod(baselineMode, flightPhase);
                }
            }
        };

        /// <summary>
        /// Grid of AlertSeverity values stored as an array of strings, one character per cell. In
        /// the terrain defaults, the grid has one row per ETA limit and one column per clearance
        /// limit. Cruise, with four ETA and five clearance limits, has four rows of five
        /// characters.
        /// </summary>
        public class SeverityTable
        {
            /// <summary>
            /// Indexed [row, column]. Null means no grid, which EnsureComplete treats as unset.
            /// </summary>
            [XmlIgnore]
            public AlertSeverity[,] Table = null;

            /// <summary>
            /// Scratch buffer reused by the tableData getter, reallocated only when the column
            /// count changes.
            /// </summary>
            private char[] _rowValues;

            /// <summary>
            /// Reads a row count and that many strings, then builds Table through the tableData
            /// setter. A count of zero gives an empty array, which leaves Table null.
            /// </summary>
            public static SeverityTable Deserialize(BinaryReader reader)
            {
                SeverityTable table = new SeverityTable();
                int len = reader.ReadInt32();
                string[] tableData = new string[len];
                for (int n = 0; n < len; ++n)
                {
                    string rowData = reader.ReadString();
                    tableData[n] = rowData;
                }
                table.tableData = tableData;

                return table;
            }

            public void Serialize(BinaryWriter writer)
            {
                // A null Table gives null tableData, which is written as no rows.
                string[] rows = tableData ?? new string[0];
                writer.Write(rows.Length);
                foreach (string row in rows)
                    writer.Write(row);
            }

            /// <summary>
            /// String proxy for Table, used by XML and binary storage. Each row is one string; for
            /// example, "cwii" is Critical, Warning, Inform, Inform. The getter returns null when
            /// Table is null or has a zero dimension.
            /// </summary>
            [XmlArray(ElementName = "ClearanceSeveritiesPerETA")]
            public string[] tableData
            {
                get
                {
                    string[] tableData = null;
                    if (Table != null)
                    {
                        int count = Table.GetLength(0);
                        int strLen = Table.GetLength(1);
                        if (count > 0 && strLen > 0)
                        {
                            tableData = new string[count];
                            if (_rowValues == null || _rowValues.Length != strLen)
                                _rowValues = new char[strLen];
                            for (int m = 0; m < count; ++m)
                            {
                                for (int n = 0; n < strLen; ++n)
                                {
                                    AlertSeverity severity = Table[m, n];
                                    _rowValues[n] = _GetAlertSeverityChar(severity);
                                }
                                // new string copies the buffer, so reusing _rowValues for the next
                                // row does not change this one.
                                tableData[m] = new string(_rowValues);
                            }
                        }
                    }
                    return tableData;
                }
                // Null or empty input leaves Table as it was. The first row sets the column count,
                // and the existing array is reused only if both dimensions already match.
                set
                {
                    try
                    {
                        bool isFirst = true;
                        if (value != null && value.Length > 0)
                        {
                            int rowCount = value.Length;
                            for (int m = 0; m < rowCount; ++m)
                            {
                                string rowStr = value[m];
                                int strLen = rowStr.Length;
                                if (isFirst)
                                {
                                    // Every later row is expected to have the first row's length.
                                    // A longer row throws on Table[m, n] and goes to the catch,
                                    // which sets Table to null. A shorter row leaves its remaining
                                    // cells untouched.
                                    if (Table == null || Table.GetLength(0) != rowCount || Table.GetLength(1) != strLen)
                                        Table = new AlertSeverity[rowCount, strLen];
                                }
                                isFirst = false;
                                for (int n = 0; n < strLen; ++n)
                                {
                                    char severityChar = rowStr[n];
                                    AlertSeverity severity = _ParseAlertSeverity(severityChar);
                                    Table[m, n] = severity;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure discards the whole grid, so a later EnsureComplete call
                        // replaces it with the defaults.
                        Log.Error("SeverityTable._TableData.Set() - failed with exception: {0}, {1}", value, ex);
                        Table = null;
                    }
                }
            }

            /// <summary>
            /// Maps a severity to its cell character. Deadly shares 'c' with Critical, so a Deadly
            /// cell reads back as Critical. Any value not listed is written as 'i'.
            /// </summary>
            private char _GetAlertSeverityChar(AlertSeverity severity)
            {
                switch (severity)
                {
                    case AlertSeverity.Ignore:
                        return '-';
                    case AlertSeverity.Inform:
                        return 'i';
                    case AlertSeverity.Warning:
                        return 'w';
                    case AlertSeverity.Critical:
                    case AlertSeverity.Deadly:
                        return 'c';
                    default:
                        return 'i';
                }
            }

            /// <summary>
            /// Reverse of _GetAlertSeverityChar, where 'd' also maps to Critical. An upper-case
            /// letter is lowered and parsed again, so 'W' gives Warning. A character that lowering
            /// leaves unchanged and that is not listed, such as 'x', is logged and read as Inform.
            /// </summary>
            private AlertSeverity _ParseAlertSeverity(char severityChar)
            {
                switch (severityChar)
                {
                    case '-':
                        return AlertSeverity.Ignore;
                    case 'i':
                        return AlertSeverity.Inform;
                    case 'w':
                        return AlertSeverity.Warning;
                    case 'c':
                        return AlertSeverity.Critical;
                    case 'd':
                        return AlertSeverity.Critical;
                    default:
                        // The recursion ends because a lowered character either matches a case or
                        // stays the same on the second pass.
                        string charStr = new string(severityChar, 1).ToLower();
                        char firstChar = charStr[0];
                        if (firstChar != severityChar)
                            return _ParseAlertSeverity(firstChar);
                        else
                        {
                            Log.Error("_ParseAlertSeverity() - unexpected char: '{0}'", severityChar);
                            return AlertSeverity.Inform;
                        }
                }
            }

            /// <summary>
            /// Fills a missing or unparsed grid from the default method. The settings object is
            /// passed through so the default method can inspect or adjust related settings before
            /// returning the rows.
            /// </summary>
            public static void EnsureComplete(ref SeverityTable table, Func<object, BaselineMode, FlightPhase, string[]> getDefaultValuesMethod, object settings, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                if (table == null) table = new SeverityTable();
                if (table.Table == null)
                {
                    table.tableData = getDefaultValuesMethod(settings, baselineMode, flightPhase);
                }
            }
        };

        /// <summary>
        /// Premature descent limits: a maximum height above ground and a glide distance ratio, both
        /// kept as plain integers for storage. EnsureComplete keeps them only for Landing_High and
        /// Landing_Aligned, and raises a ratio below 5 to 5.
        /// </summary>
        public class PrematureDescentThresholds
        {
            /// <summary>
            /// Default 550 ft, changed through the feet proxy below.
            /// </summary>
            [XmlIgnore]
            public Altitude MaxAGL = Altitude.FromFeet(550);
            [XmlAttribute("maxAGL")]
            public int _maxAGL_Feet
            {
                get { return MaxAGL._Feet; }
                set { MaxAGL._Feet = value; }
            }
            [XmlAttribute("maxGlideRatio")]
            public int MaxGlideDistanceRatio = 25;

            /// <summary>
            /// Reads the two Int32 values in the order Serialize writes them.
            /// </summary>
            public static PrematureDescentThresholds Deserialize(BinaryReader reader)
            {
                return new PrematureDescentThresholds
                {
                    _maxAGL_Feet = reader.ReadInt32(),
                    MaxGlideDistanceRatio = reader.ReadInt32()
                };
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_maxAGL_Feet);
                writer.Write(MaxGlideDistanceRatio);
            }
        };

        /// <summary>
        /// Terrain alert settings for one phase. They hold a descent projection time, inform and
        /// warn heights above ground, optional premature descent and low sink limits, and the ETA
        /// and clearance bands with their severity grid.
        /// </summary>
        [XmlRoot("Terrain")]
        public class TerrainSettings
        {
            /// <summary>
            /// Not stored. EnsureComplete sets it to the phase being completed, and ToString
            /// reports it.
            /// </summary>
            [XmlIgnore]
            public FlightPhase Phase = FlightPhase.None;
            /// <summary>
            /// -1 ms marks the value as unset; EnsureComplete replaces any negative value with the
            /// default.
            /// </summary>
            [XmlIgnore]
            public Time MaxDescentProjection = Time.FromMilliseconds(-1);
            [XmlAttribute("enabled")]
            public bool IsEnabled = true;
            /// <summary>
            /// Altitude.Null marks the value as unset; EnsureComplete then chooses 1000 ft for
            /// Cruise and 600 ft otherwise.
            /// </summary>
            [XmlIgnore]
            public Altitude AglInformThreshold = Altitude.Null;
            /// <summary>
            /// Fixed at 200 ft. The field is readonly and its proxy setter discards input, so
            /// stored values for it have no effect.
            /// </summary>
            [XmlIgnore]
            public readonly Altitude AglWarnThreshold = Altitude.FromFeet(200);

            /// <summary>
            /// Whole seconds over MaxDescentProjection. Integer division drops any partial second,
            /// so 1500 ms reads as 1. The unset -1 ms also reads as 0, so saving before
            /// EnsureComplete stores 0, which counts as set when loaded.
            /// </summary>
            [XmlAttribute]
            public long maxDescentProjectionSeconds
            {
                get { return MaxDescentProjection.Milliseconds / 1000; }
                set { MaxDescentProjection.Milliseconds = (value * 1000); }
            }
            /// <summary>
            /// Inform height in whole feet through the Altitude proxy.
            /// </summary>
            [XmlAttribute("aglInform")]
            public int _aglInform
            {
                get { return AglInformThreshold._Feet; }
                set { AglInformThreshold._Feet = value; }
            }
            /// <summary>
            /// Keeps the attribute and the binary field present, but the setter ignores the value
            /// and AglWarnThreshold stays at 200 ft.
            /// </summary>
            [XmlAttribute("aglWarn")]
            public int _aglWarn
            {
                get { return AglWarnThreshold._Feet; }
                set { }
            }
            /// <summary>
            /// Present after EnsureComplete only for Landing_High and Landing_Aligned; the binary
            /// form flags its presence.
            /// </summary>
            public PrematureDescentThresholds PDA = null;
            /// <summary>
            /// EnsureComplete fills these with phase defaults, except for new Takeoff_Low and
            /// Landing_Low settings, which keep them null.
            /// </summary>
            public TimeThresholds EtaThresholds = null;
            public AltitudeThresholds ClearanceThresholds = null;
            public SeverityTable Severities = null;
            /// <summary>
            /// Each item is written as a Threshold element. Only phases from Cruise through
            /// Takeoff_Low, by enum value, keep a list; EnsureComplete clears it for the others.
            /// </summary>
            [XmlArrayItem("Threshold")]
            public LowSinkThreshold[] LowSinkThresholds = null;

            /// <summary>
            /// Reads fields in exactly the order Serialize writes them. The three band blocks have
            /// no presence flag and are always read. A block written empty comes back as an empty
            /// list or a null Table.
            /// </summary>
            public static TerrainSettings Deserialize(BinaryReader reader)
            {
                TerrainSettings settings = new TerrainSettings();
                settings.maxDescentProjectionSeconds = reader.ReadInt64();
                settings.IsEnabled = reader.ReadBoolean();
                settings._aglInform = reader.ReadInt32();
                // The value is read to keep the stream aligned, then discarded by the _aglWarn
                // setter.
                settings._aglWarn = reader.ReadInt32();
                bool hasPDA = reader.ReadBoolean();
                settings.PDA = hasPDA ? PrematureDescentThresholds.Deserialize(reader) : null;
                settings.EtaThresholds = TimeThresholds.Deserialize(reader);
                settings.ClearanceThresholds = AltitudeThresholds.Deserialize(reader);
                settings.Severities = SeverityTable.Deserialize(reader);
                bool hasLowSinks = reader.ReadBoolean();
                if (hasLowSinks)
                {
                    // count is not checked; a negative value throws when the array is created.
                    int count = reader.ReadInt32();
                    LowSinkThreshold[] lowSinks = new LowSinkThreshold[count];
                    for (int n = 0; n < count; ++n)
                    {
                        LowSinkThreshold lowSink = LowSinkThreshold.Deserialize(reader);
                        lowSinks[n] = lowSink;
                    }
                    settings.LowSinkThresholds = lowSinks;
                }
                return settings;
            }

            public void Serialize(BinaryWriter writer)
            {
                // The write order must match Deserialize field by field; a change to one needs the
                // same change in the other.
                writer.Write(maxDescentProjectionSeconds);
                writer.Write(IsEnabled);
                writer.Write(_aglInform);
                writer.Write(_aglWarn);
                bool hasPDA = PDA != null;
                writer.Write(hasPDA);
                if (hasPDA) PDA.Serialize(writer);
                // These three blocks have no presence flag. EnsureComplete leaves them null for
                // new Takeoff_Low and Landing_Low settings, so a null one is written empty and
                // filled with defaults again when the settings are loaded.
                (EtaThresholds ?? new TimeThresholds()).Serialize(writer);
                (ClearanceThresholds ?? new AltitudeThresholds()).Serialize(writer);
                (Severities ?? new SeverityTable()).Serialize(writer);
                bool hasLowSinks = LowSinkThresholds != null;
                writer.Write(hasLowSinks);
                if (hasLowSinks)
                {
                    writer.Write(LowSinkThresholds.Length);
                    foreach (LowSinkThreshold lowSink in LowSinkThresholds)
                        lowSink.Serialize(writer);
                }
            }

            /// <summary>
            /// Used when the object is formatted into a log message, as in _GetDefaultSeverities.
            /// </summary>
            public override string ToString()
            {
                return "TerrainSettings<" + Phase.ToString() + ">";
            }

            /// <summary>
            /// Brings terrain settings for one phase to a usable state, creating them if null. The
            /// steps run in this order: phase tag, descent projection, enabled flag, inform height,
            /// low sink limits, premature descent limits, then the band lists and severity grid.
            /// </summary>
            public static void EnsureComplete(ref TerrainSettings settings, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                bool isNew = (settings == null);
                if (isNew) settings = new TerrainSettings();
                settings.Phase = flightPhase;
                // Only negative values count as unset. The default here is 0 s for every baseline
                // and phase.
                if (settings.MaxDescentProjection.Milliseconds < 0)
                {
                    settings.MaxDescentProjection = Time.FromSeconds(_GetDefaultMaxDescentProjectionSeconds(baselineMode, flightPhase));
                }
                // Only new settings are switched on here; loaded settings keep their stored flag.
                // The Takeoff_Low and Landing_Low branch below can still switch new settings off.
                if (isNew) settings.IsEnabled = true;
                if (settings.AglInformThreshold.IsNull)
                {
                    if (flightPhase == FlightPhase.Cruise)
                    {
                        settings.AglInformThreshold = Altitude.FromFeet(1000);
                    }
                    else
                    {
                        settings.AglInformThreshold = Altitude.FromFeet(600);
                    }
                }
                // The inform height must not be below the warn height, so a loaded 150 ft inform
                // height is raised to 200 ft.
                if (settings.AglInformThreshold < settings.AglWarnThreshold)
                    settings.AglInformThreshold = settings.AglWarnThreshold;
                // Phases outside Cruise to Takeoff_Low, by enum value, drop any loaded list.
                // Phases inside keep a loaded list and get defaults only when it is missing.
                if (flightPhase < FlightPhase.Cruise || flightPhase > FlightPhase.Takeoff_Low)
                {
                    settings.LowSinkThresholds = null;
                }
                else if (settings.LowSinkThresholds == null)
                {
                    // Takeoff_Low gets three rows and any other phase in the range gets five. Each
                    // row gives a height above ground, then low, sink and critical vertical speeds
                    // in feet per minute, in constructor order.
                    if (flightPhase == FlightPhase.Takeoff_Low)
                    {
                        settings.LowSinkThresholds = new LowSinkThreshold[]
                        {
                            new LowSinkThreshold(200, 250, -100, 100),
                            new LowSinkThreshold(300, 150, -150, -200),
                            new LowSinkThreshold(400, -100, -250, -500),
                        };
                    }
                    else
                    {
                        settings.LowSinkThresholds = new LowSinkThreshold[]
                        {
                            new LowSinkThreshold(200, 600, -100, 200),
                            new LowSinkThreshold(350, 300, -150, -250),
                            new LowSinkThreshold(500, 150, -200, -700),
                            new LowSinkThreshold(700, 50, -400, -1300),
                            new LowSinkThreshold(1000, -500, -500, -2200),
                        };
                    }
                }
                // A missing PDA is created with its 550 ft and ratio 25 defaults.
                if (flightPhase == FlightPhase.Landing_Aligned || flightPhase == FlightPhase.Landing_High)
                {
                    if (settings.PDA == null)
                        settings.PDA = new PrematureDescentThresholds();
                    // The ratio has a floor of 5: a stored 3 becomes 5, and zero or negative
                    // values are raised too.
                    if (settings.PDA.MaxGlideDistanceRatio < 5)
                        settings.PDA.MaxGlideDistanceRatio = 5;
                }
                else
                {
                    settings.PDA = null;
                }
                // New Takeoff_Low and Landing_Low settings start disabled with no bands. Loaded
                // settings for these phases take the else branch and get their bands completed.
                if (isNew && (flightPhase == FlightPhase.Takeoff_Low || flightPhase == FlightPhase.Landing_Low))
                {
                    settings.IsEnabled = false;
                    settings.EtaThresholds = null;
                    settings.ClearanceThresholds = null;
                    settings.Severities = null;
                }
                else
                {
                    // The ETA and clearance lists are completed before the severity grid, because
                    // _GetDefaultSeverities reads both lists and would throw on null.
                    TimeThresholds.EnsureComplete(ref settings.EtaThresholds, _GetDefaultEtaThresholds, baselineMode, flightPhase);
                    AltitudeThresholds.EnsureComplete(ref settings.ClearanceThresholds, _GetDefaultClearanceThresholds, baselineMode, flightPhase);
                    SeverityTable.EnsureComplete(ref settings.Severities, _GetDefaultSeverities, settings, baselineMode, flightPhase);
                }
            }

            private static int _GetDefaultMaxDescentProjectionSeconds(BaselineMode baselineMode, FlightPhase flightPhase)
            {
                return 0;
            }

            /// <summary>
            /// Default ETA limits in seconds, in ascending order. An unlisted phase is logged
            /// through Log.ErrorLimited and falls back to the Cruise list.
            /// </summary>
            private static string _GetDefaultEtaThresholds(BaselineMode baselineMode, FlightPhase flightPhase)
            {
                switch (flightPhase)
                {
                    case FlightPhase.Cruise:
                        return "30,60,120,300";
                    case FlightPhase.Takeoff_High:
                    case FlightPhase.Landing_High:
                        return "20,40,80,200";
                    case FlightPhase.Takeoff_Low:
                    case FlightPhase.Landing_Low:
                    case FlightPhase.Takeoff_Aligned:
                    case FlightPhase.Landing_Aligned:
                        return "10,20,40,80";
                    default:
                        Log.ErrorLimited("TerrainSettings._GetDefaultEtaThresholds() - unsupported flight phase: {0}", flightPhase);
                        return _GetDefaultEtaThresholds(baselineMode, FlightPhase.Cruise);
                }
            }

            /// <summary>
            /// Default clearance limits in feet, ascending from 0. Cruise and the High phases have
            /// five limits; the Low and Aligned phases have four.
            /// </summary>
            private static string _GetDefaultClearanceThresholds(BaselineMode baselineMode, FlightPhase flightPhase)
            {
                switch (flightPhase)
                {
                    case FlightPhase.Cruise:
                        return "0,100,250,500,1000";
                    case FlightPhase.Takeoff_High:
                    case FlightPhase.Landing_High:
                        return "0,100,200,350,700";
                    case FlightPhase.Takeoff_Low:
                    case FlightPhase.Landing_Low:
                    case FlightPhase.Takeoff_Aligned:
                    case FlightPhase.Landing_Aligned:
                        return "0,100,200,400";
                    default:
                        Log.ErrorLimited("TerrainSettings._GetDefaultClearanceThresholds() - unsupported flight phase: {0}", flightPhase);
                        return _GetDefaultClearanceThresholds(baselineMode, FlightPhase.Cruise);
                }
            }

            /// <summary>
            /// Reached only through SeverityTable.EnsureComplete when the grid is null. Before
            /// returning the rows, it replaces any ETA or clearance list whose count is not 4 with
            /// the phase default. The Cruise and High clearance defaults have five entries, so for
            /// those phases that list is reset to its default on each call.
            /// </summary>
            private static string[] _GetDefaultSeverities(object settingsObj, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                TerrainSettings settings = settingsObj as TerrainSettings;
                Log.Warn("TerrainSettings._GetDefaultSeverities() was called: {0}, {1}, {2}", settings, baselineMode, flightPhase);
                if (settings.EtaThresholds.List.Count != 4)
                {
                    settings.EtaThresholds._ListValues = _GetDefaultEtaThresholds(baselineMode, flightPhase);
                }
                if (settings.ClearanceThresholds.List.Count != 4)
                {
                    settings.ClearanceThresholds._ListValues = _GetDefaultClearanceThresholds(baselineMode, flightPhase);
                }
                return _GetSeverityRowData(flightPhase);
            }

            /// <summary>
            /// Default grids of four rows each: five columns for Cruise and the High phases, four
            /// for the Low and Aligned phases, matching their default list lengths. The first
            /// Cruise row, "cccwi", reads Critical, Critical, Critical, Warning, Inform.
            /// </summary>
            private static string[] _GetSeverityRowData(FlightPhase flightPhase)
            {
                switch (flightPhase)
                {
                    case FlightPhase.Cruise:
                        return new string[] { "cccwi", "ccwii", "wwwi-", "iii--" };
                    case FlightPhase.Takeoff_High:
                    case FlightPhase.Landing_High:
                        return new string[] { "cwwwi", "wwwii", "wii--", "i----" };
                    case FlightPhase.Takeoff_Low:
                    case FlightPhase.Landing_Low:
                    case FlightPhase.Takeoff_Aligned:
                    case FlightPhase.Landing_Aligned:
                        return new string[] { "cwii", "wiii", "iii-", "i---" };
                    default:
                        Log.ErrorLimited("TerrainSettings._GetSeverityRowData() - unsupported flight phase: {0}", flightPhase);
                        return _GetSeverityRowData(FlightPhase.Cruise);
                }
            }
        };

        /// <summary>
        /// Air traffic alert limits for one phase, with a separate projection time, vertical
        /// clearance and distance for each of the Inform, Warning and Critical levels.
        /// </summary>
        [XmlRoot("AirTraffic")]
        public class AirTrafficSettings
        {
            [XmlIgnore]
            public FlightPhase Phase = FlightPhase.None;

            /// <summary>
            /// Limits for one severity level. Each field starts at -1 to mark it unset until
            /// EnsureComplete fills it from Defaults.
            /// </summary>
            public class AirTrafficSubSettings
            {
                [XmlIgnore]
                public Time ProjectionTime = Time.FromMilliseconds(-1);
                [XmlIgnore]
                public Altitude Clearance = Altitude.FromFeet(-1);
                [XmlIgnore]
                public Distance Distance = lorriRo.Distance.FromFeet(-1);

                /// <summary>
                /// Whole seconds by integer division. The unset -1 ms reads as 0, so data saved
                /// before completion stores 0, which counts as set.
                /// </summary>
                [XmlAttribute("projectionSec")]
                public long ProjectionSec
                {
                    get { return ProjectionTime.Milliseconds / 1000; }
                    set { ProjectionTime.Milliseconds = (value * 1000); }
                }

                [XmlAttribute("clearanceFt")]
                public int ClearanceFt
                {
                    get { return Clearance.Feet; }
                    set { Clearance.Feet = value; }
                }

                /// <summary>
                /// Stored through RoundedNauticalMiles rather than the raw distance.
                /// </summary>
                [XmlAttribute("distNM")]
                public double DistanceNM
                {
                    get { return Distance.RoundedNauticalMiles; }
                    set { Distance.RoundedNauticalMiles = value; }
                }

                /// <summary>
                /// Reads an Int64, an Int32 and a Double in the order Serialize writes them.
                /// </summary>
                public static AirTrafficSubSettings Deserialize(BinaryReader reader)
                {
                    return new AirTrafficSubSettings
                    {
                        ProjectionSec = reader.ReadInt64(),
                        ClearanceFt = reader.ReadInt32(),
                        DistanceNM = reader.ReadDouble()
                    };
                }

                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(ProjectionSec);
                    writer.Write(ClearanceFt);
                    writer.Write(DistanceNM);
                }

                /// <summary>
                /// Fills each unset field from Defaults, using the phase row and the severity
                /// column. For example, Takeoff_Aligned at Warning gets 1000 ft clearance, 2 NM
                /// distance and 60 s projection time. Clearance defaults depend on severity only.
                /// </summary>
                public static void EnsureComplete(ref AirTrafficSubSettings settings, AlertSeverity severity, BaselineMode baselineMode, FlightPhase flightPhase)
                {
                    int phaseIndex = GetFlightModeIndex(flightPhase);
                    int sevIndex = GetSeverityIndex(severity);
                    if (settings == null) settings = new AirTrafficSubSettings();
                    // Unset is tested through the raw _Feet and _QuarterFeet values, so only
                    // negative stored values get a default and 0 counts as set.
                    if (settings.Clearance._Feet < 0)
                    {
                        settings.Clearance = Altitude.FromFeet(Defaults.ClearancesFt[sevIndex]);
                    }
                    if (settings.Distance._QuarterFeet < 0)
                    {
                        settings.Distance = Distance.FromNauticalMiles(Defaults.DistancesNM[phaseIndex, sevIndex]);
                    }
                    if (settings.ProjectionTime.Milliseconds < 0)
                    {
                        settings.ProjectionTime = Time.FromSeconds(Defaults.ProjectionTimesSec[phaseIndex, sevIndex]);
                    }
                }

                /// <summary>
                /// Rows follow the phase order of GetFlightModeIndex, and columns the severity
                /// order of GetSeverityIndex.
                /// </summary>
                static class Defaults {
                    public static int[] ClearancesFt = new int[] { 3000, 1000, 500 };
                    public static double[,] DistancesNM = new double[,]
                    {                       // Inform,  Warning, Critical
                        { 2, 1, 0.25 },     // Cruise
                        { 2, 1, 0.25 },     // Takeoff_High
                        { 2, 1, 0.25 },     // Takeoff_Low
                        { 5, 2, 0.5 },      // Takeoff_Aligned
                        { 3, 1, 0.25 },     // Landing_High
                        { 3, 1, 0.25 },     // Landing_Low
                        { 3, 1, 0.25 }      // Landing_Aligned
                    };
                    public static int[,] ProjectionTimesSec = new int[,]
                    {                       // Inform,  Warning, Critical
                        { 60, 30, 15 },     // Cruise
                        { 60, 30, 15 },     // Takeoff_High
                        { 60, 30, 15 },     // Takeoff_Low
                        { 120, 60, 30 },    // Takeoff_Aligned
                        { 60, 30, 15 },     // Landing_High
                        { 60, 30, 15 },     // Landing_Low
                        { 60, 30, 15 }      // Landing_Aligned
                    };
                };
            };

            /// <summary>
            /// Serialize needs all three levels. EnsureComplete creates any missing level when the
            /// parent object exists.
            /// </summary>
            public AirTrafficSubSettings Inform;
            public AirTrafficSubSettings Warning;
            public AirTrafficSubSettings Critical;

            /// <summary>
            /// Reads the three levels in Inform, Warning, Critical order, with no presence flags.
            /// </summary>
            public static AirTrafficSettings Deserialize(BinaryReader reader)
            {
                AirTrafficSettings settings = new AirTrafficSettings();
                settings.Inform = AirTrafficSubSettings.Deserialize(reader);
                settings.Warning = AirTrafficSubSettings.Deserialize(reader);
                settings.Critical = AirTrafficSubSettings.Deserialize(reader);
                return settings;
            }

            public void Serialize(BinaryWriter writer)
            {
                Inform.Serialize(writer);
                Warning.Serialize(writer);
                Critical.Serialize(writer);
            }
            
            public override string ToString()
            {
                return "TrafficAlerts<" + Phase.ToString() + ">";
            }

            /// <summary>
            /// A null object stays null, so air traffic settings exist only when supplied. Existing
            /// settings get the phase tag and each level completed.
            /// </summary>
            public static void EnsureComplete(ref AirTrafficSettings settings, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                if (settings == null)
                {
                    return;
                }
                settings.Phase = flightPhase;
                AirTrafficSubSettings.EnsureComplete(ref settings.Inform, AlertSeverity.Inform, baselineMode, flightPhase);
                AirTrafficSubSettings.EnsureComplete(ref settings.Warning, AlertSeverity.Warning, baselineMode, flightPhase);
                AirTrafficSubSettings.EnsureComplete(ref settings.Critical, AlertSeverity.Critical, baselineMode, flightPhase);
            }
        };

        /// <summary>
        /// Obstruction alert geometry for one phase, with one band per severity level.
        /// </summary>
        [XmlRoot("Obstructions")]
        public class ObstructionSettings
        {
            [XmlIgnore]
            public FlightPhase Phase = FlightPhase.None;

            /// <summary>
            /// The geometry of one obstruction alert band. Only negative values count as unset in
            /// EnsureComplete, so each field starts at -1 to mark it as unset.
            /// </summary>
            public class ObstructionSubSettings
            {
                [XmlIgnore]
                public Distance StartWidth = lorriRo.Distance.FromFeet(-1);
                /// <summary>
                /// Proxy in rounded nautical miles, like the other distance attributes of this
                /// class.
                /// </summary>
                [XmlAttribute("startWidthNM")]
                public double startWidthNM
                {
                    get { return StartWidth.RoundedNauticalMiles; }
                    set { StartWidth.RoundedNauticalMiles = value; }
                }
                [XmlIgnore]
                public Distance EndWidth = lorriRo.Distance.FromFeet(-1);
                [XmlAttribute("endWidthNM")]
                public double endWidthNM
                {
                    get { return EndWidth.RoundedNauticalMiles; }
                    set { EndWidth.RoundedNauticalMiles = value; }
                }
                /// <summary>
                /// A plain int with -1 as unset, unlike the neighbouring fields, which wrap a
                /// Distance or Altitude.
                /// </summary>
                [XmlAttribute("etaSec")]
                public int EtaSeconds = -1;
                [XmlIgnore]
                public Altitude Clearance = Altitude.FromFeet(-1);
                [XmlAttribute("clearanceFt")]
                public int clearanceFt
                {
                    get { return Clearance.Feet; }
                    set { Clearance.Feet = value; }
                }
                [XmlIgnore]
                public Distance Distance = lorriRo.Distance.FromFeet(-1);
                [XmlAttribute("distNM")]
                public double distanceNM
                {
                    get { return Distance.RoundedNauticalMiles; }
                    set { Distance.RoundedNauticalMiles = value; }
                }
                /// <summary>
                /// Working values set by UpdateCalculations; neither storage format includes them.
                /// </summary>
                [XmlIgnore]
                public Distance CurrentDistance = lorriRo.Distance.Zero;
                [XmlIgnore]
                public Distance CurrentWidthIncreasePerNormalizedUnit;

                /// <summary>
                /// The binary order is ETA, start width, end width, clearance, distance, which
                /// differs from the XML attribute order. Serialize must keep this same order.
                /// </summary>
                public static ObstructionSubSettings Deserialize(BinaryReader reader)
                {
                    return new ObstructionSubSettings
                    {
                        EtaSeconds = reader.ReadInt32(),
                        startWidthNM = reader.ReadDouble(),
                        endWidthNM = reader.ReadDouble(),
                        clearanceFt = reader.ReadInt32(),
                        distanceNM = reader.ReadDouble()
                    };
                }

                public void Serialize(BinaryWriter writer)
                {
                    writer.Write(EtaSeconds);
                    writer.Write(startWidthNM);
                    writer.Write(endWidthNM);
                    writer.Write(clearanceFt);
                    writer.Write(distanceNM);
                }

                /// <summary>
                /// Computes working values from the configured geometry. The band distance is
                /// divided into units of distPerNormalizedUnit, rounded to nearest, and the width
                /// change is spread over them, again rounded. CurrentDistance is the larger of
                /// Distance and the distance flown in EtaSeconds at the current aircraft speed.
                /// Example in quarter feet: Distance 4000 and unit 400 give (4000 + 200) / 400 = 10
                /// units, and widths 200 and 1000 give (800 + 5) / 10 = 80 per unit.
                /// </summary>
                public void UpdateCalculations(Distance distPerNormalizedUnit)
                {
                    // A zero unit throws here. A Distance under half a unit gives 0, and the next
                    // division by normalizedDist throws.
                    int normalizedDist = (Distance.QuarterFeet + (distPerNormalizedUnit.QuarterFeet >> 1)) / distPerNormalizedUnit.QuarterFeet;
                    Distance diff = EndWidth - StartWidth;
                    CurrentWidthIncreasePerNormalizedUnit = Distance.FromQuarterFeet((diff.QuarterFeet + (normalizedDist >> 1)) / normalizedDist);
                    // Speed is read from CurrentState when called, so the result reflects that
                    // moment. Multiplying before dividing by 60 keeps integer precision: 30 s at
                    // 6000 ft/min gives 3000 ft.
                    Distance etaDist = lorriRo.Distance.FromFeet((EtaSeconds * CurrentState.Aircraft.Speed.ToDistancePerMinute().Feet) / 60);
                    CurrentDistance = (etaDist > Distance ? etaDist : Distance);
                }

                /// <summary>
                /// Fills unset fields from Defaults for the phase row and severity column. A
                /// missing object takes inheritedSettings itself, not a copy, so two levels then
                /// share one instance. Its unset fields get the defaults of whichever level is
                /// completed first.
                /// </summary>
                public static void EnsureComplete(ref ObstructionSubSettings settings, AlertSeverity severity, ObstructionSubSettings inheritedSettings, BaselineMode baselineMode, FlightPhase flightPhase)
                {
                    int phaseIndex = GetFlightModeIndex(flightPhase);
                    int sevIndex = GetSeverityIndex(severity);
                    if (settings == null)
                    {
                        if (inheritedSettings != null)
                            settings = inheritedSettings;
                        else
                            settings = new ObstructionSubSettings();
                    }
                    // Only negative stored values count as unset, so the 0.00 NM Critical start
                    // width in some default rows is a valid set value.
                    if (settings.StartWidth._QuarterFeet < 0)
                    {
                        settings.StartWidth = Distance.FromNauticalMiles(Defaults.BandWidthsNM[phaseIndex, sevIndex, 0]);
                    }
                    if (settings.EndWidth._QuarterFeet < 0)
                    {
                        settings.EndWidth = Distance.FromNauticalMiles(Defaults.BandWidthsNM[phaseIndex, sevIndex, 1]);
                    }
                    if (settings.Clearance._Feet < 0)
                    {
                        settings.Clearance = Altitude.FromFeet(Defaults.ClearancesFt[phaseIndex, sevIndex]);
                    }
                    if (settings.Distance._QuarterFeet < 0)
                    {
                        settings.Distance = Distance.FromNauticalMiles(Defaults.DistancesNM[phaseIndex, sevIndex]);
                    }
                    if (settings.EtaSeconds < 0)
                    {
                        settings.EtaSeconds = Defaults.EtasSeconds[phaseIndex, sevIndex];
                    }
                }

                /// <summary>
                /// Rows follow the phase order of GetFlightModeIndex and columns the severity order
                /// of GetSeverityIndex; BandWidthsNM holds a start and end width pair per cell. For
                /// example, Takeoff_Low at Warning gets 0.05 NM start width, 0.20 NM end width, 150
                /// ft clearance, 0.5 NM distance and 30 s ETA.
                /// </summary>
                static class Defaults
                {
                    public static double[,,] BandWidthsNM = new double[,,]
                    {                             // Inform,      Warning,      Critical
                        { { 0.02, 0.1 },    { 0.01, 0.05 }, { 0.00, 0.02 } },    // Cruise
                        { { 0.10, 0.2 },    { 0.02, 0.07 }, { 0.01, 0.03 } },    // Takeoff_High
                        { { 0.20, 0.4 },    { 0.05, 0.20 }, { 0.03, 0.10 } },    // Takeoff_Low
                        { { 0.30, 0.7 },    { 0.15, 0.30 }, { 0.07, 0.12 } },    // Takeoff_Aligned
                        { { 0.02, 0.1 },    { 0.01, 0.05 }, { 0.00, 0.02 } },    // Landing_High
                        { { 0.10, 0.2 },    { 0.02, 0.07 }, { 0.01, 0.03 } },    // Landing_Low
                        { { 0.20, 0.4 },    { 0.05, 0.20 }, { 0.03, 0.10 } }     // Landing_Aligned
                    };
                    public static int[,] ClearancesFt = new int[,]
                    {                         // Inform,  Warning, Critical
                        { 200, 100, 50 },       // Cruise
                        { 250, 125, 50 },       // Takeoff_High
                        { 300, 150, 75 },       // Takeoff_Low
                        { 400, 200, 100 },      // Takeoff_Aligned
                        { 200, 100, 50 },       // Landing_High
                        { 250, 125, 50 },       // Landing_Low
                        { 300, 150, 75 }        // Landing_Aligned
                    };
                    public static double[,] DistancesNM = new double[,]
                    {                         // Inform,  Warning, Critical
                        { 0.6, 0.4, 0.2 },      // Cruise
                        { 1, 0.5, 0.25 },       // Takeoff_High
                        { 1, 0.5, 0.25 },       // Takeoff_Low
                        { 2, 0.7, 0.35 },       // Takeoff_Aligned
                        { 0.6, 0.4, 0.2 },      // Landing_High
                        { 1, 0.5, 0.25 },       // Landing_Low
                        { 1, 0.5, 0.25 }        // Landing_Aligned
                    };
                    public static int[,] EtasSeconds = new int[,]
                    {                         // Inform,  Warning, Critical
                        { 30, 20, 10 },         // Cruise
                        { 45, 25, 15 },         // Takeoff_High
                        { 60, 30, 15 },         // Takeoff_Low
                        { 90, 60, 30 },         // Takeoff_Aligned
                        { 30, 20, 10 },         // Landing_High
                        { 45, 25, 15 },         // Landing_Low
                        { 60, 30, 15 }          // Landing_Aligned
                    };
                };
            };

            /// <summary>
            /// Serialize needs all three; EnsureComplete fills any that are missing when the parent
            /// exists.
            /// </summary>
            public ObstructionSubSettings Inform;
            public ObstructionSubSettings Warning;
            public ObstructionSubSettings Critical;

            public override string ToString()
            {
                return "ObstructionAlerts<" + Phase.ToString() + ">";
            }

            public static ObstructionSettings Deserialize(BinaryReader reader)
            {
                ObstructionSettings settings = new ObstructionSettings();
                settings.Inform = ObstructionSubSettings.Deserialize(reader);
                settings.Warning = ObstructionSubSettings.Deserialize(reader);
                settings.Critical = ObstructionSubSettings.Deserialize(reader);
                return settings;
            }

            public void Serialize(BinaryWriter writer)
            {
                Inform.Serialize(writer);
                Warning.Serialize(writer);
                Critical.Serialize(writer);
            }

            /// <summary>
            /// A null object stays null. Inform is completed first, then Warning, then Critical; a
            /// missing Inform or Warning inherits the next higher level, and a missing Critical
            /// gets a fresh object. When only Critical is given, Inform inherits the still-null
            /// Warning and gets its own object, and Warning becomes the same instance as Critical.
            /// </summary>
            public static void EnsureComplete(ref ObstructionSettings settings, BaselineMode baselineMode, FlightPhase flightPhase)
            {
                if (settings == null)
                {
                    return;
                }
                settings.Phase = flightPhase;
                ObstructionSubSettings.EnsureComplete(ref settings.Inform, AlertSeverity.Inform, settings.Warning, baselineMode, flightPhase);
                ObstructionSubSettings.EnsureComplete(ref settings.Warning, AlertSeverity.Warning, settings.Critical, baselineMode, flightPhase);
                ObstructionSubSettings.EnsureComplete(ref settings.Critical, AlertSeverity.Critical, null, baselineMode, flightPhase);
            }
        };

        /// <summary>
        /// One row of low sink limits: the height above ground up to which it applies and three
        /// vertical speeds in feet per minute. The TerrainSettings defaults list rows in ascending
        /// height.
        /// </summary>
        public class LowSinkThreshold
        {
            [XmlIgnore]
            public Altitude AGL;
            [XmlAttribute("maxAGL")]
            public int _aglFeet
            {
                get { return AGL._Feet; }
                set { AGL._Feet = value; }
            }
            [XmlIgnore]
            public VerticalSpeed MinClimb_TooLow;
            [XmlAttribute("lowFPM")]
            public int _minClimb_TooLow
            {
                get { return MinClimb_TooLow._FPM; }
                set { MinClimb_TooLow._FPM = value; }
            }
            [XmlIgnore]
            public VerticalSpeed MaxDescent_Sink;
            [XmlAttribute("sinkFPM")]
            public int _maxDescent_Sink
            {
                get { return MaxDescent_Sink._FPM; }
                set { MaxDescent_Sink._FPM = value; }
            }
            [XmlIgnore]
            public VerticalSpeed CriticalRate;
            [XmlAttribute("criticalFPM")]
            public int _criticalRate
            {
                get { return CriticalRate._FPM; }
                set { CriticalRate._FPM = value; }
            }

            public static LowSinkThreshold Deserialize(BinaryReader reader)
            {
                return new LowSinkThreshold
                {
                    _aglFeet = reader.ReadInt32(),
                    _minClimb_TooLow = reader.ReadInt32(),
                    _maxDescent_Sink = reader.ReadInt32(),
                    _criticalRate = reader.ReadInt32()
                };
            }

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(_aglFeet);
                writer.Write(_minClimb_TooLow);
                writer.Write(_maxDescent_Sink);
                writer.Write(_criticalRate);
            }

            /// <summary>
            /// Argument order matches the default rows in TerrainSettings.EnsureComplete: height,
            /// then low, sink and critical rates.
            /// </summary>
            public LowSinkThreshold(int aglFt, int lowFPM, int sinkFPM, int criticalFPM)
            {
                AGL = Altitude.FromFeet(aglFt);
                MinClimb_TooLow = VerticalSpeed.FromFPM(lowFPM);
                MaxDescent_Sink = VerticalSpeed.FromFPM(sinkFPM);
                CriticalRate = VerticalSpeed.FromFPM(criticalFPM);
            }

            /// <summary>
            /// Used by the object initializer in Deserialize, which sets each value through the
            /// proxies.
            /// </summary>
            private LowSinkThreshold() { }

            /// <summary>
            /// CriticalRate is not included in this text.
            /// </summary>
            public override string ToString()
            {
                return "LowSink["+AGL.ToString()+", Low="+MinClimb_TooLow.ToString()+", Sink="+MaxDescent_Sink.ToString()+"]";
            }
        }

        /// <summary>
        /// Reads the top level in the order Serialize writes it. The phase is stored by enum name,
        /// so data holding a name that FlightPhase lacks throws in Enum.Parse. Terrain has no
        /// presence flag and is always read.
        /// </summary>
        public static AlertSettings Deserialize(BinaryReader reader)
        {
            AlertSettings settings = new AlertSettings();
            settings.FlightPhase = (FlightPhase)Enum.Parse(typeof(FlightPhase), reader.ReadString());
            bool hasDontSinkSettings = reader.ReadBoolean();
            settings.DontSinkThresholds = hasDontSinkSettings ? DontSinkThresholdSettings.Deserialize(reader) : null;
            settings.Terrain = TerrainSettings.Deserialize(reader);
            bool hasObstructionsSettings = reader.ReadBoolean();
            settings.Obstructions = hasObstructionsSettings ? ObstructionSettings.Deserialize(reader) : null;
            bool hasAirTrafficSettings = reader.ReadBoolean();
            settings.AirTraffic = hasAirTrafficSettings ? AirTrafficSettings.Deserialize(reader) : null;
            return settings;
        }

        /// <summary>
        /// Terrain must not be null here. The other three parts are written behind presence flags
        /// that match Deserialize.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(FlightPhase.ToString());
            bool hasDontSinkSettings = (DontSinkThresholds != null);
            writer.Write(hasDontSinkSettings);
            if (hasDontSinkSettings)
            {
                DontSinkThresholds.Serialize(writer);
            }
            Terrain.Serialize(writer);
            bool hasObstructionsSettings = Obstructions != null;
            writer.Write(hasObstructionsSettings);
            if (hasObstructionsSettings)
            {
                Obstructions.Serialize(writer);
            }
            bool hasAirTrafficSettings = (AirTraffic != null);
            writer.Write(hasAirTrafficSettings);
            if (hasAirTrafficSettings)
            {
                AirTraffic.Serialize(writer);
            }
        }

        public override string ToString()
        {
            return "AlertSettings<" + FlightPhase.ToString() + ">";
        }

        /// <summary>
        /// Completes loaded or missing settings for one phase. A null object is created with the
        /// given phase; an existing one keeps its stored FlightPhase while its parts are completed
        /// for flightPhase. Obstructions and air traffic stay null if absent, terrain is always
        /// created, and dont-sink limits are dropped outside Takeoff_Low.
        /// </summary>
        public static void EnsureComplete(ref AlertSettings settings, BaselineMode baselineMode, FlightPhase flightPhase)
        {
            if (settings == null)
            {
                settings = new AlertSettings();
                settings.FlightPhase = flightPhase;
            }
            ObstructionSettings.EnsureComplete(ref settings.Obstructions, baselineMode, flightPhase);
            AirTrafficSettings.EnsureComplete(ref settings.AirTraffic, baselineMode, flightPhase);
            TerrainSettings.EnsureComplete(ref settings.Terrain, baselineMode, flightPhase);
            if (flightPhase != FlightPhase.Takeoff_Low && settings.DontSinkThresholds != null)
                settings.DontSinkThresholds = null;
        }

        /// <summary>
        /// Column index into the per-severity Defaults tables. Ignore shares column 0 with Inform;
        /// Critical and any other value, such as Deadly, map to 2.
        /// </summary>
        protected static int GetSeverityIndex(AlertSeverity severity)
        {
            switch (severity)
            {
                case AlertSeverity.Inform:
                case AlertSeverity.Ignore:
                    return 0;
                case AlertSeverity.Warning:
                    return 1;
                case AlertSeverity.Critical:
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Row index into the Defaults tables: the phase's enum value minus that of Cruise. Phases
        /// before Cruise are logged and get the Takeoff_Low row. The result is used directly as a
        /// row of the seven-row Defaults tables, so it must stay below seven.
        /// </summary>
        protected static int GetFlightModeIndex(FlightPhase flightMode)
        {
            int rowIndex = ((int)flightMode) - ((int)FlightPhase.Cruise);
            if (rowIndex < 0)
            {
                Log.Error("GetFlightModeIndex() - unsupported FlightMode: {0}", flightMode);
                return GetFlightModeIndex(FlightPhase.Takeoff_Low);
            }
            return rowIndex;
        }
    }
}
