using lorriRo.Database;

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
		protected override bool HasStructComponents { get { return false; } }
		public override StateCodes StateMemberships { get { return StateCodes.Null; } }
		public override StateCodes GetStateMemberships(IComponent c) { return StateCodes.Null; }
	}
}
