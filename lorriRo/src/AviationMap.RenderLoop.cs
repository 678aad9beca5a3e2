/*
 * Drives the aviation map's rendering through two cooperating loops. RenderAviationMap is called
 * repeatedly and throttled. It closes every Renderer.OnBeginPreparations with either
 * OnPreparationsFailed or OnPreparationsComplete. Under the graphics lock it may build a
 * RenderRequest snapshot, which RenderMapRequestCreate publishes as _activeMapRequest under
 * _activeMapRequestLock. RenderMapLoop, which its comments place on a background thread, draws a
 * request only when _activeMapRequest is a different object from the last one it took. The two
 * sides coordinate through the flags _isRenderMapInProgress, _abortInProgressRender and
 * _mapChanged. MonitorRenderMapLoop compares call counters between its own calls to detect a
 * stalled loop. Vector layers are registered once in _allVectorLayers, and stop-rendering requests
 * are keyed by their source object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;
using lorriRo.Data;
using static lorriRo.GPS;
using static lorriRo.NavDB;
using lorriRo.MapLayers;
using Microsoft.Maui.Graphics.Platform;
using Size = System.Drawing.Size;

using System.IO;
using System.Security.Principal;
using static lorriRo.FBO;
using Color = System.Drawing.Color;

namespace lorriRo {
    public partial class AviationMap  {
        #region RenderAviationMap...

        /// <summary>
        /// Returns true only when _RenderAviationMap produced a frame. Every early exit returns
        /// false without opening a preparation bracket with the renderer.
        /// </summary>
        public bool RenderAviationMap() {
            // IsAwaitingRender stays true until Renderer.Frame reaches the frame number that the
            // last OnPreparationsComplete stored in _awaitingGLFrame.
            if (this.IsAwaitingRender) return false;            // prevent reentrancy on fast redraws, while we're still rendering
            // MonitorRenderMapLoop compares this counter against its saved copy, so it must rise
            // on every entry that passes the guard above. Otherwise the monitor reports a stall.
            _callsToRenderAviationMap++;
            _map.RenderCallCount++;
            // Persists state on every hundredth counted call, for example the 100th and the 200th.
            if ((_callsToRenderAviationMap % 100) == 0) CurrentState.PersistentState.SaveIfNeeded(false);

            // Stamped before the background and disabled checks, so the monitor's stall text shows
            // the last attempt even when nothing was drawn.
            _lastCallToRenderAviationMapTime = Time.ApplicationTime;

            if (CurrentState.App.IsApplicationInBackground) return false;       // GPS/Audi has been paused, wait.        
            if (CurrentState.App.IsMapRenderingDisabled) {
                // Each call while disabled re-checks the databases. Rendering resumes on the next
                // call after AreDatabasesValid returns true, but this call still returns false.
                CurrentState.App.IsMapRenderingDisabled = !CurrentState.App.AreDatabasesValid();
                return false;
            }

            if (ImageManager == null) return false;
            // A second check of the same condition as the guard at the top of the method.
            if (this.IsAwaitingRender) Log.CodingError("Why are we Preparing too soon?");

            // NOTE: If we don't call 'EndPreparations()', rendering will pause forevermore...!
            if (!Renderer.OnBeginPreparations("RenderAvMap-Begin", out int preparationFrame)) {
                // Every exit after a successful OnBeginPreparations must reach
                // OnPreparationsFailed or OnPreparationsComplete. A false result of
                // _RenderAviationMap takes the failed path.
                Renderer.OnPreparationsFailed("RenderAvMap-Failed");
                return false;
            }

            // Do the rendering now and notify caller.
            var done = _RenderAviationMap();
            // Any false result, whether from the throttle, an abort, EFIS first-time updating,
            // instruments being off or a caught exception, closes the bracket on the failed path.
            if (!done) Renderer.OnPreparationsFailed("RenderAvMap-Failed");
            if (done) {
                // Ends the refresh that RefreshEntireUI requested, because the frame that just
                // succeeded has already marked every visible control dirty.
                _isRefreshingUI = false;
                // Stores the frame to wait for in _awaitingGLFrame. IsAwaitingRender then blocks
                // further calls until the renderer reaches that frame.
                Renderer.OnPreparationsComplete("RenderAvMap-Success", out _awaitingGLFrame);
                // ImagePainted fires outside _eventLock, while the one-shot ImagePaintedOnce
                // handlers below run inside it.
                ImagePainted?.Invoke();

                // Grab list of Action delegates to perform after image is rendered, and remove from list. 
                // This should also clear the event handler.
                try {
                    Lock.Execute(_eventLock, "AvMap.RenderAvMap", () => {
                        // The count is taken before the handlers run, so only that many entries
                        // are removed. Handlers appended while the loop runs are kept for the next
                        // successful frame. A handler that throws stops the loop before
                        // RemoveRange.
                        var count = ImagePaintedOnce.Count;
                        if (count > 0) {
                            for (int i = 0; i < count; ++i) ImagePaintedOnce[i]();
                            ImagePaintedOnce.RemoveRange(0, count);
                        }
                        var width = Presentation.Size.Width;
                        // The width is capped, so a 5000 px presentation is measured as 4096 px.
                        if (width > 4096) width = 4096;
                        // Example: at 0.5 ft per pixel with a width of 2000 px, the screen spans
                        // 1000 ft.
                        ApproximateScreenWidthDistance = Distance.FromFeet(CurrentApproxDistancePerPixelX().Feet * width);
                        _NotifyUserOfNextExpiredChart();
                    }, 300);
                }
                catch (Exception ex) {
                    Log.Warn("Exception on 'ImagePaintedOnce' handler: {0}", ex);
                }
            }
            return done;
        }

        // Performs the rendering of the entire aviation map.
        private bool _RenderAviationMap() {
            // Returns false when the frame is declined and true once the locked work below has
            // run, including in instruments mode.
            try {
                Time.UpdateApplicationTime();
                if (!IsRendering) return false;

                // Limit the UI updates to (for example) 66 hz.
                if (Time.ApplicationTime < _timeToUpdateUI) return false;
                // The next slot is reserved before the abort and EFIS checks, so a declined frame
                // still uses up its interval. For example, with a 15 ms interval, a call at 1000
                // ms pushes the next allowed update to 1015 ms.
                _timeToUpdateUI = Time.ApplicationTime + Time.FromMilliseconds(PerfIntervals.UI);

                // We added this because we don't want to lose interactivity on the Map on 
                // Tap Hold, but still we don't want to render the map.
                if (_abortInProgressRender) {
                    _abortInProgressRender = false;                         // forces recreation of 'RenderRequest' per next thread 'RenderMapLoop()': 
                    return false;
                }
                if (CurrentState.App.IsEfisUpdatingFirstTime) {
                     // don't TOTALLY lock out UI events, GPS Lat/Lon/Altitude gets set by UI Thread updates, but sometimes won't update the display (NextGps)
                    return false;
                }

                // ImagePainting fires only for frames that pass the throttle, abort and EFIS
                // checks.
                ImagePainting?.Invoke();

                if (IsInstrumentsMode) {
                    RenderInstrumentsMode();
                    return true;    // return 'true' so we can capture all the nifty performance counters in 'DateTime Gps' event...
                }
                // Request creation and map-control rendering both run while
                // Constants.GraphicsRenderingLock is held.
                Lock.Execute(Constants.GraphicsRenderingLock, "AvMap._RenderAvMap", () => {
                    // Any abort raised after the check above is cleared here, before this frame
                    // does its work.
                    _abortInProgressRender = false;

                    #region Auto-TrackUp if airplane moves off-screen by itself.
                    // Auto-tracking is considered only while the map is not already following the
                    // airplane.
                    if (!_trackingAirplane) {
                        var inMotion = AirplaneSpeed.Knots > 12;
                        var autoTrackIntervalMsec = this.AutoTrackIntervalMsec;
                        // && binds tighter than ||, so Enabled always qualifies, while
                        // EnabledWhenInMotion qualifies only above 12 knots.
                        var autoTrack = this.AutoTracking == AutoTrackMode.Enabled ||
                                        inMotion && this.AutoTracking == AutoTrackMode.EnabledWhenInMotion;
                        // In track-up orientation while moving, an aircraft inside ExtendedGeoMbr
                        // forces auto-track whatever the AutoTracking setting is.
                        if (inMotion && CurrentState.Settings.MapOrientation == Map.OrientationMode.TrackUp) {
                            if (_map.MapInfo.ExtendedGeoMbr.ContainsCoord(CurrentState.Aircraft.Location)) {
                                autoTrack = true;
                            }
                        }

                        // These views veto auto-track even when it was forced above.
                        if (this.IsZoomedAirportView || this.IsNonGeorefPlatesMode || this.IsSketchMode || this.IsInstrumentPanelMode || UI.Instance.AreContextOptionsShowing) {
                            autoTrack = false;
                        }

                        // Re-tracking also needs georef mode and more idle time since the last
                        // touch than AutoTrackIntervalMsec. Example: with an interval of 10000 ms,
                        // a touch 8 s ago keeps the user's view, while one 11 s ago recenters the
                        // map.
                        if (autoTrack && (Time.ApplicationTime - this.LastTouchTime).Milliseconds > autoTrackIntervalMsec && this.IsGeorefMode) {
                            // Clears any fixed track-up angle before tracking starts again, and
                            // SetMapChanged forces a new request.
                            this.FixedTrackUpAngle = Angle.Null;
                            this.TrackingAirplane = true; 
                            this.SetMapChanged("TrackingAirplane");
                        }
                    }
                    #endregion

                    // A request is considered on a map change, when the refresh deadline has
                    // passed, or while the base image is zoomed or transformed.
                    if (MapChanged || Time.ApplicationTime > _nextRefresh || ImageManager.BaseZoom != 1f || ImageManager.IsBaseTransformed) {
                        if (Time.ApplicationTime > _earliestTimeToRefreshMap) {
                            // A new request is made only when none exists yet, or when the map is
                            // neither processing nor awaiting a render. Setting
                            // IsProcessingRequest makes later frames skip creation until that flag
                            // is cleared.
                            if (_activeMapRequest == null || (!_map.IsProcessingRequest && !_map.IsAwaitingRender)) {
                                _map.IsProcessingRequest = true;

                                DebugTimer.StartEvent("1.1 RendrMapReqCreate");
                                var autoRefreshMsec = AutoRefreshMsec;

                                // While a fast-refresh window is set, the interval is capped at
                                // MaxFastMapAutoRefresh. Once the window expires it is cleared,
                                // but the current frame still uses the cap.
                                if (FastAutoRefreshExpiration.Milliseconds > 0) {
                                    if (Time.ApplicationTime > FastAutoRefreshExpiration)
                                        ClearFastAutoRefreshExpiration();
                                    if (autoRefreshMsec > PerfIntervals.MaxFastMapAutoRefresh)
                                        autoRefreshMsec = PerfIntervals.MaxFastMapAutoRefresh;
                                }

                                // Example: a 1000 ms interval becomes 1400 ms while RealPlan is
                                // active.
                                if (RealPlan.IsActive)
                                    autoRefreshMsec += 400;
                                _nextRefresh = Time.ApplicationTime + Time.FromMilliseconds(autoRefreshMsec);

                                var reason = MapChanged ? "MapChanged" : "AutoRefresh";

                                // Create 'RenderRequest' object that is consumed in the "backgroundThread", 
                                // where the actual drawing happens, and the image to the 'AviationMap' form gets generated.  Sets:
                                // '_activeMapRequest' (for next time in spefically 'SlimDX' thread that draws it to the 'AviationMap' form)
                                RenderMapRequestCreate(reason);

                                DebugTimer.EndEvent("1.1 RendrMapReqCreate");
                            }
                        }
                    }

                    // The ADS-B transmit state is copied into the layer manager on every frame
                    // that reaches this point.
                    ImageLayerManager.IsAdsbTransmissionActive = Adsb.AdsbDevice.IsTransmissionActive;    // piggyback on Map Rendering process
                    // For each control that is visibile, attempt to render it.
                    lock (MapControlsLock) {
                        DebugTimer.StartEvent("1.2 RenderControl");
                        // Rebuilt on every frame, this list gathers the controls drawn straight to
                        // screen, which skip RenderIfNeeded here.
                        _directInstrumentsThisFrame.Clear();
                        MapControl.UpdateFlicker();
                        for (int i = 0; i < MapControls.Count; i++) {
                            var control = MapControls[i];
                            if (control == null || !control.Visible) continue;
                            // Visible controls are marked dirty while a full refresh is pending,
                            // even the ones skipped below.
                            if (_isRefreshingUI) control.IsDirty = true;
                            if (control == this.TopMostMapControl) continue; // hack, render TopMostMapControl directly in lorriRo.Map.Map.Render() below.
                            if (control.IsRenderedDirectToScreen) {
                                _directInstrumentsThisFrame.Add(control);
                                continue;
                            }
                            control.RenderIfNeeded();   // be kind and call rendering functions.
                        }
                    }
                    // The return leaves only the lambda, so the method still returns true. It also
                    // skips closing the "1.2 RenderControl" timer event.
                    if (CurrentState.App.IsEfisUpdatingFirstTime) {
                        // don't TOTALLY lock out UI events, GPS Lat/Lon/Altitude gets set by UI Thread updates, but sometimes won't update the display (NextGps)
                        return;
                    }
                    DebugTimer.EndEvent("1.2 RenderControl");
                    return;
                }, 0300);
                return true;
            }
            catch (Exception ex) {
                // Any exception is logged and followed by a forced garbage collection. Returning
                // false sends the caller down the failed-preparations path.
                Log.Exceptions.Log("RenderMap", ex);
                GC.Collect();
                return false;
            }
        }

        /// <summary>
        /// Marks every control dirty, including invisible ones. The flag then keeps visible
        /// controls dirty during the next frame until a successful RenderAviationMap clears it.
        /// </summary>
        public void RefreshEntireUI() {
            lock (MapControlsLock) foreach (var control in MapControls) control.IsDirty = true;
            _isRefreshingUI = true;
        }
        #endregion

        #region Invoke Main Thread...
        public bool IsAwaitingRender {
            get { return Renderer.Frame < _awaitingGLFrame; }
        }
        /// <summary>
        /// Returns true whenever the flag is clear. MonitorRenderMapLoop can force that flag to
        /// false when it detects lag.
        /// </summary>
        private bool _IsReadyToApplyAsyncResult() {
            return !_isRenderAviationMapInProgress; // don't want this thread to process over top of the other
        }

        /// <summary>
        /// When Platform.Instance is null, the method is dropped without running.
        /// </summary>
        public void ExecuteOnNextTick(System.Action method) {
           if (Platform.Instance != null) {
                Platform.Instance.ExecuteOnNextTick(method);
            }
        }

        /// <summary>
        /// Runs inline on the main thread. From any other thread it queues the method and returns
        /// without waiting.
        /// </summary>
        public void ExecuteOnMainThread(System.Action method) {
            if (Thread.CurrentThread == CurrentState.MainThread) {
                method();  // if we are already on the main thread, just do it
                return;
            }
            ExecuteOnNextTick(method);
        }

        /// <summary>
        /// A blocking variant of ExecuteOnMainThread that polls every PerfIntervals.InvokeUI until
        /// the queued method has finished.
        /// </summary>
        public void InvokeOnMainThread(string reason, System.Action method) {
            if (Thread.CurrentThread == CurrentState.MainThread) {
                method();  // if we are already on the main thread, just do it
                return;
            }
            Log.Info("Invoke On Main Thread: {0}", reason);
            try {
                // This local is captured by the queued lambda, written on the main thread and
                // polled here.
                var isMethodComplete = false;
                ExecuteOnNextTick(() => {
                    try {
                        method();
                    }
                    finally {
                        // Set in finally so that a method which throws still ends the wait. The
                        // exception itself is raised on the main thread, not here.
                        isMethodComplete = true;
                    }
                });
                // This can theoretically hang forever.
                while (!isMethodComplete) {
                    Utilities.ThreadSleep(PerfIntervals.InvokeUI);
                }
            }
            catch (Exception ex) {
                // Catches only failures from queuing or sleeping on this thread.
                Log.Warn("InvokeOnMainThread() - exception: {0}, {1}", reason, ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Returns the stall descriptions, or an empty string when there are none. It depends on
        /// being called periodically, since each check compares a counter with the value saved on
        /// the previous call.
        /// </summary>
        private string MonitorRenderMapLoop() {
            if (CurrentState.App.IsMapRenderingDisabled) return "";
            var reasons = "";
            // A stall means no counted RenderAviationMap call has happened since the monitor last
            // ran while presentation was rendering.
            if (Presentation.IsRendering && (_lastMapControlRenderCount == _callsToRenderAviationMap)) {
                _renderingLagCountMap++;
                reasons += $"MCtrlRender stag at {_lastMapControlRenderCount.ToString()} @ {_lastCallToRenderAviationMapTime.ToString()}, " +
                           $"TC={_drawMapControlTimerTicks.ToString()}, RM={_isRenderMapInProgress.ToString()}, RAvM={_isRenderAviationMapInProgress.ToString()}\n";
                // Without EFIS active, the first stall resets the in-progress flags. With EFIS
                // active, it takes two consecutive stalled checks.
                if (_renderingLagCountMap >= 1 && (!EFIS.Instance.IsActive || _renderingLagCountMap >= 2)) {
                    Log.Warn("MonitorRenderAviationMapLoop() - lag detected, attempting to fix it: {0}", _renderingLagCountMap);
                    _isRenderAviationMapInProgress = false;
                    _isRenderMapInProgress = false;
                }
            }
            else {
                _renderingLagCountMap = 0;
                // The baseline moves only on checks that find no stall, so one stalled stretch
                // keeps adding to the lag count.
                _lastMapControlRenderCount = _callsToRenderAviationMap;
            }
            // RenderMapLoop increments this counter at the top of every pass, including passes
            // that only sleep. If it has not changed, the loop is not cycling, and the GIS thread
            // is started again on each such check.
            if (_lastMapRenderCount == _gisRenderMapLoopCount) {
                _renderingLagCountGis++;
                reasons += $"\nGIS Map Rendering stagnant at {_lastMapRenderCount.ToString()} @ {_lastGisRenderMapLoopTime.ToString()}, " +
                           $"TC={_drawMapControlTimerTicks.ToString()}, RM={_isRenderMapInProgress.ToString()}, RAvM={_isRenderAviationMapInProgress.ToString()}";
                Log.ErrorLimited("MonitorRenderMapLoop2() - first fix failed, attempting to fix it again.");
                _StartGisRenderingThread();
            }
            else {
                _renderingLagCountGis = 0;
                _lastMapRenderCount = _gisRenderMapLoopCount;
            }
            return reasons;
        }

        public bool IsOnNextMapRenderNull => this.OnNextMapRender == null;
        /// <summary>
        /// Each of these one-shot events is cleared before it is invoked, so a handler that
        /// subscribes again is queued for a later render instead of recursing.
        /// </summary>
        public event System.Action OnBeforeNextMapRender;
        public event System.Action OnNextMapRender;
        /// <summary>
        /// After the next render, this event is promoted to OnNextMapRender and a map change is
        /// set, so its handlers run after the render that follows.
        /// </summary>
        public event System.Action OnMapRenderAfterNext;

        #region RenderMapLoop

        // The render loop. Care should be taken to render to '_renderingGraphic' and not to directly 
        // modify 'base'.
        private void RenderMapLoop() {
            // Holds the last request drawn. A request is drawn only when _activeMapRequest is a
            // different object, so publishing a new instance is what triggers a render.
            Map.RenderRequest request = null;

            while (true) {
                // The loop's only exit.
                if (CurrentState.App.IsShuttingDown) return;

                _gisRenderMapLoopCount++;
                _lastGisRenderMapLoopTime = Time.ApplicationTime;

                Time.UpdateApplicationTime();

                if (CurrentState.App.IsApplicationInBackground) {
                    Utilities.ThreadSleep(70);
                }
                else if (!Presentation.IsRendering) {
                    Utilities.ThreadSleep(PerfIntervals.SleepOnPaused);
                }
                else if (!UI.HasUserAcceptedDisclaimer) {
                    Utilities.ThreadSleep(40);
                }
                else {
                    // In full-screen EFIS the continue goes back to the top of the loop without
                    // reaching the sleep at the end, until the 5 s deadline passes.
                    if (EFIS.Instance.IsActive && EFIS.Instance.IsFullScreen) {
                        // EFIS full-screen mode, so only refresh every 5 seconds to make the computer more responsive.
                        if (Time.ApplicationTime < _earliestTimeToRenderInFullScreenEFIS) continue;
                        _earliestTimeToRenderInFullScreenEFIS = Time.ApplicationTime + Time.FromSeconds(5);
                    }
                    try {
                        // The projection is recomputed before a request is taken up.
                        if (_isProjectionDirty) _ComputeProjection();

                        // A pending abort blocks pickup. The finally block clears the flag, so a
                        // request is taken up on a later pass.
                        if (_activeMapRequest != null && request != _activeMapRequest && !_abortInProgressRender) {
                            // *** MAP REQUEST FOUND, RENDER NOW ***

                            if (OnBeforeNextMapRender != null) {
                                var tempAction = OnBeforeNextMapRender;     // prevent infinitly recursive calls to same event
                                OnBeforeNextMapRender = null;
                                tempAction();
                            }

                            // Look for a new rendering request object ('RenderRequest')
                            // or '_activeMapRequest' can be set in 'RenderMapRequestCreate()'.
                            Lock.Execute(_activeMapRequestLock, "AvMap.RenderMapLoop", () => {
                                // Read again under the lock, because a newer request may have been
                                // published since the check above.
                                request = _activeMapRequest;
                            }, 300);

                            if (request != null) {
                                // *** DO THE GIS 'MAP' RENDERING HERE ***
                                // *** DO THE GIS 'MAP' RENDERING HERE ***

                                var giveUpApproxTime = Time.ApplicationTime + Time.FromMilliseconds(400);
                                // Waits up to about 400 ms for GL layer drawing and the pending
                                // frame, yielding with ThreadSleep(0). On timeout it logs the
                                // problem and renders anyway.
                                while (SKGLRenderer.IsRenderingMapLayersNow || this.IsAwaitingRender) {
                                    if (Time.ApplicationTime > giveUpApproxTime) {
                                        Log.CodingError("RenderMapLoop() - timed out waiting for SKGLRendering to complete.");
                                        break;
                                    }
                                    Utilities.ThreadSleep(0);
                                }
                                // Read by RenderMapRequestCreate and MonitorRenderMapLoop, and
                                // cleared in the finally block after every pass.
                                _isRenderMapInProgress = true;
                                _lastGisRenderMousePosition = Platform.Instance.MousePosition;

                                RenderBegin?.Invoke(_activeMapRequest);

                                DebugTimer.StartEvent("2.1 RenderMap");
                                // GL mode is switched off both before and after the GIS render.
                                Bitmap.IsGLMode = false;
                                _map.Render(request);
                                DebugTimer.EndEvent("2.1 RenderMap");

                                // Sector and elevation caches are trimmed after each render,
                                // except while RealPlan is active.
                                if (!RealPlan.IsActive) {
                                    SectorTreeRegistry.CleanCaches();
                                    Elevations.ElevationService.Instance.CleanCaches();
                                }
                                Bitmap.IsGLMode = false;
                                if (OnNextMapRender != null) {
                                    var tempAction = OnNextMapRender;
                                    OnNextMapRender = null;
                                    tempAction();
                                }
                                if (OnMapRenderAfterNext != null) {
                                    OnNextMapRender = OnMapRenderAfterNext;
                                    OnMapRenderAfterNext = null;
                                    SetMapChanged("OnMapRenderAfterNext");
                                }
                                // The quick-draw override lasts for a single rendered request.
                                CurrentState.App.ForceNextQuickDraw = false;
                            }
                        }
                        else if (!_mouseIsDown) {
                            // Do this more than one way to ensure it is rendered most often.
                            _map.RenderThrobbingLayer();
                        }
                        // Outstanding renderer tasks are awaited on both branches, whether or not
                        // a request was drawn.
                        if (Renderer.CurrentTaskCount > 0) Renderer.AwaitAllTasksCompleted();
                    }
                    catch (Exception ex) {
                        Log.Exceptions.Log("ApplyAsyncResults", ex);
                    }
                    finally {
                        // Runs after every non-sleeping pass, even one that drew nothing. This
                        // resets the move, in-progress and abort flags.
                        _mapMoved = false;
                        _isRenderMapInProgress = false;
                        _abortInProgressRender = false;
                    }
                    Time.UpdateApplicationTime();

                    Utilities.ThreadSleep(PerfIntervals.SleepAfterMapRender);   // DON'T REMOVE OR CHANGE, WILL PROBABLY CAUSE A RARE HARD HANG OF AVIATION MAP CONTROL!
                    // after maprender, enable touch after first gps/rendering update, 
                    // key here is to ensure gps was initailized with complete state before allowing 'tap' or manual map positions that could be wrong
                    if (this.IsTouchDisabledUntilNextRender)
                        IsTouchDisabledUntilNextRender = false;
                }
            }
        }

        private void _LogLayerResults() {
        }

        #endregion

        #region RenderMapRequestCreate
        /// <summary>
        /// Builds a RenderRequest snapshot of the current view state and publishes it as
        /// _activeMapRequest, clearing _mapChanged. The new object is what RenderMapLoop reacts to.
        /// </summary>
        private void RenderMapRequestCreate(string reason) {
            try {
                if (_trackingAirplane != _lastRenderRequestTrackingMode) {
                    _lastRenderRequestTrackingMode = _trackingAirplane;
                }
                Lock.Execute(_activeMapRequestLock, "AvMap.RenderMapRequestCreate", () => {
                    // Only logs this case. The loop keeps drawing the request object it already
                    // holds and picks up this one afterwards.
                    if (_isRenderMapInProgress) {
                        Log.Info("RenderMapRequestCreate() - called while last render still in progress.");
                    }
                    // Create 'RenderRequest' object that actually is drawn in a different "backgroundThread":
                    var mode = this.Mode;
                    // Updates _rotation, which is copied into the request further down.
                    DetermineRotation(false);

                    // 'RenderRequestProjection' is a copy of the 'CurrentProjection'
                    // that is better suited as a multi-thread rendering request object that doesn't allow the 
                    // 'CurrentProjection' to be partially copied during its render, and just be completely crazy.
                    var request = new Map.RenderRequest(s_RequestProjection) {
                        Reason = reason,
                        GpsLocation = _airplaneLocation.Location,
                        GpsSpeed = this.AirplaneSpeed,
                        GpsAltitude = _airplaneAltitude,
                        GpsCourse = _airplaneCourse,
                        CenterOnGpsLocation = (_trackingAirplane && !lorriRo.UI.Instance.IsPlateBrowserShowing),
                    };

                    var mapCenter = CenterLocation;
                    // Writes the live projection into the request's own projection object, so
                    // later changes to Projection do not reach the request.
                    Projection.CopyTo(request.Projection);

                    // When following the GPS, a zero-rotation projection is prepared around the
                    // current center. CenterOnLocation then derives a new center from the GPS
                    // position, speed and heading.
                    if (request.CenterOnGpsLocation) {
                        // self compute a zero projection
                        _map.ZeroProjection.PreCompute(request.ZoomLevel, mapCenter,
                            ImageManager.Size.Width, ImageManager.Size.Height,
                            3272d, this.Scale, Angle.Zero);
                        var heading = Instance.Rotation;
                        // The sign of the map rotation is flipped to give the heading, except in
                        // north-up orientation, where the aircraft course is used instead.
                        heading.BaseUnits *= -1;
                        var center = request.GpsLocation;
                        if (Instance.Orientation == Map.OrientationMode.NorthUp) heading = CurrentState.Aircraft.Course;

                        mapCenter = _map.CenterOnLocation(mapCenter, _map.ZeroProjection, center, request.GpsSpeed, heading,
                            this.Rotation.IsNotZero);

                        request.Projection.MarkCenterDirty(mapCenter); // don't want to recompute ref coordinates
                        request.Projection.PreComputeNext();
                    }
                    request.CenterLocation = mapCenter;
                    request.Rotation = _rotation;
                    request.ZoomLevel = this.ZoomLevel;
                    request.ZoomLevelEquiv = this.ZoomLevelEquiv;
                    request.Scale = this.Scale;
                    request.ScaleEquiv = this.ScaleEquiv;
                    request.ProjectionType = mode.ProjectionType;
                    request.QuickDrawMode = this.QuickDrawMode;
                    request.MapModeTypeValue = (int)MapModeType;
                    request.Orientation = _orientation;

                    // This flag is sticky: it stays set until VectorLayersEnable runs. It is set
                    // when there is no previous request or when the mode type, equivalent zoom or
                    // quick-draw setting differs from the previous request.
                    _vectorLayersDirty = _vectorLayersDirty
                        || _activeMapRequest == null
                        || _activeMapRequest.MapModeTypeValue != request.MapModeTypeValue
                        || _activeMapRequest.ZoomLevelEquiv != request.ZoomLevelEquiv
                        || _activeMapRequest.QuickDrawMode != request.QuickDrawMode;

                    request.Palette = _colorPalette;
                    // IFR mode uses the IFR color. Vector mode without terrain shading uses the
                    // palette's uncolored land color. Every other case uses the standard land
                    // color.
                    request.BackgroundColor = IsIFRMode ? iColors.Map.IFR
                                            : this.MapModeType == ModeType.Vector && !CurrentState.Settings.ShadeTerrainOnMap
                                                ? _colorPalette.LandColor_Uncolored
                                                : iColors.Map.Land;
                    ImageManager.BackgroundColor = request.BackgroundColor;
                    if (_vectorLayersDirty) {
                        _vectorLayersDirty = false;
                        VectorLayersEnable(mode);
                    }
                    // Every registered layer is passed on each request. Enabling and disabling
                    // layers is left to VectorLayersEnable.
                    request.VectorLayers = _allVectorLayers.Values.ToArray();
                    // A raster layer is attached only for mode types ordered at or after Raster,
                    // and only while TileLayer2.IsVisible is true.
                    if (mode.ModeType >= ModeType.Raster)
                    {
                        lorriRo.MapLayers.TileLayer2 tileLayer = _allVectorLayers[VectorLayerType.RasterMap] as TileLayer2;
                        if (TileLayer2.IsVisible) request.RasterLayer = tileLayer;
                    }
                    // Nothing in this method clears _requestedChart2, so the same chart is forced
                    // on each later request.
                    if (_requestedChart2 != null) {
                        _prevSelectedChart2 = _requestedChart2;         // remember even if we loose this chart on 'Render()' for next time
                        request.RequestedRasterChart = _requestedChart2;    // only set by touch users now
                        request.IsForcedRasterChart = true;
                    }
                    else {
                        // Otherwise the best chart is chosen, with the previous selection passed
                        // as a hint.
                        request.RequestedRasterChart =
                            this.SelectRasterChart2(request.RasterLayer, _map, _prevSelectedChart2);
                        request.IsForcedRasterChart = false;
                        // Warnings begin only after at least one GIS render and 7000 ms of
                        // application time. The first 19 misses repeat the search with logging on
                        // and log details. Later misses go to the rate-limited log.
                        if (request.RequestedRasterChart == null && request.RasterLayer != null && 
                            this.RenderGisMapCount > 0 && Time.ApplicationTime.Milliseconds > 7000) {
                            s_ChartNotFoundWarnings++;
                            if (s_ChartNotFoundWarnings < 20) {
                                var chart = SelectRasterChart2(request.RasterLayer, _map, _prevSelectedChart2, true);
                                lorriRo.MapLayers.TileLayer2.IsLogging = true;
                                Log.Warn($"AvaiationMap.RenderMapRequestCreate() - failed to find Best Chart!!: {chart}, {this.RenderGisMapCount}, {CenterLocation}, {ZoomLevel}, {_prevSelectedChart2}, {AircraftState.Current.LookAhead}, {TrackingAirplane},\n  !!!{_map.MapInfo.GeoPoly.ToDisplayString()}");
                            } else {
                                Log.WarnLimited("AvaiationMap.RenderMapRequestCreate() - failed to find Best Chart: {0}, {1}, {2}, {3}, {4}",
                                    this.RenderGisMapCount, CenterLocation, ZoomLevel, _prevSelectedChart2,
                                    _map.MapInfo.GeoPoly);
                            }
                        }
                    }
                    // A null chart does not reset _lastRasterChartName, so coming back to the same
                    // chart after a gap does not raise ChartChanged.
                    if (request.RequestedRasterChart != null && request.RequestedRasterChart.NiceChartName != _lastRasterChartName) {
                        ChartChanged?.Invoke(request.RequestedRasterChart);
                        _lastRasterChartName = request.RequestedRasterChart.NiceChartName;
                    }
                    if (!request.CenterOnGpsLocation && _activeMapRequest != null) {
                        // If we are moving the map manually, abort any previous render request where the map is "too far away",
                        // so user doesn't sit around in the case where _lastGisRenderDistance = 67 feet, zoomed in far far.
                        var ppd = _map.ApproxDistancePerPixelX(_activeMapRequest.CenterLocation);
                        // Measures how far the center moved, in pixels. Example: at 0.5 ft per
                        // pixel, a 600 ft move gives 600 / 1.5 = 400, which is over 300, so the
                        // render in progress is aborted. The +1 keeps a zero scale from dividing
                        // by zero.
                        if ((request.CenterLocation.FindDistance(_activeMapRequest.CenterLocation).Feet / (ppd.Feet + 1)) > 300) {
                            _map.AbortRendering = true;
                        }
                    }
                    // Stamped when the request is published, not when it is drawn.
                    _timeOfLastRenderComplete = Time.ApplicationTime;
                    _mapChanged = false;
                    // Published last, so the loop only ever sees a fully filled request.
                    _activeMapRequest = request;
                }, 300);
            }
            catch (Exception ex) {
                Log.Exceptions.Log("DrawMap", ex);
            }
        }

        /// <summary>
        /// The chart is stored after the abort, and the next RenderMapRequestCreate forces it.
        /// </summary>
        public void RequestSpecificChart(ChartInfoM chart) {
            SetMapChanged("RequestSpecificChart");
            AbortInProgressRender("RequestChart");
            _requestedChart2 = chart;
        }
        #endregion

        #region Setup various MapLayers...

        /// <summary>
        /// Registers three route layers, each under its own key. The RouteLayer variable is reused
        /// for the direct-to layer.
        /// </summary>
        private void RouteLoad() {
            _bootLog.Add(".Setup Route Layer");
            var routeLayerAlternates = new lorriRo.MapLayers.RouteLayerAlternates();
            _AddVectorLayer(VectorLayerType.RouteAlt, routeLayerAlternates);

            var routeLayer = new lorriRo.MapLayers.RouteLayer(VectorLayerType.Route);
            _AddVectorLayer(VectorLayerType.Route, routeLayer);
            
            routeLayer = new lorriRo.MapLayers.RouteLayer(VectorLayerType.RouteDirectTo);
            _AddVectorLayer(VectorLayerType.RouteDirectTo, routeLayer);
        }

        private void _AddVectorLayer(VectorLayerType layerType, lorriRo.Map.VectorLayer layer) {
            _AddVectorLayer(layerType, layer, false, false);
        }

        private void _AddVectorLayer(VectorLayerType layerType, lorriRo.Map.VectorLayer layer, bool isAirspace, bool isSua) {
            // Every layer goes into _allVectorLayers. Only layers that implement IClickableLayer
            // join the clickable list, and among those only airspace layers other than METs and
            // AdsbMETs join AirspaceLayers.
            _allVectorLayers.Add(layerType, layer);
            // We keep a HashSet for quick layer clickable intersection checks:
            var clickableLayer = layer as IClickableLayer;
            if (clickableLayer != null) {
                ClickableLayers.Add(clickableLayer);
                if (isAirspace && layerType != VectorLayerType.AdsbMETs && layerType != VectorLayerType.METs) AirspaceLayers.Add(clickableLayer);
            }
        }

        /// <summary>
        /// Returns null when there is no tile layer, or when FindBestChart throws, in which case
        /// the exception is logged.
        /// </summary>
        private ChartInfoM SelectRasterChart2(lorriRo.MapLayers.TileLayer2 tileLayer, Map map, ChartInfoM prevSelectedChart, bool logging = false) {
            if (tileLayer != null) {
                try {
                    return tileLayer.FindBestChart(AircraftState.Current.Location, AircraftState.Current.LookAhead, 
                            TrackingAirplane, map.MapInfo.GeoPoly, prevSelectedChart, logging);
                }
                catch (System.Exception e) {
                    Log.CodingError("SelectRasterChart2() - exception: {0}, {1}, {2}", logging, AircraftState.Current.Location, e);
                }
            }
            return null;
        }

        public void SetActiveFlightHistory(List<TrackPoint> points) {
            // Ignored when the layer has not been registered.
            if (_allVectorLayers.ContainsKey(VectorLayerType.ActiveFlightHistory)) {
                ((LinesLayer)_allVectorLayers[VectorLayerType.ActiveFlightHistory]).Points = points;
            }
        }
        public void SetAirplaneAltitude(Altitude altitude) {
            // Invalid altitudes are ignored, keeping the last valid value.
            if (altitude.IsValid)
                _airplaneAltitude = altitude;
        }
        public void SetAirplaneLocation(Coordinate location) {
            // Keeps the previous location as the fallback for a null update.
            var systemOffline = _airplaneLocation.Location;
            if (location != _airplaneLocation.Location) {
                var delta = _airplaneLocation.Location.FindDeltaSquared(location);
                _airplaneLocation = new Coordinate.Reference(location);
                // Sub-threshold moves still update the location but do not trigger a redraw.
                if (delta > Projection.FifthPixelSizeSquared) // arbitrary, but removes stuttering due to remote changes in in FBO etc.
                    this.SetMapChanged("SetAirplaneLocation");
            }
            // A null location falls back to the previous position, or to DefaultLocation when that
            // was null too.
            if (_airplaneLocation.Location.IsNull)
            {
                if (systemOffline.IsNull)
                {
                    systemOffline = Coordinate.Reference.DefaultLocation; 
                }
                Log.Warn("AviationMapControl.AirplaneLocation is NULL.  Setting to last valid value: {0}", systemOffline);
                _airplaneLocation.Location = systemOffline;
            }
        }
        /// <summary>
        /// Ends any tap-hold animation and panning state, then requests a redraw so the map settles
        /// after the touch.
        /// </summary>
        public void SetMouseStateUp() {
            _tapHoldAnimator.StopAnimation();
            _mouseIsDown = false;
            this.IsMapPanning = false;   // probably a touch panning state, make sure to reset.
            this.SetMapChanged("SetMouseStateUp");
        }

        /// <summary>
        /// Casts directly, so the SavedFlightHistory layer must already be registered.
        /// </summary>
        public void SetSavedFlightHistory(List<TrackPoint> points) {
            ((LinesLayer)_allVectorLayers[VectorLayerType.SavedFlightHistory]).Points = points;
        }
        private void SetupInterstates(string dataDir) {
            _bootLog.Add(".Load Interstate Shapes");
            // Detail-set names and numeric arguments are passed straight to
            // LineShapeSectorLayer.Create along with the Roads path prefix.
            var layer = LineShapeSectorLayer.Create(lorriRo.Map.VectorLayer.Type.Roads, "", iPens.Roads, false, false,
                false,
                SectorTreeSettings.FourDetailSet, dataDir + "Roads/Roads_", new[] { "High", "Med", "Low", "VeryLow" }, new[] { 200, 1000, 4000 });

            layer.IsGLEnabled = true;
            _AddVectorLayer(VectorLayerType.Interstates, layer);
            // RoadsData reads this field, so SetupInterstates must run before RoadsData is used.
            _RoadsLayer = layer;
        }

        /// <summary>
        /// Each of these returns HiRezData when UseHiRezforEFIS is set and NextHiRezData otherwise,
        /// from the layer field it reads.
        /// </summary>
        public static GeoShape.Database RoadsData =>  // for use on background thread only
            UseHiRezforEFIS ? AviationMap._RoadsLayer.HiRezData 
                            : AviationMap._RoadsLayer.NextHiRezData; 
        public static GeoShape.Database RiversData =>   // for use on background thread only
            UseHiRezforEFIS ? _RiversLayer.HiRezData 
                            : _RiversLayer.NextHiRezData;
        public static GeoShape.Database HydroData =>  // for use on background thread only
            UseHiRezforEFIS ? _HydroLayer.HiRezData 
                            : _HydroLayer.NextHiRezData;
        private void SetupMarkerLayer() {
            // Built with both the map's image manager and this control's image manager. The layer
            // is also kept in _markerLayer.
            var layer = new MarkerLayer(_map.ImageManager, this.ImageManager);
            _AddVectorLayer(VectorLayerType.Marker, layer);
            _markerLayer = layer;
        }

        private void SetupNavaidsLayer(VectorLayerType type) {
            var layer = new NavaidLayer(type);
            layer.IsGLEnabled = true;
            _AddVectorLayer(type, layer);
        }

        private void SetupObstructionLayer() {
            _AddVectorLayer(VectorLayerType.Obstructions, new Obstruction.Layer(null, null, Constants.Width, Constants.Height));
        }

        private void SetupFuelPricesLayer() {
            _AddVectorLayer(VectorLayerType.FuelPrices, new FuelPriceLayer(null, null, Constants.Width, Constants.Height));
        }

        /// <summary>
        /// States use a single detail set with an empty suffix and no numeric thresholds.
        /// </summary>
        private void SetupStates(string dataDir) {
            var pathTemplate = dataDir + "States/States";
            var stateLayer = LineShapeSectorLayer.Create(lorriRo.Map.VectorLayer.Type.States, "", iPens.StateBoundaries, false, false, false,
                SectorTreeSettings.OneDetailSet, pathTemplate, new[] { "" }, new int[] { });
            stateLayer.IsGLEnabled = true;
            _AddVectorLayer(VectorLayerType.States, stateLayer);
        }
        #endregion
        
        /// <summary>
        /// Releases every recorded stop reason through StartRendering. The array snapshot is needed
        /// because StartRendering removes entries. With no reasons, an unregistered "_Forced_"
        /// source leaves the count at zero, so rendering can start.
        /// </summary>
        public void ForcedStartRendering(string reason) {
            Log.Warn("ForcedStartRendering() - called: {0}, {1}", _stopRenderingReasons.Count, reason);
            if (_stopRenderingReasons.Count > 0) {
                foreach (var kvp in _stopRenderingReasons.ToArray()) {
                    Log.Info("   - Cancel StopRendering: {0}", kvp.Value);
                    StartRendering(kvp.Key, kvp.Value);
                }
            } else StartRendering("_Forced_", "_Forced_");
            // The dictionary is cleared whether or not StartRendering enabled rendering.
            _stopRenderingReasons.Clear();
        }
        public void StartRendering(object src, string reason) {
            StartRendering(src, reason, true);
        }
        /// <summary>
        /// Removes this source's reason. Rendering restarts only when it is currently off, no
        /// EnableRenderingOnNextMouseDown is pending, and no other reasons remain.
        /// </summary>
        public void StartRendering(object src, string reason, bool unfadeButtons) {
            if (src == null) return;
            Lock.Execute(_stopRenderingReasons, "AvMap.StartRendering", () => {
                if (_stopRenderingReasons.ContainsKey(src)) _stopRenderingReasons.Remove(src);
                if (!Presentation.IsRendering && this.EnableRenderingOnNextMouseDown == null && _stopRenderingReasons.Count == 0) {
                    AbortInProgressRender("StartRendering");
                    // Dropping the active request lets _RenderAviationMap create a new one even
                    // while the map is still busy.
                    if (_activeMapRequest != null) _activeMapRequest = null;
                    Presentation.IsRendering = true;
                    if (unfadeButtons) CurrentState.App.UnFadeButtons();
                }
            }, 300);
        }
        /// <summary>
        /// Joins the reason texts with '|' from the last array entry to the first, so two entries X
        /// then Y give "Y|X". Along the way it releases sources that report themselves inactive.
        /// </summary>
        public string GetStopRenderingReasons() {
            var reasons = _stopRenderingReasons.ToArray();
            var text = "";
            for (var i = reasons.Length - 1; i >= 0; i--) {
                var kvp = reasons[i];
                // A source that reports inactive is asked again inside the try. If that second
                // answer is also false, or the call throws, the entry is released, although its
                // text is still included in this result.
                if (kvp.Key is IStopRenderingSource src && !src.StillActive()) {
                    var inactive = false;
                    try {
                        inactive = src.StillActive();
                    }
                    catch (System.Exception e) {
                        Log.Warn("GetStopRenderingReasons() - exception: {0}, {1}", kvp.Value, e.Message);
                        inactive = false;
                    }
                    if (!inactive) {
                        Log.Warn("GetStopRenderingReasons() - reason no longer valid: {0}", kvp.Value);
                        StartRendering(kvp.Key, kvp.Value);
                    }
                }
                text += $"|{kvp.Value}";
            }
            return string.IsNullOrEmpty(text) ? "" : text.Substring(1);
        }

        /// <summary>
        /// Ignores a null source entirely. A repeated request from the same source keeps its first
        /// reason but still switches rendering off.
        /// </summary>
        public void StopRendering(object src, string reason) {
            if (src == null) return;
            // Save all requests, only the first is honored:
            if (!_stopRenderingReasons.ContainsKey(src)) {
                _stopRenderingReasons.Add(src, reason);
            }
            Presentation.IsRendering = false;
        }

        public bool IsRendering {
            get {
                return Presentation.IsRendering;
            }
        }
    }
}
