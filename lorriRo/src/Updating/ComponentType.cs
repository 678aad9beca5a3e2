namespace lorriRo.Updating
{
	/// <summary>
	/// How the components of a group are stored, from the group's locality (ComponentGroup).
	/// Types before StateAirspace keep every file of a component side by side, so a component
	/// counts as installed only when all its files are there.
	/// </summary>
	public enum ComponentType
	{
		_None = 0,
		/// <summary>Mapped data (chart tiles), a set of files per chart, mapped to states.</summary>
		BinCondo,
		/// <summary>Regional data, the same for every state.</summary>
		Regional,
		/// <summary>Zipped regional data (weather), one zip per component.</summary>
		ZippedRegion,
		/// <summary>State airspace: one zip per state, unpacked into a folder per state.</summary>
		StateAirspace,
		ZippedState = StateAirspace,
		/// <summary>Airport-based data, one file per airport, in one sub-folder per state.</summary>
		SearchableCondo,
	}
}
