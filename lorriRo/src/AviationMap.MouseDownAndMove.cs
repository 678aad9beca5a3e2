/*
 * Handles pointer input on the aviation map and sets up its vector layers. OnMouseDown decides who
 * owns a press: a map control, the EFIS view, the sketch layer, the measure tool, a route drag, or
 * plain map panning. OnMouseMove and CancelMouseDown then act on the shared state that the press
 * recorded, such as _mouseIsDown, _moveStartPoint, _mouseDownGeoPoint, _lastMousePos and
 * _lastMouseArgs, so a press must come before the moves that follow it. The loader methods build
 * the airplane, airport, plate, sketch, radar, Nexrad and airspace layers and register each one
 * through _AddVectorLayer. Finished renders flow through ApplyLastMapRenderResult into
 * _ApplyAsyncResults, which may re-center the map and keeps the last good result.
 */
using static lorriRo.ArincDB;
using lorriRo.Application;
using lorriRo.Core;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using lorriRo.Sketching;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo
{
    /// <summary>
    /// Represents the main Aviation Map functionality in the iFly application.
    /// </summary>
    public partial class AviationMap
    {
        #region Methods

        /// <summary>
        /// Notify the user of the next expired chart
        /// </summary>
        private void _NotifyUserOfNextExpiredChart()
        {
            // hacky filtering:
            if (_gisMapRenderCount < 7)
                return;

            // The checks here run in order, and each one defers the notification without touching
            // the queue, so any chart stays queued for a later call. Before this check, the first
            // six applied renders are skipped, because _gisMapRenderCount only reaches 7 after
            // seven calls to ApplyLastMapRenderResult.
            if (UI.HasUserAcceptedDisclaimer == false)     // user has not yet viewed the Disclaimer screen
                return;        // don't show an Expired chart message until the user sees the Disclaimer

            if (UI.Instance.IsSearchResultsViewVisible || UI.Instance.AreContextOptionsShowing)  // don't show an Expired chart message while the search results are showing
                return;

            // An empty queue returns before the in-progress flag is read, so chart stays null and
            // nothing is logged.
            if (_expiredChartNotificationQueue.Count == 0)      // nothing to show
                return;

            ChartInfoM chart = null;
            // While the modal box from an earlier call is still open, a second call returns here
            // instead of opening another dialog. This keeps it to one dialog at a time.
            if (_expiredChartNotificationInProgress)            // a recursive call got called
                return;

            try
            {
                _expiredChartNotificationInProgress = true;
                // Only one chart is taken per call. The remaining charts wait for later calls.
                chart = _expiredChartNotificationQueue.Dequeue();
                // The "M/d/yyyy" pattern does not zero-pad, so the fifth day of the third month
                // prints as "3/5/" followed by the four-digit year.
                string message = "Chart \"" + chart.NiceChartName + "\" expired on " + chart.ExpireDate.ToString("M/d/yyyy", CurrentState.DateTimeFormatter);

                iMessageBox.ShowModal(CurrentState.AppForm, message, "Warning: Expired Chart", iMessageBox.Buttons.OK);
            }
            catch (Exception e)
            {
                // If Dequeue itself threw, chart is still null here. The logged count is the
                // number of charts left after any dequeue.
                Log.Error("_NotifyUserOfNextExpiredChart() - failed: {0}, {1}, {2}", _expiredChartNotificationQueue.Count, chart, e);
            }
            finally
            {
                // The flag is cleared in finally, so a failed dialog cannot block every later
                // notification.
                _expiredChartNotificationInProgress = false;
            }
        }

        /// <summary>
        /// Runs after a mode switch. It refreshes component visibility, sets the tracking offset
        /// for the new mode, and closes context options unless the new mode is georef.
        /// </summary>
        public void AviationMap_MapModeChanged()
        {
            CurrentState.App.SetComponentVisibility();

            // Whether the map uses a tracking offset is decided per mode type, so it is recomputed
            // on every mode change.
            Map.IsTrackingOffsetEnabled = _IsTrackingOffsetEnabledForMode(CurrentState.AviationMap.MapModeType);

            // Georef mode is the only mode in which open context options are left showing after a
            // mode change.
            if (CurrentState.AviationMap.IsGeorefMode == false)
            {
                if (UI.Instance.AreContextOptionsShowing)
                    UI.Instance.HideContextOptions();
            }
        }

        /// <summary>
        /// The handler has an empty body, so dontAddMarker keeps whatever value the caller passed
        /// in.
        /// </summary>
        private void AviationMap_MapClicked(Coordinate coord, int x, int y, ref bool dontAddMarker)
        {
        }

        private void AviationMap_AutoCenterChanged(bool centered)
        {
            // The event may be raised on a thread other than the form's. In that case the
            // visibility update is marshalled through the form's Invoke; otherwise it runs
            // directly.
            if (CurrentState.AppForm.InvokeRequired)
            {
                CurrentState.AppForm.Invoke("AvMap.AutoCenterChanged", CurrentState.App.SetComponentVisibility);
            }
            else
            {
                CurrentState.App.SetComponentVisibility();
            }
        }

        private void AviationMap_MapMouseDown(Coordinate coord, int x, int y)
        {
            // A new press resets both scroll counters and hides the center scope before any other
            // handling.
            CurrentState.App._hScrolling = 0;
            CurrentState.App._vScrolling = 0;
            CurrentState.App._centerScope.Visible = false;

            // if the user is still holding the tap after the delay, refresh the component visibility
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), () => {
                // The check runs 120 ms after the press. If the press was already released,
                // nothing happens here, because MapMouseUp has already refreshed visibility.
                if (MouseIsDown)
                    CurrentState.App.SetComponentVisibility();
            });
        }

        private void AviationMap_MapMouseUp()
        {
            CurrentState.App.SetComponentVisibility();
        }

        private void AviationMap_BeginAutoScrolling()
        {
            // Same thread check as the auto-center handler.
            if (CurrentState.AppForm.InvokeRequired)
            {
                CurrentState.AppForm.Invoke("AvMap.BeginAutoScroll", CurrentState.App.SetComponentVisibility);
            }
            else
            {
                CurrentState.App.SetComponentVisibility();
            }
        }

        private void AviationMap_EndAutoScrolling()
        {
            if (CurrentState.AppForm.InvokeRequired)
            {
                // Wraps the call in an explicit Action delegate. Its behaviour matches the
                // begin-scroll handler.
                CurrentState.AppForm.Invoke("AvMap.EndAutoScroll", (Action)delegate { CurrentState.App.SetComponentVisibility(); });
            }
            else
            {
                CurrentState.App.SetComponentVisibility();
            }
        }

        /// <summary>
        /// The setter keeps the previous non-null request in __lastMapRequest. Trace: set A gives
        /// last=A, active=A. Set B gives last=A, active=B. Set null gives last=B, active=null. Set
        /// C gives last=B (unchanged), active=C.
        /// </summary>
        private Map.RenderRequest _activeMapRequest
        {
            get { return __activeMapRequest; }
            set
            {
                if (__activeMapRequest != null)
                {
                    __lastMapRequest = __activeMapRequest;
                }
                __activeMapRequest = value;

                if (__lastMapRequest == null)
                {
                    __lastMapRequest = __activeMapRequest;
                }
            }
        }
        public Map.Palette ColorPalette { get { return _colorPalette; } }

        /// <summary>
        /// Returns null when there is no route or no waypoint is being edited. OnMouseMove reads a
        /// non-null value as "a route waypoint is being dragged".
        /// </summary>
        Waypoint _draggedRoutePoint
        {
            get
            {
                if (_currentRoute == null)
                    return null;

                return _currentRoute.Edited.Waypoint;
            }
        }

        /// <summary>
        /// Returns null until ImageManager has been created; otherwise it returns the merged
        /// image's Graphics.
        /// </summary>
        public Graphics _renderingSurface
        {
            get
            {
                if (ImageManager == null)
                    return null;
                return ImageManager.MergedImageG;
            }
        }

        public int AutoTrackIntervalMsec { get; set; }

        public AutoTrackMode AutoTracking { get; set; }

        public ImageLayerManager ImageManager { get; private set; }

        public MapProjection Projection { get { return _projection; } }

        private bool _isProjectionDirty { get { return _projection.IsDirty; } }
        /// <summary>
        /// Recomputes only when the projection is dirty. It passes the constant 3272d where
        /// GetUpdatedProjection passes _map.MapInfo.PixelsPerMeter.
        /// </summary>
        private void _ComputeProjection()
        {
            if (Projection.IsDirty)
            {
                Projection.PreCompute(ZoomLevel, CenterLocation, Constants.Width, Constants.Height, 3272d, Scale, Rotation);
            }
        }

        /// <summary>
        /// How amount of time has passed since we last touched the application
        /// </summary>
        public Time TimeSinceLastTouch()
        {
            // Measured against LastTouchTime, which only OnTouched updates.
            return Time.ApplicationTime - LastTouchTime;
        }

        /// <summary>
        /// calling this method will track the most recent time the user interacted with the application
        /// </summary>
        public void OnTouched()
        {
            // OnMouseDown calls this on its EFIS paths and at its normal end. Its early returns
            // (render gate, zero scale, ignored press, sketch-consumed press) skip it.
            LastTouchTime = Time.ApplicationTime;
        }

        /// <summary>
        /// controls managed and responsible for drawing to the AvMap
        /// </summary>
        public List<MapControl> MapControls { get; private set; }

        public MapControl TopMostMapControl { get; set; }

        public Dictionary<ModeType, MapMode> MapModes { get; set; }

        public bool AllowDragRouteLine { get; set; }

        public bool ContextMenuEnabled { get; set; }

        #endregion

        #region Properties

        #endregion

        #region Events

        public event AutoCenterChangedEventHandler AutoCenterChanged;
        public event Action BeginAutoScrolling;
        public event Action<ChartInfoM> ChartChanged;
        public event Action CombineBegin;
        public event Action CombineComplete;
        public event Action DrawComplete;
        public event Action EndAutoScrolling;
        public event MapClickedEventHandler MapClicked;
        public event MapMouseDownEventHandler MapMouseDown;
        public event Action MapMouseUp;
        public event MapRightClickedEventHandler MapRightClicked;
        public event Action<Map.RenderRequest> RenderBegin;
        public event Action<Map.RenderResults> RenderComplete;
        public event Action RenderResultsApplied;
        public event Action MapModeChanged;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Only plays a click sound; the work for a completed hold is done in _doTapHoldComplete.
        /// </summary>
        private void _tapHoldAnimator_TapHoldComplete(int x, int y)
        {
            Platform.Instance.PlayClick();
        }

        /// <summary>
        /// Ends the press, stops inertia scrolling and marks the map changed. It then raises
        /// MapRightClicked with a null marker and showResults set to true.
        /// </summary>
        private void _doTapHoldComplete()
        {
            Log.Info("TapHoldAnimator.HoldComplete(): {0}", _moveStartPoint);

            bool showResults = true;

            SetMouseStateUp();

            HaltAutoScroll();
            SetMapChanged("TapHoldComplete");

            if (MapRightClicked != null)
            {
                // Converts the last pointer position through the live _projection, not the
                // MouseDownProjection snapshot taken at press time.
                Coordinate coord = _projection.ScreenXYToCoord(_lastMousePos.X, _lastMousePos.Y);
                lorriRo.MapLayers.Marker args = null;
                MapRightClicked(coord, args, _lastMousePos.X, _lastMousePos.Y, showResults);
            }
        }

        #endregion

        #region Create Methods

        /// <summary>
        /// The body is empty, so the reason is ignored and no render is aborted here.
        /// </summary>
        public void AbortInProgressRender(string reason)
        {
        }

        public void AddMapControl(string name, MapControl control)
        {
            AddMapControl(name, control, false);
        }
        /// <summary>
        /// A null control is ignored. frontMost can only set IsFrontMost to true and never clears
        /// it. Initialize runs even for a control already in the list, so adding it again
        /// re-initializes it under the new name without adding a second entry.
        /// </summary>
        public void AddMapControl(string name, MapControl control, bool frontMost)
        {
            try
            {
                if (control == null)
                    return;

                if (frontMost)
                    control.IsFrontMost = true;

                control.Initialize(name, this);
                // Skips the add when the list already holds the control. The add itself happens
                // under MapControlsLock.
                if (!MapControls.Contains(control))
                {
                    lock (MapControlsLock)
                    {
                        MapControls.Add(control);
                    }
                    // The order flag is raised only when a control was actually added.
                    IsMapControlOrderDirty = true;      // a new control was added.
                }
            }
            catch (Exception e)
            {
                // Failures are logged through ErrorLimited and not rethrown.
                Log.ErrorLimited("AddMapControl() - failed: {0}, {1}", name, e);
            }
        }

        #endregion

        #region Data Load Methods
        private void AirplaneLayerLoad(string imagesDir, string baseIconFilename)
        {
            _bootLog.Add(".Load Airplane Layer");

            // Keys run from zoom 6 to 24 inclusive. Each maps to one to three ascending values
            // that are handed to AirplaneLayer; zoom levels outside that range have no entry.
            Dictionary<int, int[]> iconSizesByZoomLevel = new Dictionary<int, int[]>();
            iconSizesByZoomLevel.Add(6, new int[] { 1 });
            iconSizesByZoomLevel.Add(7, new int[] { 1, 2 });
            iconSizesByZoomLevel.Add(8, new int[] { 1, 2 });
            iconSizesByZoomLevel.Add(9, new int[] { 1, 2, 5 });
            iconSizesByZoomLevel.Add(10, new int[] { 1, 2, 5 });
            iconSizesByZoomLevel.Add(11, new int[] { 2, 5, 10 });
            iconSizesByZoomLevel.Add(12, new int[] { 2, 5, 10 });
            iconSizesByZoomLevel.Add(13, new int[] { 5, 10, 20 });
            iconSizesByZoomLevel.Add(14, new int[] { 5, 10, 20 });
            iconSizesByZoomLevel.Add(15, new int[] { 5, 10, 20 });
            iconSizesByZoomLevel.Add(16, new int[] { 10, 20 });
            iconSizesByZoomLevel.Add(17, new int[] { 10, 20, 50 });
            iconSizesByZoomLevel.Add(18, new int[] { 20, 50, 100 });
            iconSizesByZoomLevel.Add(19, new int[] { 20, 50, 100 });
            iconSizesByZoomLevel.Add(20, new int[] { 50, 100, 200 });
            iconSizesByZoomLevel.Add(21, new int[] { 50, 100, 200 });
            iconSizesByZoomLevel.Add(22, new int[] { 100, 200, 500 });
            iconSizesByZoomLevel.Add(23, new int[] { 200, 500 });
            iconSizesByZoomLevel.Add(24, new int[] { 500, 1000 });

            // imagesDir is joined by plain concatenation, so it must end with a path separator for
            // the PositionIcons folder to resolve.
            AirplaneLayer airplaneLayer = new AirplaneLayer(imagesDir + "PositionIcons/", baseIconFilename, iconSizesByZoomLevel);

            _AddVectorLayer(VectorLayerType.Airplane, airplaneLayer);
        }

        private void AirportLayerLoad()
        {
            _bootLog.Add(".Load Airport Layer");

            // Airports without runway coordinates are hidden. Identifiers and runway IDs are
            // shown, and names are hidden.
            AirportLayer airportLayer = new AirportLayer();
            airportLayer.HideWithoutRunwaylatlon = true;
            airportLayer.ShowIdentifier = TriState.True;
            airportLayer.ShowName = TriState.False;
            airportLayer.ShowRunwayID = TriState.True;

            _AddVectorLayer(VectorLayerType.Airport, airportLayer);

            _bootLog.Add(".Load Airport Image Layer");
            // A second, image-based layer is registered from Airport.DataFile under its own layer
            // type.
            _AddVectorLayer(VectorLayerType.AirportImages, new ImageLayer(Airport.DataFile));
        }

        private void GeorefPlateLayerLoad()
        {
            _bootLog.Add(".Load GeorefPlate Layer");

            // Two plate layers are sized to the screen constants, then three sketch layers are
            // added, one each for the pad, plate and map sketch types.
            _AddVectorLayer(VectorLayerType.AirportDiagrams, new Charts.GeorefPlateLayer(VectorLayerType.AirportDiagrams, Constants.Width, Constants.Height));

            _AddVectorLayer(VectorLayerType.PlateOverlay, new Charts.GeorefPlateLayer(VectorLayerType.PlateOverlay, Constants.Width, Constants.Height));


            _AddVectorLayer(VectorLayerType.SketchPad, new SketchLayer(Map.VectorLayer.Type.SketchPad));


            _AddVectorLayer(VectorLayerType.SketchPlate, new SketchLayer(Map.VectorLayer.Type.SketchPlate));


            _AddVectorLayer(VectorLayerType.SketchMap, new SketchLayer(Map.VectorLayer.Type.SketchMap));
        }

        private void NexradLayerLoad()
        {
            _bootLog.Add(".Load Radar Layer");

            // The radar layer is stored on MainModule rather than only in the layer list. Its
            // LayerChanged event is hooked to VectorLayerChange, so every radar change marks the
            // map changed.
            Application.MainModule.Instance.RadarLayer = new Radar.MapLayer();

            Application.MainModule.Instance.RadarLayer.IsGLEnabled = true;
            Application.MainModule.Instance.RadarLayer.LayerChanged += new Map.VectorLayer.LayerChangedEventHandler(VectorLayerChange);
            _AddVectorLayer(VectorLayerType.Radar, Application.MainModule.Instance.RadarLayer);

            _bootLog.Add(".Load Nexrad Layer");
            // The Nexrad layer takes the ADS-B device. It is initialized before its change handler
            // is attached and before it is registered.
            Application.MainModule.Instance.NexradLayer = new MapLayers.NexradLayer(Application.MainModule.Instance.AdsbDevice);

            Application.MainModule.Instance.NexradLayer.IsGLEnabled = true;
            Application.MainModule.Instance.NexradLayer.Initialize();

            Application.MainModule.Instance.NexradLayer.LayerChanged += new Map.VectorLayer.LayerChangedEventHandler(VectorLayerChange);
            _AddVectorLayer(VectorLayerType.Nexrad, Application.MainModule.Instance.NexradLayer);
        }

        /// <summary>
        /// The layer argument is ignored; any layer change simply marks the map changed.
        /// </summary>
        public void VectorLayerChange(Map.VectorLayer layer)
        {
            SetMapChanged("VectorLayerChange");
        }

        /// <summary>
        /// Builds a polygonal, GL-enabled sector layer from a shape file, with
        /// Airspace.ConstructorMethod creating each shape. It applies the fill brush and outline
        /// colour and registers the layer with the flags true and false. It returns the layer so
        /// the caller can set circle zoom levels.
        /// </summary>
        private LineShapeSectorLayer AirspaceLayerSetup(VectorLayerType type, Map.VectorLayer.Type layerType, iColor brushColor, string shapeFilename, iPens.PenConfiguration penConfig, iColor outlineEdge)
        {
            LineShapeSectorLayer layer;

            layer = LineShapeSectorLayer.Create(layerType, "", penConfig, false, true, false,
                SectorTreeSettings.OneDetailSet, shapeFilename,
                new string[] { "" }, new int[0],
                (Func<GeoShape>)Airspace.ConstructorMethod);

            layer.IsGLEnabled = true;
            layer.IsPolygonal = true;
            layer.Brush = iBrush.Create(brushColor);
            layer.OutlineColor = outlineEdge;

            _AddVectorLayer(type, layer, true, false);

            return layer;
        }

        private void _SetupRealPlanLayers()
        {
            RealPlan.Visualizer realPlan2D = new RealPlan.Visualizer();

            _AddVectorLayer(VectorLayerType.RealPlan, realPlan2D);
        }

        private void AirspaceLayersLoad(string dataDir)
        {
            // dataDir is concatenated with "Shapes/…", so it must end with a separator.
            _bootLog.Add(".Loading Airspace B/C/D Layers...");

            // Class B/C/D airspace
            LineShapeSectorLayer bLayer = AirspaceLayerSetup(VectorLayerType.ClassB, Map.VectorLayer.Type.Class_B, iColors.Map.AirspaceB_Fill, dataDir + @"Shapes/AirspaceB", iPens.AirspaceB, iColors.Map.AirspaceB_OutlineEdge);
            // Class B and C get their own circle zoom ranges, (23, 25) and (22, 23). Class D gets
            // none and passes a null outline edge.
            bLayer.SetCircleZoomLevel(23, 25);

            LineShapeSectorLayer cLayer = AirspaceLayerSetup(VectorLayerType.ClassC, Map.VectorLayer.Type.Class_C, iColors.Map.AirspaceC_Fill, dataDir + @"Shapes/AirspaceC", iPens.AirspaceC, iColors.Map.AirspaceC_OutlineEdge);
            cLayer.SetCircleZoomLevel(22, 23);

            LineShapeSectorLayer dLayer = AirspaceLayerSetup(VectorLayerType.ClassD, Map.VectorLayer.Type.Class_D, iColors.Map.AirspaceD_Fill, dataDir + "Shapes/AirspaceD", iPens.AirspaceD, null);

            // The RealPlan visualizer is registered after the three airspace layers.
            _SetupRealPlanLayers();
        }

        #endregion


        /// <summary>
        /// A null LastResult returns with no events and no counter change. Otherwise RenderComplete
        /// fires first, the counter is incremented, the result is applied, and RenderResultsApplied
        /// fires last, so RenderComplete handlers still see the old count.
        /// </summary>
        public void ApplyLastMapRenderResult()
        {
            Map.RenderResults result = _map.LastResult;

            if (result == null)
                return;

            RenderComplete?.Invoke(result);
            // Uses pre-increment, so both fields get the new value. The first result takes them
            // from 0 to 1, which opens OnMouseDown's RenderGisMapCount < 1 gate.
            RenderGisMapCount = ++_gisMapRenderCount;

            _ApplyAsyncResults(result);

            RenderResultsApplied?.Invoke();
        }

        private void _ApplyAsyncResults(Map.RenderResults result)
        {
            DebugTimer.StartEvent("2.2 AplyAsyncRslts");

            try
            {
                // An aborted or failed result is not applied. The map is only marked changed, and
                // _lastMapRenderResult and _requestedChart2 keep their previous values.
                if (_abortInProgressRender || result.Aborted || result.Failed)
                {
                    SetMapChanged("ApplyAsyncResults.Aborted");
                }
                else
                {
                    bool _wasTransformed = ImageManager.IsBaseTransformed;      // If the base was transformed, we already know about the move

                    // Resets the rotation counted since the last render, because a new render has
                    // just been accepted.
                    EFIS.RotationSinceLastMapRender = 0;  // rotation since map render is sort of a band-aid to try to match the GIS map rotation with the Positions map rotation - it really only works part of the time.

                    ImageManager.SetDirty("MapApplyAsync");

                    // With the plate browser open, the map is never re-centered here. Otherwise it
                    // re-centers only when tracking the airplane or when the result forced a
                    // location change.
                    if (!UI.Instance.IsPlateBrowserShowing)
                    {
                        if (TrackingAirplane || result.ForcedLocationChange)
                        {
                            // center on where the map was when it was rendered
                            Coordinate coord = result.CenterLocation;
                            SetCenterLocation(coord, false, "TrackingAirplane");
                        }
                    }

                    // Keeps the accepted result and clears the pending chart request.
                    _lastMapRenderResult = result;
                    _requestedChart2 = null;        // we fullfilled the request
                }
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("ApplyAsyncResults", e);
            }
            // Sits after the try/catch, which swallows exceptions, so the timer event is always
            // closed.
            DebugTimer.EndEvent("2.2 AplyAsyncRslts");
        }

        public Distance CurrentApproxDistancePerPixelX()
        {
            // Measured at ModifiedCenterLocation, not at CenterLocation.
            return ApproxDistancePerPixelX(ModifiedCenterLocation);
        }
        public Distance ApproxDistancePerPixelX(Coordinate location)
        {
            return _map.ApproxDistancePerPixelX(location, false);
        }

        public bool IsMouseDown { get { return _isMouseDown; } }

        public bool IsMouseDownOnEFIS { get; internal set; }

        /// <summary>
        /// Fills a projection that the caller supplies. OnMouseDown uses it to freeze
        /// MouseDownProjection, so the press's geo point is computed against the view as it stood
        /// at press time.
        /// </summary>
        public void GetUpdatedProjection(MapProjection proj)
        {
            proj.PreCompute(ZoomLevel, CenterLocation, Constants.Width, Constants.Height, _map.MapInfo.PixelsPerMeter, Scale, Rotation);
        }

        #region Mouse Methods


        public void OnMouseDown(string reason, lorriRo.Forms.iMouseEventArgs e)
        {
            // Presses are dropped until at least one render result has been applied.
            if (RenderGisMapCount < 1)      // don't let the user pan until  the first gismap render is complete  (this should not typically happen anymore because the app gets paused until the first gismap render is complete.  
                return;

            _isMouseDown = true;

            // remember where the mouse went down, relative to the base image
            LastMouseDownPosition = new Point(e.X, e.Y);
            // When the base image is shifted, the press point is made relative to that image. For
            // example, a press at (300, 200) with base offsets (40, -10) is stored as (260, 210).
            if (ImageManager.IsBaseTransformed)
            {
                LastMouseDownPosition.X -= ImageManager.BaseOfsX;
                LastMouseDownPosition.Y -= ImageManager.BaseOfsY;
            }
            // The pan delta in OnMouseMove is first measured from this adjusted point.
            _lastMouseMovePos = LastMouseDownPosition;

            IsLastMouseDownRight = !e.IsLeftButton;
            IsMapPanning = false;
            _isToggleContextOptionsAborted = true;

            ZPAnimator.Stop();

            // Only one panel is closed: context options if they are showing, otherwise the search
            // results.
            if (UI.Instance.AreContextOptionsShowing)
                UI.Instance.SetContextOptionsVisible(false);
            else
                UI.Instance.SetSearchResultsVisible(false);

            _wasMouseDragged = false;
            _lastMousePos = new Point(e.X, e.Y);
            _tapHoldAnimator.IsCompleted = false;
            IsBeingTouched = true;
            _firstMouseMoveRenderCount = -1;
            // Remembers the tracking state at press time. OnMouseMove clears this once the press
            // turns into a pan.
            _restoreTrackingAirplane = _trackingAirplane;

            // The lockup-detection suppression lasts only until the next press.
            if (DoNotDetectLockup_UntilNextMouseDown)
                DoNotDetectLockup_UntilNextMouseDown = false;

            // A one-shot request: it is cleared before rendering is started, and rendering is
            // started only if it is not already running.
            if (EnableRenderingOnNextMouseDown != null)
            {
                string enableReason = EnableRenderingOnNextMouseDown;
                EnableRenderingOnNextMouseDown = null;
                if (!IsRendering)
                    ForcedStartRendering(enableReason);
            }

            // A zero scale factor ends handling here, after the press flags above are already set
            // and without calling OnTouched.
            if (_projection.CurrentScaleFactor == 0)
                return;

            // When rendering is stopped or touch is disabled, the press is ignored only once the
            // current time has passed EarliestTimeForNextRender. Before that moment, the press is
            // still handled.
            if (!IsRendering || IsTouchDisabledUntilNextRender)
            {
                if (Time.ApplicationTime.Milliseconds > EarliestTimeForNextRender.Milliseconds)
                {
                    Log.Info(">>>>>> IGNORE: AvMap Mouse Down <<<<<<: {0}, {1}, '{2}'", IsRendering, IsTouchDisabledUntilNextRender, GetStopRenderingReasons());
                    return;
                }
            }

            Log.Info(">>> AvMap Down - {0} <<<: {1}", reason, e.X + ", " + e.Y);

            MapControl.MouseDownControl = null;   //don't allow new mouse events to be sent to the EFISBanner
            _lastMouseArgs = e;

            // Snapshots the projection so the press position maps to a fixed coordinate, even if
            // the view changes while the finger is down.
            GetUpdatedProjection(MouseDownProjection);

            // When a map control consumes the press, everything below is skipped and only
            // OnTouched runs.
            if (HandleControlMouseDown(e) == false)     // Map controls handle mouse down..
            {
                if (EFIS.Instance.IsActive)
                {
                    // While EFIS content is loading, the press is recorded as a touch but
                    // otherwise dropped.
                    if (EFIS.IsLoadingContent)
                    {
                        OnTouched();
                        _isMouseDown = false;       // not sure if this is needed..
                        return;
                    }

                    // Presses inside the EFIS viewport, outside instrument config mode, go to the
                    // EFIS. IsMouseDownOnEFIS then makes OnMouseMove forward later moves to it.
                    if (EFIS.Instance.ViewportBounds.Contains(_lastMousePos) && !CurrentState.InstConfigMode)
                    {
                        this.IsMouseDownOnEFIS = true;
                        EFIS.Instance.OnMouseDown(_lastMousePos, e.IsLeftButton);
                        OnTouched();
                        return;
                    }
                }

                // This coordinate, together with the current pointer position, is what
                // PositionMapToPoint receives on every pan step in OnMouseMove.
                _mouseDownGeoPoint = MouseDownProjection.ScreenXYToCoord(e.X, e.Y);

                // Stored in raw screen coordinates, unlike LastMouseDownPosition. It is used for
                // the route hit test and for the tap-hold move threshold.
                _moveStartPoint.X = e.X; _moveStartPoint.Y = e.Y;

                // stop the inertia auto scroll
                HaltAutoScroll();

                // _isMouseDown was set earlier for every accepted press. _mouseIsDown is set only
                // for presses that reach the map itself, and it gates panning in OnMouseMove and
                // the OnMouseUp call in CancelMouseDown.
                _mouseIsDown = true;

                // send the sketch layer mouse down
                if (IsSketchModeDrawing && CurrentState.App.Sketch.HandleMouseDown(reason, e))
                {
                    // A press consumed by the sketch layer skips the MapMouseDown event, route
                    // checks, tap-hold and OnTouched.
                    return;
                }

                // now wait for the MouseUp or the MouseExit to see if we have a double click -- move                                
                MapMouseDown?.Invoke(_mouseDownGeoPoint, e.X, e.Y);

                // Any map press stops airplane tracking and freezes the track-up angle at the
                // negated current rotation.
                if (_trackingAirplane)
                {
                    _trackingAirplane = false;
                    FixedTrackUpAngle = Angle.FromBaseUnits(-this.Rotation.BaseUnits);
                }

                // This logic seeing if a waypoint was clicked on.
                int nWithinPixels = PixelCount.Standard.Value;
                // The route hit test uses the standard pixel count before any low-zoom widening
                // below.
                bool wasRouteClicked = _CheckIfMouseDownOnRoute(CurrentRoute, _moveStartPoint, _mouseDownGeoPoint, 20, nWithinPixels);

                // The tap-hold animation starts only when context menus are enabled, sketch mode
                // is off, and the press missed the route.
                if (ContextMenuEnabled && !IsSketchMode && !wasRouteClicked)
                {
                    _tapHoldAnimator.StartAnimation(e.X, e.Y);
                }

                bool wasMouseDownOnMeasurePoint = false;

                // Check if the MouseDown was on the DragPoint of the MeasureTool.
                if (!AviationMap.MeasureTool.Instance.IsActive && AviationMap.MeasureTool.Instance.IsVisible)
                {
                    // A returned index of 0 means no point was hit. If the one-shot snap flag is
                    // set, a miss is turned into point 2.
                    int pointIndex = AviationMap.MeasureTool.Instance.CheckForPointSelection(Platform.Instance.MousePosition);

                    // could not find any selected point so check if we can ignore this and use previous timerpoints
                    if (pointIndex == 0 && SnapMeasureToolToNextMouseDown && AviationMap.MeasureTool.Instance.IsVisible)
                    {
                        if (pointIndex == 0)
                            pointIndex = 2;
                    }

                    SnapMeasureToolToNextMouseDown = false;

                    // Hitting a point cancels the map press, which runs OnMouseUp, and starts
                    // dragging that point. OnMouseMove's measure branch then handles moves while
                    // DraggedPointIndex is positive.
                    if (pointIndex > 0)
                    {
                        CancelMouseDown("MovedDragPoint");
                        wasMouseDownOnMeasurePoint = true;
                        AviationMap.MeasureTool.Instance.SelectDragPoint(pointIndex, Platform.Instance.MousePosition);
                    }
                }

                if (!wasMouseDownOnMeasurePoint)
                {
                    // At zoom 12 or below the drag radius is widened. For example, a standard
                    // count of 20 gives 28; with an active request at zoom 7, 3 × 7 = 21 is added,
                    // giving 49. Requests at zoom 10 or above add nothing more.
                    if (ZoomLevel <= 12)      // region waypoints and LatLon lines are not always rendered at 12
                    {
                        nWithinPixels = (int)(nWithinPixels * 1.4);

                        var request = _activeMapRequest;
                        if (request != null)
                        {
                            int zdiff = 10 - request.ZoomLevel;
                            if (zdiff > 0)
                            {
                                nWithinPixels += zdiff * 7;
                            }
                        }
                    }

                    // Route dragging is never started in Preview mode.
                    if (wasRouteClicked && MapModeType != ModeType.Preview)
                        InitiateDragRouteIfNeeded(CurrentRoute, _moveStartPoint, _mouseDownGeoPoint, nWithinPixels);
                }
            }

            OnTouched();
        }

        /// <summary>
        /// Briefly activates the measure tool so both endpoints can be set from the stored origin
        /// to the tapped point, then deactivates it.
        /// </summary>
        private void _SelectMeasurePointOnNextMouseDown(Point mouseDownPoint)
        {
            AviationMap.MeasureTool.Instance.IsActive = true;

            Point origin = OriginMeasurePointForNextMouseTap.Value;
            Point destination = mouseDownPoint;

            AviationMap.MeasureTool.Instance.UpdatePoints(true, origin, destination);
            AviationMap.MeasureTool.Instance.UpdatePoints(false, origin, destination);

            AviationMap.MeasureTool.Instance.IsActive = false;
        }

        /// <summary>
        /// Cancels the image manager's render delay and clears the earliest render time, so the
        /// next sketch frame is not held back.
        /// </summary>
        public void AllowFastRenderInSketchMode()
        {
            ImageManager.CancelRenderDelay("AllowFastSketch");

            ClearEarliestTimeForNextRender("AllowFastSketchRender");
        }

        /// <summary>
        /// Handling runs in this order: EFIS forwarding, the EFIS-loading guard, a measure point
        /// drag, map controls, then the tap-hold threshold, sketch, and finally either a
        /// route-waypoint drag or map panning.
        /// </summary>
        public void OnMouseMove(lorriRo.Forms.iMouseEventArgs e)
        {
            IsBeingTouched = true;

            if (_mouseIsDown)
            {
                ZPAnimator.Stop();
            }

            // In quick draw mode with no control capturing the pointer, the render time gate is
            // cleared so that panning renders promptly.
            if (QuickDrawMode && _mouseDownControl == null)      // drag waypoint does not fulfill this
            {
                ClearEarliestTimeForNextRender("AvMap.OnMouseMove");
            }

            if (IsSketchModeDrawing && IsLastMouseDownRight)
            {
                AllowFastRenderInSketchMode();
            }

            if (IsMouseDownOnEFIS)
            {
                // Send the event to the EFIS. OnMouseMove is defined on EFIS's parent
                EFIS.Instance.OnMouseMove(new System.Drawing.Point(e.X, e.Y));
                return;
            }

            // eat MouseMove events while the EFIS IsLoadingContent is true ..
            // IsLoadingContent is a signal that nested HTML22 views are changing and we don't want multiple threads riding
            //     over each other about the value of ActiveViewName, etc.
            if (EFIS.IsLoadingContent)
            {
                return;
            }
            try
            {
                // Keeps the latest args while pressed, so CancelMouseDown can pass them to
                // OnMouseUp.
                if (_mouseIsDown)
                {
                    _lastMouseArgs = e;
                }

                // Moving drag point of measure tool
                if (MeasureTool.Instance.IsActive && MeasureTool.Instance.DraggedPointIndex > 0)
                {
                    MeasureTool.Instance.UpdateSinglePointDrag(false, Platform.Instance.MousePosition);
                    return;
                }

                // if user touched before the time window for closing quick view then abort closing an close the quick view
                if (HandleControlMouseMove(e) == false && _mouseIsDown && !IsInstrumentsMode)  // sends the MouseMove event to the EFIS Banner
                {
                    // A move made before _earliestTimeForMouseMoveWithoutClosingQuickView closes
                    // the context options.
                    if (UI.Instance.AreContextOptionsShowing && Time.ApplicationTime < _earliestTimeForMouseMoveWithoutClosingQuickView)
                    {
                        _isToggleContextOptionsAborted = true;
                        UI.Instance.HideContextOptions();
                    }

                    // once the pointer moves beyond the threshold, stop the tap-hold and begin panning the map
                    if (_tapHoldAnimator.IsAnimating || IsMouseDownOverRoute ||
                        (!_wasMouseDragged && IsProcedureSelectionMode))
                    {
                        // Example: with a threshold of 25 and the EFIS context showing, the limit
                        // becomes 12 through integer division. A move from (100, 100) to (110,
                        // 110) gives a distance of 14, so panning begins.
                        _lastMousePos = new System.Drawing.Point(e.X, e.Y);
                        int distance = (int)DistanceBetweenPoints(_moveStartPoint, _lastMousePos);
                        int threshold = _tapHoldAnimatorAbortThreshold;
                        if (EFIS.Instance.IsContextShowing)
                            threshold /= 2;

                        if (distance > threshold)
                        {
                            IsMapPanning = true;
                            _restoreTrackingAirplane = false;
                            _wasMouseDragged = true;

                            // The map is marked changed only when StopAnimation returns true.
                            if (_tapHoldAnimator.StopAnimation())
                            {
                                SetMapChanged("TapHold-StopAnim");
                            }

                            // A press over the route line that moved past the threshold without an
                            // edited waypoint is turned into an ordinary pan.
                            _dragRouteStartTouch = Time.Zero;
                            if (this.IsMouseDownOverRoute && CurrentRoute.Edited.Waypoint == null)
                                this.IsMouseDownOverRoute = false;
                        }
                    }

                    if (IsSketchModeDrawing && CurrentState.App.Sketch.HandleMouseMove(e))
                    {
                        return;
                    }

                    if (e.IsLeftButton)
                    {
                        // Until WasDragged reports a large enough move, nothing moves; a move
                        // judged too soon ends the drag without saving. After that, the waypoint
                        // follows the pointer and the legs into and out of it are marked selected,
                        // except the last waypoint, which has no outgoing leg.
                        if (_draggedRoutePoint != null)     // drag waypoints along route
                        {
                            // only respond to mouse movements of a certain size
                            if (!_currentRoute.Edited.WasDragged(Platform.Instance.MousePosition))
                            {
                                if (_currentRoute.Edited.WasDraggedTooSoon())
                                {
                                    // cancel dragging a waypoint along the route - don't save - mouse cursor is too close to the waypoint radius
                                    _currentRoute.Edited.OnEnded(false, false, null);
                                }
                            }
                            else
                            {
                                Coordinate newLocation = _projection.ScreenXYToCoord(e.X, e.Y);
                                _draggedRoutePoint.Location = newLocation;
                                _draggedRoutePoint.LineTypeToThisLocation |= Waypoint.RouteLineFlags.Selected;
                                int nIndex = CurrentRoute.IndexOf(_draggedRoutePoint);
                                if (nIndex < CurrentRoute.Count - 1)
                                {
                                    CurrentRoute[nIndex + 1].LineTypeToThisLocation |= Waypoint.RouteLineFlags.Selected;
                                }
                            }
                        }
                        else if (InstConfigMode == false)   // move the map
                        {
                            // Any pan turns airplane tracking off.
                            TrackingAirplane = false;

                            int x = e.X - _lastMouseMovePos.X;
                            int y = e.Y - _lastMouseMovePos.Y;

                            // only send the update of the map move if the mouse has moved a certain minimum (otherwise there are a bunch of overlapping renders in view)
                            if (((x * x) + (y * y)) > 1)
                            {
                                _lastMouseMovePos = new System.Drawing.Point(e.X, e.Y);
                                PositionMapToPoint("Map-MouseMove---", _mouseDownGeoPoint, e.X, e.Y);
                            }

                            // when the map is actively being moved, the EFIS will no longer respond to updates like controller, EFBPanel or Plates
                            // we want to EFIS to refresh along with the map as the map pans near the airplane
                            if (EFIS.Instance.IsActive)
                            {
                                // Turns EFIS pitch/yaw auto-update back on during a pan if it was
                                // off or altitude was being held.
                                if (!EFIS.Instance.AutoUpdatePitchYaw || EFIS.IsMaintainingAltitude)
                                    EFIS.Instance.AutoUpdatePitchYaw = true;
                            }
                        }
                        // Applies to both the route-drag and pan branches; while a route drag is
                        // active, the map is not marked changed here.
                        if (!IsRouteDragging)
                        {
                            SetMapChanged("MouseMove");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is recorded and cleared at once, so move errors are swallowed.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        public void DoCombine()
        {
            // The public entry point only logs an error; the private overloads do the combining.
            Log.Error("Don't call this anymore!!");
        }
        private void _DoCombine()
        {
            // The combine result is ignored here; presentation refresh and the change mark always
            // follow.
            _DoCombine("MapPanned");

            RefreshPresentation("Map Panned");

            SetMapChanged("MapPanned");
        }
        private bool _DoCombine(string reason)
        {
            // Picks the direct-draw callback: instruments if they are shown. During a route drag,
            // this becomes the edited-waypoint renderer when no instruments are shown, and
            // _DoubleLastDraw when they are.
            _drawDirectInstr = _areDirectInstrumentsShown ? RenderDirectInstruments : (Action<Graphics>)null;

            if (IsRouteDragging)
            {
                if (_drawDirectInstr == null)
                    _drawDirectInstr = lorriRo.MapLayers.RouteLayer.Instance.RenderEditedWaypoint;
                else
                    _drawDirectInstr = _DoubleLastDraw;
            }

            {
                ImageManager.SetDirty(reason);

                string timerName = "1.3 Combine";
                DebugTimer.StartEvent(timerName);
                // Quick draw applies only in quick draw mode while pressing on the map itself, not
                // over the route, not on the EFIS, and not in instrument panel mode.
                bool quickDraw = QuickDrawMode && !IsMouseDownOverRoute && this.IsMouseDown && this.IsMouseDownOnEFIS == false && !IsInstrumentPanelMode;        // for drag waypoint, we want the title in AvBase to stay the same
                bool didRender = ImageManager.Combine(quickDraw, _drawDirectInstr, null);
                DebugTimer.EndEvent(timerName);

                return didRender;
            }
        }

        /// <summary>
        /// Clears both press flags first. When the map itself was pressed, _lastMouseArgs was set
        /// earlier in OnMouseDown, so it is marked cancelled and passed through OnMouseUp before
        /// the tap-hold is stopped.
        /// </summary>
        public void CancelMouseDown(string reason)
        {
            _isMouseDown = false;
            IsMapPanning = false;

            if (_mouseIsDown == true)
            {
                _lastMouseArgs.WasCancelled = true;
                OnMouseUp("CancelMouseDown", _lastMouseArgs);
                _tapHoldAnimator.StopAnimation();
            }
        }
        #endregion

        #region Route Display/Control Methods

        /// <summary>
        /// Always the flight plan route, whereas CurrentRouteWaypoints switches to the previewed
        /// procedure in procedure selection mode.
        /// </summary>
        public WaypointList CurrentRoute { get { return CurrentState.FlightPlan.Route; } }

        public List<Waypoint> CurrentRouteWaypoints
        {
            get
            {
                if (IsProcedureSelectionMode)
                    return PreviewedProcedure.Waypoints;

                return CurrentState.FlightPlan.Route;
            }
        }


        #endregion

        /// <summary>
        /// True only while the plate browser is showing and a procedure is being previewed.
        /// </summary>
        public bool IsProcedureSelectionMode
        {
            get { return UI.Instance.IsPlateBrowserShowing && PreviewedProcedure != null; }
        }
    }
}
