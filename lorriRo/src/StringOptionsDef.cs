namespace lorriRo
{
    /// <summary>
    /// .NET Maui implmented string options lists for us that rely on SharedUI and platform specific classes.
    /// This class shares this same definition, but can be used at the .NET Core library level for use by the
    /// MEnum classes.
    /// </summary>
    public class StringOptionsDef
    {
        public readonly string DefName;
        public readonly string Delimiter;
        private string[] _delimiters;

        public readonly List<string> Abbreviations;
        public readonly List<string> Names;

        public StringOptionsDef(string defName, string delimiter, params string[] options)
        {
            DefName = defName;
            Delimiter = delimiter;
            // Split with a string array matches the whole delimiter, even when it is longer than
            // one character.
            _delimiters = [delimiter];

            try
            {
                int count = options.Length;
                Abbreviations = new List<string>(count);
                Names = new List<string>(count);

                int index = 0;
                foreach (var str in options)
                {
                    // Each option needs the form "abbrev|name". Without a '|', parts[1] throws.
                    // The catch logs the error, and the lists keep only the options before it.
                    var parts = str.Split('|');
                    Abbreviations.Add(parts[0]);
                    Names.Add(parts[1]);
                    index++;
                }
            }
            catch (Exception e)
            {
                Log.Error($"StringOptDef.Construct() - failed: {defName}, {e}");
            }
        }

        /// <summary>
        /// The caller's list is cleared and then refilled, so it is empty when abbrevs is null or
        /// empty. Unknown parts are logged and left out, and duplicates are kept.
        /// </summary>
        public void SplitAbbreviations(string abbrevs, List<string> abbrevList)
        {
            abbrevList.Clear();
            if (string.IsNullOrEmpty(abbrevs))
                return;

            try
            {
                var parts = abbrevs.Split(_delimiters, StringSplitOptions.None);

                foreach (var abbrev in parts)
                {
                    // The match is exact and case-sensitive, and it is a linear search over the
                    // list.
                    if (Abbreviations.Contains(abbrev))
                        abbrevList.Add(abbrev);
                    else
                        Log.CodingError($"StringOptionsDef() - abbrev not in list: {DefName}, {abbrev}");
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited($"StringOptDef.SplitAbbrev() -failed: {DefName}, {abbrevs}, {e}");
            }
        }
    }
}
