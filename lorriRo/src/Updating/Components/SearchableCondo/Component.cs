namespace lorriRo.Updating.Components.SearchableCondo
{
	/// <summary>
	/// An airport-based data component (one airport's file).
	/// </summary>
	public class Component : ComponentBase
	{
		public override ComponentType ComponentType { get { return ComponentType.SearchableCondo; } }
	}
}
