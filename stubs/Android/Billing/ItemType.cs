// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
namespace Plugin.InAppBilling
{
	/// <summary>Kind of store item.</summary>
	public enum ItemType
	{
		InAppPurchase,
		InAppPurchaseConsumable,
		Subscription,
	}
}
