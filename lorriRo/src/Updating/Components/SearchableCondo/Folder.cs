using lorriRo.Database;

namespace lorriRo.Updating.Components.SearchableCondo
{
	/// <summary>
	/// The folder of an airport-based group. A sub-folder holds one state's airports and is named after it (e.g. "WA/"), so all its components belong to that state; the main folder belongs to none.
	/// </summary>
	public class Folder : ComponentFolder_Normal<Component>
	{
		private readonly StateCodes _stateMemberships = StateCodes.Null;

		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
			string stateID = Path.TrimEnd('/');
			if (stateID.Length > 0)
			{
				StateCode state = StateCode.Get(stateID);
				if (state.Index > 0)
					_stateMemberships = StateCodes.CreateSingular((byte)state.Index);
			}
		}

		public override ComponentType ComponentType { get { return ComponentType.SearchableCondo; } }
		public override StateCodes StateMemberships { get { return _stateMemberships; } }
	}
}
