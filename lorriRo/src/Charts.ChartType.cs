namespace lorriRo
	{
	public partial class Charts
		{
		/// <summary>
		/// The official chart types.
		/// </summary>
		public enum Type : byte
			{
			/// <summary>
			/// AIRPORT DIAGRAM (A_XXXXX)
			/// </summary>
			Diagram,

			/// <summary>
			/// STANDARD TERMINAL ARRIVAL (STARS)
			/// </summary>
			STAR,

			/// <summary>
			/// INSTRUMENT APPROACH PROCEDURES and STANDARD INSTRUMENT APPROACH PROCEDURES
			/// </summary>
			Approach,

			/// <summary>
			/// DEPARTURE PROCEDURES
			/// </summary>
			Departure,

			/// <summary>
			/// TAKEOFF MINIMUMS (no longer updated since Feb 2012)
			/// </summary>
			Minimums,

			/// <summary>
			/// HOTSPOT- DIAGRAM (XXXX_H.png)
			/// </summary>
			Hotspot,

			/// <summary>
			/// Legend (XXXX_L.png)
			/// </summary>
			Legend,

			/// <summary>
			/// Sketch (XXXX.png)
			/// </summary>
			Sketch,

			/// <summary>
			/// ?unsure?
			/// </summary>
			Unknown,
			}
		}
	}
