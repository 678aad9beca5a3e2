/*
 * Collects aircraft pitch and roll from several AHRS sources (a polled serial port, a UDP port and
 * Wi-Fi message handlers) and sends them all through SetPitchAndRoll. One shared IGyroParser is
 * chosen on first contact, either by CanHandle testing text samples or by the first Wi-Fi message
 * type, and is then reused for every later message. SetPitchAndRoll applies the user's trim, folds
 * the angles into range, stamps LastAhrsMessage for the 5-second attached check, and drives the
 * bank-angle alert and the emergency horizon gauge. The constructor must run before
 * RenderInstrument, because the static Instance it sets is read there.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.MapControls;
using lorriRo.Data;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// A single live controller is expected: the constructor overwrites the static Instance with
    /// whichever object was created last.
    /// </summary>
    public class GyroController : ISerialDeviceController
    {
        #region About

        public UDPSerialPort UDPSerialPort { get; private set; }

        public DeviceType DeviceType
        {
            get { return DeviceType.Gyro; }
        }

        public SerialDeviceControllerMediator Mediator { get; set; }

        public int Pitch
        {
            get { return _pitch; }
            set { _pitch = value; }
        }

        /// <summary>
        /// Text parsers that CanHandle tries in this order on a serial sample; the Wi-Fi handlers
        /// create their own byte parsers instead.
        /// </summary>
        private List<IGyroParser> _parsers = new List<IGyroParser>();

        public GyroController()
        {
            Instance = this;
            _parsers.Add(new GyroParserAP());
            _parsers.Add(new GyroParserClarity());
            _parsers.Add(new GyroParserLevil());
        }

        private static int _simOffset64 = 1600;

        /// <summary>
        /// Sends a time-driven test attitude through the normal pipeline; the first value (seconds
        /// % 32) goes in as rawPitch and the second (seconds % 46) as rawRoll, so at 47 s these are
        /// 15 and 1.
        /// </summary>
        public void UpdateTestIncrement()
        {

            int roll = (int)((Time.ApplicationTime.Milliseconds / 1000) % 32);
            int pitch = (int)((Time.ApplicationTime.Milliseconds / 1000) % 46);
            this.SetPitchAndRoll("Test", roll, pitch);

        }

        #endregion About

        #region Settings

        /// <summary>
        /// Reading this property recomputes the state, so a read can raise IsAttachedChanged.
        /// </summary>
        public bool IsAttached
        {
            get
            {
                UpdateIsAttached();
                return _isAttached;

            }
        }

        /// <summary>
        /// Attached means a parsed attitude arrived less than 5 s ago; a last message at 12 s keeps
        /// the controller attached until just before 17 s.
        /// </summary>
        public void UpdateIsAttached()
        {

            var expirationTime = LastAhrsMessage + Time.FromSeconds(5);
            var isAttached = Time.ApplicationTime < expirationTime;
            if (isAttached != _isAttached)
            {
                // Because this returns before _isAttached is assigned, the flag stays false and no
                // event fires until a first message has been stamped.
                if (LastAhrsMessage.Milliseconds == 0) { return; } //i.e. don't trigger this method if we haven't seen a valid message yet
                _isAttached = isAttached;
                if (this.IsAttachedChanged != null)
                {
                    this.IsAttachedChanged(_isAttached);
                }
            }

        }

        /// <summary>
        /// Raised with the new value on a change only, on whichever thread read IsAttached or
        /// called UpdateIsAttached.
        /// </summary>
        public event Action<bool> IsAttachedChanged;

        #endregion

        #region Serial

        /// <summary>
        /// A port is offered only at 115200 baud, 8 data bits, no parity and one stop bit, and is
        /// accepted if CanHandle succeeds on a sample.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            yield return new GenericSerialPortRule
            {
                RequiredBaud = 115200,
                RequiredDataBits = 8,
                RequiredParity = Parity.None,
                RequiredStopBits = StopBits.One,
                CanHandle = this.CanHandle,
            };
        }

        /// <summary>
        /// Returns at the first parser in list order that parses the sample text, making it the
        /// active parser for the serial loop; a failure leaves _parser as it was.
        /// </summary>
        private bool CanHandle(SerialPortSample sample)
        {
            foreach (var parser in _parsers)
            {
                int pitch, roll;
                if (parser.Parse(sample.Text, out pitch, out roll))
                {
                    _parser = parser; //Do not need to set it multiple times until point of confirmation
                    return true;
                }
            }

            return false;

        }

        #endregion

        #region Wifi

        /// <summary>
        /// The parser is fixed by the first message to arrive and then reused for every later
        /// message, whatever its type.
        /// </summary>
        public void AHRS_Received(Adsb.MessageType msgType, byte[] bytes)
        {

            if (_parser == null) //First seen message
            {
                // A DualXGPS190AHRS message picks the XGPS190 parser, a 12-byte StatusMessage
                // picks GyroParserStratus, and anything else falls back to GyroParserClarity.
                if (msgType == Adsb.MessageType.DualXGPS190AHRS) {
                    _parser = new GyroParserXGPS190();
                } else if (msgType == Adsb.MessageType.StatusMessage && bytes.Length == 12) {
                    _parser = new GyroParserStratus();
                } else {
                    _parser = new GyroParserClarity();
                }
                
                EnableAH(); //Only call at confirmation of active device
            }

            int pitch, roll;
            // If CanHandle or another handler had already set _parser, that parser decodes these
            // bytes and the selection above is skipped.
            if (_parser.ParseBytes(bytes, out pitch, out roll))
            {
                this.SetPitchAndRoll(_parser.Name, pitch, roll);
            }

        }

        /// <summary>
        /// Same first-message pattern as AHRS_Received, except that the choice is always
        /// GyroParserPathfinder.
        /// </summary>
        public void PathfinderAhrsReceived(byte[] bytes)
        {

            if (_parser == null) //First seen message
            {
                _parser = new GyroParserPathfinder();
                EnableAH(); //Only call at confirmation of active device
            }

            int pitch, roll;
            if (_parser.ParseBytes(bytes, out pitch, out roll))
            {
                this.SetPitchAndRoll("Pathfinder", pitch, roll);
            }

        }

        /// <summary>
        /// Keeps a separate _iLevilParser, so these packets neither use nor change the shared
        /// _parser.
        /// </summary>
        public void iLevilDataReceived(byte[] bytes)
        {
            if (GPS.Instance.IsDemoModeEnabled)
            {
                return; //prevent demo mode from overriding GPS sim data (so you can sim pitch/roll too)
            }

            if (_iLevilParser == null) //First seen message
            {
                _iLevilParser = new GyroParseriLevil();
                EnableAH(); //Only call at confirmation of active device
            }
            
            // check for byte indicating AOA/OAT, Type 2 (Magnetometer/True Airspeed Packet)
            if (bytes.Length == 14 && bytes[2] == 2)
            {
                // A 14-byte packet of type 2 carries only angle of attack and air temperature, so
                // it produces no pitch or roll.
                _iLevilParser.ParseAOA(bytes);
            }
            else
            {
                int pitch, roll;
                // ParseBytes also writes heading, slip, turn rate and air data to
                // CurrentState.Aircraft; pitch and roll are applied only when it returns true.
                if (_iLevilParser.ParseBytes(bytes, out pitch, out roll))
                {
                    SetPitchAndRoll("iLevel", pitch, roll);
                }
            }
        }

        /// <summary>
        /// Picks GyroParserLevil on the first message if no parser is set yet, then decodes every
        /// packet with the shared parser.
        /// </summary>
        public void LevilAhrsReceived(byte[] bytes)
        {

            if (_parser == null)
            {
                _parser = new GyroParserLevil();
                EnableAH(); //Only call at confirmation of active device
            }

            int pitch, roll;
            if (_parser.ParseBytes(bytes, out pitch, out roll)) {
                this.SetPitchAndRoll("LevilAhrs", pitch, roll);
            }

        }

        public void SetPitchAndRoll(string source, int rawPitch, int rawRoll)
        {
            var dTimeForAlert = Time.ApplicationTime - _timeOfLastUpdate;
            _timeOfLastUpdate = Time.ApplicationTime;
            //At start of app, ApplicationTime is only about 10000 (i.e. 10 sec), so for delta to be > 10 sec, the device has to be disconnected
            if (dTimeForAlert.Milliseconds > 10000) 
            {
                // A gap of more than 10 s between updates holds back the next alert for 4 s;
                // updates at 30 s and then 45 s hold alerts until 49 s.
                _timeForNextAhrsAlert = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 4000);
            }

            // The trim is added before the angles are folded, so a trim can push an angle past a
            // limit and then be wrapped back.
            var adjustedPitch = rawPitch + CurrentState.Settings.PitchAdjustment;
            var adjustedRoll = rawRoll + CurrentState.Settings.RollAdjustment;

            //normalize 
            if (adjustedPitch > 180) { adjustedPitch -= 360; }
            if (adjustedPitch < -180) { adjustedPitch += 360; }

            // Pitch is wrapped once into -180..180 and then reflected into -90..90: 170 plus a
            // trim of 15 gives 185, which becomes -175 and then -5, while 100 becomes 80.
            if (adjustedPitch > 90) { adjustedPitch = 180 - adjustedPitch; }
            if (adjustedPitch < -90) { adjustedPitch = -180 - adjustedPitch; }

            //and roll                 
            if (adjustedRoll > 180) { adjustedRoll -= 360; }
            // Roll is only wrapped, not reflected, so 200 becomes -160.
            if (adjustedRoll < -180) { adjustedRoll += 360; }

            Pitch = adjustedPitch;
            Roll = adjustedRoll;
            // Read by UpdateIsAttached for the 5-second freshness window.
            LastAhrsMessage = Time.ApplicationTime;

            //Alert Logic
            var alertMargin = _isAlerting ? 5 : 0;
            // While alerting, the threshold drops by 5 to give hysteresis: with a roll threshold
            // of 45 the alert starts at |roll| 45 and stops only below 40. A threshold of 1000 or
            // more turns that axis off.
            if ((Math.Abs(Roll) >= CurrentState.Settings.AHRSRollAlertThreshold - alertMargin && CurrentState.Settings.AHRSRollAlertThreshold < 1000)
                  || (Math.Abs(Pitch) >= CurrentState.Settings.AHRSPitchAlertThreshold - alertMargin && CurrentState.Settings.AHRSPitchAlertThreshold < 1000))
            {
                _isAlerting = true;
                // The alert sound is created on the first alert and reused after that.
                if (BankAngleAlert == null) { BankAngleAlert = new Sound("BankAngleAlert.wav", 2500); }
                // During an alert, showing the gauge, waking the backlight and playing the sound
                // repeat at most once every 8 s.
                if (Time.ApplicationTime >= _timeForNextAhrsAlert)
                {
                    if (!EmergencyHorizonGauge.Instance.Visible)
                    {
                        Log.Info("GyroController.ShowAlert!: {0} > {1}, {2} > {3}", Roll, CurrentState.Settings.AHRSRollAlertThreshold, Pitch, CurrentState.Settings.AHRSPitchAlertThreshold);
                    } else
                    {
                        Log.Info("GyroController Time To Alert: {0} > {1}, {2} > {3}", Roll, CurrentState.Settings.AHRSRollAlertThreshold, Pitch, CurrentState.Settings.AHRSPitchAlertThreshold);
                    }
                    EmergencyHorizonGauge.Instance.Visible = true;
                    Platform.Backlight.TurnLCDOn();
                    // This class never clears IsMutedUntilNewAlert, so once set it keeps the sound
                    // off until other code resets it.
                    if (!IsMuted && !IsMutedUntilNewAlert) { BankAngleAlert.Play(); }
                    _timeForNextAhrsAlert = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 8000);

                }
            }
            else if (_isAlerting)
            {
                _isAlerting = false;
                // When the angles leave the alert zone, the gauge stays up for 4 more seconds.
                _alertExpiration = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 4000);
            }

            // This runs only when an update arrives; if data stops, RenderInstrument hides the
            // gauge once IsAttached turns false.
            if (EmergencyHorizonGauge.IsInstanceVisible && !_isAlerting && Time.ApplicationTime > _alertExpiration)
            {
                if (EmergencyHorizonGauge.Instance.Visible)
                {
                    Log.Info("GyroController.HideAlert: {0}, {1}", Roll, Pitch);
                }
                EmergencyHorizonGauge.Instance.Visible = false;
            }
        }

        /// <summary>
        /// Time of the previous SetPitchAndRoll call, used only for the reconnection gap check.
        /// </summary>
        Time _timeOfLastUpdate;

        /// <summary>
        /// Runs only if no UDP port exists yet and the selected Wi-Fi device is Levil_AHRS; it then
        /// listens on that brand's UDP port with GyroParserLevil preset.
        /// </summary>
        public void OnSystemReadyForData()
        {
            if (UDPSerialPort == null)
            {
                if (CurrentState.Settings.SelectedWifiDevice == Wifi.Brand.Levil_AHRS)
                {
                    //* If it hasn't been setup, then setup a generic AHRS unit that we know how to parse. a.k.a. "Plan B"
                    _parser = new GyroParserLevil();
                    int levilUdpPort = Wifi.GetUdpPortByBrand(CurrentState.Settings.SelectedWifiDevice);
                    HolePuncher.PunchHole(levilUdpPort);
                    UDPSerialPort = new UDPSerialPort(levilUdpPort);
                    UDPSerialPort.ListenOnce("SystemReady", this._OnDataReceivedFromUDP);
                }
            }

        }

        /// <summary>
        /// Ignores the payload and only reports the UDP port to the mediator as handled by this
        /// controller.
        /// </summary>
        private void _OnDataReceivedFromUDP(byte[] data)
        {
            SerialDeviceControllerMediator.Instance.OnPortHandled(this.UDPSerialPort, this);
        }

        ISmartSerialPort _serialPort;
        ThreadLoop _processingLoop;

        /// <summary>
        /// The port must be stored before EnableAH is called, because EnableAH starts the polling
        /// loop only when a serial port is held.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            if (serialPort == null)
            {
                throw new Exception("Trying to assign a null serial port");
            }
            _serialPort = serialPort;
            EnableAH();
        }

        private delegate void EnableAHdelegate();

        /// <summary>
        /// Runs on the UI thread, re-invoking itself there if needed. Each call with a port
        /// disposes any earlier loop and starts a new 40 ms loop, so at most one loop runs. The
        /// discovery sound plays once per process through the static flag, however many handlers
        /// call this.
        /// </summary>
        public void EnableAH()
        {
            if (CurrentState.AppForm.InvokeRequired)
            {
                CurrentState.AppForm.Invoke("GyroCtrlr.EnableAH", new Action(this.EnableAH));
                return;
            }

            if (_serialPort != null)
            {
                if (_processingLoop != null)
                {
                    _processingLoop.Dispose();
                }

                _processingLoop = new ThreadLoop("ProcessGyro", this.ProcessSerialDataLoop);
                _processingLoop.MillisecondDelay = 40;
                _processingLoop.Start();
            }

            if (!s_HasPlayedSound)
            {
                s_HasPlayedSound = true;
                var newAlertDiscovery = new Application.Sound("AudioCallouts/NewAlertInfo.wav", 2200);
                newAlertDiscovery.Play();
            }
        }

        /// <summary>
        /// Muted unless AHRSPlayAlertSound is exactly true; a null Settings also counts as muted.
        /// </summary>
        public bool IsMuted
        {
            get
            {
                return CurrentState.Settings?.AHRSPlayAlertSound != true;
            }
        }

        static bool s_HasPlayedSound = false;

        /// <summary>
        /// Set while ProcessSerialDataLoop runs; a tick that finds it set returns at once.
        /// </summary>
        bool _isInProcessingMethod;

        /// <summary>
        /// Each tick drains the port: it reads the waiting bytes, parses them with the shared
        /// _parser, pauses 30 ms and repeats while bytes remain. While the app is in the background
        /// it first sleeps 400 ms. Exceptions are logged with a rate limit, and the guard is
        /// cleared in finally.
        /// </summary>
        private void ProcessSerialDataLoop()
        {
            if (_isInProcessingMethod) { return; }

            if (CurrentState.App.IsApplicationInBackground)
            {
                Utilities.ThreadSleep(400);
            }

            try
            {
                _isInProcessingMethod = true;
                do
                {//We shouldn't need a do-loop, and may make it better not to, but this is how the map background rendering works now
                    var bytes = _serialPort.ReadExistingBytes();
                    int pitch, roll;
                    if (bytes != null && _parser.ParseBytes(bytes, out roll, out pitch))
                    {
                        this.SetPitchAndRoll("SerialDataLoop", roll, pitch);
                    }
                    Utilities.ThreadSleep(30);

                } while (_serialPort.BytesToRead() > 0);
            }
            catch (Exception x)
            {
                Log.ErrorLimited("GyroController.ProcessSerialDataLoop() - exception: {0}", x);
            }
            finally
            {
                _isInProcessingMethod = false;
            }
        }

        /// <summary>
        /// Disposes and clears the port; the reason and port name are not used.
        /// </summary>
        public void ReleasePort(string reason, string portName)
        {
            if (_serialPort != null)
            {
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        /// <summary>
        /// Shared by CanHandle, the Wi-Fi handlers, OnSystemReadyForData and the serial loop;
        /// handlers that test for null keep whichever parser was set first.
        /// </summary>
        private IGyroParser _parser;
        private bool _isAttached;
        private GyroParseriLevil _iLevilParser;

        #endregion Wifi

        #region Methods

        /// <summary>
        /// Static render tick. When the gauge becomes visible, the first render waits 300 ms and
        /// later renders follow every 75 ms, so a gauge shown at 10.0 s renders after 10.3 s and
        /// then after 10.375 s. A zero time means no render is pending, and the gauge is hidden
        /// instead if the controller is no longer attached.
        /// </summary>
        public static void RenderInstrument()
        {

            if (s_TimeToRenderEHG.Milliseconds == 0) {
                if (EmergencyHorizonGauge.IsInstanceVisible) {
                    //add buffer for transition
                    s_TimeToRenderEHG = Time.ApplicationTime + Time.FromMilliseconds(300);
                }
            } else {
                if (!EmergencyHorizonGauge.IsInstanceVisible) {
                    s_TimeToRenderEHG = Time.Zero;
                }
            }

            if (s_TimeToRenderEHG.Milliseconds > 0 && Time.ApplicationTime > s_TimeToRenderEHG)
            {
                if (!Instance.IsAttached)
                {
                    EmergencyHorizonGauge.Instance.Visible = false;
                    return;
                }

                EmergencyHorizonGauge.Instance.Render();
                s_TimeToRenderEHG = Time.ApplicationTime + Time.FromMilliseconds(75);
            }

        }

        public string GetStatusText()
        {
            var sb = new StringBuilder();

            sb.Append("Pitch:");
            sb.AppendLine(this.Pitch.ToString());

            sb.Append("Roll:");
            sb.AppendLine(this.Roll.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Display name taken from the active parser's type; any other parser type, or none, gives
        /// the generic name.
        /// </summary>
        public override string ToString()
        {
            if (_parser is GyroParserClarity) { return "Clarity AHRS"; }

            if (_parser is GyroParserLevil) { return "LEVIL AHRS"; }

            if (_parser is GyroParserAP) { return "Contoso Avionics AHRS"; }

            return "AHRS Device";
        }

        public bool IsDefaultController
        {
            get { return false; }
        }

        public static GyroController Instance;

        /// <summary>
        /// Pulses the DTR line high and then low, only on an open port.
        /// </summary>
        public void Calibrate()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.DtrEnable = true;
                _serialPort.DtrEnable = false;
            }
        }

        public int Roll;

        public Time LastAhrsMessage;

        private int _pitch;
        private static Time s_TimeToRenderEHG;
        public Sound BankAngleAlert;
        /// <summary>
        /// Earliest time the next alert repeat may fire; pushed forward by reconnection gaps and by
        /// each alert.
        /// </summary>
        private Time _timeForNextAhrsAlert;
        private bool _isAlerting;
        private Time _alertExpiration;
        public bool IsMutedUntilNewAlert;

        #endregion Methods
    }
}
