// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	/// <summary>Checks the store's signature of a purchase.</summary>
	public interface IInAppBillingVerifyPurchase
	{
		Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
	}
}
