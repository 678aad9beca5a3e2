/*
 * Runs the 3D view as a lazily created singleton that owns a background render thread, a
 * Renderer3D and a FrameBufferHandler, and hands each finished frame to the UI through a shared
 * pixel buffer. The Instance getter queues creation once on the UI thread, and Initialize then
 * starts the render thread. That thread builds the renderer and framebuffer, waits for
 * Terrain3D.ElevationMap, and then loops through _DoRender, _2DoRender, Render and _Render.
 * _Render draws only when something changed or an interval has elapsed, and then reads the pixels
 * into s_PixelsBuffer under _imageLock. BlitFrameBuffer draws _blitImg, which wraps that same
 * buffer, under the same lock. Dispose raises flags that the loop checks, waits for any pass in
 * progress, and then releases the renderer and framebuffer.
 */
using lorriRo.Vision3D.Shaders;
using System;
using System.Drawing;
using System.Threading;
using lorriRo.Elevations;
using lorriRo.SKExtensions;
using OpenTK.Graphics.ES20;
using Platform = lorriRo.Platform;
using SkiaSharp;

namespace lorriRo.Vision3D
{
    internal class Context3D
    {
        /// <summary>
        /// Set only inside the UI-thread callback queued by Instance, and cleared by Dispose only
        /// while it still points to the disposing object.
        /// </summary>
        internal static Context3D s_Instance;
        /// <summary>
        /// Holds 1 while creation is queued but not yet run, so repeated Instance reads in that
        /// window do not queue a second Context3D.
        /// </summary>
        private static int s_CreationPending;

        #region data

        /// <summary>
        /// Applied to RenderThread only in Initialize, so a change affects only threads started
        /// after it.
        /// </summary>
        public static ThreadPriority DefaultThreadPriority = ThreadPriority.Normal;

        /// <summary>
        /// While true, Render() skips every pass and rechecks whether elevation data is available.
        /// </summary>
        public static bool IsHiRezTerrainMissing = true;

        private IView3D _view;

        public bool HasRendered = false;

        internal FrameBufferHandler _fbh;
        private Renderer3D _renderer;

        public static Thread RenderThread;

        /// <summary>
        /// Static and allocated once at full-screen size (MaxSize width × height × 4 RGBA bytes),
        /// so any viewport up to screen size fits; e.g. 800×480 gives 1,536,000 bytes.
        /// </summary>
        private static IntPtr s_PixelsBuffer;
        /// <summary>
        /// Wraps s_PixelsBuffer through InstallPixels rather than owning its own pixels; it is
        /// reinstalled whenever the viewport size changes.
        /// </summary>
        private SKBitmap _blitImg;
        private SKRect _screenRect;
        /// <summary>
        /// Same size as _screenRect but placed at the origin, because ReadPixels writes the frame
        /// from the start of the buffer.
        /// </summary>
        private SKRect _srcRect;

        /// <summary>
        /// Longest wait in milliseconds between renders of an unchanged scene, indexed by
        /// RenderSpeed cast to byte (valid indexes 0–5); e.g. speed 2 re-renders at least every 100
        /// ms.
        /// </summary>
        static int[] _renderIntervals = new int[] { 700, 300, 100, 70, 50, 30 };

        #endregion

        /// <summary>
        /// Runs method inline on the main thread; otherwise it queues method for the platform's
        /// next tick and returns without waiting for it.
        /// </summary>
        public static void InvokeFromUI(string reason, int timeoutMSEC, Action method)
        {
            if (CurrentState.IsMainThread)
            {
                method();
            }
            else
            {
                Platform.Instance.ExecuteOnNextTick(method);
            }
        }

        public static Context3D Instance
        {
            get
            {
                // CompareExchange lets only one caller queue creation. A caller off the main
                // thread gets null back until the queued callback has run.
                if (s_Instance == null && Interlocked.CompareExchange(ref s_CreationPending, 1, 0) == 0)
                {
                    Log.EnableAlwaysFlush(5);
                    Terrain3D.Initialize();

                    // On the main thread this runs before the getter returns, so the first caller
                    // already receives the new instance.
                    InvokeFromUI("Show3DTerrain", 7000, () =>
                    {
                        s_Instance = new Context3D();
                        // Cleared only after s_Instance is set; once Dispose nulls s_Instance
                        // again, the next read can create a fresh context.
                        Interlocked.Exchange(ref s_CreationPending, 0);

                        // With no main thread recorded yet, Initialize is deferred to the next
                        // tick; otherwise it starts the render thread immediately.
                        if (CurrentState.MainThread == null)
                        {
                            Platform.Instance.ExecuteOnNextTick(s_Instance.Initialize);
                        }
                        else
                        {
                            s_Instance.Initialize();
                        }
                    });
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// False while creation is still pending, as well as whenever IsActive is false.
        /// </summary>
        public static bool IsShowing => s_Instance != null && s_Instance.IsActive;

        /// <summary>
        /// Used while no view is attached: full screen if that setting is on, else half width in
        /// landscape or half height in portrait; e.g. 1280×800 landscape gives 640×800.
        /// </summary>
        private Rectangle _defaultBounds
            = Settings3D.Instance.DefaultToFullscreen ? new Rectangle(0, 0, Constants.Width, Constants.Height)
            : (Constants.IsLandscapeMode ? new Rectangle(0, 0, Constants.Width >> 1, Constants.Height)
            : new Rectangle(0, 0, Constants.Width, Constants.Height >> 1));

        public bool IsDisabled => (_renderer != null && _renderer.IsDisabled);

        public IView3D View
        {
            get { return _view; }
            set
            {
                // The handler is removed from the old view first, so that view's later bounds
                // changes no longer reinstall the bitmap.
                if (_view != value || (_view != null && _view.ViewportBounds != ViewportBounds))
                {
                    if (_view != null)
                    {
                        _view.ViewportBoundsChanged -= _OnSetViewportSize;
                    }
                    _view = value;
                    if (_view != null)
                    {
                        // _renderer exists only once the render thread has created it; before
                        // that, resize and rebuild are skipped, and _PrepareRenderer applies the
                        // size later.
                        if (_renderer != null)
                        {
                            _renderer.OnContextResize(ViewportBounds.Size);
                            ReBuildContent();
                        }
                        // Called directly so the bitmap matches the new view before any
                        // bounds-changed event fires.
                        _OnSetViewportSize(value.ViewportBounds);
                        _view.ViewportBoundsChanged += _OnSetViewportSize;
                    }
                }
            }
        }

        private void _OnSetViewportSize(Rectangle bounds)
        {
            // The first call allocates the permanent buffer and a 1×1 placeholder bitmap; later
            // calls only reinstall pixels over the same buffer.
            if (s_PixelsBuffer == IntPtr.Zero)
            {
                int size = MaxSize.Width * MaxSize.Height * 4;
                s_PixelsBuffer = Platform.MemoryManager.AllocatePermanent(size, "3DBuffer");
                _blitImg = Bitmap._CreateSKBitmap(1, 1, SKAlphaType.Opaque);
            }
            // Rgba8888 at width × 4 bytes per row matches the Rgba/UnsignedByte layout that
            // CopyResultToBuffer reads, so the pixels display without conversion.
            var skinfo = new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            _blitImg.InstallPixels(skinfo, s_PixelsBuffer);

            _screenRect = ViewportBounds.ToSK();
            _srcRect = _screenRect;
            _srcRect.Location = new SKPoint(0, 0);
        }

        /// <summary>
        /// Requires _renderer, which is null until the render thread has started it and after
        /// Dispose.
        /// </summary>
        public void ReBuildContent()
        {
            _renderer.RebuildTerrainAndContent();
        }

        public void RefreshContent()
        {
            _renderer._Content.MakeDirty();
        }

        /// <summary>
        /// Src blending replaces the canvas pixels under the frame instead of blending with them,
        /// which suits the opaque image.
        /// </summary>
        private SKPaint _blitPaint = new SKPaint()
        {
            FilterQuality = SKFilterQuality.Low,
            BlendMode = SKBlendMode.Src
        };

        #region utils

        public Rectangle ViewportBounds
        {
            get
            {
                if (View != null) return View.ViewportBounds;
                return _defaultBounds;
            }
        }

        #endregion

        /// <summary>
        /// Cleared by Dispose so that _Render and _PrepareRenderer stop issuing renderer and GL
        /// work.
        /// </summary>
        private bool _IsReadyToRender = true;

        /// <summary>
        /// _isThreadRunning is set by the render thread at start, so this stays false until that
        /// thread is running.
        /// </summary>
        public bool IsActive => View != null && View.IsActive && _isThreadRunning;

        /// <summary>
        /// No render starts until ApplicationTime passes this; other code can push it forward to
        /// delay rendering.
        /// </summary>
        public Time EarliestRender = Time.Zero;
        /// <summary>
        /// Deadline after which an unchanged scene is rendered anyway; each render resets it from
        /// _renderIntervals.
        /// </summary>
        private Time _maxTimeBeforeNextRender = Time.Zero;

        public Renderer3D Renderer => _renderer;

        #region Build FrameBuffer

        public bool IsDisposed { get; private set; }

        public Size MaxSize => new Size(Constants.Width, Constants.Height);

        /// <summary>
        /// Holds start time + 3 s while a render pass runs and Zero when idle; Dispose waits on it,
        /// and _DoRender skips while it lies in the future.
        /// </summary>
        private Time _drawTimeout = Time.Zero;


        /// <summary>
        /// Serialises ReadPixels on the render thread with DrawBitmap on the UI side, so a frame is
        /// never drawn while half written.
        /// </summary>
        private object _imageLock = new object();
        /// <summary>
        /// Set by Dispose to 3 s ahead; _DoRender will not start a pass before then.
        /// </summary>
        private Time _closePendingTimeout = Time.Zero;

        private Context3D()
        {
        }

        /// <summary>
        /// Each call starts a separate render loop over the same fields, so it must run once per
        /// instance.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Context3D.Initialized(): {0}", MaxSize);
            RenderThread = new Thread(_RenderThread);
            RenderThread.Priority = DefaultThreadPriority;
            RenderThread.Name = "-#EFIS-3D#-";
            RenderThread.Start();
            Utilities.ThreadSleep(100);
        }

        /// <summary>
        /// RefreshAllBuffers makes the shape batch rebuild its buffers for the newly attached view.
        /// </summary>
        public void OnActivateView(IView3D view)
        {
            View = view;
            IsImageReady = false;
            FilledShape3D.Batch.RefreshAllBuffers = true;
        }

        public void OnDeactivateView(IView3D view)
        {
            IsImageReady = false;
        }

        #region Delegate Methods

        /// <summary>
        /// The order matters: stop new rendering, wait for any pass in progress, then dispose the
        /// renderer and framebuffer, so GL objects are not freed in the middle of a render.
        /// </summary>
        public void Dispose()
        {
            Log.Warn("Context3D.Dispose() - called");

            // Runs on every call, including repeated ones, because it comes before the IsDisposed
            // check.
            OnDeactivateView(View);

            // stop the worker thread
            if (IsDisposed) return;
            IsDisposed = true;

            if (_view != null)
            {
                _view.ViewportBoundsChanged -= _OnSetViewportSize;
            }

            // Make sure we release the EGLContext from our thread
            _IsReadyToRender = false;

            _closePendingTimeout = Time.ApplicationTime + Time.FromSeconds(3.0);

            // Polls every 250 ms while a pass is marked running; because _2DoRender sets a 3 s
            // deadline, the wait is bounded to roughly 3 s.
            while (_drawTimeout.Milliseconds != 0 && Time.ApplicationTime < _drawTimeout)
            {
                Utilities.ThreadSleep(250); // give it time to timeout
            }

            // The render thread creates _renderer and _fbh together, so checking _fbh covers both.
            if (_fbh != null)
            {
                _renderer.Dispose();
                _renderer = null;

                _fbh.Dispose();
                _fbh = null;
            }

            // Lets the next Instance read build a fresh context.
            if (s_Instance == this) s_Instance = null;
        }

        #endregion

        #endregion

        #region View-Related Methods

        public void OnBeforeRender()
        {
            _fbh.Prepare(ViewportBounds.Size);
        }

        public void OnAfterRender()
        {
            HasRendered = true;

            // The pixels are read back on the render thread while the finished frame is still in
            // the bound framebuffer.
            CopyResultToBuffer();
            EFIS.WasRenderedLastFrame = true;
        }

        internal void CopyResultToBuffer()
        {
            lock (_imageLock)
            {
                // Since we're always writing to the FrameBuffer now, we can just READ from the FBO, as opposed to the old blitting
                var view = ViewportBounds;
                // Writes width × height × 4 bytes from the buffer start; this fits because the
                // buffer is sized for a full-screen frame.
                GL.ReadPixels(0, 0, view.Width, view.Height, PixelFormat.Rgba, PixelType.UnsignedByte, s_PixelsBuffer);
            }
        }

        internal void BlitFrameBuffer(SKCanvas canvas)
        {
            // Nothing is drawn until a first frame has completed.
            if (!HasRendered || View == null || !View.IsActive || canvas == null)
            {
                return;
            }

            try
            {
                lock (_imageLock)
                {
                    canvas.DrawBitmap(_blitImg, _srcRect, _screenRect, _blitPaint);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Context3D.BlitFrameBuffer() - exception: {0}", ex);
            }
            finally
            {
                // Runs even when drawing throws, so the view is told about every blit that got
                // past the guard.
                View.OnBlitted(canvas);
                IsImageReady = false;
            }
        }

        #endregion

        /// <summary>
        /// Returns true whenever the renderer is loaded and a pass was attempted, even if no new
        /// frame came out; it returns false while terrain is missing or the renderer is not loaded.
        /// </summary>
        public bool Render()
        {
            if (IsHiRezTerrainMissing)
            {
                // Example: if data is present on the first pass, the flag becomes false but this
                // pass still returns false, and the next pass proceeds.
                IsHiRezTerrainMissing = !ElevationService.Instance.IsElevationDataAvailable();
                return false;
            }

            if (_renderer != null)
            {
                // Load is retried on each pass until IsLoaded is true; _PrepareRenderer does
                // nothing once _IsReadyToRender is false.
                if (!_renderer.IsLoaded)
                {
                    _PrepareRenderer();
                }

                if (_renderer.IsLoaded)
                {
                    if (_Render())
                    {
                        IsImageReady = true;
                    }

                    return true;
                }
            }
            return false;
        }

        #region Render-Methods

        // This can be used for window context switching.
        private void _PrepareRenderer()
        {
            if (_IsReadyToRender)
            {
                // Real-view content may not appear until 7 s after the load starts.
                Renderer3D.Content.EarliestTimeForRealview = Time.ApplicationTime + Time.FromSeconds(7);

                _renderer.Load();

                _fbh.Configure(ViewportBounds.Size);
            }
        }

        public void MakeContextCurrent()
        {
            _fbh.MakeCurrent();
        }

        private bool _Render()
        {
            // All three gates must pass: a renderer exists, no dispose has begun, and
            // EarliestRender has elapsed.
            if (_renderer != null && _IsReadyToRender && Time.ApplicationTime > EarliestRender)
            {
                // On the first gated render, _PrepareRenderer runs again, reloading and
                // reconfiguring the framebuffer even if Render already did so.
                if (!_isRendererInitiailized)
                {
                    _isRendererInitiailized = true;

                    _PrepareRenderer();
                }

                // Do not render unless the camera moved, or a certain amount of time has passed (so we won't waste cpu cycles)
                if (_renderer.UpdateCamera() || _renderer.IsDirty || ForceNextRender || Time.ApplicationTime > _maxTimeBeforeNextRender)
                {
                    // Counts only renders that pass the change/interval gate; the first one logs
                    // each step.
                    this.RenderCount2++;
                    bool isFirst = RenderCount2 == 1;

                    if (isFirst)
                        Log.Info("Context3D.Render() - started, first time: {0}, {1}", ForceNextRender, ViewportBounds);

                    // Example: RenderSpeed 4 means an unchanged scene is drawn again 50 ms after
                    // this render.
                    int msDelay = _renderIntervals[(byte)Settings3D.Instance.RenderSpeed];
                    _maxTimeBeforeNextRender = Time.ApplicationTime + Time.FromMilliseconds(msDelay);

                    OnBeforeRender();

                    if (isFirst) Log.Info("Context3D.Render() - step1, first time");

                    // The viewport starts at the framebuffer origin, matching the region that
                    // CopyResultToBuffer reads.
                    GL.Viewport(0, 0, ViewportBounds.Width, ViewportBounds.Height);

                    if (isFirst) Log.Info("Context3D.Render() - step2, first time");

                    // Shutdown is rechecked between GL steps so the thread can stop before issuing
                    // more GL calls during exit.
                    if (CurrentState.App.IsShuttingDown)
                        return false;

                    if (_renderer.Render(ForceNextRender, isFirst))
                    {
                        if (isFirst) Log.Info("Context3D.Render() - Render success");

                        // Cleared only after success; a failed render keeps the force flag for the
                        // next pass.
                        ForceNextRender = false;

                        if (CurrentState.App.IsShuttingDown)
                            return false;

                        // Blocks until the GPU finishes, so the ReadPixels in OnAfterRender sees
                        // the complete frame.
                        GL.Finish();

                        if (isFirst) Log.Info("Context3D.Render() - Render Finishing..");

                        if (CurrentState.App.IsShuttingDown)
                            return false;

                        OnAfterRender();

                        if (isFirst) Log.Info("Context3D.Render() - Render completed");

                        if (CurrentState.App.IsShuttingDown)
                            return false;

                        return true;
                    }
                    else
                    {
                        if (isFirst) Log.Info("Context3D.Render() - aborted Render");
                    }
                }
                else
                {
                    // Reports that no new frame was produced on this pass.
                    EFIS.WasRenderedLastFrame = false;
                }
            }
            return false;
        }

        #endregion

        #region RenderThread

        /// <summary>
        /// One-shot and static: the render thread invokes it before a render and then clears every
        /// subscriber.
        /// </summary>
        public static event Action OnBeforeNextRender;

        /// <summary>
        /// The loop exits on app shutdown or once disposed; exceptions in one pass are logged and the loop
        /// continues.
        /// </summary>
        private void _RenderThread()
        {
            EFIS.IsLoadingContent = true;

            try
            {
                int msecDelay = 3;
                if (CurrentState.App.MessageControl != null)
                {
                    CurrentState.App.MessageControl.AddMessage(msecDelay, "Loading EFIS...");
                }

                Log.Info("Starting Context3D Render Thread: {0} x {1}", ViewportBounds.Size.Width, ViewportBounds.Size.Height);
                _isThreadRunning = true;

                // Created here on the render thread, so members that use _renderer or _fbh must
                // expect null until this point.
                _renderer = new Renderer3D(this);
                _fbh = FrameBufferHandler.GetOrCreate(this, ViewportBounds.Size);

                var elevationPoint = ElevationService.Instance.GetElevation(0, false, AviationMap.Instance.CenterLocation);

                // Example: ground at 1,500 ft gives a safe elevation of 3,500 ft and a danger
                // elevation of 4,500 ft.
                _renderer.Terrain.SafeElevation = elevationPoint.Feet + 2000f;  // default 3000; less is more searching for turns, greater is leveling off quicker
                _renderer.Terrain.DangerElevation = elevationPoint.Feet + 3000f;

                Utilities.ThreadSleep(100);

                int retries = 0;

                // While waiting, the loop polls every 120 ms; once the map exists it pauses
                // another 250 ms before its first render.
                bool waitingForELE = Terrain3D.ElevationMap == null;

                while (true)
                {
                    // Dispose sets this, so the thread ends within one loop iteration after
                    // disposal.
                    if (IsDisposed)
                    {
                        _isThreadRunning = false;
                        return;
                    }

                    if (waitingForELE)
                    {
                        if (Terrain3D.ElevationMap != null)
                        {
                            waitingForELE = false;

                            Utilities.ThreadSleep(250);
                        }

                        Utilities.ThreadSleep(120);
                    }
                    else
                    {
                        try
                        {
                            if (CurrentState.App.IsShuttingDown)
                            {
                                // closing app..
                                Log.Info("Context3D - Thread shutting down on App Exit...");

                                _isThreadRunning = false;
                                return;
                            }

                            // With no active view, the loop polls every 40 ms instead of
                            // rendering.
                            if (!IsActive)
                            {
                                Utilities.ThreadSleep(40);
                                // sure would be nice if it suspended and waited for this guy here instead!

                                IsImageReady = false;
                                continue;
                            }
                            if (IsImageReady)
                            {
                                retries++;

                                if (retries > 70)
                                {
                                    retries = 0;

                                    if (PopupMenu.ActiveInstance == null || !PopupMenu.ActiveInstance._form.Visible)
                                    {
                                        IsImageReady = false;
                                    }
                                }
                            }
                            else
                            {
                                retries = 0;

                                if (OnBeforeNextRender != null)
                                {
                                    OnBeforeNextRender();
                                    OnBeforeNextRender = null;
                                }

                                _DoRender();
                            }
                        }
                        catch (Exception ex)
                        {
                            // One failed pass is logged and the loop carries on with the next one.
                            Log.ErrorLimited("Context3D.RenderThread() - exception: {0}", ex);
                        }

                        // Cleared after the first iteration past the elevation wait, whether or
                        // not that iteration rendered.
                        if (EFIS.IsLoadingContent)
                        {
                            EFIS.IsLoadingContent = false;
                        }

                        // The 10 ms pause between passes caps how fast the loop spins.
                        Utilities.ThreadSleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("Context3D.RenderThread() - exception: {0}", ex);
            }
            finally
            {
                EFIS.IsLoadingContent = false;
            }
        }

        public static bool IsImageReady
        {
            get { return false; }
            set
            {
            }
        }

        // Shortcut to old Activity
        private void _DoRender()
        {
            // Skips while inactive, disposed, mid-pass, closing, or before the app reports that
            // rendering has started.
            if (!IsActive || IsDisposed) return;

            if (Time.ApplicationTime < _drawTimeout) return;
            if (Time.ApplicationTime < _closePendingTimeout) return;

            if (CurrentState.HasRenderingStarted == false)
                return;

            _2DoRender();
        }

        public int RenderCount = 0;
        public int RenderCount2 = 0;

        public bool ForceNextRender = false;

        bool _isRendererInitiailized = false;

        private void _2DoRender()
        {
            if (_drawTimeout.Milliseconds != 0)
            {
                Log.WarnLimited("Draw3D - Timed out!: {0}", _drawTimeout);
            }

            // The 3 s deadline marks a pass as in progress for Dispose and _DoRender; the finally
            // block resets it to Zero even when Render throws.
            _drawTimeout = Time.ApplicationTime + Time.FromMilliseconds(3 * 1000);

            try
            {
                this.RenderCount++;
                this.Render();
            }
            catch (Exception ex)
            {
                Log.Warn("Draw3D - exception: {0}", ex);
            }
            finally
            {
                _drawTimeout = Time.Zero;
            }
        }
        #endregion

        /// <summary>
        /// Set when the render thread starts; cleared when it exits for disposal or app shutdown.
        /// </summary>
        private bool _isThreadRunning = false;
    }
}
