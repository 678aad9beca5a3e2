using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// A weather briefing in text form: the sections the flight service returned, kept with the
		/// filed plan (serialised with it).
		/// </summary>
		public class Briefing : IBriefing
		{
			/// <summary>Hours after which a briefing no longer counts as valid.</summary>
			public static double ValidHours = 2;

			public DateTime TimeStampUTC { get; set; }
			public FiledData Basis { get; set; }
			[XmlArrayItem("Section")]
			public List<Section> Sections { get; set; } = new List<Section>();

			[XmlIgnore]
			public bool IsPDF { get { return false; } }

			public class Section
			{
				public string Caption { get; set; }
				public string Text { get; set; }

				public override string ToString()
				{
					return Caption;
				}
			}

			public TimeSpan GetAge()
			{
				return Time.UtcNow - TimeStampUTC;
			}

			/// <summary>
			/// Valid while younger than ValidHours and made for a plan similar enough to this one.
			/// </summary>
			public bool IsValid(FiledPlan ffp)
			{
				return Basis != null && GetAge().TotalHours < ValidHours && ffp.CheckBriefingSimilarity(Basis);
			}
		}
	}
}
