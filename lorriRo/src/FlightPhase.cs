namespace lorriRo
{
	/// <summary>
	/// Phase of flight found by FlightPhaseManager. The byte order is relied on: None and Unknown
	/// sort below OnGround (value 2), every airborne phase sorts above it, the takeoff phases lie
	/// between Takeoff_Low and Takeoff_Aligned, the landing phases between Landing_Low and
	/// Landing_Aligned, and the low-sink terrain limits cover Cruise up to Takeoff_Low.
	/// </summary>
	public enum FlightPhase : byte
	{
		None = 0,
		Unknown = 1,
		OnGround = 2,
		Cruise = 3,
		Landing_Low = 4,
		Landing_High = 5,
		Landing_Aligned = 6,
		Takeoff_Low = 7,
		Takeoff_High = 8,
		Takeoff_Aligned = 9,

		// The ground phases are not told apart; these names are all OnGround, so "<= Taxi" and
		// "> TaxiToRunway" read as "on the ground" and "in the air".
		AtBlocks = OnGround,
		StartingEngines = OnGround,
		Preflight = OnGround,
		Taxi = OnGround,
		Taxiing = OnGround,
		TaxiToRunway = OnGround,
		TaxiIn = OnGround,
		Takeoff = OnGround,
		Ascend2000 = OnGround,
	}
}
