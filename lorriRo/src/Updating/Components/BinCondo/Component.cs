using lorriRo.Database;

namespace lorriRo.Updating.Components.BinCondo
{
	/// <summary>
	/// A mapped data component (a chart and its tiles). Its states come from the state mappings (Manifest.ApplyStateMappings).
	/// </summary>
	public class Component : ComponentBase
	{
		public override ComponentType ComponentType { get { return ComponentType.BinCondo; } }

		/// <summary>The states this chart covers; set from the state mappings.</summary>
		public StateCodes StateMemberships { get; set; }
	}
}
