using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace lorriRo.Adsb
{
	public partial class NOTAM
	{
		/// <summary>
		/// Decodes the text-with-graphic-overlay products of the FIS-B uplink. After the 6 header
		/// bytes of the information frame the product holds: the record format (high 4 bits: 8 =
		/// text, 2 = graphical overlay) and product version; the record count (high 4 bits); the
		/// location identifier (3 bytes, DLAC); a record reference byte. Then the records, each
		/// starting with its 2-byte length (counting those 2 bytes) and 3 bytes holding the report
		/// number (14 bits), report year (7 bits) and report status (1 bit, 1 = active).
		/// A text record goes on with the DLAC text. A graphical record goes on with: a byte with
		/// the overlay record number (bits 4-1) and the object-label flag (bit 0); the label (2
		/// bytes, or 9 DLAC bytes when the flag is set); the object element byte (bit 6 = 3 more
		/// qualifier bytes follow the next byte) and the object type/status byte; the applicability
		/// byte (bits 7-6: 1 = start, 2 = end, 3 = both times given; bits 3-0 the geometry: 3 and 4
		/// are a polygon of 3D points); the vertex count byte (low 6 bits + 1); the times (month,
		/// day, hour, minute bytes each); then 6 bytes a vertex: 19-bit longitude and latitude in
		/// 360/2^19 degree steps and a 10-bit altitude in hundreds of feet.
		/// </summary>
		public static class AdsbParser
		{
			/// <summary>NOTAMs by airport (String4.CodedValue of the location).</summary>
			public static Dictionary<uint, List<REF>> AirportNotams = new Dictionary<uint, List<REF>>();
			/// <summary>The locations AirportNotams holds NOTAMs for; emptied to have the lists pruned again.</summary>
			public static HashSet<uint> AirportsInScope = new HashSet<uint>();
			public static Time s_TimeForNextScopeUpdate = Time.Zero;

			public static int TFRUpdates;
			public static int MetUpdates;

			private const int RecordFormatGraphic = 2;
			private const int RecordFormatText = 8;
			private static readonly Regex s_DateStamp = new Regex(@"\d{10}-\d{10}");

			/// <summary>
			/// Decodes the product in frame (length bytes from offset, the information frame with
			/// its headers) and files what it holds. Returns the first report; the rest follow by
			/// NextNOTAM. Null when the frame holds no report.
			/// </summary>
			public static NOTAM Decode(byte[] frame, int offset, int length, ProductId prod)
			{
				int p = offset + 6;
				int end = offset + length;
				if (end - p < 6)
					return null;

				int recordFormat = frame[p] >> 4;
				int recordCount = frame[p + 1] >> 4;
				string location = Dlac.Decode(frame, p + 2, 3).Trim();
				p += 6;

				NOTAM first = null, last = null;
				for (int r = 0; r < recordCount && p + 5 <= end; r++)
				{
					int recordLength = (frame[p] << 8) | frame[p + 1];
					if (recordLength < 5 || p + recordLength > end)
						break;
					var notam = new NOTAM
					{
						Product = prod,
						Location = new String4(location),
						ReferenceID = (frame[p + 2] << 6) | (frame[p + 3] >> 2),
						ReportYear = ((frame[p + 3] & 0x03) << 5) | (frame[p + 4] >> 3),
						IsActive = (frame[p + 4] & 0x04) != 0,
					};
					bool ok = recordFormat == RecordFormatText
						? _DecodeText(notam, frame, p + 5, recordLength - 5)
						: recordFormat == RecordFormatGraphic && _DecodeGraphic(notam, frame, p + 5, p + recordLength);
					p += recordLength;
					if (!ok)
						continue;

					_File(notam, recordFormat == RecordFormatGraphic);
					if (first == null) first = notam;
					else last.NextNOTAM = notam;
					last = notam;
				}
				return first;
			}

			private static bool _DecodeText(NOTAM notam, byte[] frame, int start, int count)
			{
				string text = Dlac.Decode(frame, start, count).Trim();
				if (text.Length == 0)
					return false;
				notam.Text = new TextInfo(text);
				var stamp = s_DateStamp.Match(text);
				if (stamp.Success)
				{
					notam.IndexOfDateStamp = stamp.Index;
					notam.StartTimeUTC = _ParseStamp(stamp.Value.Substring(0, 10));
					notam.EndTimeUTC = _ParseStamp(stamp.Value.Substring(11, 10));
				}
				return true;
			}

			private static DateTime? _ParseStamp(string yymmddhhmm)
			{
				if (DateTime.TryParseExact(yymmddhhmm, "yyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt))
					return dt;
				return null;
			}

			private static bool _DecodeGraphic(NOTAM notam, byte[] frame, int p, int end)
			{
				bool labelIsText = (frame[p] & 0x01) != 0;
				p += 1 + (labelIsText ? 9 : 2);
				if (p + 4 > end)
					return false;
				bool hasQualifier = (frame[p] & 0x40) != 0;
				p += hasQualifier ? 5 : 2;
				int applicability = frame[p] >> 6;
				int geometry = frame[p] & 0x0F;
				int vertexCount = (frame[p + 1] & 0x3F) + 1;
				p += 2;
				if ((applicability & 1) != 0)
				{
					notam.StartTimeUTC = _ReadTime(frame, p);
					p += 4;
				}
				if ((applicability & 2) != 0)
				{
					notam.EndTimeUTC = _ReadTime(frame, p);
					p += 4;
				}
				if ((geometry != 3 && geometry != 4) || p + vertexCount * 6 > end)
					return false;

				var points = new Coordinate[vertexCount];
				int minFt = int.MaxValue, maxFt = int.MinValue;
				for (int v = 0; v < vertexCount; v++, p += 6)
				{
					int lon = (frame[p] << 11) | (frame[p + 1] << 3) | (frame[p + 2] >> 5);
					int lat = ((frame[p + 2] & 0x1F) << 14) | (frame[p + 3] << 6) | (frame[p + 4] >> 2);
					int alt = (((frame[p + 4] & 0x03) << 8) | frame[p + 5]) * 100;
					double latDeg = lat * 360.0 / 524288.0;
					double lonDeg = lon * 360.0 / 524288.0;
					if (latDeg > 90) latDeg -= 180;
					if (lonDeg > 180) lonDeg -= 360;
					points[v] = Coordinate.FromDegrees(latDeg, lonDeg);
					minFt = Math.Min(minFt, alt);
					maxFt = Math.Max(maxFt, alt);
				}
				notam.Shape = new NotamShape(notam, points, Altitude.FromFeet(minFt), Altitude.FromFeet(maxFt));
				return true;
			}

			/// <summary>Month, day, hour, minute bytes of the current (or, for a later month, the previous) year.</summary>
			private static DateTime? _ReadTime(byte[] frame, int p)
			{
				int month = frame[p], day = frame[p + 1], hour = frame[p + 2], minute = frame[p + 3];
				if (month < 1 || month > 12 || day < 1 || day > 31 || hour > 23 || minute > 59)
					return null;
				DateTime now = Time.UtcNow;
				int year = month > now.Month + 1 ? now.Year - 1 : now.Year;
				if (day > DateTime.DaysInMonth(year, month))
					return null;
				return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
			}

			/// <summary>Puts a report where the program looks for it: airport NOTAMs by location, shapes in Suas.</summary>
			private static void _File(NOTAM notam, bool isGraphic)
			{
				if (notam.IsTFR)
					TFRUpdates++;

				if (isGraphic || notam.Product != ProductId.NOTAM)
				{
					MetUpdates++;
					Suas.Instance.AddReport(notam);
					return;
				}

				uint key = notam.Location.CodedValue;
				if (key == 0)
					return;
				lock (AirportNotams)
				{
					_PruneIfDue();
					if (!AirportNotams.TryGetValue(key, out var list))
					{
						list = new List<REF>();
						AirportNotams[key] = list;
						AirportsInScope.Add(key);
					}
					int existing = list.FindIndex(r => r.Notam.ReferenceID == notam.ReferenceID && r.Notam.ReportYear == notam.ReportYear);
					if (!notam.IsActive)
					{
						if (existing >= 0) list.RemoveAt(existing);
					}
					else if (existing >= 0)
					{
						list[existing] = new REF(notam);
					}
					else
					{
						list.Add(new REF(notam));
					}
				}
			}

			/// <summary>Every 10 minutes (or once the scope was emptied) drops the expired NOTAMs and the locations left without any.</summary>
			private static void _PruneIfDue()
			{
				if (Time.ApplicationTime < s_TimeForNextScopeUpdate && AirportsInScope.Count > 0)
					return;
				s_TimeForNextScopeUpdate = Time.ApplicationTime + Time.FromMinutes(10);
				DateTime now = Time.UtcNow;
				var emptied = new List<uint>();
				foreach (var kvp in AirportNotams)
				{
					kvp.Value.RemoveAll(r => r.Notam.EndTimeUTC.HasValue && r.Notam.EndTimeUTC.Value < now);
					if (kvp.Value.Count == 0)
						emptied.Add(kvp.Key);
				}
				foreach (var key in emptied)
					AirportNotams.Remove(key);
				AirportsInScope.Clear();
				AirportsInScope.UnionWith(AirportNotams.Keys);
			}
		}
	}
}
