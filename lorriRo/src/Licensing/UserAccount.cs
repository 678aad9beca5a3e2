/*
 * Holds a user's account: email, the stored password form, security token, paid subscription, and
 * the store purchases not yet applied. It moves that data between JSON field sets for server
 * messages and a line-based text save. JSON reading and writing go through two field-name
 * switches, and the subscription fields need PaidSubscription to exist, since Subscription_01.Base
 * creates it and the later fields fill it in. The unconsumed-purchase list is guarded by locking
 * the list itself. ApplyPurchases works on a copy, drives the store and purchase handler, then
 * refreshes from the server and saves the license.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace lorriRo.Licensing
{
    using lorriRo.Forms;

    /// <summary>
    /// Contains information about a user's account.
    /// Not similar to "Account" so that the transition away from a bunch of
    /// local storage variables can occur stepwise.
    /// </summary>
    internal class UserAccount
    {
        #region Properties:

        public static readonly string AnonymousDomain = "@ANONYMOUS.FLY"; // same on the Server.
        private static readonly string s_EncryptedPrefix = "_!#";

        /// <summary>Just because it has an Email doesn't mean it also has a password, or is registered on the Server.</summary>
        public bool IsValid
        {
            // Only the negation of IsAnonymous; no password or server check takes place.
            get { return !IsAnonymous; }
        }

        public bool IsAnonymous
        {
            // A null or empty email, or one ending in AnonymousDomain (a case-sensitive match),
            // counts as anonymous; ValidEmail then returns "".
            get { return string.IsNullOrEmpty(Email) || Email.EndsWith(AnonymousDomain); }
        }

        private string _email = "";
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                if (!string.IsNullOrEmpty(_email))
                {
                    // Every non-empty assignment is recorded, including anonymous addresses and
                    // values set by Clone or deserialization.
                    License.LastEmailEntered = _email;
                }
            }
        }
        public string ValidEmail { get { return IsAnonymous ? "" : Email; } }

        private string _securityToken = "";
        public string SecurityToken
        {
            get { return _securityToken; }
            set { _securityToken = value; }
        }
        public bool ExistsOnServer = true;

        // EncryptedPassword encrypts more than just "Passwords," it obfuscates any string.
        private string _encryptedPassword = "";
        public string EncryptedPassword
        {
            get { return _encryptedPassword; }
            set
            {
                // Only empty or prefixed values are kept; anything else is logged and replaced
                // with "", so a plain password set here is dropped.
                _encryptedPassword = value;
                if (!string.IsNullOrEmpty(_encryptedPassword) && !_encryptedPassword.StartsWith(s_EncryptedPrefix))
                {
                    Log.Error("Encrypted Password was set to non-encrypted value!");
                    _encryptedPassword = "";
                }
            }
        }
        public int MaxMultiplatformDevices = 4;

        private bool _isLoggedIn;
        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            set { _isLoggedIn = value; }
        }

        /// <summary>
        /// With a paid subscription, the decision is delegated to it; without one, only LSbT.Base
        /// options can be bought.
        /// </summary>
        public bool CanOptionBePurchased(PurchaseOption purchase, string devID)
        {
            var isub = PaidSubscription;
            if (isub != null)
            {
                return isub.CanOptionBePurchased(purchase, devID);
            }

            return purchase.SubscriptionType == LSbT.Base;
        }

        private Subscription _subscription;
        public Subscription PaidSubscription
        {
            get { return _subscription; }
            set
            {
                // The check compares references, so assigning the same instance again does not
                // log; an equal but distinct instance does log.
                if (!ReferenceEquals(_subscription, value))
                {
                    Log.Info("License.PaidSubscription.Set(): {0} => {1}", _subscription, value);
                    _subscription = value;
                }
            }
        }
        #endregion

        #region UnconsumedPurchases:
        /// <summary>
        /// The list is readonly so it can serve as its own lock object; every enumeration or change
        /// below locks it.
        /// </summary>
        public readonly List<AppStore.PurchaseData> UnconsumedPurchases = new List<AppStore.PurchaseData>();
        #endregion

        #region Construction:
        public UserAccount()
        {
        }
        #endregion

        public override string ToString()
        {
            string email = IsAnonymous ? "ANONYMOUS" : Email;
            string exp = (PaidSubscription != null) ? Subscription.FormatDate(PaidSubscription.EndDate) : "No Subscription";
            
            return "User[" + email + ", " + exp + "]";
        }

        #region Password

        public bool CheckEnteredPassword(string password)
        {
            // _MassageIt("") returns "", so an empty entry matches when no password is stored.
            if (_MassageIt(password) == EncryptedPassword) return true;
            else return false;
        }

        public void SetPassword(string password)
        {
            EncryptedPassword = _MassageIt(password);
            // The round trip logs only lengths, so the password text never reaches the log.
            string decPass = DecryptPassword(EncryptedPassword);

            if (password != decPass)
            {
                Log.Error("SetPassword(): Password Encryption Failed: {0} != {1}", password.Length, decPass.Length);
            }
        }
        public static string _MI(string it) { return _MassageIt(it); }
        internal static string _MassageIt(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return "";
            }
            
            int len = password.Length;
            int maxIdx = len - 1;
            var enc = new char[password.Length];
            // Each printable character (33..126) is mirrored within that range, shifted by 17
            // times its one-based position, wrapped back into range, and then written in reverse
            // order; other characters are only reversed. Example: "AB": 'A' becomes 94+17=111
            // ('o'), and 'B' becomes 93+34=127, which wraps to 33 ('!'). The reversed result is
            // "!o", stored with the prefix.
            for (int i = 0; i < len; i++)
            {
                var c = (int)password[i];
                int c1 = c;
                if ((c >= 33) && (c <= 126))
                {
                    // Flip the character around at ASCII 126/2 = 63
                    c1 = 33 + (126 - c);

                    // (3+1)*17 = 68
                    c1 += (i + 1) * 17;

                    // 94 is the size of the 33..126 range, so subtracting it repeatedly brings any
                    // shifted value back into range.
                    for (; c1 > 126; c1 -= 94) { }
                }

                // Reverse the character string:
                int rev = maxIdx - i;
                enc[rev] = (char)c1;
            }

            // The prefix is what lets the EncryptedPassword setter accept the value.
            string result = s_EncryptedPrefix + new string(enc);
            string check = DecryptPassword(result);
            if (password != check)
            {
                Log.Error("EncryptPassword(): Password Encryption Failed: {0} != {1}", password.Length, check.Length);
            }
            return result;
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            // Anything shorter than the prefix plus one character yields "". The first three
            // characters are dropped without checking that they match the prefix.
            if (encryptedPassword.Length < 4)
            {
                return "";
            }

            encryptedPassword = encryptedPassword.Substring(s_EncryptedPrefix.Length);
            int len = encryptedPassword.Length;
            int maxIdx = len - 1;
            var dec = new char[encryptedPassword.Length];
            for (int i = 0; i < len; i++)
            {
                var c = (int)encryptedPassword[i];

                // Reverse the character string:
                int rev = maxIdx - i;

                if ((c >= 33) && (c <= 126))
                {
                    // Multiply the index:
                    int apwIdx = (rev + 1);

                    // Reverse the numeric letter back:
                    c -= apwIdx * 17;

                    // Adding 94 undoes the wrap, then mirroring again restores the character; for
                    // example, '!' at original position 1 gives 33-34+94=93, which mirrors back to
                    // 'B'.
                    for (; c < 33; c += 94) { }

                    if ((c >= 33) && (c <= 126))
                    {
                        // UnFlip the ASCII 126/2 = 63;
                        c = 33 + (126 - c);
                    }
                }

                dec[rev] = (char)c;
            }

            return new string(dec);
        }

        #endregion

        #region Clone
        /// <summary>
        /// Only Email, EncryptedPassword and IsLoggedIn are copied; the token, subscription, names
        /// and purchases start at their defaults. Setting Email here also updates
        /// License.LastEmailEntered.
        /// </summary>
        public UserAccount Clone()
        {
            UserAccount ua = new UserAccount
            {
                Email = Email,
                EncryptedPassword = EncryptedPassword,
                IsLoggedIn = IsLoggedIn,
            };

            return ua;
        }
        #endregion

        #region JSON

        public string FirstName;
        public string LastName;
        public bool IsFleetAccount;
        public bool MarkedForRecovery;

        public void JsonSerializeEmail(lorriRo.Data.JsonObject obj)
        {
            _SerializeFieldValues(obj, "Email");
        }

        public void JsonSerializeForLogin(lorriRo.Data.JsonObject obj)
        {
            // DeviceID is always the local device's ID, not one stored in the account.
            _SerializeFieldValues(obj, "Email", "EncryptedPassword", "SecurityToken", "DeviceID");
        }

        public void JsonSerializeForDeviceChange(lorriRo.Data.JsonObject obj)
        {
            _SerializeFieldValues(obj, "Email", "EncryptedPassword", "SecurityToken");
        }

        public void JsonSerializeForUpdate(lorriRo.Data.JsonObject obj)
        {
            JsonSerializeForLogin(obj);

            // The update set is the login set plus first and last name.
            _SerializeFieldValues(obj, "FirstName", "LastName");
        }

        public lorriRo.Data.JsonObject JsonSerializeServerResponse(lorriRo.Data.JsonObject obj)
        {
            JsonSerializeForUpdate(obj);

            // The password is removed after the update fields are added, so a server response
            // never carries it.
            if (obj.Items.ContainsKey("EncryptedPassword")) obj.Items.Remove("EncryptedPassword");

            _SerializeFieldValues(obj, "MarkedForRecovery");
            // IsFleetAccount is sent under the key "IsFleet", which _SetFieldValue also reads.
            _SerializeFieldValues(obj, "IsFleet");

            // These fields dereference PaidSubscription without a null check, so they are
            // requested only when it exists.
            if (PaidSubscription != null)
            {
                _SerializeFieldValues(obj, "Subscription_01.Base", "Subscription_02.DevIDs", "Subscription_03.IFR", "Subscription_04.iOSAddOn");
            }
            
            return obj;
        }

        private void _SerializeFieldValues(lorriRo.Data.JsonObject obj, params string[] fieldNames)
        {
            foreach (var n in fieldNames)
            {
                string val = _GetFieldValue(n);

                if (val != null)
                {
                    obj.Add(n, val);
                }
            }
        }

        private string _GetFieldValue(string fieldName)
        {
            switch (fieldName)
            {
                case "IsFleet":
                    return IsFleetAccount.ToString();

                case "Email":
                    return Email;

                case "FirstName":
                    return FirstName;

                case "LastName":
                    return LastName;

                case "EncryptedPassword":
                    return EncryptedPassword;

                case "SecurityToken":
                    return SecurityToken;

                case "MarkedForRecovery":
                    return MarkedForRecovery.ToString();

                case "DeviceID":
                    return DeviceInfo.GetLocalDeviceID();

                case "Subscription_01.Base":
                    {
                        SubscriptionOption baseSub = PaidSubscription.BaseSubscription;
                        // The format is "platform:dateRange"; the reader splits on ':' and uses
                        // the first two parts.
                        return baseSub.Platform.ToSerializedString() + ":" + Subscription.FormatDateRange(baseSub.StartDate, baseSub.EndDate);
                    }
                case "Subscription_02.DevIDs":
                    // The IDs are joined with commas; an empty list breaks out to return null, so
                    // the key is omitted.
                    if (PaidSubscription.DeviceIDs.Count > 0)
                    {
                        string ids = PaidSubscription.DeviceIDs[0];
                        for (int i = 1; i < PaidSubscription.DeviceIDs.Count; i++)
                        {
                            ids += ("," + PaidSubscription.DeviceIDs[i]);
                        }
                        return ids;
                    }
                    break;

                case "Subscription_03.IFR":
                    {
                        SubscriptionOption ifrSub = PaidSubscription.IFRSubscription;
                        // A missing option returns null, so its key is left out instead of being
                        // sent empty.
                        if (ifrSub == null)
                        {
                            return null;
                        }
                        return Subscription.FormatDateRange(ifrSub.StartDate, ifrSub.EndDate);
                    }
                case "Subscription_04.iOSAddOn":
                    {
                        var addon = PaidSubscription.GetOption(LSbT.Multiplatform);
                        if (addon == null)
                        {
                            return null;
                        }
                        return Subscription.FormatDateRange(addon.StartDate, addon.EndDate);
                    }
                default:
                    Log.Error("Subscription._GetField() - unsupported field: {0}", fieldName);
                    return null;
            }

            return null;
        }

        public void JsonDeserialize(lorriRo.Data.JsonObject obj)
        {
            foreach (var i in obj.Items)
            {
                // Keys starting with "_" and null values never reach _SetFieldValue.
                if (!i.Key.StartsWith("_") && (i.Value != null))
                {
                    _SetFieldValue(i.Key, i.Value);
                }
            }
        }

        private void _SetFieldValue(string fieldName, string val)
        {
            try
            {
                switch (fieldName)
                {
                    case "IsFleet":
                        Utilities.TryParse(val, ref IsFleetAccount);
                        break;

                    case "Email":
                        Email = val;
                        break;

                    case "EncryptedPassword":
                        EncryptedPassword = val;
                        break;

                    case "MarkedForRecovery":
                        Utilities.TryParse(val, ref MarkedForRecovery);
                        break;

                    case "SecurityToken":
                        SecurityToken = val;
                        break;

                    case "FirstName":
                        FirstName = val;
                        break;

                    case "LastName":
                        LastName = val;
                        break;

                    case "MaxMultiplatformDevices":
                        Utilities.TryParse(val, ref MaxMultiplatformDevices);
                        // Only values of 4 or more raise the shared
                        // Subscription.MaxDevicesPerSubscription; smaller values stay in this
                        // account's field only.
                        if (MaxMultiplatformDevices >= 4)
                        {
                            Subscription.MaxDevicesPerSubscription = MaxMultiplatformDevices;
                        }
                        break;

                    case "Subscription_01.Base":
                        {
                            string[] toks = val.Split(':');
                            string platStr = toks[0];
                            const string AllName = "All";
                            const string DeviceName = "Device";
                            // "All" is read as "Device" before the platform is parsed.
                            if (platStr == AllName)
                            {
                                platStr = DeviceName;
                            }

                            var platform = PlatformType.CreateFromString(platStr);
                            DateTime st, et;
                            Subscription.ParseDateRange(toks[1], out st, out et);

                            // This always builds a new subscription, which replaces any earlier
                            // one together with its device IDs and options. The fields below
                            // dereference PaidSubscription, so if they arrive while it is null,
                            // the exception is logged and that field is lost.
                            PaidSubscription = new Subscription(platform, st, et, null);
                        }
                        break;

                    case "Subscription_02.DevIDs":
                        {
                            // The list is replaced, not merged; empty entries and repeats are
                            // skipped, so "a,,b,a" yields [a, b].
                            PaidSubscription.DeviceIDs.Clear();
                            var toks = val.Split(',');
                            for (int i = 0; i < toks.Length; i++)
                            {
                                string deviceID = toks[i];
                                if (!string.IsNullOrEmpty(deviceID) && !PaidSubscription.DeviceIDs.Contains(deviceID))
                                {
                                    PaidSubscription.DeviceIDs.Add(deviceID);
                                }
                            }
                        }
                        break;

                    case "Subscription_03.IFR":
                        {
                            DateTime st, et;
                            Subscription.ParseDateRange(val, out st, out et);
                            
                            var ifrOp = new SubscriptionOption.IFR(PaidSubscription, st, et);
                            PaidSubscription.SetOption(ifrOp);
                        }
                        break;

                    case "Subscription_04.iOSAddOn":
                        {
                            DateTime st, et;
                            Subscription.ParseDateRange(val, out st, out et);

                            var plat = new SubscriptionOption.Multiplatform(PaidSubscription, st, et);
                            PaidSubscription.SetOption(plat);
                        }
                        break;

                    // Ignored for now:
                    case "Country":
                    case "Address1":
                    case "Address2":
                    case "City":
                    case "PostalCode":
                    case "Region":
                        break;

                    default:
                        if (!fieldName.StartsWith("_")) // Assume form-based responses are not errors
                        {
                            Log.Error("Subscription._SetFieldValue() - unsupported field name: {0} => {1}", fieldName, val);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any parse or null failure leaves the field as it was, and the caller continues
                // with the next key.
                Log.Error("Subscription._SetFieldValue() - failed with exception: {0} => {1}, {2}", fieldName, val, ex);
            }
        }
        #endregion

        #region Serialization
        public void SerializeToText(System.IO.TextWriter writer)
        {
            if (writer == null)
            {
                return;
            }

            // The line order is: ExistsOnServer, Email, the password (server only), the token, the
            // has-subscription flag and its block, the purchases (client only), then IsFleet.
            // Deserialize reads the same order.
            writer.WriteLine(ExistsOnServer.ToString());
            writer.WriteLine(Email);

            if (Server.IsThisTheServer)
            {
                writer.WriteLine(EncryptedPassword);
            }

            writer.WriteLine(SecurityToken);

            bool readPaidSubscription = (PaidSubscription != null);
            // The bool is written as "True" or "False", and Deserialize parses that form back.
            writer.WriteLine(readPaidSubscription);
            if (readPaidSubscription)
            {
                PaidSubscription.Serialize(writer);
            }

            _SerializeUnconsumedPurchasesToText(writer);

            writer.WriteLine(IsFleetAccount);
        }

        public static UserAccount Deserialize(System.IO.TextReader reader)
        {
            // Uses 1102 as the format version, so the IsFleet line is expected.
            return Deserialize(1102, reader);
        }

        public static UserAccount Deserialize(int formatVersion, System.IO.TextReader reader)
        {
            UserAccount ua = new UserAccount();

            if (reader != null)
            {
                // Lines must be consumed in exactly the order SerializeToText wrote them; the
                // Server.IsThisTheServer checks keep both sides aligned.
                Utilities.TryParse(reader.ReadLine(), ref ua.ExistsOnServer);

                ua.Email = reader.ReadLine();
                if (Server.IsThisTheServer)
                {
                    ua.EncryptedPassword = reader.ReadLine();
                }

                ua.SecurityToken = reader.ReadLine();

                if (formatVersion < 1100)
                {
                    //Version 1099 and older:
                    // SKIP OVER LAST PROJECT (iFR only)
                    for (int i = 0; i < 8; i++)
                    {
                        // The eight lines are read and discarded only to step past them.
                        reader.ReadLine();
                    }
                }

                bool readPaidSubscription = false;
                Utilities.TryParse(reader.ReadLine(), ref readPaidSubscription);

                if (readPaidSubscription)
                {
                    // Subscription.Deserialize must consume exactly the lines that
                    // PaidSubscription.Serialize wrote, or every later line shifts.
                    ua.PaidSubscription = Subscription.Deserialize(reader);
                }

                _DeserializeUnconsumedPurchases(ua, reader);

                if (formatVersion >= 1102)
                {
                    // Files older than 1102 end before this line, so IsFleetAccount keeps its
                    // default.
                    Utilities.TryParse(reader.ReadLine(), ref ua.IsFleetAccount);
                }
            }

            return ua;
        }

        #endregion

        #region Purchases:

        public bool HasUnConsumedPurchases
        {
            get { return UnconsumedPurchases.Count > 0; }
        }

        public AppStore.PurchaseData FindUnconsumedPurchase(AppStore.PurchaseData pd)
        {
            // Purchases match on PurchaseToken alone. C# locks are re-entrant, so
            // RemoveUnconsumedPurchase can call this while it already holds the lock.
            lock (UnconsumedPurchases)
            {
                foreach (var p in UnconsumedPurchases)
                {
                    if (p.PurchaseToken == pd.PurchaseToken)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        public IEnumerable<AppStore.PurchaseData> FindMatchingUnconsumedPurchase(string productId)
        {
            // Because this is an iterator, the lock is held between yields until the caller
            // finishes or disposes the enumeration; a caller that stops early without disposing
            // keeps it locked.
            lock (UnconsumedPurchases)
            {
                foreach (var p in UnconsumedPurchases)
                {
                    if (p.ProductID == productId)
                    {
                        yield return p;
                    }
                }
            }
        }

        public bool AddUnconsumedPurchaseFromStore(ref AppStore.PurchaseData pd, out bool wasDuplicate)
        {
            wasDuplicate = false;

            // Purchases still marked Purchasing are refused and not stored.
            if (pd.PaymentStatus == AppStore.PurchaseState.Purchasing)
            {
                return false;
            }

            var existing = FindUnconsumedPurchase(pd);
            if (existing != null)
            {
                // A known purchase has its status, acknowledgement and sandbox flags updated in
                // place, and the caller's reference is switched to the stored instance. The method
                // returns true without saving.
                var ex = existing;

                if (pd.PaymentStatus != ex.PaymentStatus)
                {
                    ex.PaymentStatus = pd.PaymentStatus;
                }

                if (pd.WasAcknowledged != ex.WasAcknowledged)
                {
                    ex.WasAcknowledged = pd.WasAcknowledged;
                }

                if (pd.IsFromSandbox != ex.IsFromSandbox)
                {
                    ex.IsFromSandbox = pd.IsFromSandbox;
                }

                pd = ex;
                wasDuplicate = true;
                PurchaseLog.Info("AddUnconsumedPurchase() - duplicate, already in list: {0}", pd);
                pd.OnValidatedAgainstStore();
                return true;
            }

            PurchaseLog.Info("AddUnconsumedPurchase() - success: {0}", pd);
            pd.OnValidatedAgainstStore();
            lock (UnconsumedPurchases)
            {
                // New purchases go to the front of the list; the return value is the result of
                // saving the license.
                UnconsumedPurchases.Insert(0, pd);
            }
            return License.Instance.SaveOnDevice();
        }

        public void RemoveUnconsumedPurchase(AppStore.PurchaseData purchase)
        {
            try
            {
                // Don't enumerate while being removed from.
                lock (UnconsumedPurchases)
                {
                    var existing = FindUnconsumedPurchase(purchase);
                    if (existing == null)
                    {
                        PurchaseLog.Error("RemoveUnconsumedPurchase() - failed to find purchase: {0}", purchase);
                        return;
                    }

                    // The removal and the save happen under the lock, so no other thread sees the
                    // list half-updated.
                    UnconsumedPurchases.Remove(existing);

                    License.Instance.SaveOnDevice();
                    PurchaseLog.Info("RemoveUnconsumedPurchase(): {0}", purchase);
                }
            }
            catch (Exception ex)
            {
                // The purchase is logged in its save-string form alongside the list count.
                PurchaseLog.Error("RemoveUnconsumedPurchase() - failed with exception: {0}, {1}, {2}",
                    UnconsumedPurchases.Count,
                    purchase.GetSaveString(), ex);
            }
        }

        public List<AppStore.PurchaseData> ApplyPurchases(IForm uiContext, bool showFailureMessages)
        {
            // Null means either nothing to do or no failures; otherwise the list holds the
            // purchases whose ApplyPurchase returned false.
            if (!HasUnConsumedPurchases)
            {
                return null; //Nothing to do
            }

            List<AppStore.PurchaseData> failed = null;
            List<AppStore.PurchaseData> copy;
            lock (UnconsumedPurchases)
            {
                // The loop works on a copy because RemoveUnconsumedPurchase can change the real
                // list during it.
                copy = new List<AppStore.PurchaseData>(UnconsumedPurchases);
            }

            var handler = new AppStore.PurchaseHandler(uiContext, this);
            foreach (var pd in copy)
            {
                if (pd.IsPaymentComplete && !pd.WasAcknowledged)
                {
                    // Paid purchases are acknowledged with the store before any attempt to apply
                    // them.
                    AppStore.Instance.AcknowledgePurchase(pd);
                }

                if (pd.ShouldBeApplied)
                {
                    if (!handler.ApplyPurchase(pd))
                    {
                        if (failed == null)
                        {
                            failed = new List<AppStore.PurchaseData>();
                        }
                        failed.Add(pd);
                    }
                    else
                    {
                        handler.HandlePurchaseCompleted(pd.Option, pd, null, 3);
                    }
                }
                else
                {
                    // Not sure why this is here, but also this should happen on the server, above:
                    if (pd.IsMissingFromStore)
                    {
                        PurchaseLog.Error("ApplyPurchase() - called for Purchase not found on the Store: {0}", pd);
                    }

                    if (pd.ShouldPurgeStoreRecord)
                    {
                        PurchaseLog.Warn("ApplyPurchase() - found EXPIRED purchase: {0}, {1}", pd.DaysSincePurchase(), pd.GetSaveString());
                        // An expired purchase is consumed (if the store still has it) and removed
                        // only after the log buffer uploads; a sandbox purchase is consumed in
                        // either case.
                        if (PurchaseLog.UploadBuffer("ExpiringBadPurchase"))
                        {
                            if (!pd.IsMissingFromStore)
                            {
                                AppStore.ConsumePurchase(pd);
                            }
                            RemoveUnconsumedPurchase(pd);
                        }

                        if (pd.IsFromSandbox)
                        {
                            AppStore.ConsumePurchase(pd);
                        }
                    }
                    else if (pd.IsPaymentPending)
                    {
                        PurchaseLog.Warn("ApplyPurchase() - awaiting PendingPayment: {0}, {1}", pd.ShortDescription, pd.GetSaveString());
                    }
                    else if (pd.IsFromSandbox)
                    {
                        PurchaseLog.Warn("ApplyPurchase() - denied, from sandbox: {0}, {1}", pd.ShortDescription, pd.GetSaveString());
                    }
                    else
                    {
                        PurchaseLog.Warn("ApplyPurchase() - found purchase with issue: {0}, {1}", pd.ShortDescription, pd.GetSaveString());
                    }
                }

                if (showFailureMessages)
                {
                    // This runs for every purchase in the copy, whichever branch it took, so an
                    // applied purchase also reaches HandlePurchaseCompleted here.
                    handler.HandlePurchaseCompleted(pd.Option, pd, null, 3);
                }
            }

            PurchaseLog.Info("ApplyPurchases() - all complete");
            // The server refresh and the save run after every purchase has been handled, whether
            // or not any failed.
            Server.UserRefresh(this);

            License.Instance.SaveOnDevice();

            return failed;
        }

        #region Save

        private void _SerializeUnconsumedPurchasesToText(System.IO.TextWriter writer)
        {
            // Client Only:
            if (Server.IsThisTheServer)
            {
                return;
            }
            // The count line comes first so the reader knows how many purchase lines follow. Each
            // purchase is flattened to one line, because the reader takes exactly one line per
            // purchase.
            int count = UnconsumedPurchases.Count;
            bool hasPurchases = (count > 0);

            writer.WriteLine(count.ToString());
            if (hasPurchases)
            {
                foreach (var p in UnconsumedPurchases)
                {
                    string saveStr = _RemoveLines(p.GetSaveString());
                    writer.WriteLine(saveStr);
                }
            }
        }

        // These methods to work around MIGRATE's Textbox's interpretation of strings.
        private static string _RemoveLines(string multiLine)
        {
            // Lines are joined with "~!~", so "a\nb" becomes "a~!~b". A trailing line break is
            // dropped, and an empty first line leaves the builder empty, so no separator marks it.
            using (StringReader reader = new StringReader(multiLine))
            {
                var sb = new System.Text.StringBuilder(multiLine.Length + 100);
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        return sb.ToString();
                    }

                    if (sb.Length > 0)
                    {
                        sb.Append("~!~");
                    }
                    sb.Append(line);
                }
            }
        }
        private static string _RestoreMultiLine(string singleLine)
        {
            // Text before each "~!~" is written with WriteLine and the remainder with Write, so
            // "a~!~b" becomes "a", a line break, then "b", with no trailing break.
            var sb = new System.Text.StringBuilder(singleLine.Length + 10);
            StringWriter writer = new StringWriter(sb); // Avoids Environment.NewLine of the StringBuilder().AppendLine();
            int lastIdx = 0;
            string substr;
            while (true)
            {
                int idx = singleLine.IndexOf("~!~", lastIdx);
                bool end = (idx < 0);

                if (end)
                {
                    substr = singleLine.Substring(lastIdx);
                    writer.Write(substr);
                }
                else
                {
                    int len = idx - lastIdx;
                    substr = singleLine.Substring(lastIdx, len);
                    lastIdx = idx + 3; // += "~!~".Length;

                    writer.WriteLine(substr);
                }

                if (end)
                {
                    break;
                }
            }

            writer.Close();
            return sb.ToString();
        }

        #endregion

        private static void _DeserializeUnconsumedPurchases(UserAccount ua, System.IO.TextReader reader)
        {
            // Client Only:
            if (Server.IsThisTheServer)
            {
                return;
            }
            var dataCountStr = reader.ReadLine();
            // The count starts at 0, so no purchase lines are read unless a count parses.
            int dataCount = 0;
            Utilities.TryParse(dataCountStr, ref dataCount);

            var purchases = new List<AppStore.PurchaseData>();
            for (int j = 0; j < dataCount; j++)
            {
                var line = reader.ReadLine();
                // Lines that fail to parse are logged and dropped, but each one has still been
                // read, so the reader stays aligned.
                line = _RestoreMultiLine(line);
                var pd = AppStore.PurchaseData.CreateFromText(line);
                if (pd != null)
                {
                    purchases.Add(pd);
                }
                else
                {
                    Log.Error("User.Deserialize() - found incorrect token count for UnconsumedPurchase: {0}, {1}", j, line);
                }
            }

            lock (ua.UnconsumedPurchases)
            {
                // The list is replaced in one locked step, so an enumeration never sees it
                // half-filled.
                ua.UnconsumedPurchases.Clear();
                ua.UnconsumedPurchases.AddRange(purchases);
            }
        }

        #endregion // Purchases
    }
}
