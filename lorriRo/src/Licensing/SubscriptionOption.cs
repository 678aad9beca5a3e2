/*
 * Models one dated part of a subscription — the base plan, an IFR upgrade or a multi-platform
 * add-on — along with each kind's price, purchase text and purchase codes. Create picks the
 * concrete class from an LSbT value. IsExpired and IsValid judge the StartDate–EndDate window
 * against LicenseDate.GetNow() and the owning Subscription, and a fixed sentinel EndDate marks
 * lifetime options. Prices live in mutable static fields that UpdatePricesFromServer can overwrite
 * from a key:cents text list. SerializeToText writes the type name and date range as two lines
 * followed by any subclass data, and DeserializeFromText reads them back in the same order.
 */
using System;
using System.IO;
using lorriRo.Updating;

namespace lorriRo.Licensing
{
	abstract class SubscriptionOption
	{
		public readonly Subscription ParentSubscription;
		public readonly PlatformType Platform;
		
		public DateTime StartDate;
		public DateTime EndDate;

		/// <summary>
		/// Set only after a full successful pass, so later calls skip the download, while a failed
		/// pass is retried on the next call.
		/// </summary>
		static bool s_ArePricesUpdated = false;
		//Updates the prices from a text doc on the server
		public static bool UpdatePricesFromServer()
		{
			if (!s_ArePricesUpdated)
			{
				try
				{
					int bytesRead;
					string url = Manifest.GlobalServerBaseUrl + "Main/prices.txt";

					Stream stream = Downloader.DownloadFileStream(url, out bytesRead, false, true);
					StreamReader reader = new StreamReader(stream);
					string line;
					// The loop stops at the first empty line or at end of stream, where ReadLine
					// gives null. A line that fails returns false at once, leaving prices from
					// earlier lines applied and the flag unset.
					while (true)
					{
						line = reader.ReadLine();
						if (!string.IsNullOrEmpty(line))
						{
							if (!_SetPrice(line))
								return false;
						}
						else { break; }
					}
					s_ArePricesUpdated = true;
				}
				catch (Exception e)
				{
					Log.Error("UpdatePricesFromServer() - failed: {0}", e);
					s_ArePricesUpdated = false;
				}
			}
			return s_ArePricesUpdated;
		}

		static bool _SetPrice(string line)
		{
			try
			{
				// Expects exactly one colon. For example, "BASE+IFR:12999" sets
				// Base.Price_Annual_with_IFR to 12999 cents, and a non-numeric amount throws in
				// int.Parse and is caught below.
				string[] items = line.Split(':');
				if (items.Length != 2)
				{
					Log.ErrorLimited("SetPrice()- failed parsing: {0}", line);
					return false;
				}
				int newCents = int.Parse(items[1]);

				
				switch (items[0])
				{
					case "BASE":
						return __SetPrice(newCents, ref Base.Price_Annual);
					case "BASE+IFR":
						return __SetPrice(newCents, ref Base.Price_Annual_with_IFR);
					case "BASE+MP":
						return __SetPrice(newCents, ref Base.Price_Annual_with_MP);
					case "BASE+IFR+MP":
						return __SetPrice(newCents, ref Base.Price_Annual_with_IFR_MP);
					case "IFR":
						return __SetPrice(newCents, ref IFR.Price_Annual);
					case "MP":
						return __SetPrice(newCents, ref Multiplatform.Price_Annual);
					// An unknown key also counts as failure, which stops UpdatePricesFromServer
					// from reading the rest of the list.
					default:
						return false;
				}
			}
			catch (Exception e)
			{
				Log.Error("_SetPrice() - failed: {0}, {1}", line, e);
				return false;
			}
		}

		//Sets the price given the new cents
		static bool __SetPrice(int cents, ref Price price)
		{
			// Writes through the reference, so the new cents land on the static price field the
			// caller named.
			price.Cents = cents;
			return true;
		}
		
		/// <summary>
		/// Any type other than Base counts as an add-on.
		/// </summary>
		public bool IsAddOn
		{
			get { return Type != LSbT.Base; }
		}

		/// <summary>
		/// Sentinel end date: an option ending exactly on it is lifetime, never expires, ignores
		/// day extensions and displays as LIFETIME.
		/// </summary>
		public static DateTime LifetimeMagicDate = new DateTime(2067, 11, 15);

		public bool IsLifetime
		{
			get { return EndDate == LifetimeMagicDate; }
		}

		public abstract LSbT Type
		{
			// Each subclass returns a fixed LSbT, which drives IsAddOn, ToString and the first
			// serialized line.
			get;
		}

		public abstract string DisplayName
		{
			get;
		}

		public abstract Price AnnualPrice
		{
			get;
		}
		
		public SubscriptionOption(Subscription parent, PlatformType platform, DateTime startDate, DateTime endDate)
		{
			ParentSubscription = parent;
			Platform = platform;
			StartDate = startDate;
			EndDate = endDate;
		}

		/*
		 * An example of output
			Base (7/1/2016 = 37days)
		 */
		public override string ToString()
		{
			try
			{
				if (IsLifetime)
				{
					return Type.ToString() + " (Lifetime)";
				}
				else
				{
					// The int cast truncates, so 36.9 days shows as 36days.
					double remaining = TimeTilExpiration.TotalDays;
					string remainingStr = IsExpired ? "EXPIRED" : (int)remaining + "days";
					return string.Format("{0} ({1} = {2})", Type, Subscription.FormatDate(EndDate), remainingStr );
				}
			}
			catch (Exception e)
			{
				Log.Warn("SubscriptionOption.ToString() - failed: {0}", e.Message);
				return ("SubscriptionOption<Unknown>");
			}
		}

		static TimeSpan OneDay = TimeSpan.FromDays(1);

		public bool IsValid
		{
			get
			{
				if (IsExpired)
					return false;
				// An add-on is usable only while the parent's base option is unexpired; the base
				// option itself skips this check.
				if (IsAddOn && ParentSubscription.BaseSubscription.IsExpired)
					return false;
					
				return ParentSubscription.IsValidForThisDevice;
			}
		}

		public TimeSpan TimeTilExpiration
		{
			get
			{ 
				return Subscription.GetTimeTilExpiration(EndDate);
			}
		}

		public string TimeTilExpirationDisplay
		{
			get
			{
				return GetExpirationDisplayForEndDate(EndDate);
			}
		}

		public static string GetExpirationDisplayForEndDate(DateTime endDate)
		{
			if (endDate == SubscriptionOption.LifetimeMagicDate)
				return "LIFETIME";

			TimeSpan start = Subscription.GetTimeTilExpiration(endDate);
			double remaining = start.TotalDays;
			// Negative time left means expired. Under 366 days the text shows whole days, and
			// longer spans show months of 30.5 days: 400 days gives 13.1, which rounds to 13
			// months.
			if (remaining < 0)
				return "EXPIRED: " + Subscription.FormatDatePretty(endDate);
			else if (remaining < 366)
				return "Expires: " + Subscription.FormatDatePretty(endDate) + ", " + (int)remaining + " days";
			else
			{
				int months = (int)Math.Round(remaining / 30.5);
				return "Expires: " + Subscription.FormatDatePretty(endDate) + ", " + months + " months";
			}
		}
		
		public bool IsExpired
		{
			get
			{
				if (EndDate == LifetimeMagicDate)
					return false;

				//It is good for a full day after the end date - which avoids many problems
				//due to timezones. The other 'hack' of days is the logging constraint -
				//_hasLoggedExpiration - .Warn("Expired...") should only be logged once...
				DateTime now = LicenseDate.GetNow();
				DateTime end = EndDate + OneDay; //always end+1 day
				// A StartDate later than now also falls outside this window, so a future-dated
				// option reports as expired.
				if (StartDate <= now && now <= end)
				{
					return false;
				}

				//hasLoggedExpiration lets us not log something over and over again..
				//	We may double-check for expiration on every render frame
				if (!_hasLoggedExpiration)
				{
					_hasLoggedExpiration = true;
					Log.Warn("Subscription Expired: {0}, '{1}' <= '{2}' <= '{3}'",
						this, StartDate, now, EndDate);
				}
				return true;
			}
		}
		/// <summary>
		/// Kept per instance, so each option logs its own expiration at most once.
		/// </summary>
		private bool _hasLoggedExpiration;

		
		/// <summary>
		/// Delegates wholly to SubscriptionDuration.ExtendEndDate; unlike the days overload, this
		/// method makes no lifetime check of its own.
		/// </summary>
		public void ExtendDuration(SubscriptionDuration duration)
		{
			EndDate = duration.ExtendEndDate(EndDate);
		}

		/// <summary>
		/// Extends the expiration date by N-days
		/// </summary>
		public void ExtendDuration(double days)
		{
			// Zero days changes nothing, and negative days move EndDate earlier.
			if (EndDate == LifetimeMagicDate || (days == 0))
				return;

			EndDate = EndDate.AddDays(days);
		}

		public static SubscriptionOption Create(Subscription sub, LSbT type, SubscriptionDuration duration)
		{
			// Starts now and applies the duration to now. The platform comes from the parent's
			// base option, so sub.BaseSubscription must already exist, even when creating a Base
			// option.
			DateTime end = duration.ExtendEndDate(LicenseDate.GetNow());
			return Create(sub, sub.BaseSubscription.Platform, type, LicenseDate.GetNow(), end);
		}

		public static SubscriptionOption Create(Subscription sub, LSbT type, int days)
		{
			DateTime end = LicenseDate.GetNow().AddDays(days);
			return Create(sub, sub.BaseSubscription.Platform, type, LicenseDate.GetNow(), end);
		}

		/// <summary>
		/// An unsupported type is thrown and caught here, so callers get a logged null rather than
		/// an exception. The platform argument matters only for Base: IFR takes the parent base's
		/// platform and Multiplatform always uses PlatformType.All.
		/// </summary>
		public static SubscriptionOption Create(Subscription sub, PlatformType platform, LSbT type, DateTime startDate, DateTime endDate)
		{
			try
			{
				switch (type)
				{
					case LSbT.Base:
						return new SubscriptionOption.Base(sub, platform, startDate, endDate);
					case LSbT.IFR:
						return new SubscriptionOption.IFR(sub, startDate, endDate);
					case LSbT.Multiplatform:
						return new SubscriptionOption.Multiplatform(sub, startDate, endDate);
					default:
						throw new Exception("Unsupported Subscription Type: " + type);
				}
			}
			catch (Exception e)
			{
				Log.Error("Subscription.Construct() - failed with exception: {0}, {1}", type, e);
				return null;
			}
		}

		/// <summary>
		/// Hook for subclass data, written after the two header lines; an override must write
		/// exactly what the matching DeserializeCustom reads back.
		/// </summary>
		public virtual void SerializeCustom(TextWriter writer)
		{
		}

		public virtual void DeserializeCustom(TextReader reader)
		{
		}

		public void SerializeToText(TextWriter writer)
		{
			if (writer == null)
				return;

			writer.WriteLine(Type.ToString());
			string dateRange = Subscription.FormatDateRange(StartDate, EndDate);
			writer.WriteLine(dateRange);
			SerializeCustom(writer);
		}

		public static SubscriptionOption DeserializeFromText(Subscription subscription, TextReader reader)
		{
			if (reader == null)
				return null;

			string typeStr = reader.ReadLine();
			string dateRange = reader.ReadLine();
			// DeserializeCustom runs only when an option was built, so no custom lines are
			// consumed after a "-" range or a failed parse.
			SubscriptionOption option = ConstructFromTextValues(subscription, typeStr, dateRange);
			if (option != null)
				option.DeserializeCustom(reader);
			return option;
		}

		public static SubscriptionOption ConstructFromTextValues(Subscription sub, string typeStr, string dateRange)
		{
			try
			{
				// A date range of "-" means no option is stored, and the method falls through to
				// return null.
				if (dateRange != "-")
				{
					LSbT type = LSbT.Base;
					// The name "iOSAddOn" is read as Multiplatform; any other name must parse as
					// an LSbT value or the catch returns null.
					if (typeStr == "iOSAddOn")
						type = LSbT.Multiplatform;
					else
						type = (LSbT)Utilities.Enums.Parse(typeof(LSbT), typeStr);

					DateTime startDate, endDate;
					Subscription.ParseDateRange(dateRange, out startDate, out endDate);
					return Create(sub, sub.BaseSubscription.Platform, type, startDate, endDate);
				}
			}
			catch (Exception e)
			{
				Log.Error("ConstructFromTextValues() failed with exception: {0}, {1}, {2}", typeStr, dateRange, e);
			}
			return null;
		}

		internal class Base : SubscriptionOption
		{
			/// <summary>
			/// Defaults that UpdatePricesFromServer may overwrite through BASE keys; Price_Quarter
			/// has no server key and keeps its value.
			/// </summary>
			public static Price Price_Annual = Price.FromCents(7999);
			public static Price Price_Quarter = Price.FromCents(4999);
			public static Price Price_Annual_with_IFR = Price.FromCents(12999);
			public static Price Price_Annual_with_IFR_MP = Price.FromCents(15499);
			public static Price Price_Annual_with_MP = Price.FromCents(10499);

			public static bool IsIOS { get { return Constants.IsIOS; } }

			public static readonly string PurchaseName = "VFR Subscription";
			public static readonly string PurchaseDescription = "VFR subscription provides access to all iFly standard features, aviation databases, geographic databases, terrain hazard alerts, and VFR maps and diagrams.";

			public static readonly string PurchaseName_with_IFR = "IFR Subscription";
			public static readonly string PurchaseDescription_with_IFR = "IFR subscription includes all features and data in the VFR Subscription, plus IFR plates, Low-Enroute charts, and other features and data related to IFR flying.";

			public static readonly string PurchaseName_with_IFR_MP = "IFR Multi-Platform Subscription";
			public static readonly string PurchaseDescription_with_IFR_MP = "IFR Multi-Platform subscription includes all features and data from the IFR Subscription, plus adds the ability to share your subscription with up to 3 devices on different platforms.";

			public static readonly string PurchaseName_with_MP = "VFR Multi-Platform Subscription";
			public static readonly string PurchaseDescription_with_MP = "VFR Multi-Platform subscription includes all features and data from the VFR Subscription, plus adds the ability to share your subscription with up to 3 devices on different platforms.";


			public static readonly string PurchaseCode_Year_iOS = "iFly.Base.Subscription.OneYear.NONRenewing2";
			public static readonly string PurchaseCode_with_IFR_Year_iOS = "iFly.Base.Sub.With.IFR.OneYear.NONRenewing2";
			public static readonly string PurchaseCode_with_IFR_MP_Year_iOS = "iFly.Base.Sub.With.IFR.MP.OneYear.NONRenewing2";
			public static readonly string PurchaseCode_with_MP_Year_iOS = "iFly.Base.Sub.With.MP.OneYear.NONRenewing2";

			public static readonly string PurchaseCode_Year;
			public static readonly string PurchaseCode_with_IFR_Year;
			public static readonly string PurchaseCode_with_IFR_MP_Year;
			public static readonly string PurchaseCode_with_MP_Year;

			/// <summary>
			/// Chooses the purchase codes by platform before any static member is read; the *_iOS
			/// fields keep the iOS values whatever the platform.
			/// </summary>
			static Base()
			{
				if (Constants.IsIOS)
				{
					PurchaseCode_Year = "iFly.Base.Subscription.OneYear.NONRenewing2";
					PurchaseCode_with_IFR_Year = "iFly.Base.Sub.With.IFR.OneYear.NONRenewing2";
					PurchaseCode_with_IFR_MP_Year = "iFly.Base.Sub.With.IFR.MP.OneYear.NONRenewing2";
					PurchaseCode_with_MP_Year = "iFly.Base.Sub.With.MP.OneYear.NONRenewing2";
				}
				else
				{
					PurchaseCode_Year = "ifly.base.subscription.droid";
					PurchaseCode_with_IFR_Year = "ifly.base.sub.with.ifr.droid";
					PurchaseCode_with_IFR_MP_Year = "ifly.base.sub.with.ifr.mp.droid";
					PurchaseCode_with_MP_Year = "ifly.base.sub.with.mp.droid";
				}
			}
			
			public override LSbT Type
			{
				get { return LSbT.Base; }
			}

			public override string DisplayName
			{
				get { return Platform.DisplayID  + " VFR Subscription"; }
			}

			public override Price AnnualPrice
			{
				get { return Price_Annual; }
			}


			public Base(Subscription parent, PlatformType platform, DateTime startDate, DateTime endDate)
				:
				base(parent, platform, startDate, endDate)
			{
			}
		}

		internal class IFR : SubscriptionOption
		{
			public static Price Price_Annual = Price.FromCents(4999);
			public static Price Price_Quarter = Price.FromCents(3499);

			public static readonly string PurchaseName = "IFR Upgrade";
			public static readonly string PurchaseDescription = "IFR Upgrade adds IFR plates, Low-Enroute charts, and other features and data related to IFR flying.";

			public static readonly string PurchaseCode_Year_iOS = "iFly.IFR.Upgrade.OneYear.NONRenewing2";
			public static readonly string PurchaseCode_Year;
			static IFR()
			{
				if (Constants.IsIOS)
				{
					PurchaseCode_Year = "iFly.IFR.Upgrade.OneYear.NONRenewing2";
				}
				else
				{
					PurchaseCode_Year = "ifly.ifr.upgrade.droid";
				}
			}

			public override LSbT Type
			{
				get { return LSbT.IFR; }
			}

			public override string DisplayName
			{
				get { return "IFR Upgrade"; }
			}

			public override Price AnnualPrice
			{
				get { return Price_Annual; }
			}


			/// <summary>
			/// The IFR upgrade always takes its platform from the parent's base option.
			/// </summary>
			public IFR(Subscription parent, DateTime startDate, DateTime endDate)
				:
				base(parent, parent.BaseSubscription.Platform, startDate, endDate)
			{
			}

		}

		internal class Multiplatform : SubscriptionOption
		{
			/// <summary>
			/// Assigned by the static constructor, which runs before PurchaseName,
			/// PurchaseDescription or any instance can read it.
			/// </summary>
			static string s_DisplayName;
			public static Price Price_Annual = Price.FromCents(2499);
			public static Price Price_Quarter = Price.FromCents(1499);

			public static readonly string PurchaseCode_Year_iOS = "iFly.iOS.AddOn.Upgrade.OneYear.NONRenewing2";
			public static readonly string PurchaseCode_Year;

			public static string PurchaseName
			{
				get{return s_DisplayName;}
			}
			public static string PurchaseDescription 
			{ 
				get{return s_DisplayName + " subscription extends an iFly standard subscription allowing it to run on more devices owned by the same person (4 devices maximum).";}
			}

			static Multiplatform()
			{
				if (Constants.IsIOS)
				{
					PurchaseCode_Year = "iFly.iOS.AddOn.Upgrade.OneYear.NONRenewing2";
					s_DisplayName = "Many-Device Add-On";
				}
				else
				{
					PurchaseCode_Year = "ifly.mp.upgrade.droid";
					s_DisplayName = "Multi-Platform Add-On";
				}
			}
			
			public override LSbT Type
			{
				get { return LSbT.Multiplatform; }
			}

			public override string DisplayName
			{
				get { return s_DisplayName; }
			}

			public override Price AnnualPrice
			{
				get { return Price_Annual; }
			}


			/// <summary>
			/// The add-on covers all platforms, whatever the base option's platform is.
			/// </summary>
			public Multiplatform(Subscription parent, DateTime startDate, DateTime endDate)
				:
				base(parent, PlatformType.All, startDate, endDate)
			{
			}
		}

	}
}
