namespace lorriRo
{
	/// <summary>
	/// Which NMEA sentences a port gets: none, the normal set, the extended (navigation) set, or the
	/// port's own list of custom sentence types.
	/// </summary>
	public enum NmeaOutputMode
	{
		Off,
		Normal,
		Extended,
		Custom,
	}
}
