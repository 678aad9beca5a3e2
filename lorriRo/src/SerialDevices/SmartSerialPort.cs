/*
 * Wraps serial ports behind ISmartSerialPort and lists which port names the app may use.
 * SmartSerialPort is the outer layer: it checks the requested baud against a ceiling and catches
 * write and read exceptions. After such an exception it pauses I/O for five seconds.
 * BclSerialPortWrapper owns the System.IO.Ports.SerialPort and counts driver errors in a 15-second
 * window. When errors pile up while the port has been silent, it closes the port and hands the
 * reopen to SerialDeviceControllerMediator. Port names come from settings or from the OS list,
 * minus built-in and excluded ports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using static lorriRo.Application.Settings.Wifi;
using System.Text;
using System.Text.RegularExpressions;

#pragma warning disable CS0618
#pragma warning disable CS0612

namespace lorriRo.SerialDevices
{
	/// <summary>
	/// Delegates to InternalPort, which the constructor always sets to a BclSerialPortWrapper.
	/// WriteLine, WriteLines, BytesToRead and ReadLine share one error backoff; the other I/O
	/// members pass straight through.
	/// </summary>
	public class SmartSerialPort : ISmartSerialPort
	{
		public Application.Settings.Wifi.Brand Brand { get; protected set; } = Application.Settings.Wifi.Brand.UnknownType;
		
		public ISmartSerialPort InternalPort;

		public string Name { get { return PortName; } }

		public string Tag { get; set; }
		public bool IsUDP { get { if (InternalPort == null) return false;  return (InternalPort.IsUDP); } }

		/// <summary>
		/// Until this moment the backoff-guarded methods do nothing: writes are dropped,
		/// BytesToRead returns 0 and ReadLine returns an empty string. MinValue means no backoff is
		/// pending.
		/// </summary>
		private DateTime _resumeSending = DateTime.MinValue;

		private int _errorCount = 0;
		public int ErrorCount { get { return (_errorCount); } }
		
		public string PortName { get; private set; }

		public int BaudRate { get { return (InternalPort.BaudRate); } }
		public int DataBits { get { return (InternalPort.DataBits); } }
		public Parity Parity { get { return (InternalPort.Parity); } }
		public StopBits StopBits { get { return (InternalPort.StopBits); } }

		public bool IsOpen { get { return InternalPort.IsOpen; } }

		public bool DtrEnable { set { InternalPort.DtrEnable = value; } }
		public void OnDetectionComplete() { }

		/// <summary>
		/// Virtual output targets come first, in a fixed order, each only when its setting is on.
		/// Real ports follow. Because this is an iterator, the settings are read when the caller
		/// enumerates, not when it calls.
		/// </summary>
		public static IEnumerable<string> GetUsableNmeaSerialPortNames()
		{
			if ( NmeaOutputController.IsPropDevice )
			{
				yield return "NmeaOut-PropDev";
			}
			if( CurrentState.Settings.SendNmeaToLevil )
			{
				yield return ("Levil");
			}
			if( NmeaOutputController.UseBluetooth )
			{
				yield return ("NmeaOut-BlueTooth");
			}

			foreach (string port in GetUsableSerialPortNames())
			{
				yield return (port);
			}
		}


		public static IEnumerable<string> GetUsableSerialPortNames()
		{
			string[] ports;

			// A non-blank AvailableCOMPorts list replaces OS discovery entirely.
			if (CurrentState.Settings.AvailableCOMPorts.Trim() != "")
			{
				// Splitting on both space and comma leaves empty entries: "COM3, COM4" gives
				// "COM3", "", "COM4".
				ports = CurrentState.Settings.AvailableCOMPorts.Trim().Split(" ,".ToCharArray());
			}
			else
			{
				ports = GetAllPortNames();
			}

			// When ExcludedCOMPorts is blank, its split is a single empty string, so empty names
			// left by the split above are removed as well.
			string[] excludePorts = CurrentState.Settings.ExcludedCOMPorts.Trim().Split(" ,".ToCharArray());

            // LINQ Except also drops duplicates, so a name listed twice in settings comes back
            // once.
            return ports.Except(UsbSerialPorts.GetBuiltinPorts()).Except(excludePorts);
		}

		public static string[] GetAllPortNames()
		{
			List<string> ret = new List<string>();

			foreach (string port in SerialPort.GetPortNames())
			{
				if (!string.IsNullOrEmpty(port))
				{
					ret.Add(port);
				}
			}

			return (ret.ToArray());
		}

		/// <summary>
		/// Only builds the wrapper; no SerialPort exists until Open is called.
		/// </summary>
		public SmartSerialPort(string portName)
		{
			PortName = portName;
			InternalPort = new BclSerialPortWrapper(portName);
		}

		private static bool IsFTDIPort(string portName)
		{
			Regex port = new Regex(@"COM\d+", RegexOptions.IgnoreCase);
			return (!port.IsMatch(portName));
		}
		
		public void Dispose()
		{
			if (InternalPort != null)
				InternalPort.Dispose();
		}

		public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
		{
			// Requests above the wrapper's ceiling are refused. For example, 1000000 > 921600 logs
			// a warning and closes any port already open instead of opening.
			if (baudRate <= InternalPort.MaxBaud)
			{
				InternalPort.Open(baudRate, parity, dataBits, stopBits);
				Log.Info("SmartSerialPort.Opened(): {0}, {1}bps == {2}bps", PortName, baudRate, InternalPort.BaudRate);
			}
			else
			{
				Log.Warn("SmartSerialPort.Open() - failed, too fast: {0} > {1}bps, {2}", baudRate, InternalPort.MaxBaud, PortName );
				InternalPort.Close();
			}
		}

		public void Close()
		{
			try
			{
				if (InternalPort.IsOpen)
					InternalPort.Close();
			}
			catch (Exception exception)
			{
				Log.Exceptions.Log("SmartSerialPort.Close", exception);
			}
		}

		public int MaxBaud
		{
			get
			{
				if (InternalPort != null)
					return (InternalPort.MaxBaud);

				// Returned only while InternalPort is null, which the constructor never leaves it.
				return (130000);
			}
		}

		/// <summary>
		/// Write several lines to the serial port
		/// </summary>
		/// <param name="lines"></param>
		public void WriteLines(string[] lines)
		{
			try
			{
				// After a caught exception, the next five seconds of calls are ignored rather than
				// retried.
				if (Time.Now > _resumeSending)
				{
					if (lines != null)
                    {
						InternalPort.WriteLines(lines);
                    }
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("SmartSerialPort.WriteLines", ex);
				// Each failure pushes the resume time five seconds past the latest failure and
				// adds to ErrorCount, which is never reset here.
				_resumeSending = Time.Now.AddSeconds(5);
				_errorCount++;
			}
		}

		/// <summary>
		/// Write a string to the serial port
		/// </summary>
		/// <param name="line"></param>
		public void WriteLine(string line)
		{
			try
			{
				if ( Time.Now > _resumeSending )
				{
					InternalPort.WriteLine( line );
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("SmartSerialPort.WriteLine", ex);
				_resumeSending = Time.Now.AddSeconds( 5 );
				_errorCount++;
			}
		}

		/// <summary>
		/// Write a string to the port without a line ending
		/// </summary>
		/// <param name="line"></param>
		public void Write(string line)
		{
			// No try/catch and no backoff check here, so exceptions from the wrapper reach the
			// caller.
			InternalPort.Write(line);
		}

		public void WriteBytes(byte[] bytes)
		{
			InternalPort.WriteBytes(bytes);
		}

		public byte[] ReadExistingBytes() { return (InternalPort.ReadExistingBytes()); }

		/// <summary>
		/// Read all the data in the serial port.
		/// </summary>
		/// <returns></returns>
		public string ReadExisting()
		{
			return (InternalPort.ReadExisting());
		}

		public int BytesToRead()
		{
			try
			{
				// Reports 0 both during backoff and when the port is closed, so callers cannot
				// tell these cases from an empty buffer.
				if (Time.Now > _resumeSending)
				{
					if (IsOpen)
					{
						return (InternalPort.BytesToRead());
					}
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("SmartSerialPort.BytesToRead", ex);
				_resumeSending = Time.Now.AddSeconds(5);
				_errorCount++;
			}

			return (0);
		}

		/// <summary>
		/// Utility function to read a string with out a CR or LF in it.
		/// </summary>
		/// <returns></returns>
		public string ReadLine()
		{
			try
			{
				if (Time.Now > _resumeSending)
				{
					return ( InternalPort.ReadLine() );
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("SmartSerialPort.ReadLine", ex);
				_resumeSending = Time.Now.AddSeconds(5);
				_errorCount++;
			}

			// Reached during backoff and after an exception; the caller gets an empty string in
			// both cases.
			return ("");
		}

		public void ListenOnce(string reason, Action<byte[]> callback)
		{
			throw new NotSupportedException();
		}

		~SmartSerialPort()
		{
			// The finalizer closes the port, so a wrapper that is never disposed still releases
			// the device when collected.
			Close();
		}

		/// <summary>
		/// Owns the SerialPort and recreates it on every reconfiguring Open. The requested settings
		/// are kept in fields so that Open() with no arguments can restore them and the BaudRate
		/// getter can fall back to them.
		/// </summary>
		public class BclSerialPortWrapper : ISmartSerialPort
		{
			public SerialPort InternalPort;

			public Application.Settings.Wifi.Brand Brand { get; protected set; } = Application.Settings.Wifi.Brand.UnknownType;
			private bool _isOpen = false;
			private int _errorCount = 0;

			private int _baudRate;
			private Parity _parity;
			private int _dataBits;
			private StopBits _stopBits;

			private bool _disablePort = false;
			/// <summary>
			/// End of the current 15-second error-counting window. Once it passes, the next error
			/// starts a new count from zero.
			/// </summary>
			private Time _expireTimeForPortErrors;
			/// <summary>
			/// Set 20 seconds ahead after an error-driven reset; until then, error bursts cannot
			/// trigger another reset.
			/// </summary>
			private Time _earliestTimeToRestart;

			private int _bytesWritten;
			private int _bytesWrittenThreshold;
			private int _lastWriteTicks;
			private int _bitsStillSending;
			/// <summary>
			/// Stamped by every successful write or read; _OnError measures silence from it.
			/// </summary>
			private Time _lastSuccessfulTransmission;
			/// <summary>
			/// Running count per error kind. It is only ever incremented, never reset or read here.
			/// </summary>
			private Dictionary<string, int> _errorCounts = new Dictionary<string, int>();

			public string Name { get { return "BclSerialPort"; } }
			public string Tag { get; set; }
			public bool IsUDP { get { return (false); } }
			public string PortName { get; private set; }

			public void OnDetectionComplete()
			{
			}

			public int BaudRate
			{
				get
				{
					try
					{
						// The live value is preferred, but a mismatch with the requested rate is
						// logged.
						if (InternalPort.BaudRate != _baudRate)
							Log.WarnLimited("BaudRates do not agree: {0}, {1} != {2}bps", PortName, _baudRate, InternalPort.BaudRate);

						return InternalPort.BaudRate;
					}
					catch (Exception ex)
					{
						Log.WarnLimited("Erorr reading SerialPort BaudRate: {0}, {1}, {2}", PortName, _baudRate, ex.Message);
						// If the live port cannot be read (for example, InternalPort is null
						// before the first Open), the requested rate is returned instead.
						return (_baudRate);
					}
				}
			}

			public int DataBits { get { return InternalPort.DataBits; } }

			public Parity Parity { get { return InternalPort.Parity; } }

			public StopBits StopBits { get { return InternalPort.StopBits; } }

			public bool IsOpen
			{
				get
				{
					// All three must hold: the flag tracks this class's own Open and Close, and
					// the null check covers the time before the first Open.
					return ((_isOpen) && (InternalPort != null) && (InternalPort.IsOpen));
				}
			}

			public bool DtrEnable { set { InternalPort.DtrEnable = value; } }

			public int ErrorCount { get { return (_errorCount); } }


			public BclSerialPortWrapper(string portName)
			{
				PortName = portName;
			}

			public void Dispose()
			{
				// Close runs before Dispose so the ErrorReceived handler is removed while the port
				// still exists.
				if (InternalPort != null)
				{
					Close();
					InternalPort.Dispose();
				}
			}

			public void Open()
			{
				Log.Info("Reopening SerialPort: {0}", PortName);
				// Reuses the settings of the last Open call; before any such call these are zero
				// or default values.
				Open(_baudRate, _parity, _dataBits, _stopBits);

				if (_isOpen == false)
				{
					// If reopening fails, the retry is left to the mediator's port scan instead of
					// looping here.
					_DisposeAndReopen();
				}
			}

			private void _DisposeAndReopen()
			{
				// Time.Zero asks for the next port check without delay. The name and baud tell
				// that scan which port to reopen; it gets 40 attempts.
				SerialDeviceControllerMediator.Instance.SetEarliestTimeToCheckPorts(
					"DisposeReopen", Time.Zero);

				SerialDeviceControllerMediator.Instance.ReOpenComPortTriesLeft = 40;
				SerialDeviceControllerMediator.Instance.ReOpenComPortName = PortName;
				SerialDeviceControllerMediator.Instance.ReOpenComPortBaud = _baudRate;

				Log.Warn("SerialPort.DisposeAndReopen() - failed, allowing retry on Port finding: {0}, {1}bps", PortName, _baudRate);
			}

			public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
			{
				try
				{
					// When the port is not open, the first test short-circuits, so the getters
					// that read InternalPort are not reached. An open port with identical settings
					// is left untouched.
					if (!IsOpen || BaudRate != baudRate || Parity != parity ||
						DataBits != dataBits || StopBits != stopBits)
					{
						// The old port must be closed before a new SerialPort is created for the
						// same name; the OS would refuse a second open.
						Close();

						_baudRate = baudRate;
						_parity = parity;
						_dataBits = dataBits;
						_stopBits = stopBits;

						InternalPort = new SerialPort(PortName,
							baudRate,
							parity,
							dataBits,
							stopBits);

						InternalPort.WriteBufferSize = 4096;

						Log.Info("SmartSerialPort.Opened(): {0}, {1}({2})bps, {3}, {4}, {5}", PortName, baudRate, BaudRate, parity, dataBits, stopBits);

						// The handler is attached before Open so that driver errors during opening
						// are counted too.
						InternalPort.ErrorReceived += Port_ErrorReceived;

						// This may fix some FTDI port crashes
						InternalPort.WriteTimeout = 1000;

						InternalPort.Open();
						_isOpen = true;
					}
				}
				catch (Exception exception)
				{
					Log.Error("BclSerialPort.Open()- failed: {0}, {1}, {2}, {3}", PortName, _isOpen, baudRate, exception);
					// A failed open counts as an error like any driver error, so repeated failures
					// can trigger the reset logic.
					_isOpen = false;
					_OnError("OpenFailed");
				}
			}

			private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
			{
				_OnError(e.EventType.ToString());
			}

			/// <summary>
			/// Debounces bursts of errors. The first error after the window expires zeroes the
			/// count and starts a new 15-second window. The seventh error inside one window is
			/// checked against the restart hold-off and against how long the port has been silent.
			/// </summary>
			private void _OnError(string errorType)
			{
				int errorCount;

				_errorCounts.TryGetValue(errorType, out errorCount);

				// TryGetValue leaves errorCount at 0 for a new key, so the first error of a kind
				// is stored as 1.
				_errorCounts[errorType] = (errorCount = (errorCount + 1));

				if (Time.ApplicationTime > _expireTimeForPortErrors)
				{
					_errorCount = 0;
					_expireTimeForPortErrors = Time.ApplicationTime + Time.FromSeconds(15);
				}

				_errorCount++;

				// For example, errors at 0s through 6s reach a count of 7 within the window
				// started at 0s. That meets this test once _earliestTimeToRestart has passed.
				if ((Time.ApplicationTime > _earliestTimeToRestart) && (_errorCount >= 7))
				{
					Time elapsed = Time.ApplicationTime - _lastSuccessfulTransmission;

					Log.Warn("PortErrorReceived() - sequence expired, resetting count: {0}, {1}, {2}bps, {3}, {4}, {5}", _errorCount, PortName, _baudRate, IsOpen, errorType, elapsed);

					if (elapsed.Milliseconds > 15000)
					{
						_ResetPortOnError();
					}
				}
			}

			private void _ResetPortOnError()
			{
				Log.Warn("######### Rapid Serial Port Exceptions Detected, restarting this port!: {0}, {1}, {2}, {3}bps", IsOpen, PortName, _errorCount, _baudRate);

				// Zeroing the count and setting the hold-off before Close means an error raised
				// while closing cannot start a second reset.
				_errorCount = 0;

				_earliestTimeToRestart = Time.ApplicationTime + Time.FromSeconds(20);

				Close();
				// Dispose calls Close again; that second call is harmless because IsOpen is
				// already false.
				Dispose();

				Log.Warn("Restarting Port, Delayed: {0}", PortName);
				_DisposeAndReopen();
			}

			public void Close()
			{
				if (IsOpen)
				{
					// The flag is cleared before closing, so IsOpen reads false even if
					// SerialPort.Close throws.
					_isOpen = false;

					try
					{
						InternalPort.Close();
						InternalPort.ErrorReceived -= Port_ErrorReceived;
					}
					catch (Exception ex)
					{
						Log.Error("SerialPort.Close() - exception on Discard: {0}, {1}", this, ex);
					}
				}
			}

			public void WriteLines(string[] lines)
			{
				// Null entries are skipped and the others are sent in order, each with CRLF added.
				if (lines != null)
				{
					foreach (string line in lines)
						if (line != null)
							WriteLine(line);
				}
			}

			/// <summary>
			/// Does nothing on a closed port. Otherwise it writes in pieces of at most 60 bytes;
			/// for example, 150 bytes go out as 60, 60 and 30.
			/// </summary>
			public void WriteBytes(byte[] data)
			{
				if (!IsOpen)
					return;

				int position = 0;

				while (position < data.Length)
				{
					int chunkLength = 60;
					if (chunkLength > data.Length - position)
					{
						chunkLength = data.Length - position;
					}

					_WaitForTransmission(chunkLength);

					InternalPort.Write(data, position, chunkLength);

					position += chunkLength;

					_lastSuccessfulTransmission = Time.ApplicationTime;
				}
			}

			public void WriteLine(string line)
			{
				if (System.Environment.OSVersion.Version.Major == 6) // Windows 7
				{
					// On this branch the text is converted to ASCII bytes and sent through the
					// 60-byte chunked path. Characters outside ASCII are sent as '?'.
					var bytes = System.Text.Encoding.ASCII.GetBytes(line + "\r\n");

					WriteBytes(bytes);

					_lastSuccessfulTransmission = Time.ApplicationTime;
				}
				else
				{
					_WaitForTransmission(line.Length);

					if (IsOpen)
					{
						// SerialPort.Write with a string uses the port's own Encoding and appends
						// CRLF explicitly rather than using NewLine.
						InternalPort.Write(line + "\r\n");

						_lastSuccessfulTransmission = Time.ApplicationTime;
					}
				}
			}

			public void Write(string line)
			{
				if (System.Environment.OSVersion.Version.Major == 6) // Windows 7
				{
					var bytes = System.Text.Encoding.ASCII.GetBytes(line);

					WriteBytes(bytes);

					_lastSuccessfulTransmission = Time.ApplicationTime;
				}
				else
				{
					_WaitForTransmission(line.Length);

					if (IsOpen)
					{
						InternalPort.Write(line);

						_lastSuccessfulTransmission = Time.ApplicationTime;
					}
				}
			}

			private void _WaitForTransmission(int length)
			{
			}

			/// <summary>
			/// Reads exactly the count reported at this moment. Bytes that arrive during the call
			/// stay for the next read.
			/// </summary>
			public byte[] ReadExistingBytes() { if (!IsOpen) return new byte[] { }; var dataBytes = new byte[InternalPort.BytesToRead]; InternalPort.Read(dataBytes, 0, dataBytes.Length); _lastSuccessfulTransmission = Time.ApplicationTime; return (dataBytes); }

			/// <summary>
			/// Read all the data in the serial port.
			/// </summary>
			/// <returns></returns>
			public string ReadExisting()
			{
				if (IsOpen)
				{
					var ret = InternalPort.ReadExisting(); _lastSuccessfulTransmission = Time.ApplicationTime; return (ret);
				}
				return ("");
			}

			/// <summary>
			/// Read the availble bytes in the serial port
			/// </summary>
			/// <returns></returns>
			public int BytesToRead()
			{
				try
				{
					if (IsOpen)
					{
						// Returns 0 on a closed port without counting an error. Only an exception
						// here feeds _OnError.
						return InternalPort.BytesToRead;
					}
				}
				catch (Exception bytesToReadEx)
				{
					_OnError("BytesToRead.Failed." + bytesToReadEx.GetType().Name);
					return (0);
				}
				return 0;
			}

			/// <summary>
			/// Utility function to read a string with out a CR or LF in it.
			/// </summary>
			/// <returns></returns>
			public string ReadLine()
			{
				if (IsOpen)
				{
					// SerialPort.ReadLine blocks until its NewLine arrives; no ReadTimeout is set
					// on this port, so the wait has no time limit.
					var ret = InternalPort.ReadLine(); _lastSuccessfulTransmission = Time.ApplicationTime; return (ret);
				}
				return ("");
			}

			public void ListenOnce(string reason, Action<byte[]> callback)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// The ceiling SmartSerialPort.Open checks requested rates against.
			/// </summary>
			public int MaxBaud { get { return (921600); } }
		}
	}
}
