/*
 * Shows a dialog that lists the system's serial port names and, for the selected port, three radio
 * buttons that mark it as the saved GPS port, a built-in port, or an auto-detect port. A 2-second
 * timer reloads the port names. When NMEA output is disabled in the settings, an extra button
 * offers to re-enable it, which saves the setting and restarts the application.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo.Controls;
using lorriRo.SerialDevices;

namespace lorriRo.Forms
{
	class ConnectedSerialPortsForm : iForm
	{
		private ScrollableListBox<string> _listBoxPorts;
		private iButton butCancel;
		private ITimer timer1;

		private iRadioButton.ButtonSet _rdoSet;
		private iRadioButton _rdoInternal;
		private iRadioButton _rdoNormal;
		private iRadioButton _rdoGPS;

		private string[] _initialInternalPorts;
		private string _initialGpsPort;
		/// <summary>
		/// True while BindRadioBoxes selects a radio button from code, so _rdoSet_SelectionChanged
		/// ignores those selections.
		/// </summary>
		private bool _binding;

		public ConnectedSerialPortsForm(IForm owner) : base(false)
		{
			Owner = owner;
			OnConstruct();
		}

		private void OnConstruct()
		{
			int height = 478;

			ConfigureMoveableDialog(0, 0, 460, height, "Serial Port Management");
			CenterDialog();

			int x = 10;
			int y = _titleBar.Bottom + 5;

			AddControl(new iLabel("Select Serial Port:", new Rectangle(x, y, 300, 30), 0, iFonts.Tahoma13Bold));
			y += 35;

			_listBoxPorts = new ScrollableListBox<string>(this, x, y, 140, 200);
			_listBoxPorts.SelectedIndexChanged += _listBoxPorts_SelectedIndexChanged;
			_listBoxPorts.RowHeightOverride = 40;
			MainScrollPanel = _listBoxPorts;

			_rdoSet							 = new iRadioButton.ButtonSet("RadioOptions");
			_rdoSet.SelectionChanged += _rdoSet_SelectionChanged;

			x = _listBoxPorts.Right + 60;

			// All three radios start hidden and disabled; BindRadioBoxes shows them once a port is
			// selected.
			_rdoInternal		= AddControl(new iRadioButton(_rdoSet, "Do not use this port",		new Rectangle(x, y, 260, 30)));
			_rdoInternal.Enabled = false;
			_rdoInternal.Visible = false;
			y += 50;
			_rdoNormal			= AddControl(new iRadioButton(_rdoSet, "Auto-Detect Device",		new Rectangle(x, y, 260, 30)));
			_rdoNormal.Enabled = false;
			_rdoNormal.Visible = false;
			y += 50;
			_rdoGPS				= AddControl(new iRadioButton(_rdoSet, "Default GPS",	new Rectangle(x, y, 260, 30)));
			_rdoGPS.Enabled = false;
			_rdoGPS.Visible = false;

			x = 10;
			y = _listBoxPorts.Bottom + 10;

			// This button is added only when NMEA output is currently disabled.
			if (CurrentState.Settings.DisableNMEAOutput)
			{
				var btnDisableNmeaOutput = AddControl(new iButton("Enable NMEA Output", x, y, Width - 2 * x));
				btnDisableNmeaOutput.Click += chkEnable_CheckedChanged;
				y = btnDisableNmeaOutput.Bottom + 10;
			}
			// hw is half the usable width, and Cancel sits in the right half: with Width 460, hw
			// is 215 and the button starts at x 235.
			int hw = (Width - 30) / 2;
			butCancel = AddButton("Cancel",		Width - hw - 10, y, hw, butCancel_Click);

			AddTimer(true, 2000, timer_Tick);

			BindList();

			_OnConstruct();

			_initialInternalPorts = UsbSerialPorts.GetBuiltinPorts().ToArray();
			_initialGpsPort = CurrentState.PersistentState2.GpsPort;
		}

		private void chkEnable_CheckedChanged(iControl cb, Point mouseLoc)
		{
			// Only OK changes anything: the setting is saved and the application restarts.
			if (iMessageBox.ShowModal(null, "Enabling NMEA Output requires you to restart iFly.  Do you want to proceed with enabling NMEA?", "Confirmation: Enable NMEA Output", iMessageBox.Buttons.OKCancel) == lorriRo.iDialogResult.OK)
			{
				CurrentState.Settings.DisableNMEAOutput = false;
				CurrentState.Settings.Save();
				Platform.Instance.RestartApplication();
			}
		}

		private void _listBoxPorts_SelectedIndexChanged(ScrollableListBox<string> listbox)
		{
			BindRadioBoxes();
		}

		private void _rdoSet_SelectionChanged(iRadioButton rb)
		{
			if (_binding)
				return;

			if (string.IsNullOrEmpty(_listBoxPorts.SelectedItemValue))
				return;
		}

		private void BindList()
		{
			try
			{
				var arrayOfPorts = SmartSerialPort.GetAllPortNames();

				// The list is rebuilt only when the port count differs from the row count; a
				// change that keeps the same count leaves the rows as they are.
				if (arrayOfPorts.Length != _listBoxPorts.Items.Count)
				{
					_listBoxPorts.Items.Clear();
					foreach (var portName in arrayOfPorts)
					{
						var item = new ScrollableListBox<string>.ListItem
						{
							Text = portName,
							DisplayText = portName,
							Value = portName
						};
						_listBoxPorts.Items.Add(item);
					}
				}
			}
			catch (Exception exception)
			{
				// On an exception the error is logged and the list keeps its previous rows.
				Log.Error("ConnectedDeviceController.BindList() - exception: {0}", exception);
			}

		}

		private void BindRadioBoxes()
		{
			string port = _listBoxPorts.SelectedItemValue;
			_binding = true;
			if (string.IsNullOrEmpty(port))
			{
				_rdoGPS.Visible = false;
				_rdoInternal.Visible = false;
				_rdoNormal.Visible = false;
			}
			else
			{
				_rdoGPS.Visible = true;
				_rdoInternal.Visible = true;
				_rdoNormal.Visible = true;

				// The saved GPS port takes precedence over the built-in list, and any other port
				// falls to Auto-Detect.
				if (CurrentState.PersistentState2.GpsPort == port)
				{
					_rdoGPS.Select();
				}
				else if (UsbSerialPorts.GetBuiltinPorts().Contains(port))
				{
					_rdoInternal.Select();
				}
				else
				{
					_rdoNormal.Select();
				}
			}
			// The flag is cleared before redrawing, so later user clicks on the radios reach the
			// handler.
			_binding = false;
			DrawnPanel.Draw(DrawReasons.ComPortSelectionChanged);
			MainScrollPanel.Draw(DrawReasons.ComPortSelectionChanged);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			BindList();
		}

		private void butCancel_Click(iControl btn, Point mousePos)
		{
			Close();
		}

		private void butSave_Click(iControl btn, Point mousePos)
		{
			// A Yes answer saves the settings and closes the form; No leaves it open.
			if (iMessageBox.ShowModal(this, "Save changes, are you sure?  (You will need to exit and restart the navigation software after this)", "Save?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
			{
				CurrentState.Settings.Save();
				Close();
			}
		}

	}
}
