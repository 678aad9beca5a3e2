namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// How far a flight plan differs from a filed one, from identical to unrelated. Larger is
		/// more different; the number in a name is its step. DepartureTime and DepartureTime_Speed
		/// are the steps from which the departure time, and then also the speed, may differ.
		/// </summary>
		public enum FFPCompatibility
		{
			ExactMatch = 0,
			Same = ExactMatch,
			Same_0_AllDetailsAsFiled = ExactMatch,
			Similar_1_DiffTimeSmall = 1,
			Similar_2_DiffTimeTooBig = 2,
			Similar_2_DiffDestination = 3,
			Similar_3_DiffSpeedSmall = 4,
			DepartureTime = Similar_3_DiffSpeedSmall,
			Similar_4_DiffSpeedTooBig = 5,
			Similar_4_DifferentTime = 6,
			Similar_4_DiffTimeLarge = Similar_4_DifferentTime,
			Similar_5_DiffRoute = 7,
			DepartureTime_Speed = Similar_5_DiffRoute,
			Similar_6_DiffIFR = 8,
			TooDifferent = 9,
		}
	}
}
