// Stand-in for the outside flight-planning web service the program syncs flights with
// (SignIn, SignInWithAuthenticationToken, GetFlights). Its accounts and flights come from the data
// folder: planner/users.txt ("user:password" per line) and planner/flights.json (a list of
// { flightID, fromLocation, toLocation, flightRoute, altitude, modified } with modified in seconds
// since 2000-01-01 UTC); AddFlight adds one while it runs. Answers are wrapped as the service
// wraps them: { "d": "<json text of { status, data, messages }>" }.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
	public sealed class PlannerService
	{
		private static readonly DateTime s_Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private readonly string _dataFolder;
		private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
		private readonly HashSet<string> _sessions = new HashSet<string>();
		private readonly List<JObject> _addedFlights = new List<JObject>();

		public PlannerService(string dataFolder)
		{
			_dataFolder = dataFolder;
		}

		public static long SecondsNow { get { return (long)(DateTime.UtcNow - s_Epoch).TotalSeconds; } }

		/// <summary>Adds (or replaces) a flight, modified now.</summary>
		public void AddFlight(string flightID, string from, string to, string route, int altitude)
		{
			lock (_addedFlights)
			{
				_addedFlights.RemoveAll(f => (string)f["flightID"] == flightID);
				_addedFlights.Add(new JObject { ["flightID"] = flightID, ["fromLocation"] = from, ["toLocation"] = to, ["flightRoute"] = route, ["altitude"] = altitude, ["modified"] = SecondsNow });
			}
		}

		/// <summary>Answers one call; setCookie gets a session cookie to set, when one is made.</summary>
		public string Answer(string method, string body, string sessionCookie, out string setCookie)
		{
			setCookie = null;
			JObject req = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
			switch (method)
			{
				case "SignIn":
				{
					string user = (string)req["userID"], password = (string)req["password"];
					if (!_Users().TryGetValue(user ?? "", out string expected) || expected != password)
						return _Fail("Invalid user ID or password.");
					string token = Guid.NewGuid().ToString("N");
					lock (_tokens)
						_tokens[token] = user;
					return _Ok(new JObject { ["authenticationToken"] = token });
				}
				case "SignInWithAuthenticationToken":
				{
					string token = (string)req["authenticationToken"] ?? "";
					lock (_tokens)
						if (!_tokens.ContainsKey(token))
							return _Fail("Unknown authentication token.");
					setCookie = Guid.NewGuid().ToString("N");
					lock (_sessions)
						_sessions.Add(setCookie);
					return _Ok(new JObject());
				}
				case "GetFlights":
				{
					lock (_sessions)
						if (sessionCookie == null || !_sessions.Contains(sessionCookie))
							return _Fail("Not signed in.");
					long since = long.TryParse((string)req["lastSyncDate"], out long s) ? s : 0;
					List<JObject> all = _Flights();
					var changed = all.Where(f => (long?)f["modified"] > since)
						.Select(f => new JObject { ["flightID"] = f["flightID"], ["fromLocation"] = f["fromLocation"], ["toLocation"] = f["toLocation"], ["flightRoute"] = f["flightRoute"], ["altitude"] = f["altitude"] });
					return _Ok(new JObject
					{
						["validFlightIDs"] = new JArray(all.Select(f => (string)f["flightID"])),
						["syncDate"] = SecondsNow.ToString(),
						["flights"] = new JArray(changed),
					});
				}
				default:
					return _Fail("Unknown method: " + method);
			}
		}

		private Dictionary<string, string> _Users()
		{
			string path = Path.Combine(_dataFolder, "planner", "users.txt");
			var users = new Dictionary<string, string>();
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
				{
					int colon = line.IndexOf(':');
					if (colon > 0)
						users[line.Substring(0, colon)] = line.Substring(colon + 1);
				}
			return users;
		}

		private List<JObject> _Flights()
		{
			string path = Path.Combine(_dataFolder, "planner", "flights.json");
			var flights = File.Exists(path) ? JArray.Parse(File.ReadAllText(path)).OfType<JObject>().ToList() : new List<JObject>();
			lock (_addedFlights)
			{
				flights.RemoveAll(f => _addedFlights.Any(a => (string)a["flightID"] == (string)f["flightID"]));
				flights.AddRange(_addedFlights);
			}
			return flights;
		}

		private static string _Ok(JObject data)
		{
			return _Wrap(new JObject { ["status"] = 0, ["data"] = data, ["messages"] = new JArray() });
		}

		private static string _Fail(string message)
		{
			return _Wrap(new JObject { ["status"] = 1, ["messages"] = new JArray(new JObject { ["messageType"] = 3, ["message"] = message }) });
		}

		private static string _Wrap(JObject inner)
		{
			return JsonConvert.SerializeObject(new { d = inner.ToString(Formatting.None) });
		}
	}
}
