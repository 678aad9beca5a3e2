namespace lorriRo
{
	/// <summary>
	/// The kinds of airspace the route and the alerts tell apart. The order matters: the alerts keep
	/// a table indexed by the value (so every value is below 9), and the vertical profile treats the
	/// values up to <see cref="Alert"/> as the class B/C/D group and the larger ones as special use
	/// airspace. The names are stored in the settings.
	/// </summary>
	public enum AirspaceType
	{
		ClassB = 0,
		ClassC = 1,
		ClassD = 2,
		/// <summary> The last value of the class B/C/D group. </summary>
		Alert = ClassD,
		Restricted = 3,
		MOA = 4,
		TFR = 5,
		TFRStadium = 6,
		OtherSUA = 7,
		AirSigmet = 8,
	}
}
