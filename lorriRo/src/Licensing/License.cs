using System;
using System.IO;
using System.Text;

using lorriRo.Forms;

namespace lorriRo.Licensing
{
	/// <summary>
	/// The licence of this device: the local device record (with the trial the licence server
	/// granted it, if any) and the user account (with its paid subscription, if any). Every
	/// licence gate of the program reads License.Instance. Nothing here grants a licence: the
	/// subscriptions come only from the licence server's answers (Server), and are kept on the
	/// device between runs.
	/// </summary>
	internal class License
	{
		#region Static
		public static License Instance { get; private set; }

		/// <summary>
		/// Set while a licence form is busy logging in or registering, so that the checks that
		/// would open one more licence form stand back.
		/// </summary>
		public static bool IsAttemptingToObtainLicense { get; set; }

		/// <summary>The last email address the user typed or the account carried.</summary>
		public static string LastEmailEntered { get; set; }

		/// <summary>
		/// Set once a licence server answer failed its CRC check. From then on CRC computations
		/// log their bytes (JsonObject.GetCRC).
		/// </summary>
		public static bool ExperiencedCRCError { get; internal set; }

		private static readonly int s_FormatVersion = 1102;
		private static string LicenseFilePath { get { return Constants.UserDir + "license.txt"; } }

		/// <summary>
		/// Minutes an unlicensed program keeps running once shutdown enforcement has started.
		/// </summary>
		public static int NoLicenseShutdownMinutes = 10;
		private static DateTime s_ShutdownAtUtc = DateTime.MaxValue;
		private static bool s_IsShutdownEnforcementPaused;
		private static int s_ShutdownCheckGeneration;
		#endregion

		#region Data
		private UserAccount _user;
		#endregion

		#region Properties
		public DeviceInfo Device { get; private set; }

		public UserAccount User
		{
			get { return _user; }
			set
			{
				if (!ReferenceEquals(_user, value))
				{
					Log.Info("License.User: {0} => {1}", _user, value);
					_user = value;
				}
			}
		}

		public string DeviceID { get { return Device != null ? Device.ID : DeviceInfo.GetLocalDeviceID(); } }

		public string Email { get { return User != null ? User.Email : ""; } }
		public string ValidEmail { get { return User != null ? User.ValidEmail : ""; } }

		public bool IsLoggedIn { get { return User != null && User.IsLoggedIn; } }
		/// <summary>Logged in with a registered (not anonymous) account.</summary>
		public bool IsValidLogIn { get { return IsLoggedIn && User.IsValid; } }

		public Subscription PaidSubscription { get { return User != null ? User.PaidSubscription : null; } }

		/// <summary>
		/// The subscription this device runs under: the paid one when it covers this device,
		/// otherwise the device's trial, otherwise the paid one (expired or for other devices).
		/// </summary>
		public Subscription Subscription
		{
			get
			{
				Subscription paid = PaidSubscription;
				if (paid != null && paid.IsValidForThisDevice)
					return paid;
				Subscription trial = Device != null ? Device.TrialSubscription : null;
				if (trial != null && !trial.IsExpired)
					return trial;
				return paid ?? trial;
			}
		}

		public bool IsTrialSubscription
		{
			get
			{
				Subscription sub = Subscription;
				return sub != null && sub.IsTrial;
			}
		}

		public bool IsValidForThisDevice
		{
			get
			{
				Subscription sub = Subscription;
				return sub != null && sub.IsValidForThisDevice;
			}
		}

		public bool IsExpired
		{
			get
			{
				Subscription sub = Subscription;
				return sub == null || sub.IsExpired;
			}
		}

		public TimeSpan TimeTilExpiration
		{
			get
			{
				Subscription sub = Subscription;
				return sub != null ? sub.TimeTilExpiration : TimeSpan.Zero;
			}
		}

		public bool IncludesIFR { get { return IsValidForThisDevice && Subscription.IncludesIFR; } }

		/// <summary>IFR procedures (SIDs, STARs, approaches) in flight plans need an IFR licence.</summary>
		public bool SupportsIFRProcedures { get { return IncludesIFR && !Modes.GarbeTro.IsEnabled; } }

		/// <summary>
		/// True while this device has no paid subscription that covers it: it runs on a trial,
		/// or on nothing.
		/// </summary>
		public bool NeedsToPurchase
		{
			get
			{
				Subscription paid = PaidSubscription;
				return paid == null || !paid.IsValidForThisDevice;
			}
		}

		public bool CanBaseSubscriptionBePurchased
		{
			get
			{
				PurchaseOption option = PurchaseOption.GetOption(LSbT.Base, SubscriptionDuration.OneYear, DeviceInfo.LocalPlatform);
				if (option == null)
					return false;
				if (User == null)
					return true;
				return User.CanOptionBePurchased(option, DeviceID);
			}
		}
		#endregion

		#region Construction
		private License(DeviceInfo device, UserAccount user)
		{
			Device = device;
			_user = user;
		}

		/// <summary>
		/// Loads the licence saved on this device, or starts an empty one (no account, no trial).
		/// </summary>
		public static void Initialize()
		{
			License lic = _LoadFromDevice();
			if (lic == null)
			{
				lic = new License(DeviceInfo.CreateLocal(), new UserAccount());
			}
			lic.Device.ID = DeviceInfo.GetLocalDeviceID();
			Instance = lic;
			if (lic.User != null && !string.IsNullOrEmpty(lic.User.Email))
				LastEmailEntered = lic.User.Email;
			Log.Info("License.Initialize(): {0}", lic);
		}

		public override string ToString()
		{
			Subscription sub = Subscription;
			return "License[" + (User != null ? User.ToString() : "No User") + ", " + (Device != null ? Device.ToString() : "No Device") + ", "
				+ (sub != null ? sub.ToString() : "No Subscription") + "]";
		}
		#endregion

		#region Save / Load
		public bool SaveOnDevice()
		{
			try
			{
				var sb = new StringBuilder(1024);
				using (var writer = new StringWriter(sb))
				{
					writer.WriteLine(s_FormatVersion.ToString());
					Device.SerializeToText(writer);
					writer.WriteLine((User != null).ToString());
					if (User != null)
						User.SerializeToText(writer);
				}
				string path = LicenseFilePath;
				string tempPath = path + ".tmp";
				File.WriteAllText(tempPath, sb.ToString());
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tempPath, path);
				return true;
			}
			catch (Exception e)
			{
				Log.Error("License.SaveOnDevice() - failed: {0}, {1}", LicenseFilePath, e);
				return false;
			}
		}

		private static License _LoadFromDevice()
		{
			string path = LicenseFilePath;
			if (!File.Exists(path))
				return null;
			try
			{
				using (var reader = new StreamReader(path))
				{
					int formatVersion = int.Parse(reader.ReadLine());
					DeviceInfo device = DeviceInfo.DeserializeFromText(formatVersion, reader);
					bool hasUser = false;
					Utilities.TryParse(reader.ReadLine(), ref hasUser);
					UserAccount user = hasUser ? UserAccount.Deserialize(formatVersion, reader) : null;
					return new License(device, user);
				}
			}
			catch (Exception e)
			{
				Log.Error("License._LoadFromDevice() - failed: {0}, {1}", path, e);
				return null;
			}
		}
		#endregion

		#region Server
		/// <summary>
		/// Logs the current user in again with the saved credentials. networkError tells a
		/// server that could not be reached apart from one that refused.
		/// </summary>
		public bool AttemptLogin(bool saveOnSuccess, out bool networkError)
		{
			networkError = false;
			if (User == null || User.IsAnonymous)
				return false;

			LoginResult result = Server.UserLogin(User);
			networkError = result.DidCommuincationsFail;
			if (!result.WasLoginSuccessful)
			{
				User.IsLoggedIn = false;
				return false;
			}
			User = result.Account;
			if (saveOnSuccess)
				SaveOnDevice();
			return true;
		}

		public void Logout()
		{
			if (User == null)
				return;
			Log.Info("License.Logout(): {0}", User);
			User = null;
			Device.Email = "";
			SaveOnDevice();
		}

		/// <summary>
		/// Tells the licence server that this device now belongs to the given account and reads
		/// the account back. True when the account's subscription (if it has one) covers this
		/// device afterwards; the server alone decides that.
		/// </summary>
		public bool AttachDeviceToAccount(UserAccount previousUser, UserAccount user)
		{
			if (user == null)
				return false;
			if (previousUser != null && !ReferenceEquals(previousUser, user) && previousUser.Email != user.Email)
				Log.Info("AttachDeviceToAccount() - device moves from {0} to {1}", previousUser, user);

			Device.Email = user.ValidEmail;
			Server.DeviceUpdate(Device);
			Server.UserRefresh(user);
			User = user;
			SaveOnDevice();

			Subscription paid = user.PaidSubscription;
			bool attached = paid == null || paid.IsValidForDevice(DeviceID);
			if (!attached)
				Log.Warn("AttachDeviceToAccount() - the subscription does not cover this device: {0}", paid);
			return attached;
		}

		/// <summary>
		/// Reads the purchases the app store holds for this account and has the licence server
		/// apply those not yet applied. onCompleted runs afterwards, whatever the outcome.
		/// </summary>
		public void ProcessUnconsumedPurchases(string reason, bool showFailureMessages, IForm uiContext,
			bool inBackground = false, bool skipStoreQuery = false, Action onCompleted = null)
		{
			UserAccount user = User;
			Action work = () =>
			{
				try
				{
					if (user == null)
						return;
					Log.Info("ProcessUnconsumedPurchases({0}) - {1}", reason, user);
					if (!skipStoreQuery)
						AppStore.UpdateUnconsumedPurchases(user);
					if (user.HasUnConsumedPurchases)
						user.ApplyPurchases(uiContext, showFailureMessages);
				}
				catch (Exception e)
				{
					Log.Error("ProcessUnconsumedPurchases({0}) - failed: {1}", reason, e);
				}
				finally
				{
					if (onCompleted != null)
						onCompleted();
				}
			};
			if (inBackground)
				System.Threading.Tasks.Task.Run(work);
			else
				work();
		}
		#endregion

		#region Checks
		/// <summary>
		/// Reports this use of the program to the licence server (which answers with the
		/// device's trial, if it has one) and, when no subscription covers this device, asks the
		/// user to log in or purchase and starts the shutdown of the unlicensed program.
		/// </summary>
		public static void CheckLicensing()
		{
			if (Instance == null)
				Initialize();
			License lic = Instance;
			if (lic.User == null)
				lic.User = new UserAccount();	// a device whose account was cleared starts again with the anonymous one

			lic.Device.TotalUsages++;
			Server.DeviceUpdate(lic.Device);
			lic.SaveOnDevice();

			if (lic.IsValidForThisDevice)
			{
				s_ShutdownAtUtc = DateTime.MaxValue;
				return;
			}

			Log.Warn("CheckLicensing() - no valid licence for this device: {0}", lic);
			if (!IsAttemptingToObtainLicense && !UI.Instance.IsPromptingUserToRegister)
				CurrentState.AviationMap.ExecuteOnNextTick(() => UI.Instance.ShowLicenseForm());
			StartNoLicenseShutdownEnforcement(true);
		}

		/// <summary>
		/// Starts (or resumes) the countdown that closes the program when no subscription covers
		/// this device. Nothing happens while one does. A countdown already running is never
		/// lengthened.
		/// </summary>
		public static void StartNoLicenseShutdownEnforcement(bool warnUser, int minutesUntilShutdown = -1)
		{
			s_IsShutdownEnforcementPaused = false;
			if (Instance != null && Instance.IsValidForThisDevice)
			{
				s_ShutdownAtUtc = DateTime.MaxValue;
				return;
			}
			if (minutesUntilShutdown < 0)
				minutesUntilShutdown = NoLicenseShutdownMinutes;

			DateTime shutdownAt = DateTime.UtcNow.AddMinutes(minutesUntilShutdown);
			if (shutdownAt < s_ShutdownAtUtc)
				s_ShutdownAtUtc = shutdownAt;

			int generation = ++s_ShutdownCheckGeneration;
			double secondsLeft = Math.Max(0, (s_ShutdownAtUtc - DateTime.UtcNow).TotalSeconds);
			Log.Warn("StartNoLicenseShutdownEnforcement() - unlicensed, shutting down in {0:0} s", secondsLeft);
			if (warnUser)
			{
				iMessageBox.Show(null, "This device has no valid subscription.  Please log in to your account or purchase a subscription, otherwise the program will close in "
					+ Math.Max(1, (int)Math.Ceiling(secondsLeft / 60)) + " minutes.", "No Valid Subscription", iMessageBox.Buttons.OK);
			}
			Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(secondsLeft), () => _EnforceNoLicenseShutdown(generation));
		}

		/// <summary>
		/// Holds the countdown while a licence or update form is open; it goes on when
		/// StartNoLicenseShutdownEnforcement is called again.
		/// </summary>
		public static void PauseNoLicenseShutdownEnforcement()
		{
			s_IsShutdownEnforcementPaused = true;
		}

		private static void _EnforceNoLicenseShutdown(int generation)
		{
			if (generation != s_ShutdownCheckGeneration || s_IsShutdownEnforcementPaused)
				return;
			if (Instance != null && Instance.IsValidForThisDevice)
			{
				s_ShutdownAtUtc = DateTime.MaxValue;
				return;
			}
			Log.Error("No valid licence for this device: the program closes.");
			iMessageBox.ShowModal(null, "This device has no valid subscription, so the program will now close.", "No Valid Subscription", iMessageBox.Buttons.OK);
			Platform.Instance.ExitApplication(null, null);
		}

		/// <summary>
		/// Logs the character codes of a string, for the CRC diagnosis.
		/// </summary>
		public static void LogStringBytesOnError(string label, string text)
		{
			if (text == null)
			{
				Log.Warn("{0}: <null>", label);
				return;
			}
			var sb = new StringBuilder(text.Length * 4);
			foreach (char c in text)
				sb.Append(',').Append((int)c);
			Log.Warn("{0} ({1} chars): {2}", label, text.Length, sb.Length > 0 ? sb.ToString(1, sb.Length - 1) : "");
		}
		#endregion

		#region Modes
		/// <summary>
		/// Restricted operating modes a licence can be put in. Each one only takes features away.
		/// </summary>
		public static class Modes
		{
			/// <summary>Dispatch mode for schools: no own-ship, no procedures, no GPS messages.</summary>
			public static readonly Mode GarbeTro = new Mode("GarbeTro");
			/// <summary>Hides route leg results in the flight plan.</summary>
			public static readonly Mode IxletecState = new Mode("IxletecState");

			public class Mode
			{
				public readonly string Name;
				public bool IsEnabled { get; private set; }

				public Mode(string name)
				{
					Name = name;
				}

				public void Toggle()
				{
					IsEnabled = !IsEnabled;
					Log.Info("License.Modes.{0}: {1}", Name, IsEnabled);
				}
			}
		}
		#endregion
	}
}
