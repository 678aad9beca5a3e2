// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
namespace Plugin.InAppBilling
{
	/// <summary>State of a store purchase.</summary>
	public enum PurchaseState
	{
		Purchased,
		Canceled,
		Purchasing,
		Failed,
		Restored,
		Deferred,
		PaymentPending,
		Unknown,
	}
}
