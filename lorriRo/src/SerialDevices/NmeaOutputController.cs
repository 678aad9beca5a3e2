/*
 * Forwards GPS NMEA sentences and builds navigation sentences from the current flight plan, then
 * writes them on each timer tick to every open output port. Incoming GPS text reaches
 * HandleGpsDataReceived, which keeps the latest sentence of a few types. A ThreadLoop calls
 * OutputSentences about every 950 ms; it asks GetSentences for one dictionary of sentence arrays
 * per pass and sends each port only the types its NmeaOutputPortSettings mode selects. Ports come
 * from serial assignment through HandlePort and ReleasePort, from Bluetooth and proprietary-device
 * ports, and from a tagged UDP port. Every change to _serialPorts in the class runs inside
 * Lock.Execute on that list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Net;
using lorriRo.Data;
using lorriRo.Application;
using Android.Bluetooth;
using static lorriRo.Utilities;
using static lorriRo.GPS;

namespace lorriRo.SerialDevices
{
    public partial class NmeaOutputController : ISerialDeviceController
    {
        public const bool IsVerboseLogging = false;
        /// <summary>
        /// True whenever a Bluetooth device name is stored in settings; the constructor and
        /// Configure use it as the default for whether to set up the Bluetooth output port.
        /// </summary>
        public static bool UseBluetooth => !string.IsNullOrEmpty(CurrentState.Settings.NmeaBlueToothDevice);
        public static bool IsPropDevice => Constants.IsProprietaryDevice;
        /// <summary>
        /// Proprietary-device output needs both a positive baud rate and the port-enabled setting,
        /// so a baud of 0 turns it off even when the port is enabled.
        /// </summary>
        public static bool IsPropOutputEnabled => CurrentState.Settings.PropDeviceNmeaOutBaudRate > 0 && CurrentState.Settings.PropDevicePortEnabled;

        public const string BlueToothPortName = "NmeaOut-BlueTooth";
        public const string PropDevicePortName = "NmeaOut-PropDev";

        /// <summary>
        /// Maps the five characters after '$' to the parsed sentence type and is shared by all
        /// instances. Text that fails to parse is stored as _None, so Enum.Parse is tried only once
        /// for each distinct text.
        /// </summary>
        private static Dictionary<string, NmeaSentenceType> _sentenceTypeTable = new Dictionary<string, NmeaSentenceType>();
        private readonly ThreadLoop _threadLoop;
        /// <summary>
        /// Holds every port the controller writes to: serial, Bluetooth, proprietary device and the
        /// UDP broadcast port. It is also the lock object for Lock.Execute wherever the list or the
        /// port settings are touched.
        /// </summary>
        private readonly List<ISmartSerialPort> _serialPorts = new List<ISmartSerialPort>();
        /// <summary>
        /// Null when the constructor returns early. Configure then skips the serial and UDP steps,
        /// and CanHandle refuses every port.
        /// </summary>
        private readonly XmlFileRepository<NmeaOutputPortSettings> _portSettingsRepository;
        /// <summary>
        /// Per-port output settings, matched to ports by case-insensitive port name. Configure
        /// rebuilds this list from the repository plus any in-memory entries for ports not
        /// currently in _serialPorts.
        /// </summary>
        private List<NmeaOutputPortSettings> _portSettings = new List<NmeaOutputPortSettings>();
        private string[] _defaultGSV =
        [
            "$GPGSV,3,1,11,03,03,111,00,04,15,270,00,06,01,010,00,13,06,292,00*74",
            "$GPGSV,3,2,11,14,25,170,00,16,57,208,39,18,67,296,40,19,40,246,00*74",
            "$GPGSV,3,3,11,22,42,067,42,24,14,311,43,27,05,244,00,,,,*4D"
        ];
        private string[] _defaultGSA =
        [
            "$GPGSA,A,3,19,28,14,18,27,22,31,39,,,,,1.7,1.0,1.3*35"
        ];
        /// <summary>
        /// Latest received GPS sentences. Each update stores a fresh array, so a reader never sees
        /// one being filled. _lastGSV may hold several parts of one satellite group.
        /// </summary>
        private string[] _lastRMC = null;
        private string[] _lastGGA = null;
        private string[] _lastVTG = null;
        private string[] _lastGLL = null;
        private string[] _lastGSA = null;
        private string[] _lastGSV = null;
        /// <summary>
        /// Reusable one-element buffers passed by ref to the sentence builders.
        /// _SingleSentenceResult overwrites the element in place, so _lastRMCout[0] holds the last
        /// RMC text built, which GetStatusText prints.
        /// </summary>
        private string[] _lastGLLout = null;
        private string[] _lastRMCout = null;
        private string[] _lastRMZout = null;
        private string[] _lastGGAout = null;
        private string[] _lastVTGout = null;
        private string[] _lastAPBout = null;
        private string[] _lastBODout = null;
        private string[] _lastRMBout = null;
        private string[] _lastXTEout = null;
        /// <summary>
        /// Counts the lines written under their first seven characters, such as "$GPRMC,".
        /// GetStatusText reports these counts.
        /// </summary>
        private Dictionary<string, int> _messageCounter = new Dictionary<string, int>();
        /// <summary>
        /// Scratch builder shared by every sentence builder. Each builder sets Length to 0 first
        /// and copies the text out with ToString before the next builder reuses it.
        /// </summary>
        private StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Counts the passes that found an open port and the milliseconds spent in them.
        /// GetStatusText divides the two for an integer average.
        /// </summary>
        private int _messagePumpLoopCount = 0;
        private int _totalMsecsInPump = 0;
        /// <summary>
        /// Guard that makes OutputSentences return at once if it is entered again while an earlier
        /// call is still running.
        /// </summary>
        private bool _inOutputSentences = false;
        /// <summary>
        /// Counts the ticks when no port was open, so nothing was built or sent.
        /// </summary>
        private int _noOutputCount = 0;
        private Time _earliestTimeForNextLog = Time.Zero;
        /// <summary>
        /// _inWplMode and the two incrementers spread route and waypoint sentences over successive
        /// ticks, one sentence each per pass. They are shared by all ports, so each port that sends
        /// these types advances the same counters.
        /// </summary>
        private bool _inWplMode;
        private int _wplIncrementer;
        private int _rteIncrementer;

        /// <summary>
        /// When NMEA output is disabled and neither UDP broadcast nor Bluetooth is on, the
        /// constructor returns before storing the repository, subscribing or creating the loop. No
        /// output pass ever runs in that case.
        /// </summary>
        public NmeaOutputController(GPS gps, XmlFileRepository<NmeaOutputPortSettings> portSettingsRepository)
        {
            if (CurrentState.Settings.DisableNMEAOutput && !CurrentState.Settings.SendNmeaToLevil && !UseBluetooth)
            {
                return;
            }

            this._portSettingsRepository = portSettingsRepository;

            // Subscribed before the loop starts, so the latest GPS sentences are already cached by
            // the first pass.
            gps.GpsDataReceived += HandleGpsDataReceived;

            this._threadLoop = new ThreadLoop("NMEAOutput", this._timerTick);
            _threadLoop.MillisecondDelay = 950;

            // Sets up the Bluetooth and proprietary-device ports now. Serial ports arrive later
            // through HandlePort, which calls Configure again.
            Configure(UseBluetooth);

            // The first output pass therefore happens no sooner than five seconds after
            // construction.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(5), this._StartNMEAThreadLoop);
        }

        private void _StartNMEAThreadLoop()
        {
            Log.Info("Starting NMEA Threadloop.");
            this._threadLoop.Start();
        }

        /// <summary>
        /// Skips the tick while the app is shutting down; otherwise it runs one output pass.
        /// </summary>
        private void _timerTick()
        {
            if (CurrentState.App.IsShuttingDown)
            {
                return;
            }

            this.OutputSentences();
        }

        /// <summary>
        /// Registers the controller with the mediator only when UDP broadcast output is enabled and
        /// at least one port is already in the list. The Bluetooth and proprietary-device callbacks
        /// register it themselves on success.
        /// </summary>
        public void OnSystemReadyForData()
        {
            //BlueTooth has already setup by now but attaching it now.
            if (CurrentState.Settings.SendNmeaToLevil && this._serialPorts.Count > 0)
            {
                this._AddAttachedController();
            }
        }

        /// <summary>
        /// Adds this controller to the mediator's attached list at most once, since several setup
        /// paths call it.
        /// </summary>
        private void _AddAttachedController()
        {
            if (!SerialDeviceControllerMediator.Instance.AttachedControllers.Contains(this))
            {
                SerialDeviceControllerMediator.Instance.AttachedControllers.Add(this);
            }
        }

        /// <summary>
        /// Creates the Bluetooth port once and reuses it on later calls. The result of the device
        /// lookup arrives in _OnConfiguredBT.
        /// </summary>
        private void _ConfigureBlueTooth()
        {
            if (Bluetooth_RS232 == null)
            {
                Bluetooth_RS232 = new BlueToothNmeaOutSerialPort();
            }

            Bluetooth_RS232.Configure(this._OnConfiguredBT);
        }

        /// <summary>
        /// A null device means no paired device was found, so the user sees a message and the port
        /// is neither added nor opened. Otherwise the port is added to the list once, opened, and
        /// the controller is attached.
        /// </summary>
        private void _OnConfiguredBT(BluetoothDevice device)
        {
            if (device is null)
            {
                iMessageBox.ShowModal(
                    null,
                    "No BlueTooth Device was found.   " +
                    "Please make sure you have enabled your device for BlueTooth, and have already paired with the intended RS232 BlueTooth receiver, " +
                    "and that your adapter is configured with RS232 settings compatible with your targeted output device." +
                    "\n\nAlso under Android Settings 'Apps', find 'iFly EFB' and enable 'Nearby Devices' (which equates to BlueTooth communications)." +
                    "\n\nThen restart iFly EFB and try to connect your NMEA output to your BlueTooth device again.",
                    "BlueTooth Device Not Found",
                    iMessageBox.Buttons.OK);
                return;
            }

            Lock.Execute(this._serialPorts, "NmeaOutputCtrl.OnConfiguredBT",
            () =>
            {
                if (!_serialPorts.Contains(Bluetooth_RS232))
                {
                    _serialPorts.Add(Bluetooth_RS232);
                }
            }, 300);
            Bluetooth_RS232.Open();
            this._AddAttachedController();
        }

        /// <summary>
        /// Creates the proprietary-device port once and reuses it on later calls. The outcome
        /// arrives in _OnConfiguredPropDevice.
        /// </summary>
        private void _ConfigurePropDevice()
        {
            if (Prop_RS232 == null)
            {
                Prop_RS232 = new PropDeviceNmeaOutSerialPort();
            }

            Prop_RS232.Configure(this._OnConfiguredPropDevice);
        }

        /// <summary>
        /// A null or empty error means success: the port is added once, opened, and the controller
        /// is attached. Any other text is shown to the user, and the port stays out of the list.
        /// </summary>
        private void _OnConfiguredPropDevice(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                Lock.Execute(this._serialPorts, "NmeaOutputCtrl.OnConfiguredPropDevice",
                () =>
                {
                    if (!_serialPorts.Contains(Prop_RS232))
                    {
                        _serialPorts.Add(Prop_RS232);
                    }
                }, 300);
                Prop_RS232.Open();
                this._AddAttachedController();
                return;
            }

            iMessageBox.ShowModal(
                null,
                "Proprietary device COM Port was not found.  " +
                "Perhaps your device is not mounted in the harnessed yoke with hardwired RS232 Port." +
                "\n\nIf you cannot resolve this issue, you may contact Northwind Avionics for support." +
                $"\n\nError: '{error}'",
                "COM Port Not Connected",
                iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Applies the current settings to every output. Bluetooth and the proprietary device are
        /// set up or closed. Then stored per-port settings open or close matching ports, and the
        /// UDP broadcast port is added or removed. A null argument falls back to UseBluetooth.
        /// Repeated calls reopen or close ports and never add a second UDP port.
        /// </summary>
        public void Configure(bool? btEnabled = null)
        {
            btEnabled ??= UseBluetooth;
            if (btEnabled.Value)
            {
                _ConfigureBlueTooth();
            }
            else if (Bluetooth_RS232 != null)
            {
                // Disabled Bluetooth is closed but kept, so a later Configure(true) reuses the
                // same port object.
                Bluetooth_RS232.Close();
            }

            bool? propEnabled = null;
            if (IsPropDevice)
            {
                propEnabled ??= IsPropOutputEnabled;
                if (propEnabled.Value)
                {
                    // Proprietary-device setup is deferred to the next platform tick instead of
                    // running inline.
                    Platform.Instance.ExecuteOnNextTick(this._ConfigurePropDevice);
                }
                else if (Prop_RS232 != null)
                {
                    Prop_RS232.Close();
                }
            }

            // Without a repository there are no stored port settings to apply, so the serial and
            // UDP steps are skipped.
            if (this._portSettingsRepository == null)
            {
                return;
            }

            Lock.Execute(this._serialPorts, "NmeaOutputCtrl.Configure",
            () =>
            {
                var existingSettings = this._portSettingsRepository.GetAll();
                // Repository entries stand in for in-memory ones for ports currently in the list,
                // and in-memory entries for ports not in the list are kept. Example: the
                // repository holds COM1, memory holds COM1 and COM3, and only COM1 is attached.
                // The result is the stored COM1 plus the in-memory COM3.
                var freshSettings = this._portSettings.Where(
                    ps => !this._serialPorts.Any(p => p.PortName.ToUpper() == ps.PortName.ToUpper()));
                this._portSettings = existingSettings.Concat(freshSettings).ToList();
                Log.Info("NMEAOUT-Configure: {0}, {1}", this._portSettings.Count, this._serialPorts?.Count ?? -1);

                foreach (NmeaOutputPortSettings settings in this._portSettings)
                {
                    // Entries without a port name are logged and skipped rather than matched.
                    if (settings == null || settings.PortName == null)
                    {
                        Log.Warn("NMEAOutput.Configure() - invalid Setting: {0}", settings);
                        continue;
                    }

                    ISmartSerialPort matchingPort = null;
                    var settingsPortName = settings.PortName.ToUpper();

                    try
                    {
                        // Port names are compared case-insensitively. Each matching port is opened
                        // at the stored baud with 8 data bits, no parity and one stop bit, or
                        // closed when its mode is Off. An exception on one port is logged, and the
                        // loop goes on to the next port.
                        foreach (var serialPort in this._serialPorts)
                        {
                            try
                            {
                                if (serialPort == null || serialPort.PortName == null ||
                                    serialPort.PortName.ToUpper() != settingsPortName)
                                {
                                    continue;
                                }

                                matchingPort = serialPort;
                                if (settings.Mode == NmeaOutputMode.Off)
                                {
                                    Log.Info("Closing NMEAOuput Port: {0}, {1}",
                                        matchingPort.PortName, settings);
                                    matchingPort.Close();
                                }
                                else
                                {
                                    Log.Info("Trying NMEAOuput Port: {0}, {1}",
                                        matchingPort.PortName, settings);
                                    matchingPort.Open(settings.BaudRate, Parity.None, 8, StopBits.One);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("NmeaOutputController.Configure", e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("NMEAOutput.Configure() - exception: {0}, {1}, {2}",
                            settings, matchingPort, e);
                    }
                }

                try
                {
                    // Finds the UDP port by its tag. When the setting is on and the port is
                    // missing, it is created on UDP port 2000 with the broadcast destination
                    // parsed from settings. When the setting is off, the port is taken out of the
                    // list. An unparseable address throws from IPAddress.Parse and is logged
                    // below.
                    ISmartSerialPort levilPort = this._serialPorts.Find(p => p.Tag == "LEVIL");
                    if (levilPort == null && CurrentState.Settings.SendNmeaToLevil)
                    {
                        levilPort = new UDPSerialPort(2000);
                        levilPort.Tag = "LEVIL";
                        ((UDPSerialPort)levilPort).BroadcastDestination = IPAddress.Parse(CurrentState.Settings.LevilAddress);
                        this._serialPorts.Add(levilPort);
                    }
                    else if (levilPort != null && !CurrentState.Settings.SendNmeaToLevil)
                    {
                        this._serialPorts.Remove(levilPort);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("NMEAOutput.Configure() - exception handling LEVIL port: {0}", e);
                }
            }, 300);
        }

        /// <summary>
        /// Reads the five characters after the leading '$', e.g. "GPRMC" from "$GPRMC,...", and
        /// parses them case-insensitively as a NmeaSentenceType. A failure is logged and cached as
        /// _None. The caller then ignores the sentence, and later sentences with the same text get
        /// _None from the cache without another parse.
        /// </summary>
        private NmeaSentenceType _ParseNMEASentenceType(string data)
        {
            var typeStr = "<nil>";
            var type = NmeaSentenceType._None;
            try
            {
                typeStr = data.Substring(1, 5);
                if (!_sentenceTypeTable.TryGetValue(typeStr, out type))
                {
                    type = (NmeaSentenceType)Enum.Parse(typeof(NmeaSentenceType), typeStr, true);
                    _sentenceTypeTable.Add(typeStr, type);
                }
            }
            catch (Exception e)
            {
                Log.Warn("_ParseNMEASentenceType() - failed: {0}, {1}", data, e.Message);
                if (!_sentenceTypeTable.ContainsKey(typeStr))
                {
                    _sentenceTypeTable.Add(typeStr, type);
                }
            }

            return type;
        }

        private void HandleGpsDataReceived(string data)
        {
            try
            {
                // execute as fast as possible.

                if (data.StartsWith("$") && data.Length >= 6)
                {
                    // Only the trailing CR/LF is stripped; the checksum stays, so the stored
                    // sentence is forwarded byte-for-byte. Only the latest sentence of each type
                    // is kept, except that the parts of one GSV group are collected together. Each
                    // one replaces the previous as a new array, so the output thread never sees a
                    // half-written array.
                    data = data.TrimEnd("\r\n".ToCharArray());

                    var type = _ParseNMEASentenceType(data);
                    switch (type)
                    {
                        case NmeaSentenceType.GPRMC:
                            this._lastRMC = new[] { data };
                            break;
                        case NmeaSentenceType.GPGGA:
                            this._lastGGA = new[] { data };
                            break;
                        case NmeaSentenceType.GPGSA:
                            this._lastGSA = new[] { data };
                            break;
                        case NmeaSentenceType.GPGSV:
                            // Field 2 is the part number within a GSV group. Part 1 starts a new
                            // array, and later parts are appended to it. For a three-part group,
                            // "$GPGSV,3,1,..." gives one element and parts 2 and 3 grow the array
                            // to three. A later part with nothing collected, for example after
                            // GetSentences cleared the field, starts a one-element array.
                            var gsvFields = data.Split(',');
                            var prevGsv = this._lastGSV;
                            this._lastGSV = gsvFields.Length > 2 && gsvFields[2] != "1" && prevGsv != null
                                ? prevGsv.Concat(new[] { data }).ToArray()
                                : new[] { data };
                            break;
                        case NmeaSentenceType.GPGLL:
                            this._lastGLL = new[] { data };
                            break;
                        case NmeaSentenceType.GPVTG:
                            this._lastVTG = new[] { data };
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited("HandleGpsDataReceived() - failed with exception: {0}, {1}", data, e);
            }
        }

        /// <summary>
        /// Runs one output pass. If any port is open, it builds the sentence set once and writes to
        /// each open port the types its settings select, in the order those types are listed.
        /// </summary>
        private void OutputSentences()
        {
            if (this._serialPorts == null || this._portSettings == null)
            {
                return;
            }

            if (!this._inOutputSentences)
            {
                try
                {
                    this._inOutputSentences = true;
                    Lock.Execute(this._serialPorts, "NmeaOutputCtrl.OutputSentences",
                       () =>
                       {
                           if (this._serialPorts.Any(p => p.IsOpen))
                           {
                               // Get the sentences about to be sent to check if we need to revert back to to default value when real telemetry data is unavailable.
                               // NOTE: DO NOT PUT ABOVE "if (p.IsOpen)" OR YOU WILL GET MEMORY EXHAUSTION ON LONG RUNS.
                               int startTicks = Time.EnviromentTicks;
                               Dictionary<NmeaSentenceType, string[]> sentences = this.GetSentences();

                               foreach (ISmartSerialPort port in this._serialPorts.ToArray())
                               {
                                   if (!port.IsOpen)
                                   {
                                       continue;
                                   }

                                   // GetSending..returns the appropriate sentences for this port. return hardcoded defaults if no sentences are there
                                   IEnumerable<NmeaSentenceType> typesToSend = this.GetSentenceTypesToSend(port);

                                   // A port that selects both GPWPL and GPRTE alternates between
                                   // them. It sends route sentences until the whole set is out,
                                   // then waypoint sentences until that set is out, then starts
                                   // over.
                                   bool isWplPipe = typesToSend.Contains(NmeaSentenceType.GPWPL) &&
                                                  typesToSend.Contains(NmeaSentenceType.GPRTE);

                                   // Records the port's error count first. A write that raises it
                                   // stops the remaining types for this port in this pass.
                                   int errorCount = port.ErrorCount;
                                   foreach (var type in typesToSend)
                                   {
                                       if (port.ErrorCount != errorCount)
                                       {
                                           //error detected do not send out any more sentences
                                           Log.Info("NMEAOUT-ErrorDetectd - Cancel Sentences: {0}", port.PortName);
                                           break;
                                       }

                                       // Types with no entry in the dictionary, such as GPBWC,
                                       // PGRME and PGRMM, are skipped. So are types whose entry is
                                       // null or empty.
                                       if (sentences.ContainsKey(type))
                                       {
                                           var sentence = sentences[type];
                                           if (sentence == null || sentence.Length == 0)
                                           {
                                               continue;
                                           }

                                           // Route and waypoint sets go out one sentence per pass.
                                           // Example with two GPRTE and five GPWPL sentences,
                                           // GPRTE listed first: pass 1 sends route part 1. Pass 2
                                           // sends route part 2, switches to waypoint mode and
                                           // sends waypoint 1. Passes 3 to 6 send waypoints 2 to
                                           // 5, and the last one switches back. Pass 7 starts the
                                           // route again.
                                           if (type == NmeaSentenceType.GPRTE)
                                           {
                                               if (isWplPipe && this._inWplMode)
                                               {
                                                   continue;
                                               }

                                               // If the set has shrunk since the index advanced,
                                               // nothing is written in this pass and the index
                                               // wraps to 0 below.
                                               if (this._rteIncrementer <= sentence.GetUpperBound(0))
                                               {
                                                   WriteLineToPort(port, sentence[this._rteIncrementer]);
                                               }

                                               this._rteIncrementer++;
                                               if (this._rteIncrementer <= sentence.GetUpperBound(0))
                                               {
                                                   continue;
                                               }

                                               // Reaching the end of the route set resets the index
                                               // and hands over to waypoint sentences.
                                               this._rteIncrementer = 0;
                                               this._inWplMode = true;
                                           }
                                           else if (type == NmeaSentenceType.GPWPL)
                                           {
                                               if (isWplPipe && !this._inWplMode)
                                               {
                                                   continue;
                                               }

                                               if (this._wplIncrementer <= sentence.GetUpperBound(0))
                                               {
                                                   WriteLineToPort(port, sentence[this._wplIncrementer]);
                                               }
                                               this._wplIncrementer++;
                                               if (this._wplIncrementer <= sentence.GetUpperBound(0))
                                               {
                                                   continue;
                                               }

                                               // Reaching the end of the waypoint set resets the
                                               // index and hands back to route sentences.
                                               this._wplIncrementer = 0;
                                               this._inWplMode = false;
                                           }
                                           else
                                           {
                                               // Every other type sends all lines of its array, for
                                               // example every collected GSV part.
                                               this.WriteLinesToPort(port, sentence);
                                           }
                                       }
                                   }
                               }

                               int endTicks = Time.EnviromentTicks;
                               this._messagePumpLoopCount++;
                               // Only passes that found an open port count toward the timing
                               // average.
                               this._totalMsecsInPump += (endTicks - startTicks);
                           }
                           else
                           {
                               this._noOutputCount++;
                           }
                       }, 300);
                }
                catch (Exception e)
                {
                    Log.ErrorLimited("NmeaOutputController.OutputSentences: {0}", e);
                }
                finally
                {
                    this._inOutputSentences = false;
                }
            }
        }

        private void WriteLinesToPort(ISmartSerialPort port, string[] data)
        {
            foreach (var datum in data)
            {
                this.WriteLineToPort(port, datum);
            }
        }

        /// <summary>
        /// Counts the line under its first seven characters, then writes it. Plain ports get the
        /// sentence text through WriteLine. The tagged UDP port gets it wrapped in a binary frame.
        /// </summary>
        private void WriteLineToPort(ISmartSerialPort port, string data)
        {
            string messageCode = data.Substring(0, 7);
            if (!this._messageCounter.ContainsKey(messageCode))
            {
                this._messageCounter.Add(messageCode, 0);
            }
            this._messageCounter[messageCode]++;

            if (port.Tag == "LEVIL")
            {
                if (data.Length > 256)
                {
                    Log.Error("Attempt to send Invalid NMEA message string to LEVIL");
                    return;
                }

                // The frame holds '~', seven fixed header bytes, one length byte, the sentence
                // with CR/LF, a two-byte CRC and a closing '~', which is data.Length + 14 bytes.
                // For a 60-character sentence, the 62 bytes of text with CR/LF sit at indexes 9 to
                // 70. The CRC sits at 71 and 72, and '~' at 73.
                byte[] payload = new byte[data.Length + 14];
                payload[0] = (byte)'~';
                payload[1] = (byte)0x4C;
                payload[2] = (byte)0x45;
                payload[3] = (byte)0x0B;
                payload[4] = (byte)0x09;
                payload[5] = (byte)0x00;
                payload[6] = (byte)0x00;
                payload[7] = (byte)0x00;

                byte[] pair = Encoding.ASCII.GetBytes(data + "\r\n");
                payload[8] = (byte)pair.Length;
                int n = 9;
                Buffer.BlockCopy(pair, 0, payload, n, pair.Length);
                n += pair.Length;
                // The CRC starts at index 1, after the opening '~', with n - 1 as its length
                // argument. It is stored low byte first.
                ushort crc = Adsb.Crc16.Compute(payload, 1, n - 1);
                payload[n] = (byte)(crc & 0xFF);
                payload[n + 1] = (byte)(crc >> 8);
                payload[n + 2] = (byte)'~';
                port.WriteBytes(payload);
            }
            else
            {
                port.WriteLine(data);
            }
        }

        /// <summary>
        /// The tagged UDP port uses the sentence list from settings. Other ports look up their
        /// settings by case-insensitive name and fall back to defaults for that port name. Normal
        /// and Extended map to the fixed lists below, and Custom to the port's own list. Any other
        /// mode, or a null custom list, yields an empty sequence, so nothing is sent.
        /// </summary>
        private IEnumerable<NmeaSentenceType> GetSentenceTypesToSend(ISmartSerialPort serialPort)
        {
            IEnumerable<NmeaSentenceType> types = null;
            if (serialPort.Tag == "LEVIL")
            {
                return CurrentState.Settings.LevilNmeaSentences;
            }

            var ps = this._portSettings.FirstOrDefault(p => p.PortName.ToUpper() == serialPort.PortName.ToUpper());
            if (ps == null)
            {
                ps = NmeaOutputPortSettings.GetDefaultSettings(serialPort.PortName);
            }

            switch (ps.Mode)
            {
                case NmeaOutputMode.Normal:
                    types = NormalSentenceTypes;
                    break;

                case NmeaOutputMode.Extended:
                    types = ExtendedSentenceTypes;
                    break;

                case NmeaOutputMode.Custom:
                    types = ps.CustomSentenceTypes;
                    break;
            }

            types = types ?? Enumerable.Empty<NmeaSentenceType>();
            return types;
        }

        /// <summary>
        /// Builds one dictionary per pass that every open port shares. Flight-plan sentences are
        /// built only when a plan with at least two route points exists; otherwise their entries
        /// are null and OutputSentences skips them. A builder that returns null also leaves a null
        /// entry. GSV and GSA are the cached received sentences; their fields are then cleared, so
        /// each received batch goes out in one pass only. If anything throws, the dictionary built
        /// so far is returned.
        /// </summary>
        private Dictionary<NmeaSentenceType, string[]> GetSentences()
        {
            var result = new Dictionary<NmeaSentenceType, string[]>();
            try
            {
                if (CurrentState.HasFlightPlan && CurrentState.FlightPlan.Route.Count > 1)
                {
                    result[NmeaSentenceType.GPAPB] = GetGPAPB(ref this._lastAPBout);
                    result[NmeaSentenceType.GPBOD] = GetGPBOD(ref this._lastBODout);
                    result[NmeaSentenceType.GPRMB] = GetGPRMB(ref this._lastRMBout);
                    result[NmeaSentenceType.GPRTE] = GetGPRTE();
                    result[NmeaSentenceType.GPWPL] = GetGPWPL();
                    result[NmeaSentenceType.GPXTE] = GetGPXTE(ref this._lastXTEout);
                }
                else
                {
                    result[NmeaSentenceType.GPAPB] = null;
                    result[NmeaSentenceType.GPBOD] = null;
                    result[NmeaSentenceType.GPRMB] = null;
                    result[NmeaSentenceType.GPRTE] = null;
                    result[NmeaSentenceType.GPWPL] = null;
                    result[NmeaSentenceType.GPXTE] = null;
                }

                result[NmeaSentenceType.GPGLL] = GetGPGLL(ref this._lastGLLout);
                result[NmeaSentenceType.GPVTG] = GetGPVTG(ref this._lastVTGout);
                result[NmeaSentenceType.PGRMZ] = GetPGRMZ(ref this._lastRMZout);
                result[NmeaSentenceType.GPGGA] = GetGPGGA(ref this._lastGGAout);
                result[NmeaSentenceType.GPRMC] = GetGPRMC(ref this._lastRMCout);
                result[NmeaSentenceType.GPGSV] = this._lastGSV;
                result[NmeaSentenceType.GPGSA] = this._lastGSA;

                this._lastGSV = null;
                this._lastGSA = null;
            }
            catch (Exception e)
            {
                Log.ErrorLimited("NMEAOUT-GetSentences()-failed: {0}, {1}", result.Count, e);
            }

            return result;
        }

        /// <summary>
        /// Builds an RMB sentence from the current position, bearing, VMG, distance to the next
        /// waypoint and cross-track error. It returns null if the position is null or any of those
        /// values is missing. A negative VMG is sent as zero.
        /// </summary>
        private string[] GetGPRMB(ref string[] sentence)
        {
            try
            {
                Coordinate userPosition = CurrentState.Gps.Location;
                Angle? bearing = CurrentState.FlightData.CurrentBearing;
                Speed? vmg = CurrentState.FlightData.AvgVmg;
                if (userPosition.IsNull || this.anyAreNull(vmg, bearing,
                                     CurrentState.FlightData.DistanceToNextWaypoint, CurrentState.FlightPlan.CurrentTargetWaypoint,
                                     CurrentState.FlightData.CrossTrackError))
                {
                    return null;
                }

                if (vmg.Value.Knots < 0)
                {
                    vmg = Speed.Zero;
                }

                double dtgNm = CurrentState.FlightData.DistanceToNextWaypoint.InNauticalMiles;
                Coordinate targetPos = CurrentState.FlightPlan.CurrentTargetWaypoint.Location;
                Distance xtrack = CurrentState.FlightData.CrossTrackError;
                // A negative cross-track value is sent as its magnitude with R; any other value is
                // sent with L. With one digit before the point and two after, -0.35 nm becomes
                // "0.35",R, and anything over 9.99 nm is capped at "9.99".
                double xtrackNm = xtrack.IsNull ? 0 : CurrentState.FlightData.CrossTrackError.InNauticalMiles;
                string lr = null;
                if (xtrackNm < 0)
                {
                    lr = "R";
                    xtrackNm *= -1;
                }
                else
                {
                    lr = "L";
                }

                this._sb.Length = 0;
                // The checksum argument is evaluated before the '*' is appended, so it covers the
                // text built so far. Every builder below follows the same pattern.
                this._sb.Append("$GP")
                    .Append("RMB,") // 0
                    .Append("A,") // 0-data valid
                    .Append(Precision(xtrackNm, 1, 2) + ",") // 1
                    .Append(lr + ",") // 2-Left / Right
                    .Append(GetNmeaSafeCode(CurrentState.FlightPlan.CurrentDepartureWaypoint) + ",") // From
                    .Append(GetNmeaSafeCode(CurrentState.FlightPlan.CurrentTargetWaypoint) + ",") // To
                    .Append(this.GeoPointToString(targetPos) + ",") // Destination WP Lat/Long
                    .Append(Precision(dtgNm, 3, 1) + ",") // 4
                    .Append(Precision(bearing.Value.Degrees360D, 3, 1) + ",") // 5
                    .Append(Precision(vmg.Value.Knots, 3, 1) + ",") // 6
                    .Append("V")
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPRMB", e);
                return null;
            }
        }

        /// <summary>
        /// Formats a coordinate as NMEA latitude and longitude fields: absolute degrees and
        /// minutes, with hemisphere letters taken from the sign. For 47.5 and -122.25 it gives
        /// "4730.00,N,12215.00,W".
        /// </summary>
        private string GeoPointToString(Coordinate geoPoint)
        {
            string latNS = geoPoint.Latitude.BaseUnits < 0 ? "S" : "N";
            string lngEW = geoPoint.Longitude.BaseUnits < 0 ? "W" : "E";
            var latDMm = this.DegreesToNmeaDms(geoPoint.Latitude.Degrees);
            var lngDMm = this.DegreesToNmeaDms(geoPoint.Longitude.Degrees);

            return Precision(latDMm, 4, 2) + "," + latNS + "," + Precision(lngDMm, 5, 2) + "," + lngEW;
        }

        /// <summary>
        /// Converts decimal degrees to the NMEA dddmm.mm number: degrees times 100 plus decimal
        /// minutes. The seconds step is folded back into minutes, so the result equals degrees*100
        /// plus the fractional degrees times 60. Example: 47.5 gives 47*100 + 30 = 4730.
        /// </summary>
        private double DegreesToNmeaDms(double decimalDegrees)
        {
            decimalDegrees = Math.Abs(decimalDegrees);

            var degrees = (int)Math.Floor(decimalDegrees);
            var decMinutes = (decimalDegrees - Math.Floor(decimalDegrees)) * 60;
            var minutes = (int)Math.Floor(decMinutes);
            var sec = (decMinutes - Math.Floor(decMinutes)) * 60;

            var decSeconds = minutes + (sec / 60);
            return degrees * 100 + decSeconds;
        }

        /// <summary>
        /// Builds an RMC sentence from the current location, speed, course, UTC time and date, and
        /// the magnetic variation at the position. It returns null without a location. A missing
        /// speed or course is sent as zero.
        /// </summary>
        private string[] GetGPRMC(ref string[] sentence)
        {
            Coordinate userPosition = CurrentState.Gps.Location; //NOTE: for NMEA, STOP "Location" ordinarily reported by GPS, which is adjusted for GroundRef position offset
            if (userPosition.IsNull)
            {
                return null;
            }

            try
            {
                Coordinate geoPoint = userPosition;
                string time = Time.UtcNow.ToString("HHmmss", CurrentState.DateTimeFormatter);
                string dateString = Time.UtcNow.ToString("ddMMyy", CurrentState.DateTimeFormatter);
                var variation = Utilities.Geo.Variation(geoPoint);
                string vs = "";
                // Positive variation is written with E. Zero and negative values are written as
                // the absolute value with W, so -12.34 becomes "012.3,W".
                if (variation._BaseUnits > 0)
                {
                    vs = Precision(variation.DegreesD, 3, 1) + ",E";
                }
                else
                {
                    vs = Precision(Math.Abs(variation.DegreesD), 3, 1) + ",W";
                }

                var speed = CurrentState.Gps.Speed.HasValue ? CurrentState.Gps.Speed.Value.Knots : 0;
                var course = CurrentState.Gps.Course.HasValue ? CurrentState.Gps.Course.Value.Degrees360D : Angle.Zero.Degrees360D;


                this._sb.Length = 0;
                this._sb.Append("$GP")
                    .Append("RMC,") // 0
                    .Append(time + ",") // 1
                    .Append("A,") // 0-data valid
                    .Append(geoPoint.ToNMEAString() + ",") // 2-5
                    .Append(Precision(speed, 3, 1) + ",") // 6-ground speed
                    .Append(Precision(course, 3, 1) + ",") // 7-course
                    .Append(dateString + ",") // 8-date
                    .Append(vs) // 9 Magnetic Variation/ECW/E  
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPRMC", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a GLL sentence from the GPS position and returns null without a fix or location.
        /// It reads GPS.Instance, while RMC and GGA read CurrentState.Gps.
        /// </summary>
        private string[] GetGPGLL(ref string[] sentence)
        {
            if (!GPS.Instance.HasFix)
            {
                return null;
            }

            Coordinate loc = GPS.Instance.Location;
            if (loc.IsNull)
            {
                return null;
            }

            try
            {
                this._sb.Length = 0;
                this._sb.Append("$GPGLL,").Append(loc.ToNMEAString())
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));
                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPGLL", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a VTG sentence with the true course, the magnetic course converted at the current
        /// position, and speed in knots and km/h. It returns null without a fix, course or speed.
        /// Speed is whole knots followed by ".0". The km/h value is knots times
        /// KilometerPerNautical, rounded, so 120 knots at 1.852 gives 222.24 and is sent as
        /// "222.0,K".
        /// </summary>
        private string[] GetGPVTG(ref string[] sentence)
        {
            if (!GPS.Instance.HasFix || !GPS.Instance.Course.HasValue || !GPS.Instance.Speed.HasValue)
            {
                return null;
            }

            Angle course = (Angle)GPS.Instance.Course;
            Angle magHeading = Utilities.Geo.ConvertTrueToMagnetic(course, GPS.Instance.Location);
            int speedKnots = GPS.Instance.Speed.Value.Knots;
            int speedKmh = (int)Math.Round(speedKnots * Utilities.Geo.KilometerPerNautical);

            try
            {
                this._sb.Length = 0;
                this._sb.Append("$GPVTG,")
                    .Append(course.Degrees360D.ToString("000.0") + ",T,")
                    .Append(magHeading.Degrees360D.ToString("000.0") + ",M,")
                    .Append(speedKnots.ToString("000") + ".0,N,")
                    .Append(speedKmh.ToString("000") + ".0,K")
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPVTG", e);
                return null;
            }
        }

        /// <summary>
        /// Writes the builder's text into the caller's one-element buffer and returns that buffer.
        /// A new array is allocated only when the buffer is null or not of length 1.
        /// </summary>
        private string[] _SingleSentenceResult(StringBuilder sb, ref string[] sentence)
        {
            if (sentence == null || sentence.Length != 1)
            {
                sentence = new string[1];
            }
            sentence[0] = sb.ToString();

            return sentence;
        }

        /// <summary>
        /// Builds a GGA sentence from the location and altitude, returning null if either is
        /// missing. Fix quality, satellite count, HDOP and geoid separation are fixed values rather
        /// than GPS data. Altitude is in meters, capped at 99999.9.
        /// </summary>
        private string[] GetGPGGA(ref string[] sentence)
        {
            Coordinate userPosition = CurrentState.Gps.Location; //NOTE: for NMEA, STOP "Location" ordinarily reported by GPS, which is adjusted for GroundRef position offset
            if (userPosition.IsNull)
            {
                return null;
            }

            if (!CurrentState.Gps.Altitude.HasValue)
            {
                return null;
            }

            try
            {
                Coordinate geoPoint = userPosition;
                string time = Time.UtcNow.ToString("HHmmss", CurrentState.DateTimeFormatter);
                this._sb.Length = 0;
                this._sb.Append("$GPGGA,")
                    .Append(time)
                    .Append(",")
                    .Append(geoPoint.ToNMEAString() + ",")
                    .Append("1,04,0.9,")
                    .Append(Precision(CurrentState.Gps.Altitude.Value.InMeters, 5, 1) + ",M,")
                    .Append("0.0,M,")
                    .Append(",")
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPGGA", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a BOD sentence with the current true bearing, its magnetic equivalent at the
        /// current position, then the target and departure codes in that order. It returns null if
        /// the position, bearing or either waypoint is missing.
        /// </summary>
        private string[] GetGPBOD(ref string[] sentence)
        {
            Coordinate userPosition = CurrentState.Gps.Location; //NOTE: for NMEA, STOP "Location" ordinarily reported by GPS, which is adjusted for GroundRef position offset
            Angle? trueBearingNullable = CurrentState.FlightData.CurrentBearing;
            Waypoint to = CurrentState.FlightPlan.CurrentTargetWaypoint;
            Waypoint from = CurrentState.FlightPlan.CurrentDepartureWaypoint;

            if (userPosition.IsNull || this.anyAreNull(trueBearingNullable, to, from))
            {
                return null;
            }

            Coordinate current = userPosition;
            Angle trueBearing = trueBearingNullable.Value;
            Angle magBearing = Utilities.Geo.ConvertTrueToMagnetic(trueBearing, current);

            try
            {
                string fromStr = GetNmeaSafeCode(from);
                string toStr = GetNmeaSafeCode(to);
                this._sb.Length = 0;
                this._sb.Append("$GPBOD,")
                    .Append(Precision(trueBearing.Degrees360D, 3, 1) + ",T,")
                    .Append(Precision(magBearing.Degrees360D, 3, 1) + ",M,")
                    .Append(toStr + ",").Append(fromStr)
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPBOD", e);
                return null;
            }
        }

        /// <summary>
        /// Builds the route as one or more RTE sentences of comma-prefixed waypoint codes, skipping
        /// pseudo waypoints. Each sentence carries the total count, its own number, the c mode
        /// letter and the target waypoint Index minus 2 as the route identifier. It returns null
        /// without a route or target.
        /// </summary>
        private string[] GetGPRTE()
        {
            List<Waypoint> waypoints = CurrentState.FlightPlan.Route.ToList();
            Waypoint to = CurrentState.FlightPlan.CurrentTargetWaypoint;

            if (waypoints == null || to == null || waypoints.Count == 0)
            {
                return null;
            }

            try
            {
                List<string> sets = new List<string>();
                Waypoint last = waypoints[waypoints.Count - 1];
                string set = "";
                foreach (Waypoint waypoint in waypoints)
                {
                    if (waypoint.IsPseudoWaypoint)
                    {
                        continue;
                    }

                    string gp = GetNmeaSafeCode(waypoint);
                    // A new sentence starts once the collected text has reached 58 characters.
                    // With 5-character codes each entry adds 6 characters, so ten codes make 60
                    // and the eleventh begins a second set. Twelve codes give sentences of ten and
                    // two.
                    if (set.Length >= 58)
                    { //only 78 chars available
                        sets.Add(set);
                        set = "," + gp;
                    }
                    else
                    {
                        set = set + "," + gp;
                    }

                    // The last route entry flushes the final set.
                    if (waypoint == last)
                    {
                        sets.Add(set);
                    }
                }

                List<string> list = new List<string>();
                int seg = 0;
                foreach (string point in sets)
                {
                    seg++;
                    this._sb.Length = 0;
                    this._sb.Append("$GPRTE,");
                    this._sb.Append(sets.Count());
                    this._sb.Append(",");
                    this._sb.Append(seg);
                    this._sb.Append(",c,");
                    this._sb.Append((to.Index - 2).ToString());
                    this._sb.Append(point);
                    this._sb.Append("*" + NMEAHelper.GetChecksum(this._sb));

                    list.Add(this._sb.ToString());
                }

                return list.ToArray();
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPRTE", e);
                return null;
            }
        }

        /// <summary>
        /// Builds one WPL sentence per non-pseudo waypoint in route order, each with the position
        /// and then the code. It returns null if anything throws.
        /// </summary>
        private string[] GetGPWPL()
        {
            try
            {
                List<string> list = new List<string>();
                for (int i = 0; i < CurrentState.FlightPlan.Route.Count; i++)
                {
                    Waypoint waypoint = CurrentState.FlightPlan.Route[i];
                    if (waypoint.IsPseudoWaypoint)
                    {
                        continue;
                    }

                    Coordinate geo = waypoint.Location;
                    this._sb.Length = 0;
                    this._sb.Append("$GPWPL,");
                    this._sb.Append(geo.ToNMEAString());
                    this._sb.Append(",");
                    this._sb.Append(GetNmeaSafeCode(waypoint));
                    this._sb.Append("*" + NMEAHelper.GetChecksum(this._sb));

                    list.Add(this._sb.ToString());
                }

                return list.ToArray();
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPWPL", e);
                return null;
            }
        }

        /// <summary>
        /// Returns a short waypoint name for NMEA fields: the UniqueID when it has at most six
        /// characters, otherwise WP plus the Index padded to three digits, e.g. WP007. A null
        /// waypoint gives WP000. Indexes of 1000 or more produce longer codes such as WP1234.
        /// </summary>
        private string GetNmeaSafeCode(Waypoint waypoint)
        {
            if (waypoint == null)
            {
                return "WP000";
            }

            if (waypoint.UniqueID != null && waypoint.UniqueID.Length <= 6)
            {
                return waypoint.UniqueID;
            }

            return "WP" + waypoint.Index.ToString("000");
        }

        /// <summary>
        /// Nullable values passed here are boxed, so one without a value counts as null.
        /// </summary>
        private bool anyAreNull(params object[] objs)
        {
            return objs.Any(o => o == null);
        }

        /// <summary>
        /// Formats a number with fixed digit counts using the invariant culture, capped at the
        /// largest value that fits. For 3 and 1 the format is 000.0 and the cap is 999.9, so 45.26
        /// gives "045.3" and 1234.5 gives "999.9". Only the upper end is capped; negatives keep
        /// their sign.
        /// </summary>
        private static string Precision(double num, int beforeDecimal, int afterDecimal)
        {
            double max = Math.Pow(10, beforeDecimal) - Math.Pow(10, -afterDecimal);
            num = Math.Min(num, max);

            string formatstr = string.Empty;
            if (beforeDecimal > 0)
            {
                formatstr = new string('0', beforeDecimal);
            }

            if (afterDecimal > 0)
            {
                formatstr = formatstr + "." + new string('0', afterDecimal);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:" + formatstr + "}", num);
        }

        #region ISerialDeviceController Members

        /// <summary>
        /// Types sent in Normal mode, in this order on each pass.
        /// </summary>
        public static readonly IEnumerable<NmeaSentenceType> NormalSentenceTypes = new[]
        {
            NmeaSentenceType.GPRMB,
            NmeaSentenceType.GPRMC,
            NmeaSentenceType.GPGGA
        };

        /// <summary>
        /// Types for Extended mode, sent in this order. Because GPRTE comes before GPWPL, the pass
        /// that finishes the route set also sends the first waypoint sentence.
        /// </summary>
        public static readonly IEnumerable<NmeaSentenceType> ExtendedSentenceTypes = new[]
        {
            NmeaSentenceType.GPRMB,
            NmeaSentenceType.GPRMC,
            NmeaSentenceType.PGRMZ,
            NmeaSentenceType.GPGGA,
            NmeaSentenceType.GPGSA,
            NmeaSentenceType.GPGSV,
            NmeaSentenceType.GPGLL,
            NmeaSentenceType.GPBWC,
            NmeaSentenceType.GPVTG,
            NmeaSentenceType.GPXTE,
            NmeaSentenceType.GPBOD,
            NmeaSentenceType.GPRTE,
            NmeaSentenceType.GPWPL,
            NmeaSentenceType.GPAPB,
            NmeaSentenceType.PGRME,
            NmeaSentenceType.PGRMM,
        };

        /// <summary>
        /// Offers one port rule, 9600 baud with no parity, 8 data bits and one stop bit, which a
        /// port matches only if CanHandle agrees.
        /// </summary>
        public IEnumerable<ISerialPortRule> GetRules()
        {
            var rule = new GenericSerialPortRule();
            //baud is set when the port is opened.
            rule.RequiredBaud = 9600;
            rule.RequiredParity = Parity.None;
            rule.RequiredDataBits = 8;
            rule.RequiredStopBits = StopBits.One;
            rule.CanHandle = this.CanHandle;
            return new List<ISerialPortRule>() { rule };
        }

        /// <summary>
        /// Accepts only ports whose sample read no bytes, that is, output-only ports. It rejects
        /// them if a stored setting with exactly the same port name has mode Off. Without a
        /// repository every port is rejected.
        /// </summary>
        private bool CanHandle(SerialPortSample sample)
        {
            if (this._portSettingsRepository == null)
            {
                return false;
            }

            Utilities.CheckArgumentNotNull("sample", sample);
            bool canHandle = false;
            if (sample.Bytes.Length == 0) //sample is NMEA out only.  No data is read on the nmea out port
            {
                canHandle = true;

                var settingsList = this._portSettingsRepository.GetAll();
                foreach (var settings in settingsList)
                {
                    if (settings.PortName == sample.Port.PortName && settings.Mode == NmeaOutputMode.Off)
                    {
                        canHandle = false;
                        break;
                    }
                }
            }

            return canHandle;
        }

        /// <summary>
        /// Adds an assigned port under the list lock and reruns Configure. Configure opens the port
        /// at its stored baud, or closes it if its mode is Off. A null port throws.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            if (serialPort == null)
            {
                throw new Exception("Trying to assign a null serial port");
            }

            Lock.Execute(this._serialPorts, "NmeaOutputCtrl.HandlePort",
            () =>
            {
                Log.Info("NMEAOUT-HandlePort: {0}, {1}", serialPort, serialPort.BaudRate);
                this._serialPorts.Add(serialPort);
                this.Configure();
            }, 300);
        }

        /// <summary>
        /// Removes the first port with exactly this name and clears the Bluetooth property if that
        /// was the port. It reports the release to the mediator when one is set and disposes the
        /// port. An unknown name does nothing.
        /// </summary>
        public void ReleasePort(string reason, string portName)
        {
            Lock.Execute(this._serialPorts, "NmeaOutputCtrl.ReleasePort",
            () =>
            {
                Log.Info("NMEAOUT-ReleasePort: {0}, {1}", portName, reason);
                var portToRelease = this._serialPorts.FirstOrDefault(p => p.PortName == portName);
                if (portToRelease != null)
                {
                    this._serialPorts.Remove(portToRelease);
                    if (portToRelease == this.Bluetooth_RS232)
                    {
                        this.Bluetooth_RS232 = null;
                    }

                    if (this.Mediator != null)
                    {
                        this.Mediator.PortReleased(portToRelease.PortName, this);
                    }

                    portToRelease.Dispose();
                    portToRelease = null;
                }
            }, 300);
        }

        public override string ToString()
        {
            return "NMEA Output Controller";
        }

        /// <summary>
        /// Created once by the configure methods and reused afterwards. ReleasePort clears the
        /// Bluetooth port, so the next setup creates a new one.
        /// </summary>
        public BlueToothNmeaOutSerialPort Bluetooth_RS232 { get; private set; }
        public PropDeviceNmeaOutSerialPort Prop_RS232 { get; private set; }

        /// <summary>
        /// Produces a status report: each port's name and baud, line counts per prefix, the pass
        /// count with its average milliseconds, and the last RMC sentence built. The text is also
        /// written to the log.
        /// </summary>
        public string GetStatusText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Sending to ");
            if (this._serialPorts.Count > 0)
            {
                foreach (ISmartSerialPort port in this._serialPorts)
                {
                    sb.Append(": ");
                    sb.Append(port.PortName);
                    sb.Append("-");
                    sb.Append(port.BaudRate.ToString());
                }

                sb.AppendLine();
                foreach (KeyValuePair<string, int> kvp in this._messageCounter)
                {
                    sb.AppendLine("   " + kvp.Key + "   " + kvp.Value.ToString());
                }
            }
            else
            {
                sb.AppendLine(":  none");
            }

            sb.Append("Total Msg Cycles: " + this._messagePumpLoopCount.ToString());
            if (this._messagePumpLoopCount > 0)
            {
                // This is integer division, so 10 passes totalling 37 ms report 3.
                sb.AppendLine(", Avg Msecs: " + (this._totalMsecsInPump / this._messagePumpLoopCount).ToString());
            }

            if (this._lastRMCout != null && this._lastRMCout.Length > 0)
            {
                sb.AppendLine(this._lastRMCout[0]);
            }

            var text = sb.ToString();
            Log.Info("NMEAOUT-GetStatusText: " + text);
            return text;
        }

        #endregion ISerialDeviceController Members

        public DeviceType DeviceType => DeviceType.Nmea;

        public bool IsDefaultController => true;

        public SerialDeviceControllerMediator Mediator { get; set; }
    }
}
