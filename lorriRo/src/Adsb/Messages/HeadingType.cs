namespace lorriRo.Adsb.Messages
{
	/// <summary>
	/// What the direction in an ownship or traffic report is: the two "tt" bits of the report
	/// (track/heading type), as the receiver sends them.
	/// </summary>
	public enum HeadingType : byte
	{
		/// <summary>No valid track or heading.</summary>
		NotValid = 0,
		/// <summary>True track angle (over the ground).</summary>
		TrueTrack = 1,
		/// <summary>Magnetic heading.</summary>
		MagneticHeading = 2,
		/// <summary>True heading.</summary>
		TrueHeading = 3,
	}
}
