// Console entry of the receiver stand-in, for the README example:
//   Devices <port> <targets file>
// The targets file has one target a line: address(hex) callsign lat lon altitudeFt track speedKt
// verticalFpm; the first line is the own ship. Every second it sends a heartbeat, the ownship
// report and the traffic reports to 127.0.0.1:<port>, until stdin closes.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Devices
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Devices <port> <targets file>");
				return 2;
			}
			var targets = File.ReadAllLines(args[1])
				.Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				.Where(p => p.Length >= 8)
				.Select(p => new Target
				{
					Address = uint.Parse(p[0], NumberStyles.HexNumber),
					CallSign = p[1],
					Latitude = double.Parse(p[2], CultureInfo.InvariantCulture),
					Longitude = double.Parse(p[3], CultureInfo.InvariantCulture),
					AltitudeFeet = int.Parse(p[4]),
					TrackDegrees = int.Parse(p[5]),
					SpeedKnots = int.Parse(p[6]),
					VerticalSpeedFpm = int.Parse(p[7]),
				}).ToList();
			if (targets.Count == 0)
			{
				Console.Error.WriteLine("no targets in " + args[1]);
				return 2;
			}
			bool done = false;
			new Thread(() => { while (Console.In.ReadLine() != null) { } done = true; }) { IsBackground = true }.Start();
			using (var receiver = new GdlReceiver(int.Parse(args[0])))
			{
				Console.WriteLine("Sending GDL 90 to 127.0.0.1:" + args[0] + " (" + (targets.Count - 1) + " traffic)");
				while (!done)
				{
					var messages = new[] { GdlReceiver.Heartbeat(DateTime.UtcNow), GdlReceiver.Report(10, targets[0]) }
						.Concat(targets.Skip(1).Select(t => GdlReceiver.Report(20, t))).ToArray();
					receiver.Send(messages);
					Thread.Sleep(1000);
				}
			}
			return 0;
		}
	}
}
