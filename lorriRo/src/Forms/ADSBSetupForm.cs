/*
 * A dialog for viewing and changing an ADS-B transceiver's settings: whether its transmitter is
 * on, its N-Number and its transponder ICAO code. Each button reads
 * SkyGuardTWXController.CurrentTransceiverState, takes Copy() of it, changes one field and sends
 * it through UpdateTransceiverAndWaitTilDone. BindForm then rewrites the three text boxes and the
 * toggle label from the controller state, but only when the first attached ADS-B controller
 * reports the supported brand. A 2-second timer, the Shown hook and every update call BindForm.
 * The _isBinding and _unsupportedShown flags are shared across these calls.
 */
using System;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.SerialDevices;
using static lorriRo.Application.Settings.Wifi;

namespace lorriRo.Forms
{
	internal class ADSBSetupForm : iForm
	{
		private iButton _btnClose;
		private iButton _btnNNumber;
		private iButton _btnTransmitterToggle;
		private iButton _btnTransponder;
		private iTextBox _txtTransmitter;
		private iTextBox _txtNNumber;
		private iTextBox _txtTransponder;

		/// <summary>
		/// Set while BindForm runs so that a further call arriving before it finishes returns at
		/// once; it is cleared in BindForm's finally block.
		/// </summary>
		private bool _isBinding = false;
		/// <summary>
		/// Keeps the unsupported-device message to one showing; BindForm clears it whenever a
		/// supported device is seen, so a later loss of support shows the message again.
		/// </summary>
		private bool _unsupportedShown = false;

		public ADSBSetupForm(IForm owner)
			: base(owner, true)
		{
			OnConstruct();
		}

		protected void OnConstruct()
		{
			this.ConfigureMoveableDialog(20, 20, 400, 460, "ADS-B Transmitter Settings");
			this.CenterDialog();

			// Each group is a 40-pixel text box, a button 45 below it, and the next group 70 below
			// that button. With a title bar ending at 30: boxes at 35, 150 and 265, buttons at 80,
			// 195 and 310, and Close at 380.
			int top = this._titleBar.Bottom + 5;
			int left = 10;
			int h = 40;
			int bw = 150;
			int yStep = 70;

			// The initial text is replaced by BindForm.
			_txtTransmitter = this.AddControl(new iTextBox("SkyGuardTWX", new Rectangle(left, top, Width - left * 2, h), 5, iFonts.Tahoma14));
			top += h + 5;
			_btnTransmitterToggle = this.AddButton("Turn Off", left, top, bw, this.btnTransmitterToggle_Click);
			top += yStep;

			_txtNNumber = this.AddControl(new iTextBox("SkyGuardTWX", new Rectangle(left, top, Width - left * 2, h), 5, iFonts.Tahoma14));
			top += h + 5;
			_btnNNumber = this.AddButton("Change", left, top, bw, this.btnNNumber_Click);
			top += yStep;

			_txtTransponder = this.AddControl(new iTextBox("SkyGuardTWX", new Rectangle(left, top, Width - left * 2, h), 5, iFonts.Tahoma14));
			top += h + 5;
			_btnTransponder = this.AddButton("Change", left, top, bw, this.btnTransponder_Click);
			top += yStep;

			this._btnClose = this.AddButton("Close", left, top, this.Width - left * 2, this.btnClose_Click);
			this._btnClose.Highlighted = true;

			this.AddTimer(true, 2000, this._TimerTick_UpdateForm);

			this._OnConstruct();
		}

		private void _TimerTick_UpdateForm(Object sender, EventArgs evt)
		{
			// Skips the refresh while another modal form, such as the keyboard or a message box,
			// is on top.
			if (iForm.CurrentModalForm != null && iForm.CurrentModalForm != this)
			{
				return;
			}

			this.BindForm();
			this.DrawnPanel.Draw("TimedRefresh");
		}

		private void btnTransmitterToggle_Click(iControl ctrl, Point clickPoint)
		{
			AdsbTransceiverState copy = SkyGuardTWXController.CurrentTransceiverState.Copy();
			// The direction comes from the button label that BindForm set: "Turn ON" lowercases to
			// "turn on", which contains " on", so the transmitter is enabled. "Turn OFF" does not
			// contain " on", so it is disabled.
			if (this._btnTransmitterToggle.Text.ToLower().Contains(" on"))
				copy.TransmitterEnabled = true;
			else
				copy.TransmitterEnabled = false;

			if (!this.UpdateTransceiverAndWaitTilDone(copy, false, 10))
			{
				iMessageBox.ShowModal(this, "Error: Update message was not confirmed", "Error", iMessageBox.Buttons.OK);
			}
			this.BindForm();
		}

		private void btnNNumber_Click(iControl ctrl, Point clickPoint)
		{
			string curr = SkyGuardTWXController.CurrentTransceiverState.NNumber.Trim();
			string text = KeyboardForm.GetInput(this, "Enter full N-Number", null, curr, 4, true);
			// The input is upper-cased; an empty result leaves the transceiver unchanged.
			text = text.ToUpper();
			if (string.IsNullOrEmpty(text) == false)
			{
				AdsbTransceiverState copy = SkyGuardTWXController.CurrentTransceiverState.Copy();
				copy.NNumber = text;
				if (!this.UpdateTransceiverAndWaitTilDone(copy, false, 10))
				{
					iMessageBox.ShowModal(this, "Error: Update message was not confirmed", "Error", iMessageBox.Buttons.OK);
				}
				this.BindForm();
			}
		}

		private void btnTransponder_Click(iControl ctrl, Point clickPoint)
		{
			// An empty entry ends the loop. Input that fails hex parsing shows an error and
			// prompts again. Any attempt that reaches the update ends the loop.
			for (int i = 0; i < 3; i++)//repeat possible three times
			{
				string curr = SkyGuardTWXController.CurrentTransceiverState.TransponderCode.Trim();
				string text = KeyboardForm.GetInput(this, "Enter 6 digit Transponder ICAO code", null, curr, 6, true);
				if (string.IsNullOrEmpty(text))
				{
					break;
				}

				try
				{
					// Called only to validate; the bytes are discarded and a throw jumps to the
					// catch.
					SkyGuardTWXController.GetBytesFromHexString(text);


					AdsbTransceiverState copy = SkyGuardTWXController.CurrentTransceiverState.Copy();
					copy.TransponderCode = text;
					if (!this.UpdateTransceiverAndWaitTilDone(copy, false, 10))
					{
						iMessageBox.ShowModal(this, "Error: Update message was not confirmed", "Error", iMessageBox.Buttons.OK);
					}
					this.BindForm();
				}
				catch
				{
					iMessageBox.ShowModal(this, "Error: Invalid Transponder ICAO Code", "Error", iMessageBox.Buttons.OK);
					continue;
				}

				// Reached only after an update was attempted, so no further prompt follows.
				break;
			}
		}

		private void btnClose_Click(iControl ctrl, Point clickPoint)
		{
			this.Close();
		}
		/// <summary>
		/// The panel is disabled and the wait cursor shown for the whole update. The finally block
		/// still waits 1500 ms, rebinds and re-enables the panel if the update throws. With
		/// sendIdent true, the result is always true.
		/// </summary>
		private bool UpdateTransceiverAndWaitTilDone(AdsbTransceiverState state, bool sendIdent, int timeoutSeconds)
		{
			try
			{
				Log.Info("TWX-UpdateTransceiverAndWaitTilDone: {0}, {1}, {2}, {3}", sendIdent, state.TransponderCode, state.NNumber, state.SquawkCode);
				Platform.Instance.SetWaitCursor(true);
				base.DrawnPanel.Enabled = false;
				if (sendIdent)
				{
					SkyGuardTWXController.UpdateTransceiver(state, true, 3, false);//only return true when possible ident has been sent

					return true;
				}
				else
					return SkyGuardTWXController.UpdateTransceiver(state, sendIdent, 5, true);
			}
			finally
			{
				Utilities.ThreadSleep(1500); //give the transceiver time to update before refresh
				Platform.Instance.SetWaitCursor(false);
				this.BindForm();
				base.DrawnPanel.Enabled = true;
			}
		}

		/// <summary>
		/// Returns the first AdsbController in the mediator's attached list, or null when there is
		/// none.
		/// </summary>
		private static AdsbController GetActiveAdsbDevice() {
			var mediator = SerialDeviceControllerMediator.Instance;
			AdsbController ac = null;
			foreach (var c in mediator.AttachedControllers)
			{
				if (c is AdsbController)
				{
					ac = (AdsbController)c;
					break;
				}
			}
			return ac;
		}

		private void BindForm() {
			if (_isBinding) return;
			_isBinding = true;

			try
			{
				var ac = GetActiveAdsbDevice();
				bool isTwx = false;
				if (ac != null && ac._adsbDevice != null)
				{
					// Only this transceiver brand can be configured here; any other device, or
					// none at all, brings up the error box once, until a supported device is
					// seen again.
					if (ac._adsbDevice.ConnectedAdsbType == Brand.SkyGuardTWX_VisionPro_Transceiver)
					{
						isTwx = true;
					}
				}

				// False when there is no controller, no device, or a different brand.
				if (isTwx)
				{
					_unsupportedShown = false;
					if (SkyGuardTWXController.CurrentTransceiverState.TransmitterEnabled)
					{
						this._txtTransmitter.Text = "Transmitter is ON";
						this._btnTransmitterToggle.Text = "Turn OFF";
					}
					else
					{
						this._txtTransmitter.Text = "Transmitter is OFF";
						this._btnTransmitterToggle.Text = "Turn ON";
					}

					this._txtNNumber.Text = "N-Number: " + SkyGuardTWXController.CurrentTransceiverState.NNumber;
					this._txtTransponder.Text = "Transponder ICAO Code: " + SkyGuardTWXController.CurrentTransceiverState.TransponderCode;
				}
				else if (!_unsupportedShown)
				{
					_unsupportedShown = true;
					iMessageBox.ShowModal(this, "Unable to configure this ADSB device", "Error", iMessageBox.Buttons.OK);
				}
			}
			catch (Exception e2)
			{
				// The exception is logged and not rethrown, so timer ticks keep refreshing.
				Log.Error("ADSBSetupForm.BindForm() - failed with exception: {0}", e2);
			}
			finally
			{
				_isBinding = false;
			}
		}

		protected override void _OnShown()
		{
			// Binds before the base handler and the draw, so the first paint shows current values.
			BindForm();
			base._OnShown();
			DrawnPanel.Draw(nameof(_OnShown) + "()");
		}

		protected override bool _OnShowing()
		{
			// The base result is ignored, so showing always proceeds.
			base._OnShowing();
			return true;
		}

		protected override void _OnClosing()
		{
			base._OnClosing();
		}

		protected override void _OnClosed()
		{
			base._OnClosed();
		}
	}
}
