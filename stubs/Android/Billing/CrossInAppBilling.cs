// Stand-in for the Plugin.InAppBilling package (the app-store billing service), which is not served.
// This store can take no payment: it lists the products asked for, holds no purchases, and refuses
// every purchase with PaymentNotAllowed, so the program stays unpaid. Only a test may put another
// IInAppBilling in its place (CrossInAppBilling.Current = ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	/// <summary>Access to the billing service of this device.</summary>
	public static class CrossInAppBilling
	{
		private static IInAppBilling s_current;

		public static bool IsSupported { get { return true; } }

		public static IInAppBilling Current
		{
			get { return s_current ?? (s_current = new UnpaidStore()); }
			set { s_current = value; }
		}

		/// <summary>A store on which nothing has been, or can be, paid for.</summary>
		private sealed class UnpaidStore : IInAppBilling
		{
			private readonly List<InAppBillingPurchase> _purchases = new List<InAppBillingPurchase>();
			private bool _isConnected;

			public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
			{
				_isConnected = true;
				return Task.FromResult(true);
			}

			public Task DisconnectAsync()
			{
				_isConnected = false;
				return Task.CompletedTask;
			}

			public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
			{
				_EnsureConnected();
				IEnumerable<InAppBillingProduct> products = (productIds ?? new string[0])
					.Select(id => new InAppBillingProduct { ProductId = id, Name = id }).ToList();
				return Task.FromResult(products);
			}

			public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
			{
				_EnsureConnected();
				IEnumerable<InAppBillingPurchase> purchases = _purchases.ToList();
				return Task.FromResult(purchases);
			}

			public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
			{
				_EnsureConnected();
				throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed, "No payment can be made on this device.");
			}

			public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
			{
				_EnsureConnected();
				IEnumerable<(string Id, bool Success)> result = (transactionIdentifier ?? new string[0])
					.Select(id => (id, _purchases.Any(p => p.PurchaseToken == id))).ToList();
				return Task.FromResult(result);
			}

			public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier)
			{
				_EnsureConnected();
				int removed = _purchases.RemoveAll(p => p.ProductId == productId && p.PurchaseToken == transactionIdentifier);
				if (removed == 0)
					throw new InAppBillingPurchaseException(PurchaseError.NotOwned, "The purchase is not owned.");
				return Task.FromResult(true);
			}

			public void Dispose()
			{
				_isConnected = false;
			}

			private void _EnsureConnected()
			{
				if (!_isConnected)
					throw new InAppBillingPurchaseException(PurchaseError.ServiceDisconnected, "The billing service is not connected.");
			}
		}
	}
}
