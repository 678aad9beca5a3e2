namespace lorriRo.Updating.Components.Regional
{
	/// <summary>
	/// A regional data component, the same for every state.
	/// </summary>
	public class Component : ComponentBase
	{
		public override ComponentType ComponentType { get { return ComponentType.Regional; } }
	}
}
