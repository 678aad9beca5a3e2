namespace lorriRo
{
	/// <summary>
	/// Local state of a data component. Everything before Current needs a download
	/// (Manifest.NeedsUpdate). The values index StateManifest's status map: 0-3 map to "update
	/// mandatory", 4 to "update available", 5 and later to "current".
	/// </summary>
	public enum ComponentStatus
	{
		NotInstalled = 0,
		/// <summary>Installed, but older than the manifest's version.</summary>
		Expired = 4,
		Current = 5,
		/// <summary>Not part of the release this device follows.</summary>
		NotNeeded = 6,
		/// <summary>Listed by the manifest without data (negative size).</summary>
		DoesNotExist = 7,
	}
}
