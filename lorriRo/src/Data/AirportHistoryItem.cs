using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// An airport shown in the airport information view, kept in the history menu. It is saved as
    /// one line "AI|code|name" and comes back unloaded; Load finds the airport again by its code.
    /// </summary>
    public class AirportHistoryItem : IHistoryItem
    {
        public const string Prefix = "AI|";

        public Airport.Header ActiveAirport { get; set; }
        public string AirportCode { get; set; }
        public string AirportName { get; set; }

        public bool IsLoaded
        {
            get { return ActiveAirport.IsValid; }
        }

        public bool IgnoreAdd
        {
            get { return false; }
        }

        public IHistoryItem Load()
        {
            if (!IsLoaded)
                ActiveAirport = NavDB.Find.AirportByCode(AirportCode);
            return this;
        }

        public void Serialize(StreamWriter writer)
        {
            writer.WriteLine(Prefix + AirportCode + "|" + AirportName);
        }

        /// <summary>
        /// Reads the entry from the line that History.dat holds for it; the line starts with "AI|".
        /// </summary>
        public static IHistoryItem Deserialize(StreamReader reader, string line)
        {
            var parts = line.Substring(Prefix.Length).Split(new[] { '|' }, 2);
            return new AirportHistoryItem
            {
                AirportCode = parts[0],
                AirportName = parts.Length > 1 ? parts[1] : "",
            };
        }

        public bool IsEquivalentTo(IEquivalence otherItem)
        {
            var other = otherItem as AirportHistoryItem;
            return other != null && other.AirportCode == AirportCode;
        }
    }
}
