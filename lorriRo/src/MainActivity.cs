/*
 * Hosts the app inside an Android activity and drives its startup, input and platform callbacks.
 * OnCreate records the launch intent (deep-link routes and shared flight-plan files), logs the
 * device and OS version, starts the permission checks and picks a layout. A background thread then
 * sets the data folders and runs two launch phases on the UI thread before starting the master
 * timer thread. Touches are deduplicated, fed to the gesture recognizer, queued, and replayed as
 * mouse events on the next map refresh. Back and menu keys walk the open forms; location callbacks
 * go to the shared Locations handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Graphics;
using Android.Hardware;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Locations;
using Android.Text.Style;
using Android.Telephony;
using System.Threading;
using System.Diagnostics;
using static lorriRo.Utilities;
using System.Text;
using lorriRo.Forms;
using lorriRo.Controls;
using lorriRo.Alerting;
using Xamarin.Essentials;
using static lorriRo.Platforms.Platform_Droid;
using lorriRo.Platforms;
using Platform = lorriRo.Platform;
using Activity = Android.App.Activity;
using Environment = System.Environment;
using lorriRo.Application;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using lorriRo.Updating;
using SkiaSharp.Views.Android;

namespace lorriRo
{
  /// <summary>
  /// Subclasses supply the layout and view resource IDs through the abstract properties. Much of
  /// the state is static so that it outlives one activity instance; _OnCreate detects a second
  /// creation through Platform.Instance and resumes instead of starting again.
  /// </summary>
  public abstract class MainActivity : Activity, IForm, ILocationListener, ISensorEventListener, GpsStatus.IListener, GpsStatus.INmeaListener, IDisposable
  {
    private const string HOCKEYAPP_APPID = "HOCKEYAPP_APP_ID";
    /// <summary>
    /// Set first thing in OnCreate. Static helpers such as GetUDID and _ConfigureScreen reach the
    /// window and content resolver through it, so they need OnCreate to have run.
    /// </summary>
    public static MainActivity Instance = null;
    /// <summary>
    /// Set when _OnCreate finds the platform already running, meaning this activity instance
    /// replaced an earlier one.
    /// </summary>
    public static bool AttemptedToRestart = false;
    public static bool IsKitKat = false;
    public static bool HasKitKatIssue = false;

    /// <summary>
    /// Visible display frame of the window, captured in _OnCreate on first creation and refilled by
    /// _ConfigureScreen; OnResume compares a fresh frame against it and only logs a size change.
    /// </summary>
    private static Rect _mainWindowFrame = new Rect();
    public int OsMajorVersion = -1;

    /// <summary>
    /// Every intent passed to _ProcessIntent is kept here; ShowMimeTypeDetails and _GetIntent read
    /// it back for diagnostics.
    /// </summary>
    public static Intent LastIntent = null;
    /// <summary>
    /// HandleDeepLink does nothing until application time passes this value; it is pushed ahead
    /// each time a flight-plan load is scheduled.
    /// </summary>
    private Time _timeForNextDeepLink = Time.Zero;
    private static readonly string DEEPLINK_HOST = "iflyefb";
    /// <summary>
    /// Cleared at the start of each _HandleFPL call, so it only holds the trace of the latest
    /// intent; _GetIntent returns it for sequence 3.
    /// </summary>
    private static StringBuilder IntentLog = new StringBuilder();

    /// <summary>
    /// Created and started in _LaunchiFly2. The location, NMEA and GPS-status callbacks, OnPause
    /// and OnResume all forward to it.
    /// </summary>
    public static lorriRo.Application.LocationsHandler Locations;
    /// <summary>
    /// Static so the surface view outlives the activity instance; _OnCreate compares the newly
    /// inflated view with this one and hands a different view to the map control and the app form.
    /// </summary>
    internal static SKGLSurfaceView _imgView;
    /// <summary>
    /// Main app form, set near the end of _LaunchiFly2; _OnTouchEvent only dispatches mouse events
    /// once it is set.
    /// </summary>
    private static AppForm _owner;
    internal Time _earliestTimeForNextPurchaseResult;

    public static bool IsProprietaryDevice = false;

    /// <summary>
    /// Drained on the master timer thread by _UpdateLoop about once a millisecond; each action runs
    /// there and its exception is logged rather than rethrown, so one failing action does not stop
    /// the rest.
    /// </summary>
    public static System.Collections.Generic.Queue<Action> ImmediateActions = new System.Collections.Generic.Queue<Action>();

    /// <summary>
    /// True while the on-ground pause is in effect, or after _OnCreate runs for a second instance;
    /// OnResume uses it to restart locations and rendering and to show the old-Android warning, and
    /// clears it once the app object exists.
    /// </summary>
    private static bool _wasPaused = false;
    /// <summary>
    /// When true, _LaunchiFly2 deletes the contents of s_InternalFilePath after startup.
    /// </summary>
    public static bool UsingExternalStorage = false;
    private static lorriRo.Application.OrientationManager s_Orientation = new lorriRo.Application.OrientationManager();
    private static string s_InternalFilePath;
    /// <summary>
    /// Null until the first _ConfigureScreen; that first call computes the layout sizes, while
    /// later calls only recompute the touch skew when the left, top or height of the frame changes.
    /// </summary>
    private static Rect s_ScreenArea;

    public const bool IsDeviceOrientationLocked = true;
    public string DeepLinkHost;
    public string DeepLinkFlightPlan;
    /// <summary>
    /// Created in _LaunchiFly2; until then OnTouchEvent returns false and Android handles touches
    /// itself.
    /// </summary>
    private static Forms._iForm.GestureRecognizer _pinchHandler;
    /// <summary>
    /// Set by _HandleFPL to the action that loads a shared flight plan; _2DelayedStartup schedules
    /// it for the first tick after the second launch phase and then clears it, so it runs once.
    /// </summary>
    public Action MethodOnFirstTick;

    /// <summary>
    /// Re-entry guard: _OnCreate calls OnResume directly on a repeat creation, and OnResume returns
    /// at once while a call is already in progress.
    /// </summary>
    private static bool _isResuming;
    public string OsVersion;

    private Android.Content.Res.Configuration _androidConfig;
    private bool _isLandscape;

    protected MainActivity() : base() {}

    /// <summary>
    /// -1 means no orientation has been locked yet; the first sensor event sets it through
    /// _SetInitialOrientation, and later events see a real value and do nothing.
    /// </summary>
    private ScreenOrientation _origOrientation = (ScreenOrientation)(-1);
    private static bool _wasOnSensorChangedCalled = false;
    private static bool _renderQueued = false;

    /// <summary>
    /// Null means not yet known; the permission checks and OnRequestPermissionsResult set it to
    /// true or false.
    /// </summary>
    public static bool? HasPermissionToLocationServices = null;
    private static bool? s_HasPermissionToStorageWrite = null;
    public static bool HasUserViewedPrivacyNotice = false;

    /// <summary>
    /// Null until RequestBlueToothPermission or a permission result sets it;
    /// EnsureBluetoothPermission takes its fast path only on true.
    /// </summary>
    public static bool? HasBluetoothPermission { get; private set; } = null;

    /// <summary>
    /// Request codes that OnRequestPermissionsResult dispatches on; the calls to RequestPermission
    /// pass the same values as the literals 2, 3 and 4.
    /// </summary>
    private const int REQUEST_LOCATION_SERVICES = 2;
    private const int REQUEST_WRITE_STORAGE = 3;
    private const int REQUEST_BLUETOOTH = 4;

    #region Resource Mapping (SKIAGL vs Skia)
    /// <summary>
    /// The subclass provides each resource ID; the unsuffixed mapping properties below return the
    /// SKIA IDs, and the GL ones return the SKIAGL IDs.
    /// </summary>
    public abstract int ResourceLayout_Form_SKIA { get; }
    public abstract int ResourceLayout_Form_SKIAGL { get; }
    public int ResourceLayout_Form => ResourceLayout_Form_SKIA;
    public int ResourceLayout_FormGL => ResourceLayout_Form_SKIAGL;

    public abstract int ResourceLayout_Main_NATIVE { get; }
    public abstract int ResourceLayout_Main_SKIA { get; }
    public int ResourceLayout_Main => ResourceLayout_Main_SKIA;

    public abstract int ResourceLayout_Main_Landscape_NATIVE { get; }
    public abstract int ResourceLayout_Main_Landscape_SKIA { get; }
    public int ResourceLayout_Main_Landscape => ResourceLayout_Main_Landscape_SKIA;

    public abstract int ResourceLayout_Main_MoveData_NATIVE { get; }
    public abstract int ResourceLayout_Main_MoveData_SKIA { get; }
    public int ResourceLayout_Main_MoveData => ResourceLayout_Main_MoveData_SKIA;

    public abstract int ResourceFullImageViewID_NATIVE { get; }
    public abstract int ResourceFullImageViewID_SKIA { get; }
    public abstract int ResourceFullImageViewID_SKIAGL { get; }

    public int ResourceFullImageViewID => ResourceFullImageViewID_SKIA;
    public int ResourceFullImageGLViewID => ResourceFullImageViewID_SKIAGL;

    public abstract int ResourceSplashImageViewID { get; }
    public abstract int ResourceSplashImage { get; }
    public abstract int ResourceSplashImage_Landscape { get; }
    public abstract int ResourceSplashImage_MoveData { get; }
    #endregion
    /// <summary>
    /// Copies a bundled asset to the same relative path under the app's files directory, creating
    /// the folders first, and returns the full path; for example "maps/a.db" lands at FilesDir plus
    /// "/maps/a.db". Any failure, such as a missing asset, returns null instead of throwing.
    /// </summary>
    public string CopyAssetToLocalFile(string assetPath)
    {
      try
      {
        string path = System.IO.Path.Combine(global::Android.App.Application.Context.FilesDir.AbsolutePath, assetPath);

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

        using (var asset = Assets.Open(assetPath))
        using (var dest = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate))
          asset.CopyTo(dest);

        return path;
      }
      catch (Exception)
      {
        return null;
      }
    }


    public string BaseTypeName => "MainActivity";

    /// <summary>
    /// Hides the base property behind a getter only; writes go through base.RequestedOrientation in
    /// _SetInitialOrientation.
    /// </summary>
    public new ScreenOrientation RequestedOrientation => base.RequestedOrientation;

    /// <summary>
    /// Exceptions from the base handler are logged with the limited logger and swallowed, so a bad
    /// result does not escape the activity callback.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
      try
      {
        base.OnActivityResult(requestCode, resultCode, data);
      }
      catch (Exception ex)
      {
        Log.ErrorLimited("OnActivityResult() - exception: {0}", ex);
      }
    }

    public bool IsRotationDisabled
    {
      get;
      private set;
    }

    /// <summary>
    /// A fixed en-US culture with user overrides off, so number and date formatting and parsing on
    /// that thread ignore the device's regional settings; OnCreate applies it to the UI thread.
    /// </summary>
    public void SetCulture(Thread t)
    {
      CultureInfo ci = new CultureInfo("en-US", false);
      t.CurrentCulture = ci;
      t.CurrentUICulture = ci;
    }

    private void _ProcessIntent(Intent intent, bool onCreate)
    {
      try
      {
        string data = intent.DataString;
        LastIntent = intent;
        Log.Warn("OnNewIntent() - called: {0}", data);
        if (data != null && data.Contains(DEEPLINK_HOST))
        {
          int i = data.IndexOf("?route=");
          if (i > 0)
          {
            // _LaunchiFly2 also copies these two fields into FlightPlanLoader, so a route captured
            // at launch reaches the loader even before HandleDeepLink runs.
            DeepLinkHost = DEEPLINK_HOST;
            DeepLinkFlightPlan = data.Substring(i + 1);
            lorriRo.Platform.Instance.ExecuteOnNextTick(HandleDeepLink);
          }
        }

        _HandleFPL(intent);
      }
      catch (Exception ex)
      {
        Log.Error("OnNewIntent() - exception: {0}", ex);
      }
    }

    /// <summary>
    /// Copies the stored host and route into FlightPlanLoader and schedules its load on the next
    /// tick. Calls made during the lockout return at once; a call that finds no matching host
    /// schedules nothing and sets no lockout.
    /// </summary>
    public void HandleDeepLink()
    {
      if (Time.ApplicationTime < _timeForNextDeepLink) return;

      try
      {
        if ((DeepLinkHost != null) && DeepLinkHost.Contains(DEEPLINK_HOST))
        {
          Log.Warn("FlightPlan Deep Link: {0}, {1}", DeepLinkHost, DeepLinkFlightPlan);
          lorriRo.Application.FlightPlanLoader.FlightPlanArgs = DeepLinkFlightPlan;
          lorriRo.Application.FlightPlanLoader.FlightPlanHost = DeepLinkHost;

          if (lorriRo.Application.FlightPlanLoader.FlightPlanArgs != null)
          {
            Platform.Instance.ExecuteOnNextTick(lorriRo.Application.FlightPlanLoader.LoadFlightPlan);
            _timeForNextDeepLink = Time.ApplicationTime + Time.FromSeconds(7); // lock out repeated deep links for the next seven seconds
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error("HandleDeepLink() - failed: {0}", ex);
      }
    }

    /// <summary>
    /// Only VIEW and SEND intents with a non-http scheme and a non-empty URI path are read. The
    /// content stream goes to the flight-plan converter, and the action it returns is stored in
    /// MethodOnFirstTick. The state counter records how far processing got for the warning log: 0
    /// before the scheme check, 1 once the intent qualifies, 2 once a path is present; IntentLog
    /// keeps the matching trace.
    /// </summary>
    private void _HandleFPL(Intent intent)
    {
      int state = 0;
      try
      {
        IntentLog.Length = 0;
        IntentLog.AppendLine("FPL Action: " + intent.Action);

        if ((intent.Action == Intent.ActionView) || (intent.Action == Intent.ActionSend))
        {
          if (intent.Scheme != "http")
          {
            ++state;

            Android.Net.Uri uri2 = intent.Data;
            IntentLog.AppendLine("FPL Data: " + intent.Data?.ToString());
            if ((uri2 != null) && !string.IsNullOrEmpty(uri2.Path))
            {
              ++state;
              System.IO.Stream stream = ContentResolver.OpenInputStream(uri2);
              // A content stream may not seek, and the loader reads its Length, so it is copied
              // into memory first.
              if (!stream.CanSeek)
              {
                var buffered = new System.IO.MemoryStream();
                using (stream) stream.CopyTo(buffered);
                buffered.Position = 0;
                stream = buffered;
              }
              IntentLog.AppendLine("FPL Stream: " + stream.Length);

              MethodOnFirstTick = lorriRo.FlightPlan.FPL.Conversion.LoadActiveFplFromStream(stream);
            }
          }
        }
      }
      catch (Exception ex)
      {
        IntentLog.AppendLine("ERROR: " + ex.Message);
        Log.WarnLimited("_HandleFPL() - exception: {0}, {1}, {2}", state, intent, ex);
      }
    }

    /// <summary>
    /// Diagnostic that shows one modal box per non-null value for sequences 1 to 10; _GetIntent
    /// only yields values for 1 to 4, so at most four boxes appear. It does nothing before any
    /// intent has been processed.
    /// </summary>
    public void ShowMimeTypeDetails()
    {
      if (LastIntent != null)
      {
        try
        {
          for (int seq = 1; seq <= 10; ++seq)
          {
            object value = _GetIntent(seq);
            if (value != null)
            {
              iMessageBox.ShowModal((IForm)null, value.ToString(), "MIME: " + seq);
            }
          }
        }
        catch (Exception ex)
        {
          iMessageBox.ShowModal((IForm)null, "ERROR: " + ex.Message, "ERROR");
        }
      }
    }

    /// <summary>
    /// Returns the last intent's action (1), scheme (2) or FPL trace (3), or for 4 the name of the
    /// flight plan in the attached content. Any exception becomes an "ERROR: message" string, so it
    /// is shown rather than thrown; unknown sequences and content that is not a plan return null.
    /// </summary>
    private object _GetIntent(int seq)
    {
      try
      {
        Intent intent = LastIntent;
        Android.Net.Uri data = intent.Data;


        switch (seq)
        {
          case 1:
            return intent.Action;
          case 2:
            return intent.Scheme;
          case 3:
            return IntentLog.ToString();
          case 4:
            if (data == null) return null;

            System.IO.Stream s = ContentResolver.OpenInputStream(data);
            string filename = System.IO.Path.GetFileName(data.LastPathSegment);
            // GetFileName drops any directory part of the last path segment, and the empty, "."
            // and ".." checks keep the copy a plain file directly under TempDir.
            if (string.IsNullOrEmpty(filename) || filename == "." || filename == "..") return null;
            string path2 = Constants.TempDir + filename;

            Streams.InputStreamToFile(s, path2);
            if (lorriRo.FlightPlan.FPL.Conversion.IsFPL(path2, 999999))
            {
              return lorriRo.FlightPlan.FPL.Conversion.LoadFplToFlightPlan(path2).Name;
            }
            break;
        }
      }
      catch (Exception ex)
      {
        return "ERROR: " + ex.Message;
      }

      return null;
    }

    /// <summary>
    /// Runs the same deep-link and file handling as a fresh launch before passing the intent to the
    /// base class.
    /// </summary>
    protected override void OnNewIntent(Intent intent)
    {
      _ProcessIntent(intent, false);

      base.OnNewIntent(intent);
    }

    /// <summary>
    /// Order matters: Instance is set before anything reads it, the culture is fixed before any
    /// parsing, and the intent and OS version are read before the permission checks start. The
    /// StrictMode policy, base.OnCreate and the Xamarin.Essentials init run in a try whose
    /// exceptions are ignored, and _OnCreate then picks the layout and starts or resumes the app.
    /// </summary>
    protected override void OnCreate(Bundle bundle)
    {
      Instance = this;
      SetCulture(Thread.CurrentThread);

      _ProcessIntent(this.Intent, true);

      _CheckOSVer();

      _EnsureLocationAndWritePermissions();

      try
      {
        // Replaces the VM policy with one built with no checks enabled.
        global::Android.OS.StrictMode.SetVmPolicy(new global::Android.OS.StrictMode.VmPolicy.Builder().Build());

        base.OnCreate(bundle);
        Xamarin.Essentials.Platform.Init(this, bundle);
      }
      catch (Exception) { }

      _OnCreate();
    }

    /// <summary>
    /// Logs a one-line device description and stores it in Constants. The major version is the part
    /// of VERSION.Release before the first dot: "8.1.0" gives 8 and sets only the Android 7+ flag,
    /// while "11" sets the 7+, 10+ and 11+ flags. A release whose first part is not a number leaves
    /// OsMajorVersion at -1 with no flags set, and OnResume then treats the device as below 8.
    /// </summary>
    private void _CheckOSVer()
    {
      string desc = Android.OS.Build.Brand + " - " + Android.OS.Build.Model + " (" + Android.OS.Build.Device + "-" + Android.OS.Build.Display +
        ", Mfr=" + Android.OS.Build.Manufacturer + ", Prod=" + Android.OS.Build.Product + ", OS=" + Android.OS.Build.VERSION.Release + ")";

      Log.Info("############ DEVICE INFO:\n      " + desc);
      Constants.LocalDeviceDescription = desc;

      // The proprietary-device flag is set only for this exact manufacturer and product pair;
      // _LaunchiFly2 copies it into Constants.
      if (Android.OS.Build.Manufacturer == "QUALCOMM")
      {
        if (Android.OS.Build.Product == "bengal")
        {
          IsProprietaryDevice = true;
        }

      }


      string os = Android.OS.Build.VERSION.Release;
      OsVersion = os;
      try
      {
        string[] verStrs = os.Split('.');
        if (verStrs.Length > 0 && int.TryParse(verStrs[0], out int ver))
        {
          OsMajorVersion = ver;

          if (ver >= 7)
          {
            Constants.IsAndroid7Plus = true;
            Log.Info("ANDROID 7+ DETECTED $$$$: {0}", os);

            if (ver >= 10)
            {
              Constants.IsAndroid10Plus = true;

              if (ver >= 11)
              {
                Constants.IsAndroid11Plus = true;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error("Android Parsing OS Version failed: {0}, {1}", os, ex);
      }
    }

    /// <summary>
    /// On first creation the window frame is measured after a 100 ms sleep, and the landscape
    /// layout is chosen when the frame is wider than tall. A mount change in progress or the
    /// drive-sync trigger file overrides that with the move-data layout. If the platform already
    /// exists this is a repeat creation: the new view is swapped in, the instance is flagged as
    /// paused and OnResume runs instead of a second startup.
    /// </summary>
    private void _OnCreate()
    {
      _androidConfig = Resources.Configuration;

      try
      {
        Log.Info("Android.MainActivity._OnCreate() - called");

        RequestWindowFeature(WindowFeatures.NoTitle);
        if (_imgView == null)
        {
          System.Threading.Thread.Sleep(100);

          _mainWindowFrame = new Android.Graphics.Rect();
          Instance.Window.DecorView.GetWindowVisibleDisplayFrame(_mainWindowFrame);
          _isLandscape = (_mainWindowFrame.Width() > _mainWindowFrame.Height());
        }

        int mainLayoutID = _isLandscape ? ResourceLayout_Main_Landscape : ResourceLayout_Main;

        if (DiskMountManager.IsMountChanging)
        {
          mainLayoutID = ResourceLayout_Main_MoveData;
        }

        try
        {
          // Errors while checking the trigger file are ignored and keep the layout already chosen.
          if (System.IO.File.Exists(DiskMountManager.DriveSyncTriggerPath))
          {
            mainLayoutID = ResourceLayout_Main_MoveData;
          }
        }
        catch { }

        SetContentView(mainLayoutID);
        var img = _imgView;
        // On a repeat creation the freshly inflated GL view differs from the stored one, so the
        // map control and app form are pointed at the new view.
        _imgView = FindViewById<SKGLSurfaceView>(ResourceFullImageGLViewID);
        if ((img != null) && (_imgView != img))
        {
          Log.Warn("OnResume() - new Image View is different than previous.  Gotta fix this.");
          AviationMapControl.Instance.ReplaceImageView(_imgView);
          lorriRo.Forms.AppForm.Instance.ReplaceImageView(_imgView);
        }

        if (Platform.Instance != null)
        {
          Log.Warn("MainActivity.OnCreate() - called multiple times!");
          AttemptedToRestart = true;
          _wasPaused = true;
          OnResume();
          return;
        }

        PerfIntervals.ConductSpeedTest();

        var startupThread = new Thread(_DelayedStartup); // give it time to show the screen right away then catch up
        startupThread.Start();
      }
      catch (Exception ex)
      {
        Log.Error("MainActivity.OnCreate() - failed with exception: {0}", ex);
        SendBugReport("MainActivity.OnCreated() - failed");
      }
    }

    protected override void OnRestart()
    {
      Log.Warn("MainActivity.OnRestart() - called.");
      base.OnRestart();
    }

    protected override void OnStop()
    {
      Log.Warn("MainActivity.OnStop() - called.");
      base.OnStop();
    }

    /// <summary>
    /// Catches everything because an unhandled exception on a plain thread ends the whole process.
    /// </summary>
    private void _DelayedStartup()
    {
      try
      {
        _2DelayedStartup();
      }
      catch { }
    }

    /// <summary>
    /// Runs off the UI thread and joins it by polling. Phase one (asset copy and speed settings)
    /// runs on the UI thread while this thread waits in 40 ms steps; the screen is then measured
    /// here; phase two runs on the UI thread. The phase-two watchdog polls every 500 ms: 42 allows
    /// 43 polls, about 21.5 s, and 4200 allows about 35 minutes during a mount change or drive
    /// sync. Past that the log is flushed and the process killed. The splash image is hidden last.
    /// </summary>
    private void _2DelayedStartup()
    {
      bool isDone = false;

      System.Threading.Thread.Sleep(120);

      lorriRo.Licensing.DeviceInfo.UDID_Getter = GetUDID;

      _SetBaseDataFolder();

      Constants.Initialize("MainActivity.DelayedStartup2", null);
      CurrentState.MainActivity = this;
      RunOnUiThread(() =>
      {
        _LaunchiFly1();
        PerfIntervals.ApplySpeeds();
        isDone = true;
      });
      while (!isDone)
      {
        System.Threading.Thread.Sleep(40);
      }

      _ConfigureScreen();

      isDone = false;
      RunOnUiThread(() =>
      {
        _LaunchiFly2();
        // A flight plan shared at launch is loaded only once the app and its form exist, on the
        // next tick.
        if (MethodOnFirstTick != null)
        {
          Platform.Instance.ExecuteOnNextTick(MethodOnFirstTick);
          MethodOnFirstTick = null;
        }
        isDone = true;
      });
      int maxWait = DiskMountManager.IsMountChanging || DriveSync.IsDriveSyncing ? 4200 : 42;
      while (!isDone)
      {
        if (maxWait-- < 0)
        {
          Log.OnShutdown();
          Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
          break;
        }

        System.Threading.Thread.Sleep(500);
      }


      var splashView = FindViewById<ImageView>(ResourceSplashImageViewID);
      Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
      {
        splashView.Visibility = ViewStates.Invisible;
      });
    }

    /// <summary>
    /// Builds "droid." + model + ";" + serial. A model under two characters becomes "dev"; one over
    /// 25 keeps its first and last 12 around an underscore. From API 28 the serial is "+" plus
    /// ANDROID_ID, cut to characters 4–7 and the last four when 16 long: model "TAB-X1" with ID
    /// "0123456789abcdef" gives "droid.TAB-X1;+4567cdef". The ID must be at least 8 characters
    /// longer than the model; otherwise "aid." plus the full ANDROID_ID is used with a minimum of
    /// 12, and a final failure returns "droid.BAD." plus the partial ID.
    /// </summary>
    private static string GetUDID()
    {
      string id = null;
      int minLen = 8;
      try
      {
        string manufacturer = Build.Model;
        if (manufacturer == null || manufacturer.Length < 2)
        {
          manufacturer = "dev";
        }

        if (manufacturer.Length > 25)
        {
          manufacturer = manufacturer.Substring(0, 12) + "_" + manufacturer.Substring(manufacturer.Length - 12, 12);
        }

        minLen = 8 + manufacturer.Length;
        string serialNum = null;

        try
        {
          if ((int)Android.OS.Build.VERSION.SdkInt >= 28)
          {
            string androidID = Android.Provider.Settings.Secure.GetString(Instance.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
            if (androidID.Length == 16)
              androidID = androidID.Substring(4, 4) + androidID.Substring(androidID.Length - 4, 4);
            serialNum = "+" + androidID;
          }
          else
          {
            serialNum = Build.Serial;
          }
        }
        catch (Exception ex)
        {
          Log.ErrorLimited("Error reading Android Serial Number: {0}", ex);
        }

        // An empty serial from either branch, including a failed ANDROID_ID read, falls back to
        // Build.Serial.
        if (string.IsNullOrEmpty(serialNum))
        {
          serialNum = Build.Serial;
        }

        id = manufacturer + ";" + serialNum;

        if (id == null || id.Length < minLen)
        {
          id = "aid." + Android.Provider.Settings.Secure.GetString(Instance.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
          minLen = 12;
            
          if (id == null && id.Length < minLen)
          {
            string mac = ((Android.Net.Wifi.WifiManager)Instance.GetSystemService(Context.WifiService)).ConnectionInfo.MacAddress;
            id = "mac." + mac.Replace(":", "");
          }
        }

        Log.Info("GetUDID - Model: {0}, Ser#: {1}, ID={2}", manufacturer, serialNum, id);
      }
      catch (Exception ex)
      {
        Log.Error("GetUDID() - failed with exception: {0}, {1}", id, ex);
      }

      if ((id == null) || (id.Length < minLen))
      {
        Log.Error("GetUDID() - failed: {0}", id);
        return "droid.BAD." + ((id != null) ? id : "NoID");
      }

      return "droid." + id;
    }

    /// <summary>
    /// Never returns. Each cycle drains ImmediateActions while sleeping in 1 ms steps for minTick
    /// milliseconds (4 in the foreground, 100 in the background), then fires one master timer tick.
    /// Timers therefore tick about every 4 ms, or about ten times a second in the background.
    /// Exceptions are logged per cycle and the loop continues.
    /// </summary>
    private static void _UpdateLoop()
    {
      Log.Info("Update Loop Started...");
      while (true)
      {
        try
        {
          int minTick = CurrentState.App.IsApplicationInBackground ? 100 : 4;

          // Environment.TickCount wraps at Int32.MaxValue; near the wrap the end tick can become
          // negative, which only cuts that one cycle short.
          int workEndTick = Environment.TickCount + minTick;
          while (Environment.TickCount < workEndTick)
          {
            Utilities.ThreadSleep(1);

            while (ImmediateActions.Count > 0)
            {
              Action a = ImmediateActions.Dequeue();
              try
              {
                a();
              }
              catch (Exception ex2)
              {
                Log.ErrorLimited("UpdateLoop() - Immediate Action - Exception: {0}", ex2);
              }
            }
          }

          lorriRo.Platforms.Platform_Droid.iTimer.MasterTimerTick(1);
        }
        catch (Exception ex)
        {
          Log.Error("Exception thrown from main timer loop: {0}", ex);
        }
      }
    }

    /// <summary>
    /// Sets the paused flag, then closes the active forms, but only if location tracking and flight
    /// state all exist. On the ground (phase up to taxiing, or under 100 ft AGL) it pauses alerts,
    /// location services and map rendering and sets _wasPaused so that OnResume restarts them; in
    /// flight everything keeps running. base.OnPause runs outside the try, so it is called even
    /// when this work throws.
    /// </summary>
    protected override void OnPause()
    {
      try
      {
        if (CurrentState.App != null) CurrentState.App.IsApplicationPaused = true;

        if ((Locations != null) && Locations.IsActive && (FlightPhaseManager.Instance != null) && (CurrentState.Aircraft != null) && (CurrentState.App != null) && (UI.Instance != null))
        {
          lorriRo.Forms.iForm.CloseActiveForms();

          if ((FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Taxiing) || (CurrentState.Aircraft.AGL.Feet < 100))
          {
            Log.Info("Application Paused while on ground.  Pausing Location Services and Rendering.");
            _wasPaused = true;
            AlertManager.IsPaused = true;
            Locations.OnApplicationPaused();

            if (CurrentState.AviationMap != null)
            {
              CurrentState.AviationMap.StopRendering(this, "ApplicationPaused");
            }

            lorriRo.Application.AppLogic.Instance.OnApplicationEnterBackground();
          }
          else
          {
            Log.Info("Application.OnPause() - while not on ground.");
          }
        }
      }
      catch (Exception ex)
      {
        Log.ErrorLimited("MainActivity.OnPause() - Exception: {0}", ex);
      }
      base.OnPause();
    }
    private static bool s_hasWarnedUser_Pre8;
    /// <summary>
    /// Skips a nested call. After a pause it warns once per process on Android below 8, 700 ms
    /// later, and offers a shutdown. If the app object exists it clears the paused flag and, after
    /// a pause, schedules the foreground handler one second later, resumes locations, restarts map
    /// rendering (forcing it when the normal start does not take) and clears _wasPaused. Standard
    /// position updates are then held off for five seconds. The guard is cleared in finally, even
    /// on an exception.
    /// </summary>
    protected override void OnResume()
    {
      if (_isResuming) return;
      try
      {
        _isResuming = true;
        base.OnResume();
        if (_wasPaused)
        {
          if ((OsMajorVersion < 8) && !s_hasWarnedUser_Pre8)
          {
            s_hasWarnedUser_Pre8 = true;
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), () =>
            {
              iMessageBox.HighlightConfirmButton();
              var result = iMessageBox.ShowModal(null, $@"Your device is running Android {OsVersion} which is no longer fully supported.

For older versions of Android (anything below 8.0), lorriRo EFB does not recover from being put into the background. Until this device is upgraded to Android OS 8.0 or higher, you must restart lorriRo EFB after putting it to the background.

Tap 'Shutdown' to close lorriRo EFB now, so that you can restart it.", "Restart Required - Old Android (< 8.0)", iMessageBox.Buttons.YesNo, "Shutdown", "Ignore");

              if (result == iDialogResult.Yes)
              {
                Platform.Instance.ExitApplication(null, null);
              }
              else
              {
                iMessageBox.ShowModal(null, $@"You selected to keep running, but our prediction is that you will be staring at a white screen, unable to see the map.

If this happens, to remedy it, you must manually close lorriRo EFB and restart it.", "Restart Older Android - White Screen", iMessageBox.Buttons.OK);
              }
            });
          }
        }

        Rect tst = new Rect();
        Instance.Window.DecorView.GetWindowVisibleDisplayFrame(tst);
        // A change in the visible frame since it was last measured is only logged.
        if ((tst.Width() != _mainWindowFrame.Width()) || (tst.Height() != _mainWindowFrame.Height()))
        {
          Log.Error("RRRRRRRRRRRRRZ - TODO - OnResume - ScreenSize has changed -- need to switch this back to Landscape ASAP!");
        }

        if (CurrentState.App != null)
        {
          CurrentState.App.IsApplicationPaused = false;
          if (_wasPaused)
          {
            Log.Info("Application Resumed!");
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), lorriRo.Application.AppLogic.Instance.OnApplicationEnterForeground);
            Locations.OnApplicationResumed();

            if (CurrentState.AviationMap != null)
            {
              CurrentState.AviationMap.StartRendering(this, "ApplicationPaused");
              if (!CurrentState.AviationMap.IsRendering)
              {
                CurrentState.AviationMap.ForcedStartRendering("ApplicationPaused");
              }
            }

            _wasPaused = false;
          }
        }

        if (Locations != null)
        {
          Locations._EarliestTimeForStandardPositionUpdate = Time.ApplicationTime + Time.FromSeconds(5);
        }
      }
      catch (Exception ex)
      {
        Log.Error("Droid.Application Resumed() - exception: {0}", ex);
      }
      finally
      {
        _isResuming = false;
      }
    }

    private Forms.TouchEvent _lastTouch = new Forms.TouchEvent();
    public static bool IsMouseDown = false;
    /// <summary>
    /// Returns false until the gesture recognizer exists, and consumes unknown actions. Under the
    /// instance lock it tracks IsMouseDown and drops an event identical to the last one: same
    /// action, pointer count and raw position, and for multi-touch also both coordinates. Every
    /// other event goes straight to the recognizer, updates application time and is queued. Replay
    /// as mouse events is scheduled on the next map refresh unless a refresh action is already
    /// queued.
    /// </summary>
    public override bool OnTouchEvent(MotionEvent evt)
    {
      if (_pinchHandler == null) return false;

      var te = new Forms.TouchEvent(evt);
      if (te.Action == lorriRo.Forms.TouchEvent.ActionType._Unknown) return true;

      lock (this)
      {
        if(te.Action == lorriRo.Forms.TouchEvent.ActionType.Down)
        {
          IsMouseDown = true;
        }
        else if (te.Action == lorriRo.Forms.TouchEvent.ActionType.Up)
        {
          IsMouseDown = false;
        }

        if ((te.Action == _lastTouch.Action) &&
          (te.PointerCount == _lastTouch.PointerCount) &&
          (te.RawPos == _lastTouch.RawPos))
        {
          if (te.PointerCount <= 1) return true;
          if ((te.Coord1 == _lastTouch.Coord1) &&
            (te.Coord2 == _lastTouch.Coord2))
            return true;
        }

        _lastTouch = te;

        _pinchHandler.HandleTouchEvent(te, evt);
        global::lorriRo.Time.UpdateApplicationTime();
        lock (_motionEvents)
        {
          _motionEvents.Add(te);
        }
      }

      if (!AviationMapControl.IsNextRefreshQueued) AviationMapControl.ExecuteOnNextRefresh(_QueueProcessing);
      return true;
    }

    /// <summary>
    /// Events queued by OnTouchEvent, guarded by their own lock; _lastEvents holds the batch being
    /// replayed, and _isProcessingEvents marks a replay in progress.
    /// </summary>
    private List<TouchEvent> _motionEvents = new List<TouchEvent>();
    private List<TouchEvent> _lastEvents = new List<TouchEvent>();
    private bool _isProcessingEvents = false;

    /// <summary>
    /// Runs on the map refresh. Under both locks it moves every queued event into _lastEvents and
    /// empties the queue, so touches arriving during replay wait for a later refresh. Map combining
    /// is paused, and each event is then replayed in order through _OnTouchEvent; finally the batch
    /// is cleared and the busy flag reset.
    /// </summary>
    private void _QueueProcessing()
    {
      try
      {
        lock (_lastEvents)
        {
          if (_isProcessingEvents) return;
          _isProcessingEvents = true;

          _lastEvents.Clear();
          lock (_motionEvents)
          {
            _lastEvents.AddRange(_motionEvents);
            _motionEvents.Clear();
          }
        }
        AviationMap.Instance.PauseCombines = true;
        for (int i = 0; i < _lastEvents.Count; i++)
        {
          var evt = _lastEvents[i];
          _OnTouchEvent(evt);
        }
      }
      catch (Exception ex)
      {
        Log.ErrorLimited("MainActivity.ProcessEvents() - exception: {0}", ex);
      }
      finally
      {
        lock (_lastEvents)
        {
          _lastEvents.Clear();
          _isProcessingEvents = false;
        }
      }
    }

    /// <summary>
    /// Multi-touch outside sketch mode only cancels the measure-tool drag and the map's pending
    /// mouse down, because the gesture recognizer has already received it. A single touch is
    /// translated to app coordinates and rounded for the hit tests. On a down, a tap outside the
    /// popup menu or the map-mode form closes it; only the first of these two that is open is
    /// checked, and the pen picker is checked separately. Down, up and move events then reach the
    /// map first and the app form second.
    /// </summary>
    private void _OnTouchEvent(TouchEvent e)
    {
      CurrentState.AviationMap.IsMultiTouch = (e.PointerCount > 1);
      if ((e.PointerCount > 1) && !AviationMap.Instance.IsSketchMode)
      {
        AviationMap.MeasureTool.Instance.DraggedPointIndex = 0;
        CurrentState.AviationMap.CancelMouseDown("TouchEvt");
        return;
      }

      if (_owner != null)
      {
        float x, y;
        Constants.TranslateRawScreenXY(e.RawPos.X, e.RawPos.Y, out x, out y);
        int cX = (int)Math.Round(x);
        int cY = (int)Math.Round(y);

        var me = new lorriRo.Forms.iMouseEventArgs(x, y);
        lorriRo.Forms.iMouseEventArgs.LastMousePositionF = new System.Drawing.PointF(x, y);

        if (e.Action == Forms.TouchEvent.ActionType.Down)
        {
          if (PopupMenuForm.Instance != null)
          {
            if (!PopupMenuForm.Instance.Frame.Contains(cX, cY))
            {
              AviationMap.Instance.DisqualifyNextContextOptions(true);
              PopupMenuForm.HandleMouseDownOutsideBounds();
            }
          }
          else if (ConfigureMapModeForm.Instance != null)
          {
            if (!ConfigureMapModeForm.Instance.Frame.Contains(cX, cY))
            {
              AviationMap.Instance.DisqualifyNextContextOptions(true);
              ConfigureMapModeForm.Instance.Close();
            }
          }

          var selPen = lorriRo.Sketching.SelectPenForm.Instance;
          if (selPen != null && selPen.Visible)
          {
            if (!selPen.Frame.Contains(cX, cY))
            {
              AviationMap.Instance.DisqualifyNextContextOptions(true);
              SketchModeManager.IgnoreNextMouseDown = true;
              selPen.Close();
            }
          }

          CurrentState.AviationMap.OnMouseDown("TouchEvt", me);
          _owner.OnMouseDown(me);
        }
        else if (e.Action == Forms.TouchEvent.ActionType.Up)
        {
          CurrentState.AviationMap.OnMouseUp("OnTouchEvt", me);
          _owner.OnMouseUp(me);
        }
        else if (e.Action == TouchEvent.ActionType.Move)
        {
          CurrentState.AviationMap.OnMouseMove(me);
          _owner.OnMouseMoved(me);
        }
        else
          Log.WriteConsole("***Unknown Event: " + e.Action.ToString());
      }
    }

    /// <summary>
    /// DiskMountManager.Initialize runs first because every path copied into AppLogic below is read
    /// from it.
    /// </summary>
    private void _SetBaseDataFolder()
    {
      DiskMountManager.Initialize();
      AppLogic.AppDir = DiskMountManager.ApplicationFolderPath;
      AppLogic.SDCardPath = DiskMountManager.CurrentDataMount.DataPath;
      AppLogic.PublicUserDir = DiskMountManager.PublicUserFolderPath;
      AppLogic.LogDir = DiskMountManager.LogFolderPath;
      AppLogic.FlightPlanDir = DiskMountManager.SavedPlansPath;
      AppLogic.FlightTrailsDir = DiskMountManager.FlightLogsPath;
      AppLogic.CustomWaypointsDir = DiskMountManager.CustomWaypointsPath;
    }

    /// <summary>
    /// Creates the folder if absent; any error is ignored.
    /// </summary>
    private void _EnsureFolderExists(string directoryPath)
    {
      try
      {
        if (!System.IO.Directory.Exists(directoryPath))
        {
          System.IO.Directory.CreateDirectory(directoryPath);
        }
      }
      catch { }
    }

    /// <summary>
    /// Called from the startup thread and again on the first tick after launch. The touch skew is
    /// the frame's left and top offset; an offset over 420 pixels is reset to 0. A change in width
    /// alone is not treated as a new area. Only the first call goes on to size the layout; later
    /// calls return after updating the skew.
    /// </summary>
    private static void _ConfigureScreen()
    {
      Instance.Window.DecorView.GetWindowVisibleDisplayFrame(_mainWindowFrame);

      Rect r = _mainWindowFrame;
      bool isFirstArea = (s_ScreenArea == null);
      if ((s_ScreenArea == null) || (r.Left != s_ScreenArea.Left) || (r.Top != s_ScreenArea.Top) || (r.Height() != s_ScreenArea.Height()))
      {
        if (s_ScreenArea != null)
        {
          Log.Warn("SCREEN AREA CHANGED : {0} => {1}", s_ScreenArea, r);
        }

        if (r.Top == 0)
        {
          Log.Warn("Screen Area might be skewed: {0}", r);
        }

        s_ScreenArea = new Rect(r);
        int top = r.Top; // top of client area.  Corresponds with a difference between total height of screen and the *height* of the client area.

        var metrics = Instance.Resources.DisplayMetrics;
        Display display = Instance.WindowManager.DefaultDisplay;
        int ht = display.Height - top;

        Constants.TouchYSkew = r.Top;
        Constants.TouchXSkew = r.Left;
        if (Constants.TouchYSkew > 420)
        {
          Log.Warn("Configure Screen, Correct YSkew too high: {0}", Constants.TouchYSkew);
          Constants.TouchYSkew = 0;
        }
        if (Constants.TouchXSkew > 420)
        {
          Log.Warn("Configure Screen, Correct XSkew too high: {0}", Constants.TouchXSkew);
          Constants.TouchXSkew = 0;
        }

        if (!isFirstArea) return;

        ht = r.Height();
        int w = display.Width;

        int h = ht;
        // When the frame starts at the top of the display, 0.175 inch worth of pixels (0.175 ×
        // Ydpi) is taken off the height before the diagonal is computed.
        if (top == 0)
        {
          h -= (int)(0.175 * metrics.Ydpi);
        }
        // Diagonal in inches from pixels over dpi, with the dpi truncated to an integer. A 1600 px
        // height and a 1200 px width at 320 dpi give 5 and 3.75, a 6.25 inch diagonal. That is at
        // most 7.7, so the layout is compact; compact caps "small" at 5.5, so the screen is not
        // small and the click margin is 4.
        double ydots = (double)h / (double)(int)metrics.Ydpi;
        double xdots = (double)display.Width / (double)(int)metrics.Xdpi;
        double screenSizeInches = Math.Sqrt(ydots * ydots + xdots * xdots);
        double minLargeScreen = 7.7;
        // Either display dimension under 750 pixels also forces compact, whatever the diagonal.
        bool isCompactLayout = (screenSizeInches <= minLargeScreen) || (display.Width < 750) || (display.Height < 750);
        // Constants may change the choice through the ref argument; the lines below read
        // Constants.IsCompactLayout.
        Constants.InitializeCompactLayout(ref isCompactLayout);
        double maxTabletSize = Constants.IsCompactLayout ? 5.5 : 8.9;
        Constants.IsSmallScreen = screenSizeInches <= maxTabletSize;
        if (Constants.IsCompactLayout)
        {
          Constants.ClickMargin = Constants.IsSmallScreen ? 5 : 4;
        }
        else
        {
          Constants.ClickMargin = Constants.IsSmallScreen ? 7 : 4;
        }
        Constants.SetScreenDimensions(w, ht);

        s_Orientation.LastOrientationResult = Constants.IsPortraitMode ? DisplayOrientationMode.Portrait : DisplayOrientationMode.Landscape;

        Log.Info("Screen Dimensions: {0} x {1} = {2} [{3}], Compact={4}, Small={5}, Portrait={6}", ydots, xdots, screenSizeInches, Constants.AspectRatio, isCompactLayout, Constants.IsSmallScreen, Constants.IsPortraitMode);

        DeviceModel = Build.Model;
        Log.Info("Screen Size: " + s_ScreenArea + ", " + w + " x " + ht);
      }
    }
    public static string DeviceModel;

    /// <summary>
    /// First UI-thread launch phase; startup continues whether or not the asset copy succeeds.
    /// </summary>
    private void _LaunchiFly1()
    {
      try
      {
        // Copy assets...
        if (!AssetCopier_Droid.CopyAssetsIfNeeded())
        {
          SendBugReport("CopyAssets-Failed");
        }
      }
      catch (Exception ex)
      {
        Log.Error("LaunchLorriRo1() - failed with exception: {0}", ex);
        SendBugReport("LaunchiFly()-STARTUP FAILED!");
      }
    }

    /// <summary>
    /// Init must run before Init2; a failure in either is logged and startup continues with a
    /// partly initialised app.
    /// </summary>
    private void _AppInit()
    {
      try
      {
        CurrentState.App.Init();
        CurrentState.App.Init2();
      }
      catch (Exception ex)
      {
        Log.Error("_LaunchiFly2() - failed to create AppLogic: {0}", ex);
        SendBugReport("Failed to create AppLogic.");
      }
    }

    #region ISensorEventListener Implementation
    void ISensorEventListener.OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
    {
    }

    /// <summary>
    /// Only the first sensor event matters: it locks the orientation, and later events find
    /// _origOrientation already set.
    /// </summary>
    void ISensorEventListener.OnSensorChanged(SensorEvent e)
    {
      if (_origOrientation == (ScreenOrientation)(-1)) _SetInitialOrientation();
    }
    #endregion


    /// <summary>
    /// Locks the activity to the orientation the device holds at its first sensor event. It keeps
    /// the app's portrait or landscape mode but picks the normal or reversed form. In portrait
    /// mode, rotations 0 and 270 give Portrait and 90 and 180 give ReversePortrait. In landscape
    /// mode, 0 and 90 give Landscape and 180 and 270 give ReverseLandscape. Example: portrait at 90
    /// is not a default rotation, so the counter is 270; 90 matches neither 0 nor 270, so
    /// ReversePortrait is chosen.
    /// </summary>
    private void _SetInitialOrientation()
    {
      var rotation = WindowManager.DefaultDisplay.Rotation;

      // determine whether device is in default (Portrait or Landscape, depending)
      // or alternate (opposite)
      bool isDefault;
      if (Constants.IsPortraitMode)
      {
        isDefault = (rotation == SurfaceOrientation.Rotation0) || (rotation == SurfaceOrientation.Rotation180);
      }
      else
      {
        isDefault = (rotation == SurfaceOrientation.Rotation90) || (rotation == SurfaceOrientation.Rotation270);
      }

      SurfaceOrientation rotationCounter = isDefault ? SurfaceOrientation.Rotation90 : SurfaceOrientation.Rotation270;

      bool isStart = (rotation == SurfaceOrientation.Rotation0) || (rotation == rotationCounter);
      if (Constants.IsPortraitMode)
      {
        // upright
        _origOrientation = isStart ? ScreenOrientation.Portrait : ScreenOrientation.ReversePortrait;
      }
      else
      {
        _origOrientation = isStart ? ScreenOrientation.Landscape : ScreenOrientation.ReverseLandscape;
      }

      base.RequestedOrientation = _origOrientation;
    }

    public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
    {
      base.OnConfigurationChanged(newConfig);
    }

    /// <summary>
    /// Retries every 20 s while the data update form is visible or a modal form is open. After
    /// that, GPS is enabled only if no ADS-B device is active and GPS services are disabled.
    /// </summary>
    private void _CheckForGPSDisabled()
    {
      if ((DataUpdateForm.Instance != null && DataUpdateForm.Instance.Visible) || (iForm.ActiveModalForm != null))
      {
        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(20), _CheckForGPSDisabled);
        return;
      }

      if ((lorriRo.SerialDevices.AdsbController.GetActiveDevice() == null) && AppLogic.AreGPSServicesDisabled)
      {
        Locations.EnableGPS();
      }
    }

    /// <summary>
    /// Second UI-thread launch phase. The location handler and UI exist before AppLogic, AppLogic
    /// is initialised before the app form is created and started, and the form exists before _owner
    /// and the gesture recognizer are set. From that point touches are handled. The master timer
    /// thread starts next, screen setup runs again on the first tick, and then either the missing
    /// SD card prompt or the first-time-user flow runs.
    /// </summary>
    private void _LaunchiFly2()
    {
      try
      {
        // Determine whether our device has an orientation sensor...might not.
        var mgr = (SensorManager)GetSystemService(SensorService);
        var orientSensor = mgr.GetDefaultSensor(SensorType.Orientation);

        Log.Info("Android Device Orientation Sensor: {0}", orientSensor);
        // Without an orientation sensor, rotation is marked disabled and no sensor event ever sets
        // _origOrientation.
        if (orientSensor == null)
        {
          IsRotationDisabled = true;
        }
        else
        {
          mgr.RegisterListener(this, orientSensor, SensorDelay.Ui);
        }

        // Launch an instance of our main application class...
        Locations = new LocationsHandler();
        Locations.Start();

        var log = new BootLog(Constants.UserDir + "bootlog.log");
        log.Add("Showing Splash Screen");
        UI.Initialize();

        log.Add("Running Main form");

        // Records this thread as the main UI thread and names it when unnamed; an exception from
        // setting the name is ignored.
        CurrentState.MainUIThread = Thread.CurrentThread;
        if (CurrentState.MainUIThread.Name == null)
        {
          try { CurrentState.MainUIThread.Name = "+++ MAIN +++"; }
          catch { }
        }

        CurrentState.App = new AppLogic();
        _AppInit();

        CurrentState.App.MainContext = this;
        Forms.AppForm.EnsurePlatformInstance();
        CurrentState.AppForm = new Forms.AppForm();
        Constants.IsProprietaryDevice = IsProprietaryDevice;
        AppForm.Instance.Startup();

        // A route captured from the launch intent is passed to the loader here as well.
        if (DeepLinkFlightPlan != null)
        {
          lorriRo.Application.FlightPlanLoader.FlightPlanArgs = DeepLinkFlightPlan;
          lorriRo.Application.FlightPlanLoader.FlightPlanHost = DeepLinkHost;
        }


        if (UsingExternalStorage)
        {
          Paths.TryDeleteDirectoryContents(s_InternalFilePath);
        }

        if (AppLogic.AreGPSServicesDisabled)
        {
          // The GPS check waits 10 s, or 60 s when a Wi-Fi device is selected (setting above 0).
          int seconds = CurrentState.Settings.SelectedWifiDevice <= 0 ? 10 : 60;
          Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(seconds), _CheckForGPSDisabled);
        }

        _owner = Forms.AppForm.Instance;
        _pinchHandler = new lorriRo.Forms._iForm.GestureRecognizer(Forms.AppForm.Instance, this);

        Log.Info("Starting Update Loop...");
        new System.Threading.Thread(_UpdateLoop) { Name = @"#_MASTER_TIMER_#" }.Start();
        Platform.Instance.ExecuteOnNextTick(_ConfigureScreen);

        if (DiskMountManager.SDCardIssue != null)
        {
          Platform.Instance.ExecuteOnNextTick(() =>
          {
            if (iMessageBox.ShowModal(null, $@"The SD Card which contains your lorriRo map data was not found.

If you wish to retain this data, please insert that SD Card now, and select 'Restart Application' to shutdown and restart.

(Issue: {DiskMountManager.SDCardIssue})", "SD Card Not Found", iMessageBox.Buttons.OKCancel, "Restart Application", "Continue Running...") == iDialogResult.OK)
            {
              // Restarting remembers the SD card mount and exits, so the next start looks for the
              // card. Continuing switches to internal storage and opens the update picker when no
              // completed data update is recorded or the geographic database is corrupt.
              DiskMountManager.SaveCurrentMount(DiskMountManager.DiskMountType.SDCard);
              Platform.Instance.ExitApplication(null, null);
            }
            else
            {
              DiskMountManager.SaveCurrentMount(DiskMountManager.DiskMountType.Internal);
              if (!Paths.FileExists(Constants.DataUpdateCompleteFile) || CurrentState.PersistentState2.IsGeographicDatabaseCorrupted)
              {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                  UI.Instance.SelectUpdates();
                });
              }
            }
          });
        }
        else
        {
          CurrentState.App.HandleFirstTimeUser();
        }
      }
      catch (Exception ex)
      {
        Log.Error("LaunchLorriRo2() - failed with exception: {0}", ex);
        SendBugReport("LaunchiFly()-STARTUP FAILED!");
      }

    }

    private static void SendBugReport(string reason)
    {
    }

    /// <summary>
    /// Routes to the shared back handler without calling base, so the default back behaviour of
    /// finishing the activity does not run here.
    /// </summary>
    public override void OnBackPressed()
    {
      OnBackButtonPressed();
    }

    /// <summary>
    /// Before the platform exists, every key goes to the base class. Back returns the handler's
    /// result without calling base; Menu is handled and still passed to base.
    /// </summary>
    public override bool OnKeyDown(Android.Views.Keycode keyCode, KeyEvent e)
    {

      if (Platform.Instance != null)
      {
        if (keyCode == Android.Views.Keycode.Back)
        {
          return OnBackButtonPressed();
        }
        else if (keyCode == Android.Views.Keycode.Menu)
        {
          OnMenuButtonPressed();
        }
      }
      return base.OnKeyDown(keyCode, e);
    }

    /// <summary>
    /// When IsUIThread is true it re-posts itself with ExecuteOnNextTick and reports the key
    /// handled. Otherwise the first open one of the active form, modal form and popup menu handles
    /// the key; with none open, the main popup menu opens.
    /// </summary>
    public static bool OnMenuButtonPressed()
    {
      if (CurrentState.IsUIThread)
      {
        Platform.Instance.ExecuteOnNextTick(() => { OnMenuButtonPressed(); });
        return true;
      }

      IForm activeForm = lorriRo.Forms.iForm.CurrentActiveForm;
      if (activeForm != null)
      {
        return _FormHandleMenuButton(activeForm);
      }

      IForm modalForm = lorriRo.Forms.iForm.CurrentModalForm;
      if (modalForm != null)
      {
        return _FormHandleMenuButton(modalForm);
      }

      var pop = PopupMenuForm.Instance;
      if (pop != null)
      {
        return _CloseForm(pop);
      }

      lorriRo.Application.MainMenuController.OpenPopupMenu();
      return true;
    }

    /// <summary>
    /// An iForm decides for itself; any other IForm is closed on the next tick and counted as
    /// handled.
    /// </summary>
    private static bool _FormHandleMenuButton(IForm form)
    {
      if (form is lorriRo.Forms.iForm frm)
      {
        return frm.HandleMenuButton();
      }

      Platform.Instance.ExecuteOnNextTick(form.Close);
      return true;
    }

    /// <summary>
    /// Uses the same deferral as the menu handler. Otherwise it closes the active form, then the
    /// modal form; in plates or instrument-panel mode, or with the plate back button visible, it
    /// returns to map mode on the next tick; then it closes the popup menu. It returns false when
    /// none apply, so OnKeyDown reports the key unhandled.
    /// </summary>
    public static bool OnBackButtonPressed()
    {
      if (CurrentState.IsUIThread)
      {
        Platform.Instance.ExecuteOnNextTick(() => { OnBackButtonPressed(); });
        return true;
      }

      IForm activeForm = lorriRo.Forms.iForm.CurrentActiveForm;
      if (activeForm != null)
      {
        return _CloseForm(activeForm);
      }

      IForm modalForm = lorriRo.Forms.iForm.CurrentModalForm;
      if (modalForm != null)
      {
        return _CloseForm(modalForm);
      }

      if ((AviationMap.IsPlatesModeType(CurrentState.AviationMap.MapModeType)) ||
        (CurrentState.AviationMap.MapModeType == AviationMap.ModeType.InstrumentsPanel))
      {
        Platform.Instance.ExecuteOnNextTick(() => { lorriRo.Application.AppLogic.Instance.GoBackToMapMode(Charts.Controller.ActiveLayer, false); });
        return true;
      }

      if ((CurrentState.App._picPlateMode_Back != null) && CurrentState.App._picPlateMode_Back.Visible)
      {
        Platform.Instance.ExecuteOnNextTick(() => { lorriRo.Application.AppLogic.Instance.GoBackToMapMode(Charts.Controller.ActiveLayer, false); });
        return true;
      }

      var pop = PopupMenuForm.Instance;
      if (pop != null)
      {
        return _CloseForm(pop);
      }

      return false;
    }

    /// <summary>
    /// An iForm handles the back key itself; any other IForm is closed on the next tick and counted
    /// as handled.
    /// </summary>
    private static bool _CloseForm(IForm form)
    {
      if (form is lorriRo.Forms.iForm frm)
      {
        return frm.HandleBackButton();
      }

      Platform.Instance.ExecuteOnNextTick(form.Close);

      return true;
    }

    #region iForm Implementation

    /// <summary>
    /// The activity is not a form: these members throw NotSupportedException, and the explicit
    /// RemoteOK and RemoteCursor below return false.
    /// </summary>
    public bool HandleRemoteKeyInput(iKeys key)
    {
      throw new NotSupportedException();
    }

    public bool RequestCancel()
    {
      throw new NotSupportedException();
    }
    public bool RemoteAcknowledge()
    {
      throw new NotSupportedException();
    }

    public bool Show()
    {
      throw new NotSupportedException();
    }

    public bool Show(IForm parent)
    {
      throw new NotSupportedException();
    }

    public void Hide()
    {
      throw new NotSupportedException();
    }

    public void Close()
    {
      throw new NotSupportedException();
    }

    public iDialogResult ShowDialog()
    {
      throw new NotSupportedException();
    }

    public void Refresh()
    {
      throw new NotSupportedException();
    }

    public void CenterChildForm(IForm child)
    {
      throw new NotSupportedException();
    }

    public void CenterAndMaximizeChildForm(IForm child)
    {
      throw new NotSupportedException();
    }

    public void Invalidate()
    {
      throw new NotSupportedException();
    }

    public object Invoke(string reason, Delegate method)
    {
      throw new NotSupportedException();
    }

    public System.Drawing.Point PointToClient(System.Drawing.Point screenPoint)
    {
      throw new NotSupportedException();
    }

    public IForm Owner { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public bool Visible { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public bool Enabled { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public int Left { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public int Top { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public int Width { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public int Height { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public System.Drawing.Size Size { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public bool TopMost { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public bool InvokeRequired => throw new NotSupportedException();
    public System.Drawing.Size ClientSize { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public List<IForm> TopMostChildForms => throw new NotSupportedException();
    #endregion

    private StringBuilder sb = new StringBuilder();
    private DateTime _nextLocationLog = DateTime.MinValue;
    /// <summary>
    /// Formats provider, accuracy, position and speed for logging, writing "-" for missing accuracy
    /// or speed, e.g. "pr:gps ,ac:5, lat:10.5, lon:20.25, sp:-". The one StringBuilder field is
    /// cleared and reused on each call.
    /// </summary>
    string locationString(Location location)
    {
      try
      {
        sb.Clear();
        sb.Append("pr:");
        sb.Append(location.Provider);
        sb.Append(" ,ac:");
        if (location.HasAccuracy)
          sb.Append(location.Accuracy);
        else
          sb.Append("-");

        sb.Append(", lat:");
        sb.Append(location.Latitude);
        sb.Append(", lon:");
        sb.Append(location.Longitude);

        sb.Append(", sp:");
        if (location.HasSpeed)
          sb.Append(location.Speed);
        else
          sb.Append("-");
        return sb.ToString();
      }
      catch (Exception ex)
      {
        return "Error generating location string: " + ex.Message;
      }
    }

    /// <summary>
    /// Logs the fix at most every 30 s, then passes it to the location handler; exceptions are
    /// logged so they do not escape into the Android callback.
    /// </summary>
    void ILocationListener.OnLocationChanged(Location location)
    {
      try
      {
        LogLocationPeriodically(location);
        Locations.ProcessLocationChanged(location);
      }
      catch (Exception ex)
      {
        Log.Error("OnLocationChanged() - failed with exception: {0}, {1}", location, ex);
      }
    }

    private void LogLocationPeriodically(Location location)
    {
      if (Time.Now > _nextLocationLog)
      {
        Log.Info("Location message: " + locationString(location));
        _nextLocationLog = Time.Now.AddSeconds(30); // will log initial and then every 30 seconds.
      }
    }

    void GpsStatus.INmeaListener.OnNmeaReceived(long timestamp, string nmea)
    {
      Locations.OnNmeaReceived(timestamp, nmea);
    }

    void GpsStatus.IListener.OnGpsStatusChanged([GeneratedEnum] GpsEvent e)
    {
      Locations.OnGpsStatusChanged(e);
    }

    /// <summary>
    /// Removes this activity as an NMEA listener from the location handler's location manager.
    /// </summary>
    void IDisposable.Dispose()
    {
      Locations.Location.RemoveNmeaListener(this);
    }

    void ILocationListener.OnProviderDisabled(string provider) { }
    void ILocationListener.OnProviderEnabled(string provider) { }
    void ILocationListener.OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) { }

    bool IForm.RemoteOK()
    {
      return false;
    }

    bool IForm.RemoteCursor(int direction)
    {
      return false;
    }

    /// <summary>
    /// Calls action(true) at once when permission is already known. Otherwise
    /// RequestBlueToothPermission either calls it immediately or holds it until the permission
    /// result arrives.
    /// </summary>
    public void EnsureBluetoothPermission(Action<bool?> action)
    {
      if (HasBluetoothPermission == true)
      {
        action(true);
      }
      else
      {
        RequestBlueToothPermission(action);
      }
    }

    /// <summary>
    /// Below API 31, BLUETOOTH_CONNECT is not a runtime permission, so it counts as granted.
    /// </summary>
    public bool CheckBlueToothPermission()
    {
      int sdkInt = (int)Build.VERSION.SdkInt;
      if (sdkInt < (int)BuildVersionCodes.S) // 31
      {
        return true;
      }
      Permission permissionBluetoothConnect = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, "android.permission.BLUETOOTH_CONNECT");
      if (permissionBluetoothConnect == Permission.Granted)
      {
        return true;
      }
      return false;
    }

    private Action<bool?> _bluetoothResultAction = null;
    /// <summary>
    /// Caches the current check. When permission is missing, the action is parked in
    /// _bluetoothResultAction and the local is cleared, so OnRequestPermissionsResult calls it once
    /// with the outcome, or with null. A second request made before the result replaces the parked
    /// action. When permission is present the action is called with true.
    /// </summary>
    public void RequestBlueToothPermission(Action<bool?> action)
    {
      bool hasBLEConnect = CheckBlueToothPermission();
      HasBluetoothPermission = hasBLEConnect;
      if (!hasBLEConnect)
      {
        Log.Warn("Requesting permission for Bluetooth Connect...");
        _bluetoothResultAction = action;
        action = null;
        RequestPermission("android.permission.BLUETOOTH_CONNECT", 4);
      }

      if (HasBluetoothPermission == true)
      {
        if (action != null) action(true);
      }
    }

    /// <summary>
    /// Below API 23 there are no runtime permissions, so location counts as granted. Otherwise a
    /// missing fine-location grant is requested with code 2, and the flag stays unchanged until the
    /// result arrives.
    /// </summary>
    public void RequestLocationServicesPermission()
    {
      int sdkInt = (int)Build.VERSION.SdkInt;
      if (sdkInt < (int)BuildVersionCodes.M)
      {
        HasPermissionToLocationServices = true;
        return;
      }

      var permissionAccessFineLocation = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, "android.permission.ACCESS_FINE_LOCATION");
      if (permissionAccessFineLocation != Permission.Granted)
      {
        Log.Warn("Requesting permission for Fine Location services...");
        RequestPermission("android.permission.ACCESS_FINE_LOCATION", 2);
      }
      else
      {
        HasPermissionToLocationServices = true;
      }
    }

    /// <summary>
    /// Caches both grants. A missing location grant is requested first, after the privacy notice,
    /// and its result handler then requests storage. When location is already granted, storage is
    /// checked directly. Below API 23, storage write counts as granted without a request.
    /// </summary>
    private void _EnsureLocationAndWritePermissions()
    {
      try
      {
        int sdkInt = (int)Build.VERSION.SdkInt;
        if (sdkInt < (int)BuildVersionCodes.M) // 23
        {
          s_HasPermissionToStorageWrite = true;
          return;
        }

        Permission permissionAccessFineLocation = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, "android.permission.ACCESS_FINE_LOCATION");
        Permission permissionWriteExternalStorage = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, "android.permission.WRITE_EXTERNAL_STORAGE");
        bool hasLoc = permissionAccessFineLocation == Permission.Granted;
        bool hasStorageWrite = permissionWriteExternalStorage == Permission.Granted;

        HasPermissionToLocationServices = hasLoc;
        s_HasPermissionToStorageWrite = hasStorageWrite;

        if (hasLoc && hasStorageWrite)
        {
          return;
        }

        if (!hasLoc)
        {
          Log.Warn("Requesting permission to Location Access...");
          RunActionAfterPrivacyNotice(() => RequestPermission("android.permission.ACCESS_FINE_LOCATION", 2));
        }
        else
        {
          _EnsureStoragePermission();
        }
      }
      catch (Exception ex)
      {
        Log.Error("Droid.MainActivity.EnsurePermissions() - failed: {0}", ex);
      }
    }

    /// <summary>
    /// Waits on its own thread, checking every 100 ms up to 3000 times (about five minutes), for
    /// the privacy notice to be viewed, then runs the action whether or not it was.
    /// </summary>
    private static void RunActionAfterPrivacyNotice(Action action)
    {
      System.Threading.Thread myThread = new System.Threading.Thread(() =>
      {
        int maxWait = 3000;
        while (maxWait > 0 && !HasUserViewedPrivacyNotice)
        {
          maxWait--;
          Utilities.ThreadSleep(100);
        }

        action.Invoke();
      });

      myThread.Start();
    }

    /// <summary>
    /// Requests the grant from a new thread when it is missing; the result arrives through
    /// OnRequestPermissionsResult with code 3.
    /// </summary>
    private void _EnsureStoragePermission()
    {
      if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, "android.permission.WRITE_EXTERNAL_STORAGE") != Permission.Granted)
      {
        Log.Warn("Requesting permission to Write External Storage...");
        System.Threading.Thread myThread = new System.Threading.Thread(() => RequestPermission("android.permission.WRITE_EXTERNAL_STORAGE", 3));
        myThread.Start();
      }
    }

    private int _ticksWhenPermissionRequested = 0;
    /// <summary>
    /// Records the tick count so the result handler can log how long the answer took.
    /// </summary>
    public void RequestPermission(string permission, int code)
    {
      _ticksWhenPermissionRequested = Environment.TickCount;
      ActivityCompat.RequestPermissions(this, new string[] { permission }, code);
    }

    /// <summary>
    /// Forwards the result to Xamarin.Essentials and the base class first. Only the first
    /// permission in the result is read; empty arrays, which Android sends when the request is
    /// interrupted, give null. Code 2 stores the location answer and then always goes on to request
    /// storage, but a null answer stops that chain. Code 3 stores the storage answer. Code 4 stores
    /// the Bluetooth answer and hands it, even when null, to the parked action once.
    /// </summary>
    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
    {
      try
      {
        // The difference stays correct across the Int32 wrap of TickCount because int subtraction
        // wraps as well.
        int msec = Environment.TickCount - _ticksWhenPermissionRequested;
        Log.Warn($"Permission Requested: {msec} msec, {requestCode}, {grantResults.Length}");

        Log.Warn("enabling permission step 1 {0}", requestCode);
        Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        Log.Warn("enabling permission step 2 {0}", requestCode);
        base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        bool? result;
        if (permissions.Length == 0 || grantResults.Length == 0)
        {
          Log.ErrorLimited("OnRequestPermissionResult() - unable to ask for permission at this time");
          result = null;
        }
        else
        {
          string permissionResult = permissions[0];
          result = grantResults[0] == Permission.Granted;
        }

        if (requestCode == 2)
        {
          if (result != null)
          {
            HasPermissionToLocationServices = result;
            if (result.Value)
              Log.Info("Location Services permission has now been granted.");
            else
              Log.Info("Location Services permission was Denied.");
            _EnsureStoragePermission();
          }
        }
        else if (requestCode == 3)
        {
          if (result != null)
          {
            s_HasPermissionToStorageWrite = result;
            if (result.Value)
              Log.Info("Storage Write permission has now been granted.");
            else
              Log.Warn("Storage Write permission was Denied.");
          }
        }
        else if (requestCode == 4)
        {
          // BT connect
          if (result != null)
          {
            HasBluetoothPermission = result;
            if (result.Value)
              Log.Info("BluetoothConnect permission has now been granted.");
            else
              Log.Warn("BluetoothConnect permission was Denied.");
          }

          if (_bluetoothResultAction != null)
          {
            Action<bool?> action = _bluetoothResultAction;
            _bluetoothResultAction = null;
            action(result);
          }
        }
      }
      catch (Exception ex)
      {
        Log.ErrorLimited("OnRequestPermissionResult() - exception: {0}", ex);
      }
    }
  }
}
