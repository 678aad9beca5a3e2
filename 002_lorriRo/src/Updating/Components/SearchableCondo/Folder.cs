using System.Collections.Generic;

using lorriRo.Database;

namespace lorriRo.Updating.Components.SearchableCondo
{
	/// <summary>
	/// The folder of an airport-based group. A sub-folder holds one state's airports and is named after it (e.g. "WA/"), so all its components belong to that state; the main folder belongs to none.
	/// Selection is kept by the folder: a component is selected until it is set otherwise; the
	/// null component stands for the whole folder.
	/// </summary>
	public class Folder : ComponentFolder_Normal<Component>
	{
		private bool _isFolderSelected = true;
		private readonly HashSet<string> _unselected = new HashSet<string>();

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
		protected override bool HasStructComponents { get { return false; } }

		public override StateCodes StateMemberships
		{
			get { return _stateMemberships; }
		}

		public override StateCodes GetStateMemberships(IComponent c)
		{
			return StateMemberships;
		}

		public override bool GetIsSelected(IComponent c)
		{
			if (c == null)
				return _isFolderSelected;
			return _isFolderSelected && !_unselected.Contains(c.Name);
		}

		public override void SetIsSelected(IComponent c, bool isSelected)
		{
			if (c == null)
				_isFolderSelected = isSelected;
			else if (isSelected)
				_unselected.Remove(c.Name);
			else
				_unselected.Add(c.Name);
		}

		public override IEnumerable<ComponentFile> GetFiles(IComponent c)
		{
			var component = c as Component;
			return component != null ? component.Files : new List<ComponentFile>();
		}
	}
}
