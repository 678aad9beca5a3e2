namespace lorriRo.Updating
{
	/// <summary>
	/// Bounds on Manifest.LocalityMode. Localities up to AlwaysRequired (global and regional data)
	/// belong to every state, so a device always needs them.
	/// </summary>
	public static class ComponentLocality
	{
		public const Manifest.LocalityMode AlwaysRequired = Manifest.LocalityMode.Regional;
	}
}
