namespace lorriRo.Adsb
{
	/// <summary>
	/// Frame type of an information frame in a FIS-B uplink (low 4 bits of the frame's second
	/// byte). Type 0 frames carry an APDU of a text or graphical weather product.
	/// </summary>
	public enum FrameType : byte
	{
		TextGraphical = 0,
	}
}
