/*
 * Receives SkyView broadcast datagrams on a UDP port. A background thread blocks on the socket and
 * leaves the latest datagram in _rxBytes. Receive, polled by the caller, takes that datagram,
 * parses it as a broadcast message and returns it, or returns null when none is waiting. While the
 * controller has no device address, the sender of a parsed datagram is adopted as the address and
 * the device is configured. Listen must come before Receive, and Close ends both the socket and
 * the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Oanp;
using lorriRo.Application;
using static lorriRo.Application.Settings;

namespace lorriRo.Adsb.Dynon
{
    public class SkyViewWiFi_UDPClient
    {
        private UdpClient _client;

        #region Receive

        private object _rxLock = new object();
        private byte[] _rxBytes;
        private IPEndPoint _remoteEP = null;
        private bool _isRxWaiting = false;
        private Thread _rxThread;
        private Time _rxExpiration;

        /// <summary>
        /// Binds an IPv4 socket to the port with broadcast reception enabled.
        /// </summary>
        public void Listen(int port)
        {
            _client = new UdpClient(port, System.Net.Sockets.AddressFamily.InterNetwork);
            _client.EnableBroadcast = true;
        }

        /// <summary>
        /// Closing the socket makes the receive thread's blocked call fail. After a short pause,
        /// the thread is also aborted. Calling again after the first close does nothing.
        /// </summary>
        public void Close()
        {
            if (_client == null)
                return;

            _client.Close();
            _client = null;
            Utilities.ThreadSleep(20);

            if (_rxThread != null)
            {
                _rxThread.Abort();
            }
        }

        public PB_BcastMsg Receive(ref IPEndPoint remoteEP, out byte[] bytes_in)
        {
            try
            {
                if (_client == null)
                {
                    bytes_in = null;
                    return null;
                }

                // The receive thread is created on the first Receive call and registered so its
                // socket is closed at shutdown.
                if (_rxThread == null)
                {
                    _rxThread = new Thread(_Receive);
                    ThreadHandler.AddShutdownThread(_rxThread, _AbortReceive);
                    _rxThread.Name = "DynonRX";
                    _rxThread.Priority = ThreadPriority.AboveNormal;
                    _rxThread.Start();
                }

                _isRxWaiting = true;

                // At most one 10 ms wait for a datagram; after that, whatever is present is taken.
                if (_rxBytes == null)
                {
                    Utilities.ThreadSleep(10);
                }

                _isRxWaiting = false;

                // Taking and clearing the datagram returns it once and lets the thread fetch the
                // next one.
                bytes_in = _rxBytes;
                _rxBytes = null;

                if (bytes_in == null)
                {
                    return null;
                }

                var msg_in = PB_BcastMsg.Parser.ParseFrom(bytes_in);

                if (DynonController.DynonIpAddress == null)
                {
                    // When the caller's endpoint still shows a 0.0. address, the sender recorded
                    // by the receive thread is used instead.
                    if (remoteEP.ToString().StartsWith("0.0.") && _remoteEP != null)
                    {
                        Log.Warn($"Dynon.Receive - SWAP IpAddress: {remoteEP} vs {_remoteEP}");
                        remoteEP = _remoteEP;
                    }

                    // The endpoint prints as host:port, and only the host part is kept.
                    var ipaddress = remoteEP.ToString().Split(':')[0];
                    if (!ipaddress.StartsWith("0.0."))
                    {
                        Log.Warn($"Dynon.Receive - set IpAddress: {ipaddress}, {remoteEP}");
                        DynonController.DynonIpAddress = ipaddress;
                        DynonController.ConfigureDynon();
                    }
                }

                return msg_in;
            }
            catch(Exception xe)
            {
                Log.Error($"Dynon.UdpClient.Receive() - failed: {xe}");
                bytes_in = null;
                return null;
            }
        }

        private void _AbortReceive()
        {
            if (_client != null)
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Fetches a new datagram only after the previous one was taken or is older than 1200 ms,
        /// so an untaken datagram is replaced after 1.2 s. The loop ends when the socket is
        /// cleared, at app shutdown, or when Close makes the blocking receive throw.
        /// </summary>
        public void _Receive()
        {
            try
            {
                while (_client != null)
                {
                    if (_rxBytes == null || Time.ApplicationTime > _rxExpiration)
                    {
                        var _bytes = _client.Receive(ref _remoteEP);
                        _rxBytes = _bytes;
                        _rxExpiration = Time.ApplicationTime + Time.FromMilliseconds(1200);
                    }

                    if (CurrentState.App.IsShuttingDown)
                        break;

                    Utilities.ThreadSleep(1);
                }
            }
            catch (SocketException xe)
            {
                Log.Warn($"SkyView.Received() - Socket exception: {_rxBytes}, {_rxExpiration}, {xe.Message}");
            }
            catch (Exception xe)
            {
                //close must've been called
                Log.Error($"SkyView.Received() - exception: {_rxBytes}, {_rxExpiration}, {xe}");
            }
         }
        #endregion
    }
}
