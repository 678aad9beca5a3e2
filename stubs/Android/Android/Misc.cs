// Stand-in for Android.Runtime, Android.Util, Android.Provider and the Android.Resource class of
// Mono.Android, and for AndroidX.Core (ContextCompat, ActivityCompat): only the members the program
// calls. Every permission is granted on this device.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Android
{
	/// <summary>The platform's own resources (used only as an alias by the program).</summary>
	public sealed class Resource
	{
		Resource() { }
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	public struct JValue
	{
		public JValue(int value) { IntValue = value; }
		internal int IntValue { get; }
	}

	/// <summary>Calls into Java by name. The stand-in knows the Bluetooth socket factories the program
	/// calls this way (createRfcommSocket, createInsecureRfcommSocket); any other method is not found.</summary>
	public static class JNIEnv
	{
		static readonly Dictionary<IntPtr, string> s_methods = new Dictionary<IntPtr, string>();

		public static IntPtr GetMethodID(IntPtr kls, string name, string signature)
		{
			if (name != "createRfcommSocket" && name != "createInsecureRfcommSocket")
				throw new Java.Lang.RuntimeException("java.lang.NoSuchMethodError: no method " + name + signature);
			lock (s_methods)
			{
				var id = new IntPtr(s_methods.Count + 1);
				s_methods[id] = name;
				return id;
			}
		}

		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, params JValue[] parms)
		{
			var device = Java.Lang.Object.GetObject<Android.Bluetooth.BluetoothDevice>(jobject, JniHandleOwnership.DoNotTransfer)
				?? throw new Java.Lang.RuntimeException("java.lang.NullPointerException");
			return device.CreateRfcommSocketToServiceRecord(null).Handle;
		}
	}
}

namespace Android.Util
{
	public class AndroidRuntimeException : Java.Lang.RuntimeException
	{
		public AndroidRuntimeException(string message) : base(message) { }
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Xdpi => AndroidHost.HostConfig.Xdpi;
		public float Ydpi => AndroidHost.HostConfig.Ydpi;
		public float Density => AndroidHost.HostConfig.Xdpi / 160f;
		public int DensityDpi => (int)AndroidHost.HostConfig.Xdpi;
		public int WidthPixels => AndroidHost.HostConfig.ScreenWidth;
		public int HeightPixels => AndroidHost.HostConfig.ScreenHeight;
	}

	[Flags]
	public enum Base64Flags { Default = 0, NoPadding = 1, NoWrap = 2, Crlf = 4, UrlSafe = 8 }

	public static class Base64
	{
		/// <summary>Decodes Base64 (URL-safe with that flag); white space and missing padding are accepted.</summary>
		public static byte[] Decode(string str, Base64Flags flags)
		{
			var s = new System.Text.StringBuilder(str.Length + 3);
			foreach (char c in str)
			{
				if (char.IsWhiteSpace(c))
					continue;
				s.Append((flags & Base64Flags.UrlSafe) != 0 ? (c == '-' ? '+' : c == '_' ? '/' : c) : c);
			}
			while (s.Length % 4 != 0)
				s.Append('=');
			try
			{
				return Convert.FromBase64String(s.ToString());
			}
			catch (FormatException)
			{
				throw new Java.Lang.IllegalArgumentException("bad base-64");
			}
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

		public static class Secure
		{
			public const string AndroidId = "android_id";

			public static string GetString(ContentResolver resolver, string name)
			{
				return name == AndroidId ? AndroidHost.HostConfig.AndroidId : null;
			}
		}

		public static class Global
		{
			public const string AirplaneModeOn = "airplane_mode_on";
		}
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		/// <summary>Every permission is granted; the answer comes back on the main thread, as on a device.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			var results = permissions.Select(_ => Permission.Granted).ToArray();
			AndroidHost.UiLooper.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
		}
	}
}

namespace Xamarin.Essentials
{
	/// <summary>Xamarin.Essentials' start-up hooks; nothing to set up on the stand-in.</summary>
	public static class Platform
	{
		public static void Init(Activity activity, Android.OS.Bundle bundle) { }

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }
	}
}

namespace Foundation
{
	/// <summary>Events a stream reports to its delegate (NSStream).</summary>
	[Flags]
	public enum NSStreamEvent : ulong
	{
		None = 0,
		OpenCompleted = 1,
		HasBytesAvailable = 2,
		HasSpaceAvailable = 4,
		ErrorOccurred = 8,
		EndEncountered = 16,
	}
}

namespace System.Windows.Forms
{
	/// <summary>Data of a key press.</summary>
	public class KeyEventArgs : EventArgs
	{
	}
}

// Imported by the program but nothing of them is used. A namespace reaches the program only
// through a type in it, so each holds one internal (unseen) marker.
namespace Android.Text { internal static class NamespaceMarker { } }
namespace Android.Text.Style { internal static class NamespaceMarker { } }
namespace Android.Telephony { internal static class NamespaceMarker { } }
namespace Android.Preferences { internal static class NamespaceMarker { } }
namespace Android.Hardware.Usb { internal static class NamespaceMarker { } }
namespace Android.OS.Storage { internal static class NamespaceMarker { } }
namespace Android.Views.InputMethods { internal static class NamespaceMarker { } }
namespace Java.Net { internal static class NamespaceMarker { } }
namespace Javax.Net.Ssl { internal static class NamespaceMarker { } }
namespace UIKit { internal static class NamespaceMarker { } }
namespace CoreFoundation { internal static class NamespaceMarker { } }
namespace AASharp { internal static class NamespaceMarker { } }
