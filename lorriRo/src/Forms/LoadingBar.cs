/*
 * Blocks the calling thread while streamed content loads, and on the main thread shows a small
 * "Loading..." popup if a load lasts longer than its delay. Loaders record each load with
 * OnLoadingStarted, which returns an ID, and must pass that ID to OnLoadingCompleted.
 * WaitForLoadCompleted polls a check function and may open the popup through _CheckIfNeedToShow.
 * While shown, the popup animates dots and drops the oldest request after 7 seconds. The pending
 * list, the active instance and the warning times are static and shared by all callers, guarded by
 * one lock.
 */
using lorriRo.Controls;
using System;


namespace lorriRo.Forms
{
	//========================================================
	//	LoadingBar
	//========================================================
	//
	class LoadingBar : iForm
	{
		iLabel _loadingLabel;

		//------------------------------------------------------------
		//	Static functions for displaying a popup message indicating
		//	to the user why the application is not responding to input.
		//

		static string s_CurrentPath;
		static string s_CurrentTypeName;

		struct Entry
		{	public int ID;
			public Time TimeToShow;
			public StreamingManager.DownloadRequest Request;
		}
		/// <summary>
		/// Pending loads in start order; index 0 is the oldest and drives both the show delay and
		/// the 7-second timeout.
		/// </summary>
		static System.Collections.Generic.List<Entry> LoadingItems = new System.Collections.Generic.List<Entry>();
		static object LockObject = new object();

		//------------------------------------------------------------
		//	LoadingBar.IsActive
		//
		public static LoadingBar ActiveInstance { get; private set; }

		//------------------------------------------------------------
		//	LoadingBar.WaitForLoadCompleted()
		//
		static int s_NextID = 0;
		/// <summary>
		/// Incremented on every OnLoadingStarted, so a waiter can tell whether a new load has begun
		/// since it read the value.
		/// </summary>
		public static int LoadingID = 0;
		/// <summary>
		/// Returns true when checkMethod succeeds or the wait loop ends. Returns false with no
		/// internet, once flight is past engine start, or on timeout. Each cycle sleeps 40 ms, so
		/// secTimeout 5 allows 100 cycles before false is returned.
		/// </summary>
		public static bool WaitForLoadCompleted(string typeName, string path, Func<bool> checkMethod, int secTimeout, int prevLoadingID)
		{
			//	Since the system is basically locked-up until the last possible frame we can check
			//	for internet connection, validate that here.
			//
			if (StreamingManager.Instance.IsInternetConnected == false)
			{
				// The no-internet banner is shown only for paths containing this fragment, and at
				// most once every 40 seconds.
				if(path.Contains("ealviews/") && Time.ApplicationTime > s_TimeToWarnOfNoInternet)
				{
					s_TimeToWarnOfNoInternet = Time.ApplicationTime + Time.FromSeconds(40);
					CurrentState.App.Banner.SetStreamingMessage("No Internet");
					CurrentState.App.MessageControl.AddMessage(3, "No Internet.  Cannot stream Realview...");
				}
				return false;
			}

			//	Cannot call Platform.DoEvents() while we are currently rendering!
			//
			if (FlightPhaseManager.Instance.CurrentPhase > FlightPhase.StartingEngines)
			{
				return false;
			}

			s_CurrentTypeName = typeName;
			s_CurrentPath = path;
			int cycles = secTimeout * 20;
			do
			{
				if (checkMethod())
				{
					return true;
				}


				//	Wait a short while before checking again.
				//
				Utilities.ThreadSleep(40);
				cycles--;
				if(cycles < 0)
				{
					// The timeout warning appears at most once every 15 seconds and only on the
					// main thread; the other timeout paths skip it.
					if (Time.ApplicationTime > s_NextTimeToWarnAboutConnection)
					{
						s_NextTimeToWarnAboutConnection = Time.ApplicationTime + Time.FromSeconds(15);
						if (CurrentState.IsMainThread)
						{
							CurrentState.App.MessageControl.AddMessage(3, "Check Internet Connection...", 1);
							Log.Warn("WaitForLoadCompleted() - timed out: {0}", path);
						}
					}
					return false;
				}

				if (CurrentState.IsMainThread)
				{
					_CheckIfNeedToShow(typeName);
				}
			} while (LoadingItems.Count > 0 || LoadingID == prevLoadingID);

			return true;
		}

		//------------------------------------------------------------
		//	LoadingBar.CloseActiveInstance()
		//
		public static void CloseActiveInstance()
		{
			var instance = ActiveInstance;
			if (instance != null)
				instance.Close();
		}

		//------------------------------------------------------------
		//	_CheckIfNeedToShow()
		//
		//	Returns TRUE if the message was actually shown.
		//
		private static bool _CheckIfNeedToShow(string typeName)
		{
			lock (LockObject)
			{
				if (LoadingItems.Count == 0 || ActiveInstance != null)
					return false;

				// Shows only when the oldest pending load is within 200 ms of its show time or
				// past it.
				if ((LoadingItems[0].TimeToShow.Milliseconds - Time.ApplicationTime.Milliseconds) > 200)
					return false;

				//	Don't show once the flight has progressed beyond starting the engines.
				//
				if (FlightPhaseManager.Instance.CurrentPhase > FlightPhase.StartingEngines)
				{
					return false;
				}
			}

			// Showing a form while a GL frame is rendering is refused and logged as a coding
			// error.
			if (SKGLRenderer.IsGLThreadAndRenderingNow)
			{
				Log.CodingError("LoadingBar() - being shown from GL Thread interrupt!: {0}", typeName);
				return false;
			}

			var msg = new LoadingBar();
			ActiveInstance = msg;

			var pt = AviationMap.Instance.LastMouseDownPosition;
			pt.X -= msg.Width / 2;
			pt.Y -= msg.Height / 2;
			msg.SetFrame(pt.X, pt.Y, msg.Width, msg.Height);

			UI.InvokeFromUI("ShowLoadingBar", () => msg.Show());

			try
			{
				SKGLRenderer.PauseRendering();
				Utilities.ThreadSleep(40);
				// Pauses rendering and pumps events for up to 70 cycles of 40 ms (about 2.8 s)
				// while the popup is visible and loads remain; rendering resumes even on failure.
				for (int maxCycles = 70; msg.Visible && LoadingItems.Count > 0 && maxCycles > 0; --maxCycles)
				{
					Utilities.ThreadSleep(40);
					Platform.Instance.DoEvents("LoadingBar");
				}
			}
			finally
			{
				SKGLRenderer.ResumeRendering();
			}

			// OnLoadingStarted uses this: loads starting within 1 second of a popup show theirs
			// with no delay.
			s_TimeLastHidden = Time.ApplicationTime;

			return true;
		}

		//------------------------------------------------------------
		//	LoadingBar.OnLoadingStarted()
		//
		//	Returns an ID value that will be subsequently passed in to the OnLoadingCompleted() function.
		//	Should be called within a try-catch block because of the possibility of failures.
		//
		public static int OnLoadingStarted(int msecDelay, StreamingManager.DownloadRequest req)
		{
			if ((Time.ApplicationTime.Milliseconds - s_TimeLastHidden.Milliseconds) < 1000)
				msecDelay = 0;

			// IDs are never reused, so OnLoadingCompleted removes only this request's entry.
			int id = s_NextID++;
			Time time = Time.ApplicationTime + Time.FromMilliseconds(msecDelay);

			lock (LockObject)
			{
				LoadingItems.Add(new Entry() { ID = id, TimeToShow = time, Request = req });

				LoadingID++;
			}

			return id;
		}
		static Time s_TimeToWarnOfNoInternet;
		static Time s_NextTimeToWarnAboutConnection;
		static Time s_TimeLastHidden;


		
		//------------------------------------------------------------
		//	LoadingBar.OnLoadingCompleted()
		//
		//	Must be called within a try-catch block to guarantee that this function is called.
		//
		public static void OnLoadingCompleted(int id)
		{
			// Negative IDs are ignored; an unknown ID, or one already removed by the timeout,
			// changes nothing.
			if (id >= 0)
			{
				lock (LockObject)
				{
					for (int i = LoadingItems.Count - 1; i >= 0; --i)
					{
						if (LoadingItems[i].ID == id)
						{
							LoadingItems.RemoveAt(i);
						}
					}
				}
			}
		}

		//----------------------------------------------------------------------
		//
		//	Class methods.
		//

		public LoadingBar()
			: base(false)
		{
			_OnConstruct();
		}

		//*************************************************************************
		//	_OnConstruct()
		//
		protected void _OnConstruct()
		{
			ConfigureMoveableDialog(100, 100, 300, 70, null, true);
			_loadingLabel = AddControl(new iLabel("Loading.....", new System.Drawing.Rectangle(10, 5, 280, 60), IContentAlignment.MiddleLeft, iFonts.Tahoma16Bold, null, iColors.UI.TextBoxFontColor));
			_SetText();

			base._OnConstruct(new object[0]);
		}
		private void _SetText()
		{
			// _TickCount runs 1, 0, 5, 4 ... 0, so the label shows 4, 5, then 0 to 5 dots as it
			// counts down.
			_loadingLabel.Text = "Loading " + s_CurrentTypeName + ".....".Substring(_TickCount) + "\n(" + s_CurrentPath + ")";
		}

		protected override void _OnClosing()
		{
			base._OnClosing();
		}

		/// <summary>
		/// Clears the static reference only if it still points here, so a newer popup is not
		/// dropped.
		/// </summary>
		protected override void _OnClosed()
		{
			lock (LockObject)
			{
				if (ActiveInstance == this)
				{
					ActiveInstance = null;
				}
			}
			
			base._OnClosed();
		}

		protected override void _OnShown()
		{
			base._OnShown();
			AddTimer(true, 40, _OnTick);

		}
		private int _firstID = -1;
		private Time _firstExpiration;
		private int _tickCount = 0;
		private int _TickCount = 1;
		/// <summary>
		/// The 40 ms timer closes the popup when it is no longer the active instance or nothing is
		/// pending. Only every 8th tick (about 320 ms) goes on to the timeout check and the dot
		/// animation.
		/// </summary>
		private void _OnTick(object sender, EventArgs args)
		{
			_tickCount++;
			try
			{
				lock (LockObject)
				{
					if (ActiveInstance != this)
					{
						Close();
						return;
					}

					if (LoadingItems.Count == 0 && ActiveInstance == this)
					{
						ActiveInstance.Close();
						return;
					}

					if ((_tickCount & 7) != 0)
						return;

					//	To be safe, add a timeout on any download for a specific realview, in case there are issues with
					//	one or some of it's individual ImageControls.
					//
					int firstID = LoadingItems[0].ID;
					// A new oldest entry starts a fresh 7-second window; the same entry still at
					// the head after that is removed and its callback run, so waiters stop
					// blocking on it.
					if (_firstID != firstID)
					{
						_firstID = firstID;
						_firstExpiration = Time.ApplicationTime + Time.FromSeconds(7);
					}
					else if (Time.ApplicationTime > _firstExpiration)
					{
						StreamingManager.DownloadRequest req = null;
						lock (LockObject)
						{
							if (LoadingItems.Count > 0)
							{
								req = LoadingItems[0].Request;
								LoadingItems.RemoveAt(0);
							}
						}

						if (req != null)
						{
							req.Callback.Invoke(req);
							// The message waits 1 second so the popup and the pending wait can
							// clear first.
							Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () => 
							{ 
								iMessageBox.ShowModal(null, "Streaming is very slow or frozen.  Please check to make sure you have a good internet connection.", "Check Internet Connection", iMessageBox.Buttons.OK);
							});
						}
						return;
					}
				}

				_TickCount--;
				if (_TickCount < 0)
					_TickCount = 5;
				_SetText();

				DrawnPanel.Draw("LoadingDots");
				this.Invalidate();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("LoadingBar.OnTick() - exception: {0}, {1}", LoadingItems.Count, ex);
			}
		}
	}
}
