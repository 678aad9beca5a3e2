namespace lorriRo
{
	partial class AircraftProfile
	{
		/// <summary>
		/// Fuel type the aircraft uses
		/// </summary>
		public enum FuelTypeOption
		{
			Default_100LL = 0,
			JetA,
			Any,
		}

		// ensure that these are in the same order as the enum
		public static string[] AircraftClassNames = new string[]	{ "Helicopter", "Gyro", "Fixed-Wing", "_Unspecified" };
		/// <summary>
		/// Helicopter must stay 0, since Class tests `&lt;= 0` for helo, and order must match
		/// AircraftClassNames.
		/// </summary>
		public enum AircraftClass : byte {
			Helicopter,
			Gyro,
			FixedWing,
			_UNKNOWN,
		}
	}
}
