/*
 * Coordinates Skia GPU drawing on one GL thread. There are three renderer instances: two for map
 * layers and one for UI overlays. Each owns a Batch that collects drawing actions from other
 * threads and runs them when the GL thread calls ExecuteAllTasksNow. A phase state machine guarded
 * by LockPhase moves each renderer through preparing, ready, rendering and dirty states. Producers
 * call OnBeginPreparations, add tasks, then call OnPreparationsComplete, and Batch switches the
 * phase to Rendering and back while it executes. The nested Controller builds one frame per
 * RenderNextFrameNow call: it drains the static solo-task queue, refreshes map and UI images, and
 * scales the merged image onto the screen surface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using lorriRo.MapLayers;
using lorriRo.SKExtensions;
using SkiaSharp;
using Color = Android.Graphics.Color;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace lorriRo
{
	public class SKGLRenderer
	{
		#region Master Control -------------------------------------------------
		/// <summary>
		/// Subscribers receive false from PauseRendering and true from ResumeRendering; with no
		/// subscriber both calls do nothing.
		/// </summary>
		public static Action<bool> OnToggleRendering;

		public static void PauseRendering () {
			OnToggleRendering?.Invoke(false);
		}

		public static void ResumeRendering()
		{
			OnToggleRendering?.Invoke(true);
		}
        #endregion

		#region Tasks Before Next Render ---------------------------------------
		/// <summary>
		/// The outer lock guards which of the two lists is the active one, and each list is also
		/// locked on itself, so appending and draining never touch the same list at once.
		/// </summary>
		private static readonly object s_LockTasksBeforeNextRender = new object();
		/// <summary>
		/// Double-buffered queue: producers append here, and ExecuteSoloTasksNow swaps this list
		/// with s_TasksBeforeNextRender2 before draining it. Actions enqueued during a drain
		/// therefore land in the fresh list and run on the following frame.
		/// </summary>
		private static List<(string reason, System.Action action, System.Action callback)> s_TasksBeforeNextRender
			= new List<(string reason, System.Action action, System.Action callback)>();
		private static List<(string reason, System.Action action, System.Action callback)> s_TasksBeforeNextRender2
			= new List<(string reason, System.Action action, System.Action callback)>();

		/// <summary>
		/// Thread-safe. The action runs on the next ExecuteSoloTasksNow call, which the Controller
		/// makes at the start of every frame. A null action is accepted and skipped when drained.
		/// </summary>
		public static void ExecuteBeforeNextRender(string reason, System.Action action, System.Action callback = null)
		{
			lock (s_LockTasksBeforeNextRender)
			{
				lock (s_TasksBeforeNextRender)
				{
					s_TasksBeforeNextRender.Add((reason, action, callback));
				}
			}
		}

		/// <summary>
		/// The swap happens under the outer lock so new work goes to the empty list immediately.
		/// The drained list then runs in insertion order under its own lock. An action that
		/// enqueues more work does not block, because the active list is already the other one.
		/// </summary>
		public static void ExecuteSoloTasksNow()
		{
			lock (s_LockTasksBeforeNextRender)
			{
				var temp = s_TasksBeforeNextRender;
				s_TasksBeforeNextRender = s_TasksBeforeNextRender2;
				s_TasksBeforeNextRender2 = temp;
			}

			lock (s_TasksBeforeNextRender2)
			{
				foreach (var task in s_TasksBeforeNextRender2)
				{
					try
					{
						task.action?.Invoke();
					}
					catch (Exception ex)
					{
						// A throwing action is logged with its reason and the remaining actions
						// still run; the list is cleared only after all have been tried.
						Log.ErrorLimited("OnBeforeNextRender() - exception: {0}, {1}", task.reason, ex);
					}
				}
				s_TasksBeforeNextRender2.Clear();
			}
		}
		#endregion

        public readonly string Name;
		private readonly Batch _batch;
		private Time _lastPhaseLogTime;
		/// <summary>
		/// Guards Phase transitions and the check-then-act step in _AwaitCondition, so a phase test
		/// and the change that follows it are atomic relative to other holders.
		/// </summary>
		public readonly object LockPhase = new object();
		public List<string> PhaseLog = new List<string>();

		public const bool IS_DEBUG_TIMING = false;

		public static readonly object MapLayersLock = new object();
		public static readonly object UILock = new object();

		// ====================================================================
        // === Creation, Status, Information ==================================
        // ====================================================================

        private SKGLRenderer(string name) {
            Name = name;
            _batch = new Batch(name, this); 
        }

		public override string ToString () {
			return $"GLR[{Name}] = {Phase}";
		}      

        #region Create Controllers -------------------------------------------

        // Map layers -----------------------------
        public static SKGLRenderer MapLayers
		{
			get { return _CurrentMapLayers; }
		}
		public static SKGLRenderer MapLayersRendering
		{
			get { return _CurrentMapLayersRendering; }
		}

		private static readonly SKGLRenderer _MapLayers1 = new SKGLRenderer("Map1");
		private static readonly SKGLRenderer _MapLayers2 = new SKGLRenderer("Map2");
        private static SKGLRenderer _CurrentMapLayers = _MapLayers1;
        private static SKGLRenderer _CurrentMapLayersRendering = _MapLayers2;

        public static bool SwapMapLayers()
		{
			return true;
		}

		// UI overlays ----------------------------
		public static readonly SKGLRenderer UIOverlays = new SKGLRenderer("UI");

        #endregion

        #region Delegated Methods/Properties
		/// <summary>
		/// Counts only the pending queue, not the list the Batch is currently executing.
		/// </summary>
		public int CurrentTaskCount => _batch.CurrentTaskCount;       
		/// <summary>
		/// From any thread other than the GL thread, this marks the batch ready and blocks until it
		/// is idle and empty, for about 4 seconds at most. On the GL thread it logs and returns
		/// false at once, because waiting there would wait on itself.
		/// </summary>
		public bool AwaitAllTasksCompleted()
		{  
			return _batch.AwaitAllTasksCompleted();
		}

       public void SetTasksReady	(string reason)
		{
			_batch.SetTasksReady(reason);
		}

		public bool AreTasksReady => _batch.AreTasksReady;

		public string TasksReadyReason => _batch.TasksReadyReason;

        public bool ExecuteAllTasksNow()
		{
			return ExecuteAllTasksNow(null, null);   
		}

        public bool ExecuteAllTasksNow(SKSurface surface, Action<SKSurface> useResult)
		{
			return _batch.ExecuteAllTasksNow(surface, useResult);
		}

        #endregion
		#region Frame Logic
		/// <summary>
		/// Changed only through _SetPhase, by the On* methods, InvalidatePreparations and the
		/// Batch.
		/// </summary>
		public RenderPhase Phase { get; private set; }

		/// <summary>
		/// The numeric order matters: InvalidatePreparations uses Phase &gt;= Rendering to catch
		/// both Rendering and RenderingDirty.
		/// </summary>
		public enum RenderPhase
		{
			IdleDirty         = 0,
			Preparing         = 1,
			IdleReadyToRender = 2,
			Rendering         = 3,
			RenderingDirty    = 4,
		}       

		/// <summary>
		/// The Batch's count of successful executions, including executions that found no tasks.
		/// </summary>
		public int Frame => _batch.Frame;
		public int PrepFrame { get; private set; }
		/// <summary>
		/// Names the frame the prepared tasks will produce. If the Batch has completed 5
		/// executions, PrepFrame becomes 6, and repeated calls before the next execution keep
		/// giving 6.
		/// </summary>
		public int IncrementPrepFrame(string reason)	
		{
			PrepFrame = Frame + 1;
			return PrepFrame;
		}

		private void _SetPhase(string reason, string subReason, RenderPhase nextPhase)
		{
			Phase = nextPhase;
		}

        /// <summary>
        /// Both idle phases allow a new rendering to begin (OnBeginRendering) or a solo task to be
        /// queued.
        /// </summary>
        public bool IsIdle => Phase == RenderPhase.IdleDirty || Phase == RenderPhase.IdleReadyToRender;

		#endregion

		#region Thread Control -------------------------------------------------

        /// <summary>
        /// Static and shared by all three batches; it counts only executions that actually ran
        /// queued tasks.
        /// </summary>
        public static int GLRenderCount => Batch.GLRenderCount;
        public static GRContext GRContext => Bitmap.GRContext;

        public static bool IsGLThread => Batch.IsGLThread;

		public static Thread GLThread => Batch.GLThread;
		/// <summary>
		/// True only on the GL thread while Controller.RenderNextFrameNow is running, because
		/// IsRenderingNow is cleared in its finally block.
		/// </summary>
		public static bool IsGLThreadAndRenderingNow => Batch.IsGLThread && IsRenderingNow;

		/// <summary>
		/// Because of Conditional("DEBUG"), calls and their argument evaluation are removed from
		/// non-DEBUG builds. A failure is logged, not thrown.
		/// </summary>
		[Conditional("DEBUG")]
		public static void AssertGLThread(string reason)
		{
			if (!IsGLThreadAndRenderingNow)
			{
				Log.ErrorLimited("SKGLRendering - Failed AssertGLThread: {0}", reason);
			}
		}
        #endregion

        #region Task Prep Methods ----------------------------------------------
        /// <summary>
        /// The condition is always true, so the setup runs as soon as LockPhase is acquired,
        /// whatever the current phase. The setup picks the next PrepFrame, drops pending tasks,
        /// clears the ready flag and enters Preparing. renderFrame gets the new PrepFrame on
        /// success, or the current Frame otherwise.
        /// </summary>
        public bool OnBeginPreparations(string reason, out int renderFrame)
		{
			int rf  = -1;

			bool awaited = _AwaitCondition("OnBeginPreparations",
				()		=> true,
				()		=> { rf = IncrementPrepFrame("BeginPrep");
							 _batch.Clear();
							 _batch.ClearTasksReady("BeginPreps");
							 _SetPhase("PrepsBegin", reason, RenderPhase.Preparing); },
				400);

			if (awaited)
			{
				renderFrame = rf;
				return true;
			}
			Log.CodingError("OnBeginPreparations() - expecting Idle state: {0}, {1}", Name, Phase);
			renderFrame = Frame;
			return false;			
		}

		/// <summary>
		/// Returns to IdleDirty even when the phase was not Preparing, logging a coding error in
		/// that case.
		/// </summary>
		public void OnPreparationsFailed(string reason)
		{
			lock (LockPhase)
			{
				if (Phase != RenderPhase.Preparing)
					Log.CodingError("AbortPrep - when not preparing: {0}, {1}", Name, Phase);
				_SetPhase("PrepsFailed", reason, RenderPhase.IdleDirty);
			}
		}
		
		/// <summary>
		/// Stores onRenderComplete for the Batch to run once after its next execution; a null
		/// replaces any earlier callback. Preparing moves to IdleReadyToRender, and an existing
		/// IdleReadyToRender is accepted silently. Any other phase is logged and left unchanged.
		/// The return value is false if an invalidation moved the phase to IdleDirty first.
		/// </summary>
		public bool OnPreparationsComplete(string reason, out int glPrepFrame, Action onRenderComplete = null)
		{
			lock (LockPhase)
			{
				_batch.OnRenderingCompleted = onRenderComplete;
				if (Phase == RenderPhase.Preparing)
				{
					_SetPhase("PrepsDone", reason, RenderPhase.IdleReadyToRender);
				}
				else if (Phase != RenderPhase.IdleReadyToRender)
					Log.CodingError("OnPreparationsComplete() - expected Preparing phase: {0}, {1}", Name, Phase);

				glPrepFrame = PrepFrame;
				return Phase == RenderPhase.IdleReadyToRender;
			}
		}

		#endregion

		#region Rendering Methods ----------------------------------------------

		/// <summary>
		/// Called by the Batch when it starts executing. Either idle phase becomes Rendering;
		/// Preparing or an existing rendering phase is logged and kept, and the method returns
		/// false.
		/// </summary>
		public bool OnBeginRendering(string reason)
		{
			lock (LockPhase)
			{
				if (IsIdle)
				{
					_SetPhase("BeginRendering", reason, RenderPhase.Rendering);
				}
				else
					Log.CodingError("OnBeginRendering() - expected Ready phase: {0}, {1}", Name, Phase);

				return Phase == RenderPhase.Rendering;
			}
		}

		/// <summary>
		/// Called by the Batch when execution ends. The result is true only when the phase ends as
		/// IdleReadyToRender, so false signals a dirty or unexpected phase.
		/// </summary>
		public bool OnRenderingComplete(string reason)
		{
			lock (LockPhase)
			{
				// An invalidation that lands after rendering began (RenderingDirty) ends in
				// IdleDirty; IdleDirty is accepted as well and ends in IdleReadyToRender.
				if (Phase == RenderPhase.RenderingDirty)
				{
					_SetPhase("RenderDone", reason, RenderPhase.IdleDirty);
				}
				else if (Phase == RenderPhase.Rendering || Phase == RenderPhase.IdleDirty)
				{
					_SetPhase("RenderDone", reason, RenderPhase.IdleReadyToRender);
				}
				else if (Phase != RenderPhase.IdleReadyToRender)
					Log.CodingError("OnRenderingComplete() - expected Rendering phase: {0}, {1}", Name, Phase);

				return Phase == RenderPhase.IdleReadyToRender;
			}
		}

		// Prep-after-use ---------------------------------
		public void InvalidatePreparations(string reason)
		{
			lock (LockPhase)
			{
				if (Phase == RenderPhase.Preparing || Phase == RenderPhase.IdleReadyToRender)
				{
					_SetPhase("InvalidatePrep", reason, RenderPhase.IdleDirty);
				}
				else if (Phase >= RenderPhase.Rendering)
					_SetPhase("InvalidatePrep", reason, RenderPhase.RenderingDirty);
			}
		}
		#endregion

		#region Task Stuff Methods ---------------------------------------------

		/// <summary>
		/// Waits up to msecTimeout (default 700 ms) for an idle phase and for waitForTrue, then
		/// runs a one-task preparation round under LockPhase. OnBeginPreparations takes LockPhase
		/// again inside onReady; this works because C# monitor locks are reentrant on the same
		/// thread. If the wait times out, the task is not queued and nothing is awaited.
		/// </summary>
		public void ExecuteSoloTaskNext(bool awaitCompletion, string reason, Action<bool> callback, System.Action action,
							  Func<bool> waitForTrue = null, int msecTimeout = 700)
		{
			bool ready = _AwaitCondition("AddImmediateSoloTask",
				() => IsIdle
					  && (waitForTrue?.Invoke() ?? true),				
				() => 
				{
					if (Phase == RenderPhase.Preparing)
					{
						Log.CodingError("AddSoloTask() - when Already contains Tasks: {0}", Name);
						_batch.ClearTasksReady("Execute Solo Task");
						if (_batch.CurrentTaskCount > 0)
							Log.CodingError("Unexpected Tasks in Queue for next frame!");
						_SetPhase("AddSoloTask", reason, RenderPhase.IdleDirty);
					}
					OnBeginPreparations(reason, out int frame);
					AddOrderedTask(reason, callback, action);
					OnPreparationsComplete(reason, out int gFrame);
					// When awaitCompletion is set, the ready flag is left for
					// AwaitAllTasksCompleted to set before it blocks.
					if (!awaitCompletion)
						SetTasksReady(reason);

				}, msecTimeout
		);
			if (awaitCompletion && ready)
			{
				AwaitAllTasksCompleted();
			}
		}

		/// <summary>
		/// The phase is checked before LockPhase is taken. Under the lock, the Batch either runs
		/// the action inline (GL thread during execution) or queues it. The return value reports
		/// only whether the phase check passed.
		/// </summary>
		public bool AddOrderedTask(string reason, Action<bool> callback, System.Action action)
		{
			if (Phase != RenderPhase.Preparing)
			{
				Log.CodingError("AddOrderedTask() - should only be called in Preparing phase: {0}, {1}", Name, Phase);
				return false;	
			}

			lock (LockPhase)
				_batch.AddAsyncTask(reason, callback, action);

			return true;
		}
		#endregion

		#region Various Helpers ------------------------------------------------

		// NOTE: When done, calls OnReady WITHIN LOCK - don't call anything that could call back too.
		private bool _AwaitCondition(string reason, Func<bool> checkCondition, System.Action onReady,
									 int msecTimeout = 400)
		{
			// Polls until the deadline. Each pass takes LockPhase, tests the condition, and runs
			// onReady and returns true if it holds. Otherwise it releases the lock so other
			// threads can change the phase, yields, refreshes ApplicationTime and tries again.
			// With the 400 ms default, it gives up about 400 ms after the first pass.
			var timeoutAt = Time.ApplicationTime + Time.FromMilliseconds(msecTimeout);
			do
			{
				lock (LockPhase)
				{
					if (checkCondition.Invoke())
					{
						onReady.Invoke();
						return true;
					}
				}
				Utilities.ThreadSleep(0);
                Time.UpdateApplicationTime();
            }
            while (Time.ApplicationTime <= timeoutAt);

			Log.WarnLimited("GLBatch._AwaitCondition timed out: {0}", reason);
			return false;
		}
        #endregion

		#region GLRenderer Controller
		/// <summary>
		/// Forwards to the single Controller instance; the first thread to call it becomes the GL
		/// thread through Batch.SetGLThread.
		/// </summary>
		public static void RenderNextFrameNow(SKSurface uiGLSurface, Action<SKSurface> onDone)
		{
			s_Controller.RenderNextFrameNow(uiGLSurface, onDone);
		}

		public static bool IsRenderingNow => s_Controller.IsRenderingNow;
		public static bool IsRenderingMapLayersNow => s_Controller.IsRenderingMapLayersNow;

		private static Controller s_Controller = new Controller();
		private class Controller
		{
			public AviationMap AvMap => AviationMap.Instance;
			public ImageLayerManager MapImageMgr => AvMap._map.ImageManager;
			public ImageLayerManager UiImageMgr => AvMap.ImageManager;
			/// <summary>
			/// Starts true so the loading text is drawn from the first frame. Once the test in
			/// RenderNextFrameNow sets it false, that block no longer runs, so the test is not made
			/// again.
			/// </summary>
			public bool IsLoadingText = true;

			public Controller()
			{
			}

			public bool IsRenderingNow { get; private set; }

            public bool IsRenderingMapLayersNow { get; private set; }

			/// <summary>
			/// Per frame, in order: record the GL thread, drain solo tasks, then under UILock
			/// refresh the map if its batch awaits rendering. If the map or UI changed, it
			/// recomputes the projection when needed and refreshes the UI. Then it draws the
			/// loading text while required and blits to the screen. Exceptions are logged, and the
			/// finally block always clears IsRenderingNow.
			/// </summary>
			public void RenderNextFrameNow(SKSurface uiGLSurface, Action<SKSurface> onDone)
			{
				try
				{
					DebugTimer.EndEvent("_00GL_DelayRender");
					DebugTimer.StartEvent("_00GL_RenderFrame");
					IsRenderingNow = true;

					Batch.SetGLThread();
					ExecuteSoloTasksNow();

                    lock (UILock)
					{
						// Both flags are captured before _MapRefreshImage runs, so the UI branch
						// uses the state as it stood at the start of the frame.
						var newUI  = _IsNewUiFrameAvailable;
						var newMap = _IsTimeForMapRefresh;
                        if (newMap || newUI)
						{
							if (newMap)
							{
								_MapRefreshImage();
							}

							var mgr = AvMap.ImageManager;
							var mp = mgr.Projection;
                            
							// The projection is recomputed only when center, scale or rotation
							// differ from the map, avoiding the work on unchanged frames.
							bool mweChanged = mp.MapCenter != AvMap.CenterLocation ||
												mp.MapScale != AvMap.Scale ||
												mp.Rotation != AvMap.Rotation;
							if (mweChanged)
							{
								mgr.Projection.PreCompute(AvMap.ZoomLevel, AvMap.CenterLocation,
														  mgr.Size.Width, mgr.Size.Height,
														  3272,
														  AvMap.Scale, AvMap.Rotation);
							}

                            _UIRefreshImage();

						}

						// Drawn onto the merged canvas after the UI refresh, so the text sits on
						// top. Because && binds tighter than ||, it stays while no GIS render has
						// been counted, or while TileLayer2 awaits its first render in a mode
						// above P1.
						if (IsLoadingText)
						{
							_ShowAppLoading();
							IsLoadingText = AvMap.RenderGisMapCount < 1 ||
							                TileLayer2.IsAwaitingFirstRender && AvMap.MapModeType > AviationMap.ModeType.P1;
						}

                        // Runs every frame, even without new content, so the screen always
                        // receives the last merged image.
                        _BlitToScreen(uiGLSurface);

                    }

				}
				catch (Exception ex)
				{
					Log.ErrorLimited("SKGLRenderer.Controller.RenderNextFrameNow() - exception: {0}", ex);
				}
				finally
				{
					IsRenderingNow = false;
					DebugTimer.EndEvent("_00GL_RenderFrame");
					DebugTimer.StartEvent("_00GL_DelayRender");
				}
			}

			/// <summary>
			/// Full alpha keeps the merged image opaque; Low filter quality sets the resampling
			/// used when the image is scaled to the screen.
			/// </summary>
			private static SKPaint _blitPaint = new SKPaint()
				{ FilterQuality=SKFilterQuality.Low, Color=new SKColor(255, 255, 255, 255) };

			/// <summary>
			/// Returns without drawing if there is no merged surface. Otherwise it clears to dark
			/// gray until the first GIS render and to black afterwards. It then scales from the
			/// Constants.Width by Constants.Height layout to the device clip bounds: a clip twice
			/// that size gives scale factors of 2 and 2.
			/// </summary>
			private void _BlitToScreen(SKSurface uiGLSurface)
			{
				var mergedSurface = AviationMap.Instance.ImageManager.MergedSurface;
				if (mergedSurface == null)
				{
					Log.WarnLimited("SKGLRenderer.BlitToScreen() - NULL MergedSurface: {0}", AvMap.ImageManager.Name);
					return;
				}			
				var canvas = uiGLSurface.Canvas;
				
				if ((AviationMap.Instance?.RenderGisMapCount ?? 0) < 1)
                    canvas.Clear(iColors.Gray_Darker2.ToSK());
				else 
                    canvas.Clear(SKColors.Black);

				var clipBounds = canvas.DeviceClipBounds;
				var scaleX = (float)clipBounds.Width / Constants.Width;
				var scaleY = (float)clipBounds.Height / Constants.Height;

				canvas.Scale(scaleX, scaleY);
				canvas.DrawSurface(mergedSurface, 0, 0, _blitPaint);
				// Resets the transform so the scale does not carry into later drawing on the same
				// canvas.
				canvas.ResetMatrix();
			}

			/// <summary>
			/// hz10 is a rate times ten. Below 100 it shows one decimal, otherwise a whole number:
			/// 57 becomes "5.7:count" and 123 becomes "12:count".
			/// </summary>
			private string _DebugStat(int hz10, int count)
			{
				return hz10 < 100 ? (Math.Round(hz10 * 0.1f, 1)) + ":" + count 
								  : (Math.Round(hz10 * 0.1f, 0)) + ":" + count;
			}

			/// <summary>
			/// Runs at most once per second. Elapsed seconds come from the difference of the
			/// Milliseconds values, and the three render counters are turned into rates.
			/// </summary>
			private void _UpdateDebugStats()
			{
				var now = Time.ApplicationTime;
				if (now > _timeToCalcHz)
				{
					var sec = 0.001f * (now.Milliseconds - _lastCalcTime.Milliseconds);
					_timeToCalcHz = now + Time.FromMilliseconds(1000);
					_lastCalcTime = now;

					var avm = AviationMap.Instance;
					
					_lastGisHz10  = _CalcHz10(sec, ref _lastGisCount, avm.RenderGisMapCount);
					_lastFpsHz10  = _CalcHz10(sec, ref _lastFpsCount, avm._map.RenderCallCount);
					_lastScnHz10  = _CalcHz10(sec, ref _lastScrnCount, avm.RenderScreenCount);
				}
			}
			private Time _lastCalcTime, _timeToCalcHz;
			private int _lastGisHz10, _lastGisCount, _lastFpsHz10, _lastFpsCount, _lastScnHz10, _lastScrnCount, _lastEfisFrame;

			/// <summary>
			/// Counts new events since the last call and scales them to tenths per second. For
			/// example, 45 new renders over 1.5 s gives 300, shown as 30.0 Hz. lastCount is
			/// advanced by reference for the next interval.
			/// </summary>
			private int _CalcHz10(float elapsedSec, ref int lastCount, int currentCount)
			{
				var hz10 = (int)Math.Round((currentCount - lastCount) * 10 / elapsedSec);
				lastCount = currentCount;
				return hz10;
			}

			
			// NOTE: Not reliable (?.. maybe need lock)
			private bool _IsNewUiFrameAvailable => AvMap.IsAwaitingRender; 
			private int _CurrentEfisFrame => 0;

			private bool _IsNewEfisFrameAvailable => _lastEfisFrame != _CurrentEfisFrame;

			private bool _IsTimeForMapRefresh => _IsNewMapBatchReady;

			private bool _IsNewMapBatchReady => AviationMap.Instance._map.IsAwaitingRender;
			
			public void BlitEFIS(SKSurface uiGLSurface)
			{
				_lastEfisFrame = _CurrentEfisFrame;
			}

			/// <summary>
			/// IsRenderingMapLayersNow is true only while the map tasks execute; it is reset in
			/// finally even on failure. If _SwapMapBatchesIfAvailable already ran the tasks, the
			/// second call finds an empty queue, sets IdleReadyToRender, and still counts a frame.
			/// Combining layers and applying the result happen only after execution.
			/// </summary>
			private void _MapRefreshImage()
			{
				_SwapMapBatchesIfAvailable();
				try
				{
					IsRenderingMapLayersNow = true;
					if (!SKGLRenderer.MapLayers.ExecuteAllTasksNow(null, null))
						Log.WarnLimited("_MapRefreshImage() - failed to ExecuteAllTasksNow");
				}
				finally
				{
					IsRenderingMapLayersNow = false;
				}
				MapImageMgr.Combine();
				AvMap.ApplyLastMapRenderResult();
			}

			private void _SwapMapBatchesIfAvailable()
			{
				if (_IsNewMapBatchReady)
				{
					SKGLRenderer.SwapMapLayers();
					if (!SKGLRenderer.MapLayers.ExecuteAllTasksNow(null, null))
						Log.WarnLimited("_SwapMapBatchesIfAvailable() - failed to ExecuteAllTasksNow");
				}
			}


			/// <summary>
			/// Runs AviationMap.Renderer's queued tasks only while AvMap reports it awaits
			/// rendering, then combines and draws. It finishes with markup drawn directly over the
			/// merged image.
			/// </summary>
			private void _UIRefreshImage()
			{
				if (AvMap.IsAwaitingRender)
					AviationMap.Renderer.ExecuteAllTasksNow();
				AvMap.CombineAndDrawIfReady();
				_DrawFinalMarkupUI();
			}

			/// <summary>
			/// Centers the text on the Constants layout with integer division: (Width − textWidth)
			/// / 2 and (Height − textHeight) / 2. The text gets a 2-pixel black outline on the
			/// merged canvas.
			/// </summary>
			private void _ShowAppLoading()
			{
				var s = "lorriRo EFB Loading...";
				var font = iFonts.Tahoma32Bold;

				Size size = font.MeasureText(s, 9999);
				var pt = new System.Drawing.Point((Constants.Width - size.Width) /2, (Constants.Height - size.Height)/2);
				
				var rect = new Rectangle(pt.X, pt.Y, size.Width + 5, size.Height);
				var colFore = (iColor)iColors.Orange_Light;
                iFont.Drawing.DrawTextOutlined(s, font, AvMap.ImageManager.MergedCanvas, colFore, iColors.Black,
                                               pt.X, pt.Y, 2);
			}

			/// <summary>
			/// When the tap-hold animator or the measure tool reports it drew, a delayed SetDirty
			/// is scheduled: 100 ms for the animator and 40 ms for the tool. This keeps new frames
			/// coming while either is active.
			/// </summary>
			private void _DrawFinalMarkupUI()
			{
				var avMap = AviationMap.Instance;
				ImageLayerManager imgMgr = avMap.ImageManager;
				if (imgMgr == null) 
					return;

				// NOTE: Not drawing anything from thread generator - directly draw over image because we are on 
				//		 graphics thread and region is small and independent anyway.

				if (avMap._tapHoldAnimator.Draw())
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(100), () => imgMgr.SetDirty("RenderTapHold"));
				}

				if (imgMgr.BaseOfsX == 0 && imgMgr.BaseOfsY == 0 // Don't draw Ruler w/ image-shift for inertia (still dragging)
					&& AviationMap.MeasureTool.Instance.Draw(imgMgr.MergedImageG, avMap.QuickDrawMode))
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40),
						() => imgMgr.SetDirty("MeasureToolActive"));
				}
			}
		}
        #endregion Controller Methods/Properties

		#region GLRenderBatch
		/// <summary>
		/// Per-renderer task queue. The GL thread, the GL lock, GLLockReady and GLRenderCount are
		/// static and shared by all three batches. The task lists and the execution flag belong to
		/// each instance.
		/// </summary>
		private class Batch
		{
			public static int GLRenderCount = 0;
			public readonly string Name;
			public readonly SKGLRenderer Controller;
			public int Frame = 0;

			public static readonly object GLLockReady   = new object();

			#region Thread Control

			private bool _isExecTasksNow;
			private static Thread s_glThread;
			private static readonly object s_LockGL = new object();
			/// <summary>
			/// Passes a 1200 ms limit to Lock.ExecuteChecked. Because s_LockGL is static,
			/// execution-flag changes are serialized across all batches.
			/// </summary>
			private static bool LockGL(string reason, System.Action task)
			{
				return Lock.ExecuteChecked(s_LockGL, reason, 1200, task);				
			}

			/// <summary>
			/// One-shot: ExecuteAllTasksNow clears it before invoking, so it runs at most once per
			/// OnPreparationsComplete.
			/// </summary>
			public System.Action OnRenderingCompleted = null;

			#endregion
			#region Context & Render Thread
			public static GRContext GRContext => Bitmap.GRContext;
			public static Thread GLThread     => s_glThread;
			public static bool IsGLThread     => Thread.CurrentThread == s_glThread;

            /// <summary>
            /// The first caller becomes the GL thread and is never replaced. Before any call the
            /// field is null, so IsGLThread is false on every thread.
            /// </summary>
            public static void SetGLThread()
			{
				if (s_glThread == null)
					s_glThread = Thread.CurrentThread;
			}
			#endregion
			#region Threaded Bitmap & Task Work List Lock
			private bool LockTaskList(string reason, System.Action task)
			{
				return Lock.ExecuteChecked(_TaskListLock, reason, 1200, task);
			}
			#endregion

			#region Tasks & Sequencing

			private object _TaskListLock = new object();
			/// <summary>
			/// Double buffer: new tasks go into _GLRenderTasks, and s_CurrentGLRenderTasks holds
			/// the list being executed. The swap under _TaskListLock sends tasks added during
			/// execution to the fresh list.
			/// </summary>
			private List<(string reason, System.Action task, System.Action<bool> callback)> _GLRenderTasks
    			= new List<(string reason, System.Action task, System.Action<bool> callback)>();
			private List<(string reason, System.Action task, System.Action<bool> callback)> s_CurrentGLRenderTasks
				= new List<(string reason, System.Action task, System.Action<bool> callback)>();

			public int CurrentTaskCount => _GLRenderTasks.Count;

			public bool IsExecTasksNow => _isExecTasksNow;
			/// <summary>
			/// Edge-triggered: only an actual change calls into the renderer. true calls
			/// OnBeginRendering, and false calls OnRenderingComplete.
			/// </summary>
			private void _SetExecTasksNow(bool val)
			{
				if (_isExecTasksNow == val)
					return;
				_isExecTasksNow = val;
				if (val) Controller.OnBeginRendering("SetExecTasksNow-TRUE");
				else     Controller.OnRenderingComplete("SetExecTasksNow-FALSE");
			}
			#endregion
			#region Task Stuff Methods

			public Batch (string name, SKGLRenderer controller)
			{
				Name = name;
				Controller = controller;
			}

			public override string ToString () {
				return $"GLBatch[{Name}] = {CurrentTaskCount}";
			}

			public void Clear()
			{
				LockTaskList("ClearTasks", () => _GLRenderTasks.Clear());
			}

			/// <summary>
			/// On the GL thread during execution, the action runs inline, is not queued, and its
			/// callback is not called; the method returns true. Otherwise the task is queued and
			/// the method returns false. While at most 3 tasks are pending, an earlier task with
			/// the same reason is removed first, so [A,B] plus A becomes [B,A]. With 4 or more
			/// pending, duplicates are kept.
			/// </summary>
			public bool AddAsyncTask(string reason, Action<bool> callback, System.Action action)
			{
				if (IsGLThread && IsExecTasksNow)
				{
					try { action.Invoke(); }
					catch (Exception ex) { Log.ErrorLimited("ExecuteGLTask - On GL Thread, exception: {0}, {1}", reason, ex); }
					return true;
				}
				else
				{
					LockTaskList("AddTask", () =>
					{
						if (_GLRenderTasks.Count <= 3)
						{
							var index = -1;
							var i = 0; 
							foreach (var gt in _GLRenderTasks)
							{
								if (gt.reason == reason)
								{
									index = i; break;
								}
								i++;
							}
							if (index >= 0)
							{
								_GLRenderTasks.RemoveAt(index);
							}
						}

						_GLRenderTasks.Add((reason, action, callback));
					});
				}
				return false;
			}

			public bool ExecuteAllTasksNow()
			{
				return ExecuteAllTasksNow(null, null);
			}
			/// <summary>
			/// On success, Frame is incremented. If useResult is given, it is called with surface
			/// while the execution flag is set. Exceptions are logged and still return true. The
			/// finally block clears the flag under LockGL, which triggers OnRenderingComplete only
			/// if the flag was set, and then runs the one-shot completion callback.
			/// </summary>
			public bool ExecuteAllTasksNow(SKSurface surface, Action<SKSurface> useResult)
			{
				try
				{
					var ret = _ExecuteAllTasksNow();
					if (ret)
					{
						Frame++;
						if (useResult != null)
						{
							if (!IsExecTasksNow)
								_SetExecTasksNow(true);
							useResult.Invoke(surface);
						}
					}
					return ret;
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("Bitmap.ExecuteGLTaskNow() - exception: {0}", ex);
					return true;
				}
				finally
				{
					DebugTimer.EndEvent("_01b_ExecTasks");
					LockGL("ExitingExecTasksNow", () => _SetExecTasksNow(false));	// Don't allow other threads until cleared						

					if (OnRenderingCompleted != null)
					{
						var action = OnRenderingCompleted;
						OnRenderingCompleted = null;
						action?.Invoke();
					}
				}
			}

			/// <summary>
			/// Fails with false if no GPU context exists yet. An empty queue goes straight to
			/// IdleReadyToRender and returns true. Otherwise the execution flag is set under
			/// LockGL, which moves the phase to Rendering. If the flag is already set, it returns
			/// true without running anything.
			/// </summary>
			private bool _ExecuteAllTasksNow()
			{
				SetGLThread();

				if (GRContext == null)
				{
					Log.CodingError("GLBatch.ExecuteGLTasksNow() - no context yet, not allowed.");	
					return false;
				}

				if (_GLRenderTasks.Count == 0)
				{
					Controller._SetPhase("ExecTasks", "NoTasks", RenderPhase.IdleReadyToRender);
					return true;
				}

				DebugTimer.StartEvent("_01b_ExecTasks");
				{
					try
					{
						bool isRentry = false;
						LockGL("SetIsExecTasksNow", () =>
						{
							if (IsExecTasksNow)
							{
								isRentry = true;
							}
							else
								_SetExecTasksNow(true);
						});
						if (isRentry)
						{
							return true;
						}

						// The static counter is incremented only for executions that reach the
						// task list.
						GLRenderCount++;

						LockTaskList("SwapLists", () =>
						{
							var tempList = s_CurrentGLRenderTasks;
							s_CurrentGLRenderTasks = _GLRenderTasks;
							_GLRenderTasks = tempList;
						});
						
						var taskCount = 0;
						var taskList  = s_CurrentGLRenderTasks;
						var hasTasks  = taskList.Count > 0;

						if (hasTasks)
							DebugTimer.StartEvent("_01c_DoTasks");
						// Tasks run in queue order, and a failing task does not stop the ones
						// after it. The method returns true even when tasks failed.
						foreach (var action in taskList)
						{
							taskCount++;
							_ExecuteGLTaskNow(action.reason, action.callback, action.task);
						}
						if (hasTasks)
							DebugTimer.EndEvent("_01c_DoTasks");
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("ExecuteGLTasksNow() - general: {0}", ex);
					}
					finally
					{
						LockTaskList("X",() => s_CurrentGLRenderTasks.Clear());
					}
				}
			
				return true;
			}

			/// <summary>
			/// The callback receives true only after the task returns without throwing. On an
			/// exception, the failure is logged and the callback receives false; exceptions from
			/// that call are swallowed.
			/// </summary>
			private bool _ExecuteGLTaskNow(string reason, Action<bool> callback, System.Action task)
			{
				try
				{
					if (task != null) task.Invoke();
					if (callback != null) callback.Invoke(true);
					return true;
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("ExecuteGLTasksNow() - task failed: {0}, {1}", reason, ex);
					try { callback?.Invoke(false); } catch { }
					return false;
				}
			}

			/// <summary>
			/// A quick unlocked emptiness test avoids taking the lock in the common empty case.
			/// Under the lock, both the pending and executing lists are searched by reason.
			/// </summary>
			public bool GLCheckForQueuedTask(string name)
			{
				if (_GLRenderTasks.Count == 0 && s_CurrentGLRenderTasks.Count == 0)
					return false;

				var success = false;
				LockTaskList("X", () =>
				{
					success = _FindQueuedTask(name, _GLRenderTasks)
					          || _FindQueuedTask(name, s_CurrentGLRenderTasks);
				});
				return success;
			}

			/// <summary>
			/// Scans from the end using ordinal string equality and stops at the first match.
			/// </summary>
			private bool _FindQueuedTask(string reason, List<(string reason, System.Action task, Action<bool> callback)> taskList)
			{
				for (int i = taskList.Count - 1; i >= 0; i--)
				{
					if (taskList[i].reason == reason)
						return true;
				}
				return false;
			}
			#endregion

			#region Task Completion Checkers
			public bool AreTasksReady => 
				true;

			/// <summary>
			/// Only the first reason is kept; later calls while the flag is already set do not
			/// overwrite it.
			/// </summary>
			public void SetTasksReady(string reason)
			{
				lock (GLLockReady)
				{
					if (!_AreTasksReady)
					{
						TasksReadyReason = reason;
						_AreTasksReady = true;
					}
				}
			}
			
			/// <summary>
			/// Acts only when the flag is set: it records the reason, clears the flag and drops
			/// pending tasks. Here GLLockReady is taken before _TaskListLock.
			/// </summary>
			public void ClearTasksReady(string reason)
			{
				lock (GLLockReady)
				{
					if (_AreTasksReady)
					{
						TasksReadyReason = reason;
						_AreTasksReady = false;
						Clear();
					}
				}
			}
			public string TasksReadyReason { get; private set; } = null;

			private bool _AreTasksReady = false;
			
			public bool AwaitAllTasksCompleted()
			{
				if (!IsGLThread)
				{
					SetTasksReady("AwaitTasksCompleted");
					_AwaitAllTasksCompleted("AllTasks");
					return true;
				}
				Log.CodingError("WaitForGLTasksComplete() - on GL Thread, cannot wait!");
				return false;
			}

			/// <summary>
			/// Spin-waits. Each pass checks completion under LockGL and then yields. The clock is
			/// refreshed and the 4000 ms deadline tested only every 1000 passes, so the timeout can
			/// overshoot by up to 999 yields. A loop-count cap also posts a message to the user.
			/// </summary>
			private void _AwaitAllTasksCompleted(string reason, int maxWaitMsec = 4000)
			{				
                Time.UpdateApplicationTime();
                var startTime = Time.ApplicationTime;

                var timeoutAt = Time.ApplicationTime + Time.FromMilliseconds(maxWaitMsec);
				var waitingT  = Time.FromMilliseconds(-1);
				
				int loopCount = 0;
					while (true)
					{
						if (loopCount++ > 100000000)
						{
							Log.WarnLimited("AwaitExecuteGLTaskCompletion() - hiccup Exceed Loopcount: {0}", loopCount);
							CurrentState.App.MessageControl.AddMessage(5, "LOOOPCOUNT! " + reason);
							return;
						}
						
						var isDone = false;
						LockGL("SetIsExecTasksNow", () => { isDone = _CheckGLTaskCompletion(); });
						if (isDone)
						{
							return;
						}

						Utilities.ThreadSleep(0);
						if (loopCount % 1000 == 0)
						{
							Time.UpdateApplicationTime();

							if (IsExecTasksNow && waitingT.Milliseconds < 0)
							{
								waitingT = Time.ApplicationTime - startTime;
							}

							if ((timeoutAt - Time.ApplicationTime).Milliseconds <= 0)
								break;
						}
					}

				Log.WarnLimited("AwaitExecuteGLTaskCompletion() - timed out: {0}", reason);
			}

			/// <summary>
			/// Complete means the execution flag is off and both the pending and executing lists
			/// are empty.
			/// </summary>
			private bool _CheckGLTaskCompletion()
			{
				if (!IsExecTasksNow && _GLRenderTasks.Count == 0 && s_CurrentGLRenderTasks.Count == 0)
					return true;
				return false;
			}

			#endregion
		}

		#endregion
	}
}
