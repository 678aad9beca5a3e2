/*
 * Picks and binds the ADS-B receiver connection, either by auto-detecting across several UDP ports
 * (plus Bluetooth in one case) or by binding directly to the brand chosen in settings, and then
 * hands the chosen port to SerialDeviceControllerMediator. OnSystemReadyForData chooses the path.
 * Auto-detect fills _detectors and runs WaitForDataLoop on its own thread, which polls each
 * detector until one sees data; HandlerFound then closes the rest and reports the winning port.
 * HandlePort, which the mediator calls, attaches a port to the shared AdsbDevice and starts it;
 * serial ports reach it through GetRules and CanHandle. ReleasePort closes the detectors and every
 * port, then removes this controller from the mediator's list.
 */
using Android.Bluetooth;
using Android.Runtime;
using lorriRo.Adsb;
using lorriRo.Adsb.Dynon;
using lorriRo.Adsb.DualXGPS;
using lorriRo.Adsb.XPlane;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;

namespace lorriRo.SerialDevices
{
    public class AdsbController : ISerialDeviceController
    {
        /// <summary>
        /// Set only by BindToDevice, either to a brand-specific port or to a UDPSerialPort;
        /// ReleasePort closes it and sets it back to null.
        /// </summary>
        private ISmartSerialPort _udpSerialPort;
        private readonly AdsbMessageParser _parser;
        /// <summary>
        /// Shared device that receives the bound port; ConnectionStatus, HandlePort and ReleasePort
        /// all read or change its SerialPort.
        /// </summary>
        public AdsbDevice _adsbDevice;
        /// <summary>
        /// Holds only the most recent auto-detect thread; each WaitForData call replaces it with a
        /// new one.
        /// </summary>
        private Thread _testLoop;

        /// <summary>
        /// Set by the constructor, so it points at the last controller built, even after
        /// ReleasePort has removed that controller from the mediator.
        /// </summary>
        public static AdsbController Instance { get; private set; }

        public ISmartSerialPort UDPSerialPort
        {
            get => _udpSerialPort;
            private set => _udpSerialPort = value;
        }

        public ISmartSerialPortBlueTooth BluetoothPort { get; private set; }

        public DeviceType DeviceType => DeviceType.Adsb;

        public SerialDeviceControllerMediator Mediator { get; set; }

        /// <summary>
        /// Returns the first AdsbController in the mediator's attached list, or null if none is
        /// attached, which may differ from Instance.
        /// </summary>
        public static AdsbController GetActiveDevice()
        {
            var mediator = SerialDeviceControllerMediator.Instance;
            AdsbController adsb = null;
            foreach (var cont in mediator.AttachedControllers)
            {
                if (cont is AdsbController)
                {
                    adsb = cont as AdsbController;
                    break;
                }
            }

            return adsb;
        }

        public enum ConnectionStatusENUM
        {
            NotConnected,
            Serial,
            UDP,
            BlueTooth
        }

        /// <summary>
        /// Recomputed on every read from the device's current port. The checks run in order, so
        /// IsUDP is tested before the port's type, and an open port that matches none of the tests
        /// still reads as NotConnected. CanHandle and WaitForDataLoop use this to see whether a
        /// device is already bound.
        /// </summary>
        public ConnectionStatusENUM ConnectionStatus
        {
            get
            {
                if (_adsbDevice == null || _adsbDevice.SerialPort == null || !_adsbDevice.SerialPort.IsOpen)
                {
                    return ConnectionStatusENUM.NotConnected;
                }
                else if (_adsbDevice.SerialPort.IsUDP)
                {
                    return ConnectionStatusENUM.UDP;
                }
                else if (_adsbDevice.SerialPort is ISmartSerialPortBlueTooth)
                {
                    return ConnectionStatusENUM.BlueTooth;
                }
                else if (_adsbDevice.SerialPort is SmartSerialPort)
                {
                    return ConnectionStatusENUM.Serial;
                }
                else
                {
                    return ConnectionStatusENUM.NotConnected;
                }
            }
        }

        private List<AdsbPortDetector> _detectors = new List<AdsbPortDetector>();

        /// <summary>
        /// Both arguments must be non-null. The parser is shared by every serial rule's CanHandle,
        /// and the device gets its port in HandlePort.
        /// </summary>
        public AdsbController(AdsbMessageParser parser,  AdsbDevice adsbDevice)
        {
            Instance = this;
            Utilities.CheckArgumentNotNull("parser", parser);
            Utilities.CheckArgumentNotNull("adsbDevice", adsbDevice);
            _parser = parser;
            _adsbDevice = adsbDevice;
        }

        /// <summary>
        ///  This function gets called every time the system is ready to accept connections.
        /// </summary>
		public void OnSystemReadyForData()
        {
            Log.Info("AdsbController.OnSystemReadyForData() - called: {0}, NC={1}, Dev={2}, Port={3}", this, Constants.IsNetworkCapable, CurrentState.Settings.SelectedWifiDevice, UDPSerialPort);

            // Without network capability nothing is bound here, and only the serial rules from
            // GetRules can connect a device.
            if (Constants.IsNetworkCapable)
            {
                // Branch order matters: AutoDetect wins over playback, playback binds the selected
                // brand even when it is NavWorx, and None without playback binds nothing.
                if (CurrentState.Settings.SelectedWifiDevice == Wifi.Brand.AutoDetect)
                {
                    Log.Info("ADSB Auto-Detect: Started....");
                    WaitForAnyDevice();
                }
                else if (AdsbDevice.IsPlaybackAutoStarted)
                {
                    // Always do the 'BindToDevice' when Playback has started...
                    BindToDevice(CurrentState.Settings.SelectedWifiDevice);
                }
                else if (CurrentState.Settings.SelectedWifiDevice == Wifi.Brand.NavWorx)
                {
                    BindToNavworxDevice();
                }
                else if (CurrentState.Settings.SelectedWifiDevice != Wifi.Brand.None)
                {
                    BindToDevice(CurrentState.Settings.SelectedWifiDevice);
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Marks the brand as UnknownType until a detector succeeds. Releasing earlier detectors
        /// first closes their ports before new detectors reopen the same port numbers.
        /// </summary>
        public void WaitForAnyDevice()
        {
            _adsbDevice.ConnectedAdsbType = Wifi.Brand.UnknownType;

            if (_detectors.Count > 0)
                ReleaseDetectors();

            try
            {
                AdsbDevice._SendStratusSwitchOutOfFFCommand();

                // The Dynon detector uses its own port type and test method. The X-Plane detector
                // also passes its controller as an override, so HandlerFound gives that port to
                // the X-Plane controller rather than to this one.
                _detectors.Add(new AdsbPortDetector(DynonController.DynonUdpPort, _ListenOnceDynonSkyview, new DynonController.DynonSerialPort()));
                var xc = new XPlaneController();
                _detectors.Add(new AdsbPortDetector(XPlaneController.XplaneUdpPortNumber, xc.ListenOnce, xc.udpPort, xc));
                // A delay of 3 makes the loop skip port 4000 on its first three passes, about 1.5
                // s at 500 ms per pass.
                _detectors.Add(new AdsbPortDetector(4000, 3));
                _detectors.Add(new AdsbPortDetector(43211));
                _detectors.Add(new AdsbPortDetector(41502));

                // The Bluetooth detector is only added when Dual_XGPS is the selected device and
                // the Bluetooth adapter is enabled.
                if (CurrentState.Settings.SelectedWifiDevice == Wifi.Brand.Dual_XGPS && BluetoothAdapter.DefaultAdapter.IsEnabled)
                    _detectors.Add(AdsbPortDetector.CreateBlueToothDetector());

            }
            catch (Exception e)
            {
                // An exception stops any more detectors from being added, but those already in the
                // list are still polled by WaitForData.
                Log.Error("WaitForAnyDevice() - exception: {0}", e);
            }

            // Wait until the first device actually sends data...
            WaitForData();
        }

        bool _ListenOnceDynonSkyview()
        {
            return DynonController.ListenOnce();
        }

        /// <summary>
        /// Returns true only when Avidyne detection returns a packet; it reads
        /// AdsbDevice.ActiveInstance and discards the value.
        /// </summary>
        bool _ListenOnceAvidyne()
        {
            var packet = AvidyneController.Detection.ListenOnce();
            if (packet != null)
            {
                _ = AdsbDevice.ActiveInstance;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the brand to NavWorx up front, then listens on ports 4000 and 43211 with no delay
        /// and no test method, so a port wins as soon as its bytes parse as ADS-B messages.
        /// </summary>
        public void BindToNavworxDevice()
        {
            _adsbDevice.ConnectedAdsbType = Wifi.Brand.NavWorx;

            if (_detectors.Count > 0)
                ReleaseDetectors();

            _detectors.Add(new AdsbPortDetector(4000));
            _detectors.Add(new AdsbPortDetector(43211));

            // Wait until the first device actually sends data
            WaitForData();
        }

        /// <summary>
        /// Each call starts a new background thread running WaitForDataLoop; the caller returns at
        /// once.
        /// </summary>
        private void WaitForData()
        {
            _testLoop = ThreadHandler.CreateThread("ADSBController.WaitForData", WaitForDataLoop);
            _testLoop.Start();
        }

        private void WaitForDataLoop()
        {
            // We need to give this a second...
            // If the ADSB app was just installed and it runs this code
            // right when Windows Networking doesn't have things ready
            // to copy data into the buffers, an ADSB device connecting
            // immediately after install will not be bound properly.
            Utilities.ThreadSleep(1200);

            bool done = false;

            AdsbPortDetector d = null;

            // The loop ends when a detector succeeds, when the app shuts down, or when
            // ConnectionStatus shows a device is already bound. Each pass tests detectors in list
            // order, so when several have data in the same pass, the earlier one wins.
            while (!done && !CurrentState.App.IsShuttingDown)
            {
                try
                {
                    foreach (var detector in _detectors)
                    {
                        d = detector;

                        // DelayCount drops by one per pass; the detector is first tested on the
                        // pass after it reaches zero.
                        if (detector.DelayCount > 0)
                        {
                            detector.DelayCount--;
                            continue;
                        }

                        if (detector.Test())
                        {
                            // HandlerFound clears _detectors, so the break must follow at once;
                            // going on with the foreach over the cleared list would throw on the
                            // next step.
                            done = true;
                            HandlerFound(detector);
                            break;
                        }
                    }

                    // Handles a device bound by some other path, such as a serial rule: the
                    // remaining detectors are closed and polling stops.
                    if (ConnectionStatus != ConnectionStatusENUM.NotConnected)
                    {
                        Log.Info("ADSB Auto-Detect: ADSB Connection Found, Aborting WaitForDataLoop");
                        foreach (var detector in _detectors)
                            detector.ReleasePort();

                        _detectors.Clear();

                        break;
                    }
                }
                catch (Exception ex)
                {
                    // d holds the last detector touched, so the log names the one that threw;
                    // polling goes on after the usual sleep.
                    Log.Error("AdsbController.WaitForDataLoop() - exception: {0}, {1}", d?.Name ?? "_NULL_", ex);
                }

                Utilities.ThreadSleep(500);
            }
        }

        /// <summary>
        /// The winning detector's port is left open because it passes to the mediator. Only the
        /// other detectors are released, and the list is then cleared without releasing the winner.
        /// </summary>
        private void HandlerFound(AdsbPortDetector detector)
        {
            _adsbDevice.ResetStats();

            // Release all other detection objects
            foreach (var det in _detectors)
            {
                if (detector == det)
                    continue;

                det.ReleasePort();
            }


            // Bluetooth wins are handed to this controller and marked Dual_XGPS.
            if (detector.IsBluetooth)
            {
                Log.Info("ADSB Auto-Detect: AdsbController.HandlerFound() - Bluetooth Port: {0}", detector.BluetoothPort);
                SerialDeviceControllerMediator.Instance.OnPortHandled(detector.BluetoothPort, this);
                _adsbDevice.ConnectedAdsbType = Wifi.Brand.Dual_XGPS;

            }
            else if (detector.OverrideController != null)
            {
                Log.Info("Auto-Detect: AdsbController.HandlerFound() - UDP Port: {0}", detector.UdpSerialPort);
                SerialDeviceControllerMediator.Instance.OnPortHandled(detector.UdpSerialPort, detector.OverrideController);

            }
            else
            {
                // For plain UDP detectors the port number is recorded, and the port's Brand is
                // taken only when it is known.
                AdsbDevice.ActivePortNumber = detector.PortNumber;

                Log.Info("ADSB Auto-Detect: AdsbController.HandlerFound() - UDP Port: {0}", detector.UdpSerialPort);
                if (detector.UdpSerialPort.Brand != Wifi.Brand.UnknownType)
                    _adsbDevice.ConnectedAdsbType = detector.UdpSerialPort.Brand;

                SerialDeviceControllerMediator.Instance.OnPortHandled(detector.UdpSerialPort, this);
            }
            _detectors.Clear();
        }

        /// <summary>
        /// Binds straight to one brand without auto-detect. For Dual_XGPS without Bluetooth
        /// permission, a modal notice is shown, but binding still continues.
        /// </summary>
        public void BindToDevice(Wifi.Brand brand)
        {
            _adsbDevice.ResetStats();

            byte[] firstBytes = null;

            if (brand == Wifi.Brand.Dual_XGPS && !MainActivity.Instance.CheckBlueToothPermission())
            {
                iMessageBox.ShowModal(null, "You have selected 'Dual XGPS', but have not yet provided BlueTooth permissions to lorriRo EFB.  " +
                    "To connect to your 'Dual XGPS', you must provide this permission when prompted.\n\n" +
                    "Or, you can deselect 'Dual XGPS' via the lorriRo EFB Menu:\n\n  'Setup->ADSB->Opt->Change Device'\n ",
                    "Dual XGPS Requires BlueTooth");
            }

            // Several of the radios use "holepunch" to establish two way communications
            if (brand == Wifi.Brand.Dynon_SkyView)
            {
                // For Dynon the read is synchronous. The port is bound if bytes came back or
                // playback is running. The method returns either way, leaving no UDP port if
                // neither happened.
                HolePuncher.PunchHole(DynonController.DynonUdpPort);

                // Send messages from Dynon port
                firstBytes = DynonController.ListenOnceRaw();
                if (firstBytes != null || AdsbDevice.Playback != null)
                {
                    Log.Info("Bound to Dynon SkyView: {0}", firstBytes?.Length ?? -1);
                    UDPSerialPort = new DynonController.DynonSerialPort();
                    _OnDataReceivedFromUDP(firstBytes);
                    _adsbDevice.ConnectedAdsbType = brand;
                }

                return;
            }

            if (AvidyneController.IsAvidyne(brand))
            {
                HolePuncher.PunchHole(5679);

                // Send messages from Avidyne port
                UDPSerialPort = new AvidyneController.SerialPort();
                var aviListenDone = false;
                UDPSerialPort.ListenOnce("Avidyne", bytes =>
                {
                    firstBytes = bytes;
                    aviListenDone = true;
                });

                // Polls up to 70 times at 40 ms, about 2.8 s, for the ListenOnce callback. On
                // timeout without playback, the Avidyne port is closed and cleared.
                var aviCount = 70;
                while (aviListenDone == false && aviCount-- > 0)
                {
                    Utilities.ThreadSleep(40);
                }

                if (firstBytes != null || AdsbDevice.Playback != null)
                {
                    Log.Info("Bound to Avidyne: {0}", firstBytes?.Length ?? -1);
                    _OnDataReceivedFromUDP(firstBytes);
                    _adsbDevice.ConnectedAdsbType = brand;
                }
                else
                {
                    UDPSerialPort.Close();
                    UDPSerialPort = null;
                }
                return;
            }

            // Every brand that is neither Dynon nor Avidyne stops the Dynon listener before the
            // generic UDP or Bluetooth setup.
            DynonController.StopListening();

            // A UDP port is only created when none exists yet, so repeated calls keep the existing
            // one. Its number comes from the brand selected in settings.
            if (UDPSerialPort == null && brand != Wifi.Brand.Dual_XGPS)
            {
                var port = Wifi.GetUdpPortByBrand(CurrentState.Settings.SelectedWifiDevice);
                HolePuncher.PunchHole(port);
                UDPSerialPort = new UDPSerialPort(port, _adsbDevice.RestartConnection);

                Log.Info("AdsbController.OnSystemReadyForData() - UDP Port Created: {0}", UDPSerialPort);

                // The port is handed to the mediator only when the first data arrives, but the
                // brand is recorded right away.
                UDPSerialPort.ListenOnce("Dual-BindToDevice", _OnDataReceivedFromUDP);

                _adsbDevice.ConnectedAdsbType = brand;
            }

            // This test uses the settings value, not the brand argument.
            if (BluetoothPort == null && CurrentState.Settings.SelectedWifiDevice == Wifi.Brand.Dual_XGPS)
            {
                BluetoothPort = new BlueToothSerialPort();
                BluetoothPort.ListenOnce("BindToDevice", _OnDataReceivedFromBluetooth);

                _adsbDevice.ConnectedAdsbType = brand;
            }
        }

        /// <summary>
        /// Teardown order: detectors, then the device is stopped, then the device's port, then this
        /// controller's own UDP and Bluetooth ports. An exception is logged and skips the remaining
        /// steps, so the controller may stay in AttachedControllers.
        /// </summary>
        public void ReleasePort(string reason, string portName = null)
        {
            Log.Info("Releasing Adsb Port: {0}, {1}", portName, reason);

            ReleaseDetectors();

            _adsbDevice.Stop();
            try
            {
                // This needs to be gone before we touch the streams below
                if (_adsbDevice.SerialPort != null)
                {
                    _adsbDevice.SerialPort.Close();
                    _adsbDevice.SerialPort.Dispose();
                    _adsbDevice.SerialPort = null;
                }

                _adsbDevice.ResetStats();

                if (UDPSerialPort != null)
                {
                    UDPSerialPort.Close();
                    UDPSerialPort.Dispose();
                    UDPSerialPort = null;
                }

                if (BluetoothPort != null)
                {
                    BluetoothPort.Close();
                    BluetoothPort.Dispose();
                    BluetoothPort = null;
                }

                SerialDeviceControllerMediator.Instance.AttachedControllers.Remove(this);
            }
            catch (Exception ex)
            {
                Log.Error("Adsb.ReleasePort() - failed: {0}, {1}, {2}", portName, reason, ex);
            }
        }

        void ReleaseDetectors()
        {
            foreach (var detector in _detectors)
            {
                detector.ReleasePort();
            }
            _detectors.Clear();
        }

        /// <summary>
        /// The bytes themselves are ignored; only their arrival matters, and it triggers the
        /// hand-off of the current UDP port.
        /// </summary>
        private void _OnDataReceivedFromUDP(byte[] data)
        {
            SerialDeviceControllerMediator.Instance.OnPortHandled(UDPSerialPort, this);
        }

        /// <summary>
        /// As with UDP, the first Bluetooth data only triggers handing the Bluetooth port to the
        /// mediator.
        /// </summary>
        private void _OnDataReceivedFromBluetooth(byte[] data)
        {
            SerialDeviceControllerMediator.Instance.OnPortHandled(BluetoothPort, this);
        }

        #endregion

        #region ISerialDeviceController - These functions get called by the mediator

        /// <summary>
        /// All four rules are 8N1 and differ only in baud. Each uses the same CanHandle, so one
        /// shared parser decides for every baud.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            // Known ADS-B setups
            yield return new GenericSerialPortRule { RequiredBaud = 230400, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle }; // Dynon
            yield return new GenericSerialPortRule { RequiredBaud = 115200, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle }; // GRT
            yield return new GenericSerialPortRule { RequiredBaud =  57600, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle }; // Aspen
            yield return new GenericSerialPortRule { RequiredBaud =  38400, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle }; // Garmin
        }

        /// <summary>
        /// Refuses any sample while a device is connected. Otherwise it feeds the sample into
        /// _parser and accepts if at least one message comes out.
        /// </summary>
        bool CanHandle(SerialPortSample sample)
        {
            Utilities.CheckArgumentNotNull("sample", sample);
            if (ConnectionStatus != ConnectionStatusENUM.NotConnected)
                return false;

            _parser.Consume(sample.Bytes, sample.Bytes.Length);
            return _parser.Parse().Count != 0;
        }

        /// <summary>
        /// Only the first port is attached while the device has none; later calls are ignored until
        /// ReleasePort clears it. The device is started before its stats are reset.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            Utilities.CheckArgumentNotNull("serialPort", serialPort);

            if (_adsbDevice.SerialPort == null)
            {
                _adsbDevice.SerialPort = serialPort;
                _adsbDevice.Start();
                _adsbDevice.ResetStats();

                // The static flag makes the cue sound at most once per process, no matter how many
                // controllers or ports follow.
                if (!s_HasPlayedSound)
                {
                    // This sound means PUSH for PLAYBACK or PLAY to begin doing realtime ADSB
                    s_HasPlayedSound = true;
                    Sound fileSound = new Sound("AudioCallouts/NewAlertInfo.wav", 2200);
                    fileSound.Play();
                }
            }
        }
        static bool s_IsFirstTry = true;
        static bool s_HasPlayedSound = false;

        #endregion

        /// <summary>
        /// Builds brand text plus the connection kind, for example a UDP connection adds "/WiFi";
        /// any exception falls back to a fixed label.
        /// </summary>
        public override string ToString()
        {
            string text = "AdsbController: ";
            try
            {
                if (_adsbDevice == null)
                {
                    text += "NULL";
                }
                else
                {
                    text += Wifi.GetBrandText(_adsbDevice.ConnectedAdsbType);
                    switch (ConnectionStatus)
                    {
                        case ConnectionStatusENUM.BlueTooth: text += "/Bluetooth"; break;
                        case ConnectionStatusENUM.UDP:       text += "/WiFi"; break;
                        case ConnectionStatusENUM.Serial:    text += "/Serial"; break;
                        default:                             text += "/Not Connected"; break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnLimited("Adsb.GetBrandText() - failed: {0}", e);
                text = "ADSB Receiver (exception)";
            }
            return text;
        }

        public string GetStatusText()
        {
            if(_adsbDevice != null)
                return _adsbDevice.GetStatusText();

            return "Error: Device not properly initialized";
        }

        /// <summary>
        /// Reports false, so this controller is not the mediator's default.
        /// </summary>
        public bool IsDefaultController => false;
    }
}
