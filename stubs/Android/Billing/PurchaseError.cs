// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
namespace Plugin.InAppBilling
{
	/// <summary>Why a store request failed.</summary>
	public enum PurchaseError
	{
		BillingUnavailable,
		DeveloperError,
		ItemUnavailable,
		GeneralError,
		UserCancelled,
		AppStoreUnavailable,
		PaymentNotAllowed,
		PaymentInvalid,
		InvalidProduct,
		ProductRequestFailed,
		RestoreFailed,
		AlreadyOwned,
		NotOwned,
		ServiceUnavailable,
		ServiceDisconnected,
		ServiceTimeout,
	}
}
