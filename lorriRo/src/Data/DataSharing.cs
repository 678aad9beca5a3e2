/*
 * Shares the active flight plan with other devices on the local network as UDP broadcasts and
 * accepts plans that other devices broadcast. Outgoing plans go from ShareFlightPlan, which
 * throttles calls, to _ShareFlightPlan, which builds the packet, broadcasts it and queues a
 * periodic reshare. A background listener thread keeps only the newest received packet and
 * schedules _ProcessNextUpdate two seconds later. That method parses the packet, drops duplicates
 * and plans from unwanted devices, prompts the user when needed and loads the plan into the
 * current one. HolePuncher guesses a router address from the local IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lorriRo.Adsb;
using lorriRo.Adsb.Dynon;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.Licensing;
using lorriRo.SerialDevices;

namespace lorriRo.Data
{
    public class DataSharing
    {
        /// <summary>
        /// Written into every outgoing packet and used as the lowest format accepted on receive;
        /// the parser reads exactly four characters for it, so it must stay a four-digit number.
        /// </summary>
        public const int FixedSharingFormatVersion_V12 = 1004;
    
        /// <summary>
        /// Created in EnsureInitialized on PortNumber and read by the listener thread; closed and
        /// recreated when the listener restarts after repeated errors.
        /// </summary>
        private UdpClient _udpClient;
        private IPEndPoint _hostListenPoint;
        private Thread _listenThread;
        /// <summary>
        /// CRC of the local device ID, sent right after the format version so receivers can tell
        /// which device sent a plan.
        /// </summary>
        private string _localDeviceIdCRC;
        /// <summary>
        /// Both prefixes and all three delimiters are exactly three characters, because the parser
        /// skips them with fixed offsets of 3.
        /// </summary>
        const string UserInitiatedPrefix = "|!|";
        const string NotUserInitiatedPrefix = "|-|";
        const string Delimiter1 = "~1|";
        const string Delimiter2 = "~2|";
        const string Delimiter3 = "~3|";

        /// <summary>
        /// While ApplicationTime is below this, ShareFlightPlan ignores new requests;
        /// _ShareFlightPlan resets it to Zero once the queued share runs.
        /// </summary>
        Time _expireFlightPlanSharedQueue;
        /// <summary>
        /// True while a timed reshare is scheduled, so at most one reshare chain is pending at a
        /// time.
        /// </summary>
        private bool _isReshareQueued;
        bool _notifyUserOfException;

        /// <summary>
        /// Counts listener restarts after error bursts; at most three restarts are made.
        /// </summary>
        int _recoveryCount;

        public bool IsInitialized { get; private set; }

        public void EnsureInitialized()
        {
            // IsInitialized is set true even if the socket setup throws, so later calls don't
            // retry; _udpClient then stays null and the listener loop exits on its null check.
            if (!IsInitialized)
            {
                try
                {
                    _hostListenPoint = new IPEndPoint(IPAddress.Any, PortNumber);
                    _udpClient = new UdpClient(PortNumber);
                    
                    var localDevice = DeviceInfo.GetLocalDeviceID();
                    _localDeviceIdCRC = JsonObject.GetCRC(localDevice, "DeviceID.CRC");
                }
                catch (Exception e)
                {
                    Log.Error("DataSharing.EnsureInitialize() - failed: {0}", e);
                }

                IsInitialized = true;
            }
        }

        public int PortNumber = 42006;
        public static DataSharing Instance = new DataSharing();

        private static bool shareMessageShown = false;

        public void ShareFlightPlan(FlightPlan fp, bool isUserInitiated)
        {
            if (Time.ApplicationTime < _expireFlightPlanSharedQueue)
            {
                return; // A Queued up request is still pending - just ignore this call to keep from overloading the device.
            }

            if (fp != CurrentState.FlightPlan)
            {
                return;
            }

            _expireFlightPlanSharedQueue = Time.ApplicationTime + Time.FromSeconds(1);
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                _ShareFlightPlan(fp, isUserInitiated, false);
            });
        }

        private void _AutoShareFlightPlan(FlightPlan fp, bool isUserInitiated)
        {
            // Clears the flag first so the _ShareFlightPlan call below can queue the next reshare,
            // which keeps the cycle going only while sharing stays on.
            _isReshareQueued = false;

            if (FlightPlan.IsSharingToOtherDevicesNow)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    _ShareFlightPlan(fp, isUserInitiated, true);
                });
            }
        }

        private void _ShareFlightPlan(FlightPlan fp, bool isUserInitiated, bool isTimedEvent)
        {
            var activeAdsb = AdsbDevice.ActiveInstance;
            if (activeAdsb != null)
            {
                // A Dynon SkyView connection also gets the plan on its own thread; a timed reshare
                // passes forced as false, a direct share passes true.
                if (activeAdsb.ConnectedAdsbType == Wifi.Brand.Dynon_SkyView)
                {
                    var forced = !isTimedEvent;
                    var t = new Thread(() =>
                    {
                        DynonController.PushFlightPlan(forced);
                    });
                    t.Start();
                }
            }

            // For two seconds after sending, the listener drops incoming plans.
            FlightPlan.EarliestTimeToAcceptSharedPlan = Time.ApplicationTime + Time.FromSeconds(2);

            if (!_isReshareQueued && FlightPlan.IsSharingToOtherDevicesNow)
            {
                // Periodically reshare the plan to allow late syncing devices to get it.
                _isReshareQueued = true;
                // Reshare delay is 7 seconds in remote 3D HUD mode and 60 seconds otherwise.
                var delaySeconds = Constants.IsRemote3dHudMode ? 7 : 60;
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(delaySeconds), () =>
                {
                    _AutoShareFlightPlan(fp, isUserInitiated);
                });
            }

            _expireFlightPlanSharedQueue = Time.Zero; // Clear out the queue - allow next update.

            // A delayed reshare may hold a plan object that is no longer current; the current plan
            // is sent in its place.
            if (fp != CurrentState.FlightPlan)
            {
                fp = CurrentState.FlightPlan; // Make sure we use the right one...
            }

            try
            {
                var fpName = fp.Name;
                if (fp.IsIFR) fpName += "~IFR"; // Encode IFR status into the Name string

                var fpSS = fp.ToSaveString(false);
                EnsureInitialized();

                var prefix = isUserInitiated ? UserInitiatedPrefix : NotUserInitiatedPrefix;
                var platesString = fp.GetPlatesData(false);

                // Packet layout is prefix, four-digit format version, device CRC, then "~1|" name,
                // "~2|" save string, "~3|" plates data. ASCII encoding turns any non-ASCII
                // character into '?'.
                var bytes = Encoding.ASCII.GetBytes(prefix + FixedSharingFormatVersion_V12 + _localDeviceIdCRC + Delimiter1 + fpName + Delimiter2 + fpSS + Delimiter3 + platesString);

                // The share message is shown only once per process, because the flag is static.
                if (!shareMessageShown)
                {
                    CurrentState.App.MessageControl.AddMessage(3.0, "Share: " + fpSS);
                    shareMessageShown = true;
                }

                if (isUserInitiated)
                {
                    Log.Info("ShareFlightPlan(): {0}, {1}, {2}, Len={3}", fpName, PortNumber, fpSS, bytes.Length);
                }

                UDPSerialPort.BroadcastUdpMessage(bytes, PortNumber, "Share Flight Plan", true);
            }
            catch (Exception e) // Handles UdpClient is not initialized
            {
                Log.Error("ShareFlightPlan() - exception: {0}", e);

                // The failure dialog is shown once per instance; later failures are only logged.
                if (!_notifyUserOfException)
                {
                    _notifyUserOfException = true;
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        iMessageBox.ShowModal(null, "An attempt to share your Flight Plan with other local devices failed communications.  If this persists, you might want to restart iFly to try sharing it again.", "Share Flight Plan - Failed Attempt", iMessageBox.Buttons.OK);
                    });
                }
            }
        }

        public void ListenForFlightPlan()
        {
            // Only one listener thread runs; the error-recovery path clears _listenThread so a
            // restart can pass this check.
            if (_listenThread != null)
            {
                return;
            }
            
            EnsureInitialized();

            _listenThread = ThreadHandler.CreateThread("UDPPortListener", () =>
                {
                    int errors = 0;
                    Time lastError = Time.Zero;

                    var threadActive = true;

                    while (threadActive)
                    {
                        if (_udpClient == null)
                        {
                            break;
                        }
                        try
                        {
                            // Polls every 100 ms and ignores the socket until the map has rendered
                            // at least twice.
                            Utilities.ThreadSleep(100);

                            if (AviationMap.Instance.RenderGisMapCount < 2)
                            {
                                continue;
                            }

                            // Receive blocks until a datagram arrives; the packet is still read
                            // when the checks below drop it, so it doesn't stay queued.
                            var bytes = _udpClient.Receive(ref _hostListenPoint);
                            
                            if (FlightPlan.IsAcceptingSharedPlansPaused)
                            {
                                continue;
                            }

                            if (FlightPlan.IsSharingToOtherDevicesNow)
                            {
                                continue;
                            }

                            if (Time.ApplicationTime < FlightPlan.EarliestTimeToAcceptSharedPlan)
                            {
                                continue;
                            }

                            // Only the newest packet is kept. The first packet schedules one
                            // _ProcessNextUpdate two seconds out, and later packets in that window
                            // overwrite _planBytes, so only the last one is processed.
                            lock (this)
                            {
                                _planBytes = bytes;
                                if (!_isNextUpdateQueued)
                                {
                                    _isNextUpdateQueued = true;
                                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _ProcessNextUpdate);
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            // The error count restarts from zero when more than 40000 ms passed
                            // since the previous error, so only bursts reach the threshold. Each
                            // error also pauses the thread for 12 seconds.
                            var timeSinceLastErr = Time.ApplicationTime - lastError;
                            lastError = Time.ApplicationTime;
                            if (timeSinceLastErr.Milliseconds > 40000)
                            {
                                errors = 0;
                            }

                            errors++;
                            Log.WarnLimited("ListenFor Remote Flight Plan() - exception: {0}, {1}", errors, e);

                            Utilities.ThreadSleep(12000); // Wait 12 seconds on error

                            // After five errors in a burst, up to three restarts are made. Each
                            // one schedules ListenForFlightPlan one second later, clears the
                            // thread guard, forces a new socket and ends this loop. After the
                            // third restart, errors are only logged.
                            if (errors >= 5)
                            {
                                if (_recoveryCount < 3)
                                {
                                    _recoveryCount++;
                                    Log.Warn("Restarting Thread for ListenFor Remote Flight Plan()...");
                                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), ListenForFlightPlan); // Restart after thread closes
                                    _listenThread = null;
                                    threadActive = false;
                                    IsInitialized = false; // Causes reinitialize in listen for flight plan (next time through)
                                    _udpClient.Close();
                                }
                            }
                        }
                    }
                }
            );

            _listenThread.IsBackground = true;
            _listenThread.Priority = ThreadPriority.BelowNormal;
            _listenThread.Start();
        }

        /// <summary>
        /// Set by the listener when it schedules processing and cleared by _ProcessNextUpdate under
        /// the same lock, so a packet that arrives during processing schedules a new pass.
        /// </summary>
        private bool _isNextUpdateQueued;
        private byte[] _planBytes;
        /// <summary>
        /// The _last_ fields and Last_PlanText hold the local and remote plan and plates from the
        /// last processed packet; an identical repeat is ignored.
        /// </summary>
        private string _last_fpSS;
        private string _last_fpPD;

        public static string Last_PlanText;

        private string _last_PlateText;
        /// <summary>
        /// The _lastSent fields remember the last prompted plan, plates and device, with an expiry,
        /// to avoid prompting twice for the same plan.
        /// </summary>
        private Time _lastSentExpireTime;
        private string _lastSentDevice;
        private string _lastSentPlan;
        private string _lastSentPlates;

        private void _ProcessNextUpdate()
        {
            byte[] bytes = null;
            // Takes the buffered packet and clears the queued flag together so no packet is lost
            // between the two.
            lock (this)
            {
                bytes = _planBytes;
                _isNextUpdateQueued = false;
            }

            try
            {
                var myFP = CurrentState.FlightPlan;

                var planText = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
                var i1 = planText.IndexOf(Delimiter1);
                var i2 = planText.IndexOf(Delimiter2);
                var i3 = planText.IndexOf(Delimiter3);

                // Packets without "~2|" are ignored. For "|-|1004A1B2~1|Trip~IFR~2|...", the
                // version is "1004" from offset 3, i1 is 11, sourceDevice is "A1B2" and the name
                // is "Trip~IFR".
                if (i2 > 0)
                {
                    var fpFormat = int.Parse(planText.Substring(3, 4));
                    // Accepts formats from 1004 up to the local plan's own FormatVersion; newer
                    // senders are rejected.
                    if (fpFormat < FixedSharingFormatVersion_V12 || fpFormat > myFP.FormatVersion)
                    {
                        Log.Warn("ListenForFlightPlan() - reject incompatible format: {0} != {1}", myFP.FormatVersion, fpFormat);
                        return; // This is an incompatible format... SORRY!
                    }

                    var sourceDevice = planText.Substring(7, i1 - 7);
                    var planName = planText.Substring(i1+3, i2 - i1 - 3);

                    var isIFR = false;
                    // A trailing "~IFR" sets the IFR flag and is removed, so "Trip~IFR" becomes
                    // "Trip"; a name of just "~IFR" is kept as is.
                    if (planName.EndsWith("~IFR") && planName.Length > 4)
                    {
                        isIFR = true;
                        planName = planName.Substring(0, planName.Length - 4);
                    }

                    var planText2 = planText.Substring(i2 + 3, i3 - i2 - 3);
                    var platesString = planText.Substring(i3 + 3);

                    if (FlightPlan.IsRejectingSharedPlan(sourceDevice))
                    {
                        return; // Ignore plans from banned devices...
                    }

                    var myDepDestText = myFP.ToSaveString(false);
                    var myPlates = myFP.GetPlatesData(false);

                    // For a device whose changes are accepted, a plan identical to the current one
                    // in name, route, plates and IFR flag is dropped.
                    if (FlightPlan.IsAcceptingSharedPlanChanges(sourceDevice))
                    {
                        // Accept changes from this device only if it's different from what we already have:
                        if (planName == myFP.Name && planText2 == myDepDestText && platesString == myPlates && isIFR == myFP.IsIFR)
                        {
                            return; // We already have this plan...
                        }
                    }

                    if (planText2 == Last_PlanText && myDepDestText == _last_fpSS && platesString == _last_PlateText && myPlates == _last_fpPD)
                    {
                        return; // Our "Last" version from another device is current and we have it!  Ignore it...
                    }

                    _last_fpSS = myDepDestText;
                    _last_fpPD = myPlates;
                    Last_PlanText = planText2;
                    _last_PlateText = platesString;

                    // Accept remote messages only from the right sourceDevice!
                    var isFromSameSource = sourceDevice == FlightPlan.SharedFlightPlanSourceDevice;
                    // A plan from the device already set as the shared source is applied without a
                    // prompt. Any other device is rejected once a source is set; with no source
                    // set, the user is prompted.
                    var prompt = !isFromSameSource;
                    if (!isFromSameSource)
                    {
                        if (FlightPlan.SharedFlightPlanSourceDevice != null)
                        {
                            Log.Info("Auto-Reject Remote Flight Plan Update from another device: {0} != {1}", sourceDevice, FlightPlan.SharedFlightPlanSourceDevice);
                            return; // Ignore plans from unwanted devices
                        }
                    }

                    var result = isFromSameSource ? iDialogResult.OK : iDialogResult.Cancel;
                    if (prompt)
                    {
                        // Don't prompt again for the same plan we just handled...
                        if (planText2 == _lastSentPlan && platesString == _lastSentPlates && sourceDevice == _lastSentDevice && Time.ApplicationTime < _lastSentExpireTime)
                        {
                            _lastSentExpireTime = Time.ApplicationTime + Time.FromMinutes(5);
                            return;
                        }
                        result = UI.Instance.PromptUserToAcceptFlightPlan(planName, planText2, sourceDevice);
                    }

                    // Any plan that gets this far, whether accepted, prompted or declined, is
                    // remembered for three minutes.
                    _lastSentExpireTime = Time.ApplicationTime + Time.FromMinutes(3);
                    _lastSentDevice = sourceDevice;
                    _lastSentPlan = planText2;
                    _lastSentPlates = platesString;

                    if (result == iDialogResult.OK)
                    {
                        // Accept the flight plan...
                        FlightPlan.IsAutoUpdatingToSharedFlightPlanInProgress = true;
                        // The auto-update flag is reset in finally, so it is cleared even if
                        // loading or saving the plan throws.
                        try
                        {
                            myFP.ClearFlightPlan();
                            myFP.ProcessInstructionString(planName, planText2, platesString, true, false);
                            myFP.IsIFR = isIFR; // Snag that!

                            myFP.SaveActive();

                            Log.Info("Remote Flight Plan Update: {0}, {1}, {2}", planText2.Length, myFP.Route.Count, FlightPlan.SharedFlightPlanSourceDevice);
                        }
                        finally
                        {
                            FlightPlan.IsAutoUpdatingToSharedFlightPlanInProgress = false;
                        }

                        // The form is opened when the user just accepted a prompt or the form is
                        // already open, except in 3D HUD mode; otherwise a short message is shown.
                        if ((prompt || UI.Instance.IsFlightPlanFormShown) && !Constants.Is3dHudMode)
                        {
                            // Open Flight Plan Form if it's currently open or if the user accepted the plan...
                            UI.Instance.ShowFlightPlanForm(false);
                        }
                        else
                        {
                            CurrentState.App.MessageControl.AddMessage(4.0, "Remote Flight Plan Updated");
                        }
                    }
                    else
                    {
                        // DON'T Accept the flight plan...
                        FlightPlan.RejectPlansFromDevice(sourceDevice);
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited("DataSharing._ProcessNextUpdate() - failed: {0}, {1}", _planBytes, e);
            }
        }
    }

    public static class HolePuncher
    {
        private static List<int> s_HolePunchPorts = new List<int>();


        private static IPAddress _routerAddress;

        /// <summary>
        /// Returns the first IPv4 address of this host's DNS entry, or null when it has none.
        /// </summary>
        private static IPAddress GetLocalIPAddress()
        {
            var host = Dns.GetHostName();
            var hostEntry = Dns.GetHostEntry(host);
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }

            Log.Warn("PunchHole - failed to get Local IPAddress: {0}, {1}", host, hostEntry.AddressList.Length);
            return null;
        }

        private static IPAddress GuessRouterIpAddress()
        {
            var ip = GetLocalIPAddress();
            if (ip != null)
            {
                var ipBytes = ip.GetAddressBytes();
                if (ipBytes.Length == 4 && ipBytes[3] != 1)
                {
                    ipBytes[3] = 1;
                    return new IPAddress(ipBytes);
                }

                Log.Warn("PunchHole - failed to Guess Router IPAddress: {0}", ipBytes.Length);
            }

            return null;
        }

        public static void PunchHole(int port)
        {
        }

    }
}
