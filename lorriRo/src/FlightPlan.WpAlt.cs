namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// A waypoint and the altitude it was expected at, kept while planner insertions are removed
		/// so that the altitude can be set again afterwards.
		/// </summary>
		public class WpAlt
		{
			public Waypoint WP;
			public Altitude Alt;
		}
	}
}
