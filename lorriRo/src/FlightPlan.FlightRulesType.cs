namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>The flight rules a plan is filed under.</summary>
		public enum FlightRulesType
		{
			VFR = 0,
			IFR,
		}
	}
}
