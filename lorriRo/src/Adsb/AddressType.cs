namespace lorriRo.Adsb
{
	/// <summary>
	/// Kind of participant address in a traffic report (the GDL 90 address-type nibble, values 0-15),
	/// kept in the top byte of TrafficReportIdentifier.
	/// </summary>
	public enum AddressType : byte
	{
		AdsbWithIcaoAddress = 0,
		AdsbWithSelfAssignedAddress = 1,
		TisbWithIcaoAddress = 2,
		TisbWithTrackFileId = 3,
		SurfaceVehicle = 4,
		GroundStationBeacon = 5,
		/// <summary>Not a GDL 90 value: traffic decoded from a raw 1090 MHz extended squitter.</summary>
		ExtendedSquitterMessage = 6,
		/// <summary>Reserved on the wire; the demo traffic uses it so it never collides with real traffic.</summary>
		Reserved14 = 14,
	}
}
