// Stand-in for the program's licence server. It refuses every request (login, register, device,
// subscription, purchase, sync): no account, no trial and no subscription can be had from it, so
// the program runs unlicensed.
using System;
using System.Collections.Generic;

namespace Servers
{
	public sealed class LicenceServer
	{
		/// <summary>The commands asked, in order.</summary>
		public readonly List<string> Requests = new List<string>();

		public string Answer(string path, string body)
		{
			string command = path.Substring(path.LastIndexOf('/') + 1);
			lock (Requests)
				Requests.Add(command);
			return "{\"_ErrorCode\":\"Rejected\",\"_Error\":\"This server grants no licence (" + command + ").\"}";
		}
	}
}
