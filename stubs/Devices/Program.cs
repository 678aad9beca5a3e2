// Console entry of the receiver stand-in, for the README example:
//   Devices <port> <targets file> [<weather file>] [--skyguard[=SQUAWK]]
// The targets file has one target a line: address(hex) callsign lat lon altitudeFt track speedKt
// verticalFpm; the first line is the own ship, which may add roll pitch heading (degrees) for the
// AHRS and after them airspeedKt, the AHRS's airspeed ("no value" without it). The weather file
// has one text product a line ("METAR KPAO 131753Z ...", "TAF KPAO ...").
// Both are read again every second, so a change to them is sent from then on. Every second it sends
// to 127.0.0.1:<port> a heartbeat, the ownship report and geometric altitude, the traffic reports,
// the uplinks of the weather file, and the device's own messages, until it is ended:
// - as a Stratux (default): its status and AHRS, and its web interface on 127.0.0.1:80, where a
//   POST to /cageAHRS levels the AHRS at the attitude it has then (later attitudes are sent
//   relative to it);
// - with --skyguard, as a SkyGuardTWX transceiver: its status (tail number and transponder code of
//   the own ship line, the squawk it was last set to: 1200, or the one given) and, on UDP 127.0.0.1:2000, the update messages the
//   program sends: a checked one sets tail number, code, squawk and transmitter, an IDENT is
//   written out, and it is acknowledged (0x9A).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
	public static class Program
	{
		static readonly object s_lock = new object();
		static double s_roll, s_pitch, s_rollLevel, s_pitchLevel;
		static string s_tail, s_squawk = "1200";
		static uint s_code;
		static bool s_transmit = true, s_ack;

		public static int Main(string[] args)
		{
			var files = args.Where(a => !a.StartsWith("--")).ToList();
			string skyGuardArg = args.FirstOrDefault(a => a.StartsWith("--skyguard"));
			bool skyGuard = skyGuardArg != null;
			if (skyGuardArg != null && skyGuardArg.StartsWith("--skyguard="))
				s_squawk = skyGuardArg.Substring("--skyguard=".Length);
			if (files.Count < 2)
			{
				Console.Error.WriteLine("usage: Devices <port> <targets file> [<weather file>] [--skyguard[=SQUAWK]]");
				return 2;
			}
			string targetsFile = files[1], weatherFile = files.Count > 2 ? files[2] : null;
			var targets = _ReadTargets(targetsFile, out var attitude);
			if (targets.Count == 0)
			{
				Console.Error.WriteLine("no targets in " + targetsFile);
				return 2;
			}
			s_tail = targets[0].CallSign;
			s_code = targets[0].Address;
			using (var receiver = new GdlReceiver(int.Parse(files[0])))
			{
				if (skyGuard)
					new Thread(() => _SkyGuardCommands(receiver)) { IsBackground = true }.Start();
				else
					new Thread(_StratuxWeb) { IsBackground = true }.Start();
				Console.WriteLine("Sending GDL 90 to 127.0.0.1:" + files[0] + " (" + (targets.Count - 1) + " traffic) as a "
					+ (skyGuard ? "SkyGuardTWX transceiver" : "Stratux"));
				while (true)
				{
					try
					{
						targets = _ReadTargets(targetsFile, out attitude);
					}
					catch (IOException)
					{
					}
					var own = targets[0];
					var messages = new List<byte[]> { GdlReceiver.Heartbeat(DateTime.UtcNow), GdlReceiver.Report(10, own), GdlReceiver.GeometricAltitude(own.AltitudeFeet) };
					messages.AddRange(targets.Skip(1).Select(t => GdlReceiver.Report(20, t)));
					lock (s_lock)
					{
						if (skyGuard)
						{
							messages.Add(GdlReceiver.SkyGuardStatus(s_tail, s_squawk, s_code, s_transmit));
							if (s_ack)
								messages.Add(GdlReceiver.SkyGuardAck());
							s_ack = false;
						}
						else
						{
							messages.Add(GdlReceiver.StratuxStatus());
							if (attitude != null)
							{
								s_roll = attitude[0];
								s_pitch = attitude[1];
								messages.Add(GdlReceiver.Ahrs(s_roll - s_rollLevel, s_pitch - s_pitchLevel, attitude[2], attitude.Length > 3 ? attitude[3] : null));
							}
						}
					}
					receiver.Send(messages.ToArray());
					if (weatherFile != null && File.Exists(weatherFile))
					{
						var texts = File.ReadAllLines(weatherFile).Select(l => l.Trim()).Where(l => l.Length > 0);
						foreach (var uplink in GdlReceiver.Uplinks(own.Latitude, own.Longitude, DateTime.UtcNow, texts))
							receiver.Send(uplink);
					}
					Thread.Sleep(1000);
				}
			}
		}

		static List<Target> _ReadTargets(string file, out double[] attitude)
		{
			var lines = File.ReadAllLines(file)
				.Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				.Where(p => p.Length >= 8).ToList();
			attitude = lines.Count > 0 && lines[0].Length >= 11
				? lines[0].Skip(8).Take(4).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray() : null;
			return lines.Select(p => new Target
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
		}

		/// <summary>The Stratux web interface: POSTed commands (cageAHRS levels the AHRS).</summary>
		static void _StratuxWeb()
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:80/");
			try
			{
				listener.Start();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("no Stratux web interface on 127.0.0.1:80: " + ex.Message);
				return;
			}
			while (true)
			{
				var context = listener.GetContext();
				string command = context.Request.Url.AbsolutePath.Trim('/');
				Console.WriteLine("Stratux: " + context.Request.HttpMethod + " /" + command);
				if (context.Request.HttpMethod == "POST" && command == "cageAHRS")
				{
					lock (s_lock)
					{
						s_rollLevel = s_roll;
						s_pitchLevel = s_pitch;
					}
					Console.WriteLine("Stratux: AHRS levelled at roll " + s_roll + ", pitch " + s_pitch);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		/// <summary>The SkyGuardTWX's command port: update messages (0x99 0x31), framed with their CRC, unescaped.</summary>
		static void _SkyGuardCommands(GdlReceiver receiver)
		{
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2000)))
			{
				while (true)
				{
					var from = new IPEndPoint(IPAddress.Any, 0);
					byte[] frame = udp.Receive(ref from);
					if (frame.Length != 24 || frame[0] != 0x7E || frame[23] != 0x7E || frame[1] != 0x99 || frame[2] != 0x31)
					{
						Console.WriteLine("SkyGuardTWX: dropped a message of " + frame.Length + " bytes");
						continue;
					}
					ushort crc = GdlReceiver.Crc(frame, 1, 20);
					if (frame[21] != (byte)crc || frame[22] != (byte)(crc >> 8))
					{
						Console.WriteLine("SkyGuardTWX: dropped a message with a bad CRC");
						continue;
					}
					lock (s_lock)
					{
						s_code = (uint)((frame[3] << 16) | (frame[4] << 8) | frame[5]);
						s_tail = Encoding.ASCII.GetString(frame, 6, 8).Trim();
						s_squawk = Encoding.ASCII.GetString(frame, 14, 4).Trim();
						s_transmit = frame[18] != 0;
						s_ack = true;
						Console.WriteLine("SkyGuardTWX: " + s_tail + " code " + s_code.ToString("X6") + " squawk " + s_squawk
							+ " transmitter " + (s_transmit ? "on" : "off") + (frame[20] != 0 ? " IDENT" : ""));
					}
					receiver.Send(GdlReceiver.SkyGuardAck(), GdlReceiver.SkyGuardStatus(s_tail, s_squawk, s_code, s_transmit));
				}
			}
		}
	}
}
