/*
 * Finds NMEA GPS receivers on serial ports and keeps the one reporting the lowest horizontal
 * accuracy value as the active GPS. CanHandle accepts only ports backed by the BCL SerialPort
 * whose sample contains "$GPRMC". HandlePort wraps the inner SerialPort in a GpsConnectionHolder,
 * which parses GSA and RMC sentences and raises DataArrived. On each DataArrived, a re-check runs
 * if the current GPS reports a signal problem or the 60-second timer has passed.
 * SelectBestGpsSignal then hands the best candidate's port to CurrentState.Gps and reopens the
 * displaced port as a new candidate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Parity = System.IO.Ports.Parity;

namespace lorriRo.SerialDevices
{
    public class NmeaReceiver : ISerialDeviceController
    {

        /// <summary>
        /// Receivers that are open but not active. SelectBestGpsSignal removes the promoted one and
        /// may add the displaced one back.
        /// </summary>
        private List<GpsConnectionHolder> _gpsConnections = new List<GpsConnectionHolder>();
        private DateTime _lastChangeConsideratino = DateTime.MinValue;
        /// <summary>
        /// The first timed re-check can happen no sooner than 60 seconds after construction.
        /// </summary>
        Time _timeToConsiderGPSChange = Time.ApplicationTime + Time.FromSeconds(60);
        public NmeaReceiver()
        {

        }

        public IEnumerable<ISerialPortRule> GetRules()
        {
            // The three rules differ only in baud rate (4800, 9600, 57600). All use 8 data bits,
            // no parity and one stop bit.
            yield return new GenericSerialPortRule { RequiredBaud = 4800, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle };
            yield return new GenericSerialPortRule { RequiredBaud = 9600, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle };
            yield return new GenericSerialPortRule { RequiredBaud = 57600, RequiredParity = Parity.None, RequiredStopBits = StopBits.One, RequiredDataBits = 8, CanHandle = CanHandle };
        }

        private bool CanHandle(SerialPortSample sample)
        {
            // HandlePort casts without checking, so it depends on this test having accepted only a
            // SmartSerialPort wrapping a BclSerialPortWrapper.
            if (sample != null && sample.Port is SmartSerialPort && ((SmartSerialPort)sample.Port).InternalPort is SmartSerialPort.BclSerialPortWrapper && sample.Text.Contains("$GPRMC"))
                return true;
            return false;
        }

        public void HandlePort(ISmartSerialPort serialPort)
        {
            // The holder reads the raw System.IO.Ports.SerialPort through its DataReceived event,
            // bypassing the smart-port wrapper.
            var holder = new GpsConnectionHolder(((SmartSerialPort.BclSerialPortWrapper)((SmartSerialPort)serialPort).InternalPort).InternalPort);
            holder.DataArrived += DataArrived;
            _gpsConnections.Add(holder);
        }

        /// <summary>
        /// Raised by every candidate holder for each GSA or RMC sentence, so this can run often and
        /// from several ports.
        /// </summary>
        public void DataArrived(GpsConnectionHolder sender, EventArgs e)
        {
            var checkGpsQuality = false;
            if (CurrentState.Gps.SignalProblem)
            {
                // always check when there's a problem
                checkGpsQuality = true;
            }
            else if (Time.ApplicationTime > _timeToConsiderGPSChange)
            {
                // The timer is reset only in this branch. While a signal problem persists, every
                // sentence triggers a check and the timer stays as it was.
                checkGpsQuality = true;
                // every 60 seconds, otherwise our signal won't fix a problem that appears at a different frequency
                _timeToConsiderGPSChange = Time.ApplicationTime + Time.FromSeconds(60);
            }
            if (checkGpsQuality)
                SelectBestGpsSignal();
        }
        public void SelectBestGpsSignal()
        {
            // The static locker serializes selection across all holders and all NmeaReceiver
            // instances, so two events cannot swap the GPS at the same time.
            Lock.Execute(locker, "NmeaRx.SelectBestGpsSignal", () =>
            {
                // list is maintained in order based on connection attempt progress
                GpsConnectionHolder preferred = null;
                // A candidate with no accuracy is replaced by whatever follows it. For accuracies
                // [null, 3.0, 2.0]: the first is taken, then 3.0 replaces it, then 2.0 wins
                // because 2.0 < 3.0. For [2.0, null], 2.0 stays.
                foreach (var holder in _gpsConnections)
                {
                    if (preferred == null || !preferred.HorizontalAccuracy.HasValue)
                        // handle initialization or missing accuracy
                        preferred = holder;
                    else if (holder.HorizontalAccuracy.HasValue && holder.HorizontalAccuracy.Value < preferred.HorizontalAccuracy.Value)
                        // compare horizontal accuracy, take one candidate if it's less than the previous one
                        preferred = holder;
                }

                // A switch happens only if the preferred value is strictly lower than the current
                // one, or the current has none. With current 4.0 and preferred 2.5 it switches;
                // with current 2.5 and preferred 2.5 it does not.
                if (preferred != null && preferred.HorizontalAccuracy.HasValue &&
                    (!CurrentState.Gps.HorizontalAccuracy.HasValue || CurrentState.Gps.HorizontalAccuracy > preferred.HorizontalAccuracy))
                {
                    // if the preferred has a valid accuracy, and the current has none or the preferred accuracy is lower (better) than current
                    var hadSerial = CurrentState.Gps.serialPort != null && CurrentState.Gps.serialPort.IsOpen;

                    // The old name and baud are saved because the Gps fields are overwritten just
                    // below.
                    var portName = CurrentState.Gps.PortName;
                    var portBaud = CurrentState.Gps.BaudRate;
                    CurrentState.Gps.Disconnect();

                    CurrentState.Gps.PortName = preferred.SerialPort.PortName;
                    CurrentState.Gps.BaudRate = preferred.SerialPort.BaudRate;
                    // The preferred holder is removed, unsubscribed and closed before Connect, so
                    // its port is released before CurrentState.Gps opens it by name.
                    _gpsConnections.Remove(preferred);
                    preferred.DataArrived -= DataArrived;
                    preferred.SerialPort.Close();
                    CurrentState.Gps.Connect();
                    // The chosen port and baud are saved in PersistentState2.
                    CurrentState.PersistentState2.GpsPort = CurrentState.Gps.PortName;
                    CurrentState.PersistentState2.GpsBaud = CurrentState.Gps.BaudRate;
                    CurrentState.PersistentState2.Save();
                    if (hadSerial)
                    {
                        //Old serial port will be disposed since we detached it from CurrentState
                        var sp = new SerialPort(portName, portBaud);
                        // The reopened old port joins the candidates, so it can be promoted again
                        // if it later reports a lower accuracy value.
                        sp.Open();
                        var holder = new GpsConnectionHolder(sp);
                        holder.DataArrived += DataArrived;
                        _gpsConnections.Add(holder);
                    }
                }
            }, 300);
        }

        /// <summary>
        /// This lock is static, so it is shared by every NmeaReceiver instance.
        /// </summary>
        public static object locker = new object();


        public void ReleasePort(string reason, string portName)
        {

        }

        public DeviceType DeviceType => DeviceType.GPS;

        public SerialDeviceControllerMediator Mediator { get; set; }

        /// <summary>
        /// Example output: "Active GPS: COM3,4800", then a separator line, then "Other connected
        /// GPSes: COM5,9600 - ". Each candidate is followed by " - ", including the last one.
        /// </summary>
        public string GetStatusText()
        {
            var result = new StringBuilder();
            result.AppendLine("Active GPS: " + CurrentState.Gps.PortName + "," + CurrentState.Gps.BaudRate);
            if (_gpsConnections.Count > 0)
            {
                result.AppendLine("------------------------");
                result.Append("Other connected GPSes: ");
                foreach (var holder in _gpsConnections)
                {
                    result.Append(holder.SerialPort.PortName);
                    result.Append(",");
                    result.Append(holder.SerialPort.BaudRate);
                    result.Append(" - ");
                }

                result.AppendLine();
            }

            return result.ToString();
        }

        public override string ToString()
        {
            return "External GPS Manager";
        }


        public bool IsDefaultController
        {
            get { return false; }
        }

        public void OnSystemReadyForData()
        {

        }
    }

    /// <summary>
    /// Holds one candidate GPS serial port, reads NMEA lines from it, and tracks the accuracy and
    /// timing taken from its GSA sentences.
    /// </summary>
    public class GpsConnectionHolder
    {
        /// <summary>
        /// Numbers in NMEA fields are parsed with the culture set in CurrentState.Culture.
        /// </summary>
        private readonly CultureInfo NmeaCultureInfo = CurrentState.Culture;
        public SerialPort SerialPort;
        /// <summary>
        /// Stays null until a GSA sentence with a non-empty field 16 arrives. The value is never
        /// cleared after that.
        /// </summary>
        public double? HorizontalAccuracy;
        public DateTime LastMessage;
        /// <summary>
        /// Holds the milliseconds since the previous GSA multiplied by 100, so a 1000 ms gap gives
        /// 100000. LastMessage starts at default(DateTime), so the first value is very large.
        /// </summary>
        public double Frequency;
        public event DataArrived DataArrived;

        public GpsConnectionHolder(SerialPort serialPort)
        {
            SerialPort = serialPort;
            serialPort.DataReceived += serialPort_DataReceived;
        }

        void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Every buffered line is read per DataReceived event. Read and parse failures, including a
                // bad number, are dropped so the event handler never throws.
                while (SerialPort.BytesToRead > 0)
                {
                    // SerialPort.ReadLine blocks until a full line or a timeout, so a partial line
                    // at the end of the buffer can hold up this handler.
                    var line = SerialPort.ReadLine();
                    try
                    {
                        Parse(line);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Parse(string sentence)
        {
            if (sentence.StartsWith("$GPGSA"))
            {
                // Splitting on both ',' and '*' separates the checksum from the last field. In a
                // standard GSA sentence, index 16 is the HDOP field.
                var splitString = sentence.Split(",*".ToCharArray());
                // An upper bound above 16 means the array has at least 18 elements, so index 16
                // can be read.
                if (splitString.GetUpperBound(0) > 16)
                {
                    // Process this one
                    if (!string.IsNullOrEmpty(splitString[16]))
                    {
                        var horAcc = double.Parse(splitString[16], NmeaCultureInfo);
                        Time.UpdateApplicationTime();
                        Frequency = (Time.Now.Subtract(LastMessage).TotalMilliseconds * 100);
                        LastMessage = Time.Now;
                        if (horAcc != HorizontalAccuracy)
                            HorizontalAccuracy = horAcc;
                    }
                }

                // DataArrived is raised for every GSA sentence, even one whose field 16 was empty
                // or too short to parse.
                if (DataArrived != null)
                    DataArrived(this, EventArgs.Empty);
            }
            else if (sentence.StartsWith("$GPRMC"))
            {
                // GPS outputs both RMC and GSA.  But RMC goes out consistently at 1hz.  GSA isn't regular.  We'd
                // like to get GPS position events as regularly as possible, for smooth updates 
                if (DataArrived != null)
                    DataArrived(this, EventArgs.Empty);
            }
        }
    }

}
