/*
 * Receives simulator telemetry on UDP port 49002 and feeds it into the app's GPS and gyro
 * singletons. HandlePort starts a listener thread that repeatedly reads from the UDP port and
 * passes the bytes to ProcessData. ProcessData asks the static XPlaneParser to classify and decode
 * the packet, then pushes position or attitude into the app. The parser decides once, from the
 * first fully decoded XGPS packet, whether the sender uses the X-Plane layout or the longer Flight
 * Events one, and keeps that offset and the decoded values in static fields shared by every
 * controller.
 */
using lorriRo.SerialDevices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace lorriRo.Adsb.XPlane
{
    class XPlaneController : ISerialDeviceController
    {
        #region  - Primary Data Structures -

        /// <summary>
        /// Guards ProcessGpsData's read of the parsed position; it is static, so all instances
        /// share it.
        /// </summary>
        static object s_MessagesLock = new object();
        static int s_TotalBytesRead = 0;
     
        public UDPSerialPort udpPort;
        public const int XplaneUdpPortNumber = 49002;

        public bool needStatus = false;
        public Application.ThreadLoop _processingLoop;

        public XPlaneController()
        {
            udpPort = new UDPSerialPort(XplaneUdpPortNumber);
            udpPort.usePacketDelimeter = true;
            udpPort.packetDelimeter = 44;
        }

        #endregion

        /// <summary>
        /// The loop in __Listen runs only while its own thread is the one stored here, so replacing
        /// or clearing this field ends that loop.
        /// </summary>
        Thread s_ListenThread;
        /// <summary>
        /// An instance field despite the prefix, so the sound plays once per controller object.
        /// </summary>
        bool s_HasPlayedSound;
        bool _isInProcessingMethod;

        /// <summary>
        /// All parser state is static, so the detection result, the last decoded values and the
        /// message counts are shared process-wide.
        /// </summary>
        public class XPlaneParser
        {
            #region - ParseOffset - Note: We must detect if we're using MSFS vs X-Plane something -

            internal static byte[] BytesXGPS = new byte[] { 88, 71, 80, 83 }; // XGPS
            internal static byte[] BytesXATT = new byte[] { 88, 65, 84, 84 }; // XATT
            internal static byte[] BytesXTraffic = new byte[] { 88, 84, 82, 65, 70, 70 }; // XTRAFF

            internal static byte[] BytesMsfsXGPSFlightEvents = new byte[] { 88, 71, 80, 83, 70, 108, 105, 103, 104, 116, 32, 69, 118, 101, 110, 116, 115, 44 };   // XGPS Flight Events,

            enum SimAppType { _Unknown, XPlane, MsftFltSim }

            /// <summary>
            /// Number of bytes after the start of the XGPS or XATT marker where the first value
            /// begins; the Flight Events layout adds 12.
            /// </summary>
            const int ParseOffset_Xplane = 6;                   // "XGPS(,)"
            internal static int ParseOffset = ParseOffset_Xplane;

            const int ParseOffset_MsftFS = 6 + 12;              // "XGPS Flight Events,(,)"

            static int GetParseOffset(bool isMsfs) => isMsfs ? ParseOffset_MsftFS : ParseOffset_Xplane;
            static bool s_IsMsfs = false;
            /// <summary>
            /// Stays true until one XGPS packet decodes fully; until then Parse returns 0 for every
            /// packet, attitude packets included.
            /// </summary>
            static bool s_IsAwaitingSimTypeDetection = true;
            static SimAppType s_SimType = SimAppType._Unknown;

            #endregion

            #region - Structs for Parsed data -

            public struct XPlanePosition
            {
                public double lat;
                public double lon;
                public double altitudeM;
                public double heading;
                public double speedMetersPerSec;
            }

            public struct XPlaneAttitude
            {
                public double pitch;
                public double bank;
            }

            public static XPlanePosition xPlanePosition;
            public static XPlaneAttitude xPlaneAttitude;

            #endregion

            public static int gpsMessageCount;
            public static int attMessageCount;

            #region - Parse Methods -

            static bool _DetermineSimAppType(byte[] bytes)
            {
                // Detection needs at least 40 bytes and an XGPS marker, then tries a full parse
                // with the offset that matches whether the Flight Events marker was found; only a
                // successful parse commits the offset and the layout.
                if (bytes.Length < 40)
                    return false;

                var gpsPos = FindLast(bytes, BytesXGPS);

                if (gpsPos < 0)
                    return false;

                var isMsfs = FindLast(bytes, BytesMsfsXGPSFlightEvents) >= 0;
                var parseOffset = GetParseOffset(isMsfs);
                var parseResult = _Parse(parseOffset, bytes);

                if (parseResult <= 0)
                    return false;

                XPlaneController.XPlaneParser.ParseOffset = parseOffset;
                XPlaneController.XPlaneParser.s_IsMsfs = isMsfs;
                XPlaneController.XPlaneParser.s_IsAwaitingSimTypeDetection = false;

                return true;
            }


            public static int Parse(byte[] bytes)
            {
                if (s_IsAwaitingSimTypeDetection)
                {
                    if (!_DetermineSimAppType(bytes))
                        return 0;
                }

                return _Parse(ParseOffset, bytes);
            }

            static double dummy;

            static int _Parse(int parseOffset, byte[] bytes)
            {
                // Packets of 40 bytes or fewer are rejected here, so a 40-byte packet that passes
                // the detection length check still fails detection.
                if (bytes.Length <= 40)
                    return 0;

                var xgpsPos = FindLast(bytes, BytesXGPS);

                // An XGPS packet is read as longitude, latitude, altitude in metres, heading and
                // speed in metres per second, in that order, straight into the static
                // xPlanePosition; a packet that fails partway leaves the earlier fields updated
                // and the failing one at 0 while returning 0.
                if (xgpsPos >= 0)
                {
                    int startPos = xgpsPos + parseOffset;
                    if( FindValue(ref startPos, bytes, out xPlanePosition.lon) &&
                        FindValue(ref startPos, bytes, out xPlanePosition.lat) &&
                        FindValue(ref startPos, bytes, out xPlanePosition.altitudeM) &&
                        FindValue(ref startPos, bytes, out xPlanePosition.heading) &&
                        FindValue(ref startPos, bytes, out xPlanePosition.speedMetersPerSec))
                    {
                        gpsMessageCount++;
                        return 1;
                    }
                }
                else
                {
                    var xattPos = FindLast(bytes, BytesXATT);
                    if (xattPos >= 0)
                    {
                        int startPos = xattPos + parseOffset;
                        // The first XATT value is read into dummy and ignored; pitch and bank
                        // follow.
                        if (FindValue(ref startPos, bytes, out dummy ) &&   // Short
                            FindValue(ref startPos, bytes, out xPlaneAttitude.pitch) &&
                            FindValue(ref startPos, bytes, out xPlaneAttitude.bank))
                        {
                            attMessageCount++;
                            return 2;
                        }
                    }
                    else if (s_IsMsfs)
                    {
                        // Under the Flight Events layout an XTRAFF marker yields 3 without reading
                        // any values; ProcessData ignores 3, but ListenOnce counts it as success.
                        var xtrafPos = FindLast(bytes, BytesXTraffic);

                        if (xtrafPos >= 0)
                        {
                            return 3;
                        }

                    }
                }                

                return 0;
            }

            /// <summary>
            /// Walks both arrays backwards and moves searchPos only on a match, never resetting it
            /// on a mismatch, so the pattern's bytes are found in order but need not be adjacent;
            /// returns the index where the pattern's first byte matched, or -1.
            /// </summary>
            internal static int FindLast(byte[] bytes, byte[] search)
            {

                var searchPos = search.Length - 1;
                for (int x = bytes.Length-1; x >= 0; x--)
                {
                    if (bytes[x] == search[searchPos])
                    {
                        if (searchPos == 0)
                            return x;
                        else
                            searchPos -= 1;
                    }
                }

                return -1;
            }

            internal static bool FindMSFS_FlightEvents(byte[] bytes)
            {
                return FindLast(bytes, BytesMsfsXGPSFlightEvents) >= 0;
            }

            /// <summary>
            /// Reads from startPos up to the next comma, leaving off a ) just before it, and parses
            /// an invariant-culture number; on success startPos moves past the comma, e.g. at
            /// -122.3,47.4, it yields -122.3 and leaves startPos on the 4. A value with no comma
            /// after it fails, and any failure sets startPos to -1 and value to 0.
            /// </summary>
            static bool FindValue(ref int startPos, byte[] bytes, out double value)
            {
                const byte CloseParenChar = 41; // ')'

                if( !FindIndex(bytes, startPos, ',', out int index ) )
                {
                    value = default;
                    return false;
                }


                // NOTE #1: Must handle ")" if that is a terminating char...
                var indx = index > startPos && bytes[index - 1] == CloseParenChar ? index - 1 : index;

                var str = Encoding.UTF8.GetString(bytes, startPos, indx - startPos);
                var success = double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);

                if( success )
                {
                    startPos = index + 1;
                    return true;
                }
                else
                {
                    startPos = -1;
                    return false;
                }
            }
          
            private static bool FindIndex(byte[] bytes, int startPos, char searchChar, out int index)
            {
                var bytesLength = bytes.Length;

                for (int x = startPos; x < bytesLength; x++)
                {
                    // Each byte is compared with the char's code, so only single-byte characters
                    // can be found.
                    if (bytes[x] == searchChar)
                    {
                        index = x;
                        return true;
                    }
                }

                index = -1;
                return false;
            }

            #endregion
        }

        public void StopListening()
        {
            // Does not stop the thread directly; the loop notices at its next check, after the
            // current read returns.
            s_ListenThread = null;
        }

        public void Listen()
        {
            // A new thread is created on each call, and storing it makes any earlier listener exit
            // at its next check; a failure to start is swallowed.
            s_ListenThread = new Thread(_Listen);
            s_ListenThread.Name = "XPlaneListener";

            try
            {
                s_ListenThread.Start();
            }
            catch
            { }
        }

        public int ListenCount { get; private set; }
        public DeviceType DeviceType => DeviceType.Simulator;
        public SerialDeviceControllerMediator Mediator { get; set; }
        public bool IsDefaultController => false;

        private void _Listen()
        {
            try
            {
                __Listen();
            }
            catch( Exception ex)
            {
                Log.Warn("XPlane.Listen() - exception: {0}", ex);
            }
            
        }

        private void __Listen()
        {
            // ListenCount counts loop passes, including reads that return no bytes.
            ListenCount = 0;
            try
            {
                var RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

                while (Thread.CurrentThread.IsAlive && Thread.CurrentThread == s_ListenThread)
                {
                    var bytes = udpPort.ReadExistingBytes();
                    ListenCount++;
                    if (bytes.Length > 0)
                        ProcessData(bytes);
                    
                    if (CurrentState.App.IsShuttingDown)
                        return;
                }
            }
            catch (Exception ex)
            {
                Log.Error("XPlaneController._Listen() - exception: {0}", ex);
            }

            // Reached after a stop, shutdown or exception; the UDP port is closed here.
            Log.Warn("XPlaneController._Listen() - exiting loop...");
            udpPort.Close();
        }

        private int ProcessData(byte[] bytes )
        {
            // Type 1 is a decoded position, 2 an attitude, 3 a traffic marker with nothing decoded
            // and 0 nothing usable; the byte total grows whatever the result.
            var messageType = XPlaneParser.Parse(bytes);

            if (messageType == 1 /*(RMC)Position*/)
            {
                ProcessGpsData();
            }
            else if (messageType == 2 /*Attitude*/)
            {
                ProcessAttitudeData();
            }

            s_TotalBytesRead += bytes.Length;
            return messageType;
        }


        public void ProcessGpsData()
        {
            lock (s_MessagesLock)
            {
                var coordinate = Coordinate.FromDegrees(XPlaneParser.xPlanePosition.lat, XPlaneParser.xPlanePosition.lon);
                var altitude = Altitude.FromMeters(XPlaneParser.xPlanePosition.altitudeM);
                // Metres per second to knots, rounded to whole knots, e.g. 100 m/s × 1.94384 =
                // 194.384 gives 194.
                var speed = Speed.FromKnots(Math.Round(XPlaneParser.xPlanePosition.speedMetersPerSec * 1.94384));
                var heading = Angle.FromDegrees(XPlaneParser.xPlanePosition.heading);

                // The source is always labelled XPLANE, whichever simulator layout was detected.
                lorriRo.GPS.Instance.RegisterUpdate(coordinate, altitude, speed, heading, true, "XPLANE");
                lorriRo.GPS.Instance.SetHorizontalAccuracy(2, "XPLANE");
                lorriRo.GPS.Instance.AdsbPositionActive = true;
            }
        }

        public bool ListenOnce()
        {
            // Waits once and then does a single read; any nonzero parse result, including 3,
            // counts as success.
            Utilities.ThreadSleep(200);
            var bytes = udpPort.ReadExistingBytes();
            if (bytes.Length > 0 && ProcessData(bytes) > 0)
                return true;

            return false;
        }

        public void ProcessAttitudeData()
        {
            var gyro = GyroController.Instance;

            if (gyro != null)
            {
                gyro.Pitch = (int)Math.Round(XPlaneParser.xPlaneAttitude.pitch);
                // Roll takes the opposite sign of bank, e.g. bank 10.6 becomes roll -11; nothing
                // is updated when no gyro instance exists.
                gyro.Roll = -(int)Math.Round(XPlaneParser.xPlaneAttitude.bank);
                gyro.LastAhrsMessage = Time.ApplicationTime;
            }
        }

        public IEnumerable<ISerialPortRule> GetRules()
        {
            return Enumerable.Empty<ISerialPortRule>();
        }

        /// <summary>
        /// The serialPort argument is not used; this controller reads its own UDP port.
        /// </summary>
        public void HandlePort(ISmartSerialPort serialPort)
        {
            Listen();

            if (!s_HasPlayedSound)
            {
                s_HasPlayedSound = true;
                var snd = new Application.Sound("AudioCallouts/NewAlertInfo.wav", 2200);
                snd.Play();
            }
        }

        public void ReleasePort(string reason, string portName)
        {
            Log.Info("Releasing Port: {0}, {1}", portName, reason);

            try
            {
                // Closes, disposes and clears udpPort, then detaches from the mediator; errors are
                // logged rather than thrown, and a second call skips the port step.
                if (udpPort != null)
                {
                    udpPort.Close();
                    udpPort.Dispose();
                    udpPort = null;
                }
                SerialDeviceControllerMediator.Instance.AttachedControllers.Remove(this);
            }
            catch (Exception ex)
            {
                Log.Error("XPlaneController.ReleasePort() - failed: {0}, {1}, {2}", portName, reason, ex);
            }
        }

        public string GetStatusText()
        {
            var sb = new StringBuilder();
            // Counts come from the static parser, so they cover every controller in the process.
            sb.AppendLine("GPS Msg Count: " + XPlaneParser.gpsMessageCount);
            sb.AppendLine("Attitude Msg Count: " + XPlaneParser.attMessageCount);

            return sb.ToString();
        }

        public void OnSystemReadyForData()
        {
            // Not needed, but required by interface.
        }
    }
}
