/*
 * Presents Android Bluetooth through iOS-style accessory, session and manager types. Reading
 * Adapter or ConnectedAccessories on the shared EAAccessoryManager triggers a one-time setup. That
 * setup takes the default adapter, tries to switch it on, asks the main activity for Bluetooth
 * permission, and on a grant wraps every bonded device in an EAAccessory. A caller then builds an
 * EASession from one accessory. The session tries up to three ways of opening an RFCOMM socket,
 * wraps the socket's streams as NSInputStream/NSOutputStream, and stores the socket on both
 * session and accessory so EAAccessory.Release can close it. A failed connection does not throw;
 * it leaves the session's InputStream null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using Java.Util;
using Java.Net;
using Base = Oanp;
using Android.Bluetooth;
using System.Threading.Tasks;

using Timer = System.Threading.Timer;
using Foundation;

namespace ExternalAccessory {
	/// <summary>
	/// Disconnected is an empty virtual hook, so a subclass must override it to react to a
	/// disconnect.
	/// </summary>
	public class EAAccessoryDelegate {
		protected bool Init() { return true;  }
		public virtual void Disconnected (EAAccessory accessory) {  }
	}

	public class EAAccessory {
		/// <summary>
		/// The order of checks matters. XGPS170 must start the name, while XGPS160 and the generic
		/// XGPS match anywhere, so the first test that passes decides. A device with no name
		/// counts as Unknown. ProtocolStrings always ends up with exactly one entry.
		/// </summary>
		public EAAccessory (BluetoothDevice device) {
			// Kept so that EASession can open a socket on this exact device.
			_device = device;
			// Replaces the "DualXGPS170" field default with the device's own name, which may be
			// null.
			Name = device.Name;
			var protocolStrings = new List<string>();
			if (device.Name == null) {
				protocolStrings.Add ("Unknown");
			} else if (device.Name.StartsWith ("XGPS170")) {
				protocolStrings.Add ("com.dualav.xgps170");
			} else if (device.Name.Contains("XGPS160")) {
				protocolStrings.Add ("com.dualav.xgps160");
			} else if (device.Name.Contains("XGPS")) {
				protocolStrings.Add ("com.dualav.xgpsXXX");
			} else {
				protocolStrings.Add ("Unknown");
			}
			ProtocolStrings = protocolStrings.ToArray ();
		}

		public EAAccessoryDelegate Delegate { get; set; }
		/// <summary>
		/// Stays null until an EASession connects, which then assigns the open socket here.
		/// </summary>
		internal BluetoothSocket _socket;
		internal BluetoothDevice _device;
		public string FirmwareRevision;
		public string Name = "DualXGPS170";
		public string SerialNumber;
		/// <summary>
		/// Starts true whether or not a socket has ever been opened.
		/// </summary>
		public bool Connected = true;
		public string[] ProtocolStrings = new string [0];


		/// <summary>
		/// Closes the socket a session stored here, and does nothing if no session connected; the
		/// field keeps its reference after closing.
		/// </summary>
		public void Release () {
			if (_socket != null) {
				_socket.Close ();
			}
		}
	}

	/// <summary>
	/// The constructor does all the connecting, synchronously and on the calling thread.
	/// </summary>
	public class EASession {

		public EAAccessory Accessory;
		public BluetoothDevice _device;
		public BluetoothSocket _socket;
		public string ProtocolString;
		public NSInputStream InputStream;
		public NSOutputStream OutputStream;
		private bool _stopConnectionAttempt = false;
		/// <summary>
		/// A static service UUID, used only by connection method 0 to find the service record.
		/// </summary>
		private static UUID MY_UUID = UUID.FromString ("00001101-0000-1000-8000-00805f9b34fb");
		private Thread _discoveryThread;
		public EASession (EAAccessory accessory, string protocolString) {
			Accessory = accessory;
			ProtocolString = protocolString;
			_device = accessory._device;
			// Tries methods 0, 1 and 2 in turn and stops at the first that returns true, so at
			// most three blocking connects are made.
			for (var tries = 0; tries < 3; ++ tries) {
				if (_AttemptConnection (tries))
					break;
			}
			// A null InputStream is the only failure signal, so callers must check it before using
			// the session.
			if (InputStream == null) {
				lorriRo.Log.Info ("EASession.Construct() - failed to connect: {0}", _socket);
				return;
			} 
			lorriRo.Log.Info ("EASession.Construct() - succeeded!");
		}

		/// <summary>
		/// Method 0 uses the public API with MY_UUID. Methods 1 and 2 reach hidden device methods
		/// through JNI. Returns true only when Connect succeeded and the streams were wrapped.
		/// </summary>
		private bool _AttemptConnection (int method) {
			bool result = false;
			BluetoothSocket socket = null;

			if (method == 0) {
				socket = _device.CreateRfcommSocketToServiceRecord (MY_UUID);
			} else {
				// Any method other than 0 or 1 falls to the insecure variant.
				string method2 = method == 1 ? "createRfcommSocket" : "createInsecureRfcommSocket";
				// The JNI signature names a method that takes one int and returns a
				// BluetoothSocket; the call below passes the int 1.
				var mid = Android.Runtime.JNIEnv.GetMethodID (_device.Class.Handle,
					method2, "(I)Landroid/bluetooth/BluetoothSocket;");
				// TransferLocalRef hands the returned JNI local reference to the managed wrapper.
				socket = Java.Lang.Object.GetObject<BluetoothSocket> (
					Android.Runtime.JNIEnv.CallObjectMethod (_device.Handle, mid, 
					new Android.Runtime.JValue (1)), Android.Runtime.JniHandleOwnership.TransferLocalRef);

			}
			try {
				// Blocks until the link is up, or throws on failure.
				socket.Connect ();

				// Only reached after Connect succeeds, so the accessory never holds an unconnected
				// socket.
				_socket = Accessory._socket = socket;
				InputStream = new NSInputStream (socket.InputStream);
				OutputStream = new NSOutputStream(socket.OutputStream);
				result = true;
			}
			catch (Exception e) {
				// Clears both streams, so a failed attempt leaves InputStream null for the
				// constructor's check.
				_OnSocketConnectionFailed ();
				lorriRo.Log.Info ("EASession._AttemptConnection({0}) - failed with exception: {1}, {2}", method, socket, e);
				if (InputStream != null) {
					try { InputStream.Close (); } catch {  }
				}
				if (socket != null) {
					try { socket.Close (); } catch {  }
				}
				// Returning false makes the constructor's loop move on to the next method.
				return false; // try again
			}
			if (InputStream != null)
				lorriRo.Log.Info ("EASession._AttemptConnection() - succeeded.");

			if (result == false) {
				return false;
			} else {
				return InputStream != null;
			}
		}

		private void _OnSocketConnectionFailed () {
			InputStream = null;
			OutputStream = null;
		}
	}

	public class EAAccessoryManager {
		private BluetoothAdapter _Adapter;
		public BluetoothAdapter Adapter {
			get {
				EnsureInit ();
				return _Adapter;
			}
		}
		private EAAccessory[] _ConnectedAccessories;
		public EAAccessory[] ConnectedAccessories {
			get {
				EnsureInit ();
				return _ConnectedAccessories;
			}
		}

		/// <summary>
		/// Setup runs only while _Adapter is null, so a device with no adapter repeats Init on
		/// every property read.
		/// </summary>
		private void EnsureInit () {
			if (_Adapter != null)
				return;
			// Blocks until the permission callback completes the task. If permission is refused or
			// the adapter is missing, _ConnectedAccessories stays null.
			Init ().GetAwaiter ().GetResult ();
			_TaskCompletion = null;
		}

		/// <summary>
		/// Created when the type initialises; no Bluetooth call happens until the first property
		/// read.
		/// </summary>
		public static EAAccessoryManager SharedAccessoryManager = new EAAccessoryManager ();

		private EAAccessoryManager() {
		}

		/// <summary>
		/// Created anew by each Init and completed once, either below when there is no adapter or
		/// by OnBluetoothPermissionResult.
		/// </summary>
		private TaskCompletionSource<bool?> _TaskCompletion;
		/// <summary>
		/// Static, so the enable-Bluetooth dialogs appear at most once per process.
		/// </summary>
		private static bool s_HasUserBeenWarned = false;

		private Task Init() {
			_TaskCompletion = new TaskCompletionSource<bool?>();
			_Adapter = BluetoothAdapter.DefaultAdapter;
			if (_Adapter != null && !_Adapter.IsEnabled) {
				//need to enable it
				try {
					lorriRo.Log.Info ("EAAccessoryManager.Construct() - Adapter was not Enabled, so enabling it now manually.");
					_Adapter.Enable ();
					// Waits a single 2-second pause before checking again, because Enable may not
					// take effect at once.
					if (!_Adapter.IsEnabled)
						Thread.Sleep(2000);
					if (!_Adapter.IsEnabled && !s_HasUserBeenWarned) {
						s_HasUserBeenWarned = true;
						// The modal waits for the user to change settings and tap OK; the
						// follow-up check then reports if Bluetooth is still off.
						lorriRo.iMessageBox.ShowModal (null, "Connecting to the Dual XGPS requires you to enable Bluetooth on this device, and to pair with the XGPS device.  Please do this from the Android Settings, and then tap 'OK' to proceed.", "Please Enable Bluetooth", lorriRo.iMessageBox.Buttons.OK);
						if (!_Adapter.IsEnabled) {
							lorriRo.iMessageBox.ShowModal (null, "It appears that Bluetooth for this device is still disabled.  We are unable to establish a connection with the XGPS device at this time.", "Bluetooth Not Enabled", lorriRo.iMessageBox.Buttons.OK);
						}
					}
				} catch (Exception ex) {
					lorriRo.Log.Error ("EAAccessoryManager.Construct() - Adapter.Enabling failed with exception: {0}", ex);
					// A null adapter makes Init complete with false, and the next property read
					// tries again.
					_Adapter = null;
				}
			}
			if (_Adapter != null) {
				// Check Bluetooth permission at runtime
				lorriRo.MainActivity.Instance.EnsureBluetoothPermission(granted => {
					OnBluetoothPermissionResult(granted);
				});
			} else {
				_TaskCompletion.SetResult(false);
			}
			return _TaskCompletion.Task;
		}

		/// <summary>
		/// true lists the bonded devices; false schedules a settings prompt; null matches neither
		/// branch. In every case the task completes with the final value of granted.
		/// </summary>
		private void OnBluetoothPermissionResult(bool? granted) {
			if (granted == true) {
				// Permission granted or not needed
				try {
					var connectedDevices = new List<EAAccessory>(_Adapter.BondedDevices.Count);
					lorriRo.Log.Info("EAAccessoryManager.Construct() - dealing with {0} connected devices.", _Adapter.BondedDevices.Count);
					// Copies BondedDevices into a list first, so the loop walks a fixed snapshot.
					foreach (var device in new List<BluetoothDevice>(_Adapter.BondedDevices)) {
						var accessory = new EAAccessory(device);
						connectedDevices.Add(accessory);
						lorriRo.Log.Info("   --- Device: {0}, {1}", device.Name, device);
					}
					_ConnectedAccessories = connectedDevices.ToArray();
				} catch (Exception ex) {
					lorriRo.Log.Error("EAAccMgr() - failed: {0}", ex.Message);
					_ConnectedAccessories = new EAAccessory[0];
					// A failure while listing devices leaves an empty array rather than null, and
					// reports false to the waiting caller.
					granted = false;
				}
			} else if (granted == false) {
				// Permission not granted, offer to open the app settings
				lorriRo.Platform.Instance.ExecuteOnNextTick(() => {
					lorriRo.iMessageBox.HighlightConfirmButton();
					if (lorriRo.iMessageBox.ShowModal(null, "Connecting to the Dual XGPS requires Bluetooth permission.\n\nDo you want to go to lorriRo's App Settings page?\n\nOnce there, tap:\n  'Permissions. Nearby devices. Allow.'\n\nThen restart lorriRo EFB to connect.", "Dual XGPS Requires Bluetooth Permission", lorriRo.iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.Yes) {
						Xamarin.Essentials.AppInfo.ShowSettingsUI();
					}
				});
			}
			_TaskCompletion.SetResult(granted);
		}

		public void RegisterForLocalNotifications () {
		}

		public void UnregisterForLocalNotifications () {
		}
	}
}
