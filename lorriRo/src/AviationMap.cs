/*
 * Holds the state of the main aviation map and the logic around it: camera position and scale,
 * touch, pinch and mouse tracking, render-thread bookkeeping, and references to map layers. The
 * constructor registers the single instance in the static Instance property and builds the
 * presentation control. Initialize then loads the default map modes and scales, and Configure
 * wires the map's own events to the handlers defined here, using the presentation made in the
 * constructor. Screen-focal helpers defer to an active CenterModifier and otherwise fall back to
 * the screen center. Zoom-level messages are throttled, delayed and then built from whichever
 * chart is showing. Airport zooming, ShowOnMap and right-click or tap-hold handling change mode,
 * scale and center or open planning options, and chart changes queue a warning once for each
 * expired chart.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using SkiaSharp;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// When set and active, moves the focal point away from the plain screen center. The focal
        /// getters below reset it to null as soon as it reports inactive, so an inactive modifier
        /// is dropped the first time it is checked.
        /// </summary>
        public ICenterModifier CenterModifier = default(AviationMap.ICenterModifier);
        /// <summary>
        /// Set by ZoomToAirportView. IsZoomedAirportView treats it as current only while ZoomLevel
        /// is 9 or lower.
        /// </summary>
        public Airport.Header? ZoomedAirportInView;
        /// <summary>
        /// Cached result of GetCloseupAirportInView. It is recomputed only when the center or zoom
        /// level differs from the two fields below.
        /// </summary>
        private Airport.Header _closeUpAirport;
        private Coordinate _closeUpAirportCenterLocation;
        private int _closeUpAirportZoomLevel;
        /// <summary>
        /// Throttle deadline for ShowZoomLevel(double). A new message is scheduled only after this
        /// time has passed, and _ShowZoomLevel resets it to zero when it runs.
        /// </summary>
        private Time _showZoomLevelTimeout;
        /// <summary>
        /// Limits the component-visibility refresh in AviationMap_DrawComplete to at most once per
        /// second.
        /// </summary>
        private Time _nextRefreshTime;
        public bool SnapMeasureToolToNextMouseDown;
        public bool IgnoreNextPopupDeactivate;
        private Map __map;
        private TapHoldAnimator __tapHoldAnimator;
        public bool _abortInProgressRender;
        private Map.RenderRequest __activeMapRequest;
        private Map.RenderRequest __lastMapRequest;
        /// <summary>
        /// Lock object for the active and last render requests, created in the constructor.
        /// </summary>
        private object _activeMapRequestLock;
        private Angle _airplaneCourse;
        private Coordinate.Reference _airplaneLocation;
        private Altitude _airplaneAltitude;
        /// <summary>
        /// Vector layers keyed by their type. The dictionary starts empty in the constructor.
        /// </summary>
        internal Dictionary<AviationMap.VectorLayerType, Map.VectorLayer> _allVectorLayers;
        private lorriRo.Application.BootLog _bootLog;
        private string _dataDir;
        private string _staticDataDir;
        private Map.Palette _colorPalette;
        private WaypointList _currentRoute;
        private string _imagesDir;
        private bool _isNightMode;
        private Map.RenderResults _lastMapRenderResult;
        private string _lastRasterChartName;
        public Thread _mapRenderThread;
        private MapControl _mouseDownControl;
        private Point _mouseDownControlLocation;
        private Coordinate _mouseDownGeoPoint;
        internal bool _mouseIsDown;
        public Point _moveStartPoint;
        private Time _nextRefresh;

        private readonly MapProjection _projection;

        private Map.OrientationMode _orientation;
        private bool _quickDrawMode;
        private lorriRo.MapLayers.ChartInfoM _requestedChart2;
        private Angle _rotation;
        private int _tapHoldAnimatorAbortThreshold;
        internal bool _restoreTrackingAirplane;
        private bool _trackingAirplane;
        private List<AviationMap.VectorLayerType> _userDisabledLayers;
        private bool _vectorLayersDirty;
        private int _zoomLevel;
        internal int _gisMapRenderCount;
        private Point _lastGisRenderMousePosition;
        private AviationMap.MapMode _mapMode;

        public bool FreezeMap;

        public Distance ApproximateScreenWidthDistance = Distance.FromNauticalMiles(100);
        public string LastScreenWidthSuffix = "";
        public Time LastTouchTime;
        private Weather.Controller _metarController;
        public bool IsMapControlOrderDirty;
        private lorriRo.Forms.iMouseEventArgs _lastMouseArgs;
        public AviationMap.ZoomPanAnimator ZPAnimator;
        public bool ClosedPopupOnMouseDown;
        private bool _isMouseDown;

        public Point LastMouseDownPosition;
        public bool IsMapPanning;
        public bool IsLastMouseDownRight;
        public string EnableRenderingOnNextMouseDown;
        public bool DoNotDetectLockup_UntilNextMouseDown;
        public Point? OriginMeasurePointForNextMouseTap;
        private int _firstMouseMoveRenderCount;
        private Time _timeOfLastMouseMoveRenderDelay;
        private Time _timeWhenMouseMoveRendersBegan;
        private int _renderCountOfLastMouseMoveRenderDelay;
        private Point _lastMousePos;
        private bool _wasMouseDragged;
        private Point _lastMouseMovePos;
        public bool PauseCombines;
        private Time _earliestTimeForNextTap;
        private Time _earliestTimeForMouseMoveWithoutClosingQuickView;
        private int _successiveMouseUpDelays;
        private Time s_EarliestTimeForContextOptions;
        private const bool IsWindowsCE = false;
        private Point _firstTapMousePos;
        private Time _doubleTapTimeout;
        private bool _isToggleContextOptionsAborted;
        private int _toggleContextOptionsCancelCount;
        private PointF _ctrOnPinchStarted;
        private bool _isMultiTouch;
        private bool _wasSketchPanningOnBeforeMultiTouch;
        internal lorriRo.Forms.PinchEventArgs _lastPinchEvent;
        private Time _timeOfLastPinchUpdate;
        private double _pinchScaleOfLastSnapChange;
        private int _lastPinchSnap;
        private bool _isPinchUpdating;
        private bool _isPinchEnding;
        private lorriRo.MapLayers.Marker _lastClickedNonTempMarker;
        private Time _expirationOfLastClickedNonTempMarker;
        private Time _dragRouteStartTouch;

        public Coordinate MouseDownClosestPointOnRoute;
        public WaypointList.RouteLine MouseDownClosestLineOnRoute;
        public Waypoint MouseDownClosestWaypoint;
        private Time _fastAutoRefreshExpiration;
        private bool _isInstrumentsMode;
        private Bitmap _buttonBlock;
        private Time _lastInstrumentRenderTime;
        private Action<Graphics> _drawDirectInstr;
        private long _callsToRenderAviationMap;
        private Time _lastCallToRenderAviationMapTime;
        private bool _skipNextRender;
        private Time _timeToUpdateUI;
        private bool _isRefreshingUI;

        public int _drawMapControlTimerTicks;
        public bool _isRenderMapInProgress;
        public bool _isRenderAviationMapInProgress;
        private int _awaitingGLFrame;
        private int _renderingLagCountMap;
        private int _renderingLagCountGis;
        private long _gisRenderMapLoopCount;
        private Time _lastGisRenderMapLoopTime;
        private Time _earliestTimeToRenderInFullScreenEFIS;
        private bool _lastRenderRequestTrackingMode;
        private lorriRo.MapLayers.ChartInfoM _prevSelectedChart2;
        private bool _wasLastRenderRequestQuickDraw;
        private bool _wereDirectInstrumentsShownOnLastDraw;

        private static lorriRo.MapLayers.LineShapeSectorLayer _RoadsLayer;
        private static lorriRo.MapLayers.LineShapeSectorLayer _RiversLayer;
        private static lorriRo.MapLayers.LineShapeSectorLayer _HydroLayer;

        public lorriRo.MapLayers.LineShapeSectorLayer TFRLayer;
        public lorriRo.MapLayers.LineShapeSectorLayer TFRStadiumLayer;
        private lorriRo.MapLayers.AirplaneLayer _airplaneLayer;
        private Coordinate _centerLocation;
        public int ResumeTrackingScale;
        public bool? IsFirstMapMode;
        public ArincDB.ILoadedProcedure PreviewedProcedure;
        private bool _mapMoved;
        private bool _mapChanged;
        private string _mapChangedReason;
        private Time _mapChangeDelaySinceLastRender;
        private Time _timeOfLastRenderComplete;
        private lorriRo.MapLayers.MarkerLayer _markerLayer;
        public bool IsBeingTouched;
        /// <summary>
        /// Static scale limits shared by every instance, set up by _InitializeScales, which
        /// Initialize calls.
        /// </summary>
        public static int[] ScalesPerZoomLevel;
        public static int MaximumScale;
        public static int MaximumScaleThreshold;
        public static int MinimumScale;
        private Coordinate1 _equivZoomLatitude;
        private int _zoomLevelEquiv;
        private int _scaleEquiv;
        private int? _pinchZoomLevel;
        private int _scale;
        private Time _earliestTimeToRenderSmallScaleChange;
        public bool DisableNextFastZoom;
        public double PrevScale;
        public Time PrevScaleExpiration;
        private static string s_EarliestTimeForNextRenderReason;
        public int RenderGisMapCount;
        public int RenderScreenCount;
        /// <summary>
        /// Unique keys of expired charts that have already been queued. This keeps each chart from
        /// being warned about more than once.
        /// </summary>
        private lorriRo.Data.iHashSet<int> _previouslyWarnedCharts = new lorriRo.Data.iHashSet<int>();
        /// <summary>
        /// Expired charts waiting for a notification. AviationMap_ChartChanged fills it.
        /// </summary>
        private Queue<lorriRo.MapLayers.ChartInfoM> _expiredChartNotificationQueue = new Queue<lorriRo.MapLayers.ChartInfoM>();
        private bool _expiredChartNotificationInProgress;

        /// <summary>
        /// Holds the same list object as Map.VectorLayer.AirspaceLayers, so adding or removing
        /// items through either reference changes both.
        /// </summary>
        public readonly List<AviationMap.IClickableLayer> AirspaceLayers = Map.VectorLayer.AirspaceLayers;

        public readonly List<AviationMap.IClickableLayer> ClickableLayers = new List<AviationMap.IClickableLayer>();

        /// <summary>
        /// Starts 20 seconds after application time zero.
        /// </summary>
        internal Time _earliestTimeToRefreshMap = Time.FromSeconds(20);

        /// <summary>
        /// Public lock object, separate from _activeMapRequestLock.
        /// </summary>
        public readonly object MapControlsLock = new object();

        /// <summary>
        /// Named projection instances kept for the mouse-down and pinch gestures, apart from the
        /// main _projection.
        /// </summary>
        public MapProjection MouseDownProjection = new MapProjection("AvMap-MouseDown");

        public MapProjection _pinchStartedProjection = new MapProjection("Pinch-AvMap");

        /// <summary>
        /// Forwards to the overlay renderer's ordered task queue and returns whatever
        /// AddOrderedTask reports.
        /// </summary>
        public static bool AddRenderTask(string reason, Action<bool> callback, Action action)
        {
            return Renderer.AddOrderedTask(reason, callback, action);
        }

        /// <summary>
        /// Always resolves to the shared SKGLRenderer.UIOverlays renderer.
        /// </summary>
        public static SKGLRenderer Renderer
        {
            get
            {
                return SKGLRenderer.UIOverlays;
            }
        }

        /// <summary>
        /// Convenience wrapper that discards the screen point and returns only the geographic focal
        /// location.
        /// </summary>
        public Coordinate GetScreenFocalLocation()
        {
            Coordinate coord;
            GetScreenFocalPoint(out coord);
            return coord;
        }

        /// <summary>
        /// With no active modifier, the focal point is the middle of the presentation, found by
        /// halving Width and Height with a shift. For example, 800 x 480 gives (400, 240), and the
        /// coordinate is CenterLocation. Otherwise both come from the modifier.
        /// </summary>
        public Point GetScreenFocalPoint(out Coordinate coord)
        {
            if (CenterModifier == null || !CenterModifier.IsActive)
            {
                CenterModifier = null;
                coord = CenterLocation;
                return new Point(Width>>1, Height>>1);
            }
            return CenterModifier.GetScreenFocalPoint(out coord);
        }

        /// <summary>
        /// Returns an empty (0, 0) offset when no modifier is active, and clears the stale
        /// modifier.
        /// </summary>
        public Point GetScreenFocalOffset()
        {
            if (CenterModifier == null || !CenterModifier.IsActive)
            {
                CenterModifier = null;
                return default(Point);
            }
            return CenterModifier.GetScreenFocalOffset();
        }

        public Coordinate ModifiedCenterLocation
        {
            get
            {
                return GetModifiedCenterLocation();
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one does not clear an inactive modifier. When a modifier
        /// is active, it turns the modified screen center back into a coordinate through the main
        /// Projection.
        /// </summary>
        public Coordinate GetModifiedCenterLocation()
        {
            if (this.CenterModifier == null || !this.CenterModifier.IsActive)
            {
                return this.CenterLocation;
            }
            Point modifiedScreenCenter = this.GetModifiedScreenCenter();
            return this.Projection.ScreenXYToCoord(modifiedScreenCenter.X, modifiedScreenCenter.Y);
        }

        /// <summary>
        /// The fallback center uses half of Constants.Width and Constants.Height.
        /// GetScreenFocalPoint uses the presentation Size instead.
        /// </summary>
        public Point GetModifiedScreenCenter()
        {
            if (this.CenterModifier == null || !this.CenterModifier.IsActive)
            {
                this.CenterModifier = null;
                return new Point(Constants.Width >> 1, Constants.Height >> 1);
            }
            return this.CenterModifier.GetModifiedScreenCenter();
        }

        /// <summary>
        /// Assigned at the start of the constructor, so it refers to the most recently constructed
        /// map.
        /// </summary>
        public static AviationMap Instance { get; private set; }
        public lorriRo.Controls.AviationMapControl Presentation { get; private set; }

        public void RefreshPresentation(string reason)
        {
            this.Presentation.RefreshScreen(reason);
        }

        /// <summary>
        /// Configures the presentation and subscribes this map's handlers to its own events and to
        /// night-mode changes. Each call adds another subscription.
        /// </summary>
        public void Configure()
        {
            this.Presentation.Configure();
            this.MapClicked += new MapClickedEventHandler(this.AviationMap_MapClicked);
            this.AutoCenterChanged += new AviationMap.AutoCenterChangedEventHandler(this.AviationMap_AutoCenterChanged);
            this.MapRightClicked += new AviationMap.MapRightClickedEventHandler(this.AviationMap_MapRightClicked);
            this.MapMouseDown += new MapMouseDownEventHandler(this.AviationMap_MapMouseDown);
            this.MapMouseUp += new Action(this.AviationMap_MapMouseUp);
            this.BeginAutoScrolling += new Action(this.AviationMap_BeginAutoScrolling);
            this.EndAutoScrolling += new Action(this.AviationMap_EndAutoScrolling);
            this.DrawComplete += new Action(this.AviationMap_DrawComplete);
            this.ChartChanged += new Action<lorriRo.MapLayers.ChartInfoM>(this.AviationMap_ChartChanged);
            this.MapModeChanged += new Action(this.AviationMap_MapModeChanged);
            CurrentState.IsNightModeChanged += OnNightModeChanged;
        }

        public int Width
        {
            get
            {
                return this.Presentation.Size.Width;
            }
        }

        public int Height
        {
            get
            {
                return this.Presentation.Size.Height;
            }
        }

        /// <summary>
        /// Replaces the presentation control. An existing one is hidden and disposed first, and the
        /// new one is configured only if an old one existed. On the first call, configuration is
        /// left to Configure.
        /// </summary>
        public void CreatePresentation()
        {
            bool wasConfigured = this.Presentation != null;
            if (wasConfigured)
            {
                this.Presentation.Visible = false;
                this.Presentation.Dispose();
            }
            this.Presentation = UI.Instance.AviationMapPresentation_Create(lorriRo.Forms.AppForm.Instance, this);
            if (wasConfigured)
            {
                this.Presentation.Configure();
            }
        }

        /// <summary>
        /// Sentinel values: -1 and Coordinate.Null mean that no pinch has started.
        /// </summary>
        private int _scaleOnPinchStarted = -1;
        private Coordinate _ctrLocOnPinchStarted = Coordinate.Null;
        private Coordinate _coordOnPinchStarted = Coordinate.Null;
        private object _pinchLockObject = new object();
        /// <summary>
        /// Angle.Null marks that no fixed or EFIS track-up angle has been set.
        /// </summary>
        public Angle EfisTrackUpAngle = Angle.Null;

        public Angle FixedTrackUpAngle = Angle.Null;

        public List<MapControl> Instruments = new List<MapControl>();

        private Time _earliestTimeForNextInstrumentRender = Time.Zero;

        /// <summary>
        /// Minimum gap between instrument renders, 25 ms, which caps them at about 40 per second.
        /// </summary>
        public Time _instrumentMinRenderInterval = Time.FromMilliseconds(25L);

        public int _drawMapIntervalMsec = 30;

        internal Time _timeToClearScreen = Time.Zero;

        /// <summary>
        /// -1 means that no master timer tick has been seen yet.
        /// </summary>
        private long _lastMasterTimerTickCount = -1L;

        private SKPaint _renderInstrPaint = new SKPaint { FilterQuality = SKFilterQuality.Low };

        private List<MapControl> _directInstrumentsThisFrame = new List<MapControl>();

        private object _eventLock = new object();

        private List<Action> ImagePaintedOnce = new List<Action>();

        private long _lastMapControlRenderCount = -1L;

        private long _lastMapRenderCount = -1L;

        /// <summary>
        /// Reasons that rendering is stopped, keyed by the object that asked for the stop.
        /// </summary>
        private Dictionary<object, string> _stopRenderingReasons = new Dictionary<object, string>();

        /// <summary>
        /// Fill colour for inactive TFRs, converted once to the 565 colour format.
        /// </summary>
        private ImageUtility.Color565 _inactiveTFRFillColor = ImageUtility.Color565.FromColor(iColors.Yellow_Dark);

        public bool SetNextResumeTrackingScale = true;

        public Time EarliestTimeToZoomPanAnimate = Time.Zero;

        /// <summary>
        /// When called off the presentation's UI thread, this queues itself for the next tick and
        /// returns. On the UI thread it shows the message at scale ratio 1.0.
        /// </summary>
        public void ShowZoomLevel(Map.RenderRequest request)
        {
            if (this.Presentation.InvokeRequired)
            {
                Platform.Instance.ExecuteOnNextTick("ShowZoomLevel", delegate
                {
                    this.ShowZoomLevel(request);
                });
                return;
            }
            this.ShowZoomLevel(1.0);
        }

        public void ShowZoomLevel()
        {
            this.ShowZoomLevel(1.0);
        }

        /// <summary>
        /// Subscribed to MapProjection.ScaleChanged in the constructor. When at least one GIS
        /// render has happened, it waits 120 ms and then shows the message at ratio 1.0, whichever
        /// projection raised the event. Before any GIS render it does nothing.
        /// </summary>
        public void ShowZoomLevel(MapProjection projection)
        {
            if (this._gisMapRenderCount > 0)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120L), delegate
                {
                    this.ShowZoomLevel(1.0);
                });
                return;
            }
        }

        public void ShowZoomLevel(double scaleRatio)
        {
            // Nothing is shown until both a screen render and a GIS render have completed. Calls
            // made before then are only logged.
            if (this.RenderScreenCount < 1 || this._gisMapRenderCount < 1)
            {
                Log.Warn("ShowZoomLevel() - called too soon: {0}, {1}", new object[]
                {
                    this.RenderScreenCount,
                    this._gisMapRenderCount
                });
                return;
            }
            // Throttling: the first call opens a 250 ms window and schedules the message for 300
            // ms later. For example, calls at 0, 100 and 200 ms produce one message at 300 ms. A
            // call at 260 ms is past the window and schedules a second one.
            if (Time.ApplicationTime > this._showZoomLevelTimeout)
            {
                this._showZoomLevelTimeout = Time.ApplicationTime + Time.FromMilliseconds(250L);
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(300L), delegate
                {
                    this._ShowZoomLevel(scaleRatio);
                });
            }
        }

        private void _ShowZoomLevel(double scaleRatio)
        {
            // Clearing the deadline lets the very next ShowZoomLevel call schedule again at once.
            this._showZoomLevelTimeout = Time.Zero;
            try
            {
                // Screen width in nautical miles is miles per pixel times pixel width times the
                // ratio. For example, 0.05 nm per pixel across 800 pixels at ratio 1.0 gives 40
                // nm.
                double screenWidthNm = this.CurrentApproxDistancePerPixelX().InNauticalMiles * this.Presentation.Size.Width * scaleRatio;
                this.ApproximateScreenWidthDistance = Distance.FromNauticalMiles(screenWidthNm);
                // Fewer decimals for wider views: 40 formats as "40", 3.46 as "3.5", and 1.234 as
                // "1.23".
                string widthFormat = (screenWidthNm >= 10.0) ? "#" : ((screenWidthNm >= 2.0) ? "#.#" : "#.##");
                this.LastScreenWidthSuffix = (" [width " + screenWidthNm.ToString(widthFormat) + " nm]");
                Charts.GeorefPlateLayer gpLayer = Charts.Controller.ActiveLayer;
                // A plate is considered only while the georeferenced plate layer is showing.
                Charts.FileSet gpChart = (gpLayer != null && gpLayer.IsShowing) ? gpLayer.CurrentChart : null;
                // A non-legend plate is ignored when its last rendered area is unknown, when that
                // area does not intersect the map's extended bounds, or when ZoomLevelEquiv is 19
                // or more. Legends skip this check.
                if (gpChart != null && !gpChart.IsLegend)
                {
                    GeoRectangle? lastRenderedGeoArea = gpChart.LastRenderedGeoArea;
                    if (lastRenderedGeoArea == null || (!this._map.MapInfo.ExtendedGeoMbr.Intersects(gpChart.LastRenderedGeoArea.Value) || this._map.MapInfo.ZoomLevelEquiv >= 19))
                    {
                        gpChart = null;
                    }
                }
                lorriRo.MapLayers.ImageLayer imageLayer = lorriRo.MapLayers.ImageLayer.Instance;
                lorriRo.MapLayers.ChartInfoM currentTileChart;
                if (this.CurrentTileLayer2 != null && lorriRo.MapLayers.TileLayer2.IsVisible)
                {
                    currentTileChart = this.CurrentTileLayer2.TopMostChart;
                }
                else
                {
                    currentTileChart = null;
                }
                // Picks the label in priority order: a plate or legend, then an airport Realview,
                // then the top tile chart, then vector mode, and finally the mode type's name.
                string infoText = null;
                if (gpChart != null)
                {
                    if (gpChart.IsLegend)
                    {
                        // For legends, keeps the text after the first "- ", drops ".png" and shows
                        // the zero-based page plus one. For example, "Set - Legend2.png" on page 0
                        // becomes "Legend: Legend2  [1]". Without a separator after the first
                        // character, the full name is used.
                        int separatorIndex = gpChart.NiceName.IndexOf("- ");
                        if (separatorIndex > 0)
                        {
                            infoText = string.Concat(new string[]
                            {
                                "Legend: ",
                                gpChart.NiceName.Substring(separatorIndex + 2).Replace(".png", ""),
                                "  [",
                                (gpChart.Page + 1).ToString(),
                                "]"
                            });
                        }
                        else
                        {
                            infoText = "Legend: " + gpChart.NiceName;
                        }
                    }
                    else if (gpLayer.IsDiagramSelected)
                    {
                        infoText = "Apt Diagram: " + gpLayer.CurrentChart.AirportCode;
                    }
                    else
                    {
                        string niceName = gpLayer.CurrentChart.NiceName;
                        // Plates whose names end in " MINIMUMS" are shortened to " MINS" and get
                        // no "Plate: " prefix.
                        if (niceName.EndsWith(" MINIMUMS"))
                        {
                            infoText = niceName.Replace(" MINIMUMS", " MINS");
                        }
                        else
                        {
                            infoText = "Plate: " + gpLayer.CurrentChart.NiceName;
                        }
                    }
                    // Multi-page sets add a one-based page counter, such as "(Page 2 / 3)".
                    if (gpChart.Filenames.Count > 1)
                    {
                        infoText = infoText + " (Page " + (gpChart.Page + 1).ToString() + " / " + gpChart.Filenames.Count.ToString() + ")";
                    }
                    // The width suffix is added only to georeferenced plates, since only they have
                    // a meaningful ground width.
                    if (gpChart.HasGeorefInfo)
                    {
                        infoText += this.LastScreenWidthSuffix;
                    }
                }
                else if (imageLayer != null && imageLayer.IsRendering && imageLayer.CurrentAirport.IsValid)
                {
                    infoText = "Apt Realview: " + (string)imageLayer.CurrentAirport.AirportCode + this.LastScreenWidthSuffix;
                }
                else if (currentTileChart != null)
                {
                    infoText = currentTileChart.TypeName + ": " + currentTileChart.GetDisplayName() + this.LastScreenWidthSuffix;
                }
                else if (this.MapModeType == AviationMap.ModeType.Vector)
                {
                    infoText = "Vector" + this.LastScreenWidthSuffix;
                }
                else
                {
                    infoText = this.MapModeType.ToString() + this.LastScreenWidthSuffix;
                }
                // The message is suppressed in Preview mode and whenever sketch mode is on. The
                // first argument passed to AddMessage is 1.7.
                if (infoText != null && this.MapModeType != AviationMap.ModeType.Preview && SketchModeManager.Instance.Mode == SketchMode.Off)
                {
                    CurrentState.App.MessageControl.AddMessage(1.7, infoText);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the label is logged as a warning and no message is
                // shown.
                Log.Warn("ShowZoomLevel() - exception: {0}", new object[]
                {
                    ex.Message
                });
            }
        }

        private MapProjection _offsetProjection = new MapProjection("AvMap-Offset");

        /// <summary>
        /// -1 means that no equivalent scale base has been computed yet.
        /// </summary>
        private int _equivScaleBase = -1;

        /// <summary>
        /// Cache of mode validity, sized for five mode types.
        /// </summary>
        internal Dictionary<AviationMap.ModeType, bool> _isValidModeTable = new Dictionary<AviationMap.ModeType, bool>(5);

        public AviationMap()
        {
            Instance = this;
            this.CreatePresentation();
            this.AutoRefreshMsec = PerfIntervals.AutoMapRefresh;
            this.ContextMenuEnabled = true;
            this.ZPAnimator = new AviationMap.ZoomPanAnimator(this);
            this._userDisabledLayers = new List<AviationMap.VectorLayerType>();
            this._trackingAirplane = true;
            this._tapHoldAnimator = new AviationMap.TapHoldAnimator();
            // The tap-hold abort threshold is smaller on compact layouts: 24 instead of 30.
            this._tapHoldAnimatorAbortThreshold = Constants.IsCompactLayout ? 24 : 30;
            // The main projection starts at the constant screen size, not the presentation's Size.
            this._projection = new MapProjection("AvMap", Constants.Width, Constants.Height);
            // The map starts at zoom level 23 while tracking the airplane, at the default
            // reference location, 3000 ft and course zero.
            this._zoomLevel = 23;
            this._allVectorLayers = new Dictionary<AviationMap.VectorLayerType, Map.VectorLayer>();
            this._airplaneLocation = new Coordinate.Reference(Coordinate.Reference.DefaultLocation);
            this._airplaneAltitude = Altitude.FromFeet(3000);
            this._airplaneCourse = Angle.Zero;
            this._activeMapRequestLock = new object();
            this.FreezeMap = false;
            this.MapControls = new List<MapControl>();
            this._nextRefresh = Time.ApplicationTime;
            this._lastRasterChartName = "";
            this._colorPalette = Map.Palette.CreateDefault();
            // LastTouchTime is pushed 10 seconds into the future, which gives a grace period
            // before the map counts as untouched. Initialize does the same again.
            this.LastTouchTime = Time.ApplicationTime + Time.FromSeconds(10);
            // Every projection scale change can raise a zoom-level message through
            // ShowZoomLevel(MapProjection).
            MapProjection.ScaleChanged += new Action<MapProjection>(this.ShowZoomLevel);
        }

        /// <summary>
        /// Loads the hard-coded default map modes, selects VFR and then builds the scale tables.
        /// _mapMode stays unset until this runs.
        /// </summary>
        public void Initialize()
        {
            this.LastTouchTime = Time.ApplicationTime + Time.FromSeconds(10);
            this.MapModes = AviationMap.HardCodedMapModes.Defaults();
            this._mapMode = this.MapModes[AviationMap.ModeType.VFR];
            _InitializeScales();
        }

        public bool IsZoomedAirportView
        {
            get
            {
                return this.ZoomedAirportInView.HasValue && this.ZoomLevel <= 9;
            }
        }

        /// <summary>
        /// Three tiers. An explicitly zoomed airport view returns its airport. ZoomLevel 12 or
        /// higher returns Airport.Header.Null. Otherwise the nearest airport to the modified center
        /// is returned.
        /// </summary>
        public Airport.Header GetCloseupAirportInView()
        {
            if (Instance.IsZoomedAirportView)
            {
                return this.ZoomedAirportInView.Value;
            }
            if (this.ZoomLevel >= 12)
            {
                return Airport.Header.Null;
            }
            Coordinate center = this.ModifiedCenterLocation;
            // The NavDB search runs only when the center or zoom level has changed since the last
            // call. It looks within PixelCount.Standard and takes at most one result.
            if (center != this._closeUpAirportCenterLocation || this.ZoomLevel != this._closeUpAirportZoomLevel)
            {
                this._closeUpAirportCenterLocation = center;
                this._closeUpAirportZoomLevel = this.ZoomLevel;
                List<Airport.SearchResult> results = NavDB.Find.AirportsByLocation(center, PixelCount.Standard, 1);
                this._closeUpAirport = (results.Count > 0) ? results[0].Airport : Airport.Header.Null;
            }
            return this._closeUpAirport;
        }

        public void ShowOnMap(Coordinate loc, bool centerEvenIfInView)
        {
            // Defaults: zoom 14 when out of view, clamped between 8 and 16, with a switch to a
            // geographic mode forced.
            this.ShowOnMap(loc, 14, 8, 16, centerEvenIfInView, true);
        }

        public void ShowOnMap(Coordinate loc, int defaultZoom, int minZoom, int maxZoom, bool centerEvenIfInView, bool forceToGeoMode)
        {
            // Null coordinates and those outside the full bounding area are ignored without any
            // change.
            if (loc.IsNull || !GeoRectangle.FullBoundingArea.ContainsCoord(loc))
            {
                return;
            }
            try
            {
                // This goes through CurrentState.AviationMap rather than this instance for the
                // mode switch and the view test.
                CurrentState.AviationMap.EnsureNormalMapMode(forceToGeoMode);
                // Visibility is tested against the extended bounds of the last map info, not the
                // bare screen rectangle.
                bool isInView = CurrentState.AviationMap._map.MapInfo.ExtendedGeoMbr.ContainsCoord(loc);
                if (isInView)
                {
                    // A location already in view is clamped with minZoom as the lower bound. One
                    // out of view uses defaultZoom, so off-screen targets arrive at the default
                    // zoom or closer.
                    this.ClampScale(minZoom, maxZoom);
                }
                else
                {
                    this.ClampScale(defaultZoom, maxZoom);
                }
                if (centerEvenIfInView || !isInView)
                {
                    // Tracking is turned off before recentering. The map is moved only when asked
                    // to, or when the point is not already in view.
                    this.TrackingAirplane = false;
                    this.SetModifiedCenterLocation(loc);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("ShowAirport() - exception: {0}, {1}", new object[]
                {
                    loc,
                    ex
                });
            }
        }

        public bool EnsureNormalMapMode()
        {
            return this.EnsureNormalMapMode(true);
        }

        /// <summary>
        /// Acts only when neither georef nor sketch mode is active. When not forced and a plate
        /// with georeference info is open in non-georef plates mode, it returns false and stays
        /// put. Otherwise it resumes the recorded "MAP" state or falls back to the last aviation
        /// map mode, and returns true.
        /// </summary>
        public bool EnsureNormalMapMode(bool forced)
        {
            if (!this.IsGeorefMode && !this.IsSketchMode)
            {
                if (!forced && Instance.IsNonGeorefPlatesMode)
                {
                    Charts.GeorefPlateLayer gpLayer = Charts.Controller.ActiveLayer;
                    if (gpLayer != null && gpLayer.CurrentChart != null && gpLayer.CurrentChart.HasGeorefInfo)
                    {
                        return false;
                    }
                }
                if (!CurrentState.ResumeRecordedState("MAP"))
                {
                    lorriRo.Application.MapModeController.SetMode("AvMap.EnsureNormalMode", lorriRo.Application.MapModeController.LastAviationMapMode);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the mode, center or scale had to change. Even when it returns false,
        /// it still records the airport as the zoomed view and turns tracking off.
        /// </summary>
        public bool ZoomToAirportView(Airport.Header airport)
        {
            Charts.GeorefPlateLayer.WasFullScreenEnteredFromRealview = false;
            // Hides an open diagram first when diagrams default to full screen.
            if (Charts.FileSet.DefaultDiagramsToFullscreen && Charts.GeorefPlateLayer.ActiveLayer != null)
            {
                Charts.GeorefPlateLayer.ActiveLayer._HideDiagram(airport.Location, Platform.Instance.MousePosition, null);
            }
            // Airports are matched by their code compared as strings.
            bool isSameAirport = this.ZoomedAirportInView.HasValue && (string)this.ZoomedAirportInView.Value.AirportCode == (string)airport.AirportCode;
            // Repeating a zoom to the same airport while the Realview image layer is rendering is
            // a no-op.
            if (isSameAirport && lorriRo.MapLayers.ImageLayer.IsInstanceRendering)
            {
                return false;
            }
            bool changed = this.EnsureNormalMapMode();
            Distance offset = this.ModifiedCenterLocation.FindDistance(airport.Location);
            // Any nonzero distance from the modified center counts as a change.
            changed |= offset.Feet > 0;
            int scale = airport.MoreInfo.GetScaleToFitFullScreen();
            // The fit-to-screen scale has a floor of 10000. For example, a computed 6000 becomes
            // 10000.
            if (scale < 10000)
            {
                scale = 10000;
            }
            changed |= scale != this.Scale;
            bool wasZoomedAirportView = this.IsZoomedAirportView;
            if (changed)
            {
                // The current map state is saved as "MAP" only when moving to a different airport
                // from georef mode while not already zoomed in, so that it can be resumed later.
                if (!isSameAirport && this.IsGeorefMode && !wasZoomedAirportView)
                {
                    CurrentState.RecordCurrentState("MAP");
                }
                // Recentering on the airport happens when both diagram defaults are on. In that
                // case no per-airport state is resumed, because the check short-circuits.
                // Otherwise it happens only when no "Zoom_" plus airport code state can be
                // resumed.
                if ((CurrentState.Settings.DefaultToShowAptDiagrams && CurrentState.Settings.DefaultDiagramsToFullscreenMode) || !CurrentState.ResumeRecordedState("Zoom_" + airport.AirportCode.StringValue))
                {
                    this.SetModifiedCenterLocationAndScale(airport.Location, scale);
                }
                this.TrackingAirplane = false;
                ImageManager.DoNotPrerenderNextChangeScale = true;
                this.SetMapChanged("ZoomToAirportView");
            }
            this.ZoomedAirportInView = airport;
            this.TrackingAirplane = false;
            return changed;
        }

        /// <summary>
        /// Restores airplane tracking only if something earlier set _restoreTrackingAirplane, and
        /// consumes the flag.
        /// </summary>
        public void OnResumeTrackingMode()
        {
            if (this._restoreTrackingAirplane)
            {
                this._restoreTrackingAirplane = false;
                this._trackingAirplane = true;
            }
        }

        /// <summary>
        /// Restarts the background GIS render loop. This is skipped in update-only mode. Any
        /// previous thread is aborted and removed from the watchdog, and a failure there is logged
        /// without stopping the restart.
        /// </summary>
        private void _StartGisRenderingThread()
        {
            if (Constants.IsUpdateOnlyMode)
            {
                return;
            }
            try
            {
                if (this._mapRenderThread != null)
                {
                    Log.Warn("Aborted RenderMapLoop, before Restarting it!: {0}", new object[]
                    {
                        this._gisRenderMapLoopCount
                    });
                    this._mapRenderThread.Abort();
                    lorriRo.Application.WatchDog.RemoveThread(this._mapRenderThread.Name);
                }
            }
            catch (Exception ex)
            {
                Log.Error("MonitorRenderLoop() - restart attempt threw exception: {0}", new object[]
                {
                    ex
                });
            }
            // The in-progress flags are cleared so that the new loop does not see a render left
            // unfinished by the old thread.
            this._isRenderMapInProgress = false;
            this._isRenderAviationMapInProgress = false;

            // The thread runs RenderMapLoop, and MonitorRenderMapLoop is passed as its monitoring
            // callback.
            this._mapRenderThread = lorriRo.Application.ThreadHandler.CreateThread("#_RENDER_MAP_LOOP_#", new Action(this.RenderMapLoop), new Func<string>(this.MonitorRenderMapLoop));
            this._mapRenderThread.IsBackground = true;
            this._mapRenderThread.Priority = ThreadPriority.Normal;
            this._mapRenderThread.Start();
        }

        /// <summary>
        /// Tracking offset is turned off for plates mode types and allowed for every other mode.
        /// </summary>
        private bool _IsTrackingOffsetEnabledForMode(ModeType mode)
        {
            if (IsPlatesModeType(mode))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A palette switch stops the current render, marks the map and vector layers as changed,
        /// flags the banner for redraw and refreshes the whole UI.
        /// </summary>
        private void OnNightModeChanged()
        {
            AbortInProgressRender("OnNightModeChanged");
            this.SetMapChanged("OnNightModeChanged");
            this._vectorLayersDirty = true;
            CurrentState.App.Banner.IsMessageDirty = true;
            this.RefreshEntireUI();
        }

        /// <summary>
        /// Handles three cases: a simple tap that opens the legacy menu, a tap-hold that ends a
        /// route drag or opens flight-planning options, and a right-click that opens context
        /// options.
        /// </summary>
        public void AviationMap_MapRightClicked(Coordinate coord, lorriRo.MapLayers.Marker marker, int x, int y, bool isTapHold)
        {
            this.MarkerLayer.RemoveTempMarker();
            Coordinate screenFocalLoc = Coordinate.Null;

            // A plain tap opens the legacy menu only when SimpleMarkerTap is on and no context
            // options are already showing.
            if (!isTapHold && CurrentState.Settings.SimpleMarkerTap && !UI.Instance.AreContextOptionsShowing)
            {
                this._ShowLegacyContextMenu(coord);
                return;
            }
            if (isTapHold)
            {
                // The coordinate of the open options form is kept as the screen focal location
                // before the form is hidden.
                if (UI.Instance.AreContextOptionsShowing)
                {
                    screenFocalLoc = lorriRo.Forms.ContextOptionsForm.Instance.Coordinate;
                    UI.Instance.HideContextOptions();
                }
                // When the press began over the route, the tap-hold finishes the waypoint drag
                // from _moveStartPoint instead of searching.
                if (IsMouseDownOverRoute)
                {
                    Log.Info("AvMap.TapHold-DragEnded: {0}", new object[]
                    {
                        coord
                    });
                    CurrentState.App.CurrentFlightPlan_WaypointDragEnded(CurrentState.FlightPlan.Route, this._moveStartPoint, true);
                    return;
                }
                Log.Info("AvMap.TapHold: {0}, {1}", new object[]
                {
                    coord,
                    marker
                });
                // NavDB is not searched when a non-diagram plate covers more than 15% of the
                // screen and the tap falls inside its last rendered area.
                bool searchNavDb = true;
                Charts.GeorefPlateLayer gpLayer = Charts.Controller.ActiveLayer;
                if (gpLayer != null && gpLayer.IsShowingPlate && gpLayer.ScreenCoverageRatio > 0.15f)
                {
                    Charts.FileSet gpChart = gpLayer.CurrentChart;
                    if (!gpChart.IsDiagram)
                    {
                        GeoRectangle? lastRenderedGeoArea = gpChart.LastRenderedGeoArea;
                        if (lastRenderedGeoArea != null && gpChart.LastRenderedGeoArea.Value.ContainsCoord(coord))
                        {
                            searchNavDb = false;
                        }
                    }
                }
                bool isCoordOnly = false;
                object item = null;
                Airport.Header header = Airport.Header.Null;
                if (searchNavDb)
                {
                    List<Airport.SearchResult> list = new List<Airport.SearchResult>(0);
                    // Above zoom level 10 airports are searched first. At levels 11 to 13, with
                    // custom locations shown, a visible custom location within PixelCount.Standard
                    // pixels takes precedence. For example, 20 pixels at 50 ft each is a 1000 ft
                    // radius.
                    if (this.ZoomLevel > 10)
                    {
                        list = NavDB.Find.AirportsByLocation(coord, PixelCount.Standard, 1);
                        header = ((list.Count > 0) ? list[0].Airport : Airport.Header.Null);
                        if (this.ZoomLevel <= 13 && header.IsValid && CurrentState.Settings.AreCustomLocationsShown)
                        {
                            Distance distance = Distance.FromFeet(PixelCount.Standard.Value * this.CurrentApproxDistancePerPixelX().Feet);
                            if (Data.CustomLocation.Controller.Instance.FindClosestInRangeVisible(coord, distance) != null)
                            {
                                header = Airport.Header.Null;
                            }
                        }
                    }
                    if (header.IsNull)
                    {
                        // With no airport chosen, up to six other objects are searched. Only if
                        // none are found at zoom 10 or below are airports tried as a fallback.
                        NavDB.GeoSearchable.ResultsList resultsList = NavDB.Find.ObjectsByLocation(coord, PixelCount.Standard, 6, false, true, true, false);
                        if (resultsList.Count > 0)
                        {
                            item = resultsList[0];
                        }
                        else if (this.ZoomLevel <= 10)
                        {
                            list = NavDB.Find.AirportsByLocation(coord, PixelCount.Standard, 1);
                            header = ((list.Count > 0) ? list[0].Airport : Airport.Header.Null);
                        }
                        // The tap is coordinate-only when neither an object nor an airport was
                        // found.
                        isCoordOnly = ((resultsList == null || resultsList.Count == 0) && header.IsNull);
                    }
                }
                FlightPlan.ShowFlightPlanningOptions(Platform.Instance.MousePosition, item, false, coord, header, marker, isCoordOnly, true, screenFocalLoc);
                return;
            }
            // A right-click without a hold ends any route edit in progress, shows the context
            // options and marks the image dirty for redraw.
            Log.Info("AvMap.RightClicked: {0}, {1}", new object[]
            {
                coord,
                marker
            });
            CurrentState.FlightPlan.Route.Edited.OnEnded(false, false, null);
            UI.Instance.ShowContextOptions(coord, marker, false, true, true);
            ImageManager.SetDirty("MapRightClicked");
        }

        /// <summary>
        /// The legacy menu opens at the current mouse position, with no marker.
        /// </summary>
        private void _ShowLegacyContextMenu(Coordinate coord)
        {
            lorriRo.Application.ContextMenuController contextMenuController = new lorriRo.Application.ContextMenuController();
            Point mousePosition = Platform.Instance.MousePosition;
            contextMenuController.PopupContextOptions(coord, null, mousePosition.X, mousePosition.Y);
        }

        /// <summary>
        /// Limits SetComponentVisibility to once per second, however often drawing completes.
        /// </summary>
        private void AviationMap_DrawComplete()
        {
            if (Time.ApplicationTime > this._nextRefreshTime)
            {
                this._nextRefreshTime = (Time.ApplicationTime + Time.FromSeconds(1));
                CurrentState.App.SetComponentVisibility();
            }
        }

        /// <summary>
        /// A chart whose ExpireDate is before now is queued for a warning the first time its unique
        /// key is seen. Later changes to the same chart are ignored.
        /// </summary>
        public void AviationMap_ChartChanged(lorriRo.MapLayers.ChartInfoM newChart)
        {
            DateTime now = Time.Now;
            if (newChart.ExpireDate < now && !this._previouslyWarnedCharts.Contains(newChart.UniqueKey))
            {
                this._previouslyWarnedCharts.Add((int)newChart.UniqueKey);
                this._expiredChartNotificationQueue.Enqueue(newChart);
            }
        }
    }
}
