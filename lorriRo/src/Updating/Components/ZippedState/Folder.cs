using lorriRo.Database;

namespace lorriRo.Updating.Components.ZippedState
{
	/// <summary>
	/// The folder of state-zipped data (state airspace): one component per state.
	/// </summary>
	public class Folder : ComponentFolder_Zipped<Component>
	{
		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
		}

		public override ComponentType ComponentType { get { return ComponentType.ZippedState; } }

		public override StateCodes GetStateMemberships(IComponent c)
		{
			var component = c as Component;
			return component != null ? component.StateMemberships : StateCodes.Null;
		}
	}
}
