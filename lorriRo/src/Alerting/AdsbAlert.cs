/*
 * Tracks ADS-B reception as one shared, static signal state and turns that state into a single
 * alert. On each update cycle the Updater calls DetermineSeverity. Its OnDetermineSeverity
 * refreshes the state from device presence and from the age of the device's last tower message.
 * Only Idle and Lost raise an Inform alert; the other states stale the alert and clear its
 * acknowledgment. The header and detail text read the same static state, so they show whatever the
 * last refresh produced.
 */
using System;
using System.Text;

using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Core;

namespace lorriRo.Alerting
{
	public class AdsbAlert : Alert
	{
		public enum AdsbSignalState
		{
			NoDevice,
			NoSignal,
			Live,
			Idle,
			Lost
		}

		////////////////// Public Interface

		static public Time IdleTimeThreshold = Time.FromMinutes(1);
		static public Time SignalLostTimeThreshold = Time.FromMinutes(5);

		/// <summary>
		/// Shared by every instance and changed only through SignalState, whose setter logs each
		/// real change and ignores assignments of the current value.
		/// </summary>
		static private AdsbSignalState s_SignalState = AdsbSignalState.NoDevice;

		static public AdsbSignalState SignalState
		{
			get { return s_SignalState; }
			set
			{
				if (s_SignalState == value)
					return;

				Log.Info("ADSB Alert - SignalState changing: {0} => {1}", s_SignalState, value);
				s_SignalState = value;
			}
		}

		static public Time LastMessageTime = Time.Null;
		static public Time TimeSinceLastSignalReceived = Time.Null;

		static AdsbDevice s_AdsbDevice = null;
		/// <summary>
		/// Fetched from MainModule on first use and cached once it is non-null; while the main
		/// module returns null, each read tries again.
		/// </summary>
		static public AdsbDevice AdsbDevice
		{
			get
			{
				if (s_AdsbDevice == null)
					s_AdsbDevice = MainModule.Instance.AdsbDevice;
				return s_AdsbDevice;
			}
		}

		public AdsbAlert()
			: base(null, AlertType.Adsb)
		{
		}

		protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
		{
			UpdateSignalState();

			switch (SignalState)
			{
				case AdsbSignalState.Idle:
				case AdsbSignalState.Lost:
					return AlertSeverity.Inform;

				default:
				case AdsbSignalState.NoDevice:
				case AdsbSignalState.NoSignal:
				case AdsbSignalState.Live:
					// The non-alerting states retire an active alert and drop any acknowledgment,
					// so a later Idle or Lost starts unacknowledged.
					if (IsActive)
						OnStale();
					if (IsAcknowledged)
						IsAcknowledged = false;

					return AlertSeverity.Ignore;
			}
		}

		static public AdsbSignalState UpdateSignalState()
		{
			// The setter logs at most once here, even when _UpdateSignalState has already set the
			// same value inside its lock.
			SignalState = AdsbAlert._UpdateSignalState();
			return SignalState;
		}

		/// <summary>
		/// Any of three conditions reports NoDevice before the message clock is read: no Wi-Fi
		/// device brand is selected, there is no device or serial port, or GPS reports ADSB NMEA as
		/// active.
		/// </summary>
		private static AdsbSignalState _UpdateSignalState()
		{
			if (CurrentState.Settings.SelectedWifiDevice == Settings.Wifi.Brand.None)
				return AdsbSignalState.NoDevice;

			AdsbDevice device = AdsbDevice;
			if (device == null || device.SerialPort == null)
			{
				return AdsbSignalState.NoDevice;
			}

			if (GPS.Instance.IsAdsbNmeaActive)
				return AdsbSignalState.NoDevice;

			// The last-message time is read and translated while Lock.Execute holds the device.
			// The return below yields the state the delegate set, or the earlier state if the
			// delegate did not run.
			Lock.Execute(device, "AdsbAlert.UpdateSigState", delegate()
				{
					LastMessageTime = device.GetLastTowerMessageDateTime();
					SignalState = _TranslateMessageTimeToSignalState();
					return;
				}, 300);

			return SignalState;
		}

		/// <summary>
		/// A negative LastMessageTime means no tower message has arrived yet. Otherwise the message
		/// age is compared against the two thresholds: with the defaults, an age of 30 s is Live,
		/// 90 s is Idle and 6 min is Lost.
		/// </summary>
		static private AdsbSignalState _TranslateMessageTimeToSignalState()
		{
			if (LastMessageTime.Milliseconds < 0)
			{
				TimeSinceLastSignalReceived = Time.Null;
				return AdsbSignalState.NoSignal;
			}

			TimeSinceLastSignalReceived = Time.ApplicationTime - LastMessageTime;
			if (TimeSinceLastSignalReceived < IdleTimeThreshold)
				return AdsbSignalState.Live;
			if (TimeSinceLastSignalReceived < SignalLostTimeThreshold)
				return AdsbSignalState.Idle;

			return AdsbSignalState.Lost;
		}

		public override String GetHeaderText()
		{
			switch (SignalState)
			{
				case AdsbSignalState.NoSignal:
					return "ADSB Signal never received.";
				case AdsbSignalState.Live:
					return "ADSB Signal is LIVE.";
				case AdsbSignalState.Idle:
					return "ADSB Tower Idle.";
				case AdsbSignalState.Lost:
					return "ADSB Tower Out of Range.";

				default:
				case AdsbSignalState.NoDevice:
					return "ADSB device not connected.";
			}
		}

		private static StringBuilder _detailedText = new StringBuilder(400);

		protected override String _GetDetailedText()
		{
			if (SignalState == AdsbSignalState.NoSignal)
				return "No ADSB messages have been received.";

			if (SignalState == AdsbSignalState.NoDevice)
				return "ADSB Device was not detected.";

			// The static builder is shared by all instances and cleared before each use; the
			// string returned by ToString is a separate copy.
			_detailedText.Length = 0;
			_detailedText.AppendLine(this.GetHeaderText());
			_detailedText.AppendLine();
			// Ages under 5 minutes are shown in whole seconds and longer ones in whole minutes:
			// 90000 ms prints 90 seconds, and 420000 ms prints 7 minutes.
			if (TimeSinceLastSignalReceived.Milliseconds < 5 * 60 * 1000)
				_detailedText.AppendLine("Last Message Age: " + (TimeSinceLastSignalReceived.Milliseconds / 1000) + " seconds");
			else
				_detailedText.AppendLine("Last Message Age: " + (TimeSinceLastSignalReceived.Milliseconds / (60 * 1000)) + " minutes");

			return _detailedText.ToString();
		}

		/// <summary>
		/// Owns the single AdsbAlert and drives it directly in UpdateActiveAlerts, so the
		/// item-based create and update hooks throw. Instance refers to the most recently
		/// constructed updater.
		/// </summary>
		public class Updater : AlertUpdater
		{
			public readonly AdsbAlert AlertInstance;

			static public Updater Instance
			{
				get;
				private set;
			}

			public Updater() : base(AlertType.Adsb)
			{
				Updater.Instance = this;
				this.AlertInstance = new AdsbAlert();
			}

			protected override Alert CreateNewAlert(object activeAlertItem, object context)
			{
				throw new Exception(String.Format("AdsbAlert.Updater.CreateNewAlert() - should never be called: {0}, {1}", activeAlertItem, context));
			}

			protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
			{
				throw new Exception(String.Format("AdsbAlert.Updater.UpdateAlert() - should never be called: {0}, {1}", baseAlert, alertItem));
			}

			protected override void UpdateActiveAlerts()
			{
				AlertInstance.DetermineSeverity();
				// While severity is above Ignore, the instance is added to the active list at most
				// once and reactivated on every cycle. At Ignore, every active entry is removed.
				if (AlertInstance.Severity > AlertSeverity.Ignore)
				{
					if (!this.HasActiveAlerts)
						this.AddActiveAlert(AlertInstance);
					AlertInstance.OnActive(this.ActivationDelay);
				}
				else
					while (this.HasActiveAlerts)
						this.RemoveActiveAlert(0);
			}
		}
	}
}
