// Part of the Android host stand-in (namespace AndroidHost): what Android's ActivityThread does for
// the app: creates the activity and runs its lifecycle on the main thread, shows its window, and
// later pauses, resumes, re-delivers intents and stops it.
using Android.App;
using Android.Content;

namespace AndroidHost
{
	public static class HostApp
	{
		public static Activity Activity { get; private set; }

		/// <summary>Creates the activity on the main thread and runs OnCreate, OnStart and OnResume.</summary>
		public static T Start<T>(Intent intent = null) where T : Activity, new() => (T)Start(typeof(T), intent);

		/// <summary>The same, for an activity class named at run time (as the manifest names it).</summary>
		public static Activity Start(Type activityType, Intent intent = null)
		{
			// As on a device, the app's home (and so its LocalApplicationData folder) is inside its
			// private files folder.
			string localData = Path.Combine(HostConfig.FilesDir, ".local", "share");
			Directory.CreateDirectory(localData);
			Environment.SetEnvironmentVariable("HOME", HostConfig.FilesDir);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", localData);
			UiLooper.Start();
			Activity activity = null;
			UiLooper.Send(() =>
			{
				activity = (Activity)System.Activator.CreateInstance(activityType);
				if (intent != null)
					activity.Intent = intent;
				Activity = activity;
				activity.OnCreate(null);
				activity.OnStart();
				activity.OnResume();
				Screen.Show(activity.Window);
			});
			return activity;
		}

		/// <summary>The app goes to the background (another app comes in front).</summary>
		public static void Pause()
		{
			UiLooper.Send(() =>
			{
				Activity.OnPause();
				Activity.OnStop();
				Screen.Hide(Activity.Window);
			});
		}

		/// <summary>The app comes back to the front.</summary>
		public static void Resume()
		{
			UiLooper.Send(() =>
			{
				Activity.OnRestart();
				Activity.OnStart();
				Activity.OnResume();
				Screen.Show(Activity.Window);
			});
		}

		/// <summary>Another app sends an intent to the running activity (launch mode singleTask).</summary>
		public static void NewIntent(Intent intent)
		{
			UiLooper.Send(() =>
			{
				Activity.Intent = intent;
				Activity.OnNewIntent(intent);
			});
		}

		/// <summary>The activity is finished: OnPause, OnStop, OnDestroy.</summary>
		public static void Stop()
		{
			if (Activity == null)
				return;
			UiLooper.Send(() =>
			{
				Activity.OnPause();
				Activity.OnStop();
				Activity.OnDestroy();
				Screen.Remove(Activity.Window);
			});
		}

		/// <summary>The process ends: as Android destroys the window's surfaces first, the GL views' render threads end.</summary>
		public static void EndRenderThreads() => Android.Opengl.GLSurfaceView.EndRenderThreads(3000);

		/// <summary>A finger goes down at (x, y), moves in steps to (x2, y2) and lifts (screen pixels).</summary>
		public static void Drag(float x, float y, float x2, float y2, int steps = 8, int stepMs = 16)
		{
			Screen.Touch(Android.Views.MotionEventActions.Down, new[] { x }, new[] { y });
			for (int i = 1; i <= steps; i++)
			{
				Thread.Sleep(stepMs);
				float t = (float)i / steps;
				Screen.Touch(Android.Views.MotionEventActions.Move, new[] { x + (x2 - x) * t }, new[] { y + (y2 - y) * t });
			}
			Screen.Touch(Android.Views.MotionEventActions.Up, new[] { x2 }, new[] { y2 });
		}

		/// <summary>A long press: a finger held still at (x, y) for ms milliseconds.</summary>
		public static void Hold(float x, float y, int ms)
		{
			Screen.Touch(Android.Views.MotionEventActions.Down, new[] { x }, new[] { y });
			Thread.Sleep(ms);
			Screen.Touch(Android.Views.MotionEventActions.Up, new[] { x }, new[] { y });
		}

		/// <summary>Two fingers: the first goes down at (x1, y1), the second at (x2, y2); both move to
		/// (x1b, y1b) and (x2b, y2b) in steps over ms milliseconds (a finger held still trembles by a
		/// pixel, as a real one does); then the second lifts, then the first.</summary>
		public static void TwoFingers(float x1, float y1, float x2, float y2, float x1b, float y1b, float x2b, float y2b, int ms)
		{
			Screen.Touch(Android.Views.MotionEventActions.Down, new[] { x1 }, new[] { y1 });
			Thread.Sleep(16);
			Screen.Touch(Android.Views.MotionEventActions.Pointer2Down, new[] { x1, x2 }, new[] { y1, y2 });
			int steps = Math.Max(1, ms / 50);
			for (int i = 1; i <= steps; i++)
			{
				Thread.Sleep(ms / steps);
				float t = (float)i / steps, d = i % 2;
				Screen.Touch(Android.Views.MotionEventActions.Move,
					new[] { x1 + (x1b - x1) * t + d, x2 + (x2b - x2) * t - d }, new[] { y1 + (y1b - y1) * t, y2 + (y2b - y2) * t });
			}
			Screen.Touch(Android.Views.MotionEventActions.Pointer2Up, new[] { x1b, x2b }, new[] { y1b, y2b });
			Thread.Sleep(16);
			Screen.Touch(Android.Views.MotionEventActions.Up, new[] { x1b }, new[] { y1b });
		}

		/// <summary>A tap: down and up at one point, 80 ms apart.</summary>
		public static void Tap(float x, float y)
		{
			Screen.Touch(Android.Views.MotionEventActions.Down, new[] { x }, new[] { y });
			Thread.Sleep(80);
			Screen.Touch(Android.Views.MotionEventActions.Up, new[] { x }, new[] { y });
		}
	}
}
