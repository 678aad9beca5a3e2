// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
using System;

namespace Plugin.InAppBilling
{
	/// <summary>A store request that failed, with the reason.</summary>
	public class InAppBillingPurchaseException : Exception
	{
		public PurchaseError PurchaseError { get; }

		public InAppBillingPurchaseException(PurchaseError error, string message)
			: base(message)
		{
			PurchaseError = error;
		}

		public InAppBillingPurchaseException(PurchaseError error)
			: this(error, error.ToString())
		{
		}
	}
}
