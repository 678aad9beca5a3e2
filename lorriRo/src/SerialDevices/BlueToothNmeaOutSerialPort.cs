/*
 * Sends NMEA text lines one way over a Bluetooth RFCOMM serial socket to a paired device.
 * Configure gets the adapter and checks that it is enabled. _GetBTDevice then either reconnects at
 * once to the device name saved in settings, or shows a popup of bonded devices whose selection
 * runs through _SelectBTDevice. _2Configure closes any old socket, stores the device, opens a new
 * socket, saves the device name and only then calls the caller's callback. Failures go into
 * LastErrorMsg and the log, and an exception inside _2Configure also clears the saved name.
 * WriteLine writes UTF-8 bytes plus CR LF; the read members and the other write members throw.
 */
using System;
using System.Text;

using ExternalAccessory;

using Android.Bluetooth;
using Android.OS;
using Android.App;
using Android.Content;
using static lorriRo.Application.Settings.Wifi;

namespace lorriRo.SerialDevices
{
    public class BlueToothNmeaOutSerialPort : ISmartSerialPortBlueTooth
    {
        public string Name => PortName;
        public string Tag { get; set; }

        public bool IsUDP => false;

        public string PortName { get; private set; }
        public int ErrorCount { get; private set; }
        public Brand Brand => Brand.UnknownType;
        public void OnDetectionComplete() { }
  
        /// <summary>
        /// CR LF (13, 10), written after every line, since NMEA sentences end with this pair.
        /// </summary>
        byte[] _eol = [13, 10];
        public BlueToothNmeaOutSerialPort( )
        {
            PortName = "NmeaOut-BlueTooth";
        }

        ///////////////////////
        // ISmartSerialPortBlueTooth

        public bool IsOpen => BTSocket != null && BTSocket.IsConnected;
        /// <summary>
        /// Set only by _2Configure. Open needs it to be non-null whenever BTSocket is null, because
        /// that is when Open builds the socket from this device.
        /// </summary>
        public BluetoothDevice BTDevice { get; private set; }
        public BluetoothSocket BTSocket { get; private set; }
        public string LastErrorMsg { get; private set; }

        /// <summary>
        /// Keeps the user-facing text in LastErrorMsg, while the log gets the separate technical
        /// format string and its arguments.
        /// </summary>
        void SetAndLogLastError( string friendlyMsg, string error, params Object [] args)
        {
            LastErrorMsg = friendlyMsg;
            Log.WarnLimited( error, args);
        }


        /// <summary>
        /// Formats the arguments into LastErrorMsg but hands the same unformatted string and
        /// arguments to the log; with no arguments, as in Configure, the message is stored as
        /// written.
        /// </summary>
        void SetAndLogLastError( string error, params Object [] args)
        {
            LastErrorMsg = string.Format( error, args);
            Log.WarnLimited( error, args);
        }

        /// <summary>
        /// Entry point for connecting. onConfigured is called only after a device has been chosen
        /// and opened, either synchronously when the saved device name matches a bonded device, or
        /// later from the popup. On a missing or disabled adapter it records an error and returns
        /// without calling it.
        /// </summary>
        internal void Configure( Action<BluetoothDevice> onConfigured )
        {
            try
            {
                Adapter             = EAAccessoryManager.SharedAccessoryManager.Adapter;
                if( Adapter == null)
                {
                    SetAndLogLastError( "No Bluetooth support");
                    return;
                }

                if( Adapter.IsEnabled == false )                
                {
                    // Clearing Adapter here means _GetBTDevice is never reached for a disabled
                    // adapter, and the method returns before the trailing BTSocket check.
                    Adapter         = null;
                    SetAndLogLastError( "Bluetooth adapter is not enabled");
                    return;
                }

                // A failing _2Configure catches its own exceptions and sets Adapter to null, so
                // the check below also covers a failed reconnect to the saved device.
                _GetBTDevice( onConfigured);
            }
            catch( Java.IO.IOException ex)
            {
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure Java.IO.IOException: ", ex);
                Adapter     = null;
            }
            catch( Java.Lang.RuntimeException ex)
            {
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure Java.Lang.RuntimeException: ", ex);
                Adapter     = null;
            }
            catch(Exception ex)
            {
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure System.Exception: ", ex);
                Adapter     = null;
            }

            // Reached with a null Adapter only after an exception here or a failed synchronous
            // _2Configure. Dropping the socket reference makes IsOpen report false.
            if( Adapter == null)
                BTSocket    = null;
        }

        /// <summary>
        /// Returns true only when the device is non-null and Close, Open, the settings save and the
        /// callback all complete without throwing. A null device only logs a warning, and the saved
        /// name is kept.
        /// </summary>
        bool _2Configure(Action<BluetoothDevice> callback, BluetoothDevice btDevice)
        {
            try
            {
                if( btDevice == null)
                {
                    Log.Warn( "BlueToothNmeaOutSerialPort.Configure2() - failed");
                }
                else
                {                   
                    // Close must come first: Open only creates a socket when BTSocket is null, so
                    // without it an old device's socket would be reused.
                    Close();                    
                    BTDevice            = btDevice;
                    Open();
                    // The name is stored only after Open has connected, so only a device that
                    // actually connected is picked up automatically by _GetBTDevice next time.
                    CurrentState.Settings.NmeaBlueToothDevice = btDevice.Name;
                    CurrentState.Settings.Save();
                    callback(btDevice);
                    return true;
                }
            }
            catch( Java.IO.IOException ex)
            {
                // Each exception type gets its own user-facing reason. _ShowUserMessage also
                // empties the saved device name, so the next Configure shows the picker instead of
                // retrying the same device.
                _ShowUserMessage("Connection Exception", ex);
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure Java.IO.IOException: ", ex);
                Adapter     = null;
            }
            catch( Java.Lang.RuntimeException ex)
            {
                _ShowUserMessage("Connection Permission Issue", ex);
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure Java.Lang.RuntimeException: ", ex);
                Adapter     = null;
            }
            catch(Exception ex)
            {
                _ShowUserMessage("Unexpected Exception", ex);
                SetAndLogLastError("Can't connect. Make sure serial device is on, and paired with phone/tablet.", "BlueToothNmeaOutSerialPort.Configure System.Exception: ", ex);
                Adapter     = null;
            }

            return false;
        }

        /// <summary>
        /// Message example: reason "Unexpected Exception" with a null ex gives the preface, then
        /// "\n\nReason: Unexpected Exception" and no Error part. The modal is deferred to the next
        /// tick, but the saved device name is cleared and saved immediately.
        /// </summary>
        void _ShowUserMessage( string reason, Exception ex = null )
        {
            string preface  = "lorriRo EFB was unable to connect to a Bluetooth NMEA output adapter.";
            string msg      = preface + "\n\nReason: " + reason + (ex == null ? "" : ("\n\nError: " + ex.Message));

            Platform.Instance.ExecuteOnNextTick( () =>
            {
                iMessageBox.ShowModal( null, msg, "Failed Bluetooth NMEA Out Connection");
            } );

            CurrentState.Settings.NmeaBlueToothDevice = "";
            CurrentState.Settings.Save();
        }

        /// <summary>
        /// Walks the bonded devices in order. The first one whose Name equals the saved name is
        /// configured at once and the popup is dropped, even if earlier devices were already added
        /// to it. Otherwise each device becomes a popup item carrying a (callback, device) tuple.
        /// An empty saved name never auto-matches. The popup shows only when AviationMap.Instance
        /// exists, so without it the callback is not called.
        /// </summary>
        void _GetBTDevice( Action<BluetoothDevice> callback )
        {
            // Grab last bluetooth device from last run
            var lastDevice      = CurrentState.Settings.NmeaBlueToothDevice;
            var hasLastDevice   = !string.IsNullOrEmpty( lastDevice );

            // Build the popup with the device options
            PopupMenu popupMenu = new PopupMenu( "Select BlueTooth Device NMEA Out", Coordinate.Null, Platform.Instance.MousePosition, null );

            foreach( var device in Adapter.BondedDevices )
            {
                if( hasLastDevice && device.Name == lastDevice)
                {
                    _2Configure(callback, device );
                    return;
                }

                popupMenu.AddItem( device.Name, popupMenu.RadioImage(false), (callback,device), _SelectBTDevice);
            }       

            if( AviationMap.Instance != null )
            {
                popupMenu.Show( );
            }
        }

        /// <summary>
        /// data is the tuple packed by _GetBTDevice: Item1 is the caller's callback and Item2 the
        /// chosen device. The confirmation modal is deferred to the next tick.
        /// </summary>
        void _SelectBTDevice(Coordinate coord, System.Drawing.Point mouseLoc, (Action<BluetoothDevice>,BluetoothDevice) data)
        {
            _2Configure( data.Item1, data.Item2);
            
            Platform.Instance.ExecuteOnNextTick( () =>
            {
                iMessageBox.ShowModal( null, "Bluetooth Adapter to NMEA Output is now Connected:\n\n" + data.Item2.Name, "NMEA Output to Bluetooth Success");
            } );
        }
        /// <summary>
        /// Set by Configure and read by _GetBTDevice for the bonded device list; any failure path
        /// sets it back to null.
        /// </summary>
        BluetoothAdapter Adapter { get; set; }


        /// <summary>
        /// Reuses an existing socket and creates one only when BTSocket is null. The UUID is the
        /// standard Bluetooth Serial Port Profile UUID. On SDK 10 and later an insecure RFCOMM
        /// socket is used, which skips the authentication and encryption requirement. Connect
        /// blocks and throws Java.IO.IOException on failure, which _2Configure catches.
        /// </summary>
        public void Open()
        {
            if( BTSocket == null )
            {
                Java.Util.UUID standardUUID = Java.Util.UUID.FromString( "00001101-0000-1000-8000-00805f9b34fb" );
                if( (int) Android.OS.Build.VERSION.SdkInt >= 10 )
                {
                    BTSocket = BTDevice.CreateInsecureRfcommSocketToServiceRecord( standardUUID );
                }
                else
                {
                    BTSocket = BTDevice.CreateRfcommSocketToServiceRecord( standardUUID );
                }
            }

            if( !BTSocket.IsConnected )
            {
                BTSocket.Connect();
            }
        }

        /// <summary>
        /// Does nothing when there is no socket. Setting BTSocket to null makes the next Open build
        /// a fresh socket from BTDevice.
        /// </summary>
        public void Close()
        {
            BTSocket?.Close();
            BTSocket?.Dispose();
            BTSocket = null;
        }

        public void Dispose()
        {
            Close();
        }


        /// <summary>
        /// With no socket or no output stream the line is dropped without an error, so callers can
        /// keep writing while disconnected.
        /// </summary>
        void ISmartSerialPort.WriteLine(string line)
        {
            if( BTSocket == null)
                return;

            System.IO.Stream ostream = BTSocket.OutputStream;
            if( ostream == null)
                return;

            WriteStringAsByteArray( ostream, line);
        }

        /// <summary>
        /// Example: "$GPRMC,..." is sent as its UTF-8 bytes followed by 13, 10. A write failure is
        /// recorded in LastErrorMsg and logged rather than thrown, so a broken link does not
        /// interrupt the caller.
        /// </summary>
        void WriteStringAsByteArray( System.IO.Stream ostream, string line)
        {
            try
            {
                byte[] sendBytes        = System.Text.Encoding.UTF8.GetBytes(line);
                ostream.Write(sendBytes, 0, sendBytes.Length);
                ostream.Write(_eol, 0, _eol.Length);
            }
            catch( Exception ex)
            {
                SetAndLogLastError( "Problem sending NMEA string", "WriteStringAsByteArray exception: {ex}", ex);
            }
        }

        /////////////////////////////////
        // ISmartSerialPort functions

        int ISmartSerialPort.BaudRate       => 9600;
        /// <summary>
        /// Fixed values reported to the serial interface. The parameterised Open overload below
        /// does nothing, because the connection is set up through Configure and the parameterless
        /// Open.
        /// </summary>
        int ISmartSerialPort.MaxBaud        => 9600;
        int ISmartSerialPort.DataBits       => 8;

        System.IO.Ports.Parity ISmartSerialPort.Parity      => System.IO.Ports.Parity.None;
        System.IO.Ports.StopBits ISmartSerialPort.StopBits  => System.IO.Ports.StopBits.None;
        bool ISmartSerialPort.DtrEnable { set { } }
        void ISmartSerialPort.Open( int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits) { }

        /// <summary>
        /// Always -1, because this port has no read side.
        /// </summary>
        public int BytesToRead()
        {
            return -1; 
        }

        /// <summary>
        /// The reading members and the extra write members all throw; WriteLine is the only way
        /// data goes out.
        /// </summary>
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
