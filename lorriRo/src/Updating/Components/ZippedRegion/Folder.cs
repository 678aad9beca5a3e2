namespace lorriRo.Updating.Components.ZippedRegion
{
	/// <summary>
	/// The folder of zipped regional data (weather zips).
	/// </summary>
	public class Folder : ComponentFolder_Zipped<Component>
	{
		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
		}

		public override ComponentType ComponentType { get { return ComponentType.ZippedRegion; } }
	}
}
