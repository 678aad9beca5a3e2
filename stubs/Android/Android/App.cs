// Stand-in for Android.App of Mono.Android: activity and dialog windows, with only the members the
// program calls. The lifecycle is driven by AndroidHost.HostApp on the main thread (AndroidHost.UiLooper);
// windows are stacked, drawn and given touches and keys by AndroidHost.Screen.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public string Icon { get; set; }
		public bool MainLauncher { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	/// <summary>The application object.</summary>
	public class Application : ContextWrapper
	{
		static readonly Application s_context = new Application();

		public static Context Context => s_context;
	}

	public class Activity : ContextWrapper, IWindowCallback
	{
		readonly WindowManagerImpl _windowManager = new WindowManagerImpl();
		ScreenOrientation _requestedOrientation = ScreenOrientation.Unspecified;

		public Activity()
		{
			Window = new Window(this, this, false);
		}

		public Window Window { get; }
		public IWindowManager WindowManager => _windowManager;
		public Intent Intent { get; set; } = new Intent(Intent.ActionMain);
		public bool IsFinishing { get; private set; }

		/// <summary>
		/// Here the setter only stores the value. On Android, setting it asks the system to rotate
		/// the activity's screen.
		/// </summary>
		public virtual ScreenOrientation RequestedOrientation
		{
			get => _requestedOrientation;
			set => _requestedOrientation = value;
		}

		protected internal virtual void OnCreate(Bundle savedInstanceState) { }
		protected internal virtual void OnStart() { }
		protected internal virtual void OnRestart() { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPause() { }
		protected internal virtual void OnStop() { }
		protected internal virtual void OnDestroy() { }
		protected internal virtual void OnNewIntent(Intent intent) { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

		public virtual bool OnTouchEvent(MotionEvent e) => false;

		/// <summary>
		/// Here Back calls OnBackPressed on key down. Android's Activity, for apps targeting
		/// current APIs, only starts tracking the key on down and calls OnBackPressed on the
		/// matching key up.
		/// </summary>
		public virtual bool OnKeyDown([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				OnBackPressed();
				return true;
			}
			return false;
		}

		public virtual bool OnKeyUp([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e) => false;

		/// <summary>Default: the activity finishes.</summary>
		public virtual void OnBackPressed() => Finish();

		public virtual void Finish()
		{
			IsFinishing = true;
			AndroidHost.Screen.Remove(Window);
		}

		public bool RequestWindowFeature(WindowFeatures featureId)
		{
			if (Window.ContentSet)
				throw new Android.Util.AndroidRuntimeException("requestFeature() must be called before adding content");
			Window.HasFeatureNoTitle |= featureId == WindowFeatures.NoTitle;
			return true;
		}

		public virtual void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

		public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

		/// <summary>Runs at once on the main thread; from another thread it is queued there.</summary>
		public void RunOnUiThread(Action action)
		{
			if (AndroidHost.UiLooper.IsUiThread)
				action();
			else
				AndroidHost.UiLooper.Post(action);
		}

		bool IWindowCallback.DispatchTouchEvent(MotionEvent e) => OnTouchEvent(e);

		bool IWindowCallback.DispatchKeyEvent(KeyEvent e)
		{
			return e.Action == KeyEventActions.Down ? OnKeyDown(e.KeyCode, e) : OnKeyUp(e.KeyCode, e);
		}
	}

	public class Dialog : Java.Lang.Object, IWindowCallback
	{
		bool _cancelable = true;
		bool _canceledOnTouchOutside;
		bool _started;

		public Dialog(Context context)
		{
			Context = context;
			Window = new Window(context, this, true);
		}

		public Context Context { get; }
		public Window Window { get; }
		public bool IsShowing => AndroidHost.Screen.IsShown(Window);

		public virtual void Show()
		{
			if (!_started)
			{
				_started = true;
				OnStart();
			}
			AndroidHost.Screen.Show(Window);
		}

		public virtual void Hide() => AndroidHost.Screen.Hide(Window);

		public virtual void Dismiss()
		{
			AndroidHost.Screen.Remove(Window);
			if (_started)
			{
				_started = false;
				OnStop();
			}
		}

		public virtual void Cancel() => Dismiss();

		protected internal virtual void OnStart() { }
		protected internal virtual void OnStop() { }

		public virtual void OnBackPressed()
		{
			if (_cancelable)
				Cancel();
		}

		/// <summary>
		/// The same applies as for Activity: Back acts on key down here, whereas Android's Dialog
		/// tracks it on down and calls OnBackPressed on key up.
		/// </summary>
		public virtual bool OnKeyDown([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				OnBackPressed();
				return true;
			}
			return false;
		}

		public virtual bool OnKeyUp([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e) => false;

		/// <summary>Default: a touch outside the window cancels it when asked to.</summary>
		public virtual bool OnTouchEvent(MotionEvent e)
		{
			if (_cancelable && _canceledOnTouchOutside && e.ActionMasked == MotionEventActions.Down)
			{
				var f = Window.Frame;
				if (!f.Contains((int)e.RawX, (int)e.RawY))
				{
					Cancel();
					return true;
				}
			}
			return false;
		}

		public virtual void SetCanceledOnTouchOutside(bool cancel)
		{
			if (cancel)
				_cancelable = true;
			_canceledOnTouchOutside = cancel;
		}

		public void SetCancelable(bool flag) => _cancelable = flag;

		public bool RequestWindowFeature(int featureId)
		{
			if (Window.ContentSet)
				throw new Android.Util.AndroidRuntimeException("requestFeature() must be called before adding content");
			Window.HasFeatureNoTitle |= featureId == (int)WindowFeatures.NoTitle;
			return true;
		}

		public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

		public void AddContentView(View view, ViewGroup.LayoutParams @params)
		{
			Window.Content.AddView(view, @params);
			Window.ContentSet = true;
		}

		public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

		bool IWindowCallback.DispatchTouchEvent(MotionEvent e) => OnTouchEvent(e);

		bool IWindowCallback.DispatchKeyEvent(KeyEvent e)
		{
			return e.Action == KeyEventActions.Down ? OnKeyDown(e.KeyCode, e) : OnKeyUp(e.KeyCode, e);
		}
	}

	public class AlertDialog : Dialog
	{
		protected AlertDialog(Context context) : base(context) { }

		internal string Message { get; private set; }

		public void SetMessage(string message)
		{
			Message = message;
			AndroidHost.Screen.ScheduleFrame();
		}
	}

	/// <summary>A small window with a message; the host draws the message on a grey box.</summary>
	public class ProgressDialog : AlertDialog
	{
		/// <summary>
		/// This stub gives the window a fixed size (two thirds of the screen width by 120) and a
		/// grey background, with no progress spinner. Android's ProgressDialog sizes itself to its
		/// content and shows a spinner.
		/// </summary>
		public ProgressDialog(Context context) : base(context)
		{
			Window.SetLayout(AndroidHost.HostConfig.ScreenWidth * 2 / 3, 120);
			Window.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Rgb(48, 48, 48)));
		}
	}
}
