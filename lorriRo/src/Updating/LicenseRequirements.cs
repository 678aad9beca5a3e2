namespace lorriRo.Updating
{
	/// <summary>
	/// The licence a data component group needs before it may be downloaded.
	/// </summary>
	public enum LicenseRequirements
	{
		_None = 0,
		IFR = 1,
	}
}
