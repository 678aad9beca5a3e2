// Part of the Android host stand-in (namespace AndroidHost): what the device reports about
// itself. The host sets it before the activity starts; Build, DisplayMetrics, the display and the
// app's folders read it.
namespace AndroidHost
{
	public static class HostConfig
	{
		public static int ScreenWidth = 1280;
		public static int ScreenHeight = 800;
		/// <summary>Height of the status bar above the app's visible frame.</summary>
		public static int StatusBarHeight = 0;
		public static float Xdpi = 160f;
		public static float Ydpi = 160f;

		public static int SdkInt = 34;
		public static string Release = "14";
		public static string Brand = "generic";
		public static string Device = "host";
		public static string Display = "host-display";
		public static string Manufacturer = "generic";
		public static string Product = "host";
		public static string Model = "Android host stand-in";
		public static string Serial = "unknown";
		public static string AndroidId = "0123456789abcdef";
		public static string PackageName = "com.lorriro.efb";

		/// <summary>Root of the app's private and external folders.</summary>
		public static string DataRoot = Path.Combine(Path.GetTempPath(), "lorriRo-host");
		/// <summary>The APK's assets folder.</summary>
		public static string AssetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
		/// <summary>The res/ folder (layouts are read from res/layout).</summary>
		public static string ResourcesDir = Path.Combine(AppContext.BaseDirectory, "Resources");

		/// <summary>The file a user would pick in the system file picker (null: the user cancels).</summary>
		public static string PickedFile = null;

		public static string FilesDir => _Dir("files");
		public static string CacheDir => _Dir("cache");
		public static string ExternalFilesDir => _Dir("external/files");

		static string _Dir(string sub)
		{
			string p = Path.Combine(DataRoot, sub);
			Directory.CreateDirectory(p);
			return p;
		}
	}
}
