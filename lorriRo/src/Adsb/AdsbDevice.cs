using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using static lorriRo.Application.Settings.Wifi;
using lorriRo.SerialDevices;
using static lorriRo.UI;
using static lorriRo.Utilities;

using Paths = lorriRo.Utilities.Paths;
using lorriRo.Adsb.Messages;
using lorriRo.MapLayers;

namespace lorriRo.Adsb
{
	/// <summary>
	/// Instance fields hold one connection's buffers, caches and timers, while the statics hold
	/// counters, recording and playback that every instance shares.
	/// </summary>
	public class AdsbDevice
	{
		#region Public - Static methods

		public static bool IsRawDataLoggingEnabled = false; //setting this here to prevent the NavWorx version from kicking on in the very first start-up
		/// <summary>
		/// True only when logging is switched on and the recorder has actually been created;
		/// enabling alone leaves HasRawDataLoggingStarted false until the next bytes arrive.
		/// </summary>
		public static bool IsRawDataLoggingEnabledAndStarted
		{
			get { return (IsRawDataLoggingEnabled && HasRawDataLoggingStarted); }
		}
		/// <summary>
		/// Set by StartAdsbLoggerNow and cleared by ToggleAdsbLogging on enable, so a new recorder
		/// is opened for the next data read.
		/// </summary>
		public static bool HasRawDataLoggingStarted = false;

		/// <summary>
		/// Turns raw-byte recording on or off and stores the choice in the settings. Enabling only
		/// arms the flags; _DecodeAdsbBytes creates the recorder when data next arrives. Disabling
		/// closes and drops any recorder. A call that repeats the current state returns before
		/// saving anything.
		/// </summary>
		public static void ToggleAdsbLogging(bool enableIt)
		{
			Log.Warn("ToggleAdsbLogging() = {0}", enableIt);
			if(enableIt == IsRawDataLoggingEnabled) return;

			if (enableIt == false)
			{
				IsRawDataLoggingEnabled = false;

				if (Recorder != null)
				{
					Recorder.Close();
					Recorder = null;
					CurrentState.App.MessageControl.AddMessage(10f, "ADSB Recording Stopped...");
				}
			}
			else
			{
				// Cleared so that _DecodeAdsbBytes calls StartAdsbLoggerNow again and opens a
				// fresh recording instead of reusing the one closed on disable.
				HasRawDataLoggingStarted = false;
				IsRawDataLoggingEnabled = true;
			}

			//always store any change the user makes to this...
			CurrentState.Settings.EnableAdsbLogging = IsRawDataLoggingEnabled;
			CurrentState.Settings.Save();
		}

		/// <summary>
		/// Opens a new AdsbStreamRecorder and marks logging as started; _DecodeAdsbBytes calls it
		/// on the first data chunk after logging is enabled.
		/// </summary>
		public static void StartAdsbLoggerNow()
		{
			Recorder = new AdsbStreamRecorder();
			Recorder.StartRecording();
			Log.MaxBytesNormal = 1000000;
			HasRawDataLoggingStarted = true;
			CurrentState.App.MessageControl.AddMessage(10f, "ADSB Recording has Started...");
		}
		public static int ActivePortNumber = -1; //for debugging to help classify the current session


		#endregion

		#region Public - Nexrad blocks

		public static int PreviousReadsSinceDataBytesProcessed;

#pragma warning disable 0414
		/// <summary>
		/// Static, so recording and playback are shared by every instance. While Playback is set,
		/// _DecodeAdsbBytes reads from it instead of the port, and it clears Playback when playback
		/// runs out.
		/// </summary>
		public static AdsbStreamRecorder Recorder;
		public static AdsbStreamPlayback Playback;
		public static bool IsPlaybackAutoStarted = false;
#pragma warning restore

		/// <summary>
		/// Radar coverage.
		/// </summary>
		public static GeoRectangle RegionalNexradCoverage;

		private ISmartSerialPort _SerialPort;
		public ISmartSerialPort SerialPort
		{
			get { return _SerialPort; }
			set { _SerialPort = value; }
		}

		/// <summary>
		/// Raised from the decode thread with the message type and raw bytes, for Clarity and
		/// DualXGPS190 AHRS messages and for 12-byte status messages whose second byte is 1.
		/// </summary>
		public Action<MessageType, byte[]> AHRSReceived;
		/// <summary>
		/// Raised from the decode thread for Pathfinder status messages whose third byte is 2.
		/// </summary>
		public Action<byte[]> PathfinderAHRSReceived;

		/// <summary>
		/// Counts only real changes of ConnectedAdsbType; see the setter.
		/// </summary>
		int _setCount = 0;

		/// <summary>
		/// The setter accepts the first 19 changes of brand, logs once on the 20th, and ignores
		/// that change and every later one, so alternating detections stop flipping the value from
		/// then on. Assigning the current value does nothing and is not counted.
		/// </summary>
		public Brand ConnectedAdsbType
		{
			get { return connectedAdsbType; }
			set {
				if (value != connectedAdsbType)
				{
					_setCount++;
					if (_setCount < 20)
					{
						Log.Info("AdsbDevice.ConnectedType.Set(): {0} => {1}", connectedAdsbType, value);
						connectedAdsbType = value;
					}
					else if (_setCount == 20)
					{
						Log.Info("AdsbDevice.ConnectedType Thrashing, disabling setting this property");
					}
				}
			}
		}
		/// <summary>
		/// Starts as UnknownType. The Stratus III check in the message loop fires only while the
		/// brand is at or below this enum value.
		/// </summary>
		Brand connectedAdsbType = Brand.UnknownType;

		public bool IsSkyguard
		{
			get
			{
				return (ConnectedAdsbType == Brand.SkyGuardTWX_Receiver
					|| ConnectedAdsbType == Brand.SkyGuardTWX_VisionPro_Transceiver);
			}
		}

		public bool IsStratux
		{
			get
			{
				return (ConnectedAdsbType == Brand.Stratux);
			}
		}

		public bool IsDynonSkyView
		{
			get
			{
				return (ConnectedAdsbType == Brand.Dynon_SkyView);
			}
		}

		/// <summary>
		/// Raised from the decode thread with the raw message bytes; a SkyGuardTWX message raises
		/// both the data event and the status event.
		/// </summary>
		public event Action<byte[]> LEVILDataReceived;
		public event Action<byte[]> iLEVILDataReceived;
		public event Action<byte[]> SkyGuardTwxDataReceived;
		public event Action<byte[]> SkyGuardTwxACKReceived;
		public event Action<byte[]> SkyGuardStatusMessageReceived;

		/// <summary>
		/// Maps each ground-station position seen in uplinks to a stamp set 10 seconds after its
		/// last write. _ExpireTowers removes entries whose stamp is more than 60 seconds old.
		/// Writes and removals lock the dictionary itself.
		/// </summary>
		public Dictionary<Coordinate, Time> _groundStationLocations = new Dictionary<Coordinate, Time>();
		public Dictionary<Coordinate, Time> GroundStationLocations { get { return _groundStationLocations; } }

		/// <summary>
		/// Cached text reports keyed by the trimmed four-character station id that ParseDlac cuts
		/// at a fixed offset. Initialize loads them from disk, and the decode path saves the ones
		/// marked dirty.
		/// </summary>
		public StringDictionary Pireps { get; private set; }
		public StringDictionary Tafs { get; private set; }
		public StringDictionary Winds { get; private set; }
		public StringDictionary Metars { get; private set; }

		/// <summary>
		/// Builds a box around the aircraft, keeps the known ground stations inside it, and returns
		/// their bounding box padded on every side; the result is also stored in
		/// RegionalNexradCoverage. Longitude extents are multiplied by one over the CosOf value of
		/// the latitude, plus a fixed margin. If CosOf returns 0.5, the outer longitude extent is
		/// 11599872 × 2 + 98304 = 23298048 base units and the padding is 4063232 × 2 + 98304 =
		/// 8224768. With no stations it returns the default rectangle and leaves
		/// RegionalNexradCoverage unchanged.
		/// </summary>
		public GeoRectangle UpateRegionalNexradCoverage(out GeoRectangle areaOfInterest)
		{
			var coverage = default(GeoRectangle);
			var center = CurrentState.Aircraft.Location;
			double lonScale = 1.0 / center.Latitude.CosOf();

			int latExtent = 11599872;
			int lonExtent = (int)(latExtent * lonScale) + 98304;
			areaOfInterest = _CreateRect(center, latExtent, lonExtent);
			if (GroundStationLocations.Count == 0)
				return default(GeoRectangle);

			// Stations outside the area of interest are skipped, so distant towers do not stretch
			// the coverage box.
			foreach (var station in ActiveInstance.GroundStationLocations.Keys)
			{
				if (areaOfInterest.ContainsCoord(station))
					coverage.ExtendIfNeeded(station);
			}

			// A smaller extent pads the station box outward, so the coverage reaches past the
			// outermost stations.
			latExtent = 4063232;
			lonExtent = (int)(latExtent * lonScale) + 98304;
			coverage.MaxCoordinate.Latitude.BaseUnits += latExtent;
			coverage.MaxCoordinate.Longitude.BaseUnits += lonExtent;
			coverage.MinCoordinate.Latitude.BaseUnits -= latExtent;
			coverage.MinCoordinate.Longitude.BaseUnits -= lonExtent;
			RegionalNexradCoverage = coverage;
			return RegionalNexradCoverage;
		}

		/// <summary>
		/// Returns the rectangle spanning the center plus or minus the given latitude and longitude
		/// extents, in base units.
		/// </summary>
		GeoRectangle _CreateRect(Coordinate ctr, int ltExtentBU, int lgExtentBU)
		{
			var max = Coordinate.FromBaseUnits(ctr.Latitude.BaseUnits + ltExtentBU, ctr.Longitude.BaseUnits + lgExtentBU);
			var min = Coordinate.FromBaseUnits(ctr.Latitude.BaseUnits - ltExtentBU, ctr.Longitude.BaseUnits - lgExtentBU);
			return new GeoRectangle(min, max);
		}

		#endregion

		#region Public - Nexrad events

		/// <summary>
		/// Each event starts with an empty handler, so raising DlacReceived needs no null check.
		/// </summary>
		public event Action<string> DlacReceived = delegate (string x) { };
		public event Action<NexradImageData> NexradBlocksUpdated = delegate (NexradImageData x1) { };
		public event Action<NexradImageData> ConusBlocksUpdated = delegate (NexradImageData x1) { };

		/// <summary>
		/// True until the first regional NEXRAD group closes. That first group is published only if
		/// it spanned long enough to be a whole frame rather than the tail of one already in
		/// progress.
		/// </summary>
		bool _isFirstNexradFrame = true;

		#endregion

		#region Public - Firmware and Battery

		public int FirmwareMajorVersion { get; private set; }

		public int FirmwareMinorVersion { get; private set; }

		/// <summary>
		/// Set from Pathfinder status messages; GetStatusText shows a battery line only when this
		/// is above zero.
		/// </summary>
		public byte BatteryPercent { get; private set; }

		public BatteryChargeEnum BatteryChargeStatus { get; private set; }

		public enum BatteryChargeEnum
		{
			Unknown = 0,
			NotCharging = 1,
			Charging = 2
		};

		#endregion

		#region Public - Traffic

		/// <summary>
		/// Holds the dictionary TrafficReport.ExistingReports returned at Initialize, keyed by the
		/// raw aircraft id. The stale check removes reports not decoded for 90 seconds.
		/// </summary>
		public Dictionary<uint, TrafficReport> Traffic { get; private set; }

		#endregion

		#region Public - Stats

		/// <summary>
		/// Counters and last-seen times for one statistics session, read by the status texts and
		/// the periodic logs. Time fields start at Time.MinimumValue, which the status code treats
		/// as nothing received yet.
		/// </summary>
		public class ADSBStats
		{
			public int TotalBytesRead;
			public int CurrentBps;

			public int BadCRC;
			public int GoodCRC;
			public int MessagesReceived;
			public int FramesReceived;
			public int FramesEmpty;
			public int FrameBytesEmpty;
			public int TotalFrameBytes;
			public int BadMessages;
			public int PirepUpdates;
			public int TafUpdates;
			public int WindUpdates;
			public int MetarUpdates;
			public int TfrUpdates;
			public int NOTAMCount;

			public Time TimeOfLastDecodeLoopSuccess = Time.MinimumValue;
			public int SuccessiveDecodeLoopExceptionCount;
			public int ExceptionCount;

			public Time FirstHeartbeat = Time.MinimumValue;
      public Time Heartbeat = Time.MinimumValue;
			public DateTime LastReset = DateTime.Now;
			public string LastException = "";

			public Time _lastPirep = Time.MinimumValue;
			public Time _lastWinds = Time.MinimumValue;
			public Time _lastTafs = Time.MinimumValue;
			public Time _lastMetar = Time.MinimumValue;
			public Time _lastTraffic = Time.MinimumValue;
			public int _trafficUpdates;
			public int HeartbeatCount;
			public int _ownshipUpdates;
			public int _ahrsUpdates;

			public int _nexradMsgCount;
			public int _lightningMsgCount;
			public int _nexradFrameCount_REGIONAL;
			public int _nexradFrameCount_CONUS;
			public int _totalMessageCount;
		}
		/// <summary>
		/// Static, so every instance updates the same counters; ResetStats swaps in a new object
		/// instead of zeroing fields.
		/// </summary>
		public static ADSBStats S = new ADSBStats();

		#endregion

		#region Constructors

		static StringBuilder TFRSB = new StringBuilder();
		/// <summary>
		/// Set by Start to the most recently started device; TowerCount and
		/// UpateRegionalNexradCoverage read stations through it.
		/// </summary>
		public static AdsbDevice ActiveInstance = null;

		public AdsbDevice()
		{
		}

		/// <summary>
		/// Must run before Start. It stores the weather controller and message parser the decode
		/// path uses and loads the four cached dictionaries. It pushes any loaded TAF, winds and
		/// METAR texts to the controller and resets the NEXRAD and lightning receive times to
		/// MinimumValue. If anything throws, it logs and returns false, and the fields after that
		/// point stay unset.
		/// </summary>
		public bool Initialize(AdsbMessageParser messageParser, Weather.Controller weatherController)
		{
			try
			{

				_weatherController = weatherController;

				// Arguments are the file name, the expiry in hours, the offset of the
				// four-character station id inside each stored text, and the controller callback.
				// PIREPs are loaded without being replayed.
				Pireps = _LoadStringsDictionary("AdsbPireps.dat", 4, 0, null);
				Tafs = _LoadStringsDictionary("AdsbTafs.dat", 36, 4, _weatherController.TafUpdate);
				Winds = _LoadStringsDictionary("AdsbWinds.dat", 12, 6, _weatherController.WindsAloftUpdate);
				Metars = _LoadStringsDictionary("AdsbMetars.dat", 4, 6, _weatherController.MetarUpdate);

				Traffic = TrafficReport.ExistingReports;
				_lightningBlockReceived = Time.MinimumValue;
				_nexradBlockReceived = Time.MinimumValue;

				_messageParser = messageParser;

				return true;
			}
			catch (Exception ex)
			{
				Log.Error("AdsbDevice.Initialize() - failed: {0}", ex);
				return false;
			}
		}

		/// <summary>
		/// Loads one dictionary and replays each stored text to updater, with the id cut from
		/// startIndex. For example, startIndex 6 on a METAR text takes characters 6 to 9, the same
		/// offset ParseDlac used when storing it. A text too short for Substring stops the replay
		/// of the remaining entries, but the loaded dictionary is still returned.
		/// </summary>
		private StringDictionary _LoadStringsDictionary(string baseName, int expireHours, int startIndex, Action<string, string> updater)
		{
			var dict = LoadDict(Constants.DataDir + baseName, expireHours);
			try
			{
				foreach (var val in dict.Values)
				{
					var id = val.Substring(startIndex, 4).Trim();
					if (updater != null)
						updater(id, val);
				}
			}
			catch (Exception ex)
			{
				Log.Error("AdsbDevice._LoadStringsDictionary() - failed: {0}, {1}", baseName, ex);
			}

			return dict;
		}

		/// <summary>
		/// Returns the deserialized dictionary, or an empty one when the file is missing,
		/// unreadable, or last written more than expireHours ago; an expired file is also deleted.
		/// With expireHours 4, a file written five hours ago is deleted and an empty dictionary
		/// comes back.
		/// </summary>
		StringDictionary LoadDict(string filename, int expireHours)
		{
			if (Paths.FileExists(filename))
			{
				try
				{
					var dict = new StringDictionary();

					var file = new FileInfo(filename);
					if (file.LastWriteTime < Time.Now.AddHours(-expireHours))
					{
						// Because the expired file is deleted and an empty dictionary returned,
						// stale reports are never replayed to the weather controller.
						File.Delete(filename);
					}
					else
					{
						using (var inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None, 10000))
						{
							var reader = new BinaryReader(inputStream);
							dict.BinDeserialize(reader);
						}
					}

					return dict;
				}
				catch { }
			}

			return new StringDictionary();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Makes this the active device, stopping any other active instance first, then starts a
		/// fresh decode thread with no delay between iterations. The first statistics log is
		/// scheduled one minute out.
		/// </summary>
		public void Start()
		{
			if (ActiveInstance != null && ActiveInstance != this)
			{
				Log.Error("AdsbDevice() - Multiple Instances are running!  Stopping previous instance, to avoid issues: {0}", ActiveInstance);
				ActiveInstance.Stop();
			}

			ActiveInstance = this;

			// Starting an instance that is already running disposes its old loop first, so each
			// instance has only one decode thread.
			if (_decodeLoop != null)
				Stop();

			_decodeLoop = new ThreadLoop("Adsb.DecodeLoop", DecodeLoop);
			_decodeLoop.MillisecondDelay = 0;
			_decodeLoop.Start();
			Platform.Instance.ExecuteDelayedAction(Time.FromMinutes(1), _LogStats);
		}

		/// <summary>
		/// Logs a statistics summary and reschedules itself 10 minutes later while _logCount is 5
		/// or less. That gives six entries: one at one minute, then every ten minutes until about
		/// 51 minutes. Start does not reset the count, so a later start of the same instance logs
		/// only once.
		/// </summary>
		void _LogStats()
		{
			Log.Info("ADSB Statistics: {0}, {1}\n{2}", ConnectedAdsbType, CurrentState.Settings.SelectedWifiDevice, GetStatusText_Short());

			_logCount++;
			if (_logCount <= 5)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromMinutes(10), _LogStats);
			}
		}

		/// <summary>
		/// Replaces the shared counters and forgets all ground stations; s_MessageCounts and the
		/// traffic dictionary are left as they are.
		/// </summary>
		public void ResetStats()
		{
			//used for debugging
			S = new ADSBStats();
			_groundStationLocations.Clear();
		}

		/// <summary>
		/// Disposes the decode thread; a second call finds no loop and only logs.
		/// </summary>
		public void Stop()
		{
			if (_decodeLoop != null)
			{
				_decodeLoop.Dispose();
				_decodeLoop = null;
			}

			Log.Info("AdsbDevice.Stop() called");
		}

		/// <summary>
		/// True only while a loop exists and reports the Started state.
		/// </summary>
		public bool IsRunning
		{
			get { return _decodeLoop != null && _decodeLoop.State == ThreadLoop.ThreadState.Started; }
		}


		#endregion

		#region Immediate Transmission / Large Ownship info

		/// <summary>
		/// Application time until which transmission counts as active; Time.Zero means inactive.
		/// </summary>
		static Time s_TransmissionTimeout = Time.Zero;
		/// <summary>
		/// Setting true opens a 60-second window from now, and setting false closes it.
		/// _DecodeAdsbBytes sets it only after the window has closed, so with steady data it stays
		/// true except between expiry and the next read.
		/// </summary>
		public static bool IsTransmissionActive
		{
			get { return Time.ApplicationTime < s_TransmissionTimeout; }
			set {
				if (value) s_TransmissionTimeout = Time.ApplicationTime + Time.FromSeconds(60);
				else s_TransmissionTimeout = Time.Zero;
			}
		}
		#endregion

		#region TFR Management

		/// <summary>
		/// Zero when no device has been started.
		/// </summary>
		public static int TowerCount { get { return (ActiveInstance == null) ? 0 : ActiveInstance.GroundStationLocations.Count; } }

		#endregion

		/// <summary>
		/// Per-type message totals across all instances; ResetStats does not clear them.
		/// </summary>
		public static Dictionary<MessageType, int> s_MessageCounts = new Dictionary<MessageType, int>();
		/// <summary>
		/// First set to 120 seconds after this class's statics initialize, then moved to 40 seconds
		/// after the first decode pass.
		/// </summary>
		public static Time EarliestTimeToRestartWIFI = Time.ApplicationTime + Time.FromSeconds(120);
		public static bool IsWifiResetInProgress = false;

		#region NMEA
		/// <summary>
		/// Set once binary parsing has yielded nothing for a while and a GPRMC sentence was seen.
		/// While it is set, _DecodeAdsbBytes routes every chunk to _ProcessNMEA, until that method
		/// gives up on the stream.
		/// </summary>
		bool _isNMEAStream;
		/// <summary>
		/// Buffer of NMEA bytes not yet consumed; _nmeaLine is scratch space for one sentence of at
		/// most 399 characters.
		/// </summary>
		List<byte> _nmeaData;
		char[] _nmeaLine;
		/// <summary>
		/// Returns true if the chunk holds '$' followed by "GPRMC". The loop bound requires at
		/// least one byte after the tag: in a 10-byte chunk, '$' is matched only at positions 0 to
		/// 3, and the inner index reaches at most position 8.
		/// </summary>
		bool _IsNMEA(byte[] data)
		{
			//look for the "$GPRMC" sequence within the data
			var len = data.Length - "GPRMC".Length - 1;
			for (int i = 0; i < len; i++)
				if (data[i] == '$')
				{
					var foundIt = true;
					for (int j = 0; j < "GPRMC".Length; j++)
					{
						if (data[i + 1 + j] != "GPRMC"[j])
						{
							foundIt = false;
							break;
						}
					}

					if (foundIt) return true;
				}

			return false;
		}

		/// <summary>
		/// Splits buffered bytes into sentences that run from one '$' up to the next, so the last
		/// sentence waits until another '$' arrives. Bytes before the first '$' are discarded. Each
		/// complete sentence under 400 characters goes to the GPS parser; longer ones are dropped
		/// unparsed. If the buffer grows past 400 bytes, or more than 500 bytes fail to parse, the
		/// buffer is cleared and NMEA mode is switched off, returning later chunks to the binary
		/// parser.
		/// </summary>
		void _ProcessNMEA(byte[] data)
		{
			if (_nmeaData == null)
			{
				_nmeaData = new List<byte>();
				_nmeaLine = new char[400];
			}

			_nmeaData.AddRange(data);

			int startIndex;
			bool foundMessage;

			do
			{
				//look for a new start
				startIndex = -1;
				for (var i = 0; i < _nmeaData.Count; i++)
				{
					if (_nmeaData[i] == '$')
					{
						startIndex = i;
						break;
					}
				}

				//if we found one, look for an ending
				foundMessage = false;
				if (startIndex >= 0)
				{
					// Discarding the noise before the start keeps the sentence at index 0, so
					// endIndex is also its length.
					if (startIndex > 0) _nmeaData.RemoveRange(0, startIndex);

					var endIndex = -1;
					// The search starts at 1 to skip the '$' just found.
					for (var i = 1; i < _nmeaData.Count; i++)
					{
						if (_nmeaData[i] == '$')
						{
							endIndex = i;
							break;
						}
					}

					if (endIndex > 0)
					{
						foundMessage = true;
						if (endIndex < _nmeaLine.Length)
						{
							for (var i = 0; i < endIndex; i++)
								_nmeaLine[i] = (char)_nmeaData[i];

							// The sentence includes whatever trails it before the next '$', such
							// as line endings.
							var line = new string(_nmeaLine, 0, endIndex);

							//NavWorx adds: $GPPWR,0*2F and then (sometimes) $GPRMC,,V,,,,,,,,,,N*53
							if (line.StartsWith("$GPPWR,")) foundMessage = false;
							else
							{
                //adjust our updates
                if (line.StartsWith("$GPRMC,")) S._ownshipUpdates++;

								//decode it
								GPS.Instance.IsAdsbNmeaActive = true;
								// A successful parse clears the shared no-message count. A failure
								// adds the sentence length, which counts toward the 500-byte
								// give-up limit below.
								try
								{
									GPS.Instance.Parse(line, false, "ADSB-NMEA");
									_bytesWithoutMessage = 0; //this "resets" the NMEA stream...
								}
								catch
								{
									foundMessage = false;
									_bytesWithoutMessage += line.Length;
								}
							}
						}

						// Every found sentence is removed, parsed or not. A $GPPWR line or a parse
						// failure ends this call's loop, leaving any later sentences for the next
						// chunk.
						_nmeaData.RemoveRange(0, endIndex);
					}
				}

			} while (foundMessage);

			//check for bad data
			if (_nmeaData.Count > 400 || _bytesWithoutMessage > 500)
			{
				// After this reset the next chunks go to the binary parser, and NMEA detection
				// needs another 2000 bytes without messages before it can switch back.
				_nmeaData.Clear();
				GPS.Instance.IsAdsbNmeaActive = false;
				_isNMEAStream = false;
				_bytesWithoutMessage = 0;
			}
		}
		#endregion

		/// <summary>
		/// Runs DecodeLoop up to 7 times within 20 ms of application time, then sleeps 10 ms.
		/// </summary>
		void DecodeLoop_100(ThreadLoop loop)
		{
			Time.UpdateApplicationTime();
			var timeout = Time.ApplicationTime + Time.FromMilliseconds(20);
			var n = 0;
			while(Time.ApplicationTime < timeout && n < 7)
			{
				n++;
				DecodeLoop(loop);
				Time.UpdateApplicationTime();
			}

			Utilities.ThreadSleep(10);
		}

  /// <summary>
  /// Called on resume so time spent suspended does not count as a data gap in the hiccup and
  /// no-data checks.
  /// </summary>
  public static void OnResumeApplication()
  {
    if (ActiveInstance != null)
      ActiveInstance._timeOfLastData = Time.ApplicationTime;
  }

	int _logCount = 0;
	/// <summary>
	/// Shared by the binary and NMEA paths: counts bytes that produced no message, and resets
	/// whenever a message or sentence decodes.
	/// </summary>
	int _bytesWithoutMessage = 0;
	int _decodeLoopLags = 0, _decodeLoopCount = 0;
	Time _timeToLogDecodeLoop;
	int _decodeLogCount = 0;
	/// <summary>
	/// Keeps _ExpireTowers to at most one run per 10 seconds of application time.
	/// </summary>
	Time _nextTimeToExpireTowers;
	bool _wasDecodeLoopCalled;
	bool _hasWarnedUserOfHiccup;
	Time _timeForNextStaleCheck;
	/// <summary>
	/// Removes stations whose stamp is more than 60 seconds old. The decode path writes a stamp 10
	/// seconds ahead and refreshes it only after it passes. So a station refreshed at 100 s carries
	/// stamp 110 and is removed on the first check after 170 s without a later refresh, roughly 60
	/// to 80 seconds after its last uplink.
	/// </summary>
	void _ExpireTowers()
	{
		if (Time.ApplicationTime < _nextTimeToExpireTowers) return;

		_nextTimeToExpireTowers = Time.ApplicationTime + Time.FromSeconds(10);

		var exp = Time.ApplicationTime - Time.FromSeconds(60);

		// Keys are gathered first because a Dictionary cannot be modified while it is being
		// enumerated.
		var keysToExpire = new List<Coordinate>();
		foreach (var kvp in GroundStationLocations)
		{
			if (kvp.Value < exp)
				keysToExpire.Add(kvp.Key);
		}

		if (keysToExpire.Count > 0)
		{
			lock (GroundStationLocations)
			{
				foreach (var coord in keysToExpire)
				{
					GroundStationLocations.Remove(coord);
				}
			}
		}
	}

	/// <summary>
	/// One ThreadLoop iteration: decode, expire towers, warn when a pass takes over a second, and
	/// log stats from time to time. Without playback it makes a single pass. During playback it
	/// makes up to 1001 passes per iteration, stopping early only on shutdown.
	/// </summary>
	void DecodeLoop(ThreadLoop loop)
	{
		var n = 0;
		do
		{
			if (CurrentState.App.IsShuttingDown)
				return;

			var tt = Time.ApplicationTime;

			_DecodeLoop(loop);
			_ExpireTowers();

			var elapsed = (int)(Time.ApplicationTime.Milliseconds - tt.Milliseconds);
			if (elapsed > 1000)
			{
				_decodeLoopLags++;
				Log.WarnLimited("Adsb.DecodeLoop.Lagged: {0} msec", elapsed);
			}

			_decodeLoopCount++;
			if (Time.ApplicationTime > _timeToLogDecodeLoop)
			{
				// Stats are logged every 2 minutes for the first four entries and every 6 minutes
				// after that. At playback speed 10, the 2-minute interval shrinks to 12 seconds of
				// application time.
				var logDelta = ((_decodeLogCount > 3) ? Time.FromMinutes(6) : Time.FromMinutes(2));

				//demo mode will run 10 times faster, so we should avoid this being logged excessively.
				if (Playback != null && Playback.PlaybackSpeed != 1)
					logDelta.Milliseconds = (long)((float)logDelta.Milliseconds / Playback.PlaybackSpeed);

				// Until more than 10 messages have been counted, nothing is logged and the next
				// log time stays where it is.
				if (S._totalMessageCount > 10)
				{
					_decodeLogCount++;
					_timeToLogDecodeLoop = Time.ApplicationTime + logDelta;
					Log.Info("Adsb.DecodeLoop Stats: {0}, Lags:{1},\n{2}", _decodeLoopCount, _decodeLoopLags, GetStatusText_Short());
				}
			}

			//are we done?
			if (Playback == null) break;

			n++;
		} while (n <= 1000);
	}

	int _missingDataCount = 0;
	int _wifiRestartCount = 0;

  /// <summary>
  /// Start of the current throughput sample, the byte total at that point, and when the next sample
  /// is due.
  /// </summary>
  Time _timeOfLastCalc;
  int _bytesOfLastCalc = 0;
  Time _timeToCalcBps;

	/// <summary>
	/// Written on every non-empty chunk and on every non-heartbeat message, respectively; the
	/// status texts compare both against a 15-second limit.
	/// </summary>
	public Time TimeOfLastDataRead;
	public Time TimeOfLastNonHeartbeatMsg;

	/// <summary>
	/// Counts heartbeats and stamps the latest one. The first heartbeat is also kept in
	/// FirstHeartbeat, detected by comparing against the MinimumValue placeholder.
	/// </summary>
	public void OnHeartbeatReceived()
	{
		S.HeartbeatCount++;
		S.Heartbeat = Time.ApplicationTime;
		if(S.FirstHeartbeat.Milliseconds == Time.MinimumValue.Milliseconds)
			S.FirstHeartbeat = S.Heartbeat;
	}

	/// <summary>
	/// Feeds the current ownship report to the GPS service. An unknown fix is promoted to a fix
	/// when an altitude is present. The position is registered only with at least a fix, with the
	/// ADS-B GPS setting on, and with no demo overriding GPS. WAAS fixes get a horizontal accuracy
	/// of 2 and others 6.
	/// </summary>
	public void OnOwnshipUpdated()
	{
		if (OwnshipReport.Current.Location.IsValid)
		{
			if (OwnshipReport.Current.FixQuality == OwnshipReport.FixQualityENUM.unknown)
			{
				//if we have an altitude, let's say we know what's going on
				if (OwnshipReport.Current.Altitude.IsValid)
				{
					OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "OwnshipUpdate");
				}
			}
					
			S._ownshipUpdates++;

			if (OwnshipReport.Current.FixQuality >= OwnshipReport.FixQualityENUM.fix
				&& CurrentState.Settings.UseADSBGpsIfAvailable && !DemoController.IsActive_GPSOverriding)
			{
				var alt = OwnshipReport.Current.Altitude;
				var isWaas = (OwnshipReport.Current.FixQuality == OwnshipReport.FixQualityENUM.waas);
				// Both branches take the speed from HorizontalVelocityKnots; the else branch only
				// adds the warning and the SkyView flag.
				Speed? speed = null;
				if (OwnshipReport.Current.IsHorizontalVelocityAvailable)
				{
					speed = Speed.FromKnots(OwnshipReport.Current.HorizontalVelocityKnots);
				}
				else
				{
					speed = Speed.FromKnots(OwnshipReport.Current.HorizontalVelocityKnots);
					Log.WarnLimited("Ownship Speed not available: {0}, {1}, {2}", speed, ConnectedAdsbType, CurrentState.Settings.SelectedWifiDevice);

          //kind of a hack, but if nothing was sent to us over UDP, then it must not be down the ADSB road yet!
          if (CurrentState.Settings.SelectedWifiDevice == Brand.Dynon_SkyView)
            OwnshipReport.Current.IsHorizontalVelocityAvailable = true;
        }
        if (speed.Value.Knots == 4095) speed = null; //guard against poor software

        GPS.Instance.RegisterUpdate(OwnshipReport.Current.Location, alt, speed, OwnshipReport.Current.Heading, isWaas, "ADSB");
				GPS.Instance.SetHorizontalAccuracy(isWaas ? 2 : 6, "ADSB");

				GPS.Instance.AdsbPositionActive = true;
			}
		}
	}
	/// <summary>
	/// Wraps _DecodeAdsbBytes with error handling and periodic housekeeping. The first call logs a
	/// banner and moves EarliestTimeToRestartWIFI to 40 seconds out. The connection is restarted on
	/// a "socket is not connected" message, or on at least 3 consecutive exceptions more than 20
	/// seconds after the last success; that pass then skips the housekeeping.
	/// </summary>
	private void _DecodeLoop(ThreadLoop loop)
	{
		if (_wasDecodeLoopCalled == false)
		{
			_wasDecodeLoopCalled = true;
			Log.Info("##########################################################################");
			Log.Info("Adsb.DecodeLoop() - started: {0}, {1}", ConnectedAdsbType, CurrentState.Settings.SelectedWifiDevice);
			EarliestTimeToRestartWIFI = Time.ApplicationTime + Time.FromSeconds(40);
		}

		try
		{
			// A false return (paused, in the background, or no bytes) leaves the success time
			// untouched, so errors after a long idle period still count as stale.
			if (_DecodeAdsbBytes())
			{
				//clear out error tracking once we've mounted a successful decode run
				S.TimeOfLastDecodeLoopSuccess = Time.ApplicationTime;
				S.SuccessiveDecodeLoopExceptionCount = 0;
			}
		}
		catch (Exception ex)
		{
			S.ExceptionCount++;
			S.LastException = ex.Message;
			S.SuccessiveDecodeLoopExceptionCount++;
			var staleTime = S.TimeOfLastDecodeLoopSuccess + Time.FromSeconds(20);
			var isStale = (Time.ApplicationTime > staleTime) && (S.SuccessiveDecodeLoopExceptionCount >= 3);

			var isSocketError = ex.Message.Contains("socket is not connected");

			Log.Warn("Adsb.DecodeLoop() - exception: {0}, {1}, {2}, {3}, {4}", isStale, isSocketError, S.ExceptionCount, S.SuccessiveDecodeLoopExceptionCount, ex); //making it a warning on all for now...
			if(isStale || isSocketError)
			{
				if (isSocketError)
				{
					Log.Warn("Adsb.DecodeLoop() - Socket Error - RESETTING Connection.");
				}
				else Log.Warn("Adsb.DecodeLoop() seems hung.  Resetting Connection...");
				RestartConnection("Exception in Loop: " + isStale.ToString());
				return;
			}
		}

		//compute our bad CRC
		if (S.MessagesReceived > 0)
		{
			// Bad CRC rate per thousand messages, in integer arithmetic: 5 bad out of 2000 gives
			// 1000 × 5 / 2000 = 2.
			var ratio = 1000 * S.BadCRC / S.MessagesReceived;
			DebugTimer.SetEventResult("BadCRC_1000", ratio);
		}

		//////we need to check for stale items from time to time
		if (Time.ApplicationTime > _timeForNextStaleCheck)
		{
			try
			{
				_timeForNextStaleCheck = Time.ApplicationTime + Time.FromSeconds(10);

				// Every 10 seconds, traffic not decoded in the last 90 seconds is marked stale and
				// removed from Traffic.
				var past = Time.ApplicationTime - Time.FromSeconds(90);
				var keys = new List<uint>();

				foreach (var v in Traffic.Values)
				{
					v.IsStale = (v.DecodedTime < past);
					if (v.IsStale)
						keys.Add(v.ID._RawValue);
				}

				if (keys.Count > 0)
				{
          StringBuilder sb = new StringBuilder(15 * keys.Count);
					foreach (var key in keys)
					{
            sb.Append(key.ToString() + ", ");
						lock (Traffic)
							Traffic.Remove(key);
          }
					Log.Info("TrafficReports-Expired[{0}]: {1}", keys.Count, sb.ToString());
          sb.Length = 0; sb.Capacity = 0;
        }

				// The hiccup and new-traffic lists are drained under a lock and logged, so each
				// entry is logged once.
				if (TrafficReport.Hiccups.Count > 0)
				{
          StringBuilder sb = new StringBuilder(36 * TrafficReport.Hiccups.Count);
					Lock.Execute(TrafficReport.Hiccups, "ReportingTrafficHiccups", () =>
					{
						foreach(var h in TrafficReport.Hiccups) sb.Append(h + ", ");
						TrafficReport.Hiccups.Clear();
					});
					Log.Info("TrafficReports-HICCUPS: {0}", sb.ToString());
          sb.Length = 0; sb.Capacity = 0;

        }
        if (TrafficReport.NewTraffic.Count > 0)
        {
          StringBuilder sb = new StringBuilder(24 * TrafficReport.NewTraffic.Count);
          Lock.Execute(TrafficReport.NewTraffic, "ReportingNewTraffic", () => {
						foreach (var n in TrafficReport.NewTraffic) sb.Append(n + ", ");
						TrafficReport.NewTraffic.Clear();
					});
					Log.Info("TrafficReports-NEW: {0}", sb.ToString());
          sb.Length = 0; sb.Capacity = 0;
        }

				//check for Traffic Report preservation
				past = Time.ApplicationTime - Time.FromSeconds(180);
				// A second pass over ExistingReports, with a 180-second limit, marks and removes
				// older reports there.
				keys.Clear();
				foreach (var kvp in TrafficReport.ExistingReports)
				{
					var r = kvp.Value;
					r.IsStale = (r.DecodedTime < past);
					if (r.IsStale) keys.Add(kvp.Key);
				}
				if (keys.Count > 0)
				{
					lock (TrafficReport.ExistingReports)
					{

						foreach (var key in keys)
						{
							TrafficReport.ExistingReports.Remove(key);
						}
					}
				}
			}
			catch(Exception ex)
			{
				// On any failure the lists are cleared instead of being left half-processed.
				Log.WarnLimited("Adsb.DecodeLoop.CheckForStaleItems() - clearing lists: {0}", ex);
				TrafficReport.Hiccups.Clear();
				TrafficReport.NewTraffic.Clear();
				lock (Traffic)
					Traffic.Clear();
			}
		}
	}
	
	/// <summary>
	/// Set while a reset is scheduled; it blocks further restarts until _ResetConnection runs.
	/// </summary>
	bool _isResetQueued = false;
	/// <summary>
	/// Sends a fixed 8-byte UDP packet to port 41500 at the .1 host of each subnet found through
	/// the broadcast addresses, waiting 50 ms between sends. The target is rebuilt from the first
	/// three dot-separated parts, so a.b.c.255 yields a.b.c.1; addresses that already end in ".1"
	/// are skipped. Failures are logged and swallowed. RestartConnection calls this on every
	/// restart.
	/// </summary>
	public static void _SendStratusSwitchOutOfFFCommand()
	{
		try
		{
			var bytes = new byte[] { 0xC2, 0x53, 0xff, 0x56, 0x01, 0x01, 0x6E, 0x37 };
			var port = 41500;
			var text = "Stratus Switch from FF";

			var addrs = UDPSerialPort.FindBroadcastPorts(false).Addresses;
			foreach (var addr in addrs)
			{
				var broadcastAddress = addr.ToString();
				if (!broadcastAddress.EndsWith(".1"))
				{
					var octets = broadcastAddress.Split('.');
					var dotOneAddress = octets[0] + "." + octets[1] + "." + octets[2] + ".1";
					UDPSerialPort.BroadcastUdpMessage(bytes, port, IPAddress.Parse(dotOneAddress), text, false);
					//and then sleep for 50ms
					Utilities.ThreadSleep(50);
				}
			}
		}
		catch (Exception e)
		{
			Log.Error("Error in _SendStratusSwitchOutOfFFCommand " + e.Message);
		}
	}
	
	/// <summary>
	/// Allows one restart at a time: it sends the switch command, stops the decode thread and
	/// schedules _ResetConnection 700 ms later. Until that runs and clears _isResetQueued, further
	/// calls return at once.
	/// </summary>
	public void RestartConnection(string reason)
	{
		if (_isResetQueued)
			return;

		_SendStratusSwitchOutOfFFCommand();

		Log.WarnLimited("AdsbDevice.RestartConnection()  called: {0}, {1}, {2}", ConnectedAdsbType, CurrentState.Settings.SelectedWifiDevice, reason);
		Stop();

		_isResetQueued = true;
		//give the thread a moment to die off before we release the port...
		Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), _ResetConnection);
	}

	/// <summary>
	/// Calls to this method remain only when the DebugAdsb symbol is defined; the body is empty.
	/// </summary>
	[System.Diagnostics.Conditional("DebugAdsb")]
	void _Debug(string formatStr, params object[] args)
	{
	}

	Time _timeOfLastAdsbDecodeBytes;
	Time _timeToWarnOfNoData;
	/// <summary>
	/// Reads one chunk, records and parses it, and dispatches each parsed message. Returns true
	/// when a chunk was handled, and false when paused, in the background, or without data. Along
	/// the way it tracks throughput, data gaps, NEXRAD frame boundaries and periodic saves.
	/// Exceptions propagate to _DecodeLoop.
	/// </summary>
	private bool _DecodeAdsbBytes()
	{
		var tt = Time.ApplicationTime;
    // Time since the previous call; used only in the no-data warning.
    Time elapsed = tt - _timeOfLastAdsbDecodeBytes;
		_timeOfLastAdsbDecodeBytes = tt;

		if (CurrentState.App.IsApplicationPaused)
		{
			//this protects us from a "lag" when resuming
			_timeOfLastData = Time.ApplicationTime;
			return false;
		}

		// In FF mode, the bytes.Length == 0 case below isn't hit,
		// because even though we get callbacks, the bytes aren't there
		if (SerialPort is SmartSerialPort && SerialPort.BytesToRead() <= 0)
		{
			if (Time.ApplicationTime > _timeToWarnOfNoData)
			{
				_timeToWarnOfNoData = Time.ApplicationTime + Time.FromSeconds(30);
				Log.WarnLimited("Adsb.DecodeLoop() - No Data for time: {0}", elapsed);
			}
			Utilities.ThreadSleep(20);
			return false;
		}
		// Data is present, so the next no-data warning can come 7 seconds after the data stops,
		// then every 30 seconds while it stays stopped.
		_timeToWarnOfNoData = Time.ApplicationTime + Time.FromSeconds(7);
		byte[] data;

		// Playback replaces the port as the byte source. When it runs out, Playback is cleared and
		// live reading resumes on the next call.
		if (Playback != null)
		{
			if (!Playback.ReadBytes(out data))
			{
				Playback = null;
				CurrentState.App.MessageControl.AddMessage(10f, "ADSB Playback Terminated...");
			}
		}
		else
		{
			data = SerialPort?.ReadExistingBytes();

			if (data == null || data.Length == 0)
			{
				Utilities.ThreadSleep(20);
				return false;
			}

			// Logs only the first live chunk this instance receives.
			if (_isFirstBytesDecoded)
			{
				_isFirstBytesDecoded = false;
				Log.Warn("Adsb.DecodeLoop() - First Bytes Received: {0}, {1}, {2}", data.Length, CurrentState.App.IsApplicationInBackground, _isNMEAStream);
			}
		}

		S.TotalBytesRead += data.Length;
    var now = Time.ApplicationTime;
    if (data.Length > 0) TimeOfLastDataRead = now;

		// Throughput is resampled every 2 seconds. The divisor is elapsed milliseconds plus one,
		// so it is never zero: 6000 bytes over 2000 ms gives 1000 × 6000 / 2001 = 2998 bytes per
		// second.
		if (now > _timeToCalcBps)
		{
      var deltaBytes = S.TotalBytesRead - _bytesOfLastCalc;
      _bytesOfLastCalc = S.TotalBytesRead;
      var deltaSeconds = 1 + (int)(now.Milliseconds - _timeOfLastCalc.Milliseconds);
      _timeOfLastCalc = now;
      S.CurrentBps = (1000* deltaBytes) / deltaSeconds;
      _timeToCalcBps = now + Time.FromSeconds(2);
    }

		// Recording happens before the background check, so raw bytes are still saved while the
		// app is in the background. The recorder is created on the first chunk after logging is
		// enabled.
		if (IsRawDataLoggingEnabled && data.Length > 0)
		{
			if (!HasRawDataLoggingStarted)
				StartAdsbLoggerNow();

			if (Recorder != null)
				Recorder.RecordBytes(data);
		}
		
		// In the background, bytes are counted and recorded but the parser is neither fed nor run.
		if (CurrentState.App.IsApplicationInBackground)
		{
			return false;
		}

		if (!IsTransmissionActive && data != null && data.Length > 0)
			IsTransmissionActive = true;

		//track how long since we got any data..
		if (_isNMEAStream)
		{
			// In NMEA mode the binary parser, the gap tracking and the NEXRAD handling are all
			// bypassed.
			_ProcessNMEA(data);
			return true;
		}
		else
		{
			// Gap tracking starts only after the first data. Data after more than 5 seconds of
			// silence logs a resume. Without data, one warning comes after 5 seconds, and after
			// more than 23 seconds _OnNoData is scheduled 7 seconds out. _timeOfLastData is reset
			// when scheduling, so _OnNoData restarts only if nothing arrives in those 7 seconds,
			// about 30 seconds of silence in all.
			if (_timeOfLastData.Milliseconds > 0)
			{
				var delta = now - _timeOfLastData;
				var isLapsed = (delta.Milliseconds > 5000);
				if (data.Length > 0)
				{
					if (isLapsed) Log.Warn("Adsb.DecodeLoop() - Data resumed after HICCUP: {0}", delta);
					_hasWarnedUserOfHiccup = false;
				}
				else if(_hasWarnedUserOfHiccup == false && delta.Milliseconds > 5000)
				{
					_hasWarnedUserOfHiccup = true;
					Log.Warn("Adsb.DecodeLoop() - LAPSE with no data: {0}", delta);
				}
				else if(delta.Milliseconds > 23000)
				{
					Log.Info("Data not received for 20 seconds - spawning delayed Restart...");
					_timeOfLastData = Time.ApplicationTime;
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(7), _OnNoData);
				}
			}
			// _timeOfLastData moves only when real bytes arrive.
			if (data != null && data.Length > 0) _timeOfLastData = now;

			// Convert to whatever message type your hardware is
			if (SerialPort != null)
				_messageParser.Consume(data, data.Length);

			//We want to parse even if they aren't there, since they might be there only from a previous set of data
			var messages = _messageParser.Parse();
			// Only chunks that yield no messages count toward NMEA detection. After more than 2000
			// such bytes, only the current chunk is scanned for "$GPRMC". Any parsed message
			// resets the count.
			if (messages.Count == 0)
			{
				_bytesWithoutMessage += data.Length;
				if (_bytesWithoutMessage > 2000 && _isNMEAStream == false)
				{
					_isNMEAStream = _IsNMEA(data);
					if (_isNMEAStream)
						Log.Warn("Adsb.DecodeLoop() - detected NMEA Stream input!  Switching over to this mode.");
				}
			}
			else _bytesWithoutMessage = 0;

			//if this far apart, the NEXRAD blocks are from a different download period...
			var blockSegmentTestTime = (Playback == null) ? 10000 : 100 + (int)(10000 / Playback.PlaybackSpeed); // never less than 0.1 secs
			// A NEXRAD group closes once no block has arrived for 10 seconds live, or 100 + 10000
			// / speed ms in playback (1100 ms at speed 10). A first group is published only if
			// more than six times that has passed since its first block: 60 seconds live, or 6600
			// ms at speed 10.
			var firstFrameTestTime = blockSegmentTestTime * 6;

			// The regional check measures from the time this call started, while the CONUS check
			// below uses the current time.
			if (_currentNexradData != null
					&& _currentNexradData.Blocks.Count > 0
					&& (tt.Milliseconds - _nexradBlockReceived.Milliseconds) > blockSegmentTestTime)
			{
				// Time from the group's first block to the start of this call.
				var thisFrameTime = tt.Milliseconds - _nexradBlockGroupStarted.Value.Milliseconds;

				// The frame is accepted:
				//   1. always for non-first frame
				//   2. if the first frame takes too long, then we sense a
				//      brownout that may have disrupted the reception.
				//   3. otherwise, we catch the tail end of a frame.
				if (!_isFirstNexradFrame || thisFrameTime > firstFrameTestTime)
				{
					S._nexradFrameCount_REGIONAL++;
					Log.Info("COMPLETE NEXRAD IMAGE Transferred: Frame={0}, Blks:{1}, Msgs:{2}",
							S._nexradFrameCount_REGIONAL, _currentNexradData.Blocks.Count, S._nexradMsgCount);

					// Lightning gathered so far is attached to the regional frame before it is
					// published, and the lightning data then moves to its next index.
					if (_currentLightningData != null)
					{
						_currentNexradData.LightningStrikes = _currentLightningData.GetResults();
						_currentLightningData.IncrementIndex();
					}

					if (NexradBlocksUpdated != null)
						NexradBlocksUpdated(_currentNexradData);
				}
				// The group is cleared whether or not it was published, so a rejected first frame
				// is simply dropped.
				_currentNexradData = null;
				_nexradBlockGroupStarted = null;
				_isFirstNexradFrame = false;
			}

			if (_currentConusData != null
					&& _currentConusData.Blocks.Count > 0
					&& (Time.ApplicationTime.Milliseconds - _conusBlockReceived.Milliseconds) > blockSegmentTestTime)
			{
				// Same rules as the regional frame, except that CONUS frames carry no lightning.
				if (!_isFirstConusFrame || (Time.ApplicationTime.Milliseconds - _conusBlockGroupStarted.Value.Milliseconds) > firstFrameTestTime)
				{
					S._nexradFrameCount_CONUS++;
					Log.Info("COMPLETE NEXRAD CONUS IMAGE Transferred: Frame={0}, Blks:{1}, Msgs:{2}",
							S._nexradFrameCount_CONUS, _currentConusData.Blocks.Count, S._nexradMsgCount);

					if (ConusBlocksUpdated != null)
						ConusBlocksUpdated(_currentConusData);
				}
				_currentConusData = null;	
				_conusBlockGroupStarted = null;
				_isFirstConusFrame = false;
			}

			S._totalMessageCount += messages.Count;
			if (data.Length == 0 && Playback == null) Utilities.ThreadSleep(10);
			foreach (var msg in messages)
			{
				S.MessagesReceived++;
				// The first byte of each parsed message is its type id.
				MessageType msgId = (MessageType)msg[0];

				{
					// TryGetValue leaves cnt at 0 for a new type, so the first message of that
					// type stores 1.
					int cnt = 0;
					s_MessageCounts.TryGetValue(msgId, out cnt);
					cnt++;
					s_MessageCounts[msgId] = cnt;
				}

        if (msgId == MessageType.Heartbeat)
				{
          OnHeartbeatReceived();
				}
        else
        {
          // Any message other than a heartbeat counts as real data for the Online versus IDLE
          // status.
          TimeOfLastNonHeartbeatMsg = Time.ApplicationTime;   // mark time of last real data

          if (msgId == MessageType.TrafficReport)
          {
            var report = TrafficReport.Deserialize(msg);
            if (report != null)
            {
              S._lastTraffic = Time.ApplicationTime;
              S._trafficUpdates++;
            }
          }

          else if (msgId == MessageType.UplinkData)
          {
            uint bytesRead;
            var report = UplinkReport.Deserialize(msg, out bytesRead);


            // Holds only the latest uplink's unused byte count, while TotalFrameBytes accumulates
            // across messages.
            S.FrameBytesEmpty = msg.Length - (int)bytesRead;
            S.TotalFrameBytes += msg.Length;

            // A new station is stamped 10 seconds ahead. A known station is restamped only after
            // its stamp passes, so each station is written about once per 10 seconds at most.
            if (report.GroundStationLocation.IsValid)
            {
              if (GroundStationLocations.ContainsKey(report.GroundStationLocation) == false)
              {
                Log.Info("Adding GroundStation: {0}", GroundStationLocations.Count, report.GroundStationLocation);
                lock (GroundStationLocations)
                {
                  GroundStationLocations[report.GroundStationLocation] = Time.ApplicationTime + Time.FromSeconds(10);
                }
              }
              else
              {
                Time staleTime;
                var foundIt = GroundStationLocations.TryGetValue(report.GroundStationLocation, out staleTime);
                if (foundIt && Time.ApplicationTime > staleTime)
                {
                  lock (GroundStationLocations)
                  {
                    GroundStationLocations[report.GroundStationLocation] = Time.ApplicationTime + Time.FromSeconds(10);
                  }
                }
              }
            }


            if (report.DataFrames.Count == 0)
              S.FramesEmpty++;

            // Each frame is classified by frame type and product id. Only text/graphical frames go
            // further; frames with the error product id count as bad messages.
            foreach (var frame in report.DataFrames)
            {
              S.FramesReceived++;
              var type = InfoFrame.GetFrameType(frame);
              var prod = InfoFrame.GetProductId(frame);
              if (prod == ProductId._ERROR)
              {
                Log.WarnLimited("Adsb - Bad Message: {0} bytes", frame.Length);
                S.BadMessages++;
              }
              else if (type == FrameType.TextGraphical)
              {
                if (prod == ProductId.Nexrad)
                {
                  int hour2, minute2;
                  // The false argument selects the regional form. The hour and minute set the
                  // image time, taken from the first non-empty block only.
                  var block = NexradBlock.Deserialize(false, frame, out hour2, out minute2);
                  S._nexradMsgCount++;

                  if (_currentNexradData == null)
                    _currentNexradData = new NexradImageData();

                  if (block != null)
                  {
                    if (!block.IsEmpty && !_currentNexradData.WasTimeSet)
                      _currentNexradData.SetPreparationTime(false, hour2, minute2);

                    // Blocks are keyed by block number, so a repeated block replaces the earlier
                    // copy.
                    Lock.Execute(_currentNexradData.Blocks, "AdsbDevice.DecodeLoop.Nexrad",
                          () =>
                          {
                            _currentNexradData.Blocks[block.Identifier.BlockNumber] = block;
                          });
                  }
                  else
                  {
                    Log.WarnLimited("Nexrad-Block Rejected: {0}", frame.Length);
                  }

                  // The receive time and the group start move even for rejected blocks, so those
                  // still keep the group open.
                  _nexradBlockReceived = Time.ApplicationTime;
                  if (_nexradBlockGroupStarted == null)
                    _nexradBlockGroupStarted = Time.ApplicationTime;
                }
                else if (prod == ProductId.NexradConus)
                {
                  int hour2, minute2;
                  var block = NexradBlock.Deserialize(true, frame, out hour2, out minute2);
                  S._nexradMsgCount++;

                  if (_currentConusData == null)
                    _currentConusData = new NexradImageData();

                  if (block != null)
                  {
                    if (!block.IsEmpty && !_currentConusData.WasTimeSet)
                      _currentConusData.SetPreparationTime(true, hour2, minute2);

                    Lock.Execute(_currentConusData.Blocks, "AdsbDevice.DecodeLoop.NexradConus",
                          () =>
                          {
                            _currentConusData.Blocks[block.Identifier.BlockNumber] = block;
                          });
                  }
                  else
                  {
                    Log.WarnLimited("NexradConus-Block Rejected: {0}", frame.Length);
                  }

                  _conusBlockReceived = Time.ApplicationTime;
                  if (_conusBlockGroupStarted == null)
                    _conusBlockGroupStarted = Time.ApplicationTime;
                }
                else if (prod == ProductId.Dlac)
                {
                  // The text starts at offset 6 of the frame. It is stored in the caches before
                  // DlacReceived listeners see it.
                  var text = Dlac.Decode(frame, 6, frame.Length - 6);
                  ParseDlac(text);
                  DlacReceived(text);
                }
                else if (prod == ProductId.Lightning)
                {
                  if (_currentLightningData == null)
                    _currentLightningData = new LightningImageData();
                  // The whole lightning decode runs under the Strikes lock. The image time is
                  // taken once, from the first block with a non-negative hour.
                  Lock.Execute(
                    _currentLightningData.Strikes,
                    "AdsbDevice.DecodeLoop.Lightning",
                    () =>
                    {
                      int hour2;
                      int minute2;
                      LightningBlock.Deserialize(frame, _currentLightningData, out hour2, out minute2);
                      S._lightningMsgCount++;

                      if (!_currentLightningData.WasTimeSet && hour2 >= 0)
                        _currentLightningData.SetPreparationTime(hour2, minute2);
                    });

                  _lightningBlockReceived = Time.ApplicationTime;
                }
                else if (prod == ProductId.NOTAM || prod == ProductId.AIRMET
                    || prod == ProductId.SIGMET || prod == ProductId.SUA)
                {
                  try
                  {
                    var notam = NOTAM.AdsbParser.Decode(frame, 0, frame.Length, prod);
                    // The decoder returns a chain linked through NextNOTAM; each item is counted,
                    // and TFRs are also counted separately. A failure in one frame is logged and
                    // does not stop the other frames.
                    while (notam != null)
                    {
                      S.NOTAMCount++;

                      if (notam.IsTFR)
                        S.TfrUpdates++;

                      notam = notam.NextNOTAM;
                    }
                  }
                  catch (Exception ex)
                  {
                    Log.Warn("AdsbDevice.Decode.Notam() - failed: {0}, {1}, {2}", prod, frame.Length, ex);
                  }
                }
              }
            }
          }
          else if (msgId == MessageType.ClarityAHRS || msgId == MessageType.DualXGPS190AHRS)
          {
            S._ahrsUpdates++;
            AHRSReceived(msgId, msg);
          }
          else if (msgId == MessageType.ClarityStatus && msg.Length > 4)
          {
            // Bits 4–5 and bits 2–3 of the fifth byte. For 0x24, (0x24 >> 4) & 3 = 2 and (0x24 >>
            // 2) & 3 = 1, which gives a WAAS fix. A first value of 0 or 1 gives no fix.
            var msgHrsTo5Vdc = ((msg[4] >> 4) & 0x03);
            var ownStatus = (msg[4] >> 2) & 0x03;
            if (msgHrsTo5Vdc > 1)
            {
              if (ownStatus == 1)
                OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "ClarityStatusUpdate");
              else
                OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "ClarityStatusUpdate");
            }
            else
            {
              OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "ClarityStatusUpdate");
            }

            // Every Clarity status message sets the brand, subject to the change limit in
            // ConnectedAdsbType.
            ConnectedAdsbType = Brand.Clarity;
          }
          else if (msgId == MessageType.LEVILdataViaSkyradar)
          {
            S._ahrsUpdates++;
            LEVILDataReceived(msg);
          }
          else if (msgId == MessageType.iLEVILData)
          {
            S._ahrsUpdates++;
            iLEVILDataReceived(msg);
          }
          else if (msgId == MessageType.ExtendedSquitterMessage)
          {
            TrafficReport.DeserializeRawSquitter(msg);
            S._lastTraffic = Time.ApplicationTime;
            S._trafficUpdates++;
          }
          else if (msgId == MessageType.SkyGuardTWX)
          {
            // One SkyGuardTWX message raises both the data event and the status event.
            SkyGuardTwxDataReceived(msg);
            SkyGuardStatusMessageReceived(msg);
            ConnectedAdsbType = Brand.SkyGuardTWX_VisionPro_Transceiver;
          }
          else if (msgId == MessageType.SkyGuardTWXACK)
          {
            SkyGuardTwxACKReceived(msg);
          }
          else if (msgId == MessageType.StatusMessage)
          {
            // this is the most reliable way to detect that it's a Stratus-I device
            if (msg.Length == 12 && msg[1] == 1)
            {
              // A 12-byte message with second byte 1 goes to AHRS handling unless the brand is
              // already Stratux or iLevil. Other status messages go to ParseStatusMessage, except
              // the skipped 39-byte form.
              var current = ConnectedAdsbType;
              if (current != Brand.Stratux && current != Brand.iLevil)
              {
                S._ahrsUpdates++;
                AHRSReceived(msgId, msg);
              }
            }
            else if (msg.Length != 39 || msg[1] != 0)
            {
              // FF can send odd status messages of length 39 with msg[1] = 0; those are skipped
              ParseStatusMessage(msg);
            }
          }
          else if (msgId == MessageType.OwnshipReport)
          {
            // Ownship messages are ignored while no GPS instance exists.
            if (GPS.Instance != null)
            {
              OwnshipReport.Deserialize(msg);
              OnOwnshipUpdated();
            }
          }
          else if (msgId == MessageType.OwnshipGeometricAltitude)
          {
            // Only deserialized here; it does not call OnOwnshipUpdated.
            OwnshipReport.DeserializeGA(msg);
          }
          else if (msgId == MessageType.NavWorxStatus)
          {
            // When Avidyne is selected, NavWorx status messages are ignored.
            if (AvidyneController.IsAvidyneSelected)
            {
              Log.WarnLimited("Avidyne Selected, but NavWorx Status Message received.  Ignoring it.");
            }
            else if (msg.Length > 32)
            {
              // Altitude in feet, built from bytes 13 to 15 low byte first, with byte 32 ORed into
              // the low byte. Bytes 0x10, 0x27 and 0x00 with a zero byte 32 give 0x2710 = 10000
              // ft. A value of 100000 or more sets no fix and leaves the altitude unchanged.
              var ft = (0
                        | msg[13]
                        | (msg[14] << 8)
                        | (msg[15] << 16)
                        | msg[32]
                );

              if (ft > -200 && ft < 100000)
              {
                OwnshipReport.Current.Altitude = Altitude.FromFeet(ft);
                // The lowest bit of byte 3 selects WAAS.
                var isWaas = ((msg[3] & 1) == 1);
                if (isWaas)
                  OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "NavWorxStatus");
                else
                  OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "NavWorxStatus");
              }
              else
              {
                OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "NavWorxStatus");
              }

              ConnectedAdsbType = Brand.NavWorx;
            }
          }
          else if (msgId == MessageType.PathfinderStatus)
          {
            // Byte 2 selects the Pathfinder subtype: 1 is a status message of at least 10 bytes, 2
            // is AHRS.
            if (msg.Length > 9 && msg[2] == 1)
            {
              ConnectedAdsbType = Brand.Pathfinder;

              // Parse firmware version
              var high = msg[5];
              var low = msg[6];
              // Bytes 5 (high) and 6 (low) are placed low byte first for BitConverter.ToInt16. On
              // a little-endian platform that gives high × 256 + low, so high 1 and low 4 give
              // 260. Values of 0x8000 and above come out negative.
              var abDeg = new byte[] { low, high };
              FirmwareMajorVersion = BitConverter.ToInt16(abDeg, 0);
              BatteryPercent = msg[8];
              // Charge byte: 0 means not charging, 2 or 3 means charging, anything else is
              // unknown.
              var chg = msg[9];
              if (chg == 0)
                BatteryChargeStatus = BatteryChargeEnum.NotCharging;
              else if (chg == 2 || chg == 3)
                BatteryChargeStatus = BatteryChargeEnum.Charging;
              else
                BatteryChargeStatus = BatteryChargeEnum.Unknown;
            }
            else if (msg.Length > 2 && msg[2] == 2)
            {
              S._ahrsUpdates++;
              PathfinderAHRSReceived(msg);
            }
          }
          else if (msgId == MessageType.StratuxStatus)
          {
            // Accepted only at 29 bytes or more with second byte 0x58. The low two bits of byte 13
            // then map 2 to WAAS, 1 to fix and anything else to unknown.
            if (msg.Length >= 29
              && msg[1] == 0x58
                           )
            {
              ConnectedAdsbType = Brand.Stratux;

              var fixMode = (msg[13] & 0x03);
              if(fixMode == 2) OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "StratuxStatusMsg");
              else if (fixMode == 1) OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "StratuxStatusMsg");
              else OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.unknown, "StratuxStatusMsg");
            }
          }
          else if (ConnectedAdsbType <= Brand.UnknownType
                   && msgId == MessageType.Stratus3Status
                   && msg.Length == 34
                   && msg[1] == 0
                   && msg[2] != 0
                   && ActivePortNumber == 4000
                   )
          {
            // Stratus III is assigned only while the brand is still at or below UnknownType, from
            // a 34-byte status message with byte 1 zero and byte 2 non-zero, and only on port
            // 4000. It never overrides a brand already detected.
            ConnectedAdsbType = Brand.StratusIII;
          }
        }
			}
		}
		// Saves dirty caches at most once per 30 seconds of wall-clock time; since _nextDataSave
		// starts at its default, the first pass runs this check at once. A failed save throws
		// before its flag and the next save time are reset, so it is retried on the next pass.
		if (Time.Now > _nextDataSave)
		{
			if (_tafsDirty)
			{
				SaveDict(Constants.DataDir + "AdsbTafs.dat", Tafs);
				_tafsDirty = false;
			}
			if (_pirepsDirty)
			{
				SaveDict(Constants.DataDir + "AdsbPireps.dat", Pireps);
				_pirepsDirty = false;
			}
			if (_windsDirty)
			{
				SaveDict(Constants.DataDir + "AdsbWinds.dat", Winds);
				_windsDirty = false;
			}
			if (_metarsDirty)
			{
				SaveDict(Constants.DataDir + "AdsbMetars.dat", Metars);
				_metarsDirty = false;
			}

			_nextDataSave = Time.Now.AddSeconds(30);
		}

		return true;
	}

	/// <summary>
	/// Runs 7 seconds after a long gap was noticed. If more than 6 seconds have passed with no data
	/// since the gap was noted, the connection is restarted; otherwise the restart is abandoned.
	/// Does nothing during playback.
	/// </summary>
	void _OnNoData()
	{
		if (Playback != null)
			return;

		var now = Time.ApplicationTime;
		var elapsed = now - _timeOfLastData;
		if (elapsed.Milliseconds > 6000)
		{
			_timeOfLastData = Time.ApplicationTime;
			RestartConnection("Adsb.DecodeLoop() - No data received for 30 seconds.");
		}
		else
			Log.Info("Adsb.DecodeLoop() - Adsb Data was received, Restart aborted...");
	}

	/// <summary>
	/// Application time of the last chunk with bytes. Zero milliseconds means none yet, which
	/// disables the gap checks.
	/// </summary>
	Time _timeOfLastData;
  int _receivedDataCount;
  int _missingDataCountThreshold;
  /// <summary>
  /// Weather timeouts set by ParseDlac. IsWxActive stays true for 10 minutes after a DLAC text, and
  /// IsWxIdle turns true 3 minutes after one.
  /// </summary>
  static Time s_WxTimeout = Time.Zero;
  static Time s_WxIdleTimeout = Time.Zero;

  /// <summary>
  /// Runs on the delayed action from RestartConnection. It clears the queue flag first so a later
  /// failure can restart again, then releases the port and has the mediator reinitialize the
  /// controller.
  /// </summary>
  void _ResetConnection()
	{
		_isResetQueued = false;
		AdsbController.Instance.ReleasePort("ResetConnection");
		SerialDeviceControllerMediator.Instance.ReinitializeController(AdsbController.Instance);
	}

	/// <summary>
	/// Reads the firmware version from bytes 1 and 2, and the fix from byte 3 as an ASCII digit:
	/// '0' no fix, '1' fix, '2' WAAS. Any other value, or a message under 4 bytes, only logs.
	/// </summary>
	void ParseStatusMessage(byte[] bytes)
	{
		if (bytes.Length < 4)
		{
			Log.WarnLimited("ADSB Status Message Ignore: Len:{0}", bytes.Length);
			return;
		}

		FirmwareMajorVersion = bytes[1];
		FirmwareMinorVersion = bytes[2];
		var fix = bytes[3];

		if (fix == '1')
			OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.fix, "AdsbStatusMsg1");
		else if (fix == '2')
			OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.waas, "AdsbStatusMsg2");
		else if (fix == '0')
			OwnshipReport.Current.SetFixQuality(OwnshipReport.FixQualityENUM.nofix, "AdsbStatusMsg3");
		else
			Log.WarnLimited("ADSB Status Message Ignore: {0}, Len:{1}", fix, bytes.Length);
	}

  public static bool IsWxActive
  {
    get { return Time.ApplicationTime < s_WxTimeout; }
  }
  public static bool IsWxIdle
  {
    get { return Time.ApplicationTime > s_WxIdleTimeout; }
  }

	/// <summary>
	/// Stores a weather text in the cache matching its prefix. The activity timeouts are refreshed
	/// before the length check, so even texts that are too short count as weather activity. The
	/// 10-character minimum keeps a 4-character id at offset 6 in range: "METAR KXYZ" yields
	/// "KXYZ". TAF ids are cut at offset 4.
	/// </summary>
	void ParseDlac(string text)
	{
    s_WxIdleTimeout = Time.ApplicationTime + Time.FromMinutes(3);
    s_WxTimeout = Time.ApplicationTime + Time.FromMinutes(10);

    if (text.Length < 10)
		{
			Log.WarnLimited("Adsb.ParseDlac() - message too short: {0}, {1}", text.Length, text);
			return;
		}

		if (text.StartsWith("TAF"))
		{
			var airport = text.Substring(4, 4).Trim();
			S._lastTafs = Time.ApplicationTime;

			// TAF, winds and METAR texts reach the weather controller and mark the cache dirty
			// only when the stored text changed.
			if (Tafs.AddOrUpdateIfChanged(airport, text))
			{
				S.TafUpdates++;
				_weatherController.TafUpdate(airport, text);
				_tafsDirty = true;
			}


		}
		else if (text.StartsWith("PIREP"))
		{
			// PIREPs are counted and marked dirty on every receipt, changed or not, and are not
			// passed to the weather controller.
			S.PirepUpdates++;
			var airport = text.Substring(6, 4).Trim();
			S._lastPirep = Time.ApplicationTime;
			_pirepsDirty = true;

			// Instead of checking contains or not, then adding/updating, just do the AddOrUpdate
			// call, since the logic is identical but is twice as fast.
			Pireps.AddOrUpdate(airport, text);
		}
		else if (text.StartsWith("WINDS"))
		{
			var airport = text.Substring(6, 4).Trim();
			S._lastWinds = Time.ApplicationTime;
			if (Winds.AddOrUpdateIfChanged(airport, text))
			{
				S.WindUpdates++;
				_weatherController.WindsAloftUpdate(airport, text);
				_windsDirty = true;
			}
		}
		else if (text.StartsWith("METAR") || text.StartsWith("SPECI"))
		{
			var airport = text.Substring(6, 4).Trim();
			S._lastMetar = Time.ApplicationTime;
			if (Metars.AddOrUpdateIfChanged(airport, text))
			{
				S.MetarUpdates++;
				_weatherController.MetarUpdate(airport, text);
				_metarsDirty = true;
			}
		}
	}

	/// <summary>
	/// Returns the second whitespace-separated token; a text with fewer than two tokens throws
	/// IndexOutOfRangeException.
	/// </summary>
	string GetAirportId(string text)
	{
		return Tokenize(text)[1];
	}

	/// <summary>
	/// Splits on space, CR and LF and drops the empty pieces left by consecutive separators.
	/// </summary>
	static string[] Tokenize(string text)
	{
		return text.Split(" \r\n".ToCharArray()).Where(x => x.Length > 0).ToArray();
	}

	/// <summary>
	/// Returns the latest of the heartbeat, NEXRAD block, weather and traffic timestamps, as a Time
	/// built from milliseconds.
	/// </summary>
	public Time GetLastMessageDateTime()
	{
		var last = S.Heartbeat.Milliseconds;
		if (_nexradBlockReceived.Milliseconds > last) last = _nexradBlockReceived.Milliseconds;
		if (S._lastPirep.Milliseconds > last) last = S._lastPirep.Milliseconds;
		if (S._lastMetar.Milliseconds > last) last = S._lastMetar.Milliseconds;
		if (S._lastTafs.Milliseconds > last) last = S._lastTafs.Milliseconds;
		if (S._lastWinds.Milliseconds > last) last = S._lastWinds.Milliseconds;
		if (S._lastTraffic.Milliseconds > last) last = S._lastTraffic.Milliseconds;

		return Time.FromMilliseconds(last);
	}
	/// <summary>
	/// Like GetLastMessageDateTime, but without heartbeat and traffic, so it reflects only uplinked
	/// NEXRAD and weather text; lightning is not counted.
	/// </summary>
	public Time GetLastTowerMessageDateTime()
	{
		var last = _nexradBlockReceived.Milliseconds;
		if (S._lastPirep.Milliseconds > last) last = S._lastPirep.Milliseconds;
		if (S._lastMetar.Milliseconds > last) last = S._lastMetar.Milliseconds;
		if (S._lastTafs.Milliseconds > last) last = S._lastTafs.Milliseconds;
		if (S._lastWinds.Milliseconds > last) last = S._lastWinds.Milliseconds;

		return Time.FromMilliseconds(last);
	}

	#region Diagnostics

	/// <summary>
	/// Compact status for the logs. Device status is Online when bytes and a non-heartbeat message
	/// both came within 15 seconds, IDLE when only bytes did, and DISCONNECTED otherwise; NMEA-only
	/// input replaces both status lines. Between 30 and 300 seconds after the last uplink product,
	/// the ground-link line shows whole seconds, so 95400 ms shows 95 Secs.
	/// </summary>
	public string GetStatusText_Short()
	{
		var s = new StringBuilder();

		var lastTower = GetLastTowerMessageDateTime();
		var staleDelta = Time.ApplicationTime - lastTower;

		var isDataRecent = (Time.ApplicationTime - TimeOfLastDataRead).Milliseconds < 15 * 1000;
		var isMessageRecent = (Time.ApplicationTime - TimeOfLastNonHeartbeatMsg).Milliseconds < 15 * 1000;

		if (GPS.Instance.IsAdsbNmeaActive)
		{
			s.AppendLine("   Status: GPS Signal Only");
		}
		else
		{
			if (isDataRecent)
			{
				if (isMessageRecent) s.AppendLine("Device Status: Online (#Towers = " + TowerCount.ToString() + ")");
				else s.AppendLine("Device Status: IDLE (#Towers = " + TowerCount.ToString() + ")");
			}
			else s.AppendLine("Device Status: DISCONNECTED");

			if (staleDelta.Milliseconds < 30 * 1000)
				s.AppendLine("Ground Link Status: Receiving Data");
			else if (staleDelta.Milliseconds < 300 * 1000)
				s.AppendLine("Ground Link Status: No reception for " + ((int)(staleDelta.Milliseconds / 1000)).ToString() + " Secs");
			else s.AppendLine("Ground Link Status: Not Receiving");
		}

		s.Append("   Last Nexrad Image: ");
		if (_nexradBlockReceived > Time.MinimumValue)
			s.AppendLine(_nexradBlockReceived.ToDateTime().ToLongTimeString());
		else s.AppendLine("never");

		s.Append("   Pireps/Metars/Tafs/Winds: ");
		s.Append(S.PirepUpdates.ToString()+", ");
		s.Append(S.MetarUpdates.ToString()+", ");
		s.Append(S.TafUpdates.ToString()+", ");
		s.AppendLine(S.WindUpdates.ToString());

		s.Append("   Trffc(Rndrd)/BdCRC/Updtes/Ownshp/Htbt: ");
		s.Append(Traffic.Count().ToString() + "(" + TrafficLayer.LastNumberOfRenderAircrafts.ToString() + "), ");
		// The +1 avoids division by zero: 3 bad out of 299 messages gives 100 × 3 / 300 = 1.0%.
		var badF = Math.Round(100.0 * S.BadCRC / (S.MessagesReceived + 1), 1);
		s.Append(badF.ToString() + "%(" + S.MessagesReceived.ToString() + "), ");
		s.Append(S._trafficUpdates.ToString() + ", ");
		s.Append(S._ownshipUpdates.ToString() + ", ");
		s.AppendLine(S.HeartbeatCount.ToString());

		s.Append("Nxrd Msg/Frames(Empty): ");
		s.Append(S._nexradMsgCount.ToString() + ", ");
		s.AppendLine(S._nexradFrameCount_REGIONAL.ToString() + "+" + S._nexradFrameCount_CONUS.ToString() + "(" + S.FramesEmpty.ToString() + ")");

		if (S._ahrsUpdates > 0)
		{
			s.Append("   AHRS Updates: ");
			s.AppendLine(S._ahrsUpdates.ToString());
		}
		if (S.ExceptionCount > 0)
		{
			s.Append("   Exceptions: ");
			s.AppendLine(S.ExceptionCount.ToString());
		}

		return s.ToString();
	}

	/// <summary>
	/// Fuller status for display, adding battery, firmware, NOTAM-family totals, data rate, and bad
	/// CRCs against good ones. Each call also stores the current bad-CRC count, so the [+n] delta
	/// counts from the previous call of this method.
	/// </summary>
	public string GetStatusText()
	{
		var s = new StringBuilder();

		var lastTower = GetLastTowerMessageDateTime();
		var staleDelta = Time.ApplicationTime - lastTower;

		//we want to know if we are actually blocked from getting new reports...
		var isDataRecent = (Time.ApplicationTime - TimeOfLastDataRead).Milliseconds < 15 * 1000;
		var isMessageRecent = (Time.ApplicationTime - TimeOfLastNonHeartbeatMsg).Milliseconds < 15 * 1000;

		if (GPS.Instance.IsAdsbNmeaActive)
		{
			s.AppendLine("Device Status: GPS Signal Only");
		}
		else
		{
			if (isDataRecent)
			{
				if (isMessageRecent) s.AppendLine("Device Status: Online (#Towers = " + TowerCount.ToString() + ")");
				else s.AppendLine("Device Status: IDLE (#Towers = " + TowerCount.ToString() + ")");
			}
			else s.AppendLine("Device Status: DISCONNECTED");

			if (staleDelta.Milliseconds < 30 * 1000)
				s.AppendLine("Ground Link Status: Receiving Data");
			else if (staleDelta.Milliseconds < 300 * 1000)
				s.AppendLine("Ground Link Status: No reception for " + ((int)(staleDelta.Milliseconds / 1000)).ToString() + " Secs");
			else s.AppendLine("Ground Link Status: Not Receiving");
		}

		//if Pathfinder/Clarity
		if (BatteryPercent > 0)
		{
			s.Append("Battery: " + BatteryPercent.ToString() + "%");
			if (BatteryChargeStatus == BatteryChargeEnum.Charging)
				s.AppendLine(" / Charging");
			else if (BatteryChargeStatus == BatteryChargeEnum.NotCharging)
				s.AppendLine(" / Not Charging");
			else s.AppendLine("");
		}

		if (FirmwareMajorVersion > 0 || FirmwareMinorVersion > 0)
			s.AppendLine("Firmware Version: " + FirmwareMajorVersion.ToString() + "." + FirmwareMinorVersion.ToString());

    s.Append("Last Nexrad Image: ");
		if (_nexradBlockReceived > Time.MinimumValue)
      s.AppendLine(_nexradBlockReceived.ToDateTime().ToLongTimeString());
		else s.AppendLine("(none yet)");

		s.Append("Pirep/TFR/Notam/MET Rcvd: ");
		s.AppendLine(S.PirepUpdates.ToString() + ", " + NOTAM.AdsbParser.TFRUpdates.ToString() + ", " + S.NOTAMCount.ToString() + ", " + NOTAM.AdsbParser.MetUpdates.ToString());

		s.Append("Metars/Tafs/Winds Rcvd: ");
		s.AppendLine(S.MetarUpdates.ToString() + ", " + S.TafUpdates.ToString() + ", " + S.WindUpdates.ToString());

		s.Append("Traffic Rpts/Shown/Updts: ");
    s.Append(Traffic.Count().ToString() + ", " + TrafficLayer.LastNumberOfRenderAircrafts.ToString() + ", ");
    s.AppendLine(S._trafficUpdates.ToString());

		s.Append("Ownship/Heartbeats: ");
		s.AppendLine(S._ownshipUpdates.ToString() + " / " + S.HeartbeatCount.ToString());

    s.Append("Nxrd Msg/Frames(Empty): ");
    s.Append(S._nexradMsgCount.ToString() + ", ");
    s.AppendLine(S._nexradFrameCount_REGIONAL.ToString() + "+" + S._nexradFrameCount_CONUS.ToString() + "(" + S.FramesEmpty.ToString() + ")");

    if (S._ahrsUpdates > 0)
		{
			s.Append("AHRS Updates: ");
			s.AppendLine(S._ahrsUpdates.ToString());
    }
		s.AppendLine("Data Rate: " + S.CurrentBps.ToString() + " (Bytes/sec)"); 
 
    var deltaBadCRC = S.BadCRC - _lastBadCrcCount;
		_lastBadCrcCount = S.BadCRC;
		var deltaBadStr = (deltaBadCRC > 0) ? " [+" + deltaBadCRC.ToString() +"]" : "";
		// With 12 bad and 588 good CRCs, and 10 bad at the previous call, the line shows 2.0% and
		// [+2]. With no good CRC yet the rate shows 0.
		var badFrame = Math.Round((S.GoodCRC > 0) ? 100.0 * S.BadCRC / (S.BadCRC+S.GoodCRC) : 0, 1);
    s.Append("Bad CRCs: ");
    s.AppendLine(S.BadCRC.ToString() + " of " + S.GoodCRC.ToString() + " (" + badFrame.ToString() + "%)" + deltaBadStr);

    if (S.ExceptionCount > 0)
		{
			s.Append("Exceptions: ");
			s.AppendLine(S.ExceptionCount.ToString());
		}

		var result = s.ToString();

		return result;
	}
	/// <summary>
	/// Wall-clock time of the next cache save.
	/// </summary>
	DateTime _nextDataSave;

	bool _pirepsDirty;
	bool _windsDirty;
	bool _tafsDirty;
	bool _metarsDirty;

	Weather.Controller _weatherController;

	/// <summary>
	/// Overwrites the file with the serialized dictionary; exceptions are not caught here.
	/// </summary>
	void SaveDict(string filename, StringDictionary dict)
	{
		using (var outputStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 10000))
		{
			var writer = new BinaryWriter(outputStream);
			dict.BinSerialize(writer);
		}
	}

	/// <summary>
	/// Cleared after the first live chunk is logged.
	/// </summary>
	bool _isFirstBytesDecoded = true;

	#endregion

	#region Nexrad internals

	/// <summary>
	/// The regional image being assembled; null between groups. _nexradBlockGroupStarted is when
	/// its first block arrived, and _nexradBlockReceived when the latest did; the status texts also
	/// read the latter.
	/// </summary>
	NexradImageData _currentNexradData;
	Time? _nexradBlockGroupStarted;
	Time _nexradBlockReceived;

	/// <summary>
	/// Lightning accumulates across frames and is attached to each published regional frame.
	/// </summary>
	LightningImageData _currentLightningData;
	Time _lightningBlockReceived;

	/// <summary>
	/// CONUS counterparts of the regional fields; _isFirstConusFrame applies the same first-frame
	/// rule.
	/// </summary>
	NexradImageData _currentConusData;
	Time? _conusBlockGroupStarted;
	Time _conusBlockReceived;
	bool _isFirstConusFrame = true;

	#endregion

	#region WIFI members

	AdsbMessageParser _messageParser;
	/// <summary>
	/// Non-null while this instance owns a decode thread; Stop disposes and clears it.
	/// </summary>
	ThreadLoop _decodeLoop;
	/// <summary>
	/// The bad-CRC count at the previous GetStatusText call.
	/// </summary>
	int _lastBadCrcCount = 0;

#endregion
}
}
