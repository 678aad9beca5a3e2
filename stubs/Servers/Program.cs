// Console entry of the server stand-ins, for the start command:
//   Servers <port> <data folder> [<WebUpdateConstants.txt path>]
//   Servers --sample <data folder>      writes a small sample data folder there (SampleData) and ends
// Serves until stdin closes or Ctrl+C. With a third argument it writes there the setting that
// points the program's server addresses at this machine.
using System;
using System.IO;
using System.Threading;

namespace Servers
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "--sample")
			{
				SampleData.Write(args[1]);
				Console.WriteLine("Sample data written to " + Path.GetFullPath(args[1]));
				return 0;
			}
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Servers <port> <data folder> [<WebUpdateConstants.txt path>] | Servers --sample <data folder>");
				return 2;
			}
			using (var servers = new StandInServers(args[1], int.Parse(args[0])))
			{
				if (args.Length > 2)
					File.WriteAllText(args[2], servers.GetWebUpdateConstants());
				Console.WriteLine("Serving on 127.0.0.1:" + servers.Port + " (data: " + servers.DataBaseUrl + ")");
				var done = new ManualResetEventSlim();
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
				new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
				done.Wait();
			}
			return 0;
		}
	}
}
