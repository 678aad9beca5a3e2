/*
 * Builds and caches the per-platform catalogue of subscription purchases, looks entries up by
 * purchase code or by type and duration, and applies a purchase to a user account. The catalogue
 * holds a base plan, two add-ons and three base bundles. Apply first runs _Apply for the purchased
 * option, then runs it again for each add-on code a bundle carries, then prunes device IDs and
 * re-attaches the local license on clients. _Apply either extends a live option or creates one
 * starting now, and for add-ons _ApplyProrate turns any end date past the subscription's into
 * extra base time, priced by the combined annual cost. Static state is one cached list keyed by
 * the last platform asked for, so a lookup for another platform rebuilds and replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using lorriRo.Data;

namespace lorriRo.Licensing
{
	/// <summary>
	/// Describes selecting one level of subscriptions.
	/// </summary>
	internal class PurchaseOption
	{
		/// <summary>
		/// Multiplatform entries are built with PlatformType.All rather than the requested
		/// platform; this value is passed to SubscriptionOption.Create when _Apply makes a new
		/// option.
		/// </summary>
		public PlatformType AppliedToPlatform;
		public string DisplayName;
		public SubscriptionDuration Duration;
		public LSbT SubscriptionType;
		public Price Price;
		/// <summary>
		/// PurchaseCode is what every GetOption(string, ...) lookup and every add-on list matches
		/// on; PurchaseCode2 is what validation JSON sends under the "PurchaseCode" key.
		/// </summary>
		public string PurchaseCode, PurchaseCode2;
		public string Description;
		/// <summary>
		/// For bundle entries, _AddOption fills this with the purchase codes of the bundle's add-on
		/// parts, in the order given; Apply uses it to apply each part after the base.
		/// </summary>
		public List<string> AddOnPurchaseCodes = new List<string>();

		public string GetFullName(bool indicatePlatform)
		{
			// Produces the display name followed by the duration name in parentheses, e.g. "
			// (1-Year)" for OneYear.
			return DisplayName + " (" + Duration.DisplayName + ")";
		}

		/// <summary>
		/// Bundles are typed Base, so only the standalone Multiplatform entry answers true.
		/// </summary>
		public bool IsPlatformSupportAddOn { get { return SubscriptionType == LSbT.Multiplatform; } }

		public PurchaseOption(PlatformType platform, string displayName, SubscriptionDuration duration, Price price, string purchaseCode, string description, LSbT subType)
		{
			AppliedToPlatform = platform;
			DisplayName = displayName;
			Duration = duration;
			SubscriptionType = subType;
			Price = price;

			// PurchaseCode2 starts equal to the code and is replaced by a fixed code only when the
			// code contains the given substring; lookups are unaffected because they use
			// PurchaseCode.
			PurchaseCode = purchaseCode;
			PurchaseCode2 = purchaseCode;			// temp fix for Server bad code mapping
			if (purchaseCode.Contains("ManyDevice"))
				PurchaseCode2 = "lorriRo.iOS.AddOn.Upgrade.OneYear.NONRenewing";
			Description = description;
		}

		public override string ToString()
		{
			// Duration prints through its ToString, which returns its display name.
			return "Purchase[" + DisplayName + ", " + Duration + ", " + Price + "]";
		}

		public string GetExplanation(License lic)
		{
			Subscription sub = lic.PaidSubscription;
			if (sub != null)
			{
				_ = sub.BaseSubscription.IsExpired;
			}
			return "";
		}

		public static PurchaseOption GetOption(string purchaseCode, PlatformType platform)
		{
			List<PurchaseOption> options = GetAvailableOptions(platform);
			// Returns null when no entry in the platform's catalogue has this code.
			return GetOption(purchaseCode, options);            // not found should never happen...
		}

		public static PurchaseOption GetOption(string purchaseCode, List<PurchaseOption> allOptions)					  
		{
			// String == is an ordinal, case-sensitive comparison, and the first match in list
			// order wins.
			foreach (PurchaseOption option in allOptions)
			{
				if (option.PurchaseCode == purchaseCode)
					return option;
			}
			return null;                            // not found should never happen...
		}

		// this isn't incredibly efficent but, it is a simple way to ensure uniqueness (not always, will dupe LSbT.IFR and LSbT.IFR|MP)
		private static PurchaseOption _FindOption(LSbT type, List<PurchaseOption> options)
		{
			foreach (PurchaseOption option in options)
			{
				if (option.SubscriptionType == type)
					return option;
			}
			return null;
		}

		public static PurchaseOption MergeOptions(List<PurchaseOption> options, PlatformType platform)
		{
			// Null or empty input yields null, and a single option is returned unchanged.
			if (options == null || options.Count == 0)
				return null;

			PurchaseOption firstOption = options[0];

			if (options.Count > 1)			// create a bundle out of first 2 options and forget the rest...
			{
				// Only a Base first option can be upgraded. IFR and/or Multiplatform anywhere in
				// the list picks the bundle: Base+IFR+MP gives the IFR_MP bundle, while Base with
				// neither keeps the plain base. Any other first type is logged and returned as it
				// is.
				if (firstOption.SubscriptionType == LSbT.Base)
				{
					PurchaseOption ifr = _FindOption(LSbT.IFR, options);
					PurchaseOption mp = _FindOption(LSbT.Multiplatform, options);

					if (ifr != null)
					{
						if (mp != null)
							firstOption = GetOption(SubscriptionOption.Base.PurchaseCode_with_IFR_MP_Year, platform);
						else
							firstOption = GetOption(SubscriptionOption.Base.PurchaseCode_with_IFR_Year, platform);
					}
					else if (mp != null)
						firstOption = GetOption(SubscriptionOption.Base.PurchaseCode_with_MP_Year, platform);
				}
				else
					Log.Error("PurchaseOption.MergeOptions() - unexpected first option: {0}", firstOption);
			}
			return firstOption;
		}

		public List<PurchaseOption> Apply(UserAccount account, string deviceID, int addedDays, out string failureMsg, PlatformType platform)
		{
            failureMsg = null;
            // The same list is handed to _Apply and to the add-on lookups, so all of them resolve
            // against one catalogue.
            List<PurchaseOption> allOptions = GetAvailableOptions(platform);
            List<PurchaseOption> addOnsFailed = new List<PurchaseOption>();

            bool success = _Apply(account, deviceID, addedDays, allOptions, ref failureMsg);
            PurchaseLog.Info("Option.Apply() - result: {0}", success);
            try
            {
                // Add-ons are applied only when the primary step succeeded and this is a Base
                // entry carrying codes, i.e. a bundle; a standalone add-on goes straight to the
                // device check.
                if (success && SubscriptionType == LSbT.Base && AddOnPurchaseCodes.Count > 0)   // apply other IAP purchases too
                {
                    foreach (string addOnPurchaseCode in AddOnPurchaseCodes)
                    {
                        PurchaseOption option = GetOption(addOnPurchaseCode, allOptions);
                        // Base codes are skipped, so a bundle cannot re-apply its base, and each
                        // add-on receives the same addedDays bonus.
                        if (option != null && option.SubscriptionType != LSbT.Base)
                        {
                            success = option._Apply(account, deviceID, addedDays, allOptions, ref failureMsg);
                            // success is overwritten for each add-on and failureMsg keeps only the
                            // last failure, so the returned list is the full record of what
                            // failed.
                            if (!success)
                            {
                                failureMsg = "Failed to Apply Add-On: " + option.DisplayName;
                                PurchaseLog.Error("Option.Apply() - AddOn Failed to apply: {0}, {1}", addedDays, option.PurchaseCode);
                                addOnsFailed.Add(option);
                            }
                        }
                    }
                }
                else
                {
                    PurchaseLog.Info("Option.Apply() - No Add-Ons Found");
                }

                Subscription sub = account.PaidSubscription;
                if (sub != null)
                {
                    bool changedDevices = false;
                    // Walks backwards so that RemoveAt does not shift entries not yet visited.
                    for (int i = sub.DeviceIDs.Count - 1; i >= 0; i--)
                    {
                        string check_id = sub.DeviceIDs[i];
                        if (!sub.SupportsPlatform(platform))
                        {
                            PurchaseLog.Warn("Options.Apply() - removing Device: {0}, {1}", i, check_id);
                            sub.DeviceIDs.RemoveAt(i);
                            changedDevices = true;
                        }
                    }

                    if (changedDevices)     // we removed any deviceIDs that don't support the subscription (e.g. 1 IAP device, 1 non-IAP device), re-attach to account
                    {
                        PurchaseLog.Warn("Options.Apply() - Detaching Device: {0}", Server.IsThisTheServer);
                        if (!Server.IsThisTheServer)        // attaching doesn't set account, yet it will mess up license time if done in main thread
                        {
                            // Passes the local license's own user rather than the account
                            // argument, then persists the license on the device.
                            License.Instance.AttachDeviceToAccount(null, License.Instance.User);
                            License.Instance.SaveOnDevice();
                        }
                        PurchaseLog.Info("Option.Apply() - to paid subscription: {0}", sub);
                    }
                    else
                    {
                        PurchaseLog.Info("Option.Apply() - no changes made to Devices supported by subscription: {0}", sub);
                    }
                }
                else
                {
                    PurchaseLog.Warn("Option.Apply() - no paid subscription: {0}", this.PurchaseCode);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the add-on or device phase is reported through failureMsg, and
                // the add-ons collected so far are still returned.
                failureMsg = "Failed to Apply Purchase on Device: " + ex.Message;
                PurchaseLog.Error("Option.Apply() - exception: {0}, {1}", this.PurchaseCode, ex);
            }
            PurchaseLog.Info("Option.Apply() - completed: {0}", addOnsFailed.Count);
            // An empty list means no add-on failed. The caller must still check failureMsg, which
            // the primary _Apply or the device phase may have set.
            return addOnsFailed;
        }

        public bool _Apply(UserAccount account, string devID, int addedDays, List<PurchaseOption> allOptions, ref string failureMsg)
        {
            try
            {
                Subscription sub = account.PaidSubscription;
                SubscriptionOption existingOption = null;
                if (sub != null)
                {
                    // The lookup uses this option's own type, so a bundle (typed Base) finds and
                    // extends the existing base option.
                    existingOption = sub.GetOption(this.SubscriptionType);
                }
                else
                {
                    // A new subscription gets the purchased duration only for Base. An add-on
                    // bought with no subscription starts a base of zero length, and _ApplyProrate
                    // may then move the add-on's extra time into it.
                    SubscriptionDuration dur = ((this.SubscriptionType == LSbT.Base) ? this.Duration : SubscriptionDuration.Zero);
                    sub = Subscription.Create(DeviceInfo.GetPlatformType(devID), devID, dur);
                    sub.BaseSubscription.ExtendDuration(addedDays);
                    account.PaidSubscription = sub;
                }

                // A live option is extended from its current end, so renewing early keeps the
                // remaining time; an expired or missing option restarts from now.
                if (existingOption != null && !existingOption.IsExpired)
                {
                    // purchase, update subscription end date with added receipt time
                    existingOption.ExtendDuration(this.Duration);
                    existingOption.ExtendDuration(addedDays);
                }
                else    // new start time to current time
                {
                    DateTime startDate = lorriRo.Licensing.LicenseDate.GetNow();                // account for renew later
                    DateTime endDate = Duration.ExtendEndDate(startDate);      // might lose half a day for renew later, but subtracting from start cut off lifetime filter check

                    startDate = startDate.AddDays(-1);         // expired already
                    // Example for OneYear: the end is now plus 12 months plus 2 days, set by
                    // ExtendEndDate, and the start is one day before now; addedDays then goes on
                    // top of the end.
                    existingOption = SubscriptionOption.Create(sub, AppliedToPlatform, SubscriptionType, startDate, endDate);
                    existingOption.ExtendDuration(addedDays);
                    sub.SetOption(existingOption);
                }

                // Only add-ons are prorated, because the base's time is the reference that the
                // add-ons are aligned to.
                if (SubscriptionType != LSbT.Base)
                {
                    _ApplyProrate(sub, existingOption, allOptions);
                }

                if (!Server.IsThisTheServer) // Fixes iOS Purchase Crash: attaching doesn't set account, yet it will mess up license time if done in main thread
                {
                    License.Instance.AttachDeviceToAccount(null, account);
                    License.Instance.SaveOnDevice();
                }
                // Returns true once the local state is updated; any exception instead yields
                // false, sets failureMsg and sends an error report.
                return true;
            }
            catch (Exception ex)
            {
                failureMsg = "Attempt to Apply Purchase Locally Failed: " + ex.Message;
                Server.ErrorReport(account, "PurchaseOption.Apply() failed: " + this?.ToString() + "\nException: " + ex.ToString());
                PurchaseLog.Error("PurchaseOption.Apply() - failed with exception: {0}, {1}", this, ex);
                return false;
            }
        }

        // taken from server code- I bet this needs some cleaning up... overlapping dates etc.
        private void _ApplyProrate(Subscription sub, SubscriptionOption opt, List<PurchaseOption> allOptions)
        {
            // Example: if the add-on ends 100 days after the subscription, daysDiff is 100.
            TimeSpan diff = opt.EndDate - sub.EndDate;
            double daysDiff = diff.TotalDays;
            // Also returns when the add-on ends earlier, since a negative difference is below the
            // threshold.
            if (daysDiff < 0.5)	   // if no diff, every millisecond different stacks up a renewal... count it as no diff, close enough anyway
            {
                return;
            }

            // otherwise new end date was larger... prorate into base
            List<SubscriptionOption> existing = new List<SubscriptionOption>(3);
            // The baseline cost starts at the base's annual price and grows by the price of each
            // other option that ends within two days of the subscription.
            Price existingPrice = sub.BaseSubscription.AnnualPrice;				// compute new cost by the price of all combined

            IEnumerable<SubscriptionOption> options = sub.GetOptions();
            foreach (SubscriptionOption option in options)
            {
                if (!ReferenceEquals(option, opt))
                {
                    diff = option.EndDate - sub.EndDate;
                    if (Math.Abs(diff.TotalDays) < 2)		// close enough end date same as base? If it differed by more than 48 hours, probably data set error prior to IAP
                    {
                        existing.Add(option);
                        existingPrice.Cents += option.AnnualPrice.Cents;         // pro-rate existing accordingly...
                    }
                }
            }

            // Priced by the first OneYear entry of this type, which is the standalone add-on, not
            // a bundle.
            PurchaseOption matchingOption = GetOption(SubscriptionType, SubscriptionDuration.OneYear, allOptions);
            Price combinedPrice = Price.FromCents(existingPrice.Cents + matchingOption.Price.Cents);        // prorate from original purchase
            // Worked example: add-on price 1000 cents, base plus aligned options 3000 cents,
            // daysDiff 100. Combined is 4000; (100/365)*1000 = 273.97, truncated to 273 cents; 273
            // / 4000 * 366 ≈ 24.98 days added to the base.
            double existingToAdd = (double)(Price.FromCents((int)((daysDiff / 365.0) * (matchingOption.Price.Cents))).Cents) / (double)combinedPrice.Cents * 366.0;
            sub.BaseSubscription.ExtendDuration(existingToAdd);

            DateTime newEndDate = sub.BaseSubscription.EndDate;
            // The add-on and every aligned option are moved to the base's new end, so all parts
            // expire together.
            opt.EndDate = newEndDate;
            foreach (SubscriptionOption option in existing)
            {
                option.EndDate = newEndDate;
            }
        }

        // patch to allow server to observe, not part of client at present
        protected double _ConvertSubscriptionDuration(double existingDays, Price existingPrice, Price convertedPrice)
        {
            // this is rough, don't have start time of the original purchase, we just extend it automatically anyways
            return (double)existingPrice.Cents / convertedPrice.Cents * existingDays;
        }

		#region Options Configuration - Must be the same on Client(s) and Server
        /// <summary>
        /// Cache of the last built list. GetAvailableOptions returns this same instance for a
        /// repeated platform, so any change to it is seen by every caller.
        /// </summary>
        private static List<PurchaseOption> _availableOptions;
        private static PlatformType _lastPlatformType;

		static PurchaseOption()
        {
		}

        public static List<PurchaseOption> GetAvailableOptions(PlatformType platform)
        {
            // Only the last platform is compared with Equals, so alternating between platforms
            // rebuilds the list each time.
            if (_availableOptions != null && platform.Equals(_lastPlatformType))
            {
                return _availableOptions;
            }

            bool ios = platform.IsIOS;
            List<PurchaseOption> allOptions = new List<PurchaseOption>(8);

            // Both branches build the same six entries in the same order; only the purchase codes
            // differ, using the _iOS variants here.
            if (platform.IsIOS)
            {
                // Order matters here. Standalone Base, IFR and Multiplatform must come before the
                // bundles, because _AddOption resolves each bundle's add-on codes from entries
                // already in the list. It also means type lookups for Base return the plain base,
                // which is the first Base entry.
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual,
                    SubscriptionOption.Base.PurchaseCode_Year_iOS, SubscriptionOption.Base.PurchaseDescription, LSbT.Base);
                _AddOption(allOptions, platform, SubscriptionOption.IFR.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.IFR.Price_Annual,
                    SubscriptionOption.IFR.PurchaseCode_Year_iOS, SubscriptionOption.IFR.PurchaseDescription, LSbT.IFR);
                _AddOption(allOptions, PlatformType.All, SubscriptionOption.Multiplatform.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.Multiplatform.Price_Annual,
                    SubscriptionOption.Multiplatform.PurchaseCode_Year_iOS, SubscriptionOption.Multiplatform.PurchaseDescription, LSbT.Multiplatform);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_IFR, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_IFR,
                    SubscriptionOption.Base.PurchaseCode_with_IFR_Year_iOS, SubscriptionOption.Base.PurchaseDescription_with_IFR, LSbT.Base, LSbT.IFR);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_MP, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_MP,
                    SubscriptionOption.Base.PurchaseCode_with_MP_Year_iOS, SubscriptionOption.Base.PurchaseDescription_with_MP, LSbT.Base, LSbT.Multiplatform);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_IFR_MP, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_IFR_MP,
                    SubscriptionOption.Base.PurchaseCode_with_IFR_MP_Year_iOS, SubscriptionOption.Base.PurchaseDescription_with_IFR_MP, LSbT.Base, LSbT.IFR, LSbT.Multiplatform);
            }
            else
            {
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual,
                    SubscriptionOption.Base.PurchaseCode_Year, SubscriptionOption.Base.PurchaseDescription, LSbT.Base);
                _AddOption(allOptions, platform, SubscriptionOption.IFR.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.IFR.Price_Annual,
                    SubscriptionOption.IFR.PurchaseCode_Year, SubscriptionOption.IFR.PurchaseDescription, LSbT.IFR);
                _AddOption(allOptions, PlatformType.All, SubscriptionOption.Multiplatform.PurchaseName, SubscriptionDuration.OneYear, SubscriptionOption.Multiplatform.Price_Annual,
                    SubscriptionOption.Multiplatform.PurchaseCode_Year, SubscriptionOption.Multiplatform.PurchaseDescription, LSbT.Multiplatform);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_IFR, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_IFR,
                    SubscriptionOption.Base.PurchaseCode_with_IFR_Year, SubscriptionOption.Base.PurchaseDescription_with_IFR, LSbT.Base, LSbT.IFR);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_MP, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_MP,
                    SubscriptionOption.Base.PurchaseCode_with_MP_Year, SubscriptionOption.Base.PurchaseDescription_with_MP, LSbT.Base, LSbT.Multiplatform);
                _AddOption(allOptions, platform, SubscriptionOption.Base.PurchaseName_with_IFR_MP, SubscriptionDuration.OneYear, SubscriptionOption.Base.Price_Annual_with_IFR_MP,
                    SubscriptionOption.Base.PurchaseCode_with_IFR_MP_Year, SubscriptionOption.Base.PurchaseDescription_with_IFR_MP, LSbT.Base, LSbT.IFR, LSbT.Multiplatform);
            }

            // Replaces the cache with this platform's list.
            _availableOptions = allOptions;
            _lastPlatformType = platform;
            return allOptions;
        }

		private static void _AddOption(List<PurchaseOption> options, PlatformType platform, string displayName, SubscriptionDuration duration, Price price, string purchaseCode, string description, params LSbT[] subTypes)
		{
			// The first type becomes the entry's SubscriptionType and the rest name add-ons:
			// (Base, IFR, Multiplatform) gives a Base entry whose AddOnPurchaseCodes hold the IFR
			// code, then the Multiplatform code.
			PurchaseOption option = new PurchaseOption(platform, displayName, duration, price, purchaseCode, description, subTypes[0]);
			for (int i = 1; i < subTypes.Length; i++)
			{
				LSbT type = subTypes[i];
				PurchaseOption iapOption = GetOption(type, duration, options);
				if (iapOption != null)
				{
					option.AddOnPurchaseCodes.Add(iapOption.PurchaseCode);
				}
				else
				{
					// A missing add-on is logged and left out, and the bundle is still added with
					// fewer codes.
					Log.Error("PurchaseOption._AddOption() - failed to find existing option: {0}, {1}", type, duration);
				}
			}
			options.Add(option);
		}

		public static List<PurchaseOption> GetOptions(License lic, PlatformType platform)
		{
			List<PurchaseOption> allOptions = GetAvailableOptions(platform);
			return GetOptions(lic, allOptions);
		}
		
		public static List<PurchaseOption> GetOptions(License lic, List<PurchaseOption> allOptions)
		{
			// Works on a copy so that the cached catalogue is not shortened.
			List<PurchaseOption> options = new List<PurchaseOption>(allOptions);

            // display a shortened list if their previous subscription isn't expired, we don't need to remind them about the full plans, just the renew screen to reload data since it should be cached on our server
            bool exp60 = lic.TimeTilExpiration.TotalDays > 60.0;

			for (int i = options.Count - 1; i >= 0; i--)
			{
				// Reads from allOptions, which matches options index for index here because
				// removals go from the end backwards.
				PurchaseOption option = allOptions[i];
                if (exp60)      // no 1 month option if their license isn't due hardly after creating one
                {
                    // Example: with 90 days left, entries of 3 months or fewer (ThreeMonths,
                    // SixtyDays, ThirtyDays, Zero) are dropped and OneYear and Lifetime stay; with
                    // 60 or fewer days left nothing is dropped.
                    if (option.Duration.Months <= 3)
                        options.RemoveAt(i);
                }
			}
			return options;
		}

		/// <summary>
		/// Return the combined price of the given subscription types
		/// </summary>
		public static Price GetPrice(SubscriptionDuration duration, List<PurchaseOption> allOptions, params LSbT[] types)
		{
			// Adds the cents of the first match for each type. A type with no match adds nothing
			// and a repeated type counts twice; for example, (Base, IFR) at OneYear sums the
			// standalone base and IFR prices.
			Price price = Price.Zero;
			foreach (LSbT type in types)
			{
				PurchaseOption option = GetOption(type, duration, allOptions);
				if (option != null)
				{
					price.Cents += option.Price.Cents;
				}
			}
			return price;
		}

		public static PurchaseOption GetOption(LSbT type, SubscriptionDuration duration, PlatformType platform)
		{
			List<PurchaseOption> allOptions = GetAvailableOptions(platform);
			return GetOption(type, duration, allOptions);
		}

		public static PurchaseOption GetOption(LSbT type, SubscriptionDuration duration, List<PurchaseOption> allOptions)
		{
		    foreach (PurchaseOption option in allOptions)
		    {
		        // Matches on type and month count only, ignoring the display name, and the first
		        // match in list order wins.
		        if (option.SubscriptionType == type && option.Duration.Months == duration.Months)
		            return option;
		    }
		    return null;			// not found should never happen...
		}
		#endregion

		#region JSON Serialization
        public void JsonSerializeForValidation(JsonObject obj)
        {
            // Writes PurchaseCode2, not PurchaseCode, under the "PurchaseCode" key.
            _SerializeFieldValues(obj, "PurchaseCode");
        }
        void _SerializeFieldValues(JsonObject obj, params string[] fieldNames)
        {
            foreach (string fieldName in fieldNames)
            {
                string value = _GetFieldValue(fieldName);
                // _GetFieldValue returns null for an unsupported field name, and the key is then
                // simply left out.
                if (value != null)
                {
                    obj.Add(fieldName, value);
                }
            }
        }
        string _GetFieldValue(string fieldName)
        {
            if (fieldName == "PurchaseCode")
                return PurchaseCode2;
            else
                Log.Error("PurchaseOption._GetField() - unsupported field: {0}", fieldName);
            return null;
        }
		#endregion
	}
}
