using Newtonsoft.Json;
using System.Text;
using static System.Net.Mime.MediaTypeNames;

namespace lorriRo
{
    /// <summary>
    /// Delimited enums intended to be something a user might select from a list with 
    /// multiple-selection allowed.
    /// 
    /// Handles bidirectional lookup for any combination of enum display name, abbreviation, value for human and computer usage.
    /// 
    /// There can be up to 63 entries.
    /// Each can have its own sets of enums.
    /// </summary>
    public class MEnums
    {
        /// <summary>
        /// Each definition supports up to 63 flags, each one bit of a long, and 0 means the null
        /// entry. Example: capacity 4 gives AllValue (1 &lt;&lt; 4) - 1 = 15.
        /// </summary>
        public readonly string TypeName;
        public readonly int MaxIndex;
        public readonly long AllValue;
        public readonly string Delimiter;
        private readonly string[] _delimeterAry;

        private long _entriesMask;
        /// <summary>
        /// Registered names start after a placeholder at slot 0, so each definition's position in
        /// this list is one or more.
        /// </summary>
        static private List<string> s_TypeNames = new List<string>() { "_NULL" };

        /// <summary>
        /// This is an MEnum support method. 
        /// 
        /// It returns a new Enum definition.  The Enums should be defined within a new base MEnum.
        /// </summary>
        /// <param name="capacity">Needs to be set the the right number.  There should never be too many or too few.</param>
        public static MEnums __CreateDef(string name, string delimiter, int capacity, string nullName)
        {
            var index = s_TypeNames.Count;
            s_TypeNames.Add(name);
            return new MEnums(name, delimiter, capacity, nullName);
        }

        /// <summary>
        /// Number of entries available
        /// </summary>
        public int Count => Abbreviations.Count;

        public string NullName { get; private set; }

        public Dictionary<long, string> Abbreviations = new Dictionary<long, string>();
        public Dictionary<long, string> DisplayNames = new Dictionary<long, string>();
        public Dictionary<long, string> OptionNames = new Dictionary<long, string>();
        private Dictionary<string, int> LookupIndexByAbbrev = new Dictionary<string, int>();
        internal Dictionary<long, int> LookupIndexByValue = new Dictionary<long, int>();
        private Dictionary<long, string> LookupAbbrevsByValue = new Dictionary<long, string>();
        private Dictionary<string, long> LookupValueFromAbbrevs = new Dictionary<string, long>();
        private StringBuilder _abbrevSB = new StringBuilder();

        public MEnums(string name, string delimiter, int capacity, string nullName)
        {
            MaxIndex = capacity;
            AllValue = (1L << MaxIndex) - 1;
            Delimiter = delimiter;
            _delimeterAry = [delimiter];
            TypeName = name;
            NullName = nullName;

            // An empty string always parses to 0, alongside the null name that is cached when the
            // null entry is added.
            LookupValueFromAbbrevs.Add("", 0);
        }

        /// <summary>
        /// Keeps only the bits that GetIndices reports, so bits outside _entriesMask are dropped.
        /// </summary>
        private long ValidateValue(long val)
        {
            long mask = 0;
            foreach (var index in GetIndices(val))
            {
                long intVal = _GetValueForIndex(index);
                mask |= (intVal);
            }
            return mask;
        }

        internal long AddEnumValue(int expectedIndex, string abbrev, string displayName = null)
        {
            long val = 1L << expectedIndex;
            return AddEnumValue(abbrev, val, displayName); // will validate within
        }

        internal long AddEnumValue(string abbrev, long expectedVal, string displayName = null)
        {
            return AddEnumValue(abbrev, displayName, expectedVal); // will validate within
        }

        /// <summary>
        /// Passing a negative val gives the next free bit. The null name comes back as 0 and is
        /// stored with index -1, which later lookups read as "no bits".
        /// </summary>
        internal long AddEnumValue(string abbrev, string displayName = null, long val = -1)
        {
            _AddEnumValue(abbrev, displayName, ref val, out var index);
            LookupIndexByAbbrev[abbrev] = index;
            LookupIndexByValue[val] = index;
            _AddCacheEntry(val, abbrev);
            return val;
        }

        private long _AddEnumValue(string abbrev, string displayName, ref long val, out int index)
        {
            index = -1;
            // NullName is never put in Abbreviations, so Count covers only the real flags.
            if (abbrev == NullName) // skip adding this - reserved for null/empty
            {
                val = 0;
                return 0;
            }

            // The index is the insertion order, so entries must be added in bit order for index
            // and value to agree.
            index = Abbreviations.Count;

            if (displayName == null)
                displayName = abbrev;

            // If neg value, use next index
            if (val < 0)
            {
                val = _GetValueForIndex(index);
            }
            _entriesMask |= val;
            if (val > AllValue)
                Log.CodingError($"MEnums - value cannot exceed 'ALL': {val} vs {AllValue}, {TypeName}, {abbrev}");

            Abbreviations.Add(val, abbrev);
            DisplayNames.Add(val, displayName);
            // Example: abbrev "A" with display name "Alpha" gives "A - Alpha". When there is no
            // display name, the abbrev is shown alone.
            var optionName = displayName == abbrev ? displayName : $"{abbrev} - {displayName}";
            OptionNames.Add(val, optionName);
            return val;
        }

        /// <summary>
        /// Yields the bit positions set in val that are also in _entriesMask. Example: 9 (binary
        /// 1001) yields 0 and 3.
        /// </summary>
        public IEnumerable<int> GetIndices(long val)
        {
            long mask = 1;
            for (int i = 0; i < this.MaxIndex; i++)
            {
                if ((val & mask) != 0)
                {
                    if ((_entriesMask & mask) != 0) // this migh artificially exclude if it's ored from another definition
                        yield return i;

                    // i tried optomizing this to exit when val had no higher bits than mask,
                    // but then no time at all was saved.  No change.  There just aren't that many bits ever.
                    val -= (mask);
                    // Stops once every set bit has been handled, so high unused bits cost no
                    // iterations.
                    if (val == 0)
                        break;
                }
                mask <<= 1;
            }
        }

        /// <summary>
        /// There are more efficient ways to do this, if needed.
        /// </summary>
        public int GetIndexCount(long val)
        {
            int count = 0;
            foreach (var index in GetIndices(val))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Builds text such as "Hard+Water" for 9, lowest bit first, then caches it both ways. A
        /// cached entry wins, including the one GetValueFromAbbreviations leaves behind.
        /// </summary>
        public string GetAbbreviations(long val)
        {
            string retStr;
            lock (_abbrevSB)
            {
                if (LookupAbbrevsByValue.TryGetValue(val, out retStr))
                    return retStr;
            }

            long origVal = val;
            // The lock is needed because the StringBuilder is shared by all callers of this
            // definition.
            lock (_abbrevSB)
            {
                _abbrevSB.Clear();

                long mask = 1;
                for (int i = 0; i <= this.MaxIndex; i++)
                {
                    if ((val & mask) != 0)
                    {
                        if (_abbrevSB.Length > 0)
                            _abbrevSB.Append(Delimiter);

                        // Every set bit must have an Abbreviations entry, or the indexer throws
                        // KeyNotFoundException.
                        var abbrev = Abbreviations[mask];
                        _abbrevSB.Append(abbrev);
                        val -= mask;
                        if (val == 0)
                            break;
                    }
                    mask <<= 1;
                }
                retStr = _abbrevSB.ToString();
            }
            _AddCacheEntry(origVal, retStr);
            return retStr;
        }

        private void _AddCacheEntry(long val, string abbrevs)
        {
            // The last write wins. After "Water+Hard" is parsed, GetAbbreviations(9) returns that
            // spelling.
            lock (_abbrevSB)
            {
                LookupAbbrevsByValue[val] = abbrevs;
                LookupValueFromAbbrevs[abbrevs] = val;
            }
        }

        public string GetSingleAbbreviation(long val) => _TryGetDict(val, Abbreviations);
        public string GetSingleDisplayName(long val) => _TryGetDict(val, DisplayNames);
        public string GetSingleOptionName(long val) => _TryGetDict(val, OptionNames);
        private string _TryGetDict(long val, Dictionary<long, string> dict)
        {
            // Gives null when val is not a single defined flag, for example a combination or 0.
            dict.TryGetValue(val, out var abbrev);
            return abbrev;
        }

        private string _GetStringByIndex(long val, List<string> strList)
        {
            if (!LookupIndexByValue.TryGetValue(val, out var listIndex))
            {
                Log.CodingError($"MEnums._GetStringByIndex() - not found: {val}, {this}");
                return "<NotFound: " + val.ToString("X") + ">";
            }

            if (listIndex >= 0)
                return strList[listIndex];

            return NullName;
        }

        internal long _GetValueFromAbbreviations(object abbrevObj)
        {
            if (abbrevObj == null)
                return 0;

            return GetValueFromAbbreviations(abbrevObj.ToString());
        }

        /// <summary>
        /// Parts are matched exactly, with no trimming. Unknown parts are logged and skipped, and
        /// the null name (index -1) adds no bits. Example: "Hard+Water" gives 1 | 8 = 9.
        /// </summary>
        public long GetValueFromAbbreviations(string abbrevsRaw)
        {
            if (abbrevsRaw == null)
                return 0;

            long retVal;
            lock (_abbrevSB)
            {
                if (LookupValueFromAbbrevs.TryGetValue(abbrevsRaw, out retVal))
                    return retVal;
            }

            retVal = 0;
            bool allKnown = true;

            if (abbrevsRaw != "")
            {
                var parts = abbrevsRaw.Split(_delimeterAry, StringSplitOptions.None);
                foreach (var abbrev in parts)
                {
                    if (!LookupIndexByAbbrev.TryGetValue(abbrev, out var index))
                    {
                        Log.CodingError($"MEnum() - encountered abbreviations not in our list.  Skipping: {abbrev}, {this}");
                        allKnown = false;
                        continue;
                    }
                    if (index >= 0)
                    {
                        long val = _GetValueForIndex(index);
                        retVal |= val;
                    }
                }
            }
            // The raw string is cached as given when every part is known, so each different spelling adds its own entry.
            if (allKnown)
                _AddCacheEntry(retVal, abbrevsRaw);
            return retVal;
        }

        private long _GetValueForIndex(int index)
        {
            return 1L << index;
        }

        // ==== Component Methods ====

        internal static MEnums _DefineEnums<T>(string typeName, string delimeter, string nullName, int capacity, string defaultAbbrev, Func<long, string, string, T> constructor,
                        out MEnums __Def, out T _NULL, out T _DEFAULT, params string[] data)
        {
            // When capacity is zero or negative, it becomes the number of data entries.
            capacity = capacity > 0 ? capacity : data.Length;

            // The out parameter assigns __Def before any constructor call runs. Struct
            // constructors call __Def.AddEnumValue, so they would fail if it were still null.
            __Def = __CreateDef(typeName, delimeter, capacity, nullName);
            // Registers the null name as value 0, so 0 reads back as NullName and NullName parses
            // to 0.
            _NULL = constructor(0, nullName, nullName);
            _DEFAULT = _NULL;
            try
            {
                long val = 1;
                for (int i = 0; i < data.Length; i++)
                {
                    var str = data[i];
                    var pipeIndex = str.IndexOf('|');
                    // With no '|' (or a leading '|'), the whole string is used as both the
                    // abbreviation and the display name.
                    var name = pipeIndex < 1 ? str : str.Substring(0, pipeIndex);                 // Abbreviation must occur
                    var dispName = pipeIndex < 1 ? str : str.Substring(pipeIndex + 1);           // Display name is optional
                    var item = constructor(val, name, dispName);
                    // _DEFAULT stays _NULL unless one of the data entries matches defaultAbbrev.
                    if (defaultAbbrev == name)
                        _DEFAULT = item;
                }
            }
            catch (Exception e)
            {
                Log.CodingError("MEnums._AddEntries() - exception: {0}, {1}", __Def, e);
            }
            return __Def;
        }


        /// <summary>
        /// Returns true if the 'val' specified has this particular bit flag set.
        /// </summary>
        public bool HasFlag(long val, long Value) => (val & Value) == Value;

        /// <summary>
        /// Returns true if the 'val' has any values combined.
        /// </summary>
        public bool HasAnyFlag(long val, long Value) => (val & Value) != 0;

        /// <summary>
        /// Returns the new value of 'val' that can then replace the one we have.
        /// </summary>
        public long SetFlag(long val, long Value) => Value | val;

        /// <summary>
        /// Returns an int value to replace the current 'val' to remove a flag.
        /// </summary>
        public long ClearFlag(long val, long Value) => val & ~Value;

        /// <summary>
        /// Splits a combined value into its single-flag values. Example: 9 gives 1 and 8.
        /// </summary>
        public IEnumerable<long> GetValues(long Value)
        {
            foreach (var index in GetIndices(Value))
            {
                yield return 1L << index;
            }
        }

        public IEnumerable<int> GetAllIndices()
        {
            for (int i = 0; i < this.MaxIndex; i++)
            {
                yield return i;
            }
        }

        /// <summary>
        /// Covers every slot up to MaxIndex, whether or not an entry was added for it.
        /// </summary>
        public IEnumerable<long> GetAllValues()
        {
            long val = 1;
            for (int i = 0; i < this.MaxIndex; i++)
            {
                yield return val;
                val <<= 1;
            }
        }

        public IEnumerable<T> GetAll<T>(Func<long, T> constructor)
        {
            long val = 1;
            for (int i = 0; i < this.MaxIndex; i++)
            {
                yield return constructor(val);
                val <<= 1;
            }
        }

        [Newtonsoft.Json.JsonConverter(typeof(_JsonConverter<RunwaySurfaces>))]
        public struct RunwaySurfaces : _IMEnum
        {
            // Define your values/methods here

            public static RunwaySurfaces AddEnumValue(string name, string displayName = null) => new RunwaySurfaces(name, displayName);

            /// <summary>
            /// Call this to get all possible indivitual enums.  This is useful for display of possible values.
            /// </summary>
            /// <returns></returns>
            public static IEnumerable<RunwaySurfaces> GetAll() => __Def.GetAll(val => new RunwaySurfaces(val));

            public static RunwaySurfaces FromAbbreviations(object nameObj)
            {
                var val = __Def._GetValueFromAbbreviations(nameObj);
                return new RunwaySurfaces(val);
            }

            private RunwaySurfaces(string name, string displayName = null)
            {
                Value = __Def.AddEnumValue(name, displayName, -1);
            }

            private RunwaySurfaces(long val)
            {
                Value = val;
            }

            /// <summary>
            /// Static fields are set up in declaration order, so this one must stay before the flag
            /// fields below. With no data given, the flags are added by the field initialisers
            /// below.
            /// </summary>
            public static readonly MEnums __Def = _DefineEnums<RunwaySurfaces>("Runway Surfaces", "+", "None", 4, "Hard", (val, abbrev, dispName) => new RunwaySurfaces(abbrev, dispName),
                                            out __Def, out _NULL, out _DEFAULT);
            public static MEnums.RunwaySurfaces _NULL;
            public static MEnums.RunwaySurfaces _DEFAULT;
            /// <summary>
            /// Declaration order sets the bits: Hard=1, Soft=2, Frozen=4, Water=8. Hard is also set as
            /// _DEFAULT here, since with no data _DefineEnums leaves it at _NULL.
            /// </summary>
            public static MEnums.RunwaySurfaces Hard = _DEFAULT = new RunwaySurfaces(name: "Hard");
            public static MEnums.RunwaySurfaces Soft = new RunwaySurfaces(name: "Soft");
            public static MEnums.RunwaySurfaces Frozen = new RunwaySurfaces(name: "Frozen");
            public static MEnums.RunwaySurfaces Water = new RunwaySurfaces(name: "Water");

            /// <summary>
            /// Never assigned here, so it keeps the default value of 0.
            /// </summary>
            public static MEnums.RunwaySurfaces _ALL;

            // ===== Basic properties for values and enums =====

            /// <summary>
            /// Return definition of these enums. Normally used to fetch this by type name.
            /// </summary>
            public MEnums Def => __Def;

            /// <summary>
            /// The setter parses text into Value. Null or empty text gives 0.
            /// </summary>
            public string Abbreviations { get => __Def.GetAbbreviations(Value); set => this.Value = __Def.GetValueFromAbbreviations(value); }
            public string OptionName => __Def.GetSingleOptionName(Value);

            public override string ToString() => Abbreviations;

            // Store your values in the 'Value' field only.

            public long Value { get; set; }

            public int Index
            {
                get
                {
                    // When Value is not in the lookup, such as a combination, TryGetValue leaves
                    // index at 0, which is also the first flag's index. The null value gives -1.
                    __Def.LookupIndexByValue.TryGetValue(Value, out var index);
                    return index;
                }
            }
            public bool IsNull { get => this.Value == 0; }

            /// <summary>
            /// Parses abbrev as a delimited list, so it is true if any of the listed flags is set.
            /// </summary>
            public bool IsSelected(string abbrev) => (__Def.GetValueFromAbbreviations(abbrev) & this.Value) != 0;
            public bool IsSelected(RunwaySurfaces other) => (other.Value & this.Value) != 0;

            public void Select(RunwaySurfaces other)
            {
                this.Value |= other.Value;
            }
            public void Deselect(RunwaySurfaces other)
            {
                this.Value &= ~other.Value;
            }

            public bool IsEqualTo(RunwaySurfaces other) => this.Value == other.Value;
        }


        public class _JsonConverter<T> : JsonConverter<T> where T : _IMEnum, new()
        {
            public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var str = reader.Value != null ? reader.Value.ToString() : null;
                // new T() starts at Value 0. A JSON null then parses to 0, the null entry.
                var newVal = new T();
                newVal.Abbreviations = str;
                return newVal;
            }

            public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
            {
                // Writes the delimited abbreviations, such as "Hard+Water", rather than the
                // number.
                writer.WriteValue(value.Abbreviations);
            }
        }

        public interface _IMEnum
        {
            MEnums Def { get; }
            long Value { get; set; }
            string Abbreviations { get; set; }
        }
    }
}
