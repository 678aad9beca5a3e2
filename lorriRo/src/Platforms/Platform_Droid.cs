/*
 * Provides the Android implementation of the platform layer. Sounds play through MediaPlayer
 * instances cached by name, with a 60 ms throttle, and UserVolume rescales every cached player.
 * VirtualAlloc and VirtualFree sit on a bump allocator over unmanaged memory: small requests share
 * 100k blocks, and larger ones get a dedicated block that VirtualFree releases. Timer ticks are
 * not driven by the OS; DoEvents calls MasterTimerTick, which fires the most recently created
 * iTimer, and CreateMasterTimer forwards that tick to RaiseTick.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using lorriRo.Forms;
using Android.Media;
using Android.OS;
using Android.Content;
using Android.Preferences;
using Android.Hardware;
using Android.Runtime;
using Android.App;

using Android.Net;
using Android.Net.Wifi;
using Android.Telephony;

using Media = Android.Media;
using Java.Net;

using Plugin.InAppBilling;
using Activity = Android.App.Activity;
using Constants = lorriRo.Constants;
using Log = lorriRo.Log;

namespace lorriRo.Platforms
{
	public class Platform_Droid : Platform
	{
		/// <summary>
		/// One MediaPlayer per sound name; a missing file is cached as null, so later requests for
		/// it are skipped without another file check.
		/// </summary>
		Dictionary<string,MediaPlayer> _sounds = new Dictionary<string, MediaPlayer> ();
		/// <summary>
		/// Earliest application time at which _PlaySound will start another sound; each accepted
		/// request moves it 60 ms ahead.
		/// </summary>
		Time _timeBeforeNextSoundCanPlay = Time.Zero;
		MediaPlayer _clickPlayer;
		AudioManager _audioMgr;
		int _lastVolumeRaw = Int32.MinValue;
		float _lastSystemVolume = 1.0f;
		float _audioMaxVolumeInverse;
		private float _userVolume = 1;
		private float _volume = 1;
		public override void Beep() {}
		bool _hasSetUserVolume;
		byte[] _currentBlock;
		int _currentOffset;
		lorriRo.Forms._iForm.ProgressDialog _waitDialog;

		/// <summary>
		/// Fixed at 1, so _volume depends only on the user setting.
		/// </summary>
		private float SystemVolume
		{
			get {
				return 1;
			}
		}

		public override void GetSoftwareUpdate ()
		{
			// The market: URI targets the store app; if starting it throws, the catch retries with
			// the web store URL, and the outer catch only logs.
			var url = "market://details?id=" + MainActivity.Instance.PackageName;
			var uri = Android.Net.Uri.Parse (url);
			var intent = new Intent (Intent.ActionView, uri);
			intent.SetFlags (ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);
			try
			{
				try
				{
					((Context) CurrentState.App.MainContext).StartActivity (intent);
				}
				catch (Exception e)
				{
					Log.Warn ("GetSoftwareUpdate() - first attempt failed: {0}, {1}", url, e);
					url = "http://play.google.com/store/apps/details?id=" + MainActivity.Instance.PackageName;
					uri = Android.Net.Uri.Parse (url);
					intent = new Intent (Intent.ActionView, uri);
					intent.SetFlags (ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);
					((Context) CurrentState.App.MainContext).StartActivity (intent);
				}
			}
			catch (Exception ex)
			{
				Log.Error ("GetSoftwareUpdate() - failed: {0}, {1}", url, ex);
			}
		}

		/// <summary>
		/// Requests above MinSharedBlockSize get their own block; smaller ones are carved from
		/// shared blocks of MinBlockSize.
		/// </summary>
		public const int MinBlockSize = 100 * 1024; // 100k
		public const int MinSharedBlockSize = 50 * 1024; // 50k

		/// <summary>
		/// Bump allocator over one AllocHGlobal region: Allocate hands out consecutive ranges with
		/// no padding, and individual ranges are never reclaimed.
		/// </summary>
		class AllocationBlock
		{
			public IntPtr BytesPtr;
			public unsafe byte * Bytes;
			public int CurrentOffset;
			public int ByteCount;
			public bool IsShared { get; private set; }
			public int BytesLeft { get { return ByteCount - CurrentOffset; } }

			/// <summary>
			/// Only blocks made by this constructor report IsShared, which switches ToString to the
			/// usage form.
			/// </summary>
			public AllocationBlock() : this(MinBlockSize)
			{
				IsShared = true;
			}

			public unsafe AllocationBlock(int byteCount) 
			{
				BytesPtr = Marshal.AllocHGlobal (byteCount);
				Bytes = (byte *) BytesPtr;
				CurrentOffset = 0;
				ByteCount = byteCount;
			}

			public override string ToString ()
			{
				if (IsShared)
				{
					// Example: with ByteCount 102400 and 25600 bytes left, 25600*100/102400 = 25,
					// so it reports 75%.
					int percentUsed = 100 - ((BytesLeft * 100) / ByteCount);
					return "SharedBlock[" + percentUsed + "%, offset = " + CurrentOffset + "]";
				}
				else
					return "OwnedBlock[" + ByteCount + "]";
			}

			/// <summary>
			/// Returns IntPtr.Zero and leaves the offset unchanged when the request does not fit,
			/// e.g. 500 bytes requested with 400 left.
			/// </summary>
			public unsafe IntPtr Allocate (int byteCount)
			{
				var ptr = IntPtr.Zero;
				if (byteCount <= BytesLeft)
				{
					var nextBytes = Bytes + CurrentOffset;
					CurrentOffset += byteCount;
					ptr = (IntPtr) nextBytes;
				}
				return ptr;
			}
		}

		public override float UserVolume
		{
			get { return _userVolume; }
			set
			{
				// The early return only applies after the first assignment, so the first set
				// always pushes a volume to the players even if it equals the default 1.
				if (value == _userVolume && _hasSetUserVolume)
					return;
				_userVolume = value;
				// Squared curve: a setting of 0.5 gives 0.25.
				float uVol = (float) Math.Pow (value, 2);
				_volume = SystemVolume * uVol;
				_hasSetUserVolume = true;
				foreach (var soundName in _sounds.Values)
				{
					// The click player stays at 12% of the volume, matching the level PlayClick
					// creates it with; null cache entries are skipped by ?.
					float volume = (soundName == _clickPlayer) ? 0.12f * Volume : Volume;
					soundName?.SetVolume (volume, volume);
				}
			}
		}

		public override float Volume { get { return _volume; } }

		public override void PlayClick ()
		{
			if (CurrentState.Settings.ButtonClicksDisabled)
				return;

			try
			{
				// A player reporting zero duration is treated as unusable: it is removed from the
				// cache and disposed so _PlaySound builds a new one. If _PlaySound is throttled it
				// returns null, and the next click tries again.
				if (_clickPlayer == null || _clickPlayer.Duration == 0)
				{
					if (_clickPlayer != null)
					{
						_sounds.Remove ("click");
						_clickPlayer.Dispose ();
					}
					_clickPlayer = _PlaySound ("click", Volume * 0.12f);
				}
				else if (!_clickPlayer.IsPlaying && _clickPlayer.CurrentPosition == 0)
				{
					_clickPlayer.Start ();
				}
				else
				{
					// Rewinding first makes a click that arrives mid-playback or after completion
					// restart from the beginning.
					_clickPlayer.SeekTo (0);
					_clickPlayer.Start ();
				}
			}
			catch (Exception e)
			{
				Log.WarnLimited ("PlayClick() - exception: {0}", e);
			}
		}

		public override void PlaySound (string soundName)
		{
			_PlaySound (soundName, Volume);
		}

		private MediaPlayer _PlaySound(string soundName, float volume)
		{
			var now = Time.ApplicationTime;
			// Requests within 60 ms of the last accepted one return null without loading or
			// caching anything.
			if (now < _timeBeforeNextSoundCanPlay)
				return null;

			_timeBeforeNextSoundCanPlay = Time.FromMilliseconds (now.Milliseconds + 60);

			var sound = default (MediaPlayer);
			if (!_sounds.TryGetValue (soundName, out sound))
			{
				// Names without a dot get .wav, and names not containing "Resources" are placed
				// under the sounds folder, e.g. "click" becomes ResourcesDir + "Sounds/click.wav".
				var soundExt = soundName.Contains (".") ? "" : ".wav";
				var filename = soundName;
				if (!filename.Contains ("Resources"))
					filename = Constants.ResourcesDir + "Sounds/" + soundName + soundExt;
				if (File.Exists(filename))
				{
					sound = new MediaPlayer ();
					sound.SetDataSource (filename);
					sound.SetAudioStreamType (Media.Stream.System);
					sound.Prepare ();
					sound.SetVolume (volume, volume);
				}
				else
				{
					Log.Error("Sound file not found: " + filename);
				}
				_sounds.Add (soundName, sound);
			}
			// A sound that is already playing is left alone rather than restarted.
			if (sound != null && !sound.IsPlaying)
			{
				if (sound.CurrentPosition != 0)
					sound.SeekTo (0);
				sound.Start ();
			}
			return sound;
		}

		#region Memory Management

		/// <summary>
		/// Keyed by the pointer returned to the caller, which is the block start because a fresh
		/// block allocates at offset 0; VirtualFree looks blocks up here.
		/// </summary>
		Dictionary<IntPtr,AllocationBlock> _ownedMemoryBlocks = new Dictionary<IntPtr, AllocationBlock>();
		/// <summary>
		/// Shared blocks still having at least MinSharedBlockSize free; blocks moved to
		/// _fullMemoryBlocks are not searched again.
		/// </summary>
		List<AllocationBlock> _availableMemoryBlocks = new List<AllocationBlock>();
		List<AllocationBlock> _fullMemoryBlocks = new List<AllocationBlock>();

		public override bool ValidateMemoryPointer(IntPtr ptr)
		{
			return true;
		}
		public override IntPtr VirtualAlloc(IntPtr lpAddress, int dwSize, int flAllocationType, int flProtect)
		{
			// Any other allocation type returns a non-zero pointer without allocating anything.
			if (flAllocationType != 0x2000)
				return new IntPtr(1);
			IntPtr blockPtr = IntPtr.Zero;
			// The dedicated block is sized exactly to the request, so it is full after this one
			// Allocate.
			if (dwSize > MinSharedBlockSize)
			{
				var block = new AllocationBlock (dwSize);
				blockPtr = block.Allocate (dwSize);
				_ownedMemoryBlocks.Add (blockPtr, block);
			}
			else
				blockPtr = _FindBlock (dwSize);
			return blockPtr;
		}

		/// <summary>
		/// First-fit search over the shared blocks. Example: a 102400-byte block that has handed
		/// out 60000 bytes has 42400 left, below MinSharedBlockSize, so it moves to the full list.
		/// Callers pass at most MinSharedBlockSize, so a new 100k block always fits the request.
		/// </summary>
		private IntPtr _FindBlock (int byteCount)
		{
			IntPtr ptr = IntPtr.Zero;
			AllocationBlock foundBlock = null;
			foreach (var block in _availableMemoryBlocks)
			{
				if (block.BytesLeft >= byteCount)
				{
					foundBlock = block;
					ptr = block.Allocate (byteCount);
					if (block.BytesLeft < MinSharedBlockSize)
					{
						_availableMemoryBlocks.Remove (block);
						_fullMemoryBlocks.Add (block);
					}
					break;
				}
			}
			if (foundBlock == null)
			{
				foundBlock = new AllocationBlock ();
				ptr = foundBlock.Allocate (byteCount);
				_availableMemoryBlocks.Add (foundBlock);
			}
			return ptr;
		}

		/// <summary>
		/// Only pointers to dedicated blocks are released; pointers into shared blocks are ignored,
		/// and the result is true either way.
		/// </summary>
		public override unsafe bool VirtualFree(IntPtr lpAddress, int dwSize, int dwFreeType)
		{
			AllocationBlock block;
			if (_ownedMemoryBlocks.TryGetValue (lpAddress, out block))
			{
				Marshal.FreeHGlobal (block.BytesPtr);
				block.BytesPtr = IntPtr.Zero;
				block.Bytes = default (byte *);
				_ownedMemoryBlocks.Remove (lpAddress);
			}
			return true;
		}

		public override void MemoryCopy (IntPtr lpvDest, IntPtr lpvSrc, UInt32 cbSize)
		{
			// Passes straight to libc memcpy, so the regions must not overlap.
			NativeWrapper.memcpy (lpvDest, lpvSrc, cbSize);
		}

		static class NativeWrapper
		{
			[DllImport("libc", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
			public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UInt32 count);
		}
		#endregion // memory management

		public override bool SetTimeZoneInformation (ref TIME_ZONE_INFORMATION lpTimeZoneInformation)
		{
			return true;
		}

		/// <summary>
		/// Reports a zeroed structure and a result of 0.
		/// </summary>
		public override UInt32 GetTimeZoneInformation (out TIME_ZONE_INFORMATION lpTimeZoneInformation)
		{
			lpTimeZoneInformation = default (TIME_ZONE_INFORMATION);
			return 0;
		}

		/// <summary>
		/// Runs the action on the calling thread after asking the UI thread to show a
		/// non-cancelable dialog. Exceptions are logged, not rethrown. The finally block queues the
		/// dismissal and clears the field so the next call creates a fresh dialog.
		/// </summary>
		public override void ExecuteLongAction (string reason, Action action)
		{
			try
			{
				if (_waitDialog == null)
				{
					UI.InvokeFromUI ("ExecuteLongAction", delegate {
						_waitDialog = new lorriRo.Forms._iForm.ProgressDialog ();
						_waitDialog.SetMessage ("Please wait...");
						_waitDialog.SetCancelable (false);
						_waitDialog.Show ();
					});
				}
				action();
			}
			catch (Exception ex)
			{
				Log.Error("ExecuteLongAction() - failed: {0}, {1}", reason, ex);
			}
			finally
			{
				if (_waitDialog != null)
				{
					UI.InvokeFromUI("LongAction.Dismiss", delegate {
						_waitDialog.Dismiss();
						_waitDialog = null;
					});
				}
				Log.Info("ExecuteLongAction-Completed: {0}", reason);
			}
		}

		public override void SetWaitCursor (bool isWaiting)
		{
		}

		/// <summary>
		/// Only parameterless Action delegates are forwarded to the UI thread; any other delegate
		/// is logged and dropped, and the result is always null.
		/// </summary>
		public override object Invoke (string reason, Delegate method, bool isInvokeRequired)
		{
			var voidAction = method as Action;
			if (voidAction == null)
			{
				Log.Error("Control.Invoke() - delegate not acceptable type: {0}", method);
				return null;
			}
			UI.InvokeFromUI (reason, voidAction);
			return null;
		}

		/// <summary>
		/// Off the main thread this does nothing and returns false; on it, it gives the master
		/// timer a chance to tick if at least 30 ms have passed.
		/// </summary>
		public override bool DoEvents (string reason)
		{
			if (!CurrentState.IsMainThread)
				return false;

			iTimer.MasterTimerTick (30);
			return true;
		}

		public override System.Drawing.Point MousePosition { get { return iMouseEventArgs.LastMousePosition; } }
		public override System.Drawing.Point AbsMousePosition { get { return iMouseEventArgs.LastMousePosition; } }

		public override void RunExternalProcess (string spanProcessFilename, string spawnProcessCommandLineArgs)
		{
		}

		public override void RestartApplication()
		{
			// Restart is just an exit; no new process is started.
			ExitApplication (null, null);
		}
		public override void ExitApplication (string spawnProcessFilename, string spawnProcessCommandLineArgs)
		{
			Log.OnShutdown ();

			// Kills the process immediately, so Log.OnShutdown has to run before it.
			Process.KillProcess(Process.MyPid());
			return;
		}

		public static CoreGraphics.UIImage BitmapToImage (Bitmap srcBitmap)
		{
			return null;
		}

		public override ITimer CreateMasterTimer ()
		{
			var result = new iTimer ();
			// The timer's Tick feeds the platform-wide RaiseTick.
			result.Tick += (sender, e) => RaiseTick();
			return result;
		}

		#region Timers

		/// <summary>
		/// Enabled and Interval only record state here; ticks happen solely when MasterTimerTick
		/// calls _OnTick.
		/// </summary>
		public class iTimer : ITimer, IDisposable
		{
			/// <summary>
			/// The most recently constructed timer; it is the only one MasterTimerTick drives.
			/// </summary>
			static iTimer MainTimer;

			bool _enabled;
			public Time TimeOfLastOnTick;

			public static void MasterTimerTick (int minMsec)
			{
				// The first caller that is not the UI thread is recorded as the main thread.
				if (CurrentState.MainThread == null && !CurrentState.IsUIThread)
					CurrentState.MainThread = Thread.CurrentThread;
				Time.UpdateApplicationTime ();
				// Example: with the last tick at 1000 ms and minMsec 30, a call at 1025 ms does
				// nothing and a call at 1030 ms ticks.
				if (MainTimer != null && (Time.ApplicationTime.Milliseconds - MainTimer.TimeOfLastOnTick.Milliseconds) >= minMsec)
				{
					MainTimer._OnTick ();
				}
			}

			public iTimer ()
			{
				MainTimer = this;
			}

			public bool Enabled
			{
				get { return _enabled; }
				set
				{
					if (_enabled == value)
						return;
					_enabled = value;
					if (_enabled && _interval > 0)
						_CreateTimer ();
					else
						_ClearTimer ();
				}
			}
				
			public void Dispose ()
			{
				_ClearTimer();
			}
				
			/// <summary>
			/// Interval is in milliseconds, so 250 gives 0.25.
			/// </summary>
			public double IntervalSeconds { get { return _interval * 0.001; } }

			private int _interval;

			void _CreateTimer()
			{
				_ClearTimer();
			}

			void _ClearTimer()
			{
			}

			void _OnTick ()
			{
				Time.UpdateApplicationTime ();
				// Updated before the enabled check, so a disabled timer still restarts the
				// minimum-interval window.
				TimeOfLastOnTick = Time.ApplicationTime;
				if (!_enabled)
					return;
				if (Tick != null)
						Tick (this, EventArgs.Empty);
			}

			public int Interval
			{
				get { return _interval; }
				set
				{
					if (_interval == value)
						return;
					_interval = value;
					_CreateTimer ();
				}
			}

			public event EventHandler Tick;
		}
		#endregion // Timers
	}
}
