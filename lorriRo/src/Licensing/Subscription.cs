/*
 * Models one subscription as a base plan plus optional add-ons, and keeps the list of device IDs
 * it may run on. The add-ons sit in a five-slot array indexed by the LSbT value: slot 0 holds the
 * base plan and stays filled after construction, and the other slots hold add-ons or null.
 * Validity checks use the base expiry, a per-device allowance and the local device's position in
 * DeviceIDs. Some of these checks can remove the local device from that list. Serialize and
 * Deserialize write and read the same line-based text layout, and the date helpers keep that
 * layout parseable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Licensing
{
    class Subscription
    {
        /// <summary>
        /// Trial subscriptions skip the platform prefix in ToString, may always buy a base plan,
        /// and may not buy add-ons.
        /// </summary>
        public bool IsTrial = false;
        private const int ThresholdForUpgrading_Days = 30;
        private const int MaxSubscriptionMonths = 10;

        #region Properties
        /// <summary>
        /// The constructor fills slot 0, so the base option is never null afterwards; StartDate and
        /// EndDate read and write through it.
        /// </summary>
        public SubscriptionOption BaseSubscription => _options[0];
        public DateTime StartDate { get { return BaseSubscription.StartDate; } set { BaseSubscription.StartDate = value; } }
        public DateTime EndDate { get { return BaseSubscription.EndDate; } set { BaseSubscription.EndDate = value; } }
        /// <summary>
        /// True only when both the base plan and the IFR add-on are unexpired.
        /// </summary>
        public bool IncludesIFR => !BaseSubscription.IsExpired && IncludesOption(LSbT.IFR);
        /// <summary>
        /// Returns null when slot 1 is empty or holds another option type.
        /// </summary>
        public SubscriptionOption.IFR IFRSubscription => _options[1] as SubscriptionOption.IFR;
        public SubscriptionOption.Multiplatform MultiPlatformSubscription => _options[4] as SubscriptionOption.Multiplatform;
        #endregion

        /// <summary>
        /// Starts from the base end date and takes the earliest EndDate of any non-null slot,
        /// expired ones included, so an option that ended earlier wins.
        /// </summary>
        public DateTime GetTimeOfFirstOptionExpiration()
        {
            DateTime firstOptionExpiration = EndDate;
            foreach (var option in _options)
                if (option != null && option.EndDate.Ticks < firstOptionExpiration.Ticks)
                    firstOptionExpiration = option.EndDate;
            return firstOptionExpiration;
        }

        /// <summary>
        /// Casts the enum straight to a slot index, so LSbT values must stay within 0–4 to match
        /// the array.
        /// </summary>
        public bool IncludesOption(LSbT type)
        {
            var option = _options[(byte)type];
            if (option != null && !option.IsExpired)
                return true;
            return false;
        }

        /// <summary>
        /// Decides whether the local device is a secondary device that needs a Multiplatform
        /// add-on. DeviceIDs[0] is treated as the base device. For example, with [A,B,C] and the
        /// local device C at index 2 this returns true, and a local device missing from a list of
        /// two or more also returns true.
        /// </summary>
        public bool LocalDeviceRequiresMultiplatform
        {
            get
            {
                if (DeviceIDs.Count <= 1)   // If there's only ONE device ID, then we're not transfering from one device to another
                    return false;
                string localDevID = DeviceInfo.GetLocalDeviceID();
                string baseDevID = DeviceIDs[0];
                if (localDevID == baseDevID)   // Using the IPad 'host' device
                    return false;

                int localIndex = DeviceIDs.IndexOf(localDevID);
                if (DeviceIDs.Count >= 3 && localIndex >= 2)    // If our device isn't found until the 3rd position, it doesn't step on the 4th
                    return true;
                if (localIndex < 0 && DeviceIDs.Count >= 2) // If the 2nd device is NOT our device ... this is a second active device
                    return true;
                if (localIndex != 1)
                    Log.Warn("Subscription.LocalDeviceRequiresMultiplatform() - bug, index not '1': {0}, {1}", localIndex, DeviceIDs.Count);

                // At this point the local device is the second entry, and the answer then depends
                // only on the base device's platform.
                PlatformType baseDevicePlatform = DeviceInfo.GetPlatformType(baseDevID);
                if (baseDevicePlatform.IsDevice)   // Second Device can be on ANY platform for iOS, Android Phone, Android Tablet, or IPad sub-license base device
                    return false;
                if (baseDevicePlatform.Includes(DeviceInfo.LocalPlatform))   // This second device can be the same base platform as the base device, assume it has a paid platform transfer
                    return false;
                return true;
            }
        }

        #region Static Configuration Data
        /// <summary>
        /// This is the hard cap used by IsAbleToSupportAnotherDevice; the current allowance comes
        /// from NumberOfDevicesSupported.
        /// </summary>
        public static int MaxDevicesPerSubscription = 4;
        /// <summary>
        /// Used by CanOptionBePurchased: an active base plan with more than this many days left
        /// cannot be bought again.
        /// </summary>
        public static readonly int MaxSubscriptionDays = 310;
        /// <summary>
        /// Fixes the order of the list that GetPlatformTypes returns.
        /// </summary>
        private static PlatformType[] s_PlatformTypes = { PlatformType.Device, PlatformType.iOS, PlatformType.Android };
        #endregion

        #region Data
        /// <summary>
        /// Limits the device warnings in IsValidForThisDevice to one per instance.
        /// </summary>
        internal bool _hasLoggedInvalidDevice = false;

        /// <summary>
        /// Order matters: index 0 is the base device, and positions beyond the allowance are the
        /// ones that get rejected or removed.
        /// </summary>
        public List<string> DeviceIDs = new List<string>(5);
        private SubscriptionOption[] _options = new SubscriptionOption[5]; // null for those without it
        #endregion

        #region Constructor
        /// <summary>
        /// Keeps the default empty list when deviceIDs is null; otherwise copies the given IDs in
        /// order.
        /// </summary>
        public Subscription(PlatformType platform, DateTime startDate, DateTime endDate, params string[] deviceIDs)
        {
            var baseSubscription = new SubscriptionOption.Base(this, platform, startDate, endDate);
            _options[0] = baseSubscription;
            if (deviceIDs != null)
                DeviceIDs = new List<string>(deviceIDs);
        }

        public override string ToString()
        {
            try
            {
                SubscriptionOption iFROption = GetOption(LSbT.IFR);
                // An IFR option counts when it is unexpired, or when the base itself is expired,
                // so an expired plan still reports the tier it had.
                var includesIFR = iFROption != null && (!iFROption.IsExpired || BaseSubscription.IsExpired);
                var fullName = IsTrial ? "Trial" : includesIFR ? "IFR" : "VFR";
                string dev_id = "";
                if (!IsTrial)
                {
                    PlatformType platform = BaseSubscription.Platform;
                    fullName = platform.ToString() + " " + fullName;
                }
                // A single ID is shown in full, while two or more IDs are cut to 22 characters
                // each, and only the first four are listed.
                switch (DeviceIDs.Count)
                {
                    case 0:
                        dev_id = "No Devices";
                        break;
                    case 1:
                        dev_id = DeviceIDs[0];
                        break;
                    case 2:
                        dev_id = ShortDevID(DeviceIDs[0]) + "," + ShortDevID(DeviceIDs[1]);
                        break;
                    case 3:
                        dev_id = ShortDevID(DeviceIDs[0]) + "," + ShortDevID(DeviceIDs[1]) + "," + ShortDevID(DeviceIDs[2]);
                        break;
                    default:
                        dev_id = ShortDevID(DeviceIDs[0]) + "," + ShortDevID(DeviceIDs[1]) + "," + ShortDevID(DeviceIDs[2]) + "," + ShortDevID(DeviceIDs[3]);
                        break;
                }
                if (BaseSubscription.IsExpired)
                    return fullName + " (" + FormatDate(StartDate) + " - " + FormatDate(EndDate) + " = EXPIRED)[" + dev_id + "]";

                // The value is truncated toward zero, so 0.9 days left shows as 0days.
                int daysTilExpiration = (int)TimeTilExpiration.TotalDays;
                return fullName + " (" + FormatDate(StartDate) + " - " + FormatDate(EndDate) + " = " + daysTilExpiration + "days) [" + dev_id + "]";
            }
            catch (Exception ex)
            {
                Log.Warn("Subscription.ToString() - failed: {0}", ex.Message);
                return "Subscription<unknown>";
            }
        }

        private string ShortDevID(string devID)
        {
            if (devID.Length <= 22)
                return devID;
            return devID.Substring(0, 22);
        }

        /// <summary>
        /// Uses the same IFR rule as ToString, but omits dates and devices.
        /// </summary>
        public string GetFullName()
        {
            string platform = IsTrial ? "Trial" : BaseSubscription.Platform.ToString();
            SubscriptionOption iFROption = GetOption(LSbT.IFR);
            var includesIFR = iFROption != null && (!iFROption.IsExpired || BaseSubscription.IsExpired);
            string iFROrVFR = includesIFR ? "IFR" : "VFR";
            return platform + " " + iFROrVFR + " Subscription";
        }

        /// <summary>
        /// Without an active Multiplatform add-on, the allowance is two devices. With one, the
        /// allowance is the user's MaxMultiplatformDevices, and it falls back to 4 if reading that
        /// value throws.
        /// </summary>
        public int NumberOfDevicesSupported
        {
            get
            {
                var baseSubscription = BaseSubscription;
                var multiplatformSubscripiton = _options[4];
                var multiplatformArea = multiplatformSubscripiton == null || multiplatformSubscripiton.IsExpired;
                if (multiplatformArea)  // We're in yet-to-be-purchased multiplatform area, still expired subscription
                    return 2;   // The first two valid transfers are ok
                try
                {
                    return License.Instance.User.MaxMultiplatformDevices;
                }
                catch
                {
                    Log.WarnLimited("NumberOfDevicesSupported - null error");
                    return 4;
                }
            }
        }

        /// <summary>
        /// Counts only unexpired add-ons in slots 1–4; the base plan is never counted.
        /// </summary>
        public int OptionCount
        {
            get
            {
                int count = 0;
                for (int i = 4; i >= 1; i--)
                {
                    var option = _options[i];
                    if (option != null && !option.IsExpired)
                        count++;
                }
                return count;
            }
        }

        public SubscriptionOption GetMultiplatformOption() => GetOption(LSbT.Multiplatform);
        public SubscriptionOption GetOption(LSbT type) => _options[(byte)type];

        public SubscriptionOption SetOption(LSbT type, SubscriptionDuration duration)
        {
            SubscriptionOption option = SubscriptionOption.Create(this, type, duration);
            return SetOption(option);
        }
        /// <summary>
        /// Overwrites whatever sits in the slot for option.Type, including slot 0 if the option's
        /// type is the base type.
        /// </summary>
        public SubscriptionOption SetOption(SubscriptionOption option)
        {
            _options[(byte)option.Type] = option;
            return option;
        }

        /// <summary>
        /// An active base plan still counts as expired on a secondary device that needs
        /// Multiplatform, unless that add-on exists and is unexpired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                var isExpired = BaseSubscription.IsExpired;
                if (!isExpired && LocalDeviceRequiresMultiplatform)    // We can be expired OR a base device is using this device
                {
                    var multiSubscription = GetMultiplatformOption();
                    if (multiSubscription == null)
                        isExpired = true;
                    else
                        isExpired = multiSubscription.IsExpired;
                }
                return isExpired;
            }
        }
        public List<SubscriptionOption> GetOptions()
        {
            var options = new List<SubscriptionOption>(5);
            for (int i = 1; i < 5; i++)
            {
                var option = _options[i];
                if (option != null && !option.IsExpired)
                    options.Add(option);
            }
            return options;
        }

        /// <summary>
        /// Sums only active add-ons, while AnnualPrice below also includes the base plan and
        /// expired options.
        /// </summary>
        public Price GetOptionsAnnualPrice()
        {
            var price = Price.Zero;
            for (int i = 4; i >= 1; i--)
            {
                var option = _options[i];
                if (option != null && !option.IsExpired)
                    price.Cents += option.AnnualPrice.Cents;
            }
            return price;
        }

        /// <summary>
        /// Base plan purchases follow their own rules. For add-ons, a duration of three months or
        /// less is refused, as is any purchase while the base is expired or a trial. The device
        /// must also already be listed unless Multiplatform is being bought, and an active option
        /// can only be extended when its end trails the base end by more than two days.
        /// </summary>
        public bool CanOptionBePurchased(PurchaseOption purchase, string devID)
        {
            var optionType = purchase.SubscriptionType;
            var duration = purchase.Duration;

            // The platform comes from the target device ID, not from the local device.
            PlatformType tranferPlatformType = DeviceInfo.DerivePlatformFromID(devID);
            if (optionType == LSbT.BaseSubscription)
            {
                if (IsTrial)
                    return true;
                if (!BaseSubscription.IsExpired)
                {
                    if (BaseSubscription.TimeTilExpiration.TotalDays > Subscription.MaxSubscriptionDays)
                        return false; //  - can't schedule more than 10 months out (year)
                }
                else if (purchase.AppliedToPlatform.Includes(tranferPlatformType)) // If it's the same transfer platform, don't worry about a sub transfer, it gets transfered
                    return true;

                // This covers an active base plan within the 310-day window, and an expired base
                // plan bought for a different platform.
                return IsValidForDevice(devID);
            }

            bool IsThreeMonthOption = duration.Months <= 3;
            if (IsThreeMonthOption)
            {
                if (optionType != LSbT.BaseSubscription)
                    return false;
                if (TimeTilExpiration.TotalDays > 60)
                    return false;
            }

            if (BaseSubscription.IsExpired || IsTrial)
                return false;
            if (!SupportsDevice(devID) && purchase.SubscriptionType != LSbT.Multiplatform) // If this device isn't supported by an existing Multiplaform option, you MUST purchase Multiplatform, no point in adding another IFR to a ipad that already has it
                return false;

            var option = GetOption(optionType);
            if (option == null || option.IsExpired)
                return true; // Not already purchased and not yet expired

            // Example: base 200 days left and option 199 gives a difference of 1, so the purchase
            // is refused; with the option at 100 days left the difference is 100, so it is
            // allowed.
            double durationTilExpiration = option.TimeTilExpiration.TotalDays;
            double baseExpiration = BaseSubscription.TimeTilExpiration.TotalDays;
            double differenceInDays = baseExpiration - durationTilExpiration;
            if (differenceInDays <= 2)   // Already purchased and more than 2 days after the base subscripiton
                return false;
            return true;
        }

        /// <summary>
        /// An existing option is extended even if it has already expired; otherwise a new option is
        /// created. Either way the result is stored back in its slot.
        /// </summary>
        public SubscriptionOption AddOption(LSbT type, SubscriptionDuration duration)
        {
            SubscriptionOption option = GetOption(type);
            if (option != null)
                option.ExtendDuration(duration);
            else
                option = SubscriptionOption.Create(this, type, duration);
            _options[(byte)type] = option;
            return option;
        }
        public SubscriptionOption AddOption(LSbT type, int days)
        {
            SubscriptionOption option = GetOption(type);
            if (option != null)
                option.ExtendDuration(days);
            else
                option = SubscriptionOption.Create(this, type, days);
            _options[(byte)type] = option;
            return option;
        }

        /// <summary>
        /// Checks the local device's position in DeviceIDs, whatever platform is passed. Example:
        /// allowance 2 and [A,B,C] with local C means index 2 is over the allowance, so C is
        /// removed (leaving [A,B]) and true is returned.
        /// </summary>
        private bool _IsThisDeviceLicenseExpired(PlatformType currentPlatform)
        {
            int platformSupport = this.NumberOfDevicesSupported;
            if (DeviceIDs.Count <= platformSupport)
                return false;

            int localIndex = DeviceIDs.IndexOf(DeviceInfo.GetLocalDeviceID()); // Make sure current device doesn't try to use license meant for another device
            // An over-full list that lacks the local device counts as expired for it.
            if (localIndex < 0)
                return true;        // Device wasn't found at all in list

            if (localIndex < platformSupport)
                return false;   // Device platform is properly supported

            
            try
            {
                Log.WarnLimited("License.TooManyDevices: {0} of {1}", localIndex, platformSupport);
                DeviceIDs.RemoveAt(localIndex);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The checks run in order: expiry, then list membership, then the device allowance, then
        /// platform. Any exception makes the device invalid rather than propagating.
        /// </summary>
        public bool IsValidForThisDevice
        {
            get 
            {
                try
                {
                    if (IsExpired)
                        return false;
                    if (!DeviceIDs.Contains(License.Instance.DeviceID))
                    {
                        if (!_hasLoggedInvalidDevice)
                        {
                            _hasLoggedInvalidDevice = true;
                            Log.Warn("LICENSING: Local Device ID not found in list: {0}, {1}", License.Instance.DeviceID, this);
                            foreach (var devID in DeviceIDs)
                                Log.Warn("    Included Device: {0}", devID);
                        }
                        return false;
                    }
                    // This path can remove the local device from DeviceIDs, so a later read of the
                    // list may differ.
                    if (DeviceIDs.Count > this.NumberOfDevicesSupported)
                        if (_IsThisDeviceLicenseExpired(DeviceInfo.LocalPlatform))
                        {
                            if (!_hasLoggedInvalidDevice)
                            {
                                _hasLoggedInvalidDevice = true;
                                Log.Warn("LICENSING: Too many devices for subscription: {0} > {1}, {2}", DeviceIDs.Count, this.NumberOfDevicesSupported, this);
                            }
                            return false;
                        }
                    // SupportsPlatform returns true for every platform, so reaching this line
                    // means the device is valid.
                    return SupportsThisPlatform;
                }
                catch (Exception ex)
                {
                    Log.Error("LICENSING: IsValidForThisDevice() - failed: {0}, {1}", this, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// The over-allowance check goes through _IsThisDeviceLicenseExpired, which looks at the
        /// local device's position rather than devID's, and which may remove the local device.
        /// </summary>
        public bool IsValidForDevice(string devID)
        {
            if (BaseSubscription.IsExpired || !DeviceIDs.Contains(devID))
                return false;

            var platform = DeviceInfo.GetPlatformType(devID);

            if (DeviceIDs.Count > this.NumberOfDevicesSupported)
                if (_IsThisDeviceLicenseExpired(platform))
                {
                    Log.WarnLimited("Licene.Subscription - Too many devices found: {0} vs {1}", DeviceIDs.Count, this.NumberOfDevicesSupported);
                    return false;
                }

            return SupportsPlatform(platform);
        }

        public bool SupportsThisPlatform => SupportsPlatform(DeviceInfo.LocalPlatform);
        public bool SupportsPlatform(PlatformType platform) => true;

        /// <summary>
        /// Starts from the base platform and merges in the platform of every unexpired slot, the
        /// base slot included.
        /// </summary>
        public PlatformType GetPlatformSupport()
        {
            // Usually just iOS or Android
            PlatformType platform = BaseSubscription.Platform;
            foreach (var option in _options)
                if (option != null && !option.IsExpired)
                    platform.Merge(option.Platform);
            return platform;
        }

        /// <summary>
        /// Keeps only the platforms in s_PlatformTypes that the given set includes, in that array's
        /// order.
        /// </summary>
        public static List<PlatformType> GetPlatformTypes(PlatformType platforms)
        {
            var platformTypes = new List<PlatformType>(s_PlatformTypes.Length);
            foreach (var platform in s_PlatformTypes)
                if (platforms.Includes(platform))
                    platformTypes.Add(platform);
            return platformTypes;
        }

        public Price AnnualPrice
        {
            get
            {
                var price = Price.Zero;
                foreach (var option in _options)
                    if (option != null)
                        price.Cents += option.AnnualPrice.Cents;
                return price;
            }
        }

        /// <summary>
        /// A default DateTime (zero ticks) yields minus one day, so an unset end date reads as
        /// already past; otherwise the result is negative once the end is past.
        /// </summary>
        public static TimeSpan GetTimeTilExpiration(DateTime date)
        {
            if (date.Ticks > 0)
            {
                DateTime now = LicenseDate.GetNow();
                return date - now;
            }
            return TimeSpan.FromDays(-1);
        }

        public TimeSpan TimeTilExpiration => GetTimeTilExpiration(EndDate);

        /// <summary>
        /// Returns true whenever there is room, even when devID is empty or already listed and so
        /// is not added.
        /// </summary>
        public bool AddDevice(string devID)
        {
            if (CanAcceptAnotherDeviceNow)
            {
                if (!String.IsNullOrEmpty(devID) && !DeviceIDs.Contains(devID))
                    DeviceIDs.Add(devID);
                return true;
            }
            return false;
        }
        public bool RemoveDevice(string devID)
        {
            if (DeviceIDs.Contains(devID))
            {
                DeviceIDs.Remove(devID);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static, so the warning below is written once per process across all subscriptions.
        /// </summary>
        static bool s_LoggedNoSupport = false;
        public bool SupportsDevice(string devID)
        {
            // Called for its logging side effect; note that it can also remove the local device
            // from DeviceIDs.
            IsValidForDevice(devID);    // Does logging for non-existant device
            bool supported = DeviceIDs.Contains(devID);
            if (!supported && !s_LoggedNoSupport)
            {
                s_LoggedNoSupport = true;
                string devIDs = "";
                foreach (var devid in DeviceIDs)
                    devIDs += " | " + devid;
                Log.Warn("Subscription.SupportsDevice() - is false: {0}", devIDs);
            }
            return supported;
        }

        /// <summary>
        /// Uses the current allowance (2, or the user's maximum), while the next property uses the
        /// fixed cap.
        /// </summary>
        public bool CanAcceptAnotherDeviceNow => this.NumberOfDevicesSupported > DeviceIDs.Count;
        public bool IsAbleToSupportAnotherDevice => DeviceIDs.Count < MaxDevicesPerSubscription;
        #endregion

        #region Date Helpers
        /// <summary>
        /// FormatDateRange joins two of these with '-' and ParseDateRange splits on '-', so a
        /// formatted date must not contain a dash.
        /// </summary>
        public static readonly string DateFormatString = "MM/dd/yy";
        public static readonly string DateFormatStringPretty = "MM/dd/yyyy";

        public static string FormatDate(DateTime date)
        {
            return _FormatDate(date, DateFormatString);
        }
        public static string FormatDatePretty(DateTime date)
        {
            return _FormatDate(date, DateFormatStringPretty);
        }

        public static string FormatDateRange(DateTime startDate, DateTime endDate)
        {
            return _FormatDate(startDate, DateFormatString) + "-" + _FormatDate(endDate, DateFormatString);
        }
        /// <summary>
        /// A culture whose formatter emits dashes would break the '-' separator in date ranges, so
        /// dashes are swapped for slashes.
        /// </summary>
        static string _FormatDate(DateTime dt, string formatString)
        {
            var date = dt.ToString(formatString, CurrentState.DateTimeFormatter);
            if (date.Contains("-"))
            {
                Log.WarnLimited("DateTime.Format() - is using DASHES!: {0}", date);
                date = date.Replace('-', '/');
            }
            return date;
        }

        /// <summary>
        /// On failure, date is set to zero ticks, which GetTimeTilExpiration treats as already
        /// expired.
        /// </summary>
        public static bool ParseDate(string dateStr, out DateTime date)
        {
            try
            {
                date = DateTime.ParseExact(dateStr, DateFormatString, CurrentState.DateTimeFormatter, System.Globalization.DateTimeStyles.None);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("ParseDate() - failed with exception: {0}, {1}", dateStr, ex);
                date = new DateTime(0);
                return false;
            }
        }
        /// <summary>
        /// The two-digit years are corrected around a threshold. A start year of 2100 or later is
        /// moved back a century, and halfCentury then drops to 2000, so an end year in the 1900s is
        /// moved forward a century. Any failure, including a missing second part, sets both dates
        /// to zero ticks and returns false.
        /// </summary>
        public static bool ParseDateRange(string dateRangeStr, out DateTime startDate, out DateTime endDate)
        {
            try
            {
                if (Time.Now.Year >= 2090)
                    Log.Error("Future note - it's time to update 'yearThresh' to 2200 to ensure 'yy' is parsed correctly.");
                int halfCentury = 2100;
                var dates = dateRangeStr.Split('-');
                startDate = DateTime.ParseExact(dates[0], DateFormatString, CurrentState.DateTimeFormatter, System.Globalization.DateTimeStyles.None);
                if (startDate.Year >= halfCentury)
                    startDate = startDate.AddYears(-100);
                endDate = DateTime.ParseExact(dates[1], DateFormatString, CurrentState.DateTimeFormatter, System.Globalization.DateTimeStyles.None);
                halfCentury -= 100;
                if (endDate.Year < halfCentury)
                    endDate = endDate.AddYears(+100);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("FormatDateRange() - failed with exception: {0}, {1}", dateRangeStr, ex);
                startDate = new DateTime(0);
                endDate = new DateTime(0);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// The start passed to the constructor is one day before now, while the end is extended
        /// from now itself. The device list is then replaced with one holding only devID.
        /// </summary>
        public static Subscription Create(PlatformType platform, string devID, SubscriptionDuration duration)
        {
            var nowDay = LicenseDate.GetNow();
            var startDate = nowDay; nowDay = nowDay.AddDays(-1);
            var endDate = startDate;
            endDate = duration.ExtendEndDate(endDate);
            Subscription subscription = new Subscription(platform, nowDay, endDate, devID);
            subscription.DeviceIDs = new List<string>(6);
            subscription.DeviceIDs.Add(devID);
            return subscription;
        }

        #region Serialization
        /// <summary>
        /// The layout is: the date range, the platform, the device count and one ID per line, then
        /// the slot count (5). For slots 1–4 it writes "True" followed by the option's own text, or
        /// "False". The base slot is carried by the first two lines.
        /// </summary>
        public void Serialize(TextWriter writer)
        {
            if (writer == null)
                return;
            writer.WriteLine(FormatDateRange(StartDate, EndDate));
            writer.WriteLine(BaseSubscription.Platform.ToSerializedString());
            writer.WriteLine(DeviceIDs.Count.ToString());
            foreach (var devID in DeviceIDs)
                writer.WriteLine(devID);

            writer.WriteLine(_options.Length.ToString());
            for (int optionsIndex = 1; optionsIndex < _options.Length; optionsIndex++)
            {
                var option = _options[optionsIndex];
                if (option == null)
                    writer.WriteLine("False");
                else
                {
                    writer.WriteLine("True");
                    option.SerializeToText(writer);
                }
            }
        }

        /// <summary>
        /// Reads the layout that Serialize writes. A failed date parse is not checked, so the dates
        /// fall back to zero ticks and reading continues. Any other exception returns null.
        /// </summary>
        public static Subscription Deserialize(TextReader reader)
        {
            if (reader == null)
                return null;
            try
            {
                ParseDateRange(reader.ReadLine(), out DateTime startDate, out DateTime endDate);
                PlatformType platform = PlatformType.CreateFromString(reader.ReadLine());
                var numberOfDevicesStr = reader.ReadLine();
                int numberOfDevices = 0;
                // An unparsable count leaves numberOfDevices at 0, so no ID lines are read and the
                // following lines shift.
                Utilities.TryParse(numberOfDevicesStr, ref numberOfDevices);
                string[] deviceIDs = new string[numberOfDevices];
                for (int devID = 0; devID < numberOfDevices; devID++)
                {
                    var devIDStr = reader.ReadLine();
                    deviceIDs[devID] = devIDStr;
                }

                Subscription subscription = new Subscription(platform, startDate, endDate, deviceIDs);
                // The loop runs over slots 1 to optionCount−1, matching the "True"/"False" markers
                // Serialize wrote after the slot count.
                int optionCount = int.Parse(reader.ReadLine());
                for (int optionIndex = 1; optionIndex < optionCount; optionIndex++)  // Start at Option 1, Option 0 is BaseSubscription
                {
                    var anyValidOption = reader.ReadLine();
                    bool valid = false;
                    Utilities.TryParse(anyValidOption, ref valid);
                    if (valid)
                    {
                        // The deserialized option goes into the slot given by its own Type, not by
                        // optionIndex.
                        var option = SubscriptionOption.DeserializeFromText(subscription, reader);
                        subscription.SetOption(option);
                    }
                }
                return subscription;
            }
            catch (Exception ex)
            {
                Log.Error("Subscription.Deserialize() - failed with exception: {0}", ex);
                return null;
            }
        }
        #endregion
    }
}
