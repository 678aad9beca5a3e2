namespace lorriRo.Updating.Components.Regional
{
	/// <summary>
	/// The folder of a regional group, whose data belongs to every state.
	/// </summary>
	public class Folder : ComponentFolder_Normal<Component>
	{
		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
		}

		public override ComponentType ComponentType { get { return ComponentType.Regional; } }
	}
}
