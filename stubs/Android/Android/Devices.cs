// Stand-in for Android.Hardware, Android.Locations, Android.Bluetooth, Android.Media, Android.Net and
// Android.Net.Wifi of Mono.Android: only the members the program calls. They answer as a device
// with nothing attached: no orientation sensor, no location provider (unless the host gives the
// device a GPS receiver, AndroidHost.Gps), a Bluetooth adapter with no paired devices, no Wi-Fi
// connection, and no loudspeaker (sounds play silently for their length).
using Android.OS;

namespace Android.Hardware
{
	public enum SensorType { Accelerometer = 1, MagneticField = 2, Orientation = 3, Gyroscope = 4, RotationVector = 11 }
	public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }
	public enum SensorStatus { NoContact = -1, Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

	public class Sensor : Java.Lang.Object
	{
		public SensorType Type { get; internal set; }
	}

	public class SensorEvent : Java.Lang.Object
	{
		public Sensor Sensor { get; internal set; }
		public IList<float> Values { get; internal set; }
		public long Timestamp { get; internal set; }
	}

	public interface ISensorEventListener
	{
		void OnAccuracyChanged(Sensor sensor, [Android.Runtime.GeneratedEnum] SensorStatus accuracy);
		void OnSensorChanged(SensorEvent e);
	}

	/// <summary>This device has no sensors.</summary>
	public class SensorManager : Java.Lang.Object
	{
		/// <summary>
		/// Always null, so no sensor is ever found; Android returns the device's sensor of that
		/// type when it has one.
		/// </summary>
		public Sensor GetDefaultSensor(SensorType type) => null;

		public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs) => sensor != null;

		public void UnregisterListener(ISensorEventListener listener) { }
	}
}

namespace Android.Locations
{
	public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }
	public enum GpsEvent { Started = 1, Stopped = 2, FirstFix = 3, SatelliteStatus = 4 }
	public enum Accuracy { NoRequirement = 0, Fine = 1, Coarse = 2 }
	public enum Power { NoRequirement = 0, Low = 1, Medium = 2, High = 3 }

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
		public Power PowerRequirement { get; set; }
	}

	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }

		public string Provider { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public float Speed { get; set; }
		public float Bearing { get; set; }
		public float Accuracy { get; set; }
		public long Time { get; set; }
		public bool HasAltitude { get; set; }
		public bool HasSpeed { get; set; }
		public bool HasBearing { get; set; }
		public bool HasAccuracy { get; set; }
	}

	public interface ILocationListener
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, [Android.Runtime.GeneratedEnum] Availability status, Bundle extras);
	}

	public class GpsSatellite : Java.Lang.Object
	{
		public float Snr { get; internal set; }
		public int Prn { get; internal set; }
	}

	public sealed class GpsStatus : Java.Lang.Object
	{
		readonly List<GpsSatellite> _satellites = new List<GpsSatellite>();

		public Java.Lang.IIterable Satellites => new SatelliteList(_satellites);

		sealed class SatelliteList : Java.Lang.Object, Java.Lang.IIterable
		{
			readonly List<GpsSatellite> _list;
			public SatelliteList(List<GpsSatellite> list) { _list = list; }
			public Java.Util.IIterator Iterator() => new Iter(_list);
		}

		sealed class Iter : Java.Lang.Object, Java.Util.IIterator
		{
			readonly List<GpsSatellite> _list;
			int _next;
			public Iter(List<GpsSatellite> list) { _list = list; }
			public bool HasNext => _next < _list.Count;
			public Java.Lang.Object Next() => _list[_next++];
		}

		public interface IListener
		{
			void OnGpsStatusChanged([Android.Runtime.GeneratedEnum] GpsEvent e);
		}

		public interface INmeaListener
		{
			void OnNmeaReceived(long timestamp, string nmea);
		}
	}

	/// <summary>The device's location providers: none, or "gps" when it has a GPS receiver
	/// (AndroidHost.Gps), whose fixes go to the listeners that ask for updates.</summary>
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		public const string PassiveProvider = "passive";

		public IList<string> GetProviders(bool enabledOnly) => AndroidHost.Gps.Present ? new List<string> { GpsProvider } : new List<string>();
		public string GetBestProvider(Criteria criteria, bool enabledOnly) => AndroidHost.Gps.Present ? GpsProvider : null;
		public bool IsProviderEnabled(string provider) => AndroidHost.Gps.Present && provider == GpsProvider;

		public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
		{
			if (provider == null)
				throw new Java.Lang.IllegalArgumentException("invalid provider: null");
			if (!IsProviderEnabled(provider))
				throw new Java.Lang.IllegalArgumentException("provider doesn't exist: " + provider);
			AndroidHost.Gps.Add(listener);
		}

		public void RemoveUpdates(ILocationListener listener) => AndroidHost.Gps.Remove(listener);
		/// <summary>
		/// Always false and the listener is dropped, so no NMEA sentences arrive; Android returns
		/// true once the listener is added.
		/// </summary>
		public bool AddNmeaListener(GpsStatus.INmeaListener listener) => false;
		public void RemoveNmeaListener(GpsStatus.INmeaListener listener) { }
		/// <summary>
		/// Always false and the listener is dropped, so no GPS status events arrive; Android
		/// returns true once the listener is added.
		/// </summary>
		public bool AddGpsStatusListener(GpsStatus.IListener listener) => false;
		public void RemoveGpsStatusListener(GpsStatus.IListener listener) { }

		/// <summary>
		/// The returned status never lists a satellite; Android fills it with the satellites of the
		/// last fix.
		/// </summary>
		public GpsStatus GetGpsStatus(GpsStatus status) => status ?? new GpsStatus();
	}
}

namespace Android.Bluetooth
{
	public class BluetoothClass : Java.Lang.Object
	{
	}

	public class BluetoothDevice : Java.Lang.Object
	{
		public string Name { get; internal set; }
		public string Address { get; internal set; }
		public BluetoothClass Class { get; } = new BluetoothClass();

		public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
		public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
	}

	/// <summary>A socket to a paired device; none is in range here, so Connect fails.</summary>
	public class BluetoothSocket : Java.Lang.Object
	{
		readonly BluetoothDevice _device;

		internal BluetoothSocket(BluetoothDevice device) { _device = device; }

		public bool IsConnected { get; private set; }
		public System.IO.Stream InputStream { get; private set; }
		public System.IO.Stream OutputStream { get; private set; }
		public BluetoothDevice RemoteDevice => _device;

		public void Connect()
		{
			// Always throws, so IsConnected never becomes true and both streams stay null; Android
			// tries to reach the remote device.
			throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
		}

		public void Close()
		{
			IsConnected = false;
		}
	}

	/// <summary>The device's adapter: present, switched off until enabled, with no paired devices.</summary>
	public sealed class BluetoothAdapter : Java.Lang.Object
	{
		static readonly BluetoothAdapter s_default = new BluetoothAdapter();
		readonly List<BluetoothDevice> _bonded = new List<BluetoothDevice>();

		BluetoothAdapter() { }

		public static BluetoothAdapter DefaultAdapter => s_default;

		public bool IsEnabled { get; private set; }
		public ICollection<BluetoothDevice> BondedDevices => new List<BluetoothDevice>(_bonded);

		/// <summary>
		/// Switches on at once; on Android, Enable only starts the switch and IsEnabled turns true
		/// later.
		/// </summary>
		public bool Enable()
		{
			IsEnabled = true;
			return true;
		}

		public bool Disable()
		{
			IsEnabled = false;
			return true;
		}
	}
}

namespace Android.Media
{
	public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }

	public class AudioManager : Java.Lang.Object
	{
		/// <summary>
		/// Fixed values whatever the stream: volume 0 of 15; Android reports the stream's current
		/// volume and the device's maximum.
		/// </summary>
		public int GetStreamVolume(Stream streamType) => 0;
		public int GetStreamMaxVolume(Stream streamType) => 15;
	}

	/// <summary>Plays a sound file. With no loudspeaker here, playing only runs the clock: IsPlaying
	/// stays true for the sound's length (read from WAV headers; other formats are taken as 1 s), and
	/// Start writes the file's name (below the Sounds folder) on the host's error output.</summary>
	public class MediaPlayer : Java.Lang.Object
	{
		string _path;
		int _duration;
		int _startPosition;
		long _startedAt = -1;

		public void SetDataSource(string path)
		{
			if (!System.IO.File.Exists(path))
				throw new Java.IO.IOException("setDataSource failed.: status=0x80000000");
			_path = path;
		}

		/// <summary>
		/// Both setters ignore their arguments, so stream type and volume never change what is
		/// played.
		/// </summary>
		public void SetAudioStreamType(Stream streamtype) { }
		public void SetVolume(float leftVolume, float rightVolume) { }

		public void Prepare()
		{
			if (_path == null)
				throw new Java.Lang.IllegalArgumentException("no data source");
			_duration = _ReadDurationMs(_path);
		}

		public int Duration => _duration;

		public bool IsPlaying => _startedAt >= 0 && _Elapsed() < _duration - _startPosition;

		public int CurrentPosition => _startedAt < 0 ? _startPosition : (int)Math.Min(_duration, _startPosition + _Elapsed());

		public void Start()
		{
			if (_startPosition >= _duration)
				_startPosition = 0;
			_startedAt = System.Environment.TickCount64;
			int sounds = _path.LastIndexOf("/Sounds/");
			Console.Error.WriteLine("[host] Sound: " + (sounds < 0 ? System.IO.Path.GetFileName(_path) : _path.Substring(sounds + 8)));
		}

		public void Pause()
		{
			_startPosition = CurrentPosition;
			_startedAt = -1;
		}

		/// <summary>
		/// Stop only pauses: Start may follow without Prepare and resumes from the stopped
		/// position, while Android needs Prepare again after Stop.
		/// </summary>
		public void Stop() => Pause();

		public void SeekTo(int msec)
		{
			_startPosition = Math.Max(0, Math.Min(_duration, msec));
			if (_startedAt >= 0)
				_startedAt = System.Environment.TickCount64;
		}

		public void Release() => _startedAt = -1;

		long _Elapsed() => System.Environment.TickCount64 - _startedAt;

		static int _ReadDurationMs(string path)
		{
			try
			{
				using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
				{
					if (new string(r.ReadChars(4)) != "RIFF")
						return 1000;
					r.ReadInt32();
					if (new string(r.ReadChars(4)) != "WAVE")
						return 1000;
					int byteRate = 0;
					while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
					{
						string id = new string(r.ReadChars(4));
						int size = r.ReadInt32();
						if (id == "fmt ")
						{
							r.ReadInt16(); r.ReadInt16(); r.ReadInt32();
							byteRate = r.ReadInt32();
							r.BaseStream.Seek(size - 12, System.IO.SeekOrigin.Current);
						}
						else if (id == "data")
							return byteRate > 0 ? (int)(size * 1000L / byteRate) : 1000;
						else
							r.BaseStream.Seek(size, System.IO.SeekOrigin.Current);
					}
				}
			}
			catch (System.IO.EndOfStreamException) { }
			return 1000;
		}
	}
}

namespace Android.Net
{
	/// <summary>A URI, parsed as Android does: scheme, path and last path segment.</summary>
	public class Uri : Java.Lang.Object, IParcelable
	{
		readonly string _text;

		Uri(string text) { _text = text; }

		public static Uri Parse(string uriString) => new Uri(uriString);

		public string Scheme
		{
			get
			{
				int colon = _text.IndexOf(':');
				int slash = _text.IndexOf('/');
				return colon > 0 && (slash < 0 || colon < slash) ? _text.Substring(0, colon) : null;
			}
		}

		public string Path
		{
			get
			{
				string rest = Scheme == null ? _text : _text.Substring(Scheme.Length + 1);
				if (!rest.StartsWith("/"))
					return Scheme == null ? rest : null;
				if (rest.StartsWith("//"))
				{
					int start = rest.IndexOf('/', 2);
					rest = start < 0 ? "" : rest.Substring(start);
				}
				int q = rest.IndexOfAny(new[] { '?', '#' });
				return System.Uri.UnescapeDataString(q < 0 ? rest : rest.Substring(0, q));
			}
		}

		public string LastPathSegment
		{
			get
			{
				var segs = Path?.Split('/', StringSplitOptions.RemoveEmptyEntries);
				return segs == null || segs.Length == 0 ? null : segs[segs.Length - 1];
			}
		}

		public string Query
		{
			get
			{
				int q = _text.IndexOf('?');
				if (q < 0)
					return null;
				int h = _text.IndexOf('#', q);
				return System.Uri.UnescapeDataString(h < 0 ? _text.Substring(q + 1) : _text.Substring(q + 1, h - q - 1));
			}
		}

		public string GetQueryParameter(string key)
		{
			var q = Query;
			if (q == null)
				return null;
			// The whole query is unescaped before it is split, so an encoded & or = inside a value
			// splits it here; Android splits first and then decodes each value.
			foreach (var part in q.Split('&'))
			{
				int eq = part.IndexOf('=');
				if ((eq < 0 ? part : part.Substring(0, eq)) == key)
					return eq < 0 ? "" : part.Substring(eq + 1);
			}
			return null;
		}

		public override string ToString() => _text;
	}
}

namespace Android.Net.Wifi
{
	public class WifiInfo : Java.Lang.Object
	{
		/// <summary>What Android reports to apps since version 6 (the real address is hidden).</summary>
		public string MacAddress => "02:00:00:00:00:00";
		public string SSID => "<unknown ssid>";
	}

	/// <summary>No Wi-Fi network is joined.</summary>
	public class WifiManager : Java.Lang.Object
	{
		public WifiInfo ConnectionInfo { get; } = new WifiInfo();
		public bool IsWifiEnabled => false;
	}
}
