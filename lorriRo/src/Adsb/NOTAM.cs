using System;
using System.Text;
using static lorriRo.NavDB;

namespace lorriRo.Adsb
{
	/// <summary>
	/// One text or graphical report of a FIS-B text-with-graphic-overlay product (NOTAM, AIRMET,
	/// SIGMET, SUA status) received over the uplink. Reports decoded from one frame are chained by
	/// NextNOTAM; AdsbParser keeps the airport NOTAMs by location, Suas the AIRMET/SIGMET shapes.
	/// </summary>
	public partial class NOTAM
	{
		public ProductId Product;
		/// <summary>The location identifier of the report (an airport or an area).</summary>
		public String4 Location;
		/// <summary>The report number, unique for the location within the report year.</summary>
		public int ReferenceID;
		public int ReportYear;
		/// <summary>False once the sender has cancelled the report.</summary>
		public bool IsActive = true;
		public TextInfo Text = new TextInfo("");
		/// <summary>Where the validity date stamp ("yymmddhhmm-yymmddhhmm") starts in the text, or -1.</summary>
		public int IndexOfDateStamp = -1;
		/// <summary>When the report applies (UTC); null when it gives no time.</summary>
		public DateTime? StartTimeUTC;
		public DateTime? EndTimeUTC;
		/// <summary>The area of a graphical report; null for a text report.</summary>
		public NotamShape Shape;
		/// <summary>The next report decoded from the same frame.</summary>
		public NOTAM NextNOTAM;

		public bool IsTFR => Product == ProductId.NOTAM && Text.StringValue.IndexOf("TFR", StringComparison.Ordinal) >= 0;

		public string AirportCode => Location.StringValue;

		/// <summary>"CANCELLED", "EXPIRED", "PENDING" (starts later) or "ACTIVE".</summary>
		public string ActiveStatus
		{
			get
			{
				if (!IsActive) return "CANCELLED";
				DateTime now = Time.UtcNow;
				if (EndTimeUTC.HasValue && EndTimeUTC.Value < now) return "EXPIRED";
				if (StartTimeUTC.HasValue && StartTimeUTC.Value > now) return "PENDING";
				return "ACTIVE";
			}
		}

		/// <summary>The validity period in local time, e.g. "12/01 06:00 - 12/01 17:59"; shortForm leaves out the dates.</summary>
		public string DateRange(bool shortForm)
		{
			string format = shortForm ? "HH:mm" : "MM/dd HH:mm";
			string start = StartTimeUTC.HasValue ? StartTimeUTC.Value.ToLocalTime().ToString(format) : "Now";
			string end = EndTimeUTC.HasValue ? EndTimeUTC.Value.ToLocalTime().ToString(format) : "Until Further Notice";
			return start + " - " + end;
		}

		public override string ToString()
		{
			return "NOTAM[" + Product + " " + AirportCode + " #" + ReferenceID + ", " + ActiveStatus + "]";
		}

		/// <summary>A 1-4 character identifier packed the way the navigation database packs airport codes.</summary>
		public struct String4
		{
			public uint CodedValue;

			public String4(string text)
			{
				text = (text ?? "").Trim();
				CodedValue = text.Length >= 1 && text.Length <= 4 ? StaticString.ConvertString4ToUint32(text) : 0;
			}

			public string StringValue => CodedValue == 0 ? "" : StaticString.ConvertUint32ToString(CodedValue);

			public override string ToString()
			{
				return StringValue;
			}
		}

		/// <summary>An entry of an airport's NOTAM list.</summary>
		public class REF
		{
			public NOTAM Notam;

			public REF(NOTAM notam)
			{
				Notam = notam;
			}
		}

		/// <summary>The text of a report as received, and as shown to the pilot.</summary>
		public class TextInfo
		{
			public string StringValue { get; }

			public TextInfo(string text)
			{
				StringValue = text ?? "";
			}

			/// <summary>
			/// The text with the validity date stamp on a line of its own, headed by the airport's
			/// name when airport is known.
			/// </summary>
			public string GetDisplayText(Airport.Header airport, int indexOfDateStamp)
			{
				var sb = new StringBuilder();
				if (airport.IsValid)
					sb.AppendLine(airport.AirportCode.StringValue + " - " + airport.AirportName.StringValue);
				if (indexOfDateStamp > 0 && indexOfDateStamp < StringValue.Length)
				{
					sb.AppendLine(StringValue.Substring(0, indexOfDateStamp).TrimEnd());
					sb.Append(StringValue.Substring(indexOfDateStamp).Trim());
				}
				else
				{
					sb.Append(StringValue);
				}
				return sb.ToString();
			}

			public override string ToString()
			{
				return StringValue;
			}
		}
	}
}
