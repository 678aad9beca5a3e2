/*
 * Presents a UDP socket as an ISmartSerialPort. Incoming datagrams are bound on every local
 * address at the given port and buffered; outgoing data is sent as broadcasts. The first
 * ReadExistingBytes starts a reader thread that blocks in Receive and appends each datagram to a
 * shared byte list under a lock. Later calls drain that whole list at once. ListenOnce polls the
 * same path until the first data arrives. Static helpers send single datagrams from a fresh socket
 * and keep a periodically refreshed list of IPv4 interfaces.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lorriRo.Adsb;
using System.Net.NetworkInformation;
using lorriRo.Application;
using static lorriRo.Application.Settings.Wifi;

namespace lorriRo.SerialDevices
{
	public class UDPSerialPort : ISmartSerialPort
	{
		public int PortNumber;
		UdpClient _udpClient;
		IPEndPoint _hostEndPoint;

		/// <summary>
		/// Shared by the reader thread, which appends, and by ReadExistingBytes, which drains.
		/// Every access goes through lock(_dataBytes).
		/// </summary>
		private List<byte> _dataBytes = new List<byte>( );
		private int DataBytesSize = 65536;
		private bool _isReadingBytesNow;
		private int _readsSinceDataBytesProcessed;

		public IPAddress BroadcastDestination = IPAddress.Broadcast;

		private Thread _readerThread;
		public int SuccessiveErrors;
		public bool Enabled = false;

		public bool usePacketDelimeter = false;
		public byte packetDelimeter = 0;

		public Action<string> RestartMethod;

		public Brand Brand { get; protected set; } = Brand.UnknownType;
		public string Name { get { return PortName; } }

		public string Tag { get; set; }
		public bool IsUDP { get { return (true); } }
		public string PortName { get; private set; }
		public int ErrorCount { get; protected set; }

		public UDPSerialPort(int portNumber) : this(portNumber, null)
		{
		}

		public UDPSerialPort(int portNumber, Action<string> restartMethod)
		{
			RestartMethod = restartMethod;

			try
			{
				// Capacity is preset above the 65536 soft limit so that bursts past the limit do
				// not immediately reallocate.
				_dataBytes = new List<byte>( DataBytesSize + 4100 );

				PortName = "UDP_Port(" + portNumber + ")";
				PortNumber = portNumber;

				_udpClient = new UdpClient();

				_hostEndPoint = new IPEndPoint(IPAddress.Any, PortNumber);

				_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
				// Binding happens here, not in Open; if another socket already holds the port,
				// Enabled stays false and the listener refuses to start.
				_udpClient.Client.Bind(_hostEndPoint);

				Enabled = true;
				Log.Info("UDPSerialPort() - constructed: {0}", portNumber);
			}
			catch (Exception error)
			{
				// If you fail here with a null socket, it means that another process on the system is already
				// listening to our UDP Port, "_hostEndPoint".

				Enabled = false;

				Log.Error("UDPSerialPort.Construct() - failed: {0}, {1}", portNumber, error);
				return;
			}
		}

		public override string ToString()
		{
			return ("UdpPort[" + PortName + ":" + PortNumber.ToString() + "]");
		}

		public void OnDetectionComplete()
		{
		}

		/// <summary>
		/// Each call compares the loop counter with the value from the previous call. It reports
		/// the loop as stagnant only when no iteration ran in between, or returns null.
		/// </summary>
		private string _MonitorListenLoop()
		{
			if (!Enabled)
			{
				return (null);
			}

			if (_listenLoopCount == _lastListenLoopCount)
			{
				return ("UDPSerialPort Listen Loop is stagnant: " + _lastListenLoopCount);
			}

			_lastListenLoopCount = _listenLoopCount;

			return(null );
		}

		private int _listenLoopCount;
		private int _lastListenLoopCount;

		private Thread _listenThread;

		public  void ListenOnce(string reason, Action<byte[]> callback)
		{
			if (!Enabled)
			{
				Log.Warn("UDPSerialPort.ListenOnce - failed construction: {0}", PortNumber);
				return;
			}

			// Only one listener runs at a time; a second call while one is active is ignored.
			if (_listenThread != null) return;

			_listenLoopCount = 0;

			_listenThread = ThreadHandler.CreateThread("UDPPortListener",
				() =>
				{
					try
					{
						while (true)
						{
							_listenLoopCount++;

							if (_listenThread == null )
							{
								break;
							}

							try
							{
								byte[] incomingUdpBytes = ReadExistingBytes();

								// data received 
								if (incomingUdpBytes != null && incomingUdpBytes.Length > 0)
								{
									Log.Info("UDPSerialPort.Listen() - first packet received: {0}", incomingUdpBytes.Length);
									// The field is cleared before the callback runs, so the
									// callback can itself call ListenOnce again.
									_listenThread = null;

									callback(incomingUdpBytes);

									break;
								}
							}
							catch (Exception ex)
							{
								Log.Error("UDPSerialPort.Listen() - exception: {0}", ex);
								break;
							}

							Utilities.ThreadSleep(400);
						}

						// Clears the field only if it still points to this thread, so a newer
						// listener started from the callback keeps its reference.
						if (_listenThread == Thread.CurrentThread) _listenThread = null;
					}
					catch
					{ }
					finally
					{
						if (_listenThread == Thread.CurrentThread) _listenThread = null;
					}
				});

			_listenThread.IsBackground = true;
			_listenThread.Priority = ThreadPriority.BelowNormal;
			_listenThread.Start();
		}

		public void Dispose()
		{
			Close();

			if (_listenThread != null)
			{
				// Close does not stop the listener, so it is aborted here; it would otherwise keep
				// polling every 400 ms.
				_listenThread.Abort();
			}
		}

		/// <summary>
		/// Close nulls the client, then closes its socket, which ends a blocked Receive.
		/// </summary>
		public bool IsOpen { get { return _udpClient != null; } }

		public void Close()
		{
			Log.Info("UdpSerialPort.Close() called: {0}", PortName );
			var udpClient = _udpClient;
			_udpClient = null;
			udpClient?.Close();
			// Clearing the thread reference is a second stop signal for the read loop, checked
			// after its current Receive returns.
			_readerThread = null;
		}

		/// <summary>
		/// Registered with ThreadHandler as the stop action for the reader thread: closing the
		/// client ends its blocking Receive.
		/// </summary>
		private void _AbortLoop()
		{
			if (_udpClient != null)
			{
				_udpClient.Close();
				_udpClient = null;
			}
		}

		private void _ReadUdpPort_Loop( )
		{
			string restartReason = null;

			try
			{
				// The loop stops when the client or the thread reference is cleared, or the app
				// shuts down. Receive blocks; a Close ends it by closing the socket.
				while( IsOpen && _readerThread != null && !CurrentState.App.IsShuttingDown )
				{
					try
					{
						// Receive overwrites _hostEndPoint with the sender's address, so after the
						// first datagram the field no longer holds the bind address.
						var readBytes = _udpClient.Receive( ref _hostEndPoint );

						if( readBytes != null && readBytes.Length > 0 )
						{
							int overflowBytes = 0;

							// The following statement will thread-lock against ReadExistingBytes()
							lock( _dataBytes )
							{
								if( _isReadingBytesNow )
								{
									Log.WarnLimited( "ReadUdpPort while pulling off data! Lock didn't work!: {0}", readBytes.Length );
								}

								_readsSinceDataBytesProcessed++;

								// This is how far the buffer would exceed 65536 bytes. Only an
								// excess above 4096 is trimmed from the oldest bytes. For example,
								// 65000 buffered + 5000 new gives 3936, so nothing is dropped.
								// 65000 + 6000 gives 4936, so the oldest 4936 bytes go and 66064
								// remain.
								overflowBytes = readBytes.Length + _dataBytes.Count - DataBytesSize;

								if( overflowBytes > 4096 )
								{
									Log.Warn( "_ReadUdpPort() - overflow: {0}, {1}, {2}, {3}", _readsSinceDataBytesProcessed, readBytes.Length, _dataBytes.Count, overflowBytes );

									if( overflowBytes > _dataBytes.Count )
									{
										overflowBytes = _dataBytes.Count;
									}

									if( overflowBytes > 0 )
									{
										_dataBytes.RemoveRange( 0, overflowBytes );
									}
								}

								_dataBytes.AddRange( readBytes );

								if( usePacketDelimeter == true )
								{
									// The delimiter byte marks datagram boundaries in the
									// otherwise merged stream.
									_dataBytes.Add( packetDelimeter );
								}
							}

							// Any excess, even one below the trim threshold, adds a 20 ms pause
							// before the next Receive.
							if( overflowBytes > 0 )
							{
								// This may slow throughput on UDP data output streams, but it may also save
								// important data.  This was identified as an issue when receiving a large
								// dump of dump1090 or other logger data
								Utilities.ThreadSleep( 20 );
							}
						}

						if( SuccessiveErrors != 0 )
						{
							Log.Info( "ReadUdpPort_Loop() - first success after Errors: {0}, {1}", PortName, SuccessiveErrors );
							SuccessiveErrors = 0;
						}
					}
					catch( Exception error )
					{
						// The socket was closed under the blocked Receive: a stop, not an error.
						if( !IsOpen ) break;

						SuccessiveErrors++;
						ErrorCount++;

						Log.Warn( "ReadUdpPort() - exception: {0}, {1}, {2}", ErrorCount, SuccessiveErrors, error );

						// The loop stops at three failures in a row or at 13 failures over the
						// port's lifetime, since ErrorCount is never reset.
						if( SuccessiveErrors >= 3 || ErrorCount > 12 )
						{
							Log.Warn( "Too many errors in ReadUdpPort_Loop(): {0}, {1}", SuccessiveErrors, ErrorCount );

							restartReason = "Too many UDP Exceptions";
							break;
						}
					}
				}

				Log.Warn("Exiting ReadUdpPort_Loop(): {0}, #{1}, {2}, {3}", PortName, PortNumber, IsOpen, _readerThread);

				if (_udpClient != null)
				{
					_udpClient.Close();
					_udpClient = null;
				}

				// With the client gone and the thread cleared, later ReadExistingBytes calls only
				// warn and return empty; they do not start a new reader.
				_readerThread = null;

				if (restartReason != null && RestartMethod != null)
				{
					// The restart runs on the next tick, not on this exiting reader thread.
					Platform.Instance.ExecuteOnNextTick(() =>
					{
						RestartMethod(restartReason);
					});
				}
			}
			catch (Exception ex)
			{
				Log.Error("UDPSerialPort.Loop() - exception: {0}", ex);
			}
		}

		public byte[] ReadExistingBytes()
		{
			byte[] rBytes;

			// Lazy start: the reader thread exists only after the first read. It is also
			// registered with ThreadHandler so _AbortLoop can stop it.
			if (_readerThread == null)
			{
				if (_udpClient == null)
				{
					Log.WarnLimited("UDPSerialPort.ReadExistingBytes() - UDP Client is null: {0}, {1}", PortName, PortNumber);
					return ( _zeroBytes );
				}

				string readerThreadName = PortName + "#" + PortNumber + "-UdpRdr";
				_readerThread = ThreadHandler.CreateThread( readerThreadName, _ReadUdpPort_Loop );
				ThreadHandler.OtherThreads.Add( _readerThread, _AbortLoop );

				// UDP Read loop thread needs some juice
				_readerThread.Priority = ThreadPriority.AboveNormal;

				_readerThread.Start();
			}

			if (AdsbDevice.Playback != null)
			{
				// During playback a single zero byte is returned and the buffer is not drained,
				// though the reader thread still runs.
				return (new byte[1]);
			}

			rBytes = null;

			// -3 means never read; the first call moves it to -2, and after that it holds -1 for
			// an empty read or the byte count.
			if (BytesRead == -3)
			{
				BytesRead = -2;
			}

			lock( _dataBytes )
			{
				_isReadingBytesNow = true;

				if (_dataBytes.Count > 0)
				{
					rBytes = _dataBytes.ToArray();

					if (rBytes.Length != _dataBytes.Count)
					{
						Log.WarnLimited("UdpPort.ReadExistingBytes() - length mismatch!: {0} != {1}", rBytes.Length, _dataBytes.Count);
					}

					// Copy and clear happen under one lock, so no datagram can land between them
					// and be lost.
					_dataBytes.Clear();

					AdsbDevice.PreviousReadsSinceDataBytesProcessed = _readsSinceDataBytesProcessed;

					_readsSinceDataBytesProcessed = 0;
				}

				_isReadingBytesNow = false;
			}

			BytesRead = ((rBytes == null) ? -1 : rBytes.Length);
			if (BytesRead > 0) TotalBytesRead += BytesRead;
			ReadAttempts++;
			return (rBytes == null) ? _zeroBytes : rBytes;
		}

		/// <summary>
		/// Static, so all UDP ports share these counters.
		/// </summary>
		public static int BytesRead = -3;
		public static int TotalBytesRead = 0;
		public static int ReadAttempts = 0;

		private static readonly byte[] _zeroBytes = new byte[0];

		public string ReadLine()
		{
			return null;
		}

		public int BytesToRead() { return -1; }

		public static void BroadcastUdpMessageOldMethod(byte[] data, int port, UdpClient udpClient, string purpose)
		{
			var ep = new IPEndPoint(IPAddress.Broadcast, port);

			if (udpClient == null)
			{
				udpClient = new UdpClient(port);
			}

			// Sends the same datagram twice, 40 ms apart. If no client is passed, a new one is
			// bound to the destination port number.
			udpClient.EnableBroadcast = true;
			udpClient.Send(data, data.Length, ep);

			Utilities.ThreadSleep(40);

			udpClient.Send(data, data.Length, ep);
		}

		static long _broadcastMask = 0;
		static NetworkSendList _sendList=null;
		static NetworkSendList _broadcastList = null;
		static DateTime _nextSendListRebuild = DateTime.MinValue;

		/// <summary>
		/// Collects each distinct IPv4 unicast address on interfaces that are up and support
		/// multicast. Per-interface lookup failures are skipped. The flag only chooses the mask
		/// string stored with the list.
		/// </summary>
		public static NetworkSendList FindBroadcastPorts(bool isBroadcast = false)
		{
			var broadcastableAddresses = new List<IPAddress>();

			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			string broadcastableMask = (isBroadcast == true) ? "0.0.0.0" : "255.255.255.0";

			foreach (NetworkInterface networkInterface in networkInterfaces)
			{
				if (networkInterface.SupportsMulticast && (networkInterface.OperationalStatus == OperationalStatus.Up))
				{
					try
					{
						foreach (UnicastIPAddressInformation unAddr in networkInterface.GetIPProperties().UnicastAddresses)
						{
							if (unAddr.Address.AddressFamily == AddressFamily.InterNetwork)  // IPV4
							{
								var newAddress = unAddr.Address;

								if (!broadcastableAddresses.Contains(newAddress))
								{
									broadcastableAddresses.Add(newAddress);
								}
							}
						}
					}
					catch
					{
					}
				}
			}

			return (new NetworkSendList(broadcastableMask, broadcastableAddresses));
		}

		public static void BroadcastUdpMessage(byte[] data, int port, string purpose, bool logThis)
        {
			BroadcastUdpMessage(data, port, IPAddress.Broadcast, purpose, logThis);
		}

		public static void BroadcastUdpMessage(byte[] data, int port, IPAddress destination, string purpose, bool logThis)
		{
			// The interface list is refreshed at most every 10 seconds and replaced only when its
			// address string changes. The send below uses the destination argument, not this list.
			if (_sendList == null || Time.Now > _nextSendListRebuild )
			{
				NetworkSendList newSendList = FindBroadcastPorts(isBroadcast: false);

				if (_sendList==null || _sendList.InitialCompareString != newSendList.InitialCompareString)
				{
					_sendList = newSendList;
					_broadcastList = _sendList;
					Log.Info("Identified " + newSendList.Addresses.Count + " network interfaces that accept broacdast messages: " + newSendList.InitialCompareString+", "+purpose);
				}

				_nextSendListRebuild = DateTime.Now.AddSeconds(10);
			}

			int bytesSent;

			try
			{
				var remoteEp = new IPEndPoint(destination, port);

				// A new socket with the broadcast option is used and closed for each message, so
				// no socket state is shared between calls. Failures are logged and swallowed.
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
				socket.ReceiveTimeout = 200;

				bytesSent = socket.SendTo(data, remoteEp);

				socket.Close();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited( "BroadcastUdpMessage() - to non-Broadcast Address, failed: {0}, {1}, {2}, {3}",
					purpose, destination, port, ex );
			}
		}

		#region ISmartSerialPort

		/// <summary>
		/// Returns a fixed value so that callers that read BaudRate do not fail; the other serial
		/// settings throw.
		/// </summary>
		int ISmartSerialPort.BaudRate { get { return (42); } }
		int ISmartSerialPort.MaxBaud { get { throw new NotSupportedException(); } }

		int ISmartSerialPort.DataBits { get { throw new NotSupportedException(); } }
		Parity ISmartSerialPort.Parity { get { throw new NotSupportedException(); } }
		StopBits ISmartSerialPort.StopBits { get { throw new NotSupportedException(); } }
		bool ISmartSerialPort.DtrEnable { set { throw new NotSupportedException(); } }

		/// <summary>
		/// Intentionally empty: the socket is bound by the constructor.
		/// </summary>
		void ISmartSerialPort.Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
		{
		}

		public void Write(string line)
		{
			byte[] sendBlindBytes = Encoding.ASCII.GetBytes( line );

			WriteBytes( sendBlindBytes );
		}

		public void WriteBytes( byte[] bytes )
		{
			// Every write targets BroadcastDestination at the same port number the instance
			// listens on.
			BroadcastUdpMessage(bytes, PortNumber, BroadcastDestination, "", false);
		}

		public void WriteLines(string[] lines)
		{
			// Each line gets CRLF and goes out as its own datagram.
			foreach (string line in lines)
			{
				WriteLine(line);
			}
		}

		public void WriteLine( string line )
		{
			this.Write( line + "\r\n" );
		}

		public string ReadExisting()
		{
			byte[] bytes = this.ReadExistingBytes();

			// ASCII decoding turns bytes above 127 into '?'.
			return ( Encoding.ASCII.GetString( bytes ) );
		}
		#endregion

		public class NetworkSendList
		{

			public string Mask;
			public List<System.Net.IPAddress> Addresses;
			public string  InitialCompareString;

			public NetworkSendList(string mask, List<System.Net.IPAddress> addresses)
			{
				Mask = mask;
				Addresses = addresses;
				// This string is captured once at construction; BroadcastUdpMessage compares it to
				// detect interface changes. Two addresses A and B produce "A~B~".
				InitialCompareString = this.ToString();
			}

			public override string ToString()
			{
				if (Addresses == null)
				{
					return ("null");
				}

				var sb = new StringBuilder();

				foreach (IPAddress addr in Addresses)
				{
					try
					{
						sb.Append( addr.ToString() );
						sb.Append( "~" );
					}
					catch( Exception e )
					{
						Log.WarnLimited( "NetworkSendList.ToString() - exception: {0}, {1}", sb.ToString(), e );
					}
				}

				return ( sb.ToString() );
			}
		};
	}
}
