using System.Collections.Generic;

using lorriRo.Database;

namespace lorriRo.Updating.Components.ZippedRegion
{
	/// <summary>
	/// The folder of zipped regional data (weather zips).
	/// Selection is kept by the folder: a component is selected until it is set otherwise; the
	/// null component stands for the whole folder.
	/// </summary>
	public class Folder : ComponentFolder_Zipped<Component>
	{
		private bool _isFolderSelected = true;
		private readonly HashSet<string> _unselected = new HashSet<string>();

		public Folder(string path, ComponentGroup group)
			: base(path, group)
		{
		}

		public override ComponentType ComponentType { get { return ComponentType.ZippedRegion; } }
		protected override bool HasStructComponents { get { return false; } }

		public override StateCodes StateMemberships
		{
			get { return StateCodes.Null; }
		}

		public override StateCodes GetStateMemberships(IComponent c)
		{
			return StateCodes.Null;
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
