// Stand-in for the flight-filing service (file, amend, activate, close, cancel, briefing). It keeps
// every plan it is sent, with its state and the history of requests, and answers with the plan's
// state. A briefing is built from the weather files the data folder holds (wx/metars.txt and
// wx/tafs.txt, one report per line starting with the station ID, or with "TAF " and the station ID):
// the reports for the plan's departure and destination, as text sections, or as a one-page PDF of
// the same text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
	public sealed class FilingService
	{
		public sealed class Plan
		{
			public string FlightID;
			public string AircraftID;
			public string Data;
			public string State;
			public readonly List<string> History = new List<string>();
		}

		private readonly string _dataFolder;
		private readonly Dictionary<string, Plan> _plans = new Dictionary<string, Plan>();
		private int _nextID = 1;

		public FilingService(string dataFolder)
		{
			_dataFolder = dataFolder;
		}

		/// <summary>The plans kept, by flight ID.</summary>
		public IReadOnlyDictionary<string, Plan> Plans
		{
			get { lock (_plans) return new Dictionary<string, Plan>(_plans); }
		}

		public string Answer(string command, string body)
		{
			JObject req = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
			string flightID = (string)req["FlightID"];
			string data = (string)req["Data"];
			lock (_plans)
			{
				Plan plan = null;
				if (!string.IsNullOrEmpty(flightID))
					_plans.TryGetValue(flightID, out plan);

				switch (command)
				{
					case "File":
						if (string.IsNullOrEmpty(data) || _Field(data, "AircraftID") == "" || _Field(data, "Departure") == "" || _Field(data, "Destination") == "")
							return _Refuse("The plan needs an aircraft ID, a departure and a destination.");
						if (plan != null && (plan.State == "Filed" || plan.State == "Activated"))
							return _Refuse("This flight is already filed; amend it instead.");
						plan = new Plan { FlightID = "FP" + (_nextID++).ToString("D6"), AircraftID = (string)req["AircraftID"], Data = data, State = "Filed" };
						_plans[plan.FlightID] = plan;
						return _Accept(plan, "File");

					case "Amend":
						if (plan == null)
							return _Refuse("Unknown flight.");
						if (plan.State != "Filed" && plan.State != "Activated")
							return _Refuse("A " + plan.State.ToLowerInvariant() + " flight cannot be amended.");
						plan.Data = data;
						return _Accept(plan, "Amend");

					case "Activate":
						return _Move(plan, "Activate", "Activated", "Filed");
					case "Close":
						return _Move(plan, "Close", "Closed", "Activated");
					case "Cancel":
						return _Move(plan, "Cancel", "Cancelled", "Filed", "Activated");

					case "Briefing":
						return _Briefing(req, data);

					default:
						return _Refuse("Unknown command: " + command);
				}
			}
		}

		private string _Move(Plan plan, string command, string newState, params string[] fromStates)
		{
			if (plan == null)
				return _Refuse("Unknown flight.");
			if (!fromStates.Contains(plan.State))
				return _Refuse("A " + plan.State.ToLowerInvariant() + " flight cannot be " + newState.ToLowerInvariant() + ".");
			plan.State = newState;
			return _Accept(plan, command);
		}

		private static string _Accept(Plan plan, string command)
		{
			plan.History.Add(command);
			return JsonConvert.SerializeObject(new { Accepted = true, FlightID = plan.FlightID, State = plan.State });
		}

		private static string _Refuse(string error)
		{
			return JsonConvert.SerializeObject(new { Accepted = false, Error = error });
		}

		/// <summary>The value of "name=value" in a plan's data string ("" when absent).</summary>
		private static string _Field(string data, string name)
		{
			foreach (string line in (data ?? "").Split('\n'))
				if (line.StartsWith(name + "=", StringComparison.Ordinal))
					return line.Substring(name.Length + 1).Trim();
			return "";
		}

		private string _Briefing(JObject req, string data)
		{
			string dep = _Field(data, "Departure"), dest = _Field(data, "Destination"), route = _Field(data, "Route");
			if (dep == "" || dest == "")
				return _Refuse("The briefing needs a departure and a destination.");

			var sections = new List<object>
			{
				new { Caption = "Route", Text = dep + " to " + dest + " via " + (route == "" ? "direct" : route) + ", departing " + _Field(data, "DepartureTimeUTC") },
				new { Caption = "METARs", Text = _Reports("metars.txt", dep, dest) },
				new { Caption = "TAFs", Text = _Reports("tafs.txt", dep, dest) },
			};
			if ((bool?)req["AsPDF"] == true)
			{
				var text = new StringBuilder();
				foreach (dynamic s in sections)
					text.Append(s.Caption).Append('\n').Append((string)s.Text).Append("\n\n");
				return JsonConvert.SerializeObject(new { Accepted = true, Pdf = Convert.ToBase64String(_MakePdf(text.ToString())) });
			}
			return JsonConvert.SerializeObject(new { Accepted = true, Sections = sections });
		}

		private string _Reports(string fileName, params string[] stations)
		{
			string path = Path.Combine(_dataFolder, "wx", fileName);
			if (!File.Exists(path))
				return "";
			return string.Join("\n", File.ReadAllLines(path).Where(l => stations.Any(s => l.StartsWith(s + " ", StringComparison.Ordinal) || l.StartsWith("TAF " + s + " ", StringComparison.Ordinal))));
		}

		/// <summary>A one-page PDF showing the text, one line per text line, a long one wrapped at its spaces to the page width
		/// (85 characters of 10 pt Courier, 6 pt each, between margins of 40 pt).</summary>
		private static byte[] _MakePdf(string text)
		{
			var content = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
			foreach (string line in Regex.Replace(text, @"(?m)(.{1,85})(?: +|$\n?)", "$1\n").Split('\n'))
				content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
			content.Append("ET");
			string[] objects =
			{
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
				"<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream",
				"<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>",
			};
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
				pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
			}
			int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
			pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
			foreach (int offset in offsets)
				pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
			pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			return Encoding.ASCII.GetBytes(pdf.ToString());
		}
	}
}
