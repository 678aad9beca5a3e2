/*
 * A write-only serial port that sends NMEA sentences over a device serial line opened by a native
 * library. _Open gets a file descriptor from ImageUtility.DLL.OpenSerialPort, using the path
 * chosen by PropDevicePortNum and the baud rate from settings. It then sets that number into a
 * Java FileDescriptor through JNI reflection and wraps it in a FileOutputStream. WriteLine sends
 * each sentence as UTF-8 followed by CR LF. Close releases both the stream and the native
 * descriptor, and the read and other write members throw.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using Android.Content;
using Android.Runtime;
using Java.IO;
using Java.Lang;
using Newtonsoft.Json;
using Exception = System.Exception;
using File = System.IO.File;
using String = System.String;

namespace lorriRo.SerialDevices
{
    public class PropDeviceNmeaOutSerialPort : ISmartSerialPortBlueTooth
    {
        private FileOutputStream _propOutStream;
        public string Name => PortName;

        public string Tag { get; set; }

        public bool IsUDP => false;

        public string PortName { get; private set; }

        public int ErrorCount { get; private set; }

        public Application.Settings.Wifi.Brand Brand => Application.Settings.Wifi.Brand.UnknownType;

        public void OnDetectionComplete()
        {
        }

        /// <summary>
        /// A value of -1 means no native port is held. Close calls CloseSerialPort only when this
        /// is 0 or more, then resets it to -1.
        /// </summary>
        int _fileDescriptorIndex = -1;
        /// <summary>
        /// CR LF, written after every sentence.
        /// </summary>
        byte[] _eol = { 13, 10 };

        public PropDeviceNmeaOutSerialPort()
        {
            PortName = "NmeaOut-PropDev";
        }

        /// <summary>
        /// IsOpen only reports whether the output stream exists; it does not track the native
        /// descriptor.
        /// </summary>
        public bool IsOpen
        {
            get { return _propOutStream != null; }
        }

        public string LastErrorMsg { get; private set; }


        /// <summary>
        /// This overload stores the friendly text for display and sends the raw template and
        /// arguments to the log.
        /// </summary>
        private void SetAndLogLastError(string friendlyMsg, string error, params object[] args)
        {
            LastErrorMsg = friendlyMsg;
            Log.WarnLimited(error, args);
        }

        /// <summary>
        /// This overload stores the formatted message as LastErrorMsg.
        /// </summary>
        private void SetAndLogLastError(string error, params object[] args)
        {
            LastErrorMsg = string.Format(error, args);
            Log.WarnLimited(error, args);
        }

        /// <summary>
        /// Passes null to the callback on success, or a reason string on failure.
        /// </summary>
        internal void Configure(Action<string> onConfigured)
        {
            var failureReason = _Open();
            onConfigured(failureReason);
        }

        /// <summary>
        /// The message box is shown on the next tick through Platform.Instance. The saved NMEA
        /// Bluetooth device setting is then cleared and saved.
        /// </summary>
        private void _ShowUserMessage(string reason, Exception ex = null)
        {
            var error = "lorriRo EFB was unable to connect to a Bluetooth NMEA output adapter.";
            var message = error + "\n\nReason: " + reason + (ex == null ? "" : "\n\nError: " + ex.Message);
            
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                iMessageBox.ShowModal(null, message, "Failed Bluetooth NMEA Out Connection");
            });

            CurrentState.Settings.NmeaBlueToothDevice = "";
            CurrentState.Settings.Save();
        }

        /// <summary>
        /// Does nothing if a stream already exists. The failure reason from _Open is discarded
        /// here.
        /// </summary>
        public void Open()
        {
            if (_propOutStream == null)
                _Open();
        }

        private unsafe String _Open()
        {   
            // This local hides the PortName property, so the path comes from current settings each
            // time _Open runs.
            var PortName = CurrentPortName;
            // The path is encoded as ASCII with a trailing NUL and pinned, so native code gets a
            // stable, NUL-terminated string.
            fixed (byte* p = &Encoding.ASCII.GetBytes(PortName + "\0")[0])
            {
                try
                {
                    // A negative return means the native open failed. A value of 0 or more is the
                    // file descriptor number.
                    _fileDescriptorIndex = ImageUtility.DLL.OpenSerialPort((char*)p, BaudRate);
                    if (_fileDescriptorIndex < 0)
                    {
                        Log.Warn("PropDevice-NmeaOutSerialPort.Open() Failed Path: {0} => {1}", _fileDescriptorIndex, PortName);
                        return "Failed to Find COM Port: " + PortName;
                    }

                    var fd = new FileDescriptor();

                    (typeof(FileDescriptor).GetField("_members", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                                            .GetValue(null) as Java.Interop.JniPeerMembers).InstanceFields.SetValue("descriptor.I", fd, _fileDescriptorIndex);

                    Log.Info("PropDevice-NmeaOutSerialPort.Open() - {0} => {1}", _fileDescriptorIndex, PortName);

                    if (fd != null)
                    {
                        _propOutStream = new FileOutputStream(fd);
                        return null;
                    }

                    _propOutStream = null;
                    Log.Warn("PropDevice-NmeaOutSerialPort.Open() - Failed to Open: {0}, {1}", fd, PortName);
                    return "Failed to Open COM Port: " + PortName;
                }
                catch (Exception ex)
                {
                    Log.Error("_OpenPropPort() - failed: {0}, {1}", PortName, ex);
                    return "Exception on Attempt to Open Port: " + PortName;
                }
            }
        }

        public void Close()
        {
            // The stream is closed and set to null first so IsOpen turns false. The native
            // descriptor is then released once and marked as -1.
            _propOutStream?.Close();
            _propOutStream?.Dispose();
            _propOutStream = null;
            if(_fileDescriptorIndex >= 0)
            {
                ImageUtility.DLL.CloseSerialPort(_fileDescriptorIndex);
                _fileDescriptorIndex = -1;
            }
        }

        public void Dispose()
        {
            Close();
        }

        void ISmartSerialPort.WriteLine(string line)
        {
            // Writes made before a successful open are dropped without error.
            if (_propOutStream == null)
                return;

            WriteStringAsByteArray(_propOutStream, line);
        }

        private void WriteStringAsByteArray(FileOutputStream ostream, string line)
        {
            try
            {
                // Two separate writes are made: the UTF-8 sentence bytes, then CR LF.
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);

                ostream.Write(bytes, 0, bytes.Length);
                ostream.Write(_eol, 0, 2);
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the friendly text is left in LastErrorMsg.
                SetAndLogLastError("Problem sending NMEA string", "WriteStringAsByteArray exception: {ex}", ex);
            }
        }

        /// <summary>
        /// A PropDevicePortNum of 42 selects /dev/ttyHSL2; any other value selects /dev/ttyHSL3.
        /// </summary>
        public static string CurrentPortName => CurrentState.Settings.PropDevicePortNum == 42 ? "/dev/ttyHSL2" : "/dev/ttyHSL3";
        /// <summary>
        /// Read from settings whenever it is used, so a changed value takes effect at the next
        /// _Open.
        /// </summary>
        public int BaudRate => CurrentState.Settings.PropDeviceNmeaOutBaudRate;

        int ISmartSerialPort.MaxBaud => 4000000;
        int ISmartSerialPort.DataBits => 8;
        Parity ISmartSerialPort.Parity => Parity.None;
        StopBits ISmartSerialPort.StopBits => StopBits.None;
        bool ISmartSerialPort.DtrEnable { set {} }

        void ISmartSerialPort.Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
        }

        /// <summary>
        /// Returns -1 instead of 0, so nothing can be read from this port.
        /// </summary>
        public int BytesToRead()
        {
            return -1;
        }

        public byte[] ReadExistingBytes()
        {
            throw new Exception("Never used for NMEA out");
        }

        public string ReadLine()
        {
            throw new Exception("No for NMEA");
        }

        public void ListenOnce(string reason, Action<byte[]> callback)
        {
            throw new Exception("don't do this for NMEA out");
        }

        void ISmartSerialPort.WriteLines(string[] lines)
        {
            throw new Exception("Not for NMEA");
        }

        public void WriteBytes(byte[] data)
        {
            throw new Exception("Not for NMEA");
        }

        void ISmartSerialPort.Write(string line)
        {
            throw new Exception("Not for NMEA");
        }

        string ISmartSerialPort.ReadExisting()
        {
            throw new Exception("Not for NMEA");
        }
    }
}
