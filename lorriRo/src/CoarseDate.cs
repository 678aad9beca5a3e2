using System;
using System.Globalization;

namespace lorriRo
{
	/// <summary>
	/// A UTC date and time to the minute packed in a uint, as the weather and data files keep it:
	/// minutes since 2000-01-01 00:00 UTC, plus one, so the coded values sort in time order and 0
	/// is the null (no date) value. Dates before 2000 are kept as 2000-01-01; the year 9999 means
	/// "never expires".
	/// </summary>
	[Serializable]
	public struct CoarseDate
	{
		private static readonly DateTime s_Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private const uint NullValue = 0;
		private const int ForeverYear = 9999;

		/// <summary>Minutes since 2000-01-01 UTC plus one; 0 for no date.</summary>
		public uint CodedValue;

		/// <summary>Rounds down to the minute. A local time is taken as UTC only if it says it is.</summary>
		public CoarseDate(DateTime dateTime)
		{
			if (dateTime.Kind == DateTimeKind.Local)
				dateTime = dateTime.ToUniversalTime();
			double minutes = Math.Floor((dateTime - s_Epoch).TotalMinutes);
			if (minutes < 0) minutes = 0;
			CodedValue = (uint)Math.Min(minutes + 1, uint.MaxValue);
		}

		public CoarseDate(int year, int month, int day)
			: this(new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc))
		{
		}

		public static readonly CoarseDate Null = new CoarseDate { CodedValue = NullValue };

		#region Accessors
		public bool IsNull { get { return CodedValue == NullValue; } }
		public bool HasValue { get { return CodedValue != NullValue; } }

		/// <summary>True for the "never expires" date (year 9999).</summary>
		public bool IsForever
		{
			get { return HasValue && ToDateTime().Year >= ForeverYear; }
		}
		#endregion

		#region Conversion
		/// <summary>The UTC date and time; DateTime.MinValue for the null value.</summary>
		public DateTime ToDateTime()
		{
			if (IsNull)
				return DateTime.MinValue;
			return s_Epoch.AddMinutes(CodedValue - 1.0);
		}

		public DateTime? ToNullableDate()
		{
			if (IsNull)
				return null;
			return ToDateTime();
		}

		/// <summary>Minutes from this date forward to <paramref name="later"/>; 0 when it is not later.</summary>
		public uint FindPositiveMinutesDifference(CoarseDate later)
		{
			return later.CodedValue > CodedValue ? later.CodedValue - CodedValue : 0;
		}
		#endregion

		#region Text
		/// <summary>The day as "yyyy-MM-dd" (the form <see cref="FromText"/> reads); "" for the null value.</summary>
		public string ToDayText()
		{
			if (IsNull)
				return "";
			return ToDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// <summary>Reads "yyyy-MM-dd" (or a date and time in the invariant culture); Null for empty or unreadable text.</summary>
		public static CoarseDate FromText(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return Null;
			DateTime result;
			if (DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result)
				|| DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
			{
				return new CoarseDate(DateTime.SpecifyKind(result, DateTimeKind.Utc));
			}
			return Null;
		}

		/// <summary>"MMM d HHmmZ", for example "Dec 13 1030Z".</summary>
		public override string ToString()
		{
			if (IsNull)
				return "";
			return ToDateTime().ToString("MMM d HHmm", CultureInfo.InvariantCulture) + "Z";
		}

		/// <summary>This date as read after <paramref name="start"/>: only the time ("1400Z") on the same day, otherwise the full <see cref="ToString()"/>.</summary>
		public string GetRelativeDisplayString(CoarseDate start)
		{
			if (IsNull)
				return "";
			DateTime date = ToDateTime();
			if (start.HasValue && start.ToDateTime().Date == date.Date)
				return date.ToString("HHmm", CultureInfo.InvariantCulture) + "Z";
			return ToString();
		}
		#endregion

		public override int GetHashCode()
		{
			return (int)CodedValue;
		}

		public override bool Equals(object obj)
		{
			return obj is CoarseDate && ((CoarseDate)obj).CodedValue == CodedValue;
		}
	}
}
