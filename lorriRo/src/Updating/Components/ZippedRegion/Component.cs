namespace lorriRo.Updating.Components.ZippedRegion
{
	/// <summary>
	/// A zipped regional component (a weather zip). Its single file is the zip.
	/// </summary>
	public class Component : ComponentBase
	{
		public override ComponentType ComponentType { get { return ComponentType.ZippedRegion; } }
		protected override bool IsZipped { get { return true; } }

		/// <summary>The zip file of this component.</summary>
		public ComponentFile File
		{
			get { return Files.Count > 0 ? Files[0] : null; }
			set
			{
				Files.Clear();
				if (value != null)
					Files.Add(value);
			}
		}
	}
}
