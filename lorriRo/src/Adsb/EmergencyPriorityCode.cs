namespace lorriRo.Adsb
{
	/// <summary>
	/// Emergency/priority status of a traffic report (GDL 90 traffic report, top nibble of byte 27).
	/// </summary>
	public enum EmergencyPriorityCode : byte
	{
		NoEmergency = 0,
		GeneralEmergency = 1,
		MedicalEmergency = 2,
		MinimumFuel = 3,
		NoCommunication = 4,
		UnlawfulInterference = 5,
		DownedAircraft = 6,
	}
}
