/*
 * Hosts the map's GL image view and drives map rendering from a timer. Setting IsRendering to true
 * creates and enables that timer, and each tick calls the controller's RenderAviationMap unless a
 * previous tick is still running or rendering is disabled. The constructor stores itself as the
 * static Instance, which ExecuteOnNextRefresh needs before it will queue a one-shot action for
 * ProcessInputEvents to run. The refresh methods only mark the view for redisplay, and pinch
 * updates are passed on to the controller as a start or an update.
 */
#region Using Directives

using System;
using System.Threading;
using System.Drawing;

using SkiaSharp;
using lorriRo.Forms;
using static lorriRo.Forms._iForm;

#endregion

namespace lorriRo.Controls
{
	public class AviationMapControl : PictureBox_Droid
	{
		#region Properties
		private bool _inDrawMapTimer;
		public ITimer _DrawMapTimer;
		internal static int _RenderCount;
		private static Action _OnNextRefresh;
		public AviationMap Controller;
		public static AviationMapControl Instance { get; set; }
		#endregion

		public override string ToString()
		{
			return string.Format("[AviationMapControl: IsRendering={0}]", IsRendering);
		}

		#region Misc Utility Functions
		public void SetDirty(string reason)
		{
			_imgView?.SetNeedsDisplay();
		}

		public static bool IsNextRefreshQueued { get { return _OnNextRefresh != null; } }

		/// <summary>
		/// Holds only one action, so a later call replaces an earlier one that has not yet run; it
		/// does nothing until a control has been constructed.
		/// </summary>
		public static void ExecuteOnNextRefresh(Action action)
		{
			if (Instance == null)
				return;

			lock (Instance)
			{
				_OnNextRefresh = action;
			}
		}

		public static void ProcessInputEvents()
		{
			if (_OnNextRefresh != null)
			{
				// The field is cleared before the action runs, so the action runs once and any
				// action it queues waits for the next call.
				var action = _OnNextRefresh;
				_OnNextRefresh = null;
				action();
			}
		}
		#endregion

		public void Configure()
		{
			this.Top = 0;
			this.Left = 0;
			this.Name = "AviationMap";
			SendToBack();
		}

		public AviationMapControl(IForm parent, AviationMap controller)
		{
			// The most recently constructed control becomes the static Instance.
			Instance = this;
			this.Controller = controller;
			InitializeComponent();

			_inDrawMapTimer = false;

			//create graphics for the display
			_SetImgView(new UIImageViewGL("AvMap", MainActivity._imgView));
		}

		public void ReplaceImageView(SkiaSharp.Views.Android.SKGLSurfaceView newImgView)
		{
			_SetImgView(new UIImageViewGL("ReplaceMainImg", MainActivity._imgView));
		}
		/// <summary>
		/// If disposing the old view throws, the exception is logged and the field keeps the old
		/// view.
		/// </summary>
		private void _SetImgView(UIImageViewGL imgView)
		{
			try
			{
				_imgView?.Dispose();

				_imgView = imgView;
			}
			catch (Exception ex)
			{
				Log.Error("AviationMapControl.ReplaceImageView() - exception: {0}", ex);
			}
		}

		public bool IsRendering
		{
			// True only when the timer exists and is enabled and application time is past the
			// earliest allowed render time.
			get { return _DrawMapTimer?.Enabled == true && (Time.ApplicationTime.Milliseconds > AviationMap.EarliestTimeForNextRender.Milliseconds); }
			set
			{
				// Called off the UI thread, the setter re-runs itself through Invoke and returns.
				if (InvokeRequired)
				{
					Invoke("AvMapCtrl.IsRendering.Set", new Action(() => IsRendering = value));
					return;
				}
				Log.Info("AviationMapCtrl-RenderingToggled: {0} => {1}", IsRendering, value);
				if (value == true)
				{
					if (_DrawMapTimer == null)
						_DrawMapTimer = UI.Instance.CreateTimer("DrawAviationMap", PerfIntervals.DrawMapTimer, DrawMapTimer_Tick);
					// Only a disabled-to-enabled change sets the earliest render time, passing
					// 120, so an already running timer is not delayed.
					if (_DrawMapTimer.Enabled == false)
					{
						AviationMap.SetEarliestTimeForNextRender("AviationMapCtrl-RenderingEnabled", 120);
					}
					_DrawMapTimer.Enabled = true;
				}
				else if (_DrawMapTimer != null)
					_DrawMapTimer.Enabled = false;
			}
		}

		private void DrawMapTimer_Tick(object sender, EventArgs e)
		{
			Controller._drawMapControlTimerTicks++;
			// Guards against overlapping ticks; a tick that arrives while a render is still
			// running only increments the tick counter.
			if (_inDrawMapTimer == false)
			{
				try
				{
					_inDrawMapTimer = true;

					// Returning here still runs the outer finally, which clears the reentrancy
					// flag.
					if (CurrentState.App.IsMapRenderingDisabled == true)
						return;

					try
					{
						// The in-progress flag is cleared in finally even when rendering throws;
						// the exception is logged, so the timer keeps ticking.
						Controller._isRenderAviationMapInProgress = true;
						Controller.RenderAviationMap();
					}
					catch (Exception ex)
					{
						Log.Exceptions.Log("DrawMapTimer_Tick", ex);
					}
					finally
					{
						Controller._isRenderAviationMapInProgress = false;
					}
				}
				catch (Exception ex)
				{
					Log.Error("DrawMapTimer_Tick() - exception: {0}", ex);
				}
				finally
				{
					try
					{
					}
					finally
					{
						_inDrawMapTimer = false;
					}
				}
			}
		}

		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.Name = "AviationMapControl";
			this.Size = new System.Drawing.Size(Constants.Width, Constants.Height);
		}

		#region Map Render Methods -- mostly deprecated
		public void RefreshPresentation(string reason)
		{
			SetDirty(reason);
		}

		public void RefreshScreen(string reason)
		{
			SetDirty(reason);
		}

		PinchEventArgs _lastPinchEventArgs;
		bool _isPinchInProgress;
		public void NotifyUpdatePinch(System.Drawing.PointF ctrPos, double scale)
		{
			// The scale is squared before it is sent on, for example 1.5 becomes 2.25.
			PinchEventArgs args = new PinchEventArgs(ctrPos, (float)Math.Pow(scale, 2));
			_lastPinchEventArgs = args;
			// The first notification starts a pinch, cancelling any mouse-down first; later
			// notifications are sent as updates.
			if (!_isPinchInProgress)
			{
				_isPinchInProgress = true;
				CurrentState.App.IsPinchInProgress = true;
				Controller.CancelMouseDown("PinchStarted");
				Controller.OnPinchStarted(args);
			}
			else
				Controller.OnPinchUpdated(args);
		}
		#endregion	
	}
}
