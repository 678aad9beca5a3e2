namespace lorriRo.SerialDevices
{
	/// <summary>
	/// NMEA 0183 sentences the program can send. The names are the sentence tags: they are parsed
	/// from incoming sentences and from the selection form's check-box captions (ignoring case).
	/// </summary>
	public enum NmeaSentenceType
	{
		_None,
		GPRMC,
		GPGGA,
		GPGSA,
		GPGSV,
		GPGLL,
		GPVTG,
		GPRMB,
		GPBOD,
		GPAPB,
		GPXTE,
		GPBWC,
		GPRTE,
		GPWPL,
		PGRMZ,
		PGRME,
		PGRMM,
	}
}
