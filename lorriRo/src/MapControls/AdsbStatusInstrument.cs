/*
 * Turns the active ADS-B device's message timing into a one-word status and a click action.
 * GetInstrumentText calls CalcText, which classifies the device through GetSimpleStatus, picks the
 * text and records whether the device is a SkyGuard transceiver. GetInstrumentText then stores the
 * new status and text, marking the control dirty only when either changed. OnClick reads the
 * SkyGuard flag left by the last CalcText and opens either a SkyGuard option menu or, on the next
 * tick, the ADS-B devices form.
 */
using System;
using lorriRo.Adsb;
using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.SerialDevices;
using lorriRo.Forms;
using lorriRo.MapControls;

namespace lorriRo.MapControls
{
	public class AdsbStatusInstrument : InstrumentControl
	{
		public enum ADSBSimpleStatus
		{
			NotFound,
			NoHeartbeat,
			TowerLost,
			TowerIdle,
			Receiving,	//If we're receiving messages & Tower is being received recently
		}
		public enum ADSBStatusClickResult
		{
			ConnectedDevicesDialog,
			ControlPanel,
			Squawk,
		}
		public AdsbStatusInstrument()
		{
			this.Clickable = true;
		}

		/// <summary>
		/// Status from the last render. CalcText compares against it before GetInstrumentText
		/// overwrites it, so _lastStateChange is stamped only on real transitions.
		/// </summary>
		ADSBSimpleStatus _status = ADSBSimpleStatus.NotFound;
		ADSBStatusClickResult _clickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
		/// <summary>
		/// Start of the current status; the SkyGuard 30,000 ms check measures from here.
		/// </summary>
		Time _lastStateChange = Time.ApplicationTime;
		string _text = "";
		bool _isSkyGuard;

		/// <summary>
		/// Returns the display text and passes the status out through status, setting _isSkyGuard
		/// and _clickResult along the way. No active device, or one without an ADS-B device, yields
		/// "---" and NotFound.
		/// </summary>
		string CalcText(out ADSBSimpleStatus status)
		{
			AdsbController	device = AdsbController.GetActiveDevice();
			if (device == null || device._adsbDevice == null)
			{
				this._isSkyGuard = false;
				status = ADSBSimpleStatus.NotFound;
				this._clickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				return "---";
			}

			AdsbDevice adsbDevice = device._adsbDevice;

			this._isSkyGuard = (adsbDevice.ConnectedAdsbType == lorriRo.Application.Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver);

			status = GetSimpleStatus(adsbDevice);
			if (status != this._status)
				this._lastStateChange = Time.ApplicationTime;

			if (status == ADSBSimpleStatus.NoHeartbeat)
			{
				this._clickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				return "No Heartbeat";
			}
			if (status == ADSBSimpleStatus.TowerLost)
			{
				this._clickResult = this._isSkyGuard ? ADSBStatusClickResult.ControlPanel : ADSBStatusClickResult.ConnectedDevicesDialog;
				return "Out of Range";
			}
			if (status == ADSBSimpleStatus.TowerIdle)
			{
				// SkyGuard is 'idle' if the Transmitter is OFF
				this._clickResult = this._isSkyGuard ? ADSBStatusClickResult.ControlPanel : ADSBStatusClickResult.ConnectedDevicesDialog;
				return "Tower Idle";
			}

			//If we're receiving messages & Tower messages have been received recently...
			if (this._isSkyGuard && ((Time.ApplicationTime - this._lastStateChange).Milliseconds > 30 * 1000))
			{
				//...and we're SkyGuard, then...
				if (!SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled)
				{
					//...we should see if their transmitter is off...
					this._clickResult = ADSBStatusClickResult.ControlPanel;
					return "Tx Off";
				}
				if (SkyGuardTWXController.CurrentTransceiverState.SquawkCode != "")
				{
					//We have a squawk code.
					this._clickResult = ADSBStatusClickResult.Squawk;
					return SkyGuardTWXController.CurrentTransceiverState.SquawkCode;
				}

				//...and NONE of that then there's a transciever problem
				this._clickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
				return "ERR";
			}

			//else everything's ok...
			if (this._isSkyGuard)
				this._clickResult = ADSBStatusClickResult.ControlPanel;
			else
				this._clickResult = ADSBStatusClickResult.ConnectedDevicesDialog;
			return "Receiving";
		}

		/// <summary>
		/// Heartbeat is checked first, so a device silent for over 15,000 ms reports NoHeartbeat
		/// whatever its tower age. Otherwise a tower age past IdleTimeThreshold gives TowerIdle, or
		/// TowerLost if it also exceeds SignalLostTimeThreshold.
		/// </summary>
		ADSBSimpleStatus GetSimpleStatus(AdsbDevice device)
		{
			Time lastHeardFromTower = Time.ApplicationTime - device.GetLastTowerMessageDateTime();
			if ((Time.ApplicationTime - device.GetLastMessageDateTime()).Milliseconds > 15000)
				return ADSBSimpleStatus.NoHeartbeat;
			if (lastHeardFromTower > AdsbAlert.IdleTimeThreshold)
			{
				if (lastHeardFromTower > AdsbAlert.SignalLostTimeThreshold)
					return ADSBSimpleStatus.TowerLost;
				return ADSBSimpleStatus.TowerIdle;
			}
			return ADSBSimpleStatus.Receiving;
		}
		/// <summary>
		/// Only text is filled; subText is left as passed in.
		/// </summary>
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			ADSBSimpleStatus status;
			string newText = CalcText(out status);
			bool statusChanged = (status != this._status);
			if (newText != this._text || statusChanged)
			{
				Log.Info("AdsbIntr.StatusChanged: {0} => {1}, {2} => {3}", this._status, status, this._text, newText);
				this.IsDirty = true;
				this._text = newText;
				this._status = status;
			}
			text = this._text;
		}
		public override string InstrumentName
		{
			get { return "AdsbStatus"; }
		}
		public override bool IsRelevant
		{
			get { return true; }
		}
		public override string LabelText
		{
			get { return "ADSB Status"; }
		}

		void _SkyGuardTWXCommand(Coordinate coord, System.Drawing.Point mouseLoc, string cmd)
		{
			UI.Instance.AdsbStatusFormCommand(cmd);
		}
		void _ShowConnectedDevicesForm(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			UI.Instance.ConnectedDevicesForm_Show(CurrentState.AppForm);
		}
		/// <summary>
		/// Nothing opens while instruments are being configured. Menu items pass command strings as
		/// tags to _SkyGuardTWXCommand, which forwards them to the UI's ADS-B status form command.
		/// </summary>
		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			if (CurrentState.InstConfigMode)
				return;

			if (this._isSkyGuard)
			{
				// Clicking the SkyGuard instrument has it's own mini-form...

				PopupMenu menu = new PopupMenu("Select SkyGuard Option", Coordinate.Null, new System.Drawing.Point(x, y));
				
				// The squawk code in this label is read once, when the menu is built.
				menu.AddItem("Change Squawk (" + SkyGuardTWXController.CurrentTransceiverState.SquawkCode + ")", null, "SquawkManual", _SkyGuardTWXCommand);
				
				menu.AddItem("Use Common Squawk Code", null, "SquawkPresets", _SkyGuardTWXCommand);

				menu.AddItem("Connected Devices Form", null, _ShowConnectedDevicesForm);
				
				menu.AddItem("SkyGuard Control Panel", null, "Show", _SkyGuardTWXCommand);
				 
				menu.AddItem("Send IDENT", null, "IDENT", _SkyGuardTWXCommand);

				menu.Show();
			}
			else
			{
				Platform.Instance.ExecuteOnNextTick(() => UI.Instance.ADSBDevicesForm_Show(CurrentState.AppForm));
			}
		}
	}
}
