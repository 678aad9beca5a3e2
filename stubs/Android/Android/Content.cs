// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res of Mono.Android: only the
// members the program calls. Assets are read from the folder AndroidHost.HostConfig.AssetsDir;
// intents for other apps are logged (no other app is installed on the stand-in).
using Android.OS;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 1,
		ClearWhenTaskReset = 524288,
		NewTask = 268435456,
	}

	public abstract class Context : Java.Lang.Object
	{
		public const string AudioService = "audio";
		public const string ClipboardService = "clipboard";
		public const string LocationService = "location";
		public const string SensorService = "sensor";
		public const string WifiService = "wifi";
		public const string WindowService = "window";

		static readonly Res.AssetManager s_assets = new Res.AssetManager();
		static readonly Res.Resources s_resources = new Res.Resources();
		static readonly ContentResolver s_resolver = new ContentResolver();
		static readonly Dictionary<string, Java.Lang.Object> s_services = new Dictionary<string, Java.Lang.Object>();

		public virtual Res.AssetManager Assets => s_assets;
		public virtual Res.Resources Resources => s_resources;
		public virtual ContentResolver ContentResolver => s_resolver;
		public virtual string PackageName => AndroidHost.HostConfig.PackageName;
		public virtual Java.IO.File FilesDir => new Java.IO.File(AndroidHost.HostConfig.FilesDir);
		public virtual Java.IO.File CacheDir => new Java.IO.File(AndroidHost.HostConfig.CacheDir);

		public virtual Java.IO.File[] GetExternalFilesDirs(string type)
		{
			string dir = AndroidHost.HostConfig.ExternalFilesDir;
			if (type != null)
				Directory.CreateDirectory(dir = Path.Combine(dir, type));
			return new[] { new Java.IO.File(dir) };
		}

		/// <summary>The device's services; this device has no sensors, location providers,
		/// Wi-Fi connection or Bluetooth attached.</summary>
		public virtual Java.Lang.Object GetSystemService(string name)
		{
			lock (s_services)
			{
				if (!s_services.TryGetValue(name, out var service))
				{
					switch (name)
					{
						case SensorService: service = new Android.Hardware.SensorManager(); break;
						case LocationService: service = new Android.Locations.LocationManager(); break;
						case WifiService: service = new Android.Net.Wifi.WifiManager(); break;
						case AudioService: service = new Android.Media.AudioManager(); break;
						case ClipboardService: service = new ClipboardManager(); break;
						case WindowService: service = new Android.Views.WindowManagerImpl(); break;
						default: return null;
					}
					s_services[name] = service;
				}
				return service;
			}
		}

		/// <summary>
		/// Nothing is launched and no exception is thrown. On Android, an intent that no installed
		/// activity handles throws ActivityNotFoundException.
		/// </summary>
		public virtual void StartActivity(Intent intent)
		{
			// No other app is installed here: the request is written to the host's log.
			Console.Error.WriteLine("[host] StartActivity: " + intent);
		}
	}

	/// <summary>
	/// Empty here. Android's ContextWrapper forwards every call to a base context given to its
	/// constructor or AttachBaseContext. This one has no base context and uses Context's shared
	/// members.
	/// </summary>
	public class ContextWrapper : Context
	{
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionDial = "android.intent.action.DIAL";
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraTitle = "android.intent.extra.TITLE";
		public const string ExtraIntent = "android.intent.extra.INTENT";

		readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public ActivityFlags Flags { get; private set; }
		public string DataString => Data?.ToString();
		public string Scheme => Data?.Scheme;

		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent PutExtra(string name, string value) { _extras[name] = value; return this; }
		public Intent PutExtra(string name, IParcelable value) { _extras[name] = value; return this; }
		public Intent PutExtra(string name, bool value) { _extras[name] = value; return this; }
		public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }
		public string GetStringExtra(string name) => _extras.TryGetValue(name, out var v) ? v as string : null;

		public static Intent CreateChooser(Intent target, string title)
		{
			var chooser = new Intent(ActionChooser);
			chooser._extras[ExtraIntent] = target;
			chooser._extras[ExtraTitle] = title;
			return chooser;
		}

		public override string ToString()
		{
			var s = "Intent { act=" + Action + (Data != null ? " dat=" + Data : "") + (Type != null ? " typ=" + Type : "");
			if (_extras.TryGetValue(ExtraIntent, out var inner))
				s += " target=" + inner;
			return s + " }";
		}
	}

	/// <summary>Opens content by its URI: file: URIs (and plain paths) are read from disk.</summary>
	public class ContentResolver : Java.Lang.Object
	{
		public System.IO.Stream OpenInputStream(Android.Net.Uri uri)
		{
			// A content: URI is read here as a disk path. Android instead asks the content
			// provider that owns the URI's authority for the stream.
			string path = uri.Scheme == "file" || uri.Scheme == null || uri.Scheme == "content" ? uri.Path : null;
			if (path == null || !File.Exists(path))
				throw new Java.IO.FileNotFoundException(uri.ToString());
			return File.OpenRead(path);
		}
	}

	/// <summary>The system clipboard (one text clip).</summary>
	public class ClipboardManager : Java.Lang.Object
	{
		public string Text { get; set; }
		public bool HasText => !string.IsNullOrEmpty(Text);
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1,
		User = 2,
		Behind = 3,
		Sensor = 4,
		Nosensor = 5,
		SensorLandscape = 6,
		SensorPortrait = 7,
		ReverseLandscape = 8,
		ReversePortrait = 9,
		FullSensor = 10,
		Locked = 14,
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenLayout = 256,
		ScreenSize = 1024,
	}
}

namespace Android.Content.Res
{
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation => AndroidHost.HostConfig.ScreenWidth > AndroidHost.HostConfig.ScreenHeight ? Orientation.Landscape : Orientation.Portrait;
		public int ScreenWidthDp => (int)(AndroidHost.HostConfig.ScreenWidth * 160 / AndroidHost.HostConfig.Xdpi);
		public int ScreenHeightDp => (int)(AndroidHost.HostConfig.ScreenHeight * 160 / AndroidHost.HostConfig.Ydpi);
		public override string ToString() => $"{{orientation={Orientation} w{ScreenWidthDp}dp h{ScreenHeightDp}dp}}";
	}

	public class Resources : Java.Lang.Object
	{
		public Configuration Configuration => new Configuration();
		public Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics();

		public class NotFoundException : Android.Util.AndroidRuntimeException
		{
			public NotFoundException(string name) : base(name) { }
		}
	}

	/// <summary>The APK's assets, read from the folder AndroidHost.HostConfig.AssetsDir.</summary>
	public class AssetManager : Java.Lang.Object
	{
		static string _Full(string path) => Path.Combine(AndroidHost.HostConfig.AssetsDir, path ?? "");

		/// <summary>Names of the entries in an assets folder; empty for a file or a missing folder.</summary>
		public string[] List(string path)
		{
			string dir = _Full(path);
			if (!Directory.Exists(dir))
				return new string[0];
			return Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
		}

		public System.IO.Stream Open(string fileName)
		{
			string file = _Full(fileName);
			if (!File.Exists(file))
				throw new Java.IO.FileNotFoundException(fileName);
			return File.OpenRead(file);
		}
	}
}
