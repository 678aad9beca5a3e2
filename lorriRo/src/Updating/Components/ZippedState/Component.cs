using lorriRo.Database;

namespace lorriRo.Updating.Components.ZippedState
{
	/// <summary>
	/// A state's zipped data (state airspace): the component is named after its state, its zip unpacks into a folder of that name.
	/// </summary>
	public class Component : ComponentBase
	{
		public override ComponentType ComponentType { get { return ComponentType.ZippedState; } }
		protected override bool IsZipped { get { return true; } }

		/// <summary>The state this component belongs to, from its name.</summary>
		public StateCodes StateMemberships
		{
			get
			{
				StateCode state = StateCode.Get(Name ?? "");
				return state.Index > 0 ? StateCodes.CreateSingular((byte)state.Index) : StateCodes.Null;
			}
		}
	}
}
