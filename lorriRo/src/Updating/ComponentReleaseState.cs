namespace lorriRo.Updating
{
	/// <summary>
	/// Where a component stands in the release a manifest describes. The values index
	/// Manifest.ReleaseStateCodes ('=', '-', '!', '+').
	/// </summary>
	public enum ComponentReleaseState : byte
	{
		/// <summary>Unchanged from the current release.</summary>
		CurrentReleaseMax = 0,
		/// <summary>No longer part of the release.</summary>
		Removed = 1,
		/// <summary>Part of the next (preview) release only.</summary>
		Hidden4Live = 2,
		/// <summary>New or changed in this release.</summary>
		Changed = 3,
	}
}
