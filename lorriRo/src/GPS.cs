using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace lorriRo
{
	/// <summary>
	/// The own ship's position service. Every source (the platform location provider, NMEA
	/// sentences from the device, a serial receiver or an ADS-B box, the simulator and the
	/// playback) ends in RegisterUpdate, which sets the fix, raises the change events and feeds
	/// the active track.
	/// </summary>
	public partial class GPS
	{
		#region Statics

		public static GPS Instance { get; private set; }

		public static bool VerbosePositionLogging;
		public static bool VerboseSpeedLogging;

		/// <summary>
		/// Location of the last fix, or Coordinate.Null before any.
		/// </summary>
		public static Coordinate CurrentLocation
		{
			get { return Instance == null ? Coordinate.Null : Instance.Location; }
		}

		/// <summary>
		/// A fix older than this is lost: HasFix turns false until the next update.
		/// </summary>
		private static readonly Time s_FixTimeout = Time.FromSeconds(10);

		/// <summary>
		/// While NMEA sentences carry full positions, platform fixes are held off for this long
		/// after each one.
		/// </summary>
		private static readonly Time s_NmeaPositionTimeout = Time.FromSeconds(5);

		/// <summary>
		/// Vertical speed is measured over altitude samples at least this far apart.
		/// </summary>
		private static readonly Time s_VerticalSpeedWindow = Time.FromMilliseconds(900);

		#endregion

		#region Events

		public event Action<Coordinate> LocationChanged;
		public event Action<Altitude> AltitudeChanged;
		public event Action<Angle> CourseChanged;
		public event Action<Speed> SpeedChanged;

		/// <summary>
		/// The drawn part of the active track (ActiveTrack.OptimizedPoints) changed.
		/// </summary>
		public event Action FlightHistoryUpdated;

		/// <summary>
		/// Every NMEA sentence received with a good checksum, as received.
		/// </summary>
		public event Action<string> GpsDataReceived;

		#endregion

		#region Fields

		public string PortName;
		public int BaudRate = 4800;
		public SerialPort serialPort;

		/// <summary>
		/// Folder of the recorded flight trails; LogFolderName is its name under the user folder.
		/// </summary>
		public string LogFolder;

		public Track ActiveTrack;
		public PlaybackManager Playback;

		/// <summary>
		/// Last course reported, or set by the simulation controls.
		/// </summary>
		public Angle _lastHeading = lorriRo.Angle.Null;

		/// <summary>
		/// Set while an ADS-B receiver sends NMEA; platform fixes are then ignored.
		/// </summary>
		public bool IsAdsbNmeaActive;

		/// <summary>
		/// Set while an ADS-B receiver or simulator reports own-ship positions.
		/// </summary>
		public bool AdsbPositionActive;

		/// <summary>
		/// True once any source delivered a position.
		/// </summary>
		public bool HasReceivedGpsUpdate;

		/// <summary>
		/// Set to no location provider at all; the radar download is skipped then.
		/// </summary>
		public bool IsDisabled;

		/// <summary>
		/// GGA fix quality: 0 none, 1 GPS, 2 differential (WAAS).
		/// </summary>
		public int FixQuality;

		public double? VerticalAccuracy;

		public Time FullNmeaPositionUpdateTimeout = Time.Zero;

		private bool _hasFix;
		private Time _fixTime = Time.Null;
		private bool _hasWaasLock;
		private bool _isWaasEnabled;

		private Altitude _altitudeOfLastFix = lorriRo.Altitude.Null;
		private Altitude _lastSampleAltitude = lorriRo.Altitude.Null;
		private Time _lastSampleTime = Time.Null;

		/// <summary>
		/// Altitude from the last GGA sentence, used with the next RMC position.
		/// </summary>
		private Altitude _nmeaAltitude = lorriRo.Altitude.Null;

		private readonly object _lock = new object();

		#endregion

		public GPS()
		{
			Instance = this;
		}

		public void Initialize()
		{
			ActiveTrack = new Track();
			Playback = new PlaybackManager(this);
		}

		#region Position State

		public Coordinate Location { get; private set; } = Coordinate.Null;

		public Altitude? Altitude { get; private set; }

		public Angle? Course { get; private set; }

		public Speed? Speed { get; set; }

		public int? VerticalSpeedFPM { get; private set; }

		public double? HorizontalAccuracy { get; private set; }

		/// <summary>
		/// A fix lasts until no position came for s_FixTimeout.
		/// </summary>
		public bool HasFix
		{
			get { return _hasFix && (_fixTime.IsNull || Time.ApplicationTime <= _fixTime + s_FixTimeout); }
			set
			{
				_hasFix = value;
				_fixTime = value ? Time.ApplicationTime : Time.Null;
			}
		}

		public bool HasWaasLock
		{
			get { return HasFix && (_hasWaasLock || FixQuality == 2); }
		}

		/// <summary>
		/// 0 to 4 bars from the horizontal accuracy (about a DOP: 1 is excellent, 20 is poor). A
		/// fix without an accuracy shows 3 bars.
		/// </summary>
		public int SignalBars
		{
			get
			{
				if (!HasFix)
					return 0;

				if (!HorizontalAccuracy.HasValue)
					return 3;

				double accuracy = HorizontalAccuracy.Value;
				if (accuracy <= 2.5) return 4;
				if (accuracy <= 5) return 3;
				if (accuracy <= 10) return 2;
				if (accuracy <= 20) return 1;
				return 0;
			}
		}

		/// <summary>
		/// No fix, or one too weak to trust (fewer than 2 bars).
		/// </summary>
		public bool SignalProblem
		{
			get { return !HasFix || SignalBars < 2; }
		}

		public bool IsDemoModeEnabled
		{
			get { return DemoController.IsActive_GPSOverriding; }
		}

		/// <summary>
		/// Name of the trail folder under the user folder.
		/// </summary>
		public string LogFolderName
		{
			get { return "FlightTrails"; }
		}

		/// <summary>
		/// Age of the last fix, at most 2 seconds, for projecting between fixes.
		/// </summary>
		private double _SecondsSinceFix
		{
			get
			{
				if (_fixTime.IsNull)
					return 0;

				double seconds = (Time.ApplicationTime - _fixTime).Milliseconds / 1000.0;
				return Math.Max(0, Math.Min(2, seconds));
			}
		}

		/// <summary>
		/// The location moved on along the course at the ground speed for the time since the
		/// fix, so a view drawn between fixes moves smoothly.
		/// </summary>
		public Coordinate ProjectedLocation
		{
			get
			{
				var location = Location;
				if (location.IsNull || !Speed.HasValue || !Course.HasValue || Speed.Value.Knots <= 0)
					return location;

				var distance = Distance.FromNauticalMiles(Speed.Value.Knots * _SecondsSinceFix / 3600.0);
				return Utilities.Geo.FindCoordinateAtDistanceAndBearing(location, distance, Course.Value);
			}
		}

		/// <summary>
		/// The altitude moved on at the vertical speed for the time since the fix.
		/// </summary>
		public Altitude? ProjectedAltitude
		{
			get
			{
				if (!Altitude.HasValue || !VerticalSpeedFPM.HasValue)
					return Altitude;

				return lorriRo.Altitude.FromFeet(Altitude.Value.Feet + (int)Math.Round(VerticalSpeedFPM.Value * _SecondsSinceFix / 60.0));
			}
		}

		public Angle? ProjectedCourse
		{
			get { return Course; }
		}

		#endregion

		#region Updates

		/// <summary>
		/// Takes a position from any source. An invalid location is dropped; a null speed or
		/// course keeps the last one; an invalid altitude keeps the last altitude.
		/// </summary>
		public void RegisterUpdate(Coordinate location, Altitude altitude, Speed? speed, Angle? course, bool isWaas, string source)
		{
			if (location.IsNull || !location.IsValid)
				return;

			bool locationChanged;

			lock (_lock)
			{
				HasReceivedGpsUpdate = true;
				HasFix = true;
				_hasWaasLock = isWaas;

				locationChanged = !Location.IsEqualTo(location);
				Location = location;
			}

			if (VerbosePositionLogging)
				Log.Info("GPS.RegisterUpdate({0}) - {1}, Alt:{2}, Spd:{3}, Crs:{4}, Waas:{5}", source, location, altitude, speed, course, isWaas);

			if (altitude.IsValid)
			{
				_altitudeOfLastFix = altitude;
				SetAltitude(altitude, Time.ApplicationTime);
			}

			if (speed.HasValue)
			{
				if (VerboseSpeedLogging && (!Speed.HasValue || Speed.Value.Knots != speed.Value.Knots))
					Log.Info("GPS Speed ({0}): {1} => {2}", source, Speed, speed);

				Speed = speed;
				SpeedChanged?.Invoke(speed.Value);
			}

			if (course.HasValue && course.Value.IsValid)
			{
				Course = course;
				_lastHeading = course.Value;
				CourseChanged?.Invoke(course.Value);
			}

			if (locationChanged)
				LocationChanged?.Invoke(location);

			_RecordTrackPoint();
		}

		/// <summary>
		/// Sets the altitude and measures the vertical speed against the last sample at least
		/// s_VerticalSpeedWindow older; each new reading is averaged with the last one.
		/// </summary>
		public void SetAltitude(Altitude altitude, Time time)
		{
			if (!altitude.IsValid)
				return;

			if (_lastSampleTime.IsNull || _lastSampleAltitude.IsNull || time < _lastSampleTime)
			{
				_lastSampleTime = time;
				_lastSampleAltitude = altitude;
			}
			else if (time - _lastSampleTime >= s_VerticalSpeedWindow)
			{
				double minutes = (time - _lastSampleTime).Milliseconds / 60000.0;
				int fpm = (int)Math.Round((altitude.Feet - _lastSampleAltitude.Feet) / minutes);

				VerticalSpeedFPM = VerticalSpeedFPM.HasValue ? (VerticalSpeedFPM.Value + fpm) / 2 : fpm;

				_lastSampleTime = time;
				_lastSampleAltitude = altitude;
			}

			bool changed = !Altitude.HasValue || Altitude.Value.Feet != altitude.Feet;
			Altitude = altitude;

			if (changed)
				AltitudeChanged?.Invoke(altitude);
		}

		public void SetHorizontalAccuracy(double accuracy, string source)
		{
			if (accuracy < 0)
				return;

			HorizontalAccuracy = accuracy;
		}

		/// <summary>
		/// Drops the fix and everything measured from it.
		/// </summary>
		public void Reset()
		{
			lock (_lock)
			{
				HasFix = false;
				Speed = null;
				Course = null;
				Altitude = null;
				VerticalSpeedFPM = null;
				HorizontalAccuracy = null;
				FixQuality = 0;
				_hasWaasLock = false;
				_lastSampleTime = Time.Null;
				_lastSampleAltitude = lorriRo.Altitude.Null;
				_nmeaAltitude = lorriRo.Altitude.Null;
			}
		}

		/// <summary>
		/// After the simulator stops: the simulated motion is forgotten and the receiver that
		/// BeginDemoMode disconnected is opened again.
		/// </summary>
		public void ResetFromDemoMode()
		{
			VerticalSpeedFPM = null;
			_lastSampleTime = Time.Null;
			_lastSampleAltitude = lorriRo.Altitude.Null;
			HasFix = false;
			HorizontalAccuracy = null;

			Connect();
		}

		/// <summary>
		/// Starts a new trail: the next recorded point opens a new log file.
		/// </summary>
		public void ResetActiveTrack()
		{
			ActiveTrack = new Track();
			FlightHistoryUpdated?.Invoke();
		}

		private void _RecordTrackPoint()
		{
			if (ActiveTrack == null || IsDemoModeEnabled || !Speed.HasValue)
				return;

			var point = new TrackPoint
			{
				Location = Location,
				Altitude = _altitudeOfLastFix,
				Speed = Speed.Value,
				Course = Course ?? lorriRo.Angle.Zero
			};

			string planName = CurrentState.FlightPlan == null ? null : CurrentState.FlightPlan.Name;

			if (ActiveTrack.AddPoint(point, Time.UtcNow, LogFolder, planName))
				FlightHistoryUpdated?.Invoke();
		}

		#endregion

		#region NMEA

		/// <summary>
		/// Reads one NMEA sentence. RMC gives position, speed and course (a 'V' status drops the
		/// fix), GGA the fix quality and altitude, GSA the dilutions of precision unless
		/// ignoreGSA. A sentence whose checksum does not match is dropped.
		/// </summary>
		public void Parse(string sentence, bool ignoreGSA, string source)
		{
			if (string.IsNullOrEmpty(sentence))
				return;

			sentence = sentence.Trim();

			if (sentence.Length < 6 || sentence[0] != '$')
				return;

			int star = sentence.IndexOf('*');
			if (star > 0)
			{
				string checksum = NMEAHelper.GetChecksum(new StringBuilder(sentence, 0, star, star));
				if (!string.Equals(checksum, sentence.Substring(star + 1), StringComparison.OrdinalIgnoreCase))
				{
					Log.WarnLimited("GPS.Parse({0}) - bad checksum: {1}", source, sentence);
					return;
				}
			}

			GpsDataReceived?.Invoke(sentence);

			string[] fields = (star > 0 ? sentence.Substring(0, star) : sentence).Split(',');
			string type = fields[0].Substring(3);

			try
			{
				switch (type)
				{
					case "RMC":
						_ParseRMC(fields, source);
						break;
					case "GGA":
						_ParseGGA(fields);
						break;
					case "GSA":
						if (!ignoreGSA)
							_ParseGSA(fields, source);
						break;
				}
			}
			catch (Exception ex)
			{
				Log.WarnLimited("GPS.Parse({0}) - failed: {1}, {2}", source, sentence, ex);
			}
		}

		private void _ParseRMC(string[] fields, string source)
		{
			// $GPRMC,time,status,lat,N/S,lon,E/W,knots,course,date,...
			if (fields.Length < 9)
				return;

			if (fields[2] != "A")
			{
				HasFix = false;
				return;
			}

			var location = _ParseLocation(fields[3], fields[4], fields[5], fields[6]);
			if (location.IsNull)
				return;

			Speed? speed = null;
			if (fields[7].Length > 0)
				speed = lorriRo.Speed.FromKnots(_ParseDouble(fields[7]));

			// A stationary receiver reports a random course, so it is only taken when moving.
			Angle? course = null;
			if (fields[8].Length > 0 && speed.HasValue && speed.Value.Knots >= 3)
				course = lorriRo.Angle.FromDegrees(_ParseDouble(fields[8]));

			FullNmeaPositionUpdateTimeout = Time.ApplicationTime + s_NmeaPositionTimeout;

			RegisterUpdate(location, _nmeaAltitude, speed, course, FixQuality == 2, source);
		}

		private void _ParseGGA(string[] fields)
		{
			// $GPGGA,time,lat,N/S,lon,E/W,quality,satellites,hdop,altitude,M,...
			if (fields.Length < 10)
				return;

			if (fields[6].Length > 0)
				FixQuality = int.Parse(fields[6], CultureInfo.InvariantCulture);

			if (FixQuality > 0 && fields[9].Length > 0)
				_nmeaAltitude = lorriRo.Altitude.FromMeters(_ParseDouble(fields[9]));
			else
				_nmeaAltitude = lorriRo.Altitude.Null;
		}

		private void _ParseGSA(string[] fields, string source)
		{
			// $GPGSA,mode,fix,12 satellites,pdop,hdop,vdop
			if (fields.Length < 18)
				return;

			if (fields[16].Length > 0)
				SetHorizontalAccuracy(_ParseDouble(fields[16]), source);

			if (fields[17].Length > 0)
				VerticalAccuracy = _ParseDouble(fields[17]);
		}

		/// <summary>
		/// NMEA angles are ddmm.mmmm (latitude) and dddmm.mmmm (longitude).
		/// </summary>
		private static Coordinate _ParseLocation(string lat, string ns, string lon, string ew)
		{
			if (lat.Length < 4 || lon.Length < 5)
				return Coordinate.Null;

			double latValue = _ParseDouble(lat);
			double lonValue = _ParseDouble(lon);

			double latDegrees = Math.Floor(latValue / 100) + (latValue % 100) / 60.0;
			double lonDegrees = Math.Floor(lonValue / 100) + (lonValue % 100) / 60.0;

			if (ns == "S") latDegrees = -latDegrees;
			if (ew == "W") lonDegrees = -lonDegrees;

			return Coordinate.FromDegrees(latDegrees, lonDegrees);
		}

		private static double _ParseDouble(string text)
		{
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Serial Receiver

		/// <summary>
		/// Opens the serial receiver named by PortName, if any; each line it sends is parsed.
		/// </summary>
		public void Connect()
		{
			if (string.IsNullOrEmpty(PortName) || (serialPort != null && serialPort.IsOpen))
				return;

			try
			{
				var port = new SerialPort(PortName, BaudRate);
				port.DataReceived += _serialPort_DataReceived;
				port.Open();
				serialPort = port;

				if (_isWaasEnabled)
					_SendWaasCommands();

				Log.Info("GPS.Connect() - opened {0} at {1}", PortName, BaudRate);
			}
			catch (Exception ex)
			{
				Log.WarnLimited("GPS.Connect() - failed: {0}, {1}, {2}", PortName, BaudRate, ex);
				serialPort = null;
			}
		}

		public void Disconnect()
		{
			var port = serialPort;
			serialPort = null;

			if (port == null)
				return;

			try
			{
				port.DataReceived -= _serialPort_DataReceived;
				port.Close();
				port.Dispose();
			}
			catch (Exception ex)
			{
				Log.WarnLimited("GPS.Disconnect() - failed: {0}, {1}", PortName, ex);
			}
		}

		/// <summary>
		/// Asks the serial receiver to use SBAS (WAAS) corrections, now and on each Connect.
		/// </summary>
		public void EnableWaas()
		{
			_isWaasEnabled = true;

			if (serialPort != null && serialPort.IsOpen)
				_SendWaasCommands();
		}

		private void _SendWaasCommands()
		{
			try
			{
				// Receivers of the common MTK chipset: enable SBAS, then take it as DGPS source.
				foreach (string command in new[] { "$PMTK313,1", "$PMTK301,2" })
				{
					var sb = new StringBuilder(command);
					serialPort.Write(command + "*" + NMEAHelper.GetChecksum(sb) + "\r\n");
				}
			}
			catch (Exception ex)
			{
				Log.WarnLimited("GPS.EnableWaas() - failed: {0}, {1}", PortName, ex);
			}
		}

		private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				var port = serialPort;
				if (port == null)
					return;

				// Every buffered line is read per DataReceived event.
				do
				{
					string line = port.ReadLine();
					if (IsDemoModeEnabled)
						return;

					Parse(line, false, "Serial");
				}
				while (port.BytesToRead > 0);
			}
			catch (Exception ex)
			{
				Log.WarnLimited("GPS serial read failed: {0}", ex);
			}
		}

		#endregion
	}
}
