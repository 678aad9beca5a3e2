namespace lorriRo.Core.Droid.Net8 {
	/// <summary>
	///  Fake class to make Resource.Designer.cs file happy.
	/// </summary>
	public class Resource : _Microsoft.Android.Resource.Designer.Resource {
		public Resource() {
		}
	}
}
