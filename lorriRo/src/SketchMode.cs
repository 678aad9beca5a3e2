namespace lorriRo
{
	/// <summary>
	/// Where a sketch is drawn. SketchModeManager keeps pen settings per mode in arrays of 4,
	/// indexed by the values 0 to 3.
	/// </summary>
	public enum SketchMode
	{
		Off = 0,
		Map = 1,
		SketchPad = 2,
		PlateDiagram = 3,

		/// <summary>A sketch entry read back from the history list, not yet loaded.</summary>
		FromDb = 4,

		/// <summary>No sketch mode is on.</summary>
		NotEnabled = Off,
	}
}
