// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
namespace Plugin.InAppBilling
{
	/// <summary>A product the store sells.</summary>
	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
	}
}
