/*
 * Builds and handles popup menus for NMEA autopilot output, the Prolific driver install choice,
 * the About entries and the simulation and playback tools, as static handlers on the partial
 * MainMenuController. Each handler takes the clicked coordinate, the screen point and a tag, which
 * is the value given to PopupMenu.AddItem when the item was built. NMEA handlers change per-port
 * settings in _portSettingsRepository or CurrentState.Settings, then reconfigure
 * MainModule.Instance.NmeaOutputController. Most of them then reopen the NMEA menu on the next
 * tick at the point stored in s_NmeaOutMenuPoint. That way the radio and check images show the new
 * state.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo.Adsb;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.Platforms;
using lorriRo.SerialDevices;
using Time = lorriRo.Time;
using System.IO;
using static lorriRo.GPS;
using static lorriRo.IntegerFloats;
using lorriRo.MapLayers;
using lorriRo.Forms;


namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        private static void SettingsMenu_NmeaOutput(Coordinate clickCoord, Point clickpoint, object tag)
        {
            // The point is stored so that _ReshowNmeaOutMenu can reopen this menu in the same
            // place after a handler changes a setting.
            s_NmeaOutMenuPoint = clickpoint;
            var menu = PopupMenu.Create("NMEA Output Settings", Coordinate.Null, s_NmeaOutMenuPoint, CurrentState.AppForm);

            // Serial-port items are offered only when at least one usable NMEA serial port is
            // found; without one the menu still has the iLevil and Bluetooth entries.
            bool isSerialNmea = SmartSerialPort.GetUsableNmeaSerialPortNames().Count() > 0;
            // All() is true on an empty sequence, so with no saved port settings isNmeaOff is true
            // and the Normal, Extended and Custom radios are all unchecked.
            bool isNmeaOff = _portSettingsRepository.GetAll().All(p => p.Mode == NmeaOutputMode.Off);
            // Normal and Extended count only when every saved port has that mode and its matching
            // baud rate. For example, one port at Normal/4800 and another at Normal/9600 leaves
            // both false, so Custom shows as selected.
            bool isNmeaNormal = !isNmeaOff && _portSettingsRepository.GetAll().All(p => p.Mode == NmeaOutputMode.Normal && p.BaudRate == 4800);
            bool isNmeaExtended = !isNmeaOff && _portSettingsRepository.GetAll().All(p => p.Mode == NmeaOutputMode.Extended && p.BaudRate == 9600);
            bool isNmeaCustom = !(isNmeaOff || isNmeaNormal || isNmeaExtended);

            if (isSerialNmea)
            {
                // Off is hidden while Bluetooth or iLevil output is active, so the serial radios
                // can't switch all output off while those outputs are on.
                if (!NmeaOutputController.UseBluetooth && !CurrentState.Settings.SendNmeaToLevil)
                {
                    menu.AddItem("Off", RadioImage(isNmeaOff), NmeaOutputMode.Off, Nmea_SetOutputMode);
                }
                menu.AddItem("Normal", RadioImage(isNmeaNormal), NmeaOutputMode.Normal, Nmea_SetOutputMode);
                menu.AddItem("Extended", RadioImage(isNmeaExtended), NmeaOutputMode.Extended, Nmea_SetOutputMode);
                // Custom carries no tag; Nmea_SelectCustomPort looks up the ports itself.
                menu.AddItem("Custom", RadioImage(isNmeaCustom), Nmea_SelectCustomPort);
            }
            menu.AddItem("Send to iLevil via WiFi", CheckImage(CurrentState.Settings.SendNmeaToLevil), "iLevil", Nmea_SelectiLevil);
            if (NmeaOutputController.UseBluetooth)
            {
                string blueToothDeviceName = CurrentState.Settings.NmeaBlueToothDevice;

                // A saved empty or null device name is shown as a placeholder, so the Bluetooth
                // item always has readable text.
                if (String.IsNullOrEmpty(blueToothDeviceName))
                {
                    blueToothDeviceName = "<UNKNOWN>";
                }
                menu.AddItem("Bluetooth: " + blueToothDeviceName, CheckImage(true), "Bluetooth", Nmea_SelectBlueTooth);
            }
            else
            {
                menu.AddItem("Send to Bluetooth RS232", CheckImage(false), "Bluetooth", Nmea_SelectBlueTooth);
            }
            // On a proprietary device an extra toggle for the device's own COM port is added and
            // highlighted.
            if (Constants.IsProprietaryDevice)
            {
                menu.AddItem("Send to COM Port", CheckImage(CurrentState.Settings.PropDevicePortEnabled), Nmea_PropComPort);
                menu.HighlightLastItem();
            }

            if (menu.MenuItemsCount > 0)
            {
                menu.AddItem("Show Status Form", null, _ShowStatusForm);

                menu.Show();
            }
        }

        static void _ShowStatusForm(Coordinate coord, Point clickPoint, object tag)
        {
            UI.Instance.ConnectedDevicesForm_Show(CurrentState.AppForm);
        }

        static void ProlificSelect(Coordinate clickCoord, Point clickpoint, object mode)
        {
            // A fresh click point from _GetClickPoint is used here, not the clickpoint argument.
            var menu = PopupMenu.Create("Install Prolific Drivers?", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

            // Enabled and Disabled are checked only when InstallProlific has a value. While it is
            // unset, neither radio is checked.
            menu.AddItem("Enabled", RadioImage(CurrentState.PersistentState2.InstallProlific.HasValue && CurrentState.PersistentState2.InstallProlific.Value), true, ProlificSelectSet);
            menu.AddItem("Disabled", RadioImage(CurrentState.PersistentState2.InstallProlific.HasValue && !CurrentState.PersistentState2.InstallProlific.Value), false, ProlificSelectSet);
            menu.Show();
        }

        /// <summary>
        /// Stores the chosen value only when it differs from the current one, then warns that a
        /// reboot is needed.
        /// </summary>
        static void ProlificSelectSet(Coordinate clickCoord, Point clickpoint, bool value)
        {
            // Comparing a nullable with a bool: an unset (null) value never equals true or false,
            // so the first choice is always saved and triggers the reboot message.
            if (CurrentState.PersistentState2.InstallProlific != value)
            {
                CurrentState.PersistentState2.InstallProlific = value;
                CurrentState.PersistentState2.Save();

                iMessageBox.ShowModal(CurrentState.AppForm, "You will need to reboot your device for this change to become effective", "Reboot required", iMessageBox.Buttons.OK);
            }
        }

        static void Nmea_SelectiLevil(Coordinate clickCoord, Point clickpoint, object mode)
        {
            // The explanation is shown only when iLevil output is currently off, that is, when the
            // user is about to enable it.
            if (!CurrentState.Settings.SendNmeaToLevil) // set to NO. Show message.
            {
                iMessageBox.ShowModal(null, "NMEA (Auto-Pilot) data may be sent wirelessly to a compatible iLevil ADSB device. For more information please visit levilaviation.com", "iLevil Required");
            }

            // The settings object is seeded from the current state and handed to the sentence-type
            // form. If output is on it starts as Custom at 4800, otherwise as Off with baud 0.
            // Whatever Mode the form leaves in it decides the new enabled flag.
            var portSetting = new NmeaOutputPortSettings();
            if (CurrentState.Settings.SendNmeaToLevil)
            {
                portSetting.BaudRate = 4800;
                portSetting.Mode = NmeaOutputMode.Custom;
            }
            else
            {
                portSetting.BaudRate = 0;
                portSetting.Mode = NmeaOutputMode.Off;
            }
            // The saved sentence list is passed in and read back after the dialog, so the form
            // edits the iLevil sentence selection in place.
            portSetting.CustomSentenceTypes = CurrentState.Settings.LevilNmeaSentences;
            UI.Instance.NmeaSentenceTypeSelectionForm_Create(CurrentState.AppForm, portSetting, true).ShowDialog();
            CurrentState.Settings.SendNmeaToLevil = portSetting.Mode != NmeaOutputMode.Off;
            CurrentState.Settings.LevilNmeaSentences = portSetting.CustomSentenceTypes;
            CurrentState.Settings.Save();

            // The output controller is reconfigured only after the settings are saved.
            MainModule.Instance.NmeaOutputController.Configure();
        }


        internal static void Nmea_PropComPort(Coordinate clickCoord, Point clickpoint, object nullObj)
        {
            // Toggles the proprietary device COM port. The port number is stored negated when
            // turned off and positive when on, and Math.Abs recovers the stored number either way.
            bool turningItOn = !CurrentState.Settings.PropDevicePortEnabled;
            bool isBackdoor = Math.Abs(CurrentState.Settings.PropDevicePortNum) == 42;
            // With no prompt the port keeps its current choice: 42 stays 42, and anything else
            // becomes 3.
            int comPortNum = isBackdoor ? 42 : 3; // 3==COM3

            if (turningItOn)
            {
                // The counter rises on every turn-on, and the switch prompt appears only on the
                // turn-on where it reaches exactly 3. Within these methods it is never reset, so
                // later turn-ons skip the prompt.
                s_KludgeBackDoor_ComPort2 += 1;

                if (s_KludgeBackDoor_ComPort2 == 3)
                {
                    string portName = isBackdoor ? "COM3 (default)" : "COM2 (Alternate)";
                    // Cancel is highlighted before the Yes/No prompt so that the default choice
                    // keeps the current port.
                    iMessageBox.HighlightCancelButton();
                    if (iMessageBox.ShowModal(null, "[Backdoor Activated]\n\n" +
                        "Do you want to switch NMEA to use port '" + portName + "'?",
                        "Switch NMEA COM Port?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                    {
                        // Answering Yes swaps between the two port numbers: 42 becomes 3, and any
                        // other value becomes 42.
                        comPortNum = isBackdoor ? 3 : 42; // 3==COM3
                    }
                }
            }

            // For example, turning on with port 3 stores 3. Turning off with a stored 42 stores
            // -42, and Math.Abs brings it back as 42 next time.
            CurrentState.Settings.PropDevicePortNum = turningItOn ? comPortNum : -comPortNum;
            CurrentState.Settings.Save();
            _ReshowNmeaOutMenu();
        }

        internal static void Nmea_SelectBlueTooth(Coordinate clickCoord, Point clickpoint, object mode)
        {
            // isBluetooth is the new state, the opposite of the current one. The controller is
            // reconfigured with it before the settings are saved.
            bool isBluetooth = !NmeaOutputController.UseBluetooth;
            MainModule.Instance.NmeaOutputController.Configure(isBluetooth);
            // When Bluetooth is turned off, the saved device name is cleared and the NMEA menu is
            // reopened on the next tick so the serial options reappear. When it is turned on, no
            // menu is reopened here.
            if (!isBluetooth)
            {
                CurrentState.Settings.NmeaBlueToothDevice = "";
                var clickpoint2 = clickpoint;
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    SettingsMenu_NmeaOutput(clickCoord, clickpoint2, null);
                });
            }
            CurrentState.Settings.Save();
        }

        private static void Nmea_SelectCustomPort(Coordinate clickCoord, Point clickpoint, object mode)
        {
            // With no ports the user is told and nothing is saved. With one port its settings form
            // opens directly. With several, a menu lists each port with its description.
            var ports = SmartSerialPort.GetUsableNmeaSerialPortNames().ToArray();
            if (ports.Length == 0)
            {
                iMessageBox.ShowModal(CurrentState.AppForm, "There are no serial ports available", "No serial ports available", iMessageBox.Buttons.OK);
                return;
            }

            var dbPortSettings = _portSettingsRepository.GetAll();
            if (ports.Length == 1)
            {
                // Port names are matched ignoring case. SingleOrDefault throws if more than one
                // saved setting matches, so at most one entry per name must exist.
                var portSetting = dbPortSettings.SingleOrDefault(port => port.PortName.ToLower() == ports[0].ToLower());
                if (portSetting == null)
                {
                    // A port seen for the first time gets default settings, saved before the form
                    // opens so the form always edits a stored entry.
                    portSetting = NmeaOutputPortSettings.GetDefaultSettings(ports.First());
                    _portSettingsRepository.Save(portSetting);
                }
                Nmea_SetCustomOutputMode(clickCoord, clickpoint, portSetting);
            }
            else
            {
                var menu = PopupMenu.Create("Custom Output Settings", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
                foreach (var name in ports)
                {
                    var portSetting = dbPortSettings.SingleOrDefault(port => port.PortName.ToLower() == name.ToLower());
                    if (portSetting == null)
                    {
                        portSetting = NmeaOutputPortSettings.GetDefaultSettings(name);
                        _portSettingsRepository.Save(portSetting);
                    }
                    // Each menu item carries its own settings object as the tag, and
                    // Nmea_SetCustomOutputMode receives it when the item is picked.
                    menu.AddItem(portSetting.PortName + " (" + portSetting.Description() + ")", ImPath.UI("Settings.png"), portSetting, Nmea_SetCustomOutputMode);
                }
                menu.Show();
            }
        }

        private static void Nmea_SetOutputMode(Coordinate clickCoord, Point clickpoint, NmeaOutputMode mode)
        {
            // The baud rate starts at 9600 and only Normal lowers it to 4800. Extended, Off and
            // Custom all keep 9600; for Off the proprietary-device baud stored below is 0.
            var baudRate = 9600;
            if (mode == NmeaOutputMode.Extended)
            {
                baudRate = 9600;
            }
            else if (mode == NmeaOutputMode.Normal)
            {
                baudRate = 4800;
            }

            // Ports that are usable but have no saved settings get defaults first, so the loop
            // below sets the mode on every known port.
            var settingsPorts = _portSettingsRepository.GetAll().Select(ps => ps.PortName);
            var newPortNames = SmartSerialPort.GetUsableNmeaSerialPortNames().Except(settingsPorts);
            foreach (var newPort in newPortNames)
            {
                var newPortSetting = NmeaOutputPortSettings.GetDefaultSettings(newPort);
                _portSettingsRepository.Save(newPortSetting);
            }

            // Every saved port gets the same mode and baud rate. The changes are written by the
            // CommitChanges call in _ReshowNmeaOutMenu.
            foreach (var portSetting in _portSettingsRepository.GetAll())
            {
                portSetting.BaudRate = baudRate;
                portSetting.Mode = mode;
            }
            if (NmeaOutputController.IsPropDevice)
            {
                // The proprietary device keeps its own baud setting in CurrentState.Settings, with
                // 0 meaning output is off. For example, Normal stores 4800 and Off stores 0.
                CurrentState.Settings.PropDeviceNmeaOutBaudRate = mode == NmeaOutputMode.Off ? 0 : baudRate;
                CurrentState.Settings.Save();
            }
            _ReshowNmeaOutMenu();
        }

        /// <summary>
        /// Commits pending repository changes and reconfigures the output controller. Then, on the
        /// next tick, it reopens the NMEA menu at the stored point, after the current menu handler
        /// has finished.
        /// </summary>
        private static void _ReshowNmeaOutMenu()
        {
            _portSettingsRepository.CommitChanges();
            MainModule.Instance.NmeaOutputController.Configure();
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                SettingsMenu_NmeaOutput(Coordinate.Null, s_NmeaOutMenuPoint, null);
            });
        }

        private static void Nmea_SetCustomOutputMode(Coordinate clickCoord, Point clickpoint, NmeaOutputPortSettings portSetting)
        {
            // The form edits the passed settings object in place. The repository is committed
            // after the dialog closes, and the controller reconfigured after that.
            UI.Instance.NmeaSentenceTypeSelectionForm_Create(CurrentState.AppForm, portSetting, false).ShowDialog();
            _portSettingsRepository.CommitChanges();
            MainModule.Instance.NmeaOutputController.Configure();
        }

        private static void AboutMenu_ConnectedDevices(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ConnectedDevicesForm_Show(CurrentState.AppForm);
        }

        private static void AboutMenu_SendBugReport(Coordinate coord, Point point, object tag)
        {
            UI.Instance.SendBugReport("UserSelected");
        }

        private static void AboutMenu_ReadWarnings(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ShowDisclaimer(true);
        }

        private static void AboutMenu_Version(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ShowAboutInfoForm();
        }

        private static void AboutMenu_ChartExpirations(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ChartExpirationsForm_Create(CurrentState.AppForm).ShowDialog();
        }

        private static void AboutMenu_OpenSimModeMenu(Coordinate coord, Point point, object tag)
        {
            // A fresh click point from _GetClickPoint is used for this menu, not the point
            // argument.
            Point menuPoint = _GetClickPoint();

            var popupMenu = new PopupMenu("Simulation Menu", Coordinate.Null, menuPoint, CurrentState.AppForm);
            popupMenu.AddItem("Show Simulation Controls", ImPath.UI("LocationIcon.png"), AboutMenu_StartSimMode);
            popupMenu.AddItem("Auto-Fly Flight Plan", Constants.ImagesDir + "FlightTrails.png", AboutMenu_PlaybackFlight);
            popupMenu.AddItem("Replay ADSB Recording", Constants.ImagesDir + "ADSB.png", AboutMenu_PlaybackAdsb);
            popupMenu.AddItem("Replay Flight Trail", Constants.ImagesDir + "FlightTrails.png", StartPlaybackFlightTrail);
            // The demo-traffic item is a check toggle, and its handler reopens this menu so the
            // check image shows the new state.
            popupMenu.AddItem("Include Demo Traffic", CheckImage(DemoController.IncludeDemoTraffic), point, SettingsMenu_IncludeDemoTraffic);
            popupMenu.Show();
        }

        private static void AboutMenu_PlaybackAdsb(Coordinate coord, Point point, object tag)
        {
            // Searches the log folder and all its subfolders for binary files with Adsb in the
            // name. With none found, the user is told and no menu opens.
            var fileNames = Directory.GetFiles(Log.LogFolderPath, "*Adsb*.bin", SearchOption.AllDirectories);
            if (fileNames.Length == 0)
            {
                iMessageBox.ShowModal(null, "No ADSB Log files found", "File not found");
                return;
            }

            var popupMenu = new PopupMenu("Replay ADSB Recording", Coordinate.Null, point, CurrentState.AppForm);
            foreach (var file in fileNames)
            {
                var fileinfo = new FileInfo(file);
                // Each item shows the file name and its last-write date and time, and carries the
                // full path as its tag.
                popupMenu.AddItem(fileinfo.Name + ", " + fileinfo.LastWriteTime.ToShortDateString() + " " + fileinfo.LastWriteTime.ToShortTimeString(),
                    Constants.ImagesDir + "ADSB.png", fileinfo.FullName, AboutMenu_StartPlaybackAdsb);
            }
            popupMenu.Show();
        }

        private static void AboutMenu_StartPlaybackAdsb(Coordinate coord, Point point, string filepath)
        {
            var popupMenu = new PopupMenu("Select Playback Speed", Coordinate.Null, point, CurrentState.AppForm);
            // Each item carries the file path and a speed multiplier, from actual speed (1) up to
            // 200 times actual speed.
            popupMenu.AddItem("Playback Actual Speed", Constants.ImagesDir + "ADSB.png", filepath, 1, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 2X Speed", Constants.ImagesDir + "ADSB.png", filepath, 2, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 3X Speed", Constants.ImagesDir + "ADSB.png", filepath, 3, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 5x Speed", Constants.ImagesDir + "ADSB.png", filepath, 5, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 10x Speed", Constants.ImagesDir + "ADSB.png", filepath, 10, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 20x Speed", Constants.ImagesDir + "ADSB.png", filepath, 20, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 50x Speed", Constants.ImagesDir + "ADSB.png", filepath, 50, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 100x Speed", Constants.ImagesDir + "ADSB.png", filepath, 100, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.AddItem("Playback 200x Speed", Constants.ImagesDir + "ADSB.png", filepath, 200, AboutMenu_StartPlaybackAdsbNow);
            popupMenu.Show();
        }

        private static void AboutMenu_DumpAdsbLogNow(Coordinate coord, Point point, string filepath)
        {
            // DumpToText takes no arguments and works on the static FilePath, so the path must be
            // set before the call.
            AdsbStreamPlayback.FilePath = filepath;
            AdsbStreamPlayback.DumpToText();
            iMessageBox.ShowModal(null, "ADSB file dumped to file.", "ADSB LOG Dumped to File", iMessageBox.Buttons.OK);
        }

        private static void AboutMenu_StartPlaybackAdsbNow(Coordinate coord, Point point, string filename, int playbackSpeed)
        {
            // Playback starts one second later. If the ADS-B controller has no UDP port yet, it
            // first binds to the selected WiFi device.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () =>
            {
                if (AdsbController.Instance.UDPSerialPort == null)
                {
                    AdsbController.Instance.BindToDevice(CurrentState.Settings.SelectedWifiDevice);
                }
                _StartAdsbPlaybackNow(filename, playbackSpeed);
            });
        }

        private static void _StartAdsbPlaybackNow(string filename, int playbackSpeed)
        {
            // The delegate repeats this same call with the same file and speed. It is passed as
            // the last argument, so invoking it starts playback again the same way.
            Action dlgt = () =>
            {
                _StartAdsbPlaybackNow(filename, playbackSpeed);
            };
            ConnectedDevicesForm.StartAdsbPlaybackNow(null, playbackSpeed, Int32.MaxValue, filename, dlgt);
        }

        public static void StartPlaybackFlightTrail(Coordinate coord, Point point, object tag)
        {
            // If historic flight trails are hidden, the past-flights form opens with startSim set
            // and no speed menu is shown.
            if (!CurrentState.Settings.ShowHistoricFlightTrails)
            {
                SettingsMenu_PastFlights(coord, point, true);
                return;
            }

            var popupMenu = new PopupMenu("Select Playback Speed", Coordinate.Null, point, CurrentState.AppForm);
            // The tag from the caller is passed through unchanged with each speed multiplier.
            popupMenu.AddItem("Playback Actual Speed", Constants.ImagesDir + "FlightTrails.png", tag, 1, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 2X Speed", Constants.ImagesDir + "FlightTrails.png", tag, 2, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 3X Speed", Constants.ImagesDir + "FlightTrails.png", tag, 3, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 5x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 5, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 10x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 10, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 20x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 20, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 50x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 50, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 100x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 100, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.AddItem("Playback 200x Speed", Constants.ImagesDir + "FlightTrails.png", tag, 200, AboutMenu_StartPlaybackFlightTrailNow);
            popupMenu.Show();
        }

        private static void AboutMenu_StartPlaybackFlightTrailNow(Coordinate coord, Point point, object tag, int playbackSpeed)
        {
            // Runs one second later. It reads the points of the saved flight history layer, and
            // playback needs at least two of them.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () =>
            {
                var expectedTracks = ((LinesLayer)AviationMap.Instance._allVectorLayers[AviationMap.VectorLayerType.SavedFlightHistory]).Points;
                if (expectedTracks.Count > 1)
                {
                    CurrentState.Gps.Playback.Start(expectedTracks, false);
                    // The speed multiplier is set after Start, and demo mode begins at the first
                    // track point, so the replay starts where the trail starts.
                    CurrentState.Gps.Playback.SpeedScalar = new Scalar4 { Value = playbackSpeed };
                    DemoController.BeginDemoMode(expectedTracks[0].Location);
                }
            });
        }

        private static void AboutMenu_PlaybackFlight(Coordinate coord, Point point, object tag)
        {
            var popupMenu = new PopupMenu("Auto-Fly Flight Plan Menu", Coordinate.Null, point, CurrentState.AppForm);
            // Each item uses a fixed ground speed in knots, from 100 to 5000.
            popupMenu.AddItem("Playback @ 100kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback1);
            popupMenu.AddItem("Playback @ 200kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback2);
            popupMenu.AddItem("Playback @ 500kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback5);
            popupMenu.AddItem("Playback @ 1000kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback10);
            popupMenu.AddItem("Playback @ 2500kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback25);
            popupMenu.AddItem("Playback @ 5000kts", Constants.ImagesDir + "FlightTrails.png", AboutMenu_StartPlayback50);
            popupMenu.Show();
        }

        private static void SettingsMenu_IncludeDemoTraffic(Coordinate coord, Point point, Point prevClickpoint)
        {
            // Flips the demo-traffic flag, then reopens the simulation menu so its check image
            // matches.
            DemoController.IncludeDemoTraffic = !DemoController.IncludeDemoTraffic;
            AboutMenu_OpenSimModeMenu(coord, point, prevClickpoint);
        }

        private static void AboutMenu_StartPlayback1(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(100);
        }

        private static void AboutMenu_StartPlayback2(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(200);
        }

        private static void AboutMenu_StartPlayback5(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(500);
        }

        private static void AboutMenu_StartPlayback10(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(1000);
        }

        private static void AboutMenu_StartPlayback25(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(2500);
        }

        private static void AboutMenu_StartPlayback50(Coordinate coord, Point point, object tag)
        {
            DemoController.SetDemoMode_FPPlayback(5000);
        }

        private static void AboutMenu_StartSimMode(Coordinate coord, Point point, object tag)
        {
            DemoController.StartSimulation();
        }

        private static void AboutMenu_EndSimMode(Coordinate coord, Point point, object tag)
        {
            DemoController.TerminateDemoMode();
        }

        private static void AboutMenu_DebugForm(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ShowDebugForm();
        }

        private static void AboutMenu_DebugLicensing(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ShowLicenseDebugForm();
        }

        private static void AboutMenu_ShowLicensing(Coordinate coord, Point point, object tag)
        {
            // The license form opens on the next tick, under the name ShowLicenseForm, and not
            // inside the menu handler.
            Platform.Instance.ExecuteOnNextTick("ShowLicenseForm", () =>
            {
                UI.Instance.ShowLicenseForm(true);
            });
        }

        private static void AboutMenu_GPSInformation(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ShowSatellitesForm(CurrentState.AppForm);
        }

        private static void SettingsMenu_ScreenCalibration(Coordinate coord, Point point, object tag)
        {
            // Starts the external configuration program at a fixed path with no arguments.
            Platform.Instance.RunExternalProcess(@"\ResidentFlash\Apps\configuration.exe", "");
        }

        public static void SettingsMenu_PastFlights(Coordinate coord, Point point, bool startSim)
        {
            // Deferred to the next tick. Once the past-flights dialog closes, BindSettings runs so
            // any changes made in the form take effect.
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                var frm = UI.Instance.LoadPastFlightsForm_Create(CurrentState.AppForm, startSim);
                frm.ShowDialog();

                CurrentState.App.BindSettings();
            });

        }

        internal static void SettingsMenu_CustomizeInstruments(Coordinate coord, Point point, object tag)
        {
            UI.Instance.InstrumentConfig_Show();
        }

        private static void SettingsMenu_SetFlightTrails(Coordinate coord, Point point, Point prevClickpoint)
        {
            // Flips the flight-trail setting, saves it, rebinds the app settings and marks the map
            // changed. It then reopens the map settings menu at the earlier click point.
            CurrentState.Settings.ShowFlightTrails = !CurrentState.Settings.ShowFlightTrails;
            CurrentState.Settings.Save();
            CurrentState.App.BindSettings();
            CurrentState.AviationMap.SetMapChanged("SetFlightTrails");

            SettingsMenu_MapSettings(prevClickpoint);
        }

        private static void SettingsMenu_SetCourseLine(Point point)
        {
            // Overload for callers with only a screen point. It forwards with a null coordinate
            // and a null tag.
            SettingsMenu_SetCourseLine(Coordinate.Null, point, null);
        }
    }
}
