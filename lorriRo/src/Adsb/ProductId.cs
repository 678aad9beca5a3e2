namespace lorriRo.Adsb
{
	/// <summary>
	/// FIS-B product identifiers carried in the header of a UAT information frame (the APDU
	/// product ID of the FIS-B standard). _ERROR marks a frame whose ID could not be read.
	/// </summary>
	public enum ProductId
	{
		_ERROR = -1,
		/// <summary>NOTAMs, including TFRs.</summary>
		NOTAM = 8,
		AIRMET = 11,
		SIGMET = 12,
		/// <summary>Special use airspace status.</summary>
		SUA = 13,
		/// <summary>Regional NEXRAD composite reflectivity.</summary>
		Nexrad = 63,
		/// <summary>CONUS NEXRAD composite reflectivity.</summary>
		NexradConus = 64,
		Lightning = 103,
		/// <summary>Generic text products (METAR, TAF, winds aloft, PIREP) in DLAC encoding.</summary>
		Dlac = 413,
	}
}
