// Stand-in for the outside address geocoding service the address search calls
// (<GeocodingUrl>&address=<text>&components=country:US). It geocodes from the data folder's
// geocode/addresses.txt (one address a line: "lat lon formatted address"): the first address that
// holds every word of the text asked. It answers in the service's pretty-printed JSON form
// ("results" with "formatted_address" and "geometry" / "location" / "lat", "lng"; "status" "OK" or
// "ZERO_RESULTS"), one key a line, as the program reads it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Servers
{
	public sealed class GeocodingService
	{
		public const string AddressesFile = "geocode/addresses.txt";
		private readonly string _dataFolder;

		public GeocodingService(string dataFolder)
		{
			_dataFolder = dataFolder;
		}

		/// <summary>The sample's addresses (near the sample's airports).</summary>
		public static void WriteSample(string folder)
		{
			Directory.CreateDirectory(Path.Combine(folder, "geocode"));
			File.WriteAllText(Path.Combine(folder, AddressesFile),
				"37.4443 -122.1598 250 University Ave, Palo Alto, CA 94301, USA\n"
				+ "37.4275 -122.1697 450 Serra Mall, Stanford, CA 94305, USA\n"
				+ "37.3861 -122.0839 500 Castro St, Mountain View, CA 94041, USA\n");
		}

		public string Answer(string address)
		{
			string[] words = (address ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			string path = Path.Combine(_dataFolder, AddressesFile);
			string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
			foreach (string line in lines)
			{
				string[] parts = line.Split(new[] { ' ' }, 3);
				if (parts.Length < 3 || words.Length == 0 || !words.All(w => parts[2].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
					continue;
				var sb = new StringBuilder();
				sb.Append("{\n   \"results\" : [\n      {\n");
				sb.Append("         \"formatted_address\" : \"").Append(parts[2].Replace("\"", "'")).Append("\",\n");
				sb.Append("         \"geometry\" : {\n            \"location\" : {\n");
				sb.Append("               \"lat\" : ").Append(double.Parse(parts[0], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).Append(",\n");
				sb.Append("               \"lng\" : ").Append(double.Parse(parts[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).Append("\n");
				sb.Append("            }\n         }\n      }\n   ],\n   \"status\" : \"OK\"\n}\n");
				return sb.ToString();
			}
			return "{\n   \"results\" : [],\n   \"status\" : \"ZERO_RESULTS\"\n}\n";
		}
	}
}
