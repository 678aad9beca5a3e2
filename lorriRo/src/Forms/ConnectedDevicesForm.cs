/*
 * Shows a dialog that lists the serial device controllers attached through
 * SerialDeviceControllerMediator, with the status text of the selected one, and lets the user pick
 * the wireless ADS-B device brand or start, stop and log ADS-B stream playback. A 500 ms timer
 * keeps the list in step with the mediator and refreshes the status text while the form is open.
 * The static Instance points at the shown form, so the static playback helpers can use it as a
 * dialog owner. Choosing a different brand releases the AdsbController port, re-initializes the
 * controller and rebuilds the list. Starting playback creates an AdsbStreamPlayback, then polls
 * every 200 ms until the controller has a UDP port, and only then hands that port to the mediator.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using lorriRo.Adsb;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.Controls;
using lorriRo.SerialDevices;
using static lorriRo.Utilities;

namespace lorriRo.Forms
{
	internal class ConnectedDevicesForm : iForm
	{
		private ScrollableListBox<ISerialDeviceController> _lstConnectedDevices;
		private iTextBox _txtSelectedDeviceInfo;
		private iButton _btnWifiDevice;
		private iButton _btnClose;
		private iButton _btnComPorts;
		/// <summary>
		/// Counts recent taps in the top-right corner of the info text box; it restarts at 1 when
		/// the taps are too slow and at 0 after a correct password.
		/// </summary>
		private int _panelMouseDownCount;
		/// <summary>
		/// Set when the form is shown, and cleared on close only if it still refers to this form,
		/// so a newer form's reference survives an older one closing.
		/// </summary>
		public static ConnectedDevicesForm Instance { get; private set; }
		/// <summary>
		/// Application time of the first tap in the current series; the third tap must come less
		/// than 700 ms after it.
		/// </summary>
		private Time _timeOfFirstPanelMouseDown = Time.Zero;

		public ConnectedDevicesForm(IForm owner) : base(false)
		{
			Owner = owner;
			OnConstruct();
		}

		private void OnConstruct()
		{
			// Compact layouts get a 480-pixel-tall dialog, others 500.
			int height = Constants.IsCompactLayout ? 480 : 500;

			ConfigureMoveableDialog(0, 0, 460, height, "Connected Devices");
			CenterDialog();

			int x = 10;
			int y = _titleBar.Bottom + 5;

			int w = Width - 20;
		

			_lstConnectedDevices = new ScrollableListBox<ISerialDeviceController>(this, x, y, w, 84);
			_lstConnectedDevices.SelectedIndexChanged += _lstConnectedDevices_SelectedItemChanged;
			_lstConnectedDevices.RowHeightOverride = 40;
			// MainScrollPanel points at the list so BindSelectedDevices can redraw it after
			// rebinding.
			MainScrollPanel = _lstConnectedDevices;

			// rectangle around list box
			var miniRect = AddControl(new iPanel(new Rectangle(x - 1, y - 1, w + 1, MainScrollPanel.Height + 1))
			{
				BorderPen = iPens.Black
			});

			// The info box is 290 pixels tall when fonts are enlarged and the layout is not
			// compact, otherwise 280.
			int ht = iFonts.IsLayoutEnlarged && !Constants.IsCompactLayout ? 290 : 280;
			
			var fnt = iFonts.Tahoma13;
			y = _lstConnectedDevices.Bottom + 3;

			_txtSelectedDeviceInfo = AddControl(new iTextBox("(no device selected)", new Rectangle(x, y, Width - 20, ht), 5, fnt));
			_txtSelectedDeviceInfo.IsTextVerticallyCentered = false;
			// The box is clickable with no click sound because OnMouseDown checks it as the
			// pressed control for the hidden tap sequence.
			_txtSelectedDeviceInfo.IsClickable = true;
			_txtSelectedDeviceInfo.IsClickSoundEnabled = false;
            y = _txtSelectedDeviceInfo.Bottom + 8;

			_btnWifiDevice = AddButton("Select Wireless Device", x, y, 240, btnWifiDevice_Click);
			_btnClose = AddButton("Close", _btnWifiDevice.Right + 20, y, 110, btnClose_Click);

			iControl.SetFontDependencies(new iControl[] {
				_btnWifiDevice,
				_btnComPorts,
				_btnClose,
			});
			
			AddTimer(true, 500, _timer_RefreshForm);

			_OnConstruct();
		}

		protected override void _OnClosed()
		{
			if (Instance == this)
			{
				Instance = null;
			}
			base._OnClosed();
		}

		protected override void _OnShown()
		{
			Instance = this;
			base._OnShown();

			// Binding on show fills the list before the first timer tick.
			BindSelectedDevices();
		}

		void _timer_RefreshForm(object sender, EventArgs e)
		{
			BindSelectedDevices();
			UpdateStatusText();
		}

        internal override void OnMouseDown(iMouseEventArgs e)
        {
	        base.OnMouseDown(e);

	        // Only taps on the info box with X beyond 400 and within 80 pixels of its top count
	        // toward the sequence.
	        if (DrawnPanel._mouseDownControl == _txtSelectedDeviceInfo && e.X > 400 && e.Y < _txtSelectedDeviceInfo.Top + 80)
	        {
		        ++_panelMouseDownCount;
		        if (_panelMouseDownCount <= 1)
		        {
			        _timeOfFirstPanelMouseDown = Time.ApplicationTime;
		        }
		        else if (_panelMouseDownCount >= 3)
		        {
			        var tDiff = (Time.ApplicationTime - _timeOfFirstPanelMouseDown);
			        // Three qualifying taps within 700 ms of the first open a numeric prompt; a
			        // slower third tap restarts the series at 1 in the else branch.
			        if (tDiff.Milliseconds < 700)
			        {
				        // attempt to create a secret 4-digit code from 3 integers ...
						int n1 = RandomNumberGenerator.GetInt32(2, 9);
						int n2 = RandomNumberGenerator.GetInt32(2, 9);
				        while (n2 == n1)
						{
							n2 = RandomNumberGenerator.GetInt32(2, 9);
						}
						int n3 = RandomNumberGenerator.GetInt32(2, 9);
				        while (n3 == n1 || n3 == n2)
				        {
							n3 = RandomNumberGenerator.GetInt32(2, 9);
						}

						int code = n3 * 100 + n2 * 10 + n1;

						// q1, q2 and q3 read back the hundreds, tens and ones digits, so they
						// equal n3, n2 and n1.
						int q1 = (code / 100) % 10;
						int q2 = (code /  10) % 10;
						int q3 = (code /   1) % 10;

						int a2 = (q2+q1) % 10;
						int a3 = (q3+q2) % 10;
						int a1 = (q3+q1) % 10;
						int a4 = (q3+q2+q1) % 10;

						// Example: code 432 gives q1=4, q2=3, q3=2, so a2=7, a3=5, a1=6, a4=9 and
						// the expected answer is 7569.
						int password = (1000*a2 + 100*a3 + 10*a1 + a4);

						var input = KeyboardNumericForm.GetInput(this, "Password for: " + code);
						// The "0000" format keeps a leading zero (a2 is 0 when q1+q2 is 10), so
						// the string comparison still matches four typed digits.
						var passStr = password.ToString("0000");
						if (input != passStr)
						{
							// A wrong entry leaves the count at 3 or more, so the next qualifying
							// tap checks the 700 ms window again.
							return;
						}

						// open DEBUG dialog ...
						
						Close();
						// This form closes first, and the DebugForm is shown on the map's next
						// tick rather than inside this mouse handler.
						var frm = new DebugForm(null);
						CurrentState.AviationMap.ExecuteOnNextTick(() =>
						{
							frm.Show();
						});
						_panelMouseDownCount = 0;
			        }
			        else
			        {
				        _timeOfFirstPanelMouseDown = Time.ApplicationTime;
				        _panelMouseDownCount = 1;
			        }
		        }
	        }
        }

        /// <summary>
        /// Adds each attached controller not yet listed, prunes entries whose controller is null or
        /// no longer attached, and shows a single placeholder with a null value when the list ends
        /// up empty.
        /// </summary>
        private void BindSelectedDevices()
		{
			var meditator = SerialDeviceControllerMediator.Instance;
			if (meditator != null)
			{
				foreach (var controller in meditator.AttachedControllers)
				{
					bool found = false;
					foreach (var item in _lstConnectedDevices.Items)
					{
						// Matching is by controller reference, so repeated ticks do not add
						// duplicates.
						if (item.Value == controller)
						{
							found = true;
							break;
						}
					}

					if (!found)
					{
						_lstConnectedDevices.AddItem(controller.ToString(), controller);
					}
				}

				// Pruning is skipped when the placeholder is the only entry, so it is not removed
				// and re-added on every tick.
				if ((_lstConnectedDevices.Items.Count != 1) || !(_lstConnectedDevices.Items[0]).Text.Contains("(Not Connected)"))
				{
					// Walking backwards keeps RemoveItemAt from shifting indexes that are still to
					// be visited.
					for (int i = _lstConnectedDevices.Items.Count - 1; i >= 0; --i)
					{
						var item = _lstConnectedDevices.Items[i];
						if ((item.Value == null) || !meditator.AttachedControllers.Contains(item.Value))
						{
							_lstConnectedDevices.RemoveItemAt(i);
						}
					}
				}
			}

			if (_lstConnectedDevices.Items.Count == 0)
			{
				var text = Wifi.GetBrandText(CurrentState.Settings.SelectedWifiDevice);
				// The null value makes UpdateStatusText show its not-connected message for this
				// row.
				_lstConnectedDevices.AddItem(text + " (Not Connected)", null);
			}
			else
			{
				// Selects the first row when nothing is selected, so the status text has a
				// controller to show.
				if (_lstConnectedDevices.SelectedIndex < 0)
				{
					_lstConnectedDevices.SelectedIndex = 0;
				}
				_lstConnectedDevices.RefreshSelection();
			}

			MainScrollPanel.Draw(DrawReasons.Refresh);
			DrawnPanel.Draw(DrawReasons.Refresh);
		}

		private void UpdateStatusText()
		{
			// Both the placeholder row and having no selection produce a null value and the fixed
			// message.
			if ((_lstConnectedDevices.SelectedItemValue == null) || (_lstConnectedDevices.SelectedItemValue == null))
			{
				_txtSelectedDeviceInfo.Text = "(selected device not connected...)";
				return;
			}

			var controller = _lstConnectedDevices.SelectedItemValue;
			_txtSelectedDeviceInfo.Text = controller.GetStatusText();
		}

		private void _lstConnectedDevices_SelectedItemChanged(ScrollableListBox<ISerialDeviceController> listbox)
		{
			UpdateStatusText();
			DrawnPanel.Draw(DrawReasons.DeviceSelected);
		}

		private void btnClose_Click(iControl btn, Point clickPoint)
		{
			Close();
		}
		private void btnSerialPorts_Click(iControl btn, Point clickPoint)
		{
		}

		private void btnWifiDevice_Click(iControl btn, Point clickPoint)
		{
			// Builds a popup at the mouse with one radio item per brand, the current brand marked,
			// followed by the ADS-B playback and logger items.
			var menu = new PopupMenu("Wireless Device Options", Coordinate.Null, Platform.Instance.MousePosition, this);

			_AddDeviceOption(menu, Wifi.Brand.None);
			_AddDeviceOption(menu, Wifi.Brand.AutoDetect);
			_AddDeviceOption(menu, Wifi.Brand.Stratux);
			_AddDeviceOption(menu, Wifi.Brand.Clarity);
			_AddDeviceOption(menu, Wifi.Brand.Dual_XGPS);
			_AddDeviceOption(menu, Wifi.Brand.FreeFlight);
			_AddDeviceOption(menu, Wifi.Brand.Levil_AHRS);
			_AddDeviceOption(menu, Wifi.Brand.iLevil);
			_AddDeviceOption(menu, Wifi.Brand.NavWorx);
			_AddDeviceOption(menu, Wifi.Brand.Pathfinder);
			_AddDeviceOption(menu, Wifi.Brand.SkyRadar);
			_AddDeviceOption(menu, Wifi.Brand.Stratus_Beta);
			_AddDeviceOption(menu, Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver);
			_AddDeviceOption(menu, Wifi.Brand.SkyGuardTWX_Receiver);
			_AddDeviceOption(menu, Wifi.Brand.LynxL3);
			_AddDeviceOption(menu, Wifi.Brand.Dynon_SkyView);
			_AddDeviceOption(menu, Wifi.Brand.Avidyne5xx);
			_AddDeviceOption(menu, Wifi.Brand.StratusIII);

			bool playbackEnabled = AdsbDevice.Playback != null;

			// The playback item appears only when log files exist, and its label flips between
			// Start and Stop.
			if (AdsbStreamRecorder.DoLogFilesExist())
			{
				menu.AddItem((playbackEnabled ? "Stop" : "Start") + " ADSB Playback", null, _ToggleAdsbPlayback);
				menu.HighlightLastItem();
			}

			// The logger toggle is hidden while a playback is running.
			if (!playbackEnabled)
			{
				menu.AddItem("Enable ADS-B Logger", menu.CheckImage(AdsbDevice.IsRawDataLoggingEnabled), _ToggleAdsbLogging);
			}

			menu.Show();
		}

		private void _ToggleAdsbPlayback(Coordinate coord, Point mouseLoc, Object tag)
		{
			// A running playback is stopped and cleared; otherwise the user picks a log file to
			// play.
			if (AdsbDevice.Playback != null)
			{
				AdsbDevice.Playback.Stop("UserStopped");
				AdsbDevice.Playback = null;
				CurrentState.App.MessageControl.AddMessage(10.0, "ADSB Playback Terminated...");
				return;
			}

			var menu = new PopupMenu("Select ADSB Log To Playback", Coordinate.Null, mouseLoc, this);

			var allFiles = AdsbStreamRecorder.GetLogFiles();
			foreach (var filepath in allFiles)
			{
				var filename = Paths.GetFileNameFromPath(filepath);
				var fi = new System.IO.FileInfo(filepath);
				// The size is the length shifted right by 10, so a 5120-byte file shows as 5 KB.
				var title = filename.Replace(".bin", "") + "\n(" + (fi.Length >> 10) + " KB)";
				menu.AddItem(title, null, filepath, _SelectAdsbFile);
			}
			menu.Show();
		}

		private static void _SelectAdsbFile(Coordinate coord, Point mouseLoc, string filepath)
		{
			var spStr = UI.Instance.Keyboard_GetInput(Instance, "Enter Playback Speed", "Done", "2");
			double playbackSpeed = 1;
			Utilities.TryParse(spStr, 2, ref playbackSpeed);
			// Without a UDP port, the controller is bound to the selected wireless device and
			// auto-start is flagged before playback begins.
			if (AdsbController.Instance.UDPSerialPort == null)
			{
				AdsbDevice.IsPlaybackAutoStarted = true;
				AdsbController.Instance.BindToDevice(lorriRo.CurrentState.Settings.SelectedWifiDevice);
			}
			StartAdsbPlaybackNow(Instance, playbackSpeed, int.MaxValue, filepath, null);
		}

		public static void SetPlaybackFilePath(string baseFilename)
		{
			if (baseFilename != null)
			{
				// A null base name leaves the current playback path unchanged.
				AdsbStreamPlayback.FilePath = Log.LogFolderPath + "_" + baseFilename + ".AdsbRaw.bin";
			}
		}

		public static void StartAdsbPlaybackNow(ConnectedDevicesForm frm, double pbSpeed, int hbSlowdown, string filepath, Action execOnEOS = null)
		{
			// An active raw logger is switched off before playback, which matches the menu hiding
			// the logger toggle during playback.
			if (AdsbDevice.IsRawDataLoggingEnabled)
			{
				AdsbDevice.ToggleAdsbLogging(false);
			}

			// A null path keeps the previously set AdsbStreamPlayback.FilePath, for example one
			// set by SetPlaybackFilePath.
			if (filepath != null)
			{
				AdsbStreamPlayback.FilePath = filepath;
			}
			
			AdsbDevice.Playback = new AdsbStreamPlayback();
			AdsbDevice.Playback.Start((float) pbSpeed, hbSlowdown, execOnEOS);

			var wifi = AdsbDevice.Playback.WifiDevice;
			_StartAdsbPlaybackIfReady();
		}

		/// <summary>
		/// Re-schedules itself every 200 ms, with no limit, until the controller has a UDP port,
		/// then registers that port with the mediator and posts a message.
		/// </summary>
		private static void _StartAdsbPlaybackIfReady()
		{
			if (AdsbController.Instance.UDPSerialPort == null)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), _StartAdsbPlaybackIfReady);
				return;
			}

			SerialDeviceControllerMediator.Instance.OnPortHandled(AdsbController.Instance.UDPSerialPort, AdsbController.Instance);
			CurrentState.App.MessageControl.AddMessage(10.0, "ADSB Playback has Started...");
		}

		private void _ToggleAdsbLogging(Coordinate coord, Point mouseLoc, Object tag)
		{
			AdsbDevice.ToggleAdsbLogging(!AdsbDevice.IsRawDataLoggingEnabled);
		}

		private void _AddDeviceOption(PopupMenu menu, Wifi.Brand brand)
		{
			var img = MainMenuController.RadioImage(CurrentState.Settings.SelectedWifiDevice == brand);
			var str = Wifi.GetBrandText(brand);
			menu.AddItem(str, img, brand, SelectWifiDevice);
		}

		private void SelectWifiDevice(Coordinate clickCoord, Point clickPoint, Wifi.Brand device)
		{
			_SetWifiDevice(device, this);
		}

		private static void _SetWifiDevice(Wifi.Brand device, ConnectedDevicesForm frm)
		{
			// Picking the brand that is already selected does nothing. None and UnknownType are
			// not saved, but they still release the port and re-initialize the controller.
			if (device != CurrentState.Settings.SelectedWifiDevice)
			{
				Log.Info("SelectWifiDevice() - ReInitializing Wifi Port: {0}, {1}", CurrentState.Settings.SelectedWifiDevice, device);

				if (device != Wifi.Brand.UnknownType && device != Wifi.Brand.None)
				{
					CurrentState.Settings.SelectedWifiDevice = device;
					CurrentState.Settings.Save();
				}

				AdsbController.Instance.ReleasePort("SelectWifiDevice");
				SerialDeviceControllerMediator.Instance.ReinitializeController(AdsbController.Instance);
				if (frm != null)
				{
					// The selection and rows are cleared first, so the rebind lists only the
					// current controllers and selects row 0.
					frm._lstConnectedDevices.SelectedItemValue = null;
					frm._lstConnectedDevices.ClearControls();
					frm.BindSelectedDevices();
				}
			}
		}

	}
}
