using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using System.Text;
using Android.Util;
using Java.Security;

namespace lorriRo.Licensing
{
    class InAppPurchaseManager : IInAppBillingVerifyPurchase
    {
        AppStore _appStore;
        List<InAppBillingProduct> _products;
        IInAppBilling _serviceConnection;

        public string PurchaseError = null;

        /// <summary>
        /// Static and shared by all instances; it reflects whichever query finished last.
        /// </summary>
        public static bool WasLastQuerySuccessful = false;

        /// <summary>
        /// Never assigned, so the enum's default value is used for every store call.
        /// </summary>
        static ItemType s_PurchaseType;

        public InAppPurchaseManager(AppStore appStore)
        {
            _appStore = appStore;
        }

        public void Dispose()
        {
            if (_serviceConnection != null)
            {
                // DisconnectAsync is not awaited; the try only catches exceptions thrown
                // synchronously, and Dispose runs straight after.
                try
                {
                    _serviceConnection.DisconnectAsync();
                }
                catch { }
                _serviceConnection.Dispose();
                // Cleared so a second Dispose call does nothing.
                _serviceConnection = null;
            }
        }

        public async Task<AppStore.PurchaseData> PurchaseItem(PurchaseOption option)
        {
            InAppBillingPurchase purchase = null;
            // Cleared per call so an earlier attempt's error does not mark this purchase as
            // failed.
            PurchaseError = null;

            try
            {
                string purchaseCode = option.PurchaseCode;
                PurchaseLog.Info("Retrieved Purchase Code: '{0}', {1}", purchaseCode, option);

                InAppBillingProduct product = null;
                // Throws if LoadStore has not set _products; that exception is caught below and
                // reported as a failure message.
                foreach (var prod in _products)
                {
                    if (prod != null && prod.ProductId == purchaseCode)
                    {
                        product = prod;
                        break;
                    }
                }

                if (product != null)
                {
                    PurchaseLog.Info("InAppBillingWrapper() - PurchaseItem() - Buying product.");
                    purchase = await _PurchaseItem(purchaseCode, s_PurchaseType);

                    // A non-null purchase can still come with a PurchaseError, because
                    // AppendFailureMessage may have been called during this attempt; both cases
                    // are logged as an issue.
                    if (purchase == null || !string.IsNullOrEmpty(PurchaseError))
                    {
                        PurchaseLog.Warn("PurchaseItem() - issue: {0}, {1}", purchaseCode, PurchaseError);
                    }
                    else
                    {
                        PurchaseLog.Info("PurchaseItem() - completed: {0}", purchaseCode);
                    }
                }
                else
                {
                    AppendFailureMessage("Product was not found in the online store.");
                    PurchaseLog.Error("PurchaseItem() - failed, no such ProductID found: Cnt={0}, {1}", _products.Count, purchaseCode);
                    purchase = null;
                }
            }
            catch (InAppBillingPurchaseException pEx)
            {
                string msg = _GetPurchasErrorMsg(pEx);
                AppendFailureMessage(msg);
            }
            catch (Exception exc)
            {
                AppendFailureMessage(exc.Message);
                string msg = exc.ToString();
                PurchaseLog.Error("PurchaseItem() - failed: {0}", msg);
            }

            // A null purchase returns null even when an error was recorded; callers read the
            // message from the store object instead.
            if (purchase == null)
                return null;

            // we additionally need an appstore purchase object for the called
            var appStorePurchase = CreatePurchaseData(purchase);

            // if we had a failure or issue store the Purchase error in the purchase
            // so we can express it to the user
            if (PurchaseError != null)
                appStorePurchase.FailureMessage = PurchaseError;

            return appStorePurchase;
        }

        public AppStore.PurchaseData CreatePurchaseData(InAppBillingPurchase p)
        {
            var state = _ConvertPaymentState(p.State);
            // A null IsAcknowledged counts as not acknowledged.
            var acknowledged = p.IsAcknowledged.HasValue && p.IsAcknowledged.Value;
            return AppStore.PurchaseData.CreateFromData(
                state,
                acknowledged,
                p.ProductId,
                p.TransactionDateUtc,
                p.Id,
                p.PurchaseToken);
        }

#pragma warning disable
        internal static class BillingSecurity
        {
            private const string KeyFactoryAlgorithm = "RSA";
            private const string SignatureAlgorithm = "SHA1withRSA";

            /// <summary>
            /// Verifies that the data was signed with the given signature, and returns
            /// whether the purchase is valid. The data is in JSON format and signed
            /// with a private key.
            /// @param base64PublicKey the base64-encoded public key to use for verifying.
            /// @param signedData the signed JSON string (signed, not encrypted)
            /// @param signature the signature for the data, signed with the private key
            /// </summary>
            public static bool VerifyPurchase(string publicKey, string signedData, string signature)
            {
                // A null payload fails, but an empty string still goes on to signature
                // verification.
                if (signedData == null)
                {
                    Console.WriteLine("Security. data is null");
                    return false;
                }

                if (string.IsNullOrEmpty(signature))
                {
                    Console.WriteLine("Security. signature is null or empty");
                    return false;
                }

                // A malformed key throws here rather than returning false, so callers must catch.
                IPublicKey key = GeneratePublicKey(publicKey);
                bool result = Verify(key, signedData, signature);
                if (!result)
                {
                    Console.WriteLine("Security. Signature does not match data.");
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Generates a PublicKey instance from a string containing the
            /// Base64-encoded public key.
            ///
            /// @param encodedPublicKey Base64-encoded public key
            /// @throws IllegalArgumentException if the key specification is invalid
            /// </summary>
            public static IPublicKey GeneratePublicKey(string encodedPublicKey)
            {
                try
                {
                    byte[] decodedKey = Base64.Decode(encodedPublicKey, Base64Flags.Default);
                    KeyFactory keyFactory = KeyFactory.GetInstance(KeyFactoryAlgorithm);
                    return keyFactory.GeneratePublic(new Java.Security.Spec.X509EncodedKeySpec(decodedKey));
                }
                catch (NoSuchAlgorithmException e)
                {
                    Console.WriteLine(e.Message);
                    // "RSA" is guaranteed to be available.
                    throw new Java.Lang.RuntimeException(e);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw new Java.Lang.IllegalArgumentException();
                }
            }

            /// <summary>
            /// Verifies that the signature from the server matches the computed
            /// signature on the data.  Returns true if the data is correctly signed.
            ///
            /// @param publicKey public key associated with the developer account
            /// @param signedData signed data from server
            /// @param signature server signature
            /// @return true if the data and signature match
            /// </summary>
            public static bool Verify(IPublicKey publicKey, string signedData, string signature)
            {
                Console.WriteLine("Signature: {0}", signature);
                byte[] signatureBytes;
                try
                {
                    signatureBytes = Base64.Decode(signature, Base64Flags.Default);
                    // The algorithm must match the one the store uses to sign receipts, or valid
                    // purchases are rejected.
                    Java.Security.Signature sig = Java.Security.Signature.GetInstance(SignatureAlgorithm);
                    sig.InitVerify(publicKey);
                    // Bytes are taken as UTF-8 of the exact JSON string; any re-serialisation or
                    // whitespace change breaks the signature.
                    sig.Update(Encoding.UTF8.GetBytes(signedData));
                    if (!sig.Verify(signatureBytes))
                    {
                        Console.WriteLine("Security. Signature verification failed.");
                        return false;
                    }
                    return true;
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                return false;
            }

            public static string TransformString(string key, int i)
            {
                char[] ch = key.ToCharArray();
                for (int j = 0; j < ch.Length; j++)
                {
                    // XOR with the same value is its own inverse, so calling this twice with the
                    // same i returns the input. Only the low bits of each char change when i is
                    // small, e.g. 'A' (65) with i = 1 becomes '@' (64).
                    ch[j] = (char)(ch[j] ^ i);
                }
                return new string(ch);
            }
        }
#pragma warning restore


        /// <summary>
        /// Never throws; every failure path returns a completed false task. The productId and
        /// transactionId are only used for logging.
        /// </summary>
        public Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null)
        {
            try
            {
                // Put your Base64-encoded RSA public key here.
                var perfix = "LHHCHk@OCfjpijhF8v1C@PDG@@NB@P9@LHHCBfJB@PD@vjC1J0Pts3Q*7HuVcR`U.wuxRDUr[1Ge3IFXTv8V";
                var middle = ")A4WmwvuK5ElmjW@SQcui5s{UCNj2vK4mJgaDqKIQ:@4MzFxWl7Q4;2iQ03AurXj4wKG{sm0pfaHxo31vG{w0uIJWxs@dKEuJ@5X7ac";
                var suffix = "(7Z7SubRjdQ1nUsrlWv6QRqV[ROFT@@FeVS3qbp1BBw(r4;btPmg4t4IHVSKGWn;;E@LDviAWWGNriueVjsO:4Kp(pyKrigmSMp1NJn6HeUo,p0oZU3y,T[NV,MZdBT7,l(B6kitfrU{sEhULsuOIANRiqw0@,VighV2WVbmbBF;4m:MO{{eYtqaDD66Fei2MwLIkvRJGBRBA";

                // Each segment is XORed with its own value (1, 2, 3) before joining, so the
                // segments must stay in this order with these values; swapping two values or
                // segments yields a different key and every verification fails.
                string key = BillingSecurity.TransformString(perfix, 1) + BillingSecurity.TransformString(middle, 2) + BillingSecurity.TransformString(suffix, 3);
                bool verified = false;
                try
                {
                    verified = BillingSecurity.VerifyPurchase(key, signedData, signature);
                }
                catch (System.Exception exc)
                {
                    PurchaseLog.Error("VerifyPurchase() - failed with exception: {0}", exc.Message);
                    Log.Error("AppStore.VerifyPurchase() - exception: {0}", exc);
                }

                if (verified)
                    return Task.FromResult(true);

                PurchaseLog.Error("VerifyPurchase() - failed: {0}, {1}, {2}", perfix, middle, suffix);

                return Task.FromResult(false);
            }
            catch (Exception exc)
            {
                PurchaseLog.Error("VerifyPurchase() - exception: {0}, {1}, {2}, {3}, {4}", signedData, signature, productId, transactionId, exc);
                return Task.FromResult(false);
            }
        }

        public async Task<bool> AcknowledgePurchaseAsync(AppStore.PurchaseData pd)
        {
            try
            {
                var ret = await _AcknowledgePurchaseAsync(pd);

                return ret;
            }
            catch (InAppBillingPurchaseException pEx)
            {
                pd.FailureMessage = "Acknowledge Request Failed.  Error = '" + pEx.PurchaseError.ToString() + "'.";
                PurchaseLog.Info("AcknowledgePurchase() - failed attempt: {0}, {1}", pEx.PurchaseError, pd);
            }
            catch (Exception exc)
            {
                pd.FailureMessage = "Acknowledge Request Failed with Exception: '" + exc.Message + "'.";
                PurchaseLog.Warn("_AcknowledgePurchase() - exception: {0}, {1}", pd.ShortDescription, exc.Message);
            }

            return false;
        }

        public List<AppStore.PurchaseData> GetPurchasesInStore()
        {
            var purchases = new List<AppStore.PurchaseData>();

            // Ideally we do no .Wait() here but such a change would require changes from the lower
            // level wrapper and all the way up to the client who wants a list of purchases
            // This change would become unnecisarily complicated given that we already have to check for an internet connection
            // here on start that would generate a message to the user.
            var task = _GetPurchasesAsync();
            // Blocks up to the timeout given; the task may still be running afterwards.
            AppStore.TaskWait(task, 12);

            // Null on timeout, distinct from an empty list, which means the query finished. A
            // failed query also yields an empty list here, so check WasLastQuerySuccessful to tell
            // it apart.
            if(!task.IsCompleted)
            {
                Log.Warn("UpdateUnconsumedPurchases() - timed out waiting for Store.");
                return null;
            }

            // Safe to read without blocking because IsCompleted was checked; _GetPurchasesAsync
            // catches its own exceptions, so Result does not throw.
            var plist = task.Result;

            // we will create a list of purchases we can deal with, which is fairly simple
            // since the inappbillingpurchase is pretty much exactly what our purchase data looks like
            if (plist != null)
            {
                foreach (var p in plist)
                {
                    var data = CreatePurchaseData(p);
                    purchases.Add(data);
                }
            }

            return purchases;
        }

        async Task<IEnumerable<InAppBillingPurchase>> _GetPurchasesAsync()
        {
            try
            {
                var purchases = await __GetPurchasesAsync(s_PurchaseType);

                WasLastQuerySuccessful = true;

                return purchases;
            }
            catch (InAppBillingPurchaseException pEx)
            {
                PurchaseLog.Error("GetPurchases() - failed: {0}", pEx.PurchaseError);
            }
            catch (Exception exc)
            {
                PurchaseLog.Error("AppStore.GetPurchasesAsync() - exception: {0}", exc);
            }

            // we will mark a failure on the return so the higher levels
            // can know the difference between no purchases being found
            // and a failed attempt
            WasLastQuerySuccessful = false;

            return null;
        }

        public async Task<bool> ConsumePurchase(AppStore.PurchaseData pd)
        {
            bool success = false;
            try
            {
                success = await _ConsumePurchaseAsynch(pd);
            }
            catch (InAppBillingPurchaseException pEx)
            {
                // The failure message is set even when the error is then treated as forgettable
                // and success is reported as true.
                pd.FailureMessage = "Consume Request Failed: " + pEx.PurchaseError.ToString() + "";
                // if we had expired payment authorization, we like to consume the purchase since we don't want to try again
                // and we've likely already processed this purchase state
                success = _CanForgetAboutPurchaseOnError(pEx.PurchaseError);

                PurchaseLog.Warn("ConsumePurchase() - failed with error Code: {0}, {1}", pEx.PurchaseError, pEx.Message);
            }
            catch (Exception exc)
            {
                pd.FailureMessage = "Consume Request Error: " + exc.Message + "";

                PurchaseLog.Error("ConsumePurchase() - exception: {0}, {1}", pd, exc);
            }
            return success;
        }

        private string _GetPurchasErrorMsg(InAppBillingPurchaseException pEx)
        {
            PurchaseError pe = pEx.PurchaseError;
            switch (pe)
            {

                case Plugin.InAppBilling.PurchaseError.AppStoreUnavailable:
                    return "Currently the app store seems to be unavailble. Try again later.";

                case Plugin.InAppBilling.PurchaseError.BillingUnavailable:
                    return "Billing seems to be unavailable, please try again later.";

                case Plugin.InAppBilling.PurchaseError.PaymentInvalid:
                    return "Payment seems to be invalid, please try again.";

                case Plugin.InAppBilling.PurchaseError.PaymentNotAllowed:
                    return "Payment does not seem to be enabled/allowed, please try again.";

                case Plugin.InAppBilling.PurchaseError.UserCancelled:
                    return "User Cancelled this purchase.";

                // GeneralError shows the plugin's own message text directly.
                case Plugin.InAppBilling.PurchaseError.GeneralError:
                    return pEx.Message;

                // Unlisted codes show both the code name and message so they can still be
                // identified.
                default:
                    return "Billing Exception: '" + pEx.PurchaseError.ToString() + " - " + pEx.Message + "'";
            }
        }

        static AppStore.PurchaseState _ConvertPaymentState(PurchaseState paymentState)
        {

            switch (paymentState)
            {
                // Displayed as charged was successful
                case PurchaseState.Purchased: //Purchased, 0
                    return AppStore.PurchaseState.Purchased;

                // Displayed as canceled was successful
                case PurchaseState.Canceled: //Canceled, 1
                    return AppStore.PurchaseState.Canceled;

                // Displayed as Pending
                case PurchaseState.Purchasing: //Purchasing, 2
                    return AppStore.PurchaseState.Purchasing;

                // Displayed as error
                case PurchaseState.Failed: //Failed, 3
                    return AppStore.PurchaseState.Failed;

                case PurchaseState.Restored:  //Restored, 4
                    return AppStore.PurchaseState.Restored;

                case PurchaseState.Deferred:  //Deferred, 5
                    return AppStore.PurchaseState.Deferred;

                case PurchaseState.PaymentPending://only on Android
                    return AppStore.PurchaseState.PaymentPending;

                // put these here so I remember it is a possible state
                case PurchaseState.Unknown:
                // Any state not listed, including values added to the enum later, maps to Unknown.
                default:
                    return AppStore.PurchaseState.Unknown;
            }
        }

        /// <summary>
        /// Returns a message only for final failure states; every other state returns null.
        /// </summary>
        string _IsFinalStatus(PurchaseState ps)
        {
            switch (ps)
            {
                case PurchaseState.Canceled:
                    return "Purchase Cancelled";

                case PurchaseState.Failed:
                    return "Purchase Failed.";
            }
            return null;
        }

        bool _CanForgetAboutPurchaseOnError(PurchaseError err)
        {
            // Errors listed here may clear up later, so the purchase must be kept and retried.
            // Adding a code here makes the consume path retry it instead of dropping it.
            switch (err)
            {
                case Plugin.InAppBilling.PurchaseError.BillingUnavailable:
                case Plugin.InAppBilling.PurchaseError.AppStoreUnavailable:
                case Plugin.InAppBilling.PurchaseError.ProductRequestFailed:
                case Plugin.InAppBilling.PurchaseError.ServiceUnavailable:
                case Plugin.InAppBilling.PurchaseError.ServiceDisconnected:
                case Plugin.InAppBilling.PurchaseError.ServiceTimeout:
                    return false;

                default:
                    break;
            }
            return true;
        }

        // Convenience methods. Wrapped here so allow sharing with iOS (not needed now)
        void AppendFailureMessage(string msg, params object[] args)
        {
            _appStore.AppendFailureMessage(msg, args);
        }

        public async Task<bool> LoadStore()
        {
            try
            {
                if (!CrossInAppBilling.IsSupported)
                {
                    AppendFailureMessage("InAppBilling is not supported on this device.");
                    return false;
                }

                // Very Important, we must use the CrossInAppBilling.Current
                // for proper service communication with lorriRo Core.
                _serviceConnection = CrossInAppBilling.Current;
                bool connected = await _serviceConnection.ConnectAsync();
                if (!connected)
                {
                    AppendFailureMessage("InAppBilling Failed to Connect.");
                    return false;
                }

                var productIds = new[]
                {
                     SubscriptionOption.Base.PurchaseCode_Year,
                     SubscriptionOption.Base.PurchaseCode_with_IFR_MP_Year,
                     SubscriptionOption.Base.PurchaseCode_with_MP_Year,
                     SubscriptionOption.Base.PurchaseCode_with_IFR_Year,
                     SubscriptionOption.IFR.PurchaseCode_Year,
                     SubscriptionOption.Multiplatform.PurchaseCode_Year
                };
                // Only these yearly codes are queried; PurchaseItem rejects any code not returned
                // here.
                var products = await _serviceConnection.GetProductInfoAsync(s_PurchaseType, productIds);

                _products = new List<InAppBillingProduct>(products);

                // An empty product list counts as a failure even though the connection succeeded.
                if (_products.Count < 1)
                {
                    AppendFailureMessage("InAppBilling Failed to Query Products.");
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                // The exception object is passed as a format argument, so the message includes its
                // full text.
                AppendFailureMessage("InAppBillingWrapper.LoadStore() - Failed: {0}", exc);
                return false;
            }
        }

        async Task<InAppBillingPurchase> _PurchaseItem(string productId, ItemType itemType)
        {
            try
            {
                // obtain it from the store
                // if receipt is null we probably
                // have not yet logged into store or could not
                // reach it and will need to retry later
                var purchase = await _serviceConnection.PurchaseAsync(productId, itemType);
                // A null purchase means the store gave no receipt; the caller treats this like any
                // other failure.
                if (purchase != null)
                {
                    // note on Android the Original and Purchase Data is the same.
                    string receiptData = purchase.OriginalJson;  //my json
                    string sign = purchase.Signature; //my signature

                    // verify it
                    var verifyResult = await VerifyPurchase(receiptData, sign, productId, transactionId: purchase.Id);
                    // A purchase whose signature fails is dropped and reported as null, even
                    // though the store may have charged for it.
                    if (verifyResult)
                    {
                        return purchase;
                    }

                    AppendFailureMessage("_PurchaseItem() - failed Verification: {0}, {1}", productId, itemType);
                    return null;
                }

                AppendFailureMessage("_PurchaseItem() - NULL: {0}, {1}", productId, itemType);
                return null;
            }
            catch (Exception exc)
            {
                AppendFailureMessage("_PurchaseItem() - exception: {0}, {1}, {2}", productId, itemType, exc.Message);
                return null;
            }
        }

        async Task<bool> _AcknowledgePurchaseAsync(AppStore.PurchaseData pd)
        {
            try
            {
                var result = await _serviceConnection.FinalizePurchaseAsync(new[] { pd.PurchaseToken });

                if (result == null)
                {
                    PurchaseLog.Error(
                        "_AcknowledgePurchaseAsync() - failed, NULL: {0}",
                        pd);

                    return false;
                }

                foreach (var purchaseToken in result)
                {
                    // The store may answer for several tokens; only the entry for this token
                    // decides the result.
                    if (purchaseToken.Item1 == pd.PurchaseToken)
                    {
                        if (!purchaseToken.Item2)
                        {
                            PurchaseLog.Error(
                                "_AcknowledgePurchaseAsync() - not successful: {0}",
                                pd);
                        }

                        return purchaseToken.Item2;
                    }
                }

                // Reached when the store replied but did not include this token.
                PurchaseLog.Error(
                    "_AcknowledgePurchaseAsync() - failed, result not found: {0}",
                    pd);

                return false;
            }
            catch (Exception exc)
            {
                PurchaseLog.Error(
                    "_AcknowledgePurchaseAsync() - exception: {0}, {1}",
                    pd,
                    exc);

                return false;
            }
        }

        async Task<IEnumerable<InAppBillingPurchase>> __GetPurchasesAsync(ItemType itemType)
        {
            // Uses the static purchase type; the itemType argument is ignored.
            return await _serviceConnection.GetPurchasesAsync(s_PurchaseType);
        }

        async Task<bool> _ConsumePurchaseAsynch(AppStore.PurchaseData pd)
        {
            // Both the product id and the token of the same purchase must be passed.
            return await _serviceConnection.ConsumePurchaseAsync(pd.ProductID, pd.PurchaseToken);
        }
    }
}
