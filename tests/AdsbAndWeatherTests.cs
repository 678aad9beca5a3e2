/*
 * These tests drive the receiver, transceiver, weather, NOTAM and NMEA code through the public
 * and, where needed, the non-public members they call. Byte-level helpers build GDL 90 messages,
 * FIS-B uplink messages and DLAC text. They pass these through MessageEncoder framing and the
 * AdsbMessageParser, then into the decoders. Many decoders read global program state in
 * CurrentState, so tests call ProgramState or TestSetup.StartApp first. Tests that change globals,
 * setting paths or static fields put them back or reset them before use, so later tests start
 * clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using lorriRo.Adsb;
using lorriRo.Alerting;
using lorriRo.SerialDevices;
using Xunit;
using lorriRo.Adsb.Messages;

namespace lorriRo.Tests
{
    /// <summary>
    /// Tests share static state such as CurrentState, TrafficReport.ExistingReports and log and
    /// data file paths, so each test sets what it reads and does not rely on another test having
    /// run first.
    /// </summary>
    public class AdsbAndWeatherTests
    {
        // Receiver link framing (commands sent to a receiver or transceiver).

        [Fact]
        public void HeartbeatIsFramedWithItsGdl90CrcLowByteFirst()
        {
            // The heartbeat example of the GDL 90 specification.
            byte[] heartbeat = { 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02 };
            // Encode wraps a message in 0x7E flags and appends the CRC, so the output is two flags
            // and two CRC bytes longer than the input when no byte needs escaping.
            byte[] frame = MessageEncoder.Encode(heartbeat);
            // Expected frame: opening flag, the seven message bytes unchanged, two CRC bytes with
            // the low byte first, then the closing flag.
            Assert.Equal(new byte[] { 0x7E, 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02, 0xB3, 0x8B, 0x7E }, frame);
        }

        [Fact]
        public void DelimiterAndEscapeBytesInsideAFrameAreEscaped()
        {
            // 0x7E is the frame flag and 0x7D the escape byte. Each is sent as 0x7D followed by
            // the byte XOR 0x20, so 0x7E becomes 0x7D 0x5E and 0x7D becomes 0x7D 0x5D.
            byte[] frame = MessageEncoder.Encode(new byte[] { 0x14, 0x7E, 0x7D });
            // Only the first six bytes are checked, because the CRC bytes after them may
            // themselves need escaping.
            Assert.Equal(new byte[] { 0x7E, 0x14, 0x7D, 0x5E, 0x7D, 0x5D }, frame[..6]);
            Assert.Equal(0x7E, frame[^1]);
            // Between the two flags no raw 0x7E may remain, or a reader would split the frame
            // there.
            Assert.DoesNotContain((byte)0x7E, frame[1..^1]);
        }

        // FIS-B uplink information frames.

        [Fact]
        public void UplinkFrameHeaderGivesProductAndPreparationTime()
        {
            // Length 9, type 0; APDU: product 63 (regional NEXRAD), prepared 14:35 UTC.
            byte[] frame = { 0x04, 0x80, 0x00, 0xFC, 0x3A, 0x30, 0x80, 0x00, 0x01 };
            // The frame's first two bytes hold the length and frame type; the product ID and time
            // start at byte 3.
            Assert.Equal(FrameType.TextGraphical, InfoFrame.GetFrameType(frame));
            Assert.Equal(ProductId.Nexrad, InfoFrame.GetProductId(frame));
            // The hour and minute come back through out parameters instead of a return value.
            InfoFrame.GetUtcTime(frame, out int hour, out int minute);
            Assert.Equal(14, hour);
            Assert.Equal(35, minute);
        }

        [Fact]
        public void UplinkFrameProductsAndShortFrames()
        {
            // A product ID can span bytes 2 and 3, so these two frames differ only in those bytes
            // and give different products.
            Assert.Equal(ProductId.Lightning, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x01, 0x9C, 0x00, 0x00 }));
            Assert.Equal(ProductId.NexradConus, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x01, 0x00, 0x00, 0x00 }));
            // This frame is cut off after byte 4, so the header is incomplete and the decoder
            // reports ProductId._ERROR instead of reading past the end.
            Assert.Equal(ProductId._ERROR, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x00, 0xFC, 0x3A }));
        }
        // Plans sent to panel avionics (protobuf over TCP).

        [Fact]
        public void FlightPlanForPanelAvionicsSurvivesTheWire()
        {
            // The waypoint list is a repeated field and can only be added to, so the waypoints are
            // filled after construction.
            var plan = new Oanp.PB_Data_FlightPlan { Name = "KDFW-KAUS", ActiveIndex = 1 };
            plan.Waypoint.Add(new Oanp.PB_Data_FplWpt { Ident = "KDFW", WaypointType = Oanp.PB_WptType.WptTypeAirport });
            plan.Waypoint.Add(new Oanp.PB_Data_FplWpt { Ident = "CVE", WaypointType = Oanp.PB_WptType.WptTypeVor });
            var request = new Oanp.PB_Data_TransactionRequest { TransactionRequestType = Oanp.PB_TransactionRequestType.TransactionRequestTypeFlightPlanPush };

            // Serializing and parsing back must give an equal message. Protobuf message equality
            // compares every field, including the repeated waypoints and their enum types.
            var back = Oanp.PB_Data_FlightPlan.Parser.ParseFrom(Google.Protobuf.MessageExtensions.ToByteArray(plan));
            Assert.Equal(plan, back);
            Assert.Equal(Oanp.PB_WptType.WptTypeVor, back.Waypoint[1].WaypointType);
            Assert.Equal(Oanp.PB_TransactionRequestType.TransactionRequestTypeFlightPlanPush,
                Oanp.PB_Data_TransactionRequest.Parser.ParseFrom(Google.Protobuf.MessageExtensions.ToByteArray(request)).TransactionRequestType);
        }

        // The parts of the running program the receiver code reads: the settings and a GPS with no fix yet.
        static GPS ProgramState()
        {
            // ??= keeps Settings that an earlier test or the app start already made, so only a
            // missing object is replaced.
            CurrentState.Settings ??= new Application.Settings();
            var gps = new GPS();
            gps.Initialize();
            CurrentState.Gps = gps;
            return gps;
        }

        /// <summary>
        /// Builds an unframed traffic report message of 28 bytes. Fields not set here stay zero,
        /// including byte 1, byte 13 and byte 18.
        /// </summary>
        static byte[] TrafficMessage(uint address, string callSign, double lat, double lon, int feet)
        {
            var m = new byte[28];
            // 20 is the message ID the parser and TrafficReport.Deserialize look for at byte 0.
            m[0] = 20;
            // The 24-bit address goes most significant byte first into bytes 2 to 4.
            m[2] = (byte)(address >> 16); m[3] = (byte)(address >> 8); m[4] = (byte)address;
            // Latitude and longitude are 24-bit signed fractions of 180 degrees: 90 degrees gives
            // 90/180*8388608 = 4194304 = 0x400000. Negative longitudes keep their two's-complement
            // bits when the shifts below take three bytes.
            int la = (int)Math.Round(lat / 180.0 * 8388608.0), lo = (int)Math.Round(lon / 180.0 * 8388608.0);
            m[5] = (byte)(la >> 16); m[6] = (byte)(la >> 8); m[7] = (byte)la;
            m[8] = (byte)(lo >> 16); m[9] = (byte)(lo >> 8); m[10] = (byte)lo;
            // Altitude is stored in 25 ft steps offset by 1000 ft: 5000 ft gives (5000+1000)/25 =
            // 240 = 0xF0.
            int alt = (feet + 1000) / 25;
            // The 12-bit altitude splits into byte 11 and the high nibble of byte 12: 240 gives
            // 0x0F and 0x09. Bit 0x08 of the low nibble is the airborne flag that Seen clears for
            // ground traffic.
            m[11] = (byte)(alt >> 4); m[12] = (byte)(((alt & 0x0F) << 4) | 0x09);
            // The 12-bit horizontal speed splits the same way: 120 kt gives 0x07 in byte 14 and
            // 0x80 in byte 15. Byte 16 is zero, so the vertical velocity is zero.
            m[14] = 120 >> 4; m[15] = (byte)((120 & 0x0F) << 4); m[16] = 0;   // 120 kt, level
            // Track is in 256ths of a circle: 64*360/256 = 90 degrees.
            m[17] = 64;                                                        // track 90 degrees
            // The call sign fills 8 bytes from byte 19, padded with spaces; the decoder is
            // expected to trim them, since the test compares against the unpadded name.
            System.Text.Encoding.ASCII.GetBytes(callSign.PadRight(8)).CopyTo(m, 19);
            return m;
        }

        [Fact]
        public void TrafficFrameFromAReceiverBecomesTrafficAtItsPositionAndAltitude()
        {
            ProgramState();
            var parser = new AdsbMessageParser();
            // The message is framed exactly as a receiver would send it, so the test also covers
            // unescaping and the CRC check.
            byte[] frame = MessageEncoder.Encode(TrafficMessage(0xA1B2C3, "N123AB", 32.5, -97.25, 5000));
            // Consume only buffers the bytes; messages come out of the following Parse call.
            parser.Consume(frame, frame.Length);
            var messages = parser.Parse();
            Assert.Single(messages);

            // Deserialize also records the report in TrafficReport.ExistingReports under its
            // address, which the last assert checks.
            var report = TrafficReport.Deserialize(messages[0]);
            Assert.Equal("N123AB", report.CallSign);
            Assert.Equal(0xA1B2C3u, report.ID.Address);
            Assert.Equal(5000, report.Altitude.Feet);
            Assert.Equal(120, report.HorizontalVelocityKnots);
            Assert.Equal(90, report.Heading.Degrees360);
            var expected = Coordinate.FromDegrees(32.5, -97.25);
            // The fixed-point round trip loses precision, so a small error in base units is
            // accepted instead of exact equality.
            Assert.InRange(report.ReportedLocation.Latitude.BaseUnits - expected.Latitude.BaseUnits, -100, 100);
            Assert.InRange(report.ReportedLocation.Longitude.BaseUnits - expected.Longitude.BaseUnits, -100, 100);
            // Assert.Same requires the stored report to be this very object, not an equal copy.
            Assert.Same(report, TrafficReport.ExistingReports[0xA1B2C3]);
        }

        // Job 29: what the receiver stand-in sends over UDP (stubs/Devices) is taken by the program's
        // frame parser and decoders: the own ship's position, speed and geometric altitude, a
        // traffic target, and a METAR of a FIS-B uplink.
        [Fact]
        public void ReceiverDatagramGivesOwnshipTrafficAndUplinkMetar()
        {
            ProgramState();
            // Binding to port 0 on loopback lets the system pick a free port, which the sender is
            // then told about.
            using var listener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            int port = ((System.Net.IPEndPoint)listener.Client.LocalEndPoint).Port;
            var own = new Devices.Target { Address = 0xA12345, CallSign = "N22OWN", Latitude = 37.4611, Longitude = -122.115, AltitudeFeet = 3500, TrackDegrees = 90, SpeedKnots = 110 };
            var other = new Devices.Target { Address = 0xA1B2C3, CallSign = "N123AB", Latitude = 37.48, Longitude = -122.08, AltitudeFeet = 4000, TrackDegrees = 270, SpeedKnots = 120 };
            using (var receiver = new Devices.GdlReceiver(port))
            {
                // The first Send carries four messages in one datagram: heartbeat, ownship report,
                // geometric altitude and one traffic report.
                receiver.Send(Devices.GdlReceiver.Heartbeat(DateTime.UtcNow), Devices.GdlReceiver.Report(10, own),
                    Devices.GdlReceiver.GeometricAltitude(3500), Devices.GdlReceiver.Report(20, other));
                // The second datagram carries the uplinks built around a ground station near the
                // given point, holding the METAR text.
                receiver.Send(Devices.GdlReceiver.Uplinks(37.46, -122.11, DateTime.UtcNow, new[] { "METAR KPAO 131753Z 31008KT 10SM FEW030 18/08 A3002" }).ToArray());
            }
            var parser = new AdsbMessageParser();
            // Exactly two datagrams are read, one per Send; Receive blocks until each arrives.
            for (int i = 0; i < 2; i++)
            {
                var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] datagram = listener.Receive(ref from);
                parser.Consume(datagram, datagram.Length);
            }
            var messages = parser.Parse();
            // Message IDs in arrival order: 0 heartbeat, 10 ownship, 11 geometric altitude, 20
            // traffic and 7 uplink. This also shows that several frames in one datagram are split
            // apart.
            Assert.Equal(new byte[] { 0, 10, 11, 20, 7 }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(messages, m => m[0])));

            // The ownship report has the traffic report's layout (the program's ownship decoder
            // also reads the altimeter state of the running program).
            var ownship = TrafficReport.Deserialize(messages[1]);
            Assert.Equal(110, ownship.HorizontalVelocityKnots);
            Assert.Equal(90, ownship.Heading.Degrees360);
            Assert.InRange(ownship.ReportedLocation.Latitude.Degrees - 37.4611, -0.0001, 0.0001);
            // DeserializeGA stores its result in OwnshipReport.Current rather than returning it,
            // so the altitude is read from there.
            OwnshipReport.DeserializeGA(messages[2]);
            Assert.Equal(3500, OwnshipReport.Current.Altitude.Feet);
            Assert.Equal("N123AB", TrafficReport.Deserialize(messages[3]).CallSign);

            // The uplink must carry exactly one information frame; Assert.Single returns it.
            var frame = Assert.Single(UplinkReport.Deserialize(messages[4], out _).DataFrames);
            Assert.Equal(ProductId.Dlac, InfoFrame.GetProductId(frame));
            // The DLAC text starts 6 bytes into the frame, after the frame header.
            Assert.Equal("METAR KPAO 131753Z 31008KT 10SM FEW030 18/08 A3002", lorriRo.Adsb.Dlac.Decode(frame, 6, frame.Length - 6));
        }

        // The airspeed of the receiver stand-in's AHRS, through a UDP port of the program's and its ADS-B decode
        // loop, handed to the AHRS as the start joins them, shows on the speed instrument; once it stops coming, "Airspeed
        // Data Lost" is raised and the instrument falls back to the GPS speed.
        [Fact]
        public void AirspeedThatStopsComingRaisesAirspeedDataLostAndTheSpeedFallsBackToGps()
        {
            // StartApp brings up the CurrentState objects this test uses, such as Aircraft and
            // WeatherController.
            TestSetup.StartApp();
            CurrentState.Settings.SupportAirspeed = true;
            int port;
            // Binding to port 0 and then releasing it yields a port number that is free at that
            // moment for the UDP serial port below.
            using (var free = new System.Net.Sockets.UdpClient(0))
                port = ((System.Net.IPEndPoint)free.Client.LocalEndPoint).Port;
            var device = new AdsbDevice();
            device.Initialize(new AdsbMessageParser(), CurrentState.WeatherController);
            // The device's AHRS data event is wired to a GyroController, so the airspeed from the
            // AHRS message reaches CurrentState.Aircraft.
            device.iLEVILDataReceived += new GyroController().iLevilDataReceived;
            // The serial port must be set before Start, which begins reading from it.
            device.SerialPort = new UDPSerialPort(port);
            var speed = new MapControls.SpeedInstrument();
            var alerts = new AirspeedAlert.Updater();
            // The globals overwritten below are saved first, so the finally block can restore them
            // for later tests.
            var saved = (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm, UI.Instance);
            UI.Initialize();
            Application.BootLog.Instance ??= new Application.BootLog(Constants.UserDir + "bootlog.log");
            CurrentState.MainUIThread = System.Threading.Thread.CurrentThread;
            MainActivity.Instance ??= new _MainActivity();
            CurrentState.AppForm ??= new Forms.AppForm();     // the AHRS found is announced from the app form
            try
            {
                // Start launches the decode loop; the Ahrs message sent next arrives on the port
                // it reads.
                device.Start();
                using (var receiver = new Devices.GdlReceiver(port))
                    receiver.Send(Devices.GdlReceiver.Ahrs(0, 0, 0, 95));
                // Polls for up to 200 × 50 ms = 10 s until the decode loop has set the indicated
                // airspeed.
                for (int i = 0; i < 200 && CurrentState.Aircraft.IndicatedAirspeed == null; i++)
                    System.Threading.Thread.Sleep(50);
                // The alert state is only evaluated in Update, so it must be called before asking
                // for active alerts.
                alerts.Update();
                Assert.Equal(95, CurrentState.Aircraft.IndicatedAirspeed?.Knots);
                Assert.Equal("Airspeed", speed.LabelText);
                Assert.False(alerts.HasActiveAlerts);

                // None since: within a few seconds (the decode loop keeps the program's clock) it lapses.
                for (int i = 0; i < 200 && CurrentState.Aircraft.IndicatedAirspeed != null; i++)
                    System.Threading.Thread.Sleep(50);
                // With no more AHRS messages, the airspeed goes back to null within the same 10 s
                // limit. Update is then called again so the alert sees the loss.
                alerts.Update();
                Assert.Equal(AlertSeverity.Critical, alerts.AlertInstance.Severity);
                Assert.Equal("Airspeed Data Lost", Assert.Single(alerts.ActiveAlerts).GetHeaderText());
                Assert.Equal("Gnd Speed", speed.LabelText);
            }
            finally
            {
                device.Stop();
                device.SerialPort.Close();
                // ActiveInstance is cleared by hand here, because Stop and Close leave it as they
                // found it.
                AdsbDevice.ActiveInstance = null;     // no device for the tests after
                CurrentState.Settings.SupportAirspeed = false;
                (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm) = (saved.Item1, saved.Item2, saved.Item3);
                // UI.Instance is put back through reflection instead of the tuple assignment
                // above.
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, saved.Item4);
            }
        }

        // Closing a receiver port closes its socket, even while its reader waits for a datagram, so the
        // port is free again.
        [Fact]
        public void ClosedReceiverPortFreesItsSocket()
        {
            TestSetup.StartApp();
            // A port is found free by binding and releasing it, as in the airspeed test.
            int port;
            using (var free = new System.Net.Sockets.UdpClient(0))
                port = ((System.Net.IPEndPoint)free.Client.LocalEndPoint).Port;
            var receiver = new UDPSerialPort(port);
            // The first read starts the port's reader, which then blocks waiting for a datagram.
            // The sleep gives it time to reach that wait before Close.
            receiver.ReadExistingBytes();     // starts its reader
            System.Threading.Thread.Sleep(200);
            receiver.Close();
            // Binding throws a SocketException if the port is still held, which fails the test.
            using (new System.Net.Sockets.UdpClient(port)) { }     // binds only once the port's socket is closed
        }

        // Traffic alerts: the severity of a report by its distance from the own ship.

        [Fact]
        public void CloseAirborneTrafficIsCriticalAndGroundTrafficIsIgnored()
        {
            ProgramState();
            // Called before any severity is determined, so the altitude filter reflects the
            // current settings.
            TrafficAlert.UpdateMinMaxAltitudeFilter();

            TrafficReport Seen(uint address, double nm, bool airborne = true)
            {
                var m = TrafficMessage(address, "T" + address, 33, -97, 5000);
                // Clearing bit 0x08 of byte 12 clears the airborne flag set by TrafficMessage,
                // turning the report into ground traffic.
                if (!airborne) m[12] &= 0xF7;
                TrafficReport.Deserialize(m);
                var report = TrafficReport.Deserialize(m);   // a second report: a first one alone is never trusted
                report.Distance = Distance.FromNauticalMiles(nm);   // as the map's own-ship position gives it
                return report;
            }

            // At the same altitude, severity falls with distance: 0.3 NM is Critical, 1 NM
            // Warning, 3 NM Inform and 8 NM Ignore.
            Assert.Equal(AlertSeverity.Critical, TrafficAlert.DetermineReportSeverity(Seen(0x300001, 0.3)));
            Assert.Equal(AlertSeverity.Warning, TrafficAlert.DetermineReportSeverity(Seen(0x300002, 1)));
            Assert.Equal(AlertSeverity.Inform, TrafficAlert.DetermineReportSeverity(Seen(0x300003, 3)));
            Assert.Equal(AlertSeverity.Ignore, TrafficAlert.DetermineReportSeverity(Seen(0x300004, 8)));
            // A report on the ground is Ignore even at the closest distance.
            Assert.Equal(AlertSeverity.Ignore, TrafficAlert.DetermineReportSeverity(Seen(0x300005, 0.3, airborne: false)));
        }

        // Transceiver control: squawk, tail number and IDENT sent to the transceiver.

        [Fact]
        public void SquawkAndIdentReachTheTransceiverInOneCheckedFrame()
        {
            // The field values are encoded into the outgoing message as the asserts below show:
            // TransponderCode as three address bytes, NNumber and SquawkCode as ASCII.
            var state = new AdsbTransceiverState { NNumber = "N123AB", TransponderCode = "A1B2C3", SquawkCode = "1200", TransmitterEnabled = true };
            // The update message is prepared first, with IDENT requested; SendUpdateMessage later
            // sends what was prepared.
            SkyGuardTWXController.PrepareSkyGuardUpdateMsgVer1(state, sendIdent: true);
            // Sent where the SkyGuardTWXAddress setting points (the transceiver's port 2000).
            CurrentState.Settings ??= new Application.Settings();
            CurrentState.Settings.SkyGuardTWXAddress = "127.0.0.1";
            // The cached static endpoint is cleared through reflection, so the next send uses the
            // address just set instead of one cached by an earlier test.
            typeof(SkyGuardTWXController).GetField("_skyGuardEndPoint", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            using var transceiver = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 2000));
            // The 5 s timeout makes Receive throw if nothing is sent, instead of blocking the
            // test.
            transceiver.Client.ReceiveTimeout = 5000;
            SkyGuardTWXController.SendUpdateMessage(false);
            var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            var frame = transceiver.Receive(ref from);

            var parser = new AdsbMessageParser();
            parser.Consume(frame, frame.Length);
            var msg = Assert.Single(parser.Parse());
            Assert.Equal((byte)MessageType.SkyGuardTWX, msg[0]);
            // Bytes 2 to 4 hold the address that TransponderCode "A1B2C3" gave, in hex.
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3 }, msg[2..5]);
            // The tail number is padded with spaces to 8 characters and followed by the 4-digit
            // squawk, 12 ASCII bytes from byte 5.
            Assert.Equal("N123AB  1200", Encoding.ASCII.GetString(msg, 5, 12));
            Assert.Equal(1, msg[17]);   // transmit
            Assert.Equal(1, msg[19]);   // IDENT
        }

        [Fact]
        public void TransceiverReportConfirmsTheRequestedStateDespitePadding()
        {
            // The transceiver's report uses a different layout from the request: transmit flag at
            // byte 7, text at bytes 10 to 21 and address at bytes 22 to 24, 25 bytes in all.
            var reply = new byte[25];
            reply[0] = (byte)MessageType.SkyGuardTWX;
            reply[7] = 1;
            // The tail number arrives padded to 8 characters, yet it must match a requested
            // NNumber with no padding.
            Encoding.ASCII.GetBytes("N123AB  7000").CopyTo(reply, 10);
            reply[22] = 0xA1; reply[23] = 0xB2; reply[24] = 0xC3;
            SkyGuardTWXController.SkyGuardTwxDataReceived(reply);

            var requested = new AdsbTransceiverState { NNumber = "N123AB", TransponderCode = "A1B2C3", SquawkCode = "7000", TransmitterEnabled = true };
            Assert.Equal(requested.ToString(), SkyGuardTWXController.CurrentTransceiverState.ToString());
            // With one byte missing the report is shorter than its layout, so it is ignored and
            // the state from the full report stays.
            SkyGuardTWXController.SkyGuardTwxDataReceived(reply[..24]);   // a short report changes nothing
            Assert.Equal(requested.ToString(), SkyGuardTWXController.CurrentTransceiverState.ToString());
        }

        // NMEA position output to other devices.

        [Fact]
        public void NmeaOutputSentencesCarryThePositionAndTheirChecksums()
        {
            var gps = ProgramState();
            // Only GetSentences is called below, so the test needs no output port.
            CurrentState.Settings.DisableNMEAOutput = true;   // no port or output loop: only the sentences are built
            if (CurrentState.HasFlightPlan)
                CurrentState.FlightPlan = new FlightPlan();   // no route: a route an earlier test made gives way to an empty plan
            // Each input sentence gets the checksum NMEAHelper computes over its body, so
            // GPS.Parse accepts it.
            static string Signed(string body) => body + "*" + NMEAHelper.GetChecksum(new StringBuilder(body));
            gps.Parse(Signed("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,"), false, "test");
            gps.Parse(Signed("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W"), false, "test");

            var controller = new NmeaOutputController(gps, null);
            var sentences = (Dictionary<NmeaSentenceType, string[]>)typeof(NmeaOutputController)
                .GetMethod("GetSentences", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null);

            string gga = Assert.Single(sentences[NmeaSentenceType.GPGGA]);
            string rmc = Assert.Single(sentences[NmeaSentenceType.GPRMC]);
            Assert.Contains(",4807.0380,N,01131.0000,E,", gga);
            Assert.Contains(",A,4807.0380,N,01131.0000,E,", rmc);
            // The altitude comes back through whole feet: 545.4 m / 0.3048 = 1789.4, kept as 1789
            // ft, and 1789 × 0.3048 = 545.29, written as 545.3 m.
            Assert.Contains(",00545.3,M,", gga);   // 545.4 m held as 1789 ft
            // The input speed of 022.4 kt comes back as 022.0, while the track 084.4 is kept to
            // the tenth.
            Assert.Contains(",022.0,084.4,", rmc);
            foreach (var s in new[] { gga, rmc })
            {
                int star = s.IndexOf('*');
                // Each output sentence's checksum must match the one computed over everything
                // before the '*'.
                Assert.Equal(NMEAHelper.GetChecksum(new StringBuilder(s[..star])), s[(star + 1)..]);
            }
            // With an empty flight plan the GPRMB entry is null rather than an empty array.
            Assert.Null(sentences[NmeaSentenceType.GPRMB]);   // no route, no navigation sentences
        }

        // Recording the receiver's raw bytes and replaying them.

        [Fact]
        public void RecordedReceiverBytesReplayInOrderWithoutTheComments()
        {
            // A unique temporary folder keeps this recording apart from any other Adsb_*.bin
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "adsblog-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            string logFolder = Log.LogFolderPath;
            // The recorder writes into Log.LogFolderPath, so it is pointed at the temporary folder
            // and restored after playback.
            Log.LogFolderPath = dir;
            var blocks = new List<byte[]>();
            for (uint i = 1; i <= 4; i++)
                blocks.Add(MessageEncoder.Encode(TrafficMessage(0x400000 + i, "R" + i, 32, -97, 3000)));

            var recorder = new AdsbStreamRecorder();
            recorder.StartRecording();
            recorder.RecordBytes(blocks[0]);
            // The comment is written between the first and second blocks. The replay below must
            // still give those two blocks back to back, without it.
            recorder.AddComment("tuned to 978");
            foreach (var b in blocks.GetRange(1, 3))
                recorder.RecordBytes(b);
            recorder.Close();

            // Exactly one recording file must have been created; its path is handed to the
            // playback.
            AdsbStreamPlayback.FilePath = Assert.Single(Directory.GetFiles(dir, "Adsb_*.bin"));
            var playback = new AdsbStreamPlayback();
            playback.Start(360, int.MaxValue, null);
            Assert.Equal(Application.Settings.Wifi.Brand.UnknownType, playback.WifiDevice);   // recorded with no device
            var replayed = new List<byte[]>();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (replayed.Count < 2 && DateTime.UtcNow < until)
            {
                // The program clock is advanced on each pass, so playback can release the recorded
                // blocks as time goes by.
                Time.UpdateApplicationTime();
                Assert.True(playback.ReadBytes(out var data));
                if (data.Length > 0) replayed.Add(data);
                System.Threading.Thread.Sleep(10);
            }
            playback.Reader.Close();
            Log.LogFolderPath = logFolder;
            // Only the first two of the four blocks are compared, in recorded order. The loop
            // stops after two or after 10 s.
            Assert.Equal(blocks.GetRange(0, 2), replayed);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FrameSplitAcrossTwoReadsIsJoined()
        {
            var parser = new AdsbMessageParser();
            byte[] frame = MessageEncoder.Encode(TrafficMessage(0x500001, "SPLIT", 31, -96, 2000));
            // The first 10 bytes hold an unfinished frame, which the parser keeps buffered instead
            // of dropping.
            parser.Consume(frame[..10], 10);
            Assert.Empty(parser.Parse());
            // The rest of the bytes complete the buffered frame, which then decodes to the same
            // message built again.
            parser.Consume(frame[10..], frame.Length - 10);
            Assert.Equal(TrafficMessage(0x500001, "SPLIT", 31, -96, 2000), Assert.Single(parser.Parse()));
        }

        [Fact]
        public void FrameWithABadCrcOrTooShortIsRefused()
        {
            var parser = new AdsbMessageParser();
            byte[] good = MessageEncoder.Encode(TrafficMessage(1, "GOOD", 30, -90, 1000));
            byte[] bad = MessageEncoder.Encode(TrafficMessage(2, "BAD", 30, -90, 1000));
            // The third byte from the end is a CRC byte, just before the closing flag, so flipping
            // one bit breaks the CRC.
            bad[bad.Length - 3] ^= 0x01;
            // Two flags in a row make an empty frame, and the lone 0x12 between flags is too short
            // to hold a CRC.
            byte[] empty = { 0x7E, 0x7E, 0x12, 0x7E };
            var stream = new List<byte>(good);
            stream.AddRange(bad);
            stream.AddRange(empty);
            parser.Consume(stream.ToArray(), stream.Count);
            var messages = parser.Parse();
            // Of the good, bad-CRC, empty and short frames, only the good one becomes a message.
            Assert.Single(messages);
            // A message with the traffic ID but only 3 bytes makes Deserialize return null instead
            // of reading past the end.
            Assert.Null(TrafficReport.Deserialize(new byte[] { 20, 0, 1 }));
        }

        // A regional NEXRAD frame (product 63, 14:35 UTC) of block 405123 whose first 4 bins are level 5.
        static readonly byte[] NexradFrame =
        {
            0x00, 0x00, 0x00, 0xFC, 0x3A, 0x30,
            0x80 | (405123 >> 16), (405123 >> 8) & 0xFF, 405123 & 0xFF,
            (3 << 3) | 5, 31 << 3, 31 << 3, 31 << 3, 27 << 3,
        };

        /// <summary>
        /// Builds an uplink message (ID 7) with a fixed size of 4 + 432 bytes. It holds a ground
        /// station position and the given information frames, placed one after another from byte
        /// 12.
        /// </summary>
        static byte[] UplinkMessage(params byte[][] frames)
        {
            var m = new byte[4 + 432];
            m[0] = 7;
            // Position units are 360/2^24 degrees, and west longitude is given as degrees east.
            // For example, 32.5 degrees gives 32.5 × 16777216 / 360 ≈ 1514610.
            int uLat = (int)Math.Round(32.5 * 16777216 / 360.0), uLon = (int)Math.Round((360 - 97.0) * 16777216 / 360.0);
            // The low 23 bits of the latitude fill bytes 4 to 6, shifted left by one. The last bit
            // of byte 6 carries bit 23 of the longitude.
            m[4] = (byte)(uLat >> 15); m[5] = (byte)(uLat >> 7); m[6] = (byte)(((uLat & 0x7F) << 1) | ((uLon >> 23) & 1));
            // The low 23 bits of the longitude fill bytes 7 to 9, and the lowest bit of byte 9 is
            // set to 1.
            m[7] = (byte)(uLon >> 15); m[8] = (byte)(uLon >> 7); m[9] = (byte)(((uLon & 0x7F) << 1) | 1);
            m[10] = 0x20;
            // Frames start at byte 12. UplinkNexradBlockReachesTheRadarImage expects bytesRead to
            // be 12 plus the frame length.
            int p = 12;
            foreach (var f in frames)
            {
                var framed = (byte[])f.Clone();
                // The length written into the frame excludes its own two header bytes. NexradFrame
                // has 14 bytes, so the length is 12.
                int length = f.Length - 2;
                // The 9-bit length is split: its top 8 bits go in byte 0 and its lowest bit in the
                // top bit of byte 1. A length of 12 gives 6 and 0.
                framed[0] = (byte)(length >> 1);
                // The low nibble of byte 1, which is the frame type, is kept from the source
                // frame. Bits 4 to 6 of byte 1 end up zero.
                framed[1] = (byte)(((length & 1) << 7) | (f[1] & 0x0F));
                framed.CopyTo(m, p);
                p += framed.Length;
            }
            return m;
        }

        [Fact]
        public void UplinkNexradBlockReachesTheRadarImage()
        {
            var report = UplinkReport.Deserialize(UplinkMessage(NexradFrame), out uint bytesRead);
            Assert.Single(report.DataFrames);
            // bytesRead counts the 12 bytes before the first frame plus the one frame. The
            // message's zero padding after the frame is not counted.
            Assert.Equal(12u + (uint)NexradFrame.Length, bytesRead);
            Assert.InRange(report.GroundStationLocation.Latitude.Degrees, 32, 33);

            var frame = report.DataFrames[0];
            Assert.Equal(ProductId.Nexrad, InfoFrame.GetProductId(frame));
            // false selects the regional NEXRAD layout rather than CONUS. Hour and minute come
            // from the frame header.
            var block = NexradBlock.Deserialize(false, frame, out int hour, out int minute);
            Assert.Equal(405123u, block.Identifier.BlockNumber);
            Assert.Equal((14, 35), (hour, minute));
            Assert.False(block.IsEmpty);
            // The first bin byte, (3 << 3) | 5, gives the four level-5 bins checked here. Bin 4
            // onward is zero.
            Assert.Equal(5, block.Bins[0]);
            Assert.Equal(5, block.Bins[3]);
            Assert.Equal(0, block.Bins[4]);
        }

        [Fact]
        public void RadarBlockAboveSixtyDegreesHoldsThePointAskedFor()
        {
            // Above 60 degrees (row 900) the bins, and so the blocks, are twice as wide.
            var point = Coordinate.FromDegrees(65.0, -150.0);
            var block = new NexradBlock();
            // The block number for the point is computed and then given back to a fresh block,
            // which works out its bounds from it.
            block.SetIdentifier(false, NexradBlock.GetBlockNumber(false, point, out _));
            Assert.InRange(point.Latitude.BaseUnits, block.MinCoord.Latitude.BaseUnits, block.MaxCoord.Latitude.BaseUnits);
            Assert.InRange(point.Longitude.BaseUnits, block.MinCoord.Longitude.BaseUnits, block.MaxCoord.Longitude.BaseUnits);
        }

        [Fact]
        public void LightningBlockGivesStrikesWithTheirPolarity()
        {
            byte[] frame =
            {
                0x00, 0x00, 0x01, 0x9C, 0x3A, 0x30,
                0x80 | (405123 >> 16), (405123 >> 8) & 0xFF, 405123 & 0xFF,
                0x09, 0x02, 0xF0,
            };
            // Deserialize adds the strikes to this LightningImageData instead of returning them.
            var data = new LightningImageData();
            LightningBlock.Deserialize(frame, data, out int hour, out int minute);
            var results = data.GetResults();
            Assert.Equal(2, results.Count);
            Assert.Single(results, r => r.IsPositive && r.StrikesIndex == 1);
            Assert.Single(results, r => !r.IsPositive && r.StrikesIndex == 2);
        }

        // Two strikes one above the other (bins 0 and 32, the first column of rows 0 and 1) share
        // their longitude, west of Greenwich, but not their latitude: both are kept.
        [Fact]
        public void LightningStrikesOfOneLongitudeAreKeptApart()
        {
            byte[] frame =
            {
                0x00, 0x00, 0x01, 0x9C, 0x3A, 0x30,
                0x80 | (405123 >> 16), (405123 >> 8) & 0xFF, 405123 & 0xFF,
                0x09, 0xF0, 0xE0, 0x09, 0xF0,
            };
            var data = new LightningImageData();
            LightningBlock.Deserialize(frame, data, out int hour, out int minute);
            var results = data.GetResults();
            Assert.Equal(2, results.Count);
            // A negative longitude in minutes means west of Greenwich, which is where the block
            // lies.
            Assert.True(results[0].Location.LgMinutes < 0);
            Assert.Equal(results[0].Location.LgMinutes, results[1].Location.LgMinutes);
            Assert.NotEqual(results[0].Location.LtMinutes, results[1].Location.LtMinutes);
        }

        [Fact]
        public void WindsAloftBetweenTwoLevelsAreInterpolated()
        {
            string dir = Path.Combine(Path.GetTempPath(), "winds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "30N100W1X1.WindDB");
            // The writes follow the order the Winds.Region reader expects: header values, a grid
            // origin and cell size, a 2 by 2 grid, then two altitude levels and a direction and
            // speed byte pair for each cell at each level.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(2001); w.Write(2001); w.Write(new DateTime(2026, 1, 1, 12, 0, 0).Ticks);
                w.Write(Coordinate1.FromDegrees(30).BaseUnits); w.Write(Coordinate1.FromDegrees(-100).BaseUnits);
                w.Write(Coordinate1.FromDegrees(1).BaseUnits); w.Write((short)2); w.Write((short)2);
                w.Write((byte)1); w.Write((sbyte)0);
                // The two altitude levels are 3000 ft and 9000 ft.
                w.Write((byte)2); w.Write((ushort)3000); w.Write((ushort)9000);
                foreach (byte knots in new byte[] { 20, 40 })
                    for (int cell = 0; cell < 4; cell++) { w.Write((byte)192); w.Write(knots); }   // from 270 degrees
            }
            var region = new Winds.Region(path);
            Assert.False(region.IsCorrupted);
            // 6000 ft lies halfway between the two levels, so the speed is interpolated: 20 + (40
            // − 20) × (6000 − 3000)/(9000 − 3000) = 30 kt.
            var mid = region.GetData(0, Altitude.FromFeet(6000), Coordinate.FromDegrees(30.2, -99.8));
            // A direction byte of 192 is 192 × 360 / 256 = 270 degrees. Both levels have this
            // direction, so the interpolated direction is also 270.
            Assert.Equal(30, mid.EncodedSpeed);
            Assert.Equal(270, mid.Direction.Degrees360);
            // 12000 ft is above the top level, so the top level's 40 kt is returned without
            // extrapolation.
            Assert.Equal(40, region.GetData(0, Altitude.FromFeet(12000), Coordinate.FromDegrees(30.2, -99.8)).EncodedSpeed);
            // This point is outside the 2 by 2 grid of one-degree cells, so the result is null
            // rather than the nearest cell.
            Assert.True(region.GetData(0, Altitude.FromFeet(6000), Coordinate.FromDegrees(35, -90)).IsNull);
            Directory.Delete(dir, true);
        }

        // With no airport database on this machine, the program opens an empty one.
        static void AirportDatabase()
        {
            // The empty database is only opened when none is open yet, so a real or earlier one is
            // kept.
            if (Airport.DataFile == null)
            {
                Airport.DataFilePath = Path.Combine(Path.GetTempPath(), "airports-" + Guid.NewGuid().ToString("N") + ".DB");
                Airport.Initialize(true);
            }
        }

        [Fact]
        public void MetarDecodesWindVisibilityCeilingAndFlightCategory()
        {
            AirportDatabase();
            var metar = new Weather.Metar();
            // Parse checks the basic form; ParseDetails then fills in the wind, visibility,
            // ceiling and flight category.
            Assert.True(metar.Parse("KDFW 121853Z 18012KT 3SM BR OVC008 18/17 A2992"));
            metar.ParseDetails();
            Assert.Equal("KDFW", metar.AirportID.Value);
            Assert.Equal(180, metar.Winds.Winddir.Degrees360);
            Assert.Equal(12, metar.Winds.WindSpeed);
            // Visibility alone is marginal; the 800 ft ceiling makes it IFR.
            Assert.Equal(Weather.FRType.IFR, metar.FR);
            // Text cut off inside the time group fails Parse.
            Assert.False(new Weather.Metar().Parse("KDFW 1218"));
        }
        [Theory]
        [InlineData("KAUS 121853Z 18008KT 10SM FEW250 25/10 A3001", Weather.FRType.VFR)]
        [InlineData("KAUS 121853Z 18008KT 10SM BKN025 25/10 A3001", Weather.FRType.MVFR)]
        [InlineData("KAUS 121853Z 18008KT 10SM SCT004 25/10 A3001", Weather.FRType.VFR)]      // scattered is no ceiling
        [InlineData("KAUS 121853Z 18008KT 1/2SM FG VV002 12/12 A3001", Weather.FRType.LIFR)]
        [InlineData("EDDF 121850Z 27010KT 1500 BR BKN040 12/11 Q1013", Weather.FRType.LIFR)]          // 1500 m is under a mile
        public void MetarFlightCategoryIsTheWorseOfCeilingAndVisibility(string text, Weather.FRType expected)
        {
            // Metar parsing needs the airport database open, even an empty one.
            AirportDatabase();
            var metar = new Weather.Metar();
            Assert.True(metar.Parse(text));
            metar.ParseDetails();
            Assert.Equal(expected, metar.FR);
        }

        [Fact]
        public void TafTimesWithoutAMonthLandInTheRightMonthAndYear()
        {
            DateTime At(string token, int year, int month, int day) =>
                Weather.Taf.Parser.ParseDateTime(token, year, month, day).ToDateTime();

            // ParseDateTime takes a day, hour and minute token and a reference date. It picks the
            // month around the reference: a day after the end of the reference month rolls into
            // the next month and, across the year end, the next year.
            Assert.Equal(new DateTime(2027, 1, 1, 18, 30, 0), At("011830", 2026, 12, 31));   // next month, next year
            Assert.Equal(new DateTime(2026, 2, 28, 6, 0, 0), At("280600", 2026, 3, 2));     // previous month
            // Hour 24 is read as midnight at the start of the following day, which can also roll
            // the month and year.
            Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0), At("312400", 2026, 12, 31));    // hour 24 ends the day
        }

        // Airport NOTAMs from the downloaded file.

        [Fact]
        public void DownloadedAirportNotamsAreFoundByAirport()
        {
            string dir = Path.Combine(Path.GetTempPath(), "notams-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The file path is redirected to a temporary folder, and the cached file is cleared so
            // DataFile looks at the new path.
            Constants.AirportNotamsFile = Path.Combine(dir, "AirportNotams.DB");
            AirportNotamDB._dataFile = null;
            Assert.Null(AirportNotamDB.DataFile);   // nothing downloaded yet

            var kdfw = new AirportNOTAM.AptNotamList { AirportID = "KDFW" };
            kdfw.Notams.Add(new AirportNOTAM.AptNotam { NotamID = "12/034", CreatedDate = new DateTime(2026, 12, 1), UpdateDate = new DateTime(2026, 12, 2), NotamText = "RWY 17L/35R CLSD" });
            var kaus = new AirportNOTAM.AptNotamList { AirportID = "KAUS" };
            kaus.Notams.Add(new AirportNOTAM.AptNotam { NotamID = "12/101", NotamText = "TWY A CLSD" });
            // CreateFromData writes both airport lists to the path, so AirportNotamDB.DataFile
            // finds them below.
            Data.DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList>.CreateFromData(Constants.AirportNotamsFile,
                new AirportNOTAM.AptNotamHeader.Serializer(), AirportNOTAM.DataFileFormatVersion, null,
                new List<AirportNOTAM.AptNotamList> { kdfw, kaus }, true).Disable();

            // GetItem looks the list up by the airport ID each list was created with.
            var notams = AirportNotamDB.DataFile.GetItem("KDFW").Notams;
            var notam = Assert.Single(notams);
            Assert.Equal("12/034", notam.NotamID);
            Assert.Equal("RWY 17L/35R CLSD", notam.NotamText);
            Assert.Equal(new DateTime(2026, 12, 2), notam.UpdateDate);
            Assert.Equal("TWY A CLSD", AirportNotamDB.DataFile.GetItem("KAUS").Notams[0].NotamText);
        }

        // DLAC text as a FIS-B sender packs it: 6-bit codes, four in three bytes.
        static byte[] Dlac(string text)
        {
            // A character's code is its index in this string, so index 0 is the first character. A
            // character not in the string gets −1.
            const string alphabet = "\x03" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "\x1A\t\x1E\n| !\"#$%&'()*+,-./0123456789:;<=>?";
            var codes = new List<int>();
            foreach (char c in text) codes.Add(alphabet.IndexOf(c));
            while (codes.Count % 4 != 0) codes.Add(0);
            var bytes = new List<byte>();
            // Four 6-bit codes give 24 bits in three bytes. For codes 1, 2, 3, 4 the bytes are
            // 0x04, 0x20 and 0xC4. The text is first padded with code 0 up to a multiple of four.
            for (int i = 0; i < codes.Count; i += 4)
            {
                // Byte 0 holds all 6 bits of the first code and the top 2 bits of the second.
                bytes.Add((byte)((codes[i] << 2) | (codes[i + 1] >> 4)));
                // Byte 1 holds the low 4 bits of the second code and the top 4 bits of the third.
                bytes.Add((byte)(((codes[i + 1] & 0x0F) << 4) | (codes[i + 2] >> 2)));
                // Byte 2 holds the low 2 bits of the third code and all 6 bits of the fourth.
                bytes.Add((byte)(((codes[i + 2] & 0x03) << 6) | codes[i + 3]));
            }
            return bytes.ToArray();
        }

        [Fact]
        public void UplinkNotamIsListedForItsAirport()
        {
            byte[] text = Dlac("NOTAM-D RWY 17L/35R CLSD 2612011200-2612012359");
            // The record length counts the 5-byte record header plus the DLAC text. The record
            // number takes 8 bits plus 6, and the year 2 bits plus 5, so 123 and 26 each span two
            // header bytes.
            int recordLength = 5 + text.Length;
            // The frame header puts product 8 in byte 3 as 8 << 2, as the product ID fields are
            // laid out in the other frames here.
            var frame = new List<byte> { 0x00, 0x00, 0x00, 8 << 2, 0x3A, 0x30, 0x80, 0x10 };
            // The airport code is packed as DLAC and followed by one zero byte before the record.
            frame.AddRange(Dlac("KDFW"));
            frame.Add(0);
            // Report 123 of year 26, active.
            frame.AddRange(new byte[] { (byte)(recordLength >> 8), (byte)recordLength, 123 >> 6, ((123 & 0x3F) << 2) | (26 >> 5), ((26 & 0x1F) << 3) | 0x04 });
            frame.AddRange(text);

            // Decode takes the frame with its offset, length and product. It returns the first
            // NOTAM record and also files it under its airport.
            var notam = NOTAM.AdsbParser.Decode(frame.ToArray(), 0, frame.Count, ProductId.NOTAM);
            Assert.Equal("KDFW", notam.AirportCode);
            Assert.Equal(123, notam.ReferenceID);
            Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc), notam.StartTimeUTC);
            Assert.Null(notam.NextNOTAM);
            // NOTAMs are listed by the coded value of a four-letter String4, not by the plain
            // string.
            var listed = NOTAM.AdsbParser.AirportNotams[new NOTAM.String4("KDFW").CodedValue];
            Assert.Contains(listed, r => r.Notam.Text.StringValue.StartsWith("NOTAM-D RWY 17L/35R CLSD"));
        }
    }
}
