/*
 * Connects the app to a SkyView device over Wi-Fi. It finds the device's address from the network
 * gateways, sends stream settings and the current flight plan as framed protobuf requests over
 * TCP, and receives protobuf broadcasts over UDP on a background listener thread. The listener
 * stores the newest GPS, attitude and heartbeat messages and buffers raw ADS-B bytes in static
 * fields guarded by s_MessagesLock. ProcessMessages later drains them into the ownship report, the
 * gyro controller and the returned byte array. DynonSerialPort wraps this so that code reading
 * serial ports can start the listener and read ADS-B bytes through ISmartSerialPort.
 */
using Google.Protobuf;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using lorriRo.SerialDevices;
using Oanp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace lorriRo.Adsb.Dynon
{
    public class DynonController
    {
        public const int DynonUdpPort = 8384;
        /// <summary>
        /// Throttles gateway scans: after a scan, EnsureIPAddressFound returns false without
        /// scanning again until this time has passed.
        /// </summary>
        private static Time FindIPFailureTimeout;
        /// <summary>
        /// Holds the save string of the last flight plan that got a Success reply. Together with
        /// LastPushExpiration it suppresses repeat pushes of an unchanged plan.
        /// </summary>
        public static string LastFlightPlanPushed;
        public static Time LastPushExpiration;

        #region Ipaddress

        /// <summary>
        /// Returns true at once when an address is already known, including one set by
        /// SkyViewWiFi_UDPClient from a broadcast sender. Otherwise it scans the network interfaces
        /// at most once every 3 seconds.
        /// </summary>
        public static bool EnsureIPAddressFound()
        {
            if (DynonIpAddress != null)
                return true;

            if (Time.ApplicationTime < FindIPFailureTimeout)
                return false;

            // The deadline is set before scanning, so a scan that finds nothing or throws also
            // makes callers wait 3 seconds.
            FindIPFailureTimeout = Time.ApplicationTime + Time.FromSeconds(3);

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    // The interface's gateway address, not its own address, is what becomes
                    // DynonIpAddress.
                    var addrInfoCollection = nic.GetIPProperties().GatewayAddresses;
                    foreach (var addrInfo in addrInfoCollection)
                    {
                        if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            var addrBytes = addrInfo.Address.GetAddressBytes();
                            if (addrBytes.Length == 4)
                            {
                                var byte0 = addrBytes[0];
                                var byte1 = addrBytes[1];
                                if (byte0 == 10 && byte1 >= 176 && byte1 <= 180)
                                {
                                    DynonIpAddress = addrInfo.Address.ToString();
                                    Log.Info($"FOUND DYNON WIFI: {DynonIpAddress}");
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch(Exception xe)
                {
                    // An error on one interface is logged, and the scan goes on with the next
                    // interface.
                    Log.Error($"Dynon.EnsureIPAddr() - FAILED: {xe}");
                }
            }

            const string strWarn = "Failed to find connected Dynon Device.";
            Log.WarnLimited(strWarn);

            return false;
        }

        /// <summary>
        /// Set when a stream-config push gets any reply. It is cleared when a listener loop exits,
        /// so _EnsureUdpClient configures the device again.
        /// </summary>
        private static bool s_IsConfigured = false;
        public static string DynonIpAddress = null;

        /// <summary>
        /// Asks the device for 5 Hz attitude, 2 Hz GPS and ADS-B output. Any non-null reply counts
        /// as configured, whatever its reply type. Exceptions are swallowed and leave
        /// s_IsConfigured false, so the next _EnsureUdpClient call tries again.
        /// </summary>
        public static void ConfigureDynon()
        {
            if (!EnsureIPAddressFound())
                return;

            try
            {
                var pbStreamConfig = new PB_StreamConfig();
                pbStreamConfig.AdahrsFreqHz = 5;
                pbStreamConfig.GpsFreqHz = 2;
                pbStreamConfig.AdsbOn = 1;

                byte[] configBytes;
                using (MemoryStream ms = new MemoryStream())
                {
                    var codedOutput = new CodedOutputStream(ms);
                    pbStreamConfig.WriteTo(codedOutput);
                    codedOutput.Flush();


                    ms.Position = 0;
                    // ToArray copies the whole stream whatever Position is.
                    configBytes = ms.ToArray();
                }

                var pbTransReq = new PB_Data_TransactionRequest();
                pbTransReq.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeStreamConfigPush;
                pbTransReq.PayloadLength = configBytes.Length;
                byte[] reply_payload;
                var tcpClient = new SkyViewWiFi_TCPClient();
                // Transact returns null on any connection, read or parse error.
                var pbReply = tcpClient.Transact(DynonIpAddress, CONST_TARGET_PORT, pbTransReq, configBytes,
                    out reply_payload);
                if (pbReply != null)
                {
                    s_IsConfigured = true;
                    Log.Info($"Dynon UDP Configured");
                }
                else
                {
                    Log.WarnLimited($"Dynon UDP - FAILED TO CONFIGURE: {pbReply}");
                }

            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// A changed plan is always sent. An unchanged plan is skipped when not forced. When
        /// forced, it is skipped only within 2 s of the last successful push. Example: plan
        /// unchanged, forced, last success 1 s ago, so skipped; 3 s ago, so sent.
        /// </summary>
        public static void PushFlightPlan(bool forced)
        {
            if (!EnsureIPAddressFound())
                return;

            var fp = CurrentState.FlightPlan;
            var saveString = fp.ToSaveString(false);

            var equals = saveString == LastFlightPlanPushed;

            if(!forced && equals)
                return;

            if(equals && Time.ApplicationTime < LastPushExpiration)
                return;

            var pbFlightPlan = new PB_Data_FlightPlan();

            // The route sent to the device starts with an unnamed entry at the aircraft's present
            // position and altitude.
            _AddWP(pbFlightPlan,
                PB_WptType.WptTypePresentPositionLatLon,
                CurrentState.Aircraft.Location,
                CurrentState.Aircraft.Altitude,
                null);

            foreach (var wp in fp.Route)
            {
                // Pseudo waypoints are left out of the pushed route.
                if (!wp.IsPseudoWaypoint)
                    _AddWP(pbFlightPlan, wp);
            }

            byte[] configBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                var codedOutput = new CodedOutputStream(ms);
                pbFlightPlan.WriteTo(codedOutput);
                codedOutput.Flush();

                ms.Position = 0;
                configBytes = ms.ToArray();
            }

            byte[] reply_payload;
            var pbTransReq = new PB_Data_TransactionRequest();
            pbTransReq.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeFlightPlanPush;
            pbTransReq.PayloadLength = configBytes.Length;
            var tcpClient = new SkyViewWiFi_TCPClient();
            var pbReply = tcpClient.Transact(DynonIpAddress, CONST_TARGET_PORT, pbTransReq, configBytes,
                out reply_payload);
            if (pbReply != null)
            {
                if (pbReply.TransactionReplyType == PB_TransactionReplyType.TransactionReplyTypeSuccess)
                {
                    // The plan is recorded only on a Success reply. A rejected or unanswered push
                    // is therefore tried again on the next call, even an unforced one.
                    LastFlightPlanPushed = saveString;
                    LastPushExpiration = Time.ApplicationTime + Time.FromSeconds(2);

                    Log.Info($"Dynon.PushFlightPlan - success: {fp.Route.Count}");
                }
                else
                {
                    Log.Warn($"Dynon.PushFlightPlan() - error response: {pbReply.TransactionReplyType}, {pbReply.PayloadLength}");
                }
            }
            else
            {
                Log.Warn($"Dynon.PushFlightPlan() - NO REPLY");
            }
        }

        /// <summary>
        /// Maps an app waypoint to a device waypoint type and uses its expected altitude and short
        /// name as the identifier.
        /// </summary>
        static void _AddWP(PB_Data_FlightPlan fp, Waypoint wp)
        {
            var wpType = _GetWpType(wp);
            var altitudeFt = wp.ExpectedAltitude;
            _AddWP(fp, wpType, wp.Location, wp.ExpectedAltitude, wp.ObjectShortName);
        }

        /// <summary>
        /// Coordinates are narrowed to float degrees. Elevation is set only for a valid altitude. A
        /// non-null id fills both Name and Ident, and a null id leaves them unset.
        /// </summary>
        static void _AddWP(PB_Data_FlightPlan fp, PB_WptType wpType, Coordinate loc, Altitude alt, string id)
        {
            PB_Data_FplWpt wp = new PB_Data_FplWpt();
            wp.WaypointType = wpType;

            var geoPoint = new PB_Data_GeoPoint();
            geoPoint.Lat = (float)loc.Latitude.Degrees;
            geoPoint.Lon = (float)loc.Longitude.Degrees;
            wp.Geo = geoPoint;

            if (alt.IsValid)
            {
                wp.Elevation = alt.Feet;
            }

            if (id != null)
            {
                wp.Name = id;
                wp.Ident = id;
            }

            fp.Waypoint.Add(wp);
        }

        /// <summary>
        /// Custom and NamedPoint both map to the user type, and every navaid maps to VOR. Any type
        /// not listed falls back to lat/lon.
        /// </summary>
        static PB_WptType _GetWpType(Waypoint wp)
        {
            switch (wp.Type)
            {
                case Waypoint.WaypointType.Airport:
                    return PB_WptType.WptTypeAirport;
                case Waypoint.WaypointType.Custom:
                    return PB_WptType.WptTypeUser;
                case Waypoint.WaypointType.Fix:
                    return PB_WptType.WptTypeFix;
                case Waypoint.WaypointType.Geo:
                    return PB_WptType.WptTypeLatLon;
                case Waypoint.WaypointType.NamedPoint:
                    return PB_WptType.WptTypeUser;
                case Waypoint.WaypointType.Navaid:
                    var dtype = wp.TypeInfo;
                    return PB_WptType.WptTypeVor;
                default:
                    return PB_WptType.WptTypeLatLon;
            }
        }
        #endregion

        /// <summary>
        /// Console-driven run: a forced flight-plan push, then starting the listener, then a 1 Hz
        /// attitude/GPS stream config without the ADS-B flag. Exceptions in these steps are
        /// swallowed, so the run still reaches the console prompt.
        /// </summary>
        public static void DoIt(string[] args)
        {
            try
            {
                PushFlightPlan(true);

                Listen();

                var pbStreamConfig = new PB_StreamConfig();
                pbStreamConfig.AdahrsFreqHz = 1;
                pbStreamConfig.GpsFreqHz = 1;

                byte[] configBytes;
                using (MemoryStream ms = new MemoryStream())
                {
                    var codedOutput = new CodedOutputStream(ms);
                    pbStreamConfig.WriteTo(codedOutput);
                    codedOutput.Flush();

                    ms.Position = 0;
                    configBytes = ms.ToArray();
                }

                var pbTransReq = new PB_Data_TransactionRequest();
                pbTransReq.TransactionRequestType = PB_TransactionRequestType.TransactionRequestTypeStreamConfigPush;
                pbTransReq.PayloadLength = configBytes.Length;
                byte[] reply_payload;
                var tcpClient = new SkyViewWiFi_TCPClient();
                var pbReply = tcpClient.Transact(DynonIpAddress, CONST_TARGET_PORT, pbTransReq, configBytes,
                    out reply_payload);
            }
            catch (Exception)
            {
            }

            // Clearing the registered listener makes the running __Listen loop leave at its next
            // check and close the socket.
            s_ListenThread = null;

            Utilities.ThreadSleep(400);
            Console.WriteLine();
            Console.WriteLine("Done!");
            Console.ReadLine();
        }

        #region Listening

        /// <summary>
        /// TCP port for request/reply transactions; broadcasts arrive on DynonUdpPort instead.
        /// </summary>
        private const int CONST_TARGET_PORT = 64099;
        /// <summary>
        /// Identifies the current listener. A listener loop running on any other thread leaves at
        /// its next check.
        /// </summary>
        private static Thread s_ListenThread = null;

        /// <summary>
        /// Does not stop the thread directly. The loop notices on its next pass, after its current
        /// Receive call returns.
        /// </summary>
        public static void StopListening()
        {
            s_ListenThread = null;
        }

        /// <summary>
        /// Each call replaces s_ListenThread, so any older listener leaves its loop and only the
        /// newest keeps receiving. Errors from starting the thread are ignored.
        /// </summary>
        public static void Listen()
        {
            s_ListenThread = new Thread(_Listen);
            s_ListenThread.Name = "DynonListener";
            try
            {
                s_ListenThread.Start();
            }
            catch
            {

            }
        }


        /// <summary>
        /// True when a single datagram arrives within ListenOnceRaw's wait.
        /// </summary>
        public static bool ListenOnce()
        {
            return ListenOnceRaw() != null;
        }

        static SkyViewWiFi_UDPClient s_UdpClient;

        /// <summary>
        /// Waits up to about 3 s for one datagram on a helper thread and returns its raw bytes, or
        /// null. It shares s_UdpClient with the listener loop, and Receive hands each datagram to
        /// only one caller.
        /// </summary>
        public static byte[] ListenOnceRaw()
        {
            _EnsureUdpClient();

            var endpoint = new System.Net.IPEndPoint(IPAddress.Any, 0);
            byte[] bytes = null;

            bool done = false;
            bool abort = false;

            _listenThread = ThreadHandler.CreateThread("UDPPortListener", () =>
            {
                try
                {
                    // The helper polls up to 41 times, 70 ms apart, which is about 2.9 s in total.
                    for (int i = 40; i >= 0; i--)
                    {
                        Utilities.ThreadSleep(70);

                        s_UdpClient.Receive(ref endpoint, out bytes);
                        if (bytes != null || abort)
                            break;
                    }
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    done = true;
                }
            });

            _listenThread.Start();
            // The caller waits up to 31 × 100 ms for the helper. If the helper is still alive, it
            // sets abort and waits up to 21 × 100 ms more before aborting the thread.
            for (int i = 30; i >= 0; i--)
            {
                Utilities.ThreadSleep(100);
                if (done)
                    break;
            }
            
            try
            {
                if (_listenThread.IsAlive)
                {
                    abort = true;
                    for (int i = 20; i >= 0; i--)
                    {
                        if (done)
                            break;

                        Utilities.ThreadSleep(100);
                    }

                    if (_listenThread.IsAlive)
                    {
                        _listenThread.Abort();
                    }
                }
            }
            catch
            {

            }

            return bytes;
        }

        /// <summary>
        /// Opens the socket on first use, or again after a listener exit has cleared it. It then
        /// configures the device if that hasn't succeeded yet. ConfigureDynon returns without
        /// effect while no address is known, so each call retries until a reply arrives.
        /// </summary>
        private static void _EnsureUdpClient()
        {
            if (s_UdpClient == null)
            {
                s_UdpClient = new SkyViewWiFi_UDPClient();
                s_UdpClient.Listen(DynonUdpPort);
            }

            if (!s_IsConfigured)
                ConfigureDynon();
        }

        private static Thread _listenThread;

        /// <summary>
        /// Counts Receive calls made by the current listener loop and is reset to 0 when a loop
        /// starts. ReadExistingBytes waits for it to become non-zero.
        /// </summary>
        public static int ListenCount { get; private set; } = 0;

        /// <summary>
        /// Thread entry point. It logs whatever escapes __Listen, including errors from its exit
        /// cleanup.
        /// </summary>
        private static void _Listen()
        {
            try
            {
                __Listen();
            }
            catch (Exception xe)
            {
                Log.Warn($"Dynon.Listen() - exception: {xe}");
            }
        }

        /// <summary>
        /// The loop stores the newest GPS, attitude and heartbeat messages and appends raw ADS-B
        /// bytes, all under s_MessagesLock. Each message moves the stale timeout 15 s ahead. On
        /// exit, unless a newer listener has taken over, the socket is closed and configuration is
        /// flagged for redo, so the next listener reopens and reconfigures.
        /// </summary>
        private static void __Listen()
        {
            ListenCount = 0;

            try
            {
                _EnsureUdpClient();

                var endpoint = new System.Net.IPEndPoint(IPAddress.Any, 0);

                // The loop runs only while this thread is still the registered listener. Listen
                // and StopListening change s_ListenThread and so end it.
                while (Thread.CurrentThread.IsAlive && Thread.CurrentThread == s_ListenThread)
                {
                    // Receive returns null when no datagram is ready, so the loop polls about
                    // every 10 ms.
                    var msg = s_UdpClient.Receive(ref endpoint, out var bytes_in);

                    ListenCount++;

                    if (msg != null)
                    {
                        lock (s_MessagesLock)
                        {
                            if (msg.MsgType == PB_BcastMsgType.BcastMsgTypeDataGps)
                                s_LastGpsUpdate = msg.DataGps;
                            else if (msg.MsgType == PB_BcastMsgType.BcastMsgTypeDataAdahrs)
                                s_LastAhrsUpdate = msg.DataAdahrs;
                            else if (msg.MsgType == PB_BcastMsgType.BcastMsgTypeHeartbeat)
                                s_LastHeartbeat = msg.Heartbeat;
                            else if (msg.MsgType == PB_BcastMsgType.BcastMsgTypeDataAdsb)
                            {
                                var bytes = msg.DataAdsb.RawData;
                                // When adding would pass 10000 bytes and more than 2000 are held,
                                // the oldest 2000 are dropped once. Example: 9500 held plus 600
                                // incoming leaves 8100. With 1500 held plus 9000 incoming, nothing
                                // is dropped and the buffer reaches 10500.
                                if (s_AdsbData.Count + bytes.Length > 10000)
                                {
                                    if (s_AdsbData.Count > 2000)
                                    {
                                        s_AdsbData.RemoveRange(0, 2000);
                                        Log.WarnLimited("Dynon-AdsbData-Overflow");
                                    }
                                }

                                s_AdsbData.AddRange(bytes);
                            }

                            // Every parsed message, of any type, extends the 15 s window that
                            // ProcessMessages checks.
                            s_MessageTimeout = Time.ApplicationTime + Time.FromSeconds(15);
                            // DynonSerialPort compares this running total between reads to see
                            // whether new traffic arrived.
                            s_TotalBytesRead += bytes_in.Length;
                        }
                    }

                    Utilities.ThreadSleep(10);

                    if (CurrentState.App.IsShuttingDown)
                        return;
                }

                ListenCount++;
            }
            catch (Exception xe)
            {
                Log.Error($"DynonController._Listen() - exception: {xe}");
            }

            Log.Warn($"DynonController._Listen() - exiting loop...");
            // Cleanup runs only when no newer listener has been registered. A replacement started
            // by Listen keeps the socket and configuration.
            if (s_ListenThread == null || s_ListenThread == Thread.CurrentThread)
            {
                s_UdpClient.Close();
                s_UdpClient = null;
                s_IsConfigured = false;
            }
        }

        #endregion


        /// <summary>
        /// Returns null when no message arrived in the last 15 s or no ADS-B device is active.
        /// Otherwise it applies the newest GPS and attitude message once each, reports a heartbeat,
        /// and returns all buffered ADS-B bytes while emptying the buffer.
        /// </summary>
        public static byte[] ProcessMessages()
        {
            if (Time.ApplicationTime > s_MessageTimeout)
                return null;

            if (AdsbDevice.ActiveInstance == null)
                return null;

            AdsbDevice.ActiveInstance.ConnectedAdsbType = lorriRo.Application.Settings.Wifi.Brand.Dynon_SkyView;

            lock (s_MessagesLock)
            {

                if(s_LastGpsUpdate != null)
                {
                    var msg = s_LastGpsUpdate;
                    s_LastGpsUpdate = null;

                    var loc = Coordinate.FromDegrees(msg.Geo.Lat, msg.Geo.Lon);
                    // Updates the current ownship report in place, then notifies the device.
                    var owncopy = OwnshipReport.Current;
                    owncopy.Location = loc;
                    owncopy.Altitude = Altitude.FromMeters(msg.AltM);
                    owncopy.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "DynonUpdate");
                    // A negative ground speed leaves the previous speed. Otherwise the speed is
                    // rounded to whole knots, so 121.6 becomes 122.
                    if (msg.GndSpdKts >= 0)
                        owncopy.HorizontalVelocityKnots = (ushort)Math.Round(msg.GndSpdKts);
                    // Heading is taken from the ground track.
                    owncopy.Heading = Angle.FromDegrees(msg.GndTrkDegt);

                    AdsbDevice.ActiveInstance.OnOwnshipUpdated();
                }

                if (s_LastAhrsUpdate != null)
                {
                    var msg = s_LastAhrsUpdate;
                    s_LastAhrsUpdate = null;

                    var ctrl = GyroController.Instance;
                    if (ctrl != null)
                    {

                        if (msg.PitchValid)
                            ctrl.Pitch = (int)Math.Round(msg.PitchDeg);

                        // The roll sign is inverted: 12.4° from the device becomes -12.
                        if (msg.RollValid)
                            ctrl.Roll = -(int)Math.Round(msg.RollDeg);

                        ctrl.LastAhrsMessage = Time.ApplicationTime;
                    }
                }

                // The heartbeat is not cleared after use, unlike GPS and attitude. Once one has
                // arrived, every call within the timeout reports a heartbeat.
                if (s_LastHeartbeat != null)
                {
                    AdsbDevice.ActiveInstance.OnHeartbeatReceived();
                }

                if (s_AdsbData.Count > 0)
                {
                    var bytes = s_AdsbData.ToArray();
                    s_AdsbData.Clear();
                    return bytes;
                }
            }

            return null;
        }

        /// <summary>
        /// Raw ADS-B bytes appended by the listener and drained by ProcessMessages; both sides use
        /// s_MessagesLock.
        /// </summary>
        private static List<byte> s_AdsbData = new List<byte>();
        private static object s_MessagesLock = new object();
        private static Time s_MessageTimeout;
        private static PB_Data_GPS s_LastGpsUpdate = null;
        private static PB_Data_ADAHRS s_LastAhrsUpdate = null;
        private static PB_Heartbeat s_LastHeartbeat = null;
        private static int s_TotalBytesRead = 0;

        /// <summary>
        /// Presents the UDP link as an always-open serial port with fixed settings. Writes do
        /// nothing, Open and Close start and stop the listener, and reads return ADS-B bytes.
        /// </summary>
        public class DynonSerialPort : ISmartSerialPort, IDisposable
        {
            public string Name => "Dynon";
            public string Tag { get; set; }

            public bool IsUDP => true;
            public lorriRo.Application.Settings.Wifi.Brand Brand => lorriRo.Application.Settings.Wifi.Brand.Dynon_SkyView;

            public void OnDetectionComplete()
            {
            }


            /// <summary>
            /// Starts from the total at construction, so only traffic after the port is created
            /// counts.
            /// </summary>
            int _lastBytesRead = s_TotalBytesRead;

            public int BaudRate => 28800;
            public int DataBits => 10;
            public bool DtrEnable { set { } }
            public int ErrorCount => 0;
            public bool IsOpen => true;
            public int MaxBaud => 28800;
            public Parity Parity => Parity.Even;
            public string PortName => "Dynon";
            public StopBits StopBits => StopBits.One;

            /// <summary>
            /// Always reports one byte available.
            /// </summary>
            public int BytesToRead()
            {
                return 1;
            }

            public void Close()
            {
                DynonController.StopListening();
            }

            public void Dispose()
            {
            }

            public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
            {
                DynonController.Listen();
            }

            public string ReadExisting()
            {
                return null;
            }

            bool _isListening = false;

            /// <summary>
            /// Starts the listener on first call and waits up to 42 × 120 ms for its first Receive.
            /// With new traffic since the last call, it returns the buffered ADS-B bytes, or zero
            /// bytes matching the traffic size capped at 500 (1200 bytes of traffic with no ADS-B
            /// gives 500 zeros). Without new traffic, it returns null.
            /// </summary>
            public byte[] ReadExistingBytes()
            {
                if (!_isListening)
                {
                    _isListening = true;
                    DynonController.Listen();
                }

                var cnt = 42;
                while (cnt > 0 && DynonController.ListenCount == 0)
                {
                    cnt--;
                    Utilities.ThreadSleep(120);
                }

                var diff = s_TotalBytesRead - _lastBytesRead;
                _lastBytesRead = s_TotalBytesRead;

                if (diff > 0)
                {
                    if (diff > 500)
                        diff = 500;

                    var bytes = DynonController.ProcessMessages();
                    if (bytes == null)
                        bytes = new byte[diff];
                    return bytes;
                }

                return null;
            }

            public string ReadLine()
            {
                return null;
            }

            public void Write(string line)
            {
            }

            public void WriteBytes(byte[] bytes)
            {
            }

            public void WriteLine(string line)
            {
            }

            public void WriteLines(string[] lines)
            {
            }


            /// <summary>
            /// One-shot read through ListenOnceRaw. The callback runs only when a datagram arrived.
            /// </summary>
            public void ListenOnce(string reason, Action<byte[]> callback)
            {
                var raw = ListenOnceRaw();
                if(raw != null)
                    callback(raw);
            }
        }
    }
}
