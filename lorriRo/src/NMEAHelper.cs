using System;
using System.Globalization;
using System.Text;

namespace lorriRo
{
	/// <summary>
	/// Helpers for NMEA 0183 sentences: the checksum written after '*' and the UTC time stamp
	/// carried by RMC sentences.
	/// </summary>
	public static class NMEAHelper
	{
		/// <summary>
		/// XOR of every character after the leading '$' up to (not including) a '*' or the end,
		/// as two upper-case hex digits. For example "$GPGLL,..." gives the two digits written
		/// after its '*'.
		/// </summary>
		public static string GetChecksum(StringBuilder sentence)
		{
			int checksum = 0;

			for (int i = 0; i < sentence.Length; i++)
			{
				char c = sentence[i];

				if (c == '$' && i == 0)
					continue;

				if (c == '*')
					break;

				checksum ^= (byte)c;
			}

			return checksum.ToString("X2", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Builds the UTC time of an RMC sentence from its time field (hhmmss or hhmmss.sss) and
		/// its date field (ddmmyy, years 00-79 being 20xx and 80-99 19xx).
		/// </summary>
		public static DateTime DateTimeFromNMEA(string time, string date)
		{
			int hours = int.Parse(time.Substring(0, 2), CultureInfo.InvariantCulture);
			int minutes = int.Parse(time.Substring(2, 2), CultureInfo.InvariantCulture);
			double seconds = double.Parse(time.Substring(4), CultureInfo.InvariantCulture);

			int day = int.Parse(date.Substring(0, 2), CultureInfo.InvariantCulture);
			int month = int.Parse(date.Substring(2, 2), CultureInfo.InvariantCulture);
			int year = int.Parse(date.Substring(4, 2), CultureInfo.InvariantCulture);
			year += (year < 80) ? 2000 : 1900;

			return new DateTime(year, month, day, hours, minutes, 0, DateTimeKind.Utc).AddMilliseconds(Math.Round(seconds * 1000));
		}
	}
}
