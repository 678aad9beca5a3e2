using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace lorriRo
{
	public partial class GPS
	{
		/// <summary>
		/// A flight trail. While flying it is written as NMEA sentences (a GGA then an RMC per
		/// point, at most one point a second) to "yyyyMMddHHmmss[-plan].log" in the trail
		/// folder; the past flights list reads the RMC times, LoadFlightLog reads it back.
		/// </summary>
		public class Track
		{
			public const string FileExtension = ".log";

			/// <summary>
			/// Below this ground speed nothing is recorded, so a parked aircraft adds no points.
			/// </summary>
			public const int MinRecordingKnots = 5;

			/// <summary>
			/// A drawn point is added when the course turned this much since the last one ...
			/// </summary>
			private const int OptimizeCourseDegrees = 3;

			/// <summary>
			/// ... or this long after the last one.
			/// </summary>
			private const int OptimizeIntervalMsec = 30000;

			private const int RecordIntervalMsec = 1000;

			/// <summary>
			/// The points drawn for the active trail: the first point, and then one at each turn
			/// or every half minute.
			/// </summary>
			public readonly List<TrackPoint> OptimizedPoints = new List<TrackPoint>();

			/// <summary>
			/// The log file, once the first point was recorded.
			/// </summary>
			public string FilePath { get; private set; }

			private DateTime _startUtc;
			private DateTime _lastRecordUtc;
			private TrackPoint _lastOptimized;

			/// <summary>
			/// Records a point taken at utcNow; the first one opens the log file in folder (no file
			/// when folder is null). Returns true when OptimizedPoints changed.
			/// </summary>
			internal bool AddPoint(TrackPoint point, DateTime utcNow, string folder, string planName)
			{
				if (point.Location.IsNull || point.Speed.Knots < MinRecordingKnots)
					return false;

				if (_lastRecordUtc != default(DateTime) && (utcNow - _lastRecordUtc).TotalMilliseconds < RecordIntervalMsec)
					return false;

				if (_lastRecordUtc == default(DateTime))
				{
					_startUtc = utcNow;

					if (folder != null)
						FilePath = Path.Combine(folder, _GetFileName(utcNow, planName));
				}

				_lastRecordUtc = utcNow;
				point.MsecOffset = (int)(utcNow - _startUtc).TotalMilliseconds;

				if (FilePath != null)
				{
					try
					{
						File.AppendAllText(FilePath, _ToNmeaSentences(point, utcNow));
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("GPS.Track.AddPoint() - failed to write: {0}, {1}", FilePath, ex);
					}
				}

				if (_lastOptimized != null
					&& Math.Abs(Angle.AbsDifference(point.Course, _lastOptimized.Course).Degrees) < OptimizeCourseDegrees
					&& point.MsecOffset - _lastOptimized.MsecOffset < OptimizeIntervalMsec)
				{
					return false;
				}

				_lastOptimized = point;
				OptimizedPoints.Add(point);
				return true;
			}

			/// <summary>
			/// Reads a trail written by AddPoint: every RMC with an 'A' status is a point, at the
			/// altitude of the GGA before it. Lines with a bad checksum are skipped.
			/// </summary>
			public List<TrackPoint> LoadFlightLog(string path)
			{
				var points = new List<TrackPoint>();
				DateTime start = default(DateTime);
				Altitude altitude = lorriRo.Altitude.Null;

				foreach (string rawLine in File.ReadLines(path))
				{
					string line = rawLine.Trim();
					int star = line.IndexOf('*');

					if (line.Length < 6 || line[0] != '$' || star < 0)
						continue;

					if (!string.Equals(NMEAHelper.GetChecksum(new StringBuilder(line, 0, star, star)), line.Substring(star + 1), StringComparison.OrdinalIgnoreCase))
						continue;

					string[] fields = line.Substring(0, star).Split(',');

					try
					{
						string type = fields[0].Substring(3);

						if (type == "GGA" && fields.Length >= 10)
						{
							altitude = fields[9].Length > 0 ? lorriRo.Altitude.FromMeters(_ParseDouble(fields[9])) : lorriRo.Altitude.Null;
						}
						else if (type == "RMC" && fields.Length >= 10 && fields[2] == "A")
						{
							var location = _ParseLocation(fields[3], fields[4], fields[5], fields[6]);
							if (location.IsNull)
								continue;

							DateTime time = NMEAHelper.DateTimeFromNMEA(fields[1], fields[9]);
							if (points.Count == 0)
								start = time;

							points.Add(new TrackPoint
							{
								Location = location,
								Altitude = altitude,
								Speed = fields[7].Length > 0 ? lorriRo.Speed.FromKnots(_ParseDouble(fields[7])) : lorriRo.Speed.Zero,
								Course = fields[8].Length > 0 ? lorriRo.Angle.FromDegrees(_ParseDouble(fields[8])) : lorriRo.Angle.Null,
								MsecOffset = (int)(time - start).TotalMilliseconds
							});
						}
					}
					catch (Exception ex)
					{
						Log.WarnLimited("GPS.Track.LoadFlightLog() - bad line: {0}, {1}, {2}", path, line, ex);
					}
				}

				return points;
			}

			/// <summary>
			/// The trail files of the trail folder, oldest first (their names start with the UTC
			/// time stamp).
			/// </summary>
			public static List<string> GetSortedLogFileList()
			{
				var list = new List<string>();
				string folder = Instance == null ? null : Instance.LogFolder;

				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
					return list;

				list.AddRange(Directory.GetFiles(folder, "*" + FileExtension));
				list.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
				return list;
			}

			private static string _GetFileName(DateTime utc, string planName)
			{
				string name = Utilities.Paths.TimeStampToFileName(utc);

				if (!string.IsNullOrWhiteSpace(planName))
				{
					var sb = new StringBuilder();
					foreach (char c in planName.Trim())
						sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '.' ? '_' : c);

					name += "-" + sb;
				}

				return name + FileExtension;
			}

			/// <summary>
			/// The GGA and RMC sentences of one point, each ending in CR LF.
			/// </summary>
			private static string _ToNmeaSentences(TrackPoint point, DateTime utc)
			{
				string time = utc.ToString("HHmmss", CultureInfo.InvariantCulture);
				string location = point.Location.ToNMEAString();
				string altitude = point.Altitude.IsValid ? (point.Altitude.Feet * 0.3048).ToString("0.0", CultureInfo.InvariantCulture) : "";
				string course = point.Course.IsValid ? point.Course.Degrees360D.ToString("0.0", CultureInfo.InvariantCulture) : "";

				var result = new StringBuilder();

				var sb = new StringBuilder();
				sb.Append("$GPGGA,").Append(time).Append(',').Append(location).Append(",1,08,1.0,").Append(altitude).Append(",M,0.0,M,,");
				result.Append(sb).Append('*').Append(NMEAHelper.GetChecksum(sb)).Append("\r\n");

				sb.Length = 0;
				sb.Append("$GPRMC,").Append(time).Append(",A,").Append(location).Append(',')
					.Append(point.Speed.Knots.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(course).Append(',')
					.Append(utc.ToString("ddMMyy", CultureInfo.InvariantCulture)).Append(",,");
				result.Append(sb).Append('*').Append(NMEAHelper.GetChecksum(sb)).Append("\r\n");

				return result.ToString();
			}
		}
	}
}
