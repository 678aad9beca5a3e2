// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
using System;

namespace Plugin.InAppBilling
{
	/// <summary>A purchase the store holds for the user.</summary>
	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public string ProductId { get; set; }
		public string PurchaseToken { get; set; }
		public PurchaseState State { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public bool? IsAcknowledged { get; set; }
		/// <summary>The purchase as the store signed it (JSON).</summary>
		public string OriginalJson { get; set; }
		public string Signature { get; set; }
	}
}
