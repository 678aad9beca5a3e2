/*
 * Finds serial ports that appear on the system and hands each one to a device controller that
 * recognizes its data. A ThreadLoop, started a few seconds after construction, calls
 * CheckForAvailablePorts, which rescans port names and drops vanished claims. It then probes free
 * ports with AutoAssignPorts and tells queued controllers the system is ready. Probing opens each
 * port at every distinct line setting the controllers ask for, waits, samples the bytes, and gives
 * the port to the first matching rule; ports that throw are blacklisted. EarliestTimeToCheckPorts
 * gates each pass and is rescheduled at its end, and the ReOpenComPort fields narrow a pass to
 * retrying one named port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorriRo.Adsb;
using lorriRo.Application;
using lorriRo.Data;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Holds the scan state shared between the timer thread and callers: current, claimed and
    /// blacklisted port names, the init queue and per-port byte samples.
    /// </summary>
    public class SerialDeviceControllerMediator
    {
        /// <summary>
        /// Set by the constructor to the newest instance, so a later construction replaces it for
        /// every static caller.
        /// </summary>
        public static SerialDeviceControllerMediator Instance { get; private set; }

        /// <summary>
        /// Gets OnSystemReadyForData on every pass until the AdsbDevice/AvidyneController check in
        /// CheckForAvailablePorts lets it be cleared.
        /// </summary>
        private ISerialDeviceController _firstControllerToInitialize;
        private IList<ISerialDeviceController> _serialDeviceControllers;
        /// <summary>
        /// The first controller flagged IsDefaultController; it is probed after the others, so it
        /// only sees ports they left.
        /// </summary>
        private ISerialDeviceController _defaultController;
        /// <summary>
        /// Controllers waiting for OnSystemReadyForData; the list object itself is the lock for
        /// this queue, separate from _sync.
        /// </summary>
        private List<ISerialDeviceController> _controllersToInitialize=new List<ISerialDeviceController>();
        /// <summary>
        /// Queues the controller once however often it is called, and sets the next-check time to
        /// zero so the following timer tick runs a pass at once instead of waiting out the current
        /// delay.
        /// </summary>
        public void ReinitializeController(ISerialDeviceController controller)
        {
            Lock.Execute(_controllersToInitialize, "SerialDeviceControllerMediator.ReinitializeController", () =>
            {
                if (!_controllersToInitialize.Contains(controller))
                {
                    _controllersToInitialize.Add(controller);
                }
                SetEarliestTimeToCheckPorts("ReInitCtrlr", Time.Zero);
            }, 300);
        }
        /// <summary>
        /// Controllers that OnPortHandled has given at least one port, without duplicates.
        /// </summary>
        public List<ISerialDeviceController> AttachedControllers = new List<ISerialDeviceController>();
        /// <summary>
        /// Names of ports owned by a controller; they are left out of probing until PortReleased
        /// removes them or they vanish from the system list.
        /// </summary>
        public IList<string> ClaimedPorts;
        public string[] UsbPortNames;
        ThreadLoop _checkPortsTimer;
        object _sync;
        private Dictionary<string, SerialPortSample> _portSamples;
        /// <summary>
        /// Ports whose open or sampling threw; CheckForAvailablePorts leaves them out of later
        /// passes.
        /// </summary>
        public iHashSet<string> BlackListPorts;
        /// <summary>
        /// Application time before which a pass is skipped; zero means run as soon as possible and
        /// also pre-empts a normal probe in AutoAssignPorts.
        /// </summary>
        public Time EarliestTimeToCheckPorts = Time.FromMilliseconds(1);
        public SerialDeviceControllerMediator(ISerialDeviceController firstController, IEnumerable<ISerialDeviceController> controllers)
        {
            Instance = this;

            // ToList copies the sequence, so removing the default controller below does not touch
            // the caller's collection.
            _serialDeviceControllers = controllers.ToList();
            ClaimedPorts = new List<string>();
            _sync = new object();
            _portSamples = new Dictionary<string, SerialPortSample>();
            BlackListPorts = new iHashSet<string>();

            int startOffset = 7;
            // Scanning begins 7 seconds after construction on the timer thread, not in the
            // constructor.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(startOffset), _StartUpdater);

            // separate out default controller
            foreach (var controller in _serialDeviceControllers)
            {
                // The loop breaks right after Remove because continuing to enumerate a list
                // changed inside foreach would throw; only the first default controller is taken
                // out.
                if (controller.IsDefaultController)
                {
                    _defaultController = controller;
                    _serialDeviceControllers.Remove(controller);
                    break;
                }
            }
            _firstControllerToInitialize = firstController;
            // Every non-default controller starts queued, so the first pass calls
            // OnSystemReadyForData on each of them.
            _controllersToInitialize.AddRange(_serialDeviceControllers);
        }

        private void _StartUpdater()
        {
            Log.Info("Starting Timer Loop to CheckForAvailablePorts...");
            _checkPortsTimer = new ThreadLoop("CheckForPorts", CheckForAvailablePorts);
            // Passes still skip until EarliestTimeToCheckPorts is reached, so the real rescan
            // interval comes from the scheduling at the end of CheckForAvailablePorts, not from
            // this delay.
            _checkPortsTimer.MillisecondDelay = 1000;
            _checkPortsTimer.Start();
        }

        /// <summary>
        /// A port to force back into probing, the baud to retry it at, and a countdown of fast
        /// retries; AutoAssignPorts clears the name once the port opens.
        /// </summary>
        public string ReOpenComPortName;
        public int ReOpenComPortBaud;
        public int ReOpenComPortTriesLeft;
        /// <summary>
        /// Drops the claim under _sync so a later pass can probe and assign the port again; names
        /// not claimed are ignored.
        /// </summary>
        public void PortReleased(string portName, ISerialDeviceController controller)
        {
            Lock.Execute(_sync, "SerialDeviceControllerMediator.PortReleased", () =>
            {
                if (ClaimedPorts.Contains(portName))
                {
                    Log.Warn("SDCM.SerialPort.Released!: {0}, {1}",portName, controller);
                    ClaimedPorts.Remove(portName);
                }
            }, 300);
        }

        /// <summary>
        /// Only stores the value; the timer loop compares it with application time at the start of
        /// each pass.
        /// </summary>
        public void SetEarliestTimeToCheckPorts(string reason, Time time)
        {
            Log.Info("SetEarliestTimeToCheckPorts(): {0}, {1}", reason, time);
            EarliestTimeToCheckPorts = time;
        }

        /// <summary>
        /// True while a pass runs; set and tested under _sync so a second thread entering at the
        /// same moment returns without doing anything.
        /// </summary>
        bool _inHere;
        private void CheckForAvailablePorts()
        {
            bool firstController_is_serial_bluetooth = false;

            // Skipped passes reschedule nothing, so the next tick simply tests again.
            if (Time.ApplicationTime < EarliestTimeToCheckPorts || CurrentState.App.IsApplicationInBackground)
            {
                return;
            }

            bool doThis = false;
            Lock.Execute(_sync, "SerialDeviceControllerMediator.CheckForAvailablePorts.Sync", () =>
            {
                if (!_inHere)
                {
                    doThis = true;
                    _inHere = true;
                }
            }, 300);
            // Only the thread that flipped _inHere runs the body; the finally block clears it
            // again even when the scan throws.
            if (doThis)
            {
                try
                {
                    UsbPortNames = SmartSerialPort.GetUsableSerialPortNames().ToArray();
                    // A claimed port missing from the fresh list has been removed from the system,
                    // so its claim is dropped and it is probed again if it returns.
                    var claimedPortsThatWentAway = ClaimedPorts.Except(UsbPortNames).ToList();                   
                    ClaimedPorts = ClaimedPorts.Except(claimedPortsThatWentAway).ToList();

                    // Example: present COM1, COM2, COM3, with COM1 claimed and COM3 blacklisted,
                    // leaves only COM2 to probe.
                    List<string> availablePorts = UsbPortNames.Except(ClaimedPorts).Except(BlackListPorts).ToList();
                    // A port being reopened is added even if claimed or absent from the system
                    // list, as long as fewer than 37 tries are left; the log line only fires while
                    // more than 34 remain.
                    if ((this.ReOpenComPortName != null) && (!availablePorts.Contains(this.ReOpenComPortName)) && ReOpenComPortTriesLeft < 37)
                    {
                        if(ReOpenComPortTriesLeft > 34)
                            Log.Info("Forcing Available Port: {0}, {1}, {2}, {3}, {4}", this.ReOpenComPortName, UsbPortNames.Length, claimedPortsThatWentAway.Count, ClaimedPorts.Count,availablePorts.Count);
                            
                        availablePorts.Add(this.ReOpenComPortName);
                    }


                    if (_firstControllerToInitialize != null)
                    {
                        if(this.ReOpenComPortName != null)
                            Log.Info("SDCM.CheckForAvailPort() - First Controller: {0}, {1}", _firstControllerToInitialize, this.ReOpenComPortName);

                        // Runs each pass, before probing, for as long as the field stays set.
                        _firstControllerToInitialize.OnSystemReadyForData();

                        // The empty branch keeps the first controller for the next pass while no
                        // AdsbDevice is active and the selected Wi-Fi device passes
                        // AvidyneController.IsAvidyne; otherwise it is dropped and the flag marks
                        // this pass.
                        if ((AdsbDevice.ActiveInstance == null) && (AvidyneController.IsAvidyne(CurrentState.Settings.SelectedWifiDevice)))
                        {
                        }
                        else
                        {
                            _firstControllerToInitialize = null;
                            firstController_is_serial_bluetooth = true;
                        }

                        // The default controller is notified alongside the first controller on
                        // each such pass.
                        _defaultController.OnSystemReadyForData();
                    }
                    if (availablePorts.Count() > 0)
                    {
                        AutoAssignAllPorts(availablePorts);
                    }

                    // The queue is copied and cleared under its lock and the calls are made
                    // outside it, so a ReinitializeController during them lands in the next pass
                    // instead of blocking.
                    List<ISerialDeviceController> controllersToInitialize = null;
                    Lock.Execute(_controllersToInitialize, "SerialDeviceControllerMediator.CheckForAvailablePorts", () =>
                       {
                           if (_controllersToInitialize.Count > 0)
                           {
                               controllersToInitialize = new List<ISerialDeviceController>(_controllersToInitialize);
                               _controllersToInitialize.Clear();
                           }
                       }, 300);
                    if (controllersToInitialize != null)
                    {
                        foreach (var controller in controllersToInitialize)
                        {
                            // On the pass that dropped the first controller, queued AdsbController
                            // instances are skipped; the queue was already cleared, so they stay
                            // unnotified unless re-queued.
                            if (!(controller is AdsbController && firstController_is_serial_bluetooth))
                            {
                                controller.OnSystemReadyForData();                            
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // Exceptions are logged and the finally block still reschedules, so one
                    // failing pass does not stop the loop.
                    Log.ErrorLimited("SerialDeviceController.CheckForAvailablePorts() - failed with exception: {0}", x);
                }
                finally
                {
                    // Zero here means something such as ReinitializeController reset the time
                    // during the pass; setting it to now makes the next tick run at once.
                    if (EarliestTimeToCheckPorts.Milliseconds == 0)
                    {
                        SetEarliestTimeToCheckPorts("EmergencyRetry", Time.ApplicationTime);
                    }
                    else
                    {
                        // Fast retry mode: each pass spends one try and waits 2 s; when tries
                        // reach zero the name is cleared, ending the forced reopen.
                        if (ReOpenComPortName != null && ReOpenComPortTriesLeft > 0)
                        {
                            Log.Info("SDCM.CheckForAvailablePorts: ReOpenComport - quick retry: {0}, {1}", this.ReOpenComPortName, this.ReOpenComPortTriesLeft);
                            ReOpenComPortTriesLeft--;
                            if (ReOpenComPortTriesLeft <= 0)
                                ReOpenComPortName = null;
                            SetEarliestTimeToCheckPorts("MoreFastRetries", Time.ApplicationTime + Time.FromSeconds(2));
                        }
                        else
                        {
                            // Normal wait is 40 s. When AvidyneController.IsAvidyne is true it is
                            // 7 s during the first 180 s of application time and 30 s after; e.g.
                            // a pass at 100 s schedules the next for 107 s, one at 200 s for 230
                            // s.
                            int offset = 40;
                            if (AvidyneController.IsAvidyne(CurrentState.Settings.SelectedWifiDevice))
                                offset = Time.ApplicationTime.Milliseconds < (180 * 1000)? 7: 30;
                            SetEarliestTimeToCheckPorts("OutOfRetries", Time.ApplicationTime + Time.FromSeconds(offset));
                        }
                    }
                    // Cleared only after rescheduling, so no other pass starts while this
                    // bookkeeping is unfinished.
                    _inHere = false;
                }
            }


        }

        /// <summary>
        /// Acts only when the OS major version is 5; install failures are logged, not thrown.
        /// </summary>
        public static void InstallProlificDriver()
        {
            if (Environment.OSVersion.Version.Major == 5) // WinCE_5.0
            {
                try
                {
                    Platform.Instance.InstallSilent(Constants.AppDir + "PL2303_WinCE50_ARM_v1009.CAB");
                }
                catch (Exception x)
                {
                    Log.Exceptions.Log("InstallSilent", x);
                }
            }
        }

        /// <summary>
        /// Probes with the ordinary controllers first, then passes the same list to the default
        /// controller, so it only sees ports that were not claimed or blacklisted; ports that
        /// matched nothing were closed and can be reopened for it.
        /// </summary>
        private void AutoAssignAllPorts(List<string> availablePorts)
        {
            var smartPorts = availablePorts.Select(portName => new SmartSerialPort(portName)).ToList();

            AutoAssignPorts(_serialDeviceControllers, smartPorts);
            if (_defaultController != null)
            {
                List<ISerialDeviceController> lc = new List<ISerialDeviceController>();
                lc.Add(_defaultController);
                AutoAssignPorts(lc, smartPorts);
            }
        }

        /// <summary>
        /// Probing runs one round per distinct line setting: open every remaining port at that
        /// setting, wait a second, sample, then assign or close. E.g. rules at 9600 and 115200 baud
        /// mean an unclaimed port is tried at 9600 first and, if no rule matches, reopened at
        /// 115200.
        /// </summary>
        private void AutoAssignPorts(IList<ISerialDeviceController> controllers, List<SmartSerialPort> smartPorts)
        {
            Log.Info("SDCM.AutoAssignPorts() - called: {0}", smartPorts.Count);

            // build a list of genericized serial port rules
            var requiredSettings = controllers.SelectMany(c =>  c.GetRules())
                                                    .Select(r => new GenericSerialPortRule(r.RequiredBaud, r.RequiredDataBits, r.RequiredParity, r.RequiredStopBits)).Distinct().ToList();

            bool reOpenComPort = this.ReOpenComPortName != null;
            foreach (var gsr in requiredSettings)
            {
                // In reopen mode only settings whose baud equals ReOpenComPortBaud are tried.
                if(!reOpenComPort || gsr.RequiredBaud == ReOpenComPortBaud)
                {
                    //open a port with the first setting
                    if (smartPorts.Count > 0)
                    {
                        // Iterates a copy because failed ports are removed from smartPorts inside
                        // the loop.
                        foreach (SmartSerialPort port in new List<SmartSerialPort>(smartPorts))
                        {
                            // A zero next-check time, as ReinitializeController sets, stops a
                            // normal probe at once; the finally block in CheckForAvailablePorts
                            // then schedules an immediate pass.
                            if (!reOpenComPort && EarliestTimeToCheckPorts.Milliseconds == 0)
                            {
                                Log.Warn("SDCM.AutoAssignPorts() - pre-empted: {0}", ReOpenComPortName);
                                return;
                            }

                            // In reopen mode every other port is left untouched for this call.
                            if (reOpenComPort && (port.PortName != this.ReOpenComPortName))
                                continue;
                            try
                            {
                                if (this.ReOpenComPortName == port.PortName)
                                {
                                    Log.Info("SDCM.AutoAssignPorts() - ReOpening Com Port!!!!!!!: {0}, {1}bps", port.PortName, this.ReOpenComPortBaud);
                                }
                                port.Open(gsr.RequiredBaud, gsr.RequiredParity, gsr.RequiredDataBits, gsr.RequiredStopBits);
                                // Opening the target clears the name, but the local reOpenComPort
                                // flag keeps this call in reopen mode to its end.
                                if (port.IsOpen)
                                    ReOpenComPortName = null;
                            }
                            catch (Exception x)
                            {
                                Log.Exceptions.Log("CheckForAvailablePorts:Open", x);
                                // A port that cannot be opened is blacklisted and dropped from
                                // later settings in this call and from later passes.
                                BlackListPorts.Add(port.PortName);
                                smartPorts.Remove(port);
                            }
                        }
                    }

                    //allow time for the port to respond
                    if (smartPorts.Count > 0)
                        Utilities.ThreadSleep(1000);

                    //check samples against all controller rules
                    if (smartPorts.Count > 0)
                    {
                        // Ports that failed to open are already gone from the list; those not open
                        // are skipped.
                        foreach (SmartSerialPort port in new List<SmartSerialPort>(smartPorts))
                        {
                            if (port.IsOpen)
                            {
                                bool handled = false;

                                try
                                {
                                    var sample = GetSample(port);
                                    foreach (var controller in controllers)
                                    {
                                        foreach (ISerialPortRule rule in controller.GetRules())
                                        {                                            
                                            // Controllers and their rules are checked in order and
                                            // the first match wins; the two breaks end both loops
                                            // so a port goes to one controller only.
                                            if (rule.CanHandle(sample))
                                            {
                                                handled = true;
                                                OnPortHandled(port, controller);
                                                smartPorts.Remove(port);
                                                break;
                                            }
                                        }
                                        if (handled == true)
                                        {
                                            break;
                                        }
                                    }
                                    // port wasn't handleable, just close it
                                    if (!handled)
                                    {
                                        // Closed but left in smartPorts so the next setting, or
                                        // the default controller, can try it.
                                        port.Close();
                                    }
                                }
                                catch (Exception x)
                                {
                                    Log.Exceptions.Log("CheckForAvailablePorts.GetSample", x);
                                    // A sampling failure blacklists the port just like an open
                                    // failure.
                                    BlackListPorts.Add(port.PortName);
                                    smartPorts.Remove(port);
                                }
                            }
                        }
                    }
                }//if notopening or reopening && rule matches baud
                
            }
        }

        /// <summary>
        /// Records the claim before HandlePort so later scans skip the port, then lets the port
        /// finish its detection step; a null port is only logged.
        /// </summary>
        public void OnPortHandled(ISmartSerialPort port, ISerialDeviceController controller)
        {
            if (port == null)
            {
                Log.ErrorLimited("SerialDeviceContrl.OnPortHandled() - with NULL Port: {0}",controller);
                return;
            }

            Log.Info("SerialDev.OnPortHandled: {0}, {1}, {2}", port.PortName, port.BaudRate, controller);
            ClaimedPorts.Add(port.PortName);
            if (!AttachedControllers.Contains(controller))
            {
                AttachedControllers.Add(controller);
            }
            controller.HandlePort(port);
            port.OnDetectionComplete();
        }

        /// <summary>
        /// Samples accumulate per port name across calls, so bytes read at an earlier setting or
        /// pass stay in front of new ones, up to the cap in SerialPortSample.Concat.
        /// </summary>
        private SerialPortSample GetSample(ISmartSerialPort port)
        {

            byte[] bytes;
            if (_portSamples.ContainsKey(port.PortName))
            {
                bytes = _portSamples[port.PortName].Concat(port.ReadExistingBytes());
            }
            else
            {
                bytes = port.ReadExistingBytes();
            }
            var sample = new SerialPortSample(bytes, port);
            _portSamples[port.PortName] = sample;
            return sample;
        }
    }

    /// <summary>
    /// Bytes read from one port, plus a lazily decoded ASCII form for rules to match against.
    /// </summary>
    public class SerialPortSample
    {
        private const int MAX_SAMPLE_LENGTH = 5000;
        private string _text;
        public string Text
        {
            get
            {
                // Decoded once and cached; Bytes has a private setter that only the constructor
                // uses, so the cache stays valid.
                if (_text == null)
                {
                    _text = System.Text.Encoding.ASCII.GetString(this.Bytes,0,this.Bytes.Length);
                }
                return _text;
            }
        }

        public ISmartSerialPort Port { get; private set; }
        public byte[] Bytes { get; private set; }

        public SerialPortSample(byte[] bytes, ISmartSerialPort port)
        {
            Bytes = bytes;
            Port = port;
        }

        /// <summary>
        /// Returns stored bytes followed by new ones, keeping only the newest 5000; the sample
        /// itself is unchanged. E.g. 4000 stored plus 1500 new is 5500, so startIndex is 500 and
        /// bytes 500 to 5499 are returned; 100 plus 50 gives startIndex 0 and all 150 bytes.
        /// </summary>
        public byte[] Concat(IList<byte> bytes)
        {
            var destSize = this.Bytes.Length + bytes.Count;
            if (destSize > MAX_SAMPLE_LENGTH)
            {
                destSize = MAX_SAMPLE_LENGTH;
            }

            var startIndex = this.Bytes.Length + bytes.Count - MAX_SAMPLE_LENGTH;
            if (startIndex < 0)
            {
                startIndex = 0;
            }

            var list = this.Bytes.ToList();
            list.AddRange(bytes);

            return list.GetRange(startIndex, destSize).ToArray();
        }
    }
}
