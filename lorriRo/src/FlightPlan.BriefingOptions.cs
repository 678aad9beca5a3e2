using System.Collections.Generic;
using System.Xml.Serialization;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// What a briefing asked of the flight service includes: the route corridor widths (nm), and
		/// which NOTAM categories and optional products. Current holds the options for the next
		/// briefing; a PDF briefing keeps the options it was made with (serialised with the plan).
		/// </summary>
		public class BriefingOptions
		{
			public static BriefingOptions Current = new BriefingOptions();

			/// <summary>Width of the route corridor for weather and NOTAMs, nm.</summary>
			public int Corridor { get; set; } = 50;
			/// <summary>Width of the route corridor for winds aloft, nm.</summary>
			public int WindsAloftCorridor { get; set; } = 200;

			public Flags<eFilters> Filters { get; set; } = new Flags<eFilters>();
			public Flags<eEnrouteNav> EnrouteNav { get; set; } = new Flags<eEnrouteNav>(eEnrouteNav.GetAll());
			public Flags<eFDCNotams> FDCNotams { get; set; } = new Flags<eFDCNotams>(eFDCNotams.GetAll());
			public Flags<eOptionalProducts> OptionalProducts { get; set; } = new Flags<eOptionalProducts>();

			#region Option items
			/// <summary>One option item: Name is what the flight service is sent, DisplayName what the user reads.</summary>
			public abstract class Item
			{
				public readonly string Name;
				public readonly string DisplayName;

				protected Item(string name, string displayName)
				{
					Name = name;
					DisplayName = displayName;
				}

				public override string ToString()
				{
					return Name;
				}
			}

			/// <summary>Filters on the briefing's contents.</summary>
			public class eFilters : Item
			{
				/// <summary>Only the most recent METAR of each station.</summary>
				public static readonly eFilters HISTORICAL_METARS = new eFilters("HISTORICAL_METARS", "Most Recent METARs Only");
				private static readonly List<eFilters> s_All = new List<eFilters> { HISTORICAL_METARS };

				private eFilters(string name, string displayName) : base(name, displayName) { }
				public static IEnumerable<eFilters> GetAll() { return s_All; }
				public static int Count { get { return s_All.Count; } }
			}

			/// <summary>Categories of en-route NOTAMs.</summary>
			public class eEnrouteNav : Item
			{
				private static readonly List<eEnrouteNav> s_All = new List<eEnrouteNav>
				{
					new eEnrouteNav("NAVAID", "Navaids"),
					new eEnrouteNav("COMMUNICATIONS", "Communications"),
					new eEnrouteNav("AIRSPACE", "Airspace"),
					new eEnrouteNav("SPECIAL_USE_AIRSPACE", "Special Use Airspace"),
					new eEnrouteNav("RUNWAY_TAXIWAY_APRON", "Runway/Taxiway/Apron"),
					new eEnrouteNav("OBSTRUCTIONS", "Obstructions"),
					new eEnrouteNav("SERVICES", "Services"),
				};

				private eEnrouteNav(string name, string displayName) : base(name, displayName) { }
				public static IEnumerable<eEnrouteNav> GetAll() { return s_All; }
				public static int Count { get { return s_All.Count; } }
			}

			/// <summary>Categories of FDC NOTAMs.</summary>
			public class eFDCNotams : Item
			{
				private static readonly List<eFDCNotams> s_All = new List<eFDCNotams>
				{
					new eFDCNotams("TFR", "Temporary Flight Restrictions"),
					new eFDCNotams("GPS", "GPS Outages"),
					new eFDCNotams("INSTRUMENT_PROCEDURES", "Instrument Procedures"),
					new eFDCNotams("CHART_AMENDMENTS", "Chart Amendments"),
					new eFDCNotams("SPECIAL_NOTICES", "Special Notices"),
				};

				private eFDCNotams(string name, string displayName) : base(name, displayName) { }
				public static IEnumerable<eFDCNotams> GetAll() { return s_All; }
				public static int Count { get { return s_All.Count; } }
			}

			/// <summary>Products a briefing leaves out unless asked.</summary>
			public class eOptionalProducts : Item
			{
				private static readonly List<eOptionalProducts> s_All = new List<eOptionalProducts>
				{
					new eOptionalProducts("ENROUTE_METARS", "En-route METARs"),
					new eOptionalProducts("ENROUTE_TAFS", "En-route TAFs"),
					new eOptionalProducts("ENROUTE_PIREPS", "En-route PIREPs"),
					new eOptionalProducts("CONVECTIVE_OUTLOOK", "Convective Outlook"),
				};

				private eOptionalProducts(string name, string displayName) : base(name, displayName) { }
				public static IEnumerable<eOptionalProducts> GetAll() { return s_All; }
				public static int Count { get { return s_All.Count; } }
			}

			/// <summary>
			/// The items of one kind that are switched on, kept by name (so it serialises as a
			/// list of names).
			/// </summary>
			public class Flags<T> where T : Item
			{
				[XmlElement("On")]
				public List<string> Names { get; set; } = new List<string>();

				public Flags() { }

				public Flags(IEnumerable<T> items)
				{
					foreach (T item in items)
						Names.Add(item.Name);
				}

				public bool HasFlag(T item)
				{
					return Names.Contains(item.Name);
				}

				public void SetFlag(T item, bool isOn)
				{
					Names.RemoveAll(n => n == item.Name);
					if (isOn)
						Names.Add(item.Name);
				}
			}
			#endregion
		}
	}
}
