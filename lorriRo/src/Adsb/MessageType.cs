namespace lorriRo.Adsb
{
	/// <summary>
	/// Message ID: the first byte of every frame a receiver sends (after unescaping). The standard
	/// GDL 90 IDs come first; the others are the device-specific messages the receivers this
	/// program talks to add to the same stream.
	/// </summary>
	public enum MessageType : byte
	{
		Heartbeat = 0x00,
		UplinkData = 0x07,
		HeightAboveTerrain = 0x09,
		OwnshipReport = 0x0A,
		OwnshipGeometricAltitude = 0x0B,
		TrafficReport = 0x14,

		/// <summary>A raw 1090 MHz extended squitter: the ID byte, then the 14 squitter bytes.</summary>
		ExtendedSquitterMessage = 0x1F,

		/// <summary>AHRS data of the Levil family of devices ('L').</summary>
		iLEVILData = 0x4C,
		/// <summary>Levil AHRS data relayed by a SkyRadar receiver.</summary>
		LEVILdataViaSkyradar = 0x4D,
		/// <summary>Device status ('S'; byte 1 is 'X' for a Stratux).</summary>
		StratuxStatus = 0x53,
		/// <summary>Device status of a Stratus receiver; a 12-byte one with byte 1 = 1 carries AHRS.
		/// 39-byte ones with byte 1 = 0 are the device identification the same ID also carries.</summary>
		StatusMessage = 0x65,
		Stratus3Status = 0x5A,
		ClarityAHRS = 0x6C,
		ClarityStatus = 0x6D,
		NavWorxStatus = 0x6E,
		PathfinderStatus = 0x70,
		DualXGPS190AHRS = 0x78,
		SkyGuardTWX = 0x99,
		SkyGuardTWXACK = 0x9A,
	}
}
