namespace lorriRo
{
	/// <summary>
	/// Named bounds of FlightPhase ranges.
	/// </summary>
	public static class FlightPhases
	{
		/// <summary>The lowest airborne phase: a phase at or above it is in flight.</summary>
		public const FlightPhase InFlight_LowAlt = FlightPhase.Cruise;
	}
}
