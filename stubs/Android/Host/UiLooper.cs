// Part of the Android host stand-in (namespace AndroidHost, not an Android name): the app's main
// ("UI") thread, as Android's main Looper. Activity.RunOnUiThread, View.Post and MAUI's MainThread
// post to it; the host runs the lifecycle, touches, keys and frames on it.
using System.Collections.Concurrent;

namespace AndroidHost
{
	public static class UiLooper
	{
		static BlockingCollection<Action> s_queue;
		static Thread s_thread;

		/// <summary>Starts the main thread once.</summary>
		public static void Start()
		{
			lock (typeof(UiLooper))
			{
				if (s_thread != null)
					return;
				s_queue = new BlockingCollection<Action>();
				s_thread = new Thread(_Loop) { Name = "main", IsBackground = true };
				s_thread.Start();
			}
		}

		public static bool IsUiThread => Thread.CurrentThread == s_thread;

		/// <summary>Queues an action for the main thread.</summary>
		public static void Post(Action action)
		{
			Start();
			s_queue.Add(action);
		}

		/// <summary>Runs an action on the main thread after a delay.</summary>
		public static void PostDelayed(Action action, int milliseconds)
		{
			var t = new Timer(_ => Post(action));
			t.Change(milliseconds, Timeout.Infinite);
		}

		/// <summary>Runs an action on the main thread and waits for it (inline when already there).</summary>
		public static void Send(Action action)
		{
			if (IsUiThread)
			{
				action();
				return;
			}
			System.Runtime.ExceptionServices.ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { action(); }
					catch (Exception ex) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
					finally { done.Set(); }
				});
				done.Wait();
			}
			error?.Throw();
		}

		/// <summary>Waits until everything queued so far has run.</summary>
		public static void Drain() => Send(() => { });

		static void _Loop()
		{
			foreach (var action in s_queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					// On a device an uncaught exception on the main thread ends the app; here it is
					// reported and the loop goes on, so the run can be looked at.
					Console.Error.WriteLine("[host] uncaught exception on the main thread: " + ex);
				}
			}
		}
	}
}
