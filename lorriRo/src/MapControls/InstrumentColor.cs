namespace lorriRo.MapControls
{
	/// <summary>
	/// Frame colour of an instrument; the name picks the frame image ("instrBox_Green.png" ...).
	/// The colour button steps through the values in order and wraps from White (last) back to
	/// Auto (first), and InstrumentControl's text colour tables are indexed by the value.
	/// </summary>
	public enum InstrumentColor
	{
		Auto,
		Green,
		Yellow,
		DarkGreen,
		White,
	}
}
