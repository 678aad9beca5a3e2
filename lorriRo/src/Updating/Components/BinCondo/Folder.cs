using lorriRo.Database;

namespace lorriRo.Updating.Components.BinCondo
{
	/// <summary>
	/// The folder of a mapped (chart) group. Each chart belongs to the states the state mappings give it.
	/// </summary>
	public class Folder : ComponentFolder_Normal<Component>
	{
		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
		}

		public override ComponentType ComponentType { get { return ComponentType.BinCondo; } }

		public override StateCodes GetStateMemberships(IComponent c)
		{
			var component = c as Component;
			return component != null ? component.StateMemberships : StateCodes.Null;
		}
	}
}
