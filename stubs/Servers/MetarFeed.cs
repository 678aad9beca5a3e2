// Stand-in for the METAR feed the weather controller polls (the setting MetarFeedUrl): the latest
// METARs of every station it has, as a JSON array of raw reports, read from the data folder's
// wx/metars.txt (one raw METAR a line, as the sample writes it).
using System.IO;
using System.Linq;

namespace Servers
{
	public static class MetarFeed
	{
		/// <summary>The feed's answer: ["KPAO 131653Z ...","KSQL ..."] ([] when there is no file).</summary>
		public static string Answer(string dataFolder)
		{
			string path = Path.Combine(dataFolder, SampleData.WeatherFolder, "metars.txt");
			var lines = File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0) : Enumerable.Empty<string>();
			return "[" + string.Join(",", lines.Select(l => "\"" + l.Trim().Replace("\"", "") + "\"")) + "]";
		}
	}
}
