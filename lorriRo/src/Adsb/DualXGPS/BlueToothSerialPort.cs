/*
 * Presents the accessory session as a serial port, using a Blackjack to hold the session.
 * ListenOnce makes sure a Blackjack exists and is connected, then runs a background thread that
 * polls ReadExistingBytes until a non-empty chunk arrives, hands it to the callback and exits.
 * ReadExistingBytes also watches the accessory and queues one restart of the active AdsbDevice
 * while it stays disconnected. The serial settings and write members of ISmartSerialPort throw
 * NotSupportedException, except BaudRate, which returns a constant.
 */
using System;

using ExternalAccessory;
using Foundation;
using UIKit;

using Log = lorriRo.Log;
using Platform = lorriRo.Platform;
using Time = lorriRo.Time;

using System.IO.Ports;
using System.Threading;
using lorriRo.SerialDevices;
using static lorriRo.Application.Settings;

namespace lorriRo.Adsb.DualXGPS
{
    public class BlueToothSerialPort
        : ISmartSerialPortBlueTooth
    {
        public string   Name            { get { return PortName; } }
        public string   Tag             { get; set; }
        public  bool    IsUDP           { get { return false; } }

        public string   PortName    { get; private set; }
        public  int     ErrorCount  { get; private set; }
        public lorriRo.Application.Settings.Wifi.Brand Brand
        {
            get { return lorriRo.Application.Settings.Wifi.Brand.Dual_XGPS; }
        }

        public void     OnDetectionComplete() {}

        public BlueToothSerialPort()
        {
            PortName        = "DualXGPS-BlueTooth";
        }

        /// <summary>
        /// Non-null while a listener thread is pending; ListenOnce does nothing while it is set.
        /// </summary>
        private Thread      _listenThread = null;
        private Blackjack   _blackjack    = null; 
        private bool        _isReadInProgress = false;
        /// <summary>
        /// Limits restarts to one per disconnected period; reset once the accessory reports
        /// connected again.
        /// </summary>
        private bool        _isRestartQueued  = false;

        /// <summary>
        /// Delivers at most one chunk per call. The first call creates and initialises the
        /// Blackjack, and later calls rescan and open a session. If no session results, no thread
        /// starts and the callback is never called.
        /// </summary>
        public void ListenOnce( string reason, Action<byte[]> callback )
        {
            Log.InfoLimited( "BlueToothSerialPort.Listen() - called: {0}, {1}", Name, reason );

            if ( _listenThread != null ) return;
            
            if ( _blackjack == null )
            {
                _blackjack = new Blackjack();
                _blackjack.Init();
            }
            else if ( _blackjack.IsBlackjackAnAvailableAccessory() )
            {
                _blackjack.OpenSession();
            }

            if ( _blackjack.Session != null )
            {
                _listenThread = lorriRo.Application.ThreadHandler.CreateThread( "UDPPortListener", () =>
                {
                    try
                    {
                        Log.Info( "BlueToothSerialPort.Listen - Thread started." );

                        while ( true )
                        {
                            if ( _listenThread == null ) break;

                            try
                            {
                                byte[] bytes = this.ReadExistingBytes();

                                if ( bytes != null && bytes.Length > 0 )
                                {
                                    // Cleared before the callback, so the callback can call
                                    // ListenOnce again to start the next thread.
                                    _listenThread = null;
                                    callback( bytes );
                                    break;
                                }                          
                            }
                            catch ( Exception ex )
                            {
                                Log.Error( "BlueToothSerialPort.Listen() - exception: {0}", ex );
                                // A read failure ends this thread without calling the callback.
                                break;
                            }
                        }

                        // Clears the field only if it still refers to this thread, so a newer
                        // thread started from the callback stays recorded.
                        if ( _listenThread == Thread.CurrentThread ) _listenThread = null;
                        Log.Info( "BlueToothSerialPort.Listen - Thread ending." );
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if ( _listenThread == Thread.CurrentThread ) _listenThread = null;
                    }
                } );

                _listenThread.IsBackground = true;
                _listenThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                _listenThread.Start();
            }
        }

        /// <summary>
        /// Closes the session and drops the Blackjack, then aborts any pending listener thread;
        /// failures in either step are swallowed.
        /// </summary>
        public void Dispose()
        {
            try 
            {
                if ( _blackjack != null )
                {
                    _blackjack.CloseSession();
                    _blackjack = null;
                }
            }
            catch {}

            try 
            {
                if ( _listenThread != null )
                {
                    _listenThread.Abort();
                }            
            }
            catch  {}
        }

        public bool IsOpen { get { return _blackjack != null && _blackjack.Session != null && _blackjack.IsConnected; } }

        /// <summary>
        /// Unlike Dispose, leaves any listener thread alone and does nothing unless IsOpen.
        /// </summary>
        public void Close()
        {
            if ( IsOpen )
            {
                try
                {
                    _blackjack.CloseSession();
                }
                catch { }
                _blackjack = null;
            }
        }

        /// <summary>
        /// -3 before any read on an open session, -2 just before the first read, then the last
        /// read's length, or -1 for a null result. These counters are static and shared by all
        /// ports.
        /// </summary>
        public static int       BytesRead           = -3;
        public static int       TotalBytesRead      = 0;
        public static int       ReadAttempts        = 0;
        private static readonly byte[]   _zeroBytes = new byte[0];

        /// <summary>
        /// Needs a Blackjack; without one, the first access throws. Returns null when there is no
        /// open session; otherwise it returns the chunk read, with a shared empty array in place of
        /// null.
        /// </summary>
        public byte[] ReadExistingBytes()
        {
            byte[] bytes = null;

            // A disconnected accessory schedules one restart of the active device on the next tick;
            // reading still goes on below until the session is closed.
            if ( _blackjack.Accessory.Connected == false && AdsbDevice.ActiveInstance != null )
            {
                if ( !_isRestartQueued )
                {
                    _isRestartQueued = true;
                    // The restart runs on the next platform tick, not on the listener thread.
                    Platform.Instance.ExecuteOnNextTick( () =>
                    {
                        AdsbDevice.ActiveInstance.RestartConnection( "AccessoryNotConnected" );
                    } );
                }
            }
            else if ( _blackjack.Accessory.Connected )
            {
                _isRestartQueued = false;
            }

            if ( _blackjack.Session == null ) return bytes;
            if ( !_blackjack.IsConnected ) return bytes;

            if ( BytesRead == -3 ) BytesRead = -2;

            bytes      = _blackjack.ReadAvailableData();
            BytesRead = ( bytes == null ) ? -1 : bytes.Length;

            if ( BytesRead > 0 ) TotalBytesRead += BytesRead;
            ReadAttempts++;

            return bytes == null ? _zeroBytes : bytes;
        }

        public string ReadLine()
        {
            // Data is available only through ReadExistingBytes.
            return null;
        }

        public int BytesToRead()
        {
            return -1;
        }

        #region Implementation of ISmartSerialPort

        /// <summary>
        /// Returns a constant; nothing in this class sets or uses a baud rate.
        /// </summary>
        int ISmartSerialPort.BaudRate                 { get { return 42; } }
        int ISmartSerialPort.MaxBaud                  { get { throw new NotSupportedException(); } }
        int ISmartSerialPort.DataBits                 { get { throw new NotSupportedException(); } }
        Parity ISmartSerialPort.Parity                { get { throw new NotSupportedException(); } }
        StopBits ISmartSerialPort.StopBits            { get { throw new NotSupportedException(); } }

        bool ISmartSerialPort.DtrEnable
        {
            set { throw new NotSupportedException(); }
        }

        void ISmartSerialPort.Open( int baudRate, Parity parity, int dataBits, StopBits stopBits )
        {
            throw new NotSupportedException();
        }

        void ISmartSerialPort.WriteLines(string[] lines)
        {
            throw new NotSupportedException();
        }

        public void WriteBytes(byte[] data)
        {
            throw new NotSupportedException();
        }

        void ISmartSerialPort.WriteLine(string line)
        {
            throw new NotSupportedException();
        }

        void ISmartSerialPort.Write(string line)
        {
            throw new NotSupportedException();
        }

        string ISmartSerialPort.ReadExisting()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
