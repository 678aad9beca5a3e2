namespace lorriRo
{
	/// <summary>
	/// Kind of a navaid, parsed from the FAA type text by NavaidInfo.ParseNavaidTypeCode. Stored as
	/// one byte in the navaid sector tree. VOR through VORTAC stay contiguous: IsVor tests that range.
	/// </summary>
	public enum NavaidType : byte
	{
		VOR = 0,
		VORDME = 1,
		VORTAC = 2,
		VOT = 3,
		NDB = 4,
		FIX = 5,
		CustomLocation = 6,
		_Undefined_ = 7,
	}
}
