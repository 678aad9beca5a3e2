/*
 * Shows the active flight plan as a vertical profile and lets the user set target altitudes by
 * dragging on the drawn route line, by sliding it sideways, or through popup menus, while a time
 * slider picks the departure time used for winds. Mouse handlers turn pixel movement into 500 or
 * 1000 ft increments, which are batched and then passed through _OnChangeAltitudeSetting,
 * _FindAltitudeSnap and _SetCurrentWaypointTargetAltitude before the route is re-analysed and
 * redrawn. Every redraw goes through _DrawForm into one static renderer that all instances of the
 * form share, and a 150 ms timer retries redraws that the renderer could not do yet. Hit testing
 * reads two per-column byte tables, and the route's selected index is the single source of truth
 * for the current waypoint. Slider changes are debounced through a lock-guarded queue before the
 * route is updated.
 */
using lorriRo.Controls;
using System;
using System.Collections.Generic;
using lorriRo.Elevations;
using lorriRo.MapLayers;
using System.Drawing;
using SkiaSharp;
using System.Linq;


namespace lorriRo.Forms
{
  /// <summary>
  /// Only one instance is expected to be live: Show and _OnShowing both store it in ActiveInstance,
  /// and _OnClosed clears that reference only if it still points at the closing instance.
  /// </summary>
  class VerticalFlightPlanForm : iForm
  {
    /// <summary>
    /// Set in Show and again in _OnShowing. It is cleared in _OnClosed only when it is this
    /// instance, so closing an older form does not drop a newer one.
    /// </summary>
    static public VerticalFlightPlanForm ActiveInstance;
    /// <summary>
    /// The altitude grid in feet. It is used for snapping target altitudes, for the first two drag
    /// steps, for the cruising-altitude parity test and for the headroom above the highest terrain.
    /// </summary>
    public const int RoundingPrecisionFeet = 500;
    /// <summary>
    /// Created by the first constructor and reused by every later instance. The redraw callback
    /// passed at creation is bound to the instance that created the renderer.
    /// </summary>
    static VerticalProfileRenderer s_Renderer;

    /// <summary>
    /// Initialises the winds database and forces a fresh hours-skew update, then replaces
    /// ActiveInstance with a new form and shows it. The flag set here decides whether closing
    /// reopens the flight plan form or restores the map weather mode.
    /// </summary>
    public static VerticalFlightPlanForm Show (IForm owner, bool showFlightPlanOnClose)
    {
      Winds.Database.EnsureInitialized();
      Winds.Database.UpdateHoursSkew(false); // Ensures a FRESH update (e.g.when Timeline slider gets disconnected, but wants the winds at the original time presumably.)
      
      ActiveInstance = new VerticalFlightPlanForm(owner);
      ActiveInstance.ShowFlightPlanOnClose = showFlightPlanOnClose;
      ActiveInstance.Show();
      return ActiveInstance;
    }

    public bool ShowFlightPlanOnClose;
    /// <summary>
    /// When false the form is in simple mode (see _IsSimpleMode): a single altitude, stored on the
    /// first waypoint, applies to the whole route.
    /// </summary>
    bool _allowMultAltitudes { get; set; }

    // Flightplan
    public FlightPlan FlightPlan { get; private set; }
    /// <summary>
    /// Reads CurrentState.FlightPlan on every access instead of the cached FlightPlan property;
    /// _OnShowing refuses to open unless both refer to the same route.
    /// </summary>
    public WaypointList Route { get { return CurrentState.FlightPlan.Route; } }
    public Waypoint CurrentWaypoint { get { return _currentWaypoint; } set { _currentWaypoint = value; } }

    /// <summary>
    /// A proxy for Route.SelectedIndex, so writing it changes the route's selection. The selection
    /// is zero-based, and the code assigns it from Waypoint.Index minus one.
    /// </summary>
    int _waypointIndex { get { return Route.SelectedIndex; } set { Route.SelectedIndex = value; } }
    private Altitude CurrentAltitude { get { return CurrentWaypoint.TargetAltitude; } }
    /// <summary>
    /// Reset to Altitude.Null each time the form is shown.
    /// </summary>
    public Altitude DefaultAltitude = Altitude.Null;
    public Altitude MaxAltitude = Altitude.FromFeet(30000);
    public Altitude MinAltitude = Altitude.FromFeet(-500);
    public readonly Altitude AltitudeIncrement = Altitude.FromFeet(500);
    public readonly Altitude AltitudeDecrement = Altitude.FromFeet(-500);
    public static Altitude DefaultAltitudeAGL = Altitude.FromFeet(4000);
    int _lastTimeSliderIndex = -1;
    private Waypoint _currentWaypoint;

    // Wind data
    lorriRo.Controls.iButton ButtonClose;
    lorriRo.Controls.iButton ButtonOptions;
    lorriRo.Controls.iButton ButtonLayers;
    lorriRo.Controls.iSliderSelections<int> SliderTime;
    lorriRo.Controls.iTextBox TxtFlightTime;
    lorriRo.Controls.iTextBox TxtFuelBurned;
    lorriRo.Controls.iTextBox TxtTakeOffTime;
    /// <summary>
    /// Captured at construction time. It decides whether the takeoff-time box and the slider are
    /// built at all, so later code has to allow SliderTime to be null.
    /// </summary>
    bool _areWindsAvailable;
    bool _areCloudsAvailable;

    // Timer for winds updating
    ITimer _timer;
    /// <summary>
    /// Static, so a single brush is shared by the sliders of all instances.
    /// </summary>
    static iBrush SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));

    public lorriRo.Controls.iPictureBox MainDisplayBox;

    /// <summary>
    /// Guards _timeForRouteUpdate and _routeUpdateQueueExpiration, which are read and written by
    /// _QueueRouteUpdate and by the delayed _UpdateRoute callback.
    /// </summary>
    readonly object _routeUpdateLock = new object();
    /// <summary>
    /// The timer redraws once application time passes this value. EnsureDrawFormSoon sets it to
    /// zero to force a redraw on the next tick.
    /// </summary>
    Time _forcedRefreshTime;
    int _slowTimeDragCount;
    int _lastSlowTimeDragSign;
    /// <summary>
    /// The slider index offset whose value falls on a whole hour of minutes-ahead. Fast slider
    /// movement only stops on indices where (index - offset) % 4 == 0.
    /// </summary>
    int _timeRoundingOffset;
    /// <summary>
    /// The time at which the pending route update should run; zero means none is pending. Later
    /// requests can push it forward while a callback is already scheduled.
    /// </summary>
    Time _timeForRouteUpdate;
    /// <summary>
    /// While application time is before this value a delayed _UpdateRoute callback is outstanding,
    /// so no second callback is scheduled.
    /// </summary>
    Time _routeUpdateQueueExpiration;
    /// <summary>
    /// Set by every altitude change and passed to _DrawRoute as its quick-render flag. Mouse up
    /// clears it only after an elevation drag.
    /// </summary>
    bool _isIncrementButtonHeld;
    Time _lastOptimizeTime;
    /// <summary>
    /// Holds the save string captured right after a successful optimization. _IsOptimized compares
    /// the live plan against it, and null means there is nothing to revert.
    /// </summary>
    string _optimizedFlightPlanString; // if not null, this is the original, un-optimized Flight Plan, saved so we can revert an "Optimize for Winds"
    /// <summary>
    /// The plates data captured together with _optimizedFlightPlanString.
    /// </summary>
    string _optimizedPlateData;

    /// <summary>
    /// The save string from before optimization. The revert path reloads the plan from it.
    /// </summary>
    string _unOptimizedFlightPlanString;
    string _unOptimizedPlateData;

    Altitude _currentDisplayedAltitude;
    /// <summary>
    /// Becomes true when opening or drawing made EnsureReasonableAltitude set an altitude, and
    /// stays true through the |= in _EnsureDefaultAltitude. Any manual altitude change clears it.
    /// If it is still set at close, the user is asked whether to keep that default.
    /// </summary>
    bool _wasDefaultAltitudeSet;
    /// <summary>
    /// A one-shot flag that swallows the SelectedIndexChanged event raised by this form's own
    /// reselection.
    /// </summary>
    bool _ignoreNextSelectedIndexChangedEvent;
    /// <summary>
    /// The multi-altitude plan saved when the user switches to a single altitude, and restored when
    /// multiple altitudes are turned back on. Any manual altitude change clears it so the edit is
    /// not overwritten later.
    /// </summary>
    string _savedFlightPlanData;

    /// <summary>
    /// Start time of the current press. The 500 ms click window and the 250 ms altitude-text window
    /// are both measured from it.
    /// </summary>
    Time _timeMouseDown;

    /// <summary>
    /// One byte for each 8-pixel column of the display, holding the route line's Y divided by 4.
    /// _IsOverRouteLine reads it for hit testing. Byte storage limits Y to 1020 px.
    /// </summary>
    byte[] _RouteY4atX8;
    /// <summary>
    /// One byte for each 8-pixel column, holding a waypoint Index. _FindMouseDownWaypoint subtracts
    /// one to get a route position, so a stored 0 maps to -1.
    /// </summary>
    byte[] _RouteIndexAtX8;
    /// <summary>
    /// Where a press landed on the route line. A null value means the press missed the line, and
    /// then MouseMove performs no altitude or sideways drag.
    /// </summary>
    Point? _mainDisplayMouseDownPoint;
    /// <summary>
    /// Signed count of drag increments. It is reset after 300 ms without an altitude change. The
    /// large-jump snap sets it to 9999 so that the early-exit grid no longer applies.
    /// </summary>
    int _dragIncrementsSinceMouseDown;
    Altitude _prevDraggedAltitude;
    /// <summary>
    /// The Y position where the last increment was applied. It is a double so that fractional pixel
    /// remainders carry over between moves.
    /// </summary>
    double _lastYSnap;
    Altitude _lastSnapMaxElevation;


    /// <summary>
    /// Set when a vertical drag actually changed the altitude. It suppresses the click menu and
    /// triggers the full route analysis on mouse up.
    /// </summary>
    bool _wasElevationDragged;
    /// <summary>
    /// Pixel Y of the current waypoint's altitude line, where the altitude and distance text is
    /// anchored.
    /// </summary>
    int _draggedLineY;
    /// <summary>
    /// The 8-pixel column index last matched by _IsOverRouteLine.
    /// </summary>
    int _routeDataIndex;
    bool _isMouseDownNow;
    bool _isClickDisqualified;
    Waypoint _mouseDownWaypoint;
    /// <summary>
    /// The waypoint under the mouse when a sideways drag began. A non-null value means a sideways
    /// drag is in progress, and mouse up then runs a full analysis.
    /// </summary>
    Waypoint _wpStart;
    bool _isMouseDownOverRoute;
    bool _wasMouseDownOverRoute;


    Coordinate _mouseDownMapLocation;
    Distance _mouseDownDistFromStart;
    Point _lastMouseMove;
    bool _hasSnappedToTop;
    /// <summary>
    /// Drag increments accumulated since the last _ProcessAltitudeDrag run. Moves that arrive
    /// within 40 ms are applied as one change.
    /// </summary>
    int _nextAltitudeIncrements;
    /// <summary>
    /// Absolute number of increments since the press. The first two are 500 ft steps, and later
    /// steps are 1000 ft aligned to cruising altitudes.
    /// </summary>
    int _totalIncrementsSinceMouseDown;
    bool _isSidewaysDragDisabled;
    bool _wasAltTextShowingOnMouseDown;
    bool _isAltTextShowingNow;
    /// <summary>
    /// Keeps the altitude text visible on the next render, for example while the mouse stays over
    /// the route after a drag.
    /// </summary>
    bool _showAltTextNextRender;
    Altitude _altShown;
    bool _wereAllAltitudesNull;
    /// <summary>
    /// A time in the future until which the takeoff box keeps its held-slider look after release.
    /// Zero means the look is not active.
    /// </summary>
    Time _lastSliderMouseDownTime;
    /// <summary>
    /// Reciprocals recomputed on every _DrawRoute. The span is the difference between the highest
    /// and lowest sub-segment altitudes, and the length is the total route distance in feet.
    /// </summary>
    double _inverseAltSpan;
    double _inverseRouteLength;
    /// <summary>
    /// -100 means no sideways drag. A value of 0 or more is the X of the last sideways step; while
    /// it is set, batched altitude drags are skipped and any route hit counts as over the line.
    /// </summary>
    int _lastDragAltX = -100;
    /// <summary>
    /// Tick count of the last altitude drag activity. MouseMove uses it for the 300 ms idle reset.
    /// </summary>
    int _ticksOfLastAltDrag = Environment.TickCount;
    /// <summary>
    /// Sentinel starting values, so that the first sub-segment scanned by _DrawRoute sets both
    /// extremes.
    /// </summary>
    int _maxRouteAltitude = int.MinValue;
    int _minRouteAltitude = int.MaxValue;
    

    /// <summary>
    /// Holds "Winds" or "Forecast" while the map's weather form is closed for this form. It is
    /// consumed, and cleared, on the tick after restoring is requested.
    /// </summary>
    public static string RestoreMapWeatherModeName = null;
    /// <summary>
    /// These layer toggles are static, so they keep their state across instances of the form.
    /// </summary>
    static bool s_layerFlightConditions = true;
    static bool s_layerClouds = true;
    static bool s_layerBCDs = true;
    static bool s_layerSuas = true;
    static bool s_layerWinds = true;

    /// <summary>
    /// Indexed by (int)AlertType of each sub-segment: entries 0 and 1 use the normal route pens,
    /// entries 2 and 3 the alert pens. An alert type outside 0 to 3 would make the lookup throw.
    /// </summary>
    static PenPair[] s_RoutePens = new PenPair[]
      {
        new PenPair(RouteLayer.RoutePen, RouteLayer.RoutePenOutline),
        new PenPair(RouteLayer.RoutePen, RouteLayer.RoutePenOutline),
        new PenPair(RouteLayer.AlertPen, RouteLayer.AlertPenOutline),
        new PenPair(RouteLayer.AlertPen, RouteLayer.AlertPenOutline)
      };

    static PenPair s_BoostPen = new PenPair(RouteLayer.AlertPen, RouteLayer.AlertPenOutline);
    static PenPair s_BoostPenMinor = new PenPair(RouteLayer.MinorAlertPen, RouteLayer.MinorAlertPenOutline);

    static iPen[] s_RoutePens_Highlighted = new[]
      { iPens.Purple_Width9, iPens.Purple_Width9, iPens.Purple_Width9, iPens.Purple_Width10, };

    iPen _planeOutlinePenFull = iPens.Black_Width2;
    iPen _planeOutlinePen = iPens.Black;
    iBrush _planeFill = iBrush.Create(new iColor(iColors.Green_PlaneIcon, iColors.Green_Dim));

    /// <summary>
    /// A three-point buffer reused by _RenderPlane so that no array is allocated for each draw.
    /// </summary>
    SKPoint[] _planePolygon = new SKPoint[3];

    static iFont _normalAltitudeFont = iFonts.Tahoma16;
    static iFont _boldAltitudeFont = iFonts.Tahoma16Bold;
    /// <summary>
    /// These thin wrappers all forward to the shared static renderer, so every instance draws into
    /// the same image and uses the same scale.
    /// </summary>
    static Graphics s_RendererG { get { return s_Renderer.FinalG; } }
    static Size s_RendererSize { get { return s_Renderer.Size; } }
    static int s_RendererFindX(Distance distFromStart) { return s_Renderer.FindX(distFromStart); }
    static int s_RendererFindX(IntegerFloats.Scalar10 normDistFromStart) { return s_Renderer.FindX(normDistFromStart); }
    static int s_RendererFindY(Altitude alt) { return s_Renderer.FindY(alt); }
    static bool s_Renderer_KeepLastMinMaxElevations { set { s_Renderer.KeepLastMinMaxElevations = value; } }
    static Bitmap s_Renderer_Image { get { return s_Renderer.FinalImage; } }
    bool _IsSimpleMode { get { return !_allowMultAltitudes; } }
    /// <summary>
    /// Name-label requests collected while waypoints are drawn. They are sorted by priority and
    /// placed after all shapes are drawn.
    /// </summary>
    List<DrawWaypointTextRequest> _wpTextRequests = new List<DrawWaypointTextRequest>();
    /// <summary>
    /// Horizontal intervals already taken by labels along the profile, kept sorted by X1. Time
    /// labels and name labels share this list so they never overlap each other.
    /// </summary>
    List<DrawSpaceX> _wpDrawSpacesX = new List<DrawSpaceX>();
    /// <summary>
    /// Right edge of the last time label plus 5 px. A new time label that starts left of it is
    /// skipped, except for the last waypoint's label.
    /// </summary>
    int _minWpTimeX = -100;
    /// <summary>
    /// Built on mouse down: the later waypoints whose explicit target equals the current waypoint's
    /// inherited altitude. They are cleared before a new altitude is set so that the whole run
    /// follows the change.
    /// </summary>
    List<Waypoint> _waypointsToClearAltitude = new List<Waypoint> ();

    protected VerticalFlightPlanForm() : this(null) { }

    protected VerticalFlightPlanForm(IForm owner)
      : base(owner, false)
    {
      // The renderer is created on first use only, and every later instance reuses it.
      if (s_Renderer == null)
        s_Renderer = VerticalProfileRenderer.GetFlightPlanRenderer(EnsureDrawFormSoon);

      _areWindsAvailable = Winds.Database.IsReadyForUse;
      _areCloudsAvailable = Clouds.Database.IsReadyAndRecent;
      // Must run before the wiring below, because it creates MainDisplayBox and the buttons.
      OnConstruct();
      ButtonClose.Highlighted = true;
      MainDisplayBox.IsClickable = true;
      MainDisplayBox.Click += MainDisplayBox_Click;
      MainDisplayBox.MouseDown += MainDisplayBox_MouseDown;
      MainDisplayBox.MouseUp += MainDisplayBox_MouseUp;
      MainDisplayBox.MouseMove += MainDisplayBox_MouseMove;

      // One entry for each 8-pixel column, plus one. For example, an 800 px display gives 101
      // entries.
      int rrW = 1 + (MainDisplayBox.Width >> 3); // In context of X8 quad grouping
      _RouteIndexAtX8 = new byte[rrW];
      _RouteY4atX8 = new byte[rrW];
      iControl.SetFontDependencies(ButtonOptions, ButtonLayers, ButtonClose);
      // A 150 ms poll. timer_Tick only draws when _forcedRefreshTime has passed, so most ticks do
      // nothing.
      _timer = UI.Instance.CreateTimer("VerticalProfileUpdater", 150, timer_Tick);
      _timer.Enabled = true;
    }

    /// <summary>
    /// Builds the slider values as minutes ahead of the winds forecast base. For example, a
    /// 52-minute forecast age snaps to 60, and subtracting 30 gives a first option of 30, with
    /// roundingOffset (4 - 2) % 4 = 2, so index 2 is 60 minutes. Options then step by 15 up to the
    /// last forecast hour. The plan's own departure time is inserted once, ahead of the first step
    /// at or after it, unless that step is less than 5 minutes later.
    /// </summary>
    internal static int[] _GetTimeOptions(DateTime initTimeLocal, Winds.MetaData md, out int defaultIndex, out int roundingOffset)
    {
      List<int> newVals = new List<int>();
      defaultIndex = 0;
      if (md != null)
      {
        // Rounds the forecast age to whole minutes before it is snapped to 15.
        int forecastMinsAhead = (int) Math.Round(Winds.Database.Instance.GetForecastAge().TotalMinutes);
        // Integer division snaps the value. For example, an age of 52 gives (52 + 8) / 15 * 15 =
        // 60, and an age of 37 gives 45.
        forecastMinsAhead = (forecastMinsAhead + 8) / 15 * 15; // Snap to nearest 15 min (+8 is a modest bias to be up a level)
        forecastMinsAhead -= 30; // First useful option is DEPART NOW, not the present moment
        
        Time rawForecastTime = Winds.Database.Instance.GetLocalDateTimeFromMinutesAhead(forecastMinsAhead);

        // The number of steps from the first option to the next whole hour. A first option of -15
        // gives -1 % 4 = -1 in C#, so the offset is (4 + 1) % 4 = 1.
        roundingOffset = (4 - (forecastMinsAhead / 15) % 4) % 4;

        int maxHoursAhead = md.RelativeHoursAhead[md.RelativeHoursAhead.Count - 1];
        int maxRelMinutes = maxHoursAhead * 60;
        int initRelMinutes = Winds.Database.Instance.GetMinutesAheadFromLocalDateTime(initTimeLocal);
        // The departure time, rounded to a 5-minute step so it can be compared with the 15-minute
        // grid.
        initRelMinutes = MathUtil.SnapToIncrement(initRelMinutes, 5);

        // Acts as a pending flag. A departure time more than 30 minutes before the first option is
        // never inserted.
        bool isInserted = initRelMinutes > forecastMinsAhead - 30;
        for (int minutesAhead = forecastMinsAhead; minutesAhead <= maxRelMinutes; minutesAhead += 15)
        {
          if (isInserted && minutesAhead >= initRelMinutes)
          {
            isInserted = false;
            // With options 45 and 60 and a departure at 52, the step 60 satisfies 60 >= 57, so 52
            // is added before it. A departure at 57 is dropped, because 60 < 62.
            if (minutesAhead >= initRelMinutes + 5)
              newVals.Add(initRelMinutes);
          }
          newVals.Add(minutesAhead);
        }
        // Defaults to the third option, or to the last one when fewer exist. This is computed
        // before the sentinel is appended, so the sentinel is never the default.
        defaultIndex = Math.Min(2, newVals.Count - 1);
        // A sentinel for the slider's far end. _UpdateTakeOffTime shows "[off]" for any value of
        // 999000000 or more.
        newVals.Add(999999999);
      }
      else
      {
        // Without winds metadata the slider gets one option, 0, and no rounding.
        roundingOffset = 0;
        newVals.Add(0);
      }
      return newVals.ToArray();
    }

    internal static string _GetDateTimeTextFromMinutesAhead(int minutesAhead)
    {
      return Winds.Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minutesAhead, false);
    }

    bool _isIFR()
    {
      return CurrentState.FlightPlan.IsIFR;
    }

    /// <summary>
    /// Stops and disposes the timer once the form is disposed. Otherwise it redraws when a redraw
    /// is due and the map is not in quick-draw mode.
    /// </summary>
    void timer_Tick(object sender, EventArgs e)
    {
      if (IsDisposed)
      {
        _timer.Enabled = false;
        _timer.Dispose();
        return;
      }

      if (!CurrentState.AviationMap.QuickDrawMode && Time.ApplicationTime >= _forcedRefreshTime)
      {
        // A zero refresh time means a redraw was requested through EnsureDrawFormSoon, so the next
        // periodic redraw follows after 400 ms. Otherwise the interval is 1500 ms.
        int dtMsec = (_forcedRefreshTime.Milliseconds == 0) ? 400 : 1500;
        _forcedRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(dtMsec);
        EnsureDrawForm("TimeTick");
      }
    }

    /// <summary>
    /// Lays out the renderer picture box and the bottom control row. Narrow screens, under 796 px,
    /// use wider buttons and move the flight-time box and the time panel to a second row. Ends by
    /// creating the slider, or an unavailability label, inside the panel.
    /// </summary>
    void OnConstruct()
    {
      this.FlightPlan = CurrentState.FlightPlan;

      int x; int y;
      int diW = s_RendererSize.Width + 8;
      
      bool useVerySmallButtons = (Constants.Width < 796);

      // Used as a row count: 1 gives one bottom row, 2 gives two.
      int verticalOffset = (useVerySmallButtons) ? 2 : 1;

      const int heightBottom = 60;
      // The renderer height plus a 65 px strip for each row. For example, a 400 px renderer on a
      // wide screen gives 400 + 5 + 65 = 470.
      int formH = s_RendererSize.Height + 5 + (heightBottom + 5) * verticalOffset;
      
      SetFrame(1, 1, diW, formH);

      iFont fontO = iFonts.Tahoma13Bold;

      Size diSize = s_RendererSize;
      // diSize equals the renderer size, so this centres the box in the 8 px extra width (x = 4)
      // and y becomes 1.
      x = (this.Width - diSize.Width) / 2; // Manually center it
      y = 1 + (s_RendererSize.Height - diSize.Height) / 2;
      this.MainDisplayBox = this.AddControl<iPictureBox>(new iPictureBox(new Rectangle(x, y, diSize.Width, diSize.Height), iBrushes.White, null, null));
      MainDisplayBox.BackgroundBrush = iBrushes.Gray_Dark;
      
      y = s_RendererSize.Height + 5;
      int buttonsOffset = (diW > 1100) ? 6 : 4;
      int spacer = 3;

      const int screenWidthMyWorkingRoom = 480;
      // The right edge of the working area. On narrow screens it sits halfway between 480 px and
      // the form width; otherwise it sits 5 px from the right.
      int x2 = (useVerySmallButtons)
        ? screenWidthMyWorkingRoom + (diW - screenWidthMyWorkingRoom) / 2 
          : diW - 5; // pad from right
      int deltaRight = diW - x2;
      if (deltaRight < 5) deltaRight = 5;

      int x1 = deltaRight - x2;

      const int dualSize = 1000;
      // Forms wider than 1000 px are inset by half the excess on each side. For example, diW =
      // 1200 moves deltaRight from 5 to 105 and x2 from 1195 to 1095.
      int deltaSides = diW - dualSize;
      if (deltaSides > 0)
      {
        int deltaDiv2 = deltaSides / 2;
        x1 -= deltaSides;
        deltaRight += deltaDiv2;
        x2 -= deltaDiv2;
      }

      int valW = 100;
      int buttonW = (useVerySmallButtons) ? 129 : 110;
      int xBtn = deltaRight;
      ButtonOptions = AddButton("Options", xBtn, y, buttonW, btnOptions_Click);
      ButtonOptions.Height = heightBottom;

      xBtn = ButtonOptions.Right + buttonsOffset;
      ButtonLayers = AddButton("Layers", xBtn, y, buttonW - 10, btnLayers_Click);
      ButtonLayers.Height = heightBottom;
      // On wide screens Close is pinned to the right end, and on narrow screens it follows Layers.
      int closeWidth = buttonW - 20;
      if (useVerySmallButtons)
        xBtn = ButtonLayers.Right + buttonsOffset;
      else
        xBtn = x2 - closeWidth - buttonsOffset;

      ButtonClose = AddButton("Close", xBtn, y, closeWidth, btnClose_Click);
      ButtonClose.Height = heightBottom;
      if (useVerySmallButtons)
        xBtn = x2 - valW - 5;
      else
        xBtn = ButtonClose.Left - buttonsOffset - valW;

      Rectangle valRect = new Rectangle(xBtn, y, valW, heightBottom);
      TxtFuelBurned = this.AddControl<iTextBox>(new iTextBox("<Fuel Burned>", valRect, spacer, null));
      TxtFuelBurned.TextYOffset = 12;
      const int AXIS_TEXT_X = 5;
      const int LABEL_TEXT_W = 70;
      const int FONT_H = 25;
      TxtFuelBurned.AddControl(new iLabel("FUEL:", new Rectangle(AXIS_TEXT_X, 1, LABEL_TEXT_W, FONT_H),
        2, iFonts.Tahoma11BoldUnderlined, null, iColors.Brown_Dark));
      TxtFuelBurned.ForceSingleLineText();

      // The flight-time box is 80 px wide on wide screens. On narrow screens it drops to a second
      // row, aligned under the fuel box's right edge.
      int xW = (useVerySmallButtons) ? valW : 80;
      valRect.Width = xW;
      if (useVerySmallButtons)
      {
        y += heightBottom + 5;
        valRect.Y = y;
        valRect.X = TxtFuelBurned.Right - xW;
      }
      else
        valRect.X = TxtFuelBurned.Left - buttonsOffset - xW;
      TxtFlightTime = this.AddControl<iTextBox>(new iTextBox("<Flight Time>", valRect, spacer, null));
      TxtFlightTime.TextYOffset = 12;
      TxtFlightTime.AddControl(new iLabel("ETE:", new Rectangle(AXIS_TEXT_X, 1, 60, FONT_H),
          2, iFonts.Tahoma11BoldUnderlined, null, iColors.Brown_Dark));
      TxtFlightTime.ForceSingleLineText();
      iControl.SetFontDependencies(TxtFlightTime, TxtFuelBurned);

      // The panel spans from the left margin (narrow) or from Layers (wide) up to the flight-time
      // box. On narrow screens it shares the second row.
      int xtra = ((useVerySmallButtons) ? deltaRight : ButtonLayers.Right + buttonsOffset);
      int xLeft = TxtFlightTime.Left - buttonsOffset - xtra;
      iPanel panel = this.AddControl<iPanel>(new iPanel(new Rectangle(xtra, y, xLeft, heightBottom), null));
      panel.BorderPen = iPens.Black_Width2;

      int sliderLeft;
      if (_areWindsAvailable)
      {
        valRect = new Rectangle(0, 0, 88, heightBottom);
        TxtTakeOffTime = panel.AddControl<iTextBox>(new iTextBox("<Takeoff Time>", valRect, spacer, null));
        TxtTakeOffTime.IsTextCentered = true;

        // Create Time Slider
        int[] sva = _GetTimeOptions(FlightPlan.DepartureTimeLocal, Winds.Database.Instance.MetaData, out int ixSlider, out _timeRoundingOffset);
        sliderLeft = TxtTakeOffTime.Right + 2;
        SliderTime = panel.AddControl(new iSliderSelections<int>(new Rectangle(sliderLeft, 4, panel.Width - sliderLeft - 3, heightBottom - 8), SliderBackgroundBrush,
          iBrushes.Blue, 0, _GetDateTimeTextFromMinutesAhead, sva));
        SliderTime.SelectionIndex = ixSlider;
        SliderTime.SelectionIndexChanged += _OnTimeChanged;
        SliderTime.MouseDown += _sliderTime_MouseDown;
        SliderTime.MouseUp += _sliderTime_MouseUp;
        SliderTime.BaseFont = iFonts.Tahoma13Bold;
        // Four 15-minute options make an hour, which matches the whole-hour stops of the
        // fast-movement callback.
        SliderTime.FastIntervalIncrement = 4;
        SliderTime.GetNextSelectedIndex_SlowMovement = _TimeSlider_GetNextSelectionIndex_SlowMovement;
        SliderTime.GetNextSelectedIndex_FastMovement = _TimeSlider_GetNextSelectionIndex_FastMovement;

      }
      else
        panel.AddControl(new iLabel("Winds Data Unavailable", new Rectangle(5, spacer, panel.Width - 10, heightBottom - (spacer + spacer + 1))));

      iControl.SetFontDependencies(ButtonOptions, ButtonLayers, ButtonClose);
      this._OnConstruct();
    }

    private void _sliderTime_MouseDown(iControl ctrl, Point mouseLoc)
    {
      // Refreshes the takeoff box right away so it reflects a press on the slider.
      _RefreshTakeoffTime();
    }
    private void _sliderTime_MouseUp(iControl ctrl, Point mouseLoc)
    {
      // Requests an immediate route update on release instead of the default 200 ms debounce.
      _QueueRouteUpdate(0);
    }

    void _sliderBarTime_MouseUp(iControl ctrl, Point mouseLoc)
    {
      _slowTimeDragCount = 0;
    }
    /// <summary>
    /// Snaps fast slider moves to whole-hour indices by walking onward in the direction of motion
    /// until (index - offset) % 4 == 0 or the next step would leave the array. For example, with
    /// offset 2, a move from 3 to 4 continues to 6. At an end the unsnapped index is returned.
    /// </summary>
    int _TimeSlider_GetNextSelectionIndex_FastMovement(int currentIndex, int nextIndex)
    {
      if (currentIndex == nextIndex)
        return nextIndex;

      int incrSign = Math.Sign(nextIndex - currentIndex);

      int offsetIndex_ChangeHasteIncrement = _timeRoundingOffset;

      for (; ; )
      {
        if ((nextIndex - offsetIndex_ChangeHasteIncrement) % 4 == 0)
          return nextIndex;

        int tryNextIndex = nextIndex + incrSign;
        if (tryNextIndex < 0 || tryNextIndex >= SliderTime.Values.Length)
          return nextIndex;
        nextIndex = tryNextIndex;
      }
    }
    int _TimeSlider_GetNextSelectionIndex_SlowMovement(int currentIndex, int indexIncr)
    {
      return currentIndex + indexIncr;
    }

    bool _isRouteUpdateQueued
    { get { return Time.ApplicationTime < _routeUpdateQueueExpiration; } }

    /// <summary>
    /// Debounces route updates. The target time is only moved when none is set, when the new target
    /// is later, or when the delay is zero, and a callback is scheduled only when none is
    /// outstanding. For example, calls at 0 ms and 100 ms with 200 ms delays leave one callback at
    /// 200 ms, which reschedules itself for 300 ms.
    /// </summary>
    void _QueueRouteUpdate(int msecDelay = 200)
    {
      Time msecDelayT = Time.FromMilliseconds(msecDelay);
      Time queueExpirationT = Time.ApplicationTime + msecDelayT;

      lock (_routeUpdateLock)
      { // Note: this logic is to ensure we get out of fast redundant-update mode eventually
        if (_timeForRouteUpdate.Milliseconds == 0
          || queueExpirationT > _timeForRouteUpdate
          || msecDelay == 0)
        {
          _timeForRouteUpdate = queueExpirationT;
          if (!_isRouteUpdateQueued)
          {
            _routeUpdateQueueExpiration = Time.ApplicationTime + msecDelayT;
            Platform.Instance.ExecuteDelayedAction(msecDelayT, _UpdateRoute);
          }
        }
      }
    }

    void _UpdateRoute()
    {
      lock (_routeUpdateLock)
      {
        // The callback is now running, so the next _QueueRouteUpdate may schedule a new one.
        _routeUpdateQueueExpiration = Time.Zero;

        if (_timeForRouteUpdate.Milliseconds == 0)
          return;

        // The target was pushed later after this callback was scheduled, so the callback waits for
        // the remainder instead of running early.
        if (Time.ApplicationTime < _timeForRouteUpdate)
        {
          Time dtMsecT = _timeForRouteUpdate - Time.ApplicationTime;
          Platform.Instance.ExecuteDelayedAction(dtMsecT, _UpdateRoute);
          return;
        }
        _timeForRouteUpdate = Time.Zero;
      }
        
      // The route update and the redraw run on the UI thread, outside the lock.
      UI.InvokeFromUI("VFPF.SliderTime-MouseUp", () =>
      {
        const int msecWait = 650;
        // Keeps the takeoff box in its held-slider look for 650 ms after the update.
        _lastSliderMouseDownTime = Time.ApplicationTime + Time.FromMilliseconds(msecWait);
        _RefreshTakeoffTime();
        Route.DoFullAnalysisNextTime = true;
        Route.UpdateRouteData(); // Update stats and elevation profile
        _DrawForm("SliderTimeMouseUp");
      });
    }

    /// <summary>
    /// Any new departure time invalidates a previous wind optimization. The winds query time and
    /// the plan's departure time are both set from the slider value, and the route update is
    /// debounced.
    /// </summary>
    void _OnTimeChanged(int timeIndex)
    {
      _CancelOptimization();

      // When there is no slider, the current winds query time is kept.
      int minutesAhead = SliderTime?.SelectedValue
        ?? Winds.Database.Instance.Times.QueryMinutesAhead;

      Winds.Database.Instance.Times.SetQueryMinutesAhead("VertFPF.TimeChanged", minutesAhead);
      this.FlightPlan.SetDepartureTimeUTC("VFPF-TimeChanged-Winds", Winds.Database.Instance.Times.QueryTimeUTC);

      AviationMap.Instance.SetMapChanged("VPTimeChanged");

      _RefreshTakeoffTime();
      _QueueRouteUpdate();
    }
    void _RefreshTakeoffTime()
    {
      this._UpdateTakeOffTime();
      DrawnPanel.QuickDraw(SliderTime, TxtTakeOffTime);
    }

    #region Dispose
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // The timer is stopped here as well as in timer_Tick, because a tick may not arrive after
      // disposal.
      if (_timer != null)
      {
        _timer.Enabled = false;
        _timer.Dispose();
      }
    }
    #endregion Dispose

    #region OnShowing, OnShown

    /// <summary>
    /// Prepares the form before it appears: records and closes the map weather form, stops map
    /// rendering, ensures a default altitude and picks simple or multi-altitude mode. It then
    /// resubscribes to the flight plan's events and selects and draws the current waypoint. Returns
    /// false without calling the base when there is no route or the cached plan does not own the
    /// route.
    /// </summary>
    protected override bool _OnShowing()
    {
      ActiveInstance = this;

      Left = 0;
      Top = 0;
      RecordMapWeatherModeToRestore();
      
      if (Winds.Database.IsReadyForUse)
      {
        Winds.Database.Instance.SetQueryMinutesAheadToDefault("VertFlightplanForm-Showing");
      }

      iForm.CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance);
      this.Location = new Point(2, 2);
      if (!Constants.IsCompactLayout)
        this.Location = new Point(this.Location.X + 7, Location.Y + 27);

      CurrentState.AviationMap.StopRendering(this, "VertFP-OnOpened");

      // Null default altitude
      this.DefaultAltitude = Altitude.Null;

      if (Route == null || Route.Count == 0)
        return false;

      // Refreshes inherited altitudes before the stats are recomputed.
      Route.RemoveUnnecessaryTargetAltitudes(false); // Update INHERITED altitudes
      Route.DoFullAnalysisNextTime = true; // needed to update stats
      _EnsureDefaultAltitude();
      // Multi-altitude mode is forced when the route already has multiple altitudes or more than
      // one landing.
      _allowMultAltitudes = _IsMultAltsActive;
      if (!_allowMultAltitudes)
        Route.SelectedIndex = 0;

      // Set route events
      if (FlightPlan != null)
      {
        // Handlers are removed from the old plan before FlightPlan is replaced, so that re-showing
        // the form never leaves a plan with duplicate subscriptions.
        FlightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
        FlightPlan.Route.WaypointClicked -= Waypoints_WaypointClicked;
        FlightPlan.Route.SelectedIndexChanged -= Waypoints_SelectedIndexChanged;
      }
      WaypointList.EditManager.Ended -= Waypoints_EditEnded;
      FlightPlan = CurrentState.FlightPlan;
      if ((FlightPlan == null) || (FlightPlan.Route != Route) || (FlightPlan.Route.Count < 1))
      {
        Log.Error("No Flightplan is defined.  Can't open 'SetFlightPlanAltitude' form.");
        return false;
      }
      FlightPlan.FlightPlanChanged += FlightPlan_FlightPlanChanged;
      FlightPlan.Route.WaypointClicked += Waypoints_WaypointClicked;
      FlightPlan.Route.SelectedIndexChanged += Waypoints_SelectedIndexChanged;
      WaypointList.EditManager.Ended += Waypoints_EditEnded;

      // A selection outside the route, or on its last waypoint, falls back to the first waypoint.
      if ((_waypointIndex < 0) || (_waypointIndex >= Route.Count - 1))
        _waypointIndex = 0;

      if (Route.Count > 1)
      {
        Waypoint lastWP = this.Route[this.Route.Count - 1];
        if (lastWP._TargetAltitudeSet.IsValid)
        {
          // A landing's explicit altitude is dropped so that arrival is computed from the profile
          // rather than fixed.
          if (lastWP.IsAirportLanding)
            lastWP._TargetAltitudeSet = Altitude.Null; // Make the last waypoint get a wind-optimzed airport elevation
        }
      }

      Waypoint wp = FlightPlan.Route.SelectedWaypoint;
      _SetCurrentWaypoint(wp);

      this._CenterOnCurrentWaypoint();
      // The renderer's image is cached in a static field on first show, and later instances
      // display the same bitmap.
      if (s_ImageSource == null)
        s_ImageSource = s_Renderer_Image;
      this.MainDisplayBox.Image = s_ImageSource;
      MainDisplayBox.Height = s_ImageSource.Height;
      MainDisplayBox.Width = s_ImageSource.Width;

      if (_areWindsAvailable)
        _SetSliderTimerIndexToClosestIndex();


      Route.UpdateRouteData();
      _DrawForm("FormShowing");
      return base._OnShowing();
    }

    protected override void _OnShown()
    {
      base._OnShown();
      // Records the plates data baseline. It is reloaded when a saved multi-altitude plan is
      // restored.
      _unOptimizedPlateData = this.FlightPlan.PlatesData;
    }

    void _SetSliderTimerIndexToClosestIndex()
    {
      if (SliderTime != null)
      {
        // Moves the slider to the option closest to the route's start offset from the forecast.
        SliderTime.SelectionIndex = Winds.Database.Instance.FindClosestTimeIndex(Route.StartMinutesOffsetFromWindsForecast,
          SliderTime.Values);
      }
    }
    static Bitmap s_ImageSource;

    /// <summary>
    /// Unhooks the plan events, runs a full analysis and saves the plan. If the default altitude
    /// was set automatically and never edited, asks whether to keep it; answering No clears every
    /// waypoint altitude and returns the selection to the first waypoint. Finally restarts map
    /// rendering and flags the map for redraw.
    /// </summary>
    protected override void _OnClosed()
    {
      base._OnClosed();
      if (ActiveInstance == this)
        ActiveInstance = null;

      Winds.Database.UpdateHoursSkew(false); // Ensures a fresh update, e.g. when slider later gets disconnected

      CurrentState.AviationMap.StartRendering(this, "VertFP-OnClosed");

      if (FlightPlan != null)
      {
        FlightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
        FlightPlan.Route.SelectedIndexChanged -= Waypoints_SelectedIndexChanged;
        FlightPlan.Route.WaypointClicked -= Waypoints_WaypointClicked;
        WaypointList.EditManager.Ended -= Waypoints_EditEnded;
        FlightPlan.Route.DoFullAnalysisNextTime = true; // Update with new Actual Altitudes Attempted
        FlightPlan.Route.UpdateRouteData();
        FlightPlan.SaveActive();
      }

      if (CurrentWaypoint != null)
      {
        // In simple mode the current waypoint is dropped, because there a single altitude covers
        // the whole route.
        if (Route.IsSimpleAltitudeMode())
          CurrentWaypoint = null;
      }

      if (_wasDefaultAltitudeSet && !Route.AreAllAltitudesNull() && Route.FirstWaypoint != null)
      { // Ask user whether they want to keep a just-set default altitude
        Altitude defaultAlt = Route.FirstWaypoint.TargetAltitude;
        iMessageBox.HighlightConfirmButton();
        if (iMessageBox.ShowModal(CurrentState.AppForm,
          "Confirm:  Do you wish to set the planned flight altitude to " + defaultAlt.ToString() + "?",
          "Keep Default Altitude for Flight Plan?", iMessageBox.Buttons.YesNo) == lorriRo.iDialogResult.No)
        {
          foreach (Waypoint wp in Route)
          {
            wp.TargetAltitude = Altitude.Null;
            wp.ExpectedAltitude = Altitude.Null;
          }
          Route.UpdateRouteData();
          if (_waypointIndex != 0 && Route.Count > 0)
            Route.SetSelectedIndex(0, isFocused: false);
        }
        // Raised whether the user answers Yes or No, so listeners see the final altitudes.
        FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, null));
      }
      
      CurrentState.AviationMap.SetMapChanged("VFPF.Closed"); // Ensure the map gets redrawn
      if (SetFlightPlanAltitudesForm.ActiveInstance != null)
        SetFlightPlanAltitudesForm.ActiveInstance.Invalidate();
    }
    #endregion OnShowing, OnShown

    protected override void _OnWindowsPainting()
    {
      base._OnWindowsPainting();
      // Keeps the vertical elevation scale from the last render, so a system repaint does not
      // rescale the profile.
      s_Renderer_KeepLastMinMaxElevations = true;

      _DrawForm("WindowsPaint");
    }

    public static void ClearMapWeatherModeToRestore()
    {
      RestoreMapWeatherModeName = null;
    }
    /// <summary>
    /// Remembers which weather form was open on the map and closes it. The winds form takes
    /// precedence: when it was active the clouds check is skipped.
    /// </summary>
    public static void RecordMapWeatherModeToRestore()
    {
      if (Winds.Layer.Enabled)
      {
        if (ToggleWindsAloftForm.Instance?.IsActive == true)
        {
          RestoreMapWeatherModeName = "Winds";
          ToggleWindsAloftForm.Instance?.Close();
          return;
        }
      }
      
      if (Clouds.Layer.Enabled)
      {
        if (WeatherModeForm.Instance?.IsActive == true)
        {
          RestoreMapWeatherModeName = "Forecast";
          WeatherModeForm.Instance?.Close();
        }
      }
    }
    public static void RestoreMapWeatherMode()
    {
      // Deferred to the next tick so that it runs after the current form has finished closing.
      Platform.Instance.ExecuteOnNextTick(_2RestoreMapWeatherMode);
    }

    static void _2RestoreMapWeatherMode()
    {
      string saveName = RestoreMapWeatherModeName;
      // Cleared before use, so a repeated restore request does nothing.
      RestoreMapWeatherModeName = null;

      if (saveName == "Winds")
        ToggleWindsAloftForm.ShowForm();
      else if (saveName == "Forecast")
        WeatherModeForm.ShowForm();
    }
    /// <summary>
    /// Follows a finished waypoint edit by selecting the edited waypoint, when the edit was
    /// committed or when it changed an existing waypoint without a drag. When the form is hidden,
    /// or the event is for another route, the handler unsubscribes itself.
    /// </summary>
    void Waypoints_EditEnded(WaypointList route, WaypointList.WaypointListEditEvent evt)
    {
      if (Visible && route == FlightPlan.Route)
      {
        if (evt.WasEditCommitted || (!evt.IsWaypointNew && !evt.WasDragged))
        {
          if (CurrentWaypoint != evt.Waypoint)
            _SetCurrentWaypoint(evt.Waypoint);
          _CenterOnCurrentWaypoint();
        }
      }
      else
        WaypointList.EditManager.Ended -= Waypoints_EditEnded;
    }

    /// <summary>
    /// Ignored while a press is in progress, because drags raise WaypointClicked through
    /// _EnsureSelectedWaypointIsFocused. Only a click on the waypoint that is already current
    /// focuses it and opens its context options.
    /// </summary>
    void Waypoints_WaypointClicked(WaypointList route, Waypoint clickedWaypoint)
    {
      if (_isMouseDownNow)
        return;
      if (CurrentWaypoint == clickedWaypoint)
      {
        Route.IsSelectedWaypointFocused = true;
        this._CenterOnCurrentWaypoint();
        this._OnWaypointIndexSet();
        UI.Instance.ShowContextOptions(CurrentWaypoint.Location, CurrentWaypoint);
      }
    }

    /// <summary>
    /// Keeps CurrentWaypoint in step with the route's selection. If the selection became null while
    /// a waypoint is current, it is restored to that waypoint (Index - 1), and the resulting event
    /// is swallowed.
    /// </summary>
    void Waypoints_SelectedIndexChanged(WaypointList route)
    {
      if (_ignoreNextSelectedIndexChangedEvent)
      {
        _ignoreNextSelectedIndexChangedEvent = false;
        return;
      }

      if (route.SelectedWaypoint == null)
      {
        if (CurrentWaypoint != null)
        {
          _ignoreNextSelectedIndexChangedEvent = true; // Avoid redundancy
          if (route.Contains(CurrentWaypoint) && CurrentWaypoint.Index > 0)
            route.SetSelectedIndex(CurrentWaypoint.Index - 1, isFocused: false);
          else
            route.SelectedIndex = CurrentWaypoint.Index - 1;
        }
      }
      else
      { // Skip while the user is inserting a new waypoint
        if (route.Edited.Waypoint == null || !route.Edited.IsWaypointNew)
        {
          _SetCurrentWaypoint(route.SelectedWaypoint);
          _CenterOnCurrentWaypoint();
        }
      }
    }
    /// <summary>
    /// True only when an optimization changed something and the live plan still serializes to the
    /// optimized result. Any later edit therefore turns the menu item back to "Optimize for Winds".
    /// </summary>
    bool _IsOptimized()
    {
      if (_optimizedFlightPlanString != null && _unOptimizedFlightPlanString != null)
      {
        if (_optimizedFlightPlanString == _unOptimizedFlightPlanString && _optimizedPlateData == _unOptimizedPlateData)
          return false; // No adjustments, doesn't ever get asked as to if they want an optimization

        if (FlightPlan.ToSaveString(false) == _optimizedFlightPlanString)
          return true; // Note: don't need cross-check for similar plate data, as FlightPlan.ToSaveString() includes it.
      }
      return false;
    }
    void _CancelOptimization()
    {
      _optimizedFlightPlanString = null;
      _unOptimizedFlightPlanString = null;
    }
    /// <summary>
    /// Attempts an "Optimize for Winds" adjustment, or reverts to the un-optimized plan if it is currently optimized.
    /// </summary>
    void _ToggleWindOptimization()
    {
      // Refuses to optimize when any waypoint is marked as a plan point of that kind.
      foreach (Waypoint wp in FlightPlan.Route)
      {
        if (wp.IsRealPlanPoint)
        {
          iMessageBox.ShowModal(this, "This plan has already been optimized with Real Plan.", "Already Optimized");
          return;
        }
      }

      _showAltTextNextRender = false;
      // Optimization replaces the altitudes, so there is no automatic default left to ask about at
      // close.
      _wasDefaultAltitudeSet = false;

      if (_IsOptimized())
      { // Revert back to unoptimized values
        // The plan is cleared and rebuilt from the saved string. Afterwards every optimization
        // field is cleared, so _IsOptimized returns false.
        FlightPlan.ClearFlightPlan();
        FlightPlan.ProcessInstructionString(FlightPlan.Name, _unOptimizedFlightPlanString, _unOptimizedPlateData, true, true);
        _unOptimizedFlightPlanString = null;
        _unOptimizedPlateData = null;
        _optimizedFlightPlanString = null;
        _optimizedPlateData = null;
        Route.RemoveUnnecessaryTargetAltitudes(false); // Update INHERITED altitudes
        Route.DoFullAnalysisNextTime = true; // needed to update stats
        Route.UpdateRouteData();
      }
      else
      {
        _unOptimizedFlightPlanString = FlightPlan.ToSaveString(false);
        _unOptimizedPlateData = FlightPlan.PlatesData;

        // Update altitudes
        var optimizer = new FlightPlan.AltitudeOptimizer(CurrentState.FlightPlan, s_Renderer.Data);
        int tickCount = Environment.TickCount;
        bool isIFR = _isIFR();
        // Passes simple mode and IFR mode to the optimizer. It returns false on failure.
        if (optimizer.Optimize(!_allowMultAltitudes, isIFR))
        {          
          // Elapsed milliseconds from the tick counts, kept only for the log line.
          _lastOptimizeTime = Time.FromMilliseconds(Environment.TickCount - tickCount);

          _optimizedFlightPlanString = FlightPlan.ToSaveString(false);
          _optimizedPlateData = FlightPlan.PlatesData;
          if (_IsOptimized())
            Log.Info("Flight Plan Optimized: " + _lastOptimizeTime);
          else
          {
            Log.Warn("Flight Plan Already Optimized: " + _lastOptimizeTime);
            // Delayed so that the message appears after the options popup has closed.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120),
              () => { iMessageBox.ShowModal(this, "This Flight Plan is already optimized.", "Flight Plan Already Optimized", iMessageBox.Buttons.OK); });
          }
        }
        else
        { 
          if (_allowMultAltitudes)
            iMessageBox.ShowModal(this, "Optimization logic failed.  Please optimize this flight plan manually.", "Flight Plan Optimization Failed", iMessageBox.Buttons.OK);
        }
      }
      _DrawForm("Optimized");
    }

    void btnClose_Click(iControl cntrl, Point mousePos)
    {
      this._CloseForm();
    }

    /// <summary>
    /// Closes the form, then either reopens the flight plan form or restores the map weather mode,
    /// never both. Callers that open another form afterwards pass allowShowFPF false.
    /// </summary>
    void _CloseForm(bool allowShowFPF = true)
    {
      Close();
      if (this.ShowFlightPlanOnClose & allowShowFPF)
        UI.Instance.ShowFlightPlanForm(false);
      else
        VerticalFlightPlanForm.RestoreMapWeatherMode();
    }

    public override bool HandleBackButton()
    {
      // Reopens the flight plan form only when the base class handled the back action.
      if (base.HandleBackButton())
      {
        UI.Instance.ShowFlightPlanForm(false);
        return true;
      }
      return false;
    }

    void btnLayers_Click(iControl cntrl, Point mousePos)
    {
      s_Renderer.Layers.ShowLayersMenu(mousePos);
    }
    /// <summary>
    /// Builds the options popup from the current state. Handlers that toggle a setting call this
    /// method again, so the menu reopens with updated labels and checks.
    /// </summary>
    void btnOptions_Click(iControl cntrl, Point mousePos)
    {
      PopupMenu popup = new PopupMenu("Select Option", Coordinate.Null, mousePos, this);

      string flightModeName = CurrentState.FlightPlan.IsIFR ? "IFR" : "VFR";
      popup.AddItem("Flight Mode: " + flightModeName, null, mousePos, _ToggleFlightMode);
      popup.AddItem("Allow Multiple Altitudes", popup.CheckImage(_allowMultAltitudes), mousePos, _ToggleMultipleAlts);
      popup.AddItem("Set Altitude on Map", "Set Flight Altitude", mousePos, _QuickShowPointOnMap);

      AircraftProfile.UI.AddMenuEntry(popup, this, () =>
      {
        Route.UpdateRouteData();
        _DrawForm("AircraftSelected");
      });

      // The wind item turns into a highlighted revert entry while the plan is still in its
      // optimized state.
      if (_IsOptimized())
      {
        popup.AddItem("Revert Wind Optimization", ImPath.UI("Back.png"), mousePos, _ToggleWindOptimization);
        popup.HighlightLastItem();
      }
      else
        popup.AddItem("Optimize for Winds", null, mousePos, _ToggleWindOptimization);

      popup.AddItem("Clear Altitudes", null, _ClearAltitudes);
      popup.Show();
    }

    /// <summary>
    /// Clears every waypoint altitude. A single-altitude route is cleared with altitudes ignored,
    /// and then the form closes. A multi-altitude route first asks: Yes does the same as the
    /// single-altitude case, while No keeps the form open and sets a fresh reasonable single
    /// altitude.
    /// </summary>
    void _ClearAltitudes(Coordinate coord, Point mouseLoc, object tag)
    {
      bool showForm = (!Route.IsSimpleAltitudeMode());
      // Reused as "stay open with a fresh default altitude". It is true only for a multi-altitude
      // route where the user keeps the form.
      bool isSimpleMode = showForm; // Default to clearing all if we are closing
      bool resetToSimpleMode = (!showForm);

      if (showForm)
      { // First, ask multiple altitude vs. single altitude defaults from here
        iMessageBox.HighlightButtonIndex = 2;
        if (iMessageBox.ShowModal(this,
          "Do you want to clear all altitudes from this flight plan and close the Altitude Planning form?\n\n(Altitudes will be restored if you select 'Altitude Planning' again.)",
          "Clear All Altitudes?", iMessageBox.Buttons.YesNo,
          yesText: "Clear Altitudes", noText: "Keep Altitudes")
        == lorriRo.iDialogResult.Yes)
        { // If you want to clear altitude inheritance & simple altitude mode, we assume you wish to close the menu
          resetToSimpleMode = true;
          isSimpleMode = false;
        }
      }

      try
      {
        foreach (Waypoint wp in this.Route)
        {
          wp.TargetAltitude = Altitude.Null;
          wp.ExpectedAltitude = Altitude.Null;
        }
        this.Route.Plan.IgnoreAllAltitudes = resetToSimpleMode;
        this.Route.Rebuild();

        if (isSimpleMode)
          this.Route.Plan.EnsureReasonableAltitude(forced: true);
        this.Route.DoFullAnalysisNextTime = true;
        this.Route.UpdateRouteData();
      }
      catch (Exception ex)
      {
        // A failed clear is only logged. The change event and the cancelling of the optimization
        // below still run.
        Log.ErrorLimited("VerticalFlightPlanForm.EventHandler() - exception: {0}", ex);
      }
      this.FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));
      _CancelOptimization();

      if (isSimpleMode)
        _DrawForm("ClearAlts");
      else
        this._CloseForm();
    }

    void chkEnableMultipleAltitudes_CheckedChanged(iControl control, Point mousePos)
    {
    }

    /// <summary>
    /// Multiple altitudes are active when the route is not in simple mode, or when the plan does
    /// not have exactly one landing.
    /// </summary>
    bool _IsMultAltsActive { get { return !Route.IsSimpleAltitudeMode() || _ForceAllowMultipleAlts; } }

    bool _ForceAllowMultipleAlts { get { return !Route.Plan.HasOnlyOneLanding(); } }

    /// <summary>
    /// Switching on restores the multi-altitude plan saved earlier, if any. Switching off saves a
    /// multi-altitude plan, then puts the route's highest altitude on the first waypoint and nulls
    /// every other explicit target, so one cruise altitude remains. Either way the optimization is
    /// cancelled and the route is re-analysed.
    /// </summary>
    void _ToggleMultipleAlts()
    {
      bool showMult = _IsMultAltsActive;
      _allowMultAltitudes = !_allowMultAltitudes;
      _CancelOptimization();
      _showAltTextNextRender = false;
      
      if (_allowMultAltitudes)
      {
        // Restore previous flight plan if we saved it
        if (_savedFlightPlanData != null)
        {
          FlightPlan.ClearFlightPlan();
          FlightPlan.ProcessInstructionString(FlightPlan.Name, _savedFlightPlanData, _unOptimizedPlateData, true, false);
          _savedFlightPlanData = null;
          Route.RemoveUnnecessaryTargetAltitudes(false); // Update INHERITED altitudes
          
        }
      }
      else
      {
        // Save old flight so we can restore
        if (!Route.AreAllAltitudesNull())
        {
          if (!Route.IsSimpleAltitudeMode())
            _savedFlightPlanData = FlightPlan.ToSaveString(false);

          // Override all waypoint target altitudes with single altitude
          Altitude firstAlt, maxAlt;
          // The maximum is used so that collapsing to one altitude never lowers the plan below its
          // highest planned level.
          Route.FindAltitudeExtents(out firstAlt, out maxAlt);

          bool isFirst = true;
          foreach (Waypoint wp in Route)
          {
            if (isFirst)
            {
              wp.TargetAltitude = maxAlt;
              isFirst = false;
            }
            else
            {
              if (wp._TargetAltitudeSet.IsValid)
                wp.TargetAltitude = Altitude.Null;
            }
          }
        }
        _SetCurrentWaypoint(Route.FirstWaypoint);
      }
      Route.DoFullAnalysisNextTime = true; // needed to update stats
      Route.UpdateRouteData();
      _DrawForm("ToggleMultAlts");
    }
    #region Waypoint/AltitudeSetting Methods
    int _GetCurrentAltitude()
    {
      return _currentDisplayedAltitude.Feet;
    }
    /// <summary>
    /// Called on every draw. Re-enables altitudes, rebuilds a route that has none, and lets the
    /// plan pick a reasonable altitude. The |= keeps _wasDefaultAltitudeSet true once any call has
    /// set an altitude.
    /// </summary>
    void _EnsureDefaultAltitude()
    {
      this.Route.Plan.IgnoreAllAltitudes = false;
      if (Route.AreAllAltitudesNull())
      {
        Route.Rebuild();
      }
      _wasDefaultAltitudeSet |= Route.Plan.EnsureReasonableAltitude(forced: false);
    }

    /// <summary>
    /// Normally can be called from a waypoint event
    /// </summary>
    void _SetCurrentWaypoint(Waypoint currentWaypoint)
    {
      this.CurrentWaypoint = currentWaypoint;
      _OnWaypointIndexSet();
    }
    #endregion Waypoint/AltitudeSetting Methods
    
    #region FlightPlan Events
    /// <summary>
    /// Ignores, and unsubscribes from, change events raised by any plan other than this form's. For
    /// other events it moves the selection to the event's waypoint unless the waypoint was removed,
    /// and then resyncs and flags the map.
    /// </summary>
    void FlightPlan_FlightPlanChanged(FlightPlan flightPlan, FlightPlan.ChangeEvent evt)
    {
      if ((object)flightPlan != this.FlightPlan)
      {
        Log.Error("FlightPlanChanged() event handled for wrong flight plan!: {0} != {1}",
          flightPlan, this.FlightPlan);
        flightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
        return;
      }

      if (evt.Type != FlightPlan.ChangeEventType.Removed)
      {
        if (evt.Waypoint != null)
        {
          int ix = this.FlightPlan.Route.IndexOf(evt.Waypoint);
          if (ix >= 0 && ix != _waypointIndex)
            this._waypointIndex = ix;
        }
      }

      this._OnWaypointIndexSet();
      CurrentState.AviationMap.SetMapChanged("VFPF.PlanChanged");
    }
    #endregion FlightPlan Events


    /// <summary>
    /// Moves the route selection to the current waypoint (Index - 1). When the waypoint's Index is
    /// past the end of the route, the route's selected waypoint is used instead. Also records
    /// whether all altitudes are null and invalidates the form.
    /// </summary>
    void _OnWaypointIndexSet()
    {
      if (CurrentWaypoint == null)
        return;
      if (CurrentWaypoint.Index > this.FlightPlan.Route.Count)
        CurrentWaypoint = this.FlightPlan.Route.SelectedWaypoint;
      if (CurrentWaypoint == null)
        return;
      this._waypointIndex = CurrentWaypoint.Index - 1;

      this.FlightPlan.Route.GetInheritedWaypointAltitude(CurrentWaypoint, checkBothDirections: true);
      this._wereAllAltitudesNull = this.FlightPlan.Route.AreAllAltitudesNull();
      this.Invalidate();
    }

    private void _CenterOnCurrentWaypoint()
    {
    }
    #region Event Handlers
    /// <summary>
    /// Applies one altitude step to the selected waypoint. Route updates are deferred until mouse
    /// up calls AllowUpdate. The starting altitude is the displayed readout, or, in multi-altitude
    /// mode, the expected altitude of a non-takeoff waypoint that has none of its own. Starting
    /// from that shown value keeps drags from jumping.
    /// </summary>
    void _OnChangeAltitudeSetting(Altitude altitudeChange)
    {
      this.Route.DeferUpdate();
      this._isIncrementButtonHeld = true;

      // A manual change means there is no automatic default to confirm, and no saved
      // multi-altitude plan to restore over it.
      this._wasDefaultAltitudeSet = false;
      this._savedFlightPlanData = null;
      if (CurrentWaypoint != null && !Route.IsSelectedWaypointFocused)
        this._EnsureSelectedWaypointIsFocused();
      // Resyncs with the route's selection. If nothing is selected, the change is dropped.
      if (CurrentWaypoint != this.FlightPlan.Route.SelectedWaypoint)
      {
        this._SetCurrentWaypoint(this.FlightPlan.Route.SelectedWaypoint);
        if (CurrentWaypoint == null)
          return;
      }

      Altitude currentAltitude = _GetCurrentWaypointAltitudeReadout();
      Waypoint wp = CurrentWaypoint;
      Angle offsetAngle = (wp.NextWaypoint?.BearingFromPreviousWaypoint
        ?? wp.BearingFromPreviousWaypoint) ?? Angle.Zero;
      if (wp._TargetAltitudeSet.IsNull
      && wp.ExpectedAltitude.IsValid
      && wp.ExpectedAltitude != currentAltitude
      && !wp.IsTakeOffLocation 
      && !_IsSimpleMode)
      {
        currentAltitude = wp.ExpectedAltitude;
      }

      Altitude newAltitude = _FindAltitudeSnap(wp.GroundElevation, currentAltitude, altitudeChange, offsetAngle);
      this._SetCurrentWaypointTargetAltitude(newAltitude.Feet);
    }

    /// <summary>
    /// Clamps to the range -500 to 55000 ft (for example, 60000 becomes 55000), applies the value,
    /// raises an edit event and redraws.
    /// </summary>
    void _SetCurrentWaypointTargetAltitude(int newAltitudeFeet)
    {
      Altitude newAltitude = Altitude.FromFeet(MathUtil.Clamp(newAltitudeFeet, -500, 55000));
      _SetCurrentWaypointTargetAltitude(CurrentWaypoint, newAltitude);
      this.FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, this.CurrentWaypoint));
      _DrawForm("SetCurrTargAlt");
    }

    /// <summary>
    /// In simple mode all waypoints are nulled and only the first waypoint holds the altitude. In
    /// multi-altitude mode, a value equal to the inherited altitude is stored as null when the next
    /// leg is flat, so the waypoint keeps inheriting instead of pinning a duplicate. The run
    /// collected at mouse down is cleared first, so it follows the change.
    /// </summary>
    void _SetCurrentWaypointTargetAltitude(Waypoint currentWaypoint, Altitude newAltitude)
    {
      if (_IsSimpleMode)
      {
        foreach (Waypoint wp in Route)
        {
          wp.TargetAltitude = Altitude.Null;
        }
        this.Route.FirstWaypoint.TargetAltitude = newAltitude;
      }
      else
      {
        Waypoint inheritedWaypoint = Route.GetInheritedWaypointAltitude(currentWaypoint, checkBothDirections: true);
        if (inheritedWaypoint != null)
        {
          if (inheritedWaypoint.TargetAltitude == newAltitude)
          {
            Waypoint nextWP = currentWaypoint.NextWaypoint;
            if (nextWP != null && (nextWP.AltitudeChange == null || nextWP.AltitudeChange.ChangeInAltitude.Feet == 0
              || currentWaypoint.RouteSegments == null || currentWaypoint.RouteSegments[0].AltitudeRisePerKFeet.Feet == 0))
              newAltitude = Altitude.Null; // Otherwise segment 1 alt is now 2, and segment 2 altitude is still 2
          }
        }

        foreach (var waypoint in this._waypointsToClearAltitude)
          waypoint.TargetAltitude = Altitude.Null;
        currentWaypoint.UserSetTargetAltitude(newAltitude);
        Route.Plan.OnAltitudeUserAdjusted(currentWaypoint); // Sets others around it in segments so necessarily not null
      }
    }

    /// <summary>
    /// Calculates the target altitude for an altitude change.
    /// An altitude not on a 500 ft increment is first snapped to the nearest one in the direction of the change.
    /// </summary>
    Altitude _FindAltitudeSnap(Altitude groundElevation, Altitude altitude, Altitude altDelta, Angle bearing)
    {
      if (altitude.IsNull)
        altitude = Altitude.FromFeet(MathUtil.SnapToIncrement(groundElevation.Feet + RoundingPrecisionFeet, RoundingPrecisionFeet));
      if (altDelta._Feet == 0)
        return altitude;

      bool isAscent = altDelta._Feet > 0;
      var rwyClearance = altitude - groundElevation;
      Altitude altIter = altitude;
      Altitude ZERO = Altitude.Zero;
      Altitude elevIncr = Altitude.Null;
      Altitude elevOffset = Altitude.Null;

      // First, round the altitude to the nearest 500 if we need to:
      altIter = Altitude.FromFeet(MathUtil.SnapToIncrement(altitude.Feet, RoundingPrecisionFeet));
      if (altIter != altitude)
      { // If we rounded, skip the next test
        if (isAscent)
        {
          if (altIter > altitude) return altIter;
        }
        else
          if (altIter < altitude) return altIter;
      }

      elevIncr = Altitude.FromFeet(RoundingPrecisionFeet);
      if (elevIncr.IsValid && altDelta._Feet != 0)
      {
        Altitude desiredAlt = altIter + altDelta;
        elevOffset = Altitude.FromFeet(MathUtil.SnapToIncrement(desiredAlt.Feet, elevIncr.Feet, ZERO.Feet));
      }
      else
      {
        elevOffset = altIter;
      }
      return elevOffset;
    }

    /// <summary>
    /// Returns the altitude shown for the current waypoint (the first waypoint in simple mode)
    /// </summary>
    Altitude _GetCurrentWaypointAltitudeReadout()
    {
      Waypoint wp;
      if (_IsSimpleMode)
        wp = Route.FirstWaypoint;
      else
        wp = CurrentWaypoint;
      return this.FlightPlan.Route.GetActualWaypointAltitude(wp);
    }
    /// <summary>
    /// Raises WaypointClicked on the route to focus the current waypoint. While a press is active,
    /// this form's own click handler returns early, so no context menu opens during a drag.
    /// </summary>
    void _EnsureSelectedWaypointIsFocused()
    {
      if (CurrentWaypoint != null && Route != null && !Route.IsSelectedWaypointFocused)
      {
        Route.RaiseWaypointClicked(CurrentWaypoint);
        CurrentState.AviationMap.SetMapChanged("VFPF.EnsureSelectedWPFocused"); // Redraw the screen
        this.Invalidate();
      }
    }
    #endregion Event Handler Methods

    #region UI Helper Methods
    void _EnableButton(lorriRo.Controls.iButton button, bool isEnabled)
    {
      button.ForeColor = (isEnabled) ? iColors.UI.ButtonText : iColors.UI.ButtonTextDisabled;
      if (button.Enabled != isEnabled)
        button.Enabled = isEnabled;
    }

    /// <summary>
    /// True when every waypoint between the next one and the last is a non-procedural pseudo
    /// waypoint, or when there is no waypoint in between. A null entry gives false.
    /// </summary>
    bool _IsNextWaypointEndPoint()
    {
      int wpiNext = _waypointIndex + 1;
      for (; wpiNext < Route.Count - 1; wpiNext++)
      {
        var wp = Route[wpiNext];
        if (wp == null)
          return false;
        if (wp.IsNonProceduralPseudoWaypoint)
          continue;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Converts form coordinates into picture-box coordinates, which is the space used by the
    /// renderer and the byte tables.
    /// </summary>
    Point _GetMouseLoc(Point rawMouseLoc)
    {
      return new Point(rawMouseLoc.X - MainDisplayBox.Location.X, rawMouseLoc.Y - MainDisplayBox.Location.Y);
    }
    #endregion UI Helper Methods

    #region MouseHandling Methods
    #region MouseHandling - Mouse Action Start

    /// <summary>
    /// Starts a press on the profile. The drag bookkeeping is reset, but during a sustained
    /// sideways drag the start point and the increment total are kept, because _ProcessSidewaysDrag
    /// re-enters here to reselect. A hit on the route line records the Y baseline for vertical
    /// dragging. A miss clears the start point so MouseMove makes no altitude changes.
    /// </summary>
    void MainDisplayBox_MouseDown(iControl ctrl, Point mouseLoc)
    {
      // Don't run if another popup context menu is open - will instead cancel the popup menu
      if (iForm.CurrentActiveForm is PopupMenuForm)
        return;

      bool isDragSustained = _lastDragAltX >= 0;
      mouseLoc = _GetMouseLoc(mouseLoc);
      _dragIncrementsSinceMouseDown = 0;
      _isClickDisqualified = false;
      this._isMouseDownNow = true;
      this._wasAltTextShowingOnMouseDown = _isAltTextShowingNow;
      this._lastMouseMove = mouseLoc;
      _wasElevationDragged = false;
      _hasSnappedToTop = false;
      _timeMouseDown = Time.ApplicationTime;
      _isSidewaysDragDisabled = false;
      if (!isDragSustained)
      {
        _lastDragAltX = -100;

        _totalIncrementsSinceMouseDown = 0;
        this._mainDisplayMouseDownPoint = mouseLoc;
      }

      this._FindMapLocation(mouseLoc);
      bool isRouteLineClicked = this._IsOverRouteLine(mouseLoc);
      if (isRouteLineClicked)
      {
        this._lastYSnap = mouseLoc.Y;
        // The current elevation scale is recorded so that later moves are measured against the
        // same scale.
        this._lastSnapMaxElevation = s_Renderer.MaxElevation;
        this._FindMouseDownWaypoint(mouseLoc.X);
      }
      else
      {
        this._FindMouseDownWaypoint(mouseLoc.X);
        this._mainDisplayMouseDownPoint = null;
      }

      _DrawForm("MainDisp.MouseDown");
      // Reset after the redraw, so the click and text timing windows start once drawing has
      // finished.
      _timeMouseDown = Time.ApplicationTime;
    }

    /// <summary>
    /// Maps a pixel X to the waypoint that owns that part of the profile and selects it. Clicks
    /// under the origin (or under a final landing that has an altitude) move on to the next
    /// waypoint. Pseudo waypoints, climb points and the runway point after takeoff all resolve back
    /// to a selectable fix. Finally collects the downstream run that shares the waypoint's
    /// altitude.
    /// </summary>
    void _FindMouseDownWaypoint(int x)
    {
      // Presses in the leftmost 30 px are treated as the graph's left margin.
      if (x < 30)
        x = s_Renderer.LeftMarginPixels;
      int ix8 = x >> 3;
      ix8 = MathUtil.Clamp(ix8, 0, _RouteIndexAtX8.Length - 1);
      int oldWaypointIndex = _waypointIndex;
      int ix1 = _RouteIndexAtX8[ix8] - 1;
      Waypoint mdWP = Route[ix1];
      if (mdWP != null && ((mdWP.IsInFlightOrigin && mdWP.NextWaypoint != null) || (mdWP.NextWaypoint == Route.LastWaypoint && Route.LastWaypoint._TargetAltitudeSet.IsValid && !Route.LastWaypoint.IsTakeOffLocation)))
      {
        // Seven columns (56 px) to the left. If they still map to the same waypoint, the press is
        // well inside that waypoint's span, which is the origin stretch, so the next waypoint is
        // taken instead.
        int ix8PrevWP = ix8 - 7;
        if (ix8PrevWP >= 0 && _RouteIndexAtX8[ix8PrevWP] - 1 == ix1)
        { // Disregard altitude mouse down assignment on WAYPOINT under Origin
          mdWP = mdWP.NextWaypoint;
          ix1++;
          // Selecting past the origin needs a separate altitude, so multi-altitude mode is turned
          // on.
          if (!_allowMultAltitudes)
            _allowMultAltitudes = true;
        }
      }
      while (mdWP != null && (mdWP.IsNonProceduralPseudoWaypoint || (mdWP.PreviousWaypoint != null
               && !mdWP.IsTakeOffLocation
               && mdWP.IsExpectedAltitudePartOfAscentOrDescent
               && mdWP.AltitudeChange.IsAscent)))
      { // Disregard altitude mouse down on a pseudo waypoint or on a point within an ascent
        mdWP = mdWP.PreviousWaypoint;
        ix1--;
      }
      if (mdWP != null && mdWP.IsProceduralRunway && mdWP.PreviousWaypoint.IsTakeOffLocation)
      { // Ensure we select a FIX and not the 3-point runway idiom point
        ix1--;
        mdWP = mdWP.PreviousWaypoint;
      }
      // Returns before the run is collected and the form redrawn when the selection has not
      // changed.
      if (ix1 == oldWaypointIndex)
        return; // Not a new waypoint.  (Avoid redundant redraw.)
      this._waypointIndex = ix1;
      
      // A loop that steps the route selection back over pseudo waypoints until a real one, or the
      // first one, is selected.
      if (Route.SelectedWaypoint != null && Route.SelectedWaypoint.IsNonProceduralPseudoWaypoint)
        // We don't allow selecting a pseudo waypoint.
        for (Waypoint targWP = Route.SelectedWaypoint; targWP.IsNonProceduralPseudoWaypoint && targWP.PreviousWaypoint != null; targWP = Route.SelectedWaypoint)
        {
          this._waypointIndex--;
        }

      if (CurrentWaypoint != null && _waypointIndex == oldWaypointIndex)
        _CenterOnCurrentWaypoint();

      _waypointsToClearAltitude.Clear();
      Waypoint nextWP = CurrentWaypoint.NextWaypoint;
      // Skips waypoints that inherit their altitude, then collects consecutive waypoints whose
      // explicit target equals this waypoint's altitude. For example, targets 5000, null, 5000,
      // 5000, 7000 from a 5000 waypoint collect the two 5000 entries after the gap.
      while (nextWP != null && nextWP._TargetAltitudeSet.IsNull)
        nextWP = nextWP.NextWaypoint;
      Altitude inheritedAlt = CurrentWaypoint.GetTargetAltitude();
      while (nextWP != null && (nextWP.TargetAltitude.IsValid && nextWP.TargetAltitude == inheritedAlt))
      {
        _waypointsToClearAltitude.Add(nextWP);
        nextWP = nextWP.NextWaypoint;
      }

      _DrawForm("FindMouseDownWaypoint");
    }

    /// <summary>
    /// Ends a press. A finished sideways drag or elevation drag gets a full route analysis, and the
    /// elevation drag also releases the update deferral from _OnChangeAltitudeSetting. All drag
    /// state is reset, and whether the press was over the route is kept for the click handler.
    /// </summary>
    void MainDisplayBox_MouseUp(iControl ctrl, Point mouseLoc)
    {
      if (_wpStart != null)
      {
        Route.DoFullAnalysisNextTime = true; // needed to update stats
        Route.UpdateRouteData();
        _DrawForm("MouseUpAfterSidewaysDrag");
      }
      _wpStart = null;

      this._lastDragAltX = -100;
      _isSidewaysDragDisabled = false;
      _nextAltitudeIncrements = 0;

      _isClickDisqualified = false;

      this._isMouseDownNow = false;
      mouseLoc = _GetMouseLoc(mouseLoc);
      this._wasMouseDownOverRoute = _isMouseDownOverRoute;
      this._isMouseDownOverRoute = false;
      this._mainDisplayMouseDownPoint = null;


      if (_wasElevationDragged)
      {
        this._isIncrementButtonHeld = false;

        Route.DoFullAnalysisNextTime = true; // needed to update stats
        Route.AllowUpdate();
        Route.UpdateRouteData(); // Update stats and elevation profile
      }
      _DrawForm("MainDisp.MouseUp");
    }

    /// <summary>
    /// Batches drag increments. Only the first one after an empty batch schedules
    /// _ProcessAltitudeDrag, 40 ms later. For example, +1, +1 and +2 arriving within that window
    /// become one call with 4.
    /// </summary>
    void _OnAltitudeDragged(int incrCount)
    {
      _ticksOfLastAltDrag = Environment.TickCount;
      _nextAltitudeIncrements += incrCount;
      _totalIncrementsSinceMouseDown += Math.Abs(incrCount);
      if (_nextAltitudeIncrements == incrCount)
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40), _ProcessAltitudeDrag);
    }

    /// <summary>
    /// Applies the batched increments as a single altitude change. Large jumps snap straight to the
    /// altitude under the mouse. After the first two 500 ft steps, changes are 1000 ft and aligned
    /// to VFR or IFR cruising levels. Does nothing during a sideways drag, or when mouse up
    /// happened before the batch ran.
    /// </summary>
    void _ProcessAltitudeDrag()
    {
      if (_lastDragAltX >= 0)
        return; // We are in the mouse-down sidewaysDrag mode,

      int incrCount = _nextAltitudeIncrements;
      _nextAltitudeIncrements = 0;
      _ticksOfLastAltDrag = Environment.TickCount;

      if (!_isMouseDownNow)
        return; // Process altitude has missed its rendezvous with MouseUp

      if (incrCount != 0)
      {
        Waypoint wpPrev = this.CurrentWaypoint;
        _prevDraggedAltitude = _GetCurrentWaypointAltitudeReadout();
        // A jump of several increments away from the top band goes straight to the altitude under
        // the mouse. For example, from 3500 with the mouse at 7000, (7000 - 3500) / 1000 truncates
        // to 3.
        if (Math.Abs(incrCount) > 1 && _lastMouseMove.Y > 20)
        { // Large jump: snap to the altitude under the mouse
          if (s_RendererFindY(_prevDraggedAltitude) > 10 || _lastMouseMove.Y > 100)
          {
            Altitude altSnap = s_Renderer.FindAltitude(_lastMouseMove.Y);
            altSnap.Feet = MathUtil.SnapToIncrement(altSnap.Feet, RoundingPrecisionFeet);
            _dragIncrementsSinceMouseDown = 9999;//Force exit on next loop
            _lastYSnap = _lastMouseMove.Y;
            incrCount = (altSnap.Feet - _prevDraggedAltitude.Feet) / 1000;
          }
        }
        
        // Align to VFR (thousands plus 500) or IFR (whole thousands) cruising altitudes once the drag is under way
        int prevAltitudeThousands = _prevDraggedAltitude.Feet / RoundingPrecisionFeet;
        int actualMinus = (!_isIFR()) ? 1 : 0;
        int firstAdjustment = 0;
        if ((prevAltitudeThousands % 2 != actualMinus) && _totalIncrementsSinceMouseDown > 2)
          firstAdjustment = -RoundingPrecisionFeet * Math.Sign(incrCount);

        int incrMult = 1000;
        if (_totalIncrementsSinceMouseDown <= 2)
          incrMult = RoundingPrecisionFeet;
        // Keeps the route from removing target altitudes it considers redundant while a drag is in
        // progress. The finally block restores this even if the change throws.
        Route.DisableRemovalOfUnnecessaryTargetAltitudes = true;
        try
        {
          _isSidewaysDragDisabled = true;
          _OnChangeAltitudeSetting(Altitude.FromFeet(incrMult * incrCount + firstAdjustment));
        }
        finally
        {
          Route.DisableRemovalOfUnnecessaryTargetAltitudes = false;
        }

        // When the change left the previous waypoint inheriting, the drag count is set to 1 so
        // that the larger early-exit grid stays in effect.
        if (wpPrev != null && wpPrev.PreviousWaypoint != null)
          if (wpPrev.TargetAltitude.IsNull)
            _dragIncrementsSinceMouseDown = 1;
      }
      _ticksOfLastAltDrag = Environment.TickCount;
    }

    /// <summary>
    /// Keeps climbing while the mouse is held in the top 20 px over the route, adding 2 increments
    /// every 200 ms. The rescaling flag is cleared so the vertical scale can grow.
    /// </summary>
    void _UpdateRaiseAltitude()
    {
      if (_isMouseDownOverRoute && _lastMouseMove.Y < 20)
      {
        _hasSnappedToTop = true;
        s_Renderer_KeepLastMinMaxElevations = false;
        _OnAltitudeDragged(2);
        _lastYSnap = _lastMouseMove.Y;
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), _UpdateRaiseAltitude);
      }
    }

    /// <summary>
    /// Handles horizontal drags. Once the mouse is more than 35 px from the press, or a sideways
    /// drag has already started, vertical increments are cancelled. The start waypoint's altitude,
    /// rounded to 500 ft, is then copied across every real waypoint up to the one under the mouse.
    /// Moves of 5 px or less are ignored.
    /// </summary>
    void _ProcessSidewaysDrag(Point mouseLoc)
    {
      if (_isSidewaysDragDisabled)
        return;
      // Left and Right sweeps if far enough away and time has elapsed
      if (_mainDisplayMouseDownPoint == null)
        return;

      var deltaX = mouseLoc.X - _mainDisplayMouseDownPoint.Value.X;
      int incr = _totalIncrementsSinceMouseDown;
      if (Math.Abs(deltaX) > 35 || _wpStart != null || _lastDragAltX >= 0)
      {
        _nextAltitudeIncrements = 0; // Turn off the drag sequence
        if (Math.Abs(mouseLoc.X - _lastDragAltX) <= 5)
          return; // Change was just too small
        _lastDragAltX = mouseLoc.X;
        if (_lastDragAltX < 0)
          _lastDragAltX = 0;
        if (CurrentWaypoint == null && _wpStart == null)
        {
          MainDisplayBox_MouseDown(null, mouseLoc); // Find the current waypoint node so we can move it
          return;
        }
        if (_wpStart == null)
          _wpStart = CurrentWaypoint;
        // Find our new current Waypoint base based on the new X:
        this.MainDisplayBox_MouseDown(null, mouseLoc);

        if (_wpStart != null && CurrentWaypoint != null && CurrentWaypoint != _wpStart)
        {
          Altitude newAltitude = _wpStart.GetTargetAltitude();
          newAltitude.Round(Altitude.FromFeet(RoundingPrecisionFeet)); // 500 increments.

          // Drag altitude to the current waypoint mouse X so other waypoints are updated
          Waypoint endWaypoint = CurrentWaypoint;
          // Close to the left edge, the copy runs all the way to the first waypoint.
          if (mouseLoc.X <= this.Left + 24)
            endWaypoint = Route.FirstWaypoint;
          bool syncNext = (endWaypoint.Index > _wpStart.Index);
          Waypoint wp = _wpStart;
          while (wp != null)
          {
            Waypoint wp2 = (syncNext) ? wp.NextRealWaypoint : wp.PreviousRealWaypoint;
            if (wp2 != null && wp.GetAdjacentDuplicate() == wp2)
            { // Skip route duplicate on the other side from the one we're dragging
              wp2 = (syncNext) ? wp2.NextRealWaypoint : wp2.PreviousRealWaypoint;
            }

            if (wp2 != null) // If not yet set, make this one apply after completion in the loop
            {
              // An unset neighbour just beyond the copied span first gets its rounded expected
              // altitude, so legs outside the span keep their shape.
              if (wp2._TargetAltitudeSet.IsNull)
              {
                Altitude roundedAlt = wp2.RoundExpectedAltitude; // Ensure that the altitude is rounded upwards if half way
                if (roundedAlt.IsValid)
                  wp2.UserSetTargetAltitude(roundedAlt);
              }
            }
            // The end waypoint goes through the full setter, which handles simple mode and
            // inheritance. Intermediate waypoints get the value directly.
            if (wp == endWaypoint)
              _SetCurrentWaypointTargetAltitude(wp, newAltitude);
            else
              wp.UserSetTargetAltitude(newAltitude);
            if (wp == endWaypoint)
              break; // Finish after last wp
            
            wp = (syncNext) ? wp.NextRealWaypoint : wp.PreviousRealWaypoint;
          }

          // After a break, wp is the end waypoint, so the edit event names it.
          this.FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, wp));
          _DrawForm("SlideAltitude");
        }
      }
    }
    #endregion MouseHandling - Mouse Action Start

    #region MouseHandling - Mouse Move or Up

    /// <summary>
    /// Turns vertical movement into altitude increments. Holding at the top edge keeps climbing.
    /// The grid is the number of pixels per 1000 ft of the current scale, widened for the first
    /// steps. Only whole grid steps are applied, and the remainder carries in _lastYSnap. A press
    /// that missed the route only marks the click disqualified once the picture box reports it.
    /// </summary>
    void MainDisplayBox_MouseMove(iControl ctrl, Point mouseLoc)
    {
      mouseLoc = _GetMouseLoc(mouseLoc);
      this._lastMouseMove = mouseLoc;

      if (_isMouseDownNow && this._mainDisplayMouseDownPoint != null)
      {
        _ProcessSidewaysDrag(mouseLoc);

        // Prevent setting altitude optained while we are at the top and don't want to snap back down.
        if (_hasSnappedToTop && mouseLoc.Y <= 30)
          return;
        _hasSnappedToTop = false;

        if (Environment.TickCount - _ticksOfLastAltDrag > 300 && _dragIncrementsSinceMouseDown != 0)
          _dragIncrementsSinceMouseDown = 0;

        bool isAltDragExitEarlyOn = (Math.Abs(_dragIncrementsSinceMouseDown) < 2 && mouseLoc.Y > 20);

        int yDelta = mouseLoc.Y - (int)_lastYSnap;

        // Pixels per 1000 ft. For example, a 400 px graph spanning 20000 ft gives 20.
        double grid = 1000.0 * s_RendererSize.Height / (s_Renderer.MaxElevation.Feet - s_Renderer.MinElevation.Feet);

        if (mouseLoc.Y <= 20)
        { // At the top: keep raising the altitude while held there
          _hasSnappedToTop = true;
          s_Renderer_KeepLastMinMaxElevations = false;
          // Faster climbs at small scales. A grid of 20 gives 1 + 2 = 3 increments, and a grid of
          // 50 gives 1.
          int incrTop = 1 + (int)(40.0 / grid);
          _OnAltitudeDragged(incrTop);
          _lastYSnap = mouseLoc.Y;
          Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(420), _UpdateRaiseAltitude);
          return;
        }

        const double minTargetGridUI = 18;
        // For fine scales, the first increment needs at least 12 px and the next one 18 px, so a
        // shaky press does not change the altitude.
        if (isAltDragExitEarlyOn && grid < minTargetGridUI)
          grid = (Math.Abs(_dragIncrementsSinceMouseDown) == 0) ? 12 : minTargetGridUI; //Handle first slight increment

        // For example, with a grid of 20 and a move of -45 px, there are 2 upward increments,
        // _lastYSnap moves 40 px, and 5 px carry over.
        int incrementsSinceLastSnap = (int)(Math.Abs(yDelta) / grid);
        if (incrementsSinceLastSnap > 0)
        {
          _dragIncrementsSinceMouseDown += incrementsSinceLastSnap * Math.Sign(yDelta);
          this._wasElevationDragged = true;
          _CancelOptimization();
          if (yDelta < 0)
          {
            s_Renderer_KeepLastMinMaxElevations = true;
            _OnAltitudeDragged(incrementsSinceLastSnap);
            _lastYSnap -= grid * (incrementsSinceLastSnap);
          }
          else
          {
            s_Renderer_KeepLastMinMaxElevations = true;
            _OnAltitudeDragged(-incrementsSinceLastSnap);
            _lastYSnap += grid * (incrementsSinceLastSnap);
          }
          _lastSnapMaxElevation = s_Renderer.MaxElevation;
        }
      }
      else if (_isMouseDownNow && !_isClickDisqualified)
      {
        if (MainDisplayBox.IsClickDisqualified)
        {
          _isClickDisqualified = true;
          _DrawForm("MainDisp.Move");
        }
      }
    }

    /// <summary>
    /// Draws the drag overlay into the shared image: a vertical cursor line while pressed, the
    /// waypoint's target (or expected) altitude next to the route line, and the press distance from
    /// start in nm below it. Text is suppressed for 250 ms after a press that is released without
    /// dragging, so quick clicks do not flash it.
    /// </summary>
    void _DrawAltitudeDrag()
    {
      if (_isMouseDownNow || _isAltTextShowingNow)
      {  // Draw the vertical line
        if (_isMouseDownNow)
        {
          iPen horzPen = (CurrentState.IsNightMode) ? iPens.LightGray_Width2 : iPens.Black_Width2;
          s_RendererG.DrawLine(horzPen, _lastMouseMove.X, 0, _lastMouseMove.X, s_RendererSize.Height);
        }
        _draggedLineY = (_RouteY4atX8[_routeDataIndex] << 2);
        _altShown = CurrentWaypoint.TargetAltitude;
        if (_altShown.IsNull)
          _altShown = CurrentWaypoint.ExpectedAltitude;
        // The Y position is recomputed from the displayed altitude, which overrides the table
        // value.
        _draggedLineY = s_Renderer.FindY(_altShown);

        _isAltTextShowingNow = (_isMouseDownNow || _showAltTextNextRender);
        this._showAltTextNextRender = this._isMouseDownOverRoute;
      }

      if (_isAltTextShowingNow && !_isMouseDownNow && !_wasElevationDragged
      && Time.ApplicationTime < _timeMouseDown + Time.FromMilliseconds(250))
      {
        this._isAltTextShowingNow = false;
      }
      this._showAltTextNextRender = false;

      if (_isAltTextShowingNow)
      { // Show altitude text
        Color clrText = (CurrentState.IsNightMode) ? iColors.Gray_Light : iColors.White;
        int heightDiv2 = 1;
        iFont fiText = (iFonts.IsLayoutEnlarged) ? iFonts.Tahoma18Bold : iFonts.Tahoma16Bold;
        if (!_isMouseDownNow)
          fiText = (iFonts.IsLayoutEnlarged) ? iFonts.Tahoma16Bold : iFonts.Tahoma13Bold;
        string decimalText = _altShown.DisplayString(heightDiv2);
        Size textSize = fiText.MeasureText(decimalText, 9999);
        var textW = textSize.Width;
        int x = _lastMouseMove.X;
        // Text goes 60 px right of the cursor near the left edge, and 60 px left of it elsewhere.
        int x2 = (x < 200) ? x + 60 : x - textW - 60;
        int textY = _draggedLineY - (textSize.Height + 2);
        // When the text would go above the top it moves below the line, and the distance text is
        // then left out because it would collide.
        bool drawMDDist = (textY >= 0);
        if (textY < 0)
        {
          textY = _draggedLineY + 4;
        }
        iFont.Drawing.DrawTextOutlined(decimalText, fiText, s_Renderer_Image, iColors.Black, clrText,
          x2, textY, outlineWidth: 2);
        //Draw distance from start for thumb
        if (drawMDDist)
        {
          const int higherResDistanceTextThreshold = 600000;
          // Up to 600000 ft (about 98.7 nm) the distance has one decimal, beyond that whole miles.
          int cdp = (_mouseDownDistFromStart.Feet <= higherResDistanceTextThreshold) ? 1 : 0;
          decimalText = "(" + Math.Round(_mouseDownDistFromStart.InNauticalMiles, cdp) + " nm)";
          textSize = fiText.MeasureText(decimalText, 9999);
          textY = _draggedLineY + 4;
          iFont.Drawing.DrawTextOutlined(decimalText, fiText, s_Renderer_Image, iColors.Black, clrText,
            x2, textY, outlineWidth: 2);
        }

        if (_isMouseDownOverRoute || _wasElevationDragged)
          this._showAltTextNextRender = true;
      }
    }
    #endregion MouseHandling - Mouse Move or Up

    /// <summary>
    /// Tests whether the point is over the drawn route line, using the route Y positions recorded every 8 pixels.
    /// </summary>
    bool _IsOverRouteLine(Point clickPoint)
    {
      bool isDragSustained = _lastDragAltX >= 0;
      int y = clickPoint.Y >> 2; // encoded in 4 pixel units
      int ix = clickPoint.X >> 3;
      for (int i = -1; i <= 1; i++)
      { // Test adjacent ( <= 8px ) in each direction.
        int ix2 = ix + i;
        if (ix2 >= 0 && ix2 < _RouteY4atX8.Length - 1)
        {
          int y2 = _RouteY4atX8[ix2];
          if (Math.Abs(y - y2) <= 10)
          {
            _routeDataIndex = ix2;
            _draggedLineY = (y2 << 2);
            return true;
          }
        }
      }
      ix = MathUtil.Clamp(ix, 0, _RouteY4atX8.Length - 1);
      _routeDataIndex = ix;
      _draggedLineY = (_RouteY4atX8[ix] << 2);

      if (isDragSustained)
        return true;

      return false;
    }

    #endregion MouseHandling Methods

    #region Main_Display_Click_Handler Methods

    /// <summary>
    /// Shows the context popup only for a quick press without an elevation drag: released within
    /// 500 ms, and not a press off the route while the altitude text was showing. Route-specific
    /// items (insert, clear, remove, land or cancel landing) appear only when the press is over the
    /// route line.
    /// </summary>
    void MainDisplayBox_Click(iControl ctrl, Point mouseLoc)
    {
      if (Time.ApplicationTime > _timeMouseDown + Time.FromMilliseconds(500)
        || (this._wasAltTextShowingOnMouseDown && !this._wasMouseDownOverRoute))
        return; // It took too long from MouseDown to MouseUp

      mouseLoc = _GetMouseLoc(mouseLoc);
      bool wasDragged = _wasElevationDragged;
      if (!wasDragged)
      {
        {
          PopupMenu popup = new PopupMenu(
            _mouseDownWaypoint!=null
            ?$"'{_mouseDownWaypoint.DisplayName}' Option"
            : "Select Option"
          , Coordinate.Null, mouseLoc, this);
          popup.AddItem("Set Altitude on Map", "Set Flight Altitude", mouseLoc, _QuickShowPointOnMap);
          // The keypad entry is left out only for a last waypoint that is a takeoff location with
          // no explicit altitude of its own.
          if (_mouseDownWaypoint != null
            && (_mouseDownWaypoint != _mouseDownWaypoint.Route.LastWaypoint
                || (_mouseDownWaypoint._TargetAltitudeSet.IsValid
                  || !_mouseDownWaypoint.IsTakeOffLocation)))
            popup.AddItem("Set Altitude Keypad", "Set Flight Altitude", _mouseDownWaypoint,
              lorriRo.Application.MainMenuController.SettingsMenu_SetAltitude);
          popup.AddItem("View on Map", null, mouseLoc, _ShowPointOnMap);
          if (_IsOverRouteLine(mouseLoc))
          {
            if (_mouseDownWaypoint == null)
              popup.AddItem("Insert Waypoint", Constants.ImagesDir + "InsertWaypoint.png", mouseLoc, _InsertWaypoint);
            else
            {
              if (_mouseDownWaypoint.TargetAltitude.IsValid)
                popup.AddItem("Clear Altitude Setting", ImPath.UI("Back.png"), _mouseDownWaypoint, _ClearAltitudeSetting);
              // The first and last waypoints cannot be removed from here.
              if (_mouseDownWaypoint != Route.FirstWaypoint && _mouseDownWaypoint != Route.LastWaypoint)
                popup.AddItem("Remove Waypoint\n'" + _mouseDownWaypoint.ObjectShortName + "'", "RemoveWaypoint.png", _mouseDownWaypoint, _RemoveWaypoint);
              // Index > 1 excludes the first waypoint, so the departure airport cannot be toggled.
              if (_mouseDownWaypoint.HasAssociatedAirport && _mouseDownWaypoint.Index > 1)
              {
                if (_mouseDownWaypoint.IsTakeOffLocation)
                  popup.AddItem("Cancel Landing", Constants.ImagesDir + "Chart_DP.png", _mouseDownWaypoint, _ToggleAirportLanding);
                else
                  popup.AddItem("Land Here", Constants.ImagesDir + "Chart_IAP.png", _mouseDownWaypoint, _ToggleAirportLanding);
              }
            }
          }
          popup.Show();
        }
      }
    }

    void _ClearAltitudeSetting(Coordinate coord, Point point, Waypoint waypoint)
    {
      waypoint.TargetAltitude = Altitude.Null;
      CurrentState.FlightPlan.Route.UpdateRouteData();
      _DrawForm("ClearAlt");
    }
    void _ToggleAirportLanding(Coordinate coord, Point point, Waypoint waypoint)
    {
      // Toggling IsTakeOffLocation turns a landing into a pass-through point or back.
      waypoint.IsTakeOffLocation = !waypoint.IsTakeOffLocation;
      FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
      _DrawForm("ToggleLanding");
    }
    void _InsertWaypoint(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      // Redraws after the add-waypoint flow's form closes, because that edit happens outside this
      // form.
      iForm.NextClosed += this.PopupMenu_NextClosed;
      lorriRo.FlightPlan.Select_AddWaypoint(_mouseDownMapLocation, mouseLoc, false);
    }
    void _RemoveWaypoint(Coordinate coord, Point mouseLoc, Waypoint wp)
    {
      iForm.NextClosed += this.PopupMenu_NextClosed;
      lorriRo.FlightPlan.Select_RemoveWaypoint(coord, mouseLoc, wp);
      this.MainDisplayBox.HandleMouseUp(0, 0); // Cancels the pending click action
    }
    private void PopupMenu_NextClosed(iForm form)
    {
      // Deferred to the next tick so that the draw runs after the closing form is gone.
      if (this.Visible)
        Platform.Instance.ExecuteOnNextTick(()=> _DrawForm("PopupMenuClosed"));
    }
    void _ToggleLayer_FlightConditions(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleLayer(ref s_layerFlightConditions, clickPoint);
    }
    void _ToggleLayer_Clouds(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleLayer(ref s_layerClouds, clickPoint);
    }
    void _ToggleLayer_BCDs(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleLayer(ref s_layerBCDs, clickPoint);
    }
    void _ToggleLayer_Suas(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleLayer(ref s_layerSuas, clickPoint);
    }
    void _ToggleLayer_Winds(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleLayer(ref s_layerWinds, clickPoint);
    }
    /// <summary>
    /// The flag is passed by reference so one method flips any of the static layer flags. The
    /// layers menu is then reopened so it reflects the change.
    /// </summary>
    void _ToggleLayer(ref bool _layerFlag, Point clickPoint)
    {
      _layerFlag = !_layerFlag;
      this.btnLayers_Click(ButtonLayers, clickPoint);
      _DrawForm("LayerToggled");
    }
    void _ToggleFlightMode(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      FlightPlan plan = CurrentState.FlightPlan;
      plan.IsIFR = !plan.IsIFR;
      this.btnOptions_Click(ButtonOptions, clickPoint);
      _DrawForm("ToggleFlightMode");
    }
    void _ToggleWindOptimization(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleWindOptimization();
      this.btnOptions_Click(ButtonOptions, clickPoint);
      _DrawForm("ToggleWindOptimization");
    }
    void _ToggleMultipleAlts(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      _ToggleMultipleAlts();
      this.btnOptions_Click(ButtonOptions, clickPoint);
      _DrawForm("ToggleWindOptimization");
    }
    private void _ShowPointOnMap(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      this.__ShowPointOnMap(mouseLoc, clickPoint, returnToThisForm: false);
    }

    /// <summary>
    /// Leaves this form for map-based altitude setting. The waypoint is the pressed one, else the
    /// current one, else the first. An inherited altitude is copied into its target so the map form
    /// starts from the value shown. The form closes without reopening the flight plan form, and
    /// SetFlightPlanAltitudesForm opens at that location.
    /// </summary>
    private void _QuickShowPointOnMap(Coordinate coord, Point mouseLoc, Point clickPoint)
    {
      if(_mouseDownWaypoint==null)
      {
        if (Route == null)
          return;
        if (CurrentWaypoint == null)
          CurrentWaypoint = Route.FirstWaypoint;
        _mouseDownWaypoint = CurrentWaypoint;
        if (_mouseDownWaypoint != null && _mouseDownMapLocation.IsNull)
          _mouseDownMapLocation = _mouseDownWaypoint.Location;
      }
      else
        _mouseDownMapLocation = _mouseDownWaypoint.Location;

      if(_mouseDownWaypoint != null)
      {
        if (_mouseDownWaypoint._TargetAltitudeSet.IsNull)
          _mouseDownWaypoint.TargetAltitude=_mouseDownWaypoint.ExpectedAltitude;
      }

      _wasDefaultAltitudeSet = false; // Don't ask to save the results of this singular altitude selection

      if (CurrentWaypoint != null && _allowMultAltitudes)
      {
        if (CurrentWaypoint.TargetAltitude.IsNull)
          CurrentWaypoint.TargetAltitude = CurrentWaypoint.ExpectedAltitude;
      }

      

      this._CloseForm( allowShowFPF: false );

      AviationMap.Instance.ShowOnMap(_mouseDownMapLocation, true);

      SetFlightPlanAltitudesForm.Show(CurrentState.AppForm, this.ShowFlightPlanOnClose, _mouseDownMapLocation);
    }

    /// <summary>
    /// Closes the form and shows the pressed point on the map, clamping zoom to levels 12 to 18.
    /// Context options open for the pressed waypoint, or for a lat/lon result when no waypoint was
    /// hit. The outcome of a press with no map location is to do nothing.
    /// </summary>
    void __ShowPointOnMap(Point mouseLoc, Point clickPoint, bool returnToThisForm)
    {
      try
      {
        if (this._mouseDownMapLocation.IsNull)
          return;
        this._wasDefaultAltitudeSet = false; // Don't ask to save the results of this singular altitude selection
        this._CloseForm( allowShowFPF: false);
        const int minZoomLevel = 12, maxZoomLevel = 18;
        CurrentState.AviationMap.ZoomLevel = MathUtil.Clamp(CurrentState.AviationMap.ZoomLevel, minZoomLevel, maxZoomLevel);
        AviationMap.Instance.ShowOnMap(_mouseDownMapLocation, true);
        object obj = (object)_mouseDownWaypoint ?? (object)new NavDB.Find.LatLonSearchResult(_mouseDownMapLocation);
        UI.Instance.ShowContextOptions(_mouseDownMapLocation, obj, this._isMouseDownOverRoute);
        ContextOptionsForm.ShowVerticalFlightPlanFormOnClose = returnToThisForm;
      }
      catch (Exception ex)
      {
        Log.Error("VFP.ShowLocationOnMap() - failed: {0}", ex);
      }
    }
    /// <summary>
    /// Converts a press X into a distance and map location along the route. For example, an 800 px
    /// graph with 40 px margins and 120 nm width maps x = 400 to 360 / 720 * 120 = 60 nm. Over the
    /// route, a waypoint within 25 px of distance of the point becomes _mouseDownWaypoint, and the
    /// location snaps to it.
    /// </summary>
    void _FindMapLocation(Point clickPoint)
    {
      _isMouseDownOverRoute = _IsOverRouteLine(clickPoint);
      this._mouseDownWaypoint = null;
      this._mouseDownMapLocation = Coordinate.Null;
      if (Route.Count < 2)
        return;
      try
      {
        Distance dist = Distance.FromNauticalMiles((clickPoint.X - s_Renderer.LeftMarginPixels) /
          (double)(s_RendererSize.Width - 2 * s_Renderer.LeftMarginPixels)
           * s_Renderer.GraphWidthDistance.InNauticalMiles);
        _mouseDownDistFromStart = dist;
        Waypoint endWP;
        Waypoint wp1 = Route.FirstWaypoint.NextWaypoint;
        // The search starts at the second waypoint, so the first leg's distance is subtracted
        // first.
        dist -= wp1.DistanceFromPreviousWaypoint;
        _mouseDownMapLocation = CurrentState.FlightPlan.FindMapLocationAtDistanceFromStart(dist, wp1, out endWP);
        if (endWP != null)
        { // Found waypoint near clickPoint
          // 25 px expressed in feet. For example, 120 nm over 800 px gives about 22800 ft.
          int maxMouseDropFeet = 25 * s_Renderer.GraphWidthDistance.Feet / s_RendererSize.Width; // 25px
          if (_isMouseDownOverRoute)
          {
            Distance distAway = _mouseDownMapLocation.FindDistance(endWP.Location);
            // Pseudo waypoints are walked back to a real one, and the skipped leg lengths are
            // added to the distance.
            while (endWP.IsPseudoWaypoint && endWP.PreviousWaypoint != null)
            { // "Unwind" a procedural pseudo waypoint back to a proper one
              distAway.Feet = distAway.Feet + endWP.DistanceFromPreviousWaypoint.Feet;
              endWP = endWP.PreviousWaypoint;
            }
            if (distAway.Feet < maxMouseDropFeet)
            {
              this._mouseDownWaypoint = endWP;
            }
            else
            {
              var nextEndWP = endWP.NextRealWaypoint;
              if (nextEndWP != null)
              {
                Distance nextDistAway = _mouseDownMapLocation.FindDistance(nextEndWP.Location);
                if (nextDistAway.Feet < maxMouseDropFeet)
                  _mouseDownWaypoint = nextEndWP;
              }
            }
            if (_mouseDownWaypoint != null)
            {
              while (this._mouseDownWaypoint.IsNonProceduralPseudoWaypoint && this._mouseDownWaypoint.PreviousWaypoint != null)
                this._mouseDownWaypoint = this._mouseDownWaypoint.PreviousWaypoint;
              _mouseDownMapLocation = _mouseDownWaypoint.Location;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error("VFP._FindMapLocation() - failed: {0}, {1}", clickPoint, ex);
      }
    }


    #endregion Main_Display_Click_Handler Methods

    #region Route and Rendering-related methods
    public override void OnAnyFormClosed(iForm form)
    {
      base.OnAnyFormClosed(form);
    }
    /// <summary>
    /// The renderer's callback. Setting the time to zero makes the next timer tick redraw.
    /// </summary>
    protected void EnsureDrawFormSoon(string reason)
    {
      this._forcedRefreshTime = Time.Zero;
    }
    protected void EnsureDrawForm(string reason)
    {
      this.EnsureDrawForm(reason, 3);
    }
    /// <summary>
    /// Tries the draw up to three times in total, 70 ms apart, invalidating the form on success and
    /// logging once all attempts fail.
    /// </summary>
    protected void EnsureDrawForm(string reason, int triesLeft)
    {
      if(_DrawForm(reason))
      {
        Invalidate();
      }
      else
      {
        if (--triesLeft > 0)
          Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () => this.EnsureDrawForm(reason, triesLeft));
        else
          Log.WarnLimited("VPF - failed EnsureDrawForm: {0}", reason);
      }
    }

    /// <summary>
    /// Turns any drawing exception into false, so that EnsureDrawForm retries.
    /// </summary>
    bool _DrawForm(string reason)
    {
      try
      {
        return this.__DrawForm();
      }
      catch (Exception ex)
      {
        Log.Warn("VertPlanForm.DrawForm() - failed: {0}", ex);
        return false;
      }
    }

    /// <summary>
    /// Renders the profile in layers: sky, opaque clouds, terrain and route data, translucent
    /// clouds, the route line and waypoints, winds, further weather and then labels. Translucent
    /// clouds are therefore under the route line. Then adds the drag overlay and the stats text.
    /// Returns false when there is no route or the renderer cannot draw yet.
    /// </summary>
    bool __DrawForm()
    {
      if ((RouteLayer.Instance == null) || (Route == null) || (Route.Count == 0))
        return false;
      if (!s_Renderer.CanRenderNow)
        return false;

      this._EnsureDefaultAltitude();

      // Moves a negative selection to the first waypoint before CurrentWaypoint is resolved.
      if (_waypointIndex < 0)
        _waypointIndex = 0;

      if (CurrentWaypoint == null)
        CurrentWaypoint = Route.FirstWaypoint;

      Waypoint wp = CurrentWaypoint;
      if (wp == null)
        return false;
      Altitude currentAltitude = wp.TargetAltitude;
      bool isSimpleMode = Route.IsSimpleAltitudeMode();

      Altitude minGroundElev, maxGroundElev;
      Route.FindGroundElevationExtents(out minGroundElev, out maxGroundElev);
      Altitude standardMaxBoundaryAlt = maxGroundElev + Altitude.FromFeet(RoundingPrecisionFeet);
      Altitude wpAltOrExpected = Altitude.Null;
      if (wp._TargetAltitudeSet.IsValid)
        wpAltOrExpected = wp._TargetAltitudeSet;
      else
      {
        if (!wp.IsTakeOffLocation)
          wpAltOrExpected = wp.ExpectedAltitude;
        else
          wpAltOrExpected = wp.TargetAltitude;
      }
      lorriRo.Elevations.VerticalProfileRenderer.WeatherRenderer wx = s_Renderer.WeatherR;
      wx.Route = Route;
      s_Renderer.RenderSky();
      wx.RenderClouds(opaque: true);
      Action drawRoute;
      // Renders terrain now but returns the route drawing as a delegate, so that translucent
      // clouds can be drawn between the terrain and the route.
      _DrawRoute(_isIncrementButtonHeld, out drawRoute);
      wx.RenderClouds(opaque: false);
      drawRoute.Invoke();
      wx.RenderWinds();
      wx.DrawFR();
      s_Renderer.RenderLabels();

      this.MainDisplayBox.Image.IsDirty = true;

      this._DrawAltitudeDrag();

      #region Draw Flight Stats
      try
      {
        this.TxtFlightTime.Text = Route.LastWaypoint.TimeOffsetFromStart.HrsMinDisplayString2() ?? "";

        float fuelBurned = Route.LastWaypoint.FuelBurnedSinceStart;
        // For example, 12.34 gives "12.3", 0.4 gives ".4" (the # format has no leading zero), and
        // 150.2 gives "150".
        var fuelDeltaString = (fuelBurned < 99.5f) ? fuelBurned.ToString("#.0") : fuelBurned.ToString("#");
        string fuelUnitAbbrev = CurrentState.Settings.FuelUnitAbbrev;
        this.TxtFuelBurned.Text = fuelDeltaString + " " + fuelUnitAbbrev;

        this._UpdateTakeOffTime();
      }
      catch (Exception ex)
      {
        Log.Warn("VertFlightPlanForm.DrawStats-Failed: {0}", ex);
      }
      #endregion Draw Flight Stats
      DrawnPanel.Draw("DrawForm");
      return true;
    }


    /// <summary>
    /// True while the time slider is held, or shortly after it was released.
    /// </summary>
    bool _IsSliderMouseDown
    {
      get { return SliderTime.IsMouseDown || (Time.ApplicationTime < _lastSliderMouseDownTime); }
    }
    /// <summary>
    /// Updates the takeoff box. It has a highlighted background while the slider is held. It shows
    /// "[off]" for the sentinel, time plus date while held, and "Depart:" plus date otherwise.
    /// During the hold window it reschedules itself every 700 ms until the window ends, then clears
    /// the window.
    /// </summary>
    void _UpdateTakeOffTime()
    {
      if (this.SliderTime == null)
        return;

      if (_IsSliderMouseDown)
        this.TxtTakeOffTime.BackgroundBrush = (CurrentState.IsNightMode)
          ? iBrushes.Gray_Darker : iBrushes.Yellow_Pale;
      else
        this.TxtTakeOffTime.BackgroundBrush = iTextBox.DefaultBackgroundBrush;

      if (this.TxtTakeOffTime != null)
      {
        int minutesAhead = Winds.Database.Instance.Times.QueryMinutesAhead;
        if (minutesAhead >= 999000000)
        {
          TxtTakeOffTime.Text = "[off]";
          TxtTakeOffTime.TextColor = CurrentState.IsNightMode ? iColors.Gray : iColors.Gray;
        }
        else
        {
          TxtTakeOffTime.TextColor = iControl.DefaultTextColor;
          if (_IsSliderMouseDown)
            TxtTakeOffTime.Text = Winds.Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minutesAhead, false)
              + "\n" + Winds.Database.Instance.GetLocalDateOnlyTextFromMinutesAhead(minutesAhead);
          else
            TxtTakeOffTime.Text = "Depart:" + "\n" + Winds.Database.Instance.GetLocalDateOnlyTextFromMinutesAhead(minutesAhead);
        }
      }

      if (_lastSliderMouseDownTime.Milliseconds != 0)
      {
        if (_IsSliderMouseDown)
        {
          Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), _RefreshTakeoffTime);
        }
        else
        {
          this._lastSliderMouseDownTime.Milliseconds = 0;
        }
      }
    }

    #region Render_And_Draw_Helpers

    /// <summary>
    /// Scans all route sub-segments for the altitude extents and aligns duplicate waypoints, then
    /// renders the terrain base. The returned delegate draws the route in two passes (outlines
    /// first, so no outline covers a main line), then the waypoints, and then the name labels in
    /// descending priority.
    /// </summary>
    void _DrawRoute(bool isQuick, out Action drawRoute)
    {
      int t0 = Environment.TickCount;
      Graphics mainGpx = s_RendererG;
      var routeSegment = new List<Waypoint.RouteSegment>(Route.GetSegments());
      _maxRouteAltitude = int.MinValue;
      _minRouteAltitude = int.MaxValue;
      Waypoint prev = null;
      Waypoint.RouteSubSegment prevSub = new Waypoint.RouteSubSegment();
      foreach (Waypoint wp in Route)
      {
        if (wp.RouteSubSegments != null)
        {
          for (int i = 0; i < wp.RouteSubSegments.Length; i++)
          {
            Waypoint.RouteSubSegment sub = wp.RouteSubSegments[i];
            // Where a waypoint's first sub-segment differs in altitude from the previous
            // waypoint's last one, the previous one is overwritten. The struct copy must be
            // written back into the array, or the change would be lost.
            var hasMidpointDupCoord = i == 0 && prev != null && sub.RouteAltitude != prevSub.RouteAltitude;
            if (hasMidpointDupCoord)
            { // Remediate Target Altitudes automatically for duplicate waypoints
              prevSub.RouteAltitude = sub.RouteAltitude;
              prev.RouteSubSegments[prev.RouteSubSegments.Length - 1] = prevSub;
            }
            prevSub = sub;
            int altitudeRouteFt = sub.RouteAltitude.Feet;
            if (altitudeRouteFt > _maxRouteAltitude)
              _maxRouteAltitude = altitudeRouteFt;
            if (altitudeRouteFt < _minRouteAltitude)
              _minRouteAltitude = altitudeRouteFt;
          }
          // Only waypoints with sub-segments become prev, so waypoints without them are bridged.
          prev = wp;
        }
      }
      _inverseAltSpan = 1.0 / (_maxRouteAltitude - _minRouteAltitude);
      var dist = this.FlightPlan.Route.TotalDistance;
      _inverseRouteLength = 1.0 / dist.Feet;
      s_Renderer.Render(false, isQuick, false);
      // Cleared after each render, so the scale is only kept when a caller sets the flag again.
      s_Renderer_KeepLastMinMaxElevations = false;
      drawRoute = () => {
        // The plan's altitude line, sub-segment by sub-segment (outlines first), coloured by terrain alert.
        for (int pass = 0; pass < 2; pass++)
          foreach (Waypoint w in Route)
            for (int i = 1; w.RouteSubSegments != null && i < w.RouteSubSegments.Length; i++)
            {
              Waypoint.RouteSubSegment a = w.RouteSubSegments[i - 1], b = w.RouteSubSegments[i];
              PenPair pens = s_RoutePens[(int)b.AlertType];
              mainGpx.DrawLine(pass == 0 ? pens.Outline : pens.Main,
                s_RendererFindX(w.DistanceFromStart + a.DistanceFromPreviousWaypoint), s_RendererFindY(a.RouteAltitude),
                s_RendererFindX(w.DistanceFromStart + b.DistanceFromPreviousWaypoint), s_RendererFindY(b.RouteAltitude));
            }
        _wpTextRequests.Clear();
        _wpDrawSpacesX.Clear();
        _minWpTimeX = -100;
        int xThreshold = 0;
        foreach (Waypoint w in Route)
          _DrawWaypoint(w, w.DistanceFromStart, _IsSimpleMode, mainGpx, ref xThreshold);
        // Higher priority first, so takeoff airports (5) claim label space before custom points,
        // other airports, navaids and the rest.
        _wpTextRequests.Sort((r1, r2) => r2.Priority.CompareTo(r1.Priority));
        foreach (DrawWaypointTextRequest req in _wpTextRequests)
          _DrawWaypointLabel(req);
      };
      int t1 = Environment.TickCount;
      int dt = t1 - t0;
      DebugTimer.SetEventResult("Modal Form", dt);
    }
    #endregion Render_And_Draw_Helpers
    #region Render_And_Draw_Elements

    /// <summary>
    /// Fills and outlines a right-pointing triangle 22 px long and 20 px tall, with its nose 1 px
    /// right of the given point.
    /// </summary>
    private void _RenderPlane(int xPlane, int yPlane)
    {

      // Create Plane Polygon
      int height = 10;
      int planeLength = 22;
      _planePolygon[0] = new SKPoint(xPlane + 1, yPlane);
      _planePolygon[1] = new SKPoint(xPlane - planeLength, yPlane - height);
      _planePolygon[2] = new SKPoint(xPlane - planeLength, yPlane + height);

      using (SKPath path = new SKPath())
      {
        path.AddPoly(_planePolygon, close: true);
        s_RendererG.SKFillPolygon(_planeFill, path);
        s_RendererG.SKDrawPolygon(iPens.Black_Width2, path);
      }
    }
    /// <summary>
    /// Draws one waypoint marker at its expected altitude. Procedural runways get none, some pseudo
    /// points get an 8 px dot, fixes get a triangle, and all others get an outlined circle that is
    /// green for landings and blue when prominent. Prominent means the waypoint sets an altitude
    /// different from the previous set one. Landings and the first and last waypoints get a local
    /// arrival time label, and named waypoints queue a name label.
    /// </summary>
    private void _DrawWaypoint(Waypoint waypoint, Distance distanceFromStart, bool isSimpleMode, Graphics gpx, ref int xThreshold)
    {
      int xAdjusted = s_RendererFindX(distanceFromStart);
      Point loc = new Point(xAdjusted, s_RendererFindY(waypoint.ExpectedAltitude));
      bool isProminent = waypoint._TargetAltitudeSet.IsValid;
      if (isProminent)
      {
        Waypoint prev = waypoint.PreviousRealWaypoint;
        while (prev != null && prev._TargetAltitudeSet.IsNull)
          prev = prev.PreviousRealWaypoint;
        if (prev != null  && prev._TargetAltitudeSet == waypoint._TargetAltitudeSet)
          isProminent = false; // Same altitude as the previously set one
      }
      if (!waypoint.IsProceduralRunway)
      {
        if (waypoint.IsPseudoWaypoint)
        {
          if (waypoint.IsTakeOffEndPoint || waypoint.IsProceduralInterimPoint)
            this._FillEllipse(iBrushes.Black, loc, 8, gpx);
        }
        else
        {
          var radiusExtra = 0;
          iBrush brush;
          if (waypoint.IsAirportLanding)
          {
            radiusExtra = 8;
            brush = (CurrentState.IsNightMode) ? iBrushes.Green : iBrushes.Green_PlaneIcon;
          }
          else
          {
            radiusExtra = 8;
            brush = (CurrentState.IsNightMode) ? iBrushes.Gray_Light : iBrushes.White;
            if (isProminent)
              brush = iBrushes.Blue;
          }
          if (isProminent)
          {
            radiusExtra += 2;
          }
          if (waypoint.Type == Waypoint.WaypointType.Fix)
          {
            int pad = 6;
            loc.Y = loc.Y - 1;
            var diamond = new Point[3];
            diamond[0] = new Point(loc.X, loc.Y - pad);
            diamond[1] = new Point(loc.X + pad, loc.Y + pad);
            diamond[2] = new Point(loc.X - pad, loc.Y + pad);
            s_RendererG.FillPolygon(iBrushes.Gray_Lighter2, diamond);
            s_RendererG.DrawPolygon(iPens.Black_Width2, diamond);
          }
          else
          {
            this._DrawEllipse(iPens.Black_Width2, loc, radiusExtra + 2, gpx);
            this._FillEllipse(brush, loc, radiusExtra, gpx);
          }
        }
      }
      if (waypoint.IsLanding || waypoint.IsLastWaypoint || waypoint.IsFirstWaypoint)
      {
        DateTime departureUTCTime = Route.StartTimeUTC; // Does NOT include timeSinceStartSec
        // Arrival is departure plus the waypoint's offset, shown in local time as HH:mm.
        DateTime arrivalUTCTime = departureUTCTime.AddMinutes(waypoint.TimeOffsetFromStart.ToMinutes());
        DateTime arrivalLocalTime = arrivalUTCTime.ToLocalTime();
        string timeOffsetDesignation = arrivalLocalTime.ToString("HH:mm");
        this._DrawWaypointTime(waypoint, "[" + timeOffsetDesignation + "]", loc.X);
      }
      if (waypoint.Type != Waypoint.WaypointType.Geo
        || waypoint.ProcedureElement != null)
      {
        if (!waypoint.IsPseudoWaypoint)
        {
          string decString = waypoint.ObjectShortName;
          int txti = decString.IndexOf(' ');
          // When the first space is at index 2 or later, the name is cut at that space.
          if (txti >= 2)
            decString = decString.Substring(0, txti); // Remove the trailing 'INT RWY 14'
          Size wpSize = (waypoint.IsTakeOffLocation) ? iFonts.Tahoma12Bold.MeasureText(decString, 9999) : iFonts.Tahoma10Bold.MeasureText(decString, 9999);
          int widthFix = wpSize.Width;
          // Names 60 px or wider are queued only for takeoff locations.
          if (widthFix < 60 || waypoint.IsTakeOffLocation)
          {
            byte priority;
            Waypoint.WaypointType type = waypoint.TypeInfo.Type;
            if (waypoint.HasAssociatedAirport)
              priority = (waypoint.IsTakeOffLocation) ? (byte)5 : (byte)3; // These are the airports
            else if (type == Waypoint.WaypointType.Custom)
              priority = 4;
            else if (type == Waypoint.WaypointType.Navaid)
              priority = 2;
            else
              priority = 1;
            DrawWaypointTextRequest wptr = new DrawWaypointTextRequest
            {
              WaypointIndex = (short)waypoint.Index,
              Priority = priority,
              Width = (byte)widthFix,
              RouteX = (short)loc.X,
              RouteY = (short)loc.Y,
            };
            this._wpTextRequests.Add(wptr);
          }
        }
      }
    }
    /// <summary>
    /// Draws a waypoint time along the bottom of the profile, unless it would overlap text already drawn.
    /// </summary>
    bool _DrawWaypointTime(Waypoint wp, string txt, int x)
    {
      iFont fi = iFonts.Tahoma12Bold;
      Size tSize = fi.MeasureText(txt, 9999);
      int tW = tSize.Width;
      int x3 = x - (tW >> 1);
      int x4 = x3 + tW;
      if (x3 < _minWpTimeX && wp != wp.Route.LastWaypoint)
        return false;
      DrawSpaceX openSpc = new DrawSpaceX { X1 = 9999, X2 = 9999 };
      int sixIns = 0;
      // Scans from the right for the first interval that ends left of x3. openSpc is the interval
      // just right of it, and the new label must end before openSpc starts.
      for (sixIns = _wpDrawSpacesX.Count - 1; sixIns >= 0; sixIns--)
      {
        DrawSpaceX prvSpc = _wpDrawSpacesX[sixIns];
        if (x3 > prvSpc.X2)
        {
          if (x4 < openSpc.X1)
            break;
          else
            return false;
        }
        openSpc = prvSpc;
      }
      if (x4 >= openSpc.X1)
        return false;
      sixIns++; // The new position in the list (append or insert)
      DrawSpaceX mySpc = new DrawSpaceX { X1 = x3, X2 = x4 };
      _wpDrawSpacesX.Insert(sixIns, mySpc);
      // Time -> [#:#]
      const int hackReducePosition1 = 20;
      int y2 = s_Renderer.Size.Height - hackReducePosition1;
      Point drawPos = new Point(x3, y2);
      int wdMax2 = MainDisplayBox.Width - tW - 2;
      // The position is clamped after the interval is registered, so the reserved span is the
      // unclamped one.
      x3 = MathUtil.Clamp(x3, 5, wdMax2);
      int yH = Math.Min(s_RendererSize.Height - tSize.Height, drawPos.Y + 5);

      iColor clrText = iColors.Orange_Lightest;
      {
        iFont.Drawing.DrawTextOutlined(txt, fi, s_Renderer_Image, clrText, iColors.Black, x3, yH,
          outlineWidth: 1);

      }
      _minWpTimeX = x3 + tW + 5;
      return true;
    }

    /// <summary>
    /// Places a queued name label using the same interval search as _DrawWaypointTime. For
    /// waypoints that are not takeoff locations, a two-tone vertical line is drawn from the route
    /// point down to the ground elevation and the name is placed just below the ground, capped at
    /// the bottom edge.
    /// </summary>
    private bool _DrawWaypointLabel(DrawWaypointTextRequest req)
    {
      int wpWidth = req.Width;
      int xRoute = req.RouteX;
      int x3 = xRoute - (wpWidth >> 1);
      int x4 = x3 + wpWidth;

      DrawSpaceX openSpc = new DrawSpaceX { X1 = 9999, X2 = 9999 };
      int sixIns;
      for (sixIns = _wpDrawSpacesX.Count - 1; sixIns >= 0; sixIns--)
      {
        DrawSpaceX prvSpc = _wpDrawSpacesX[sixIns];
        if (x3 > prvSpc.X2)
        {
          if (x4 < openSpc.X1)
            break;
          else
            return false;
        }
        openSpc = prvSpc;
      }
      if (x4 >= openSpc.X1)
        return false;
      sixIns++; // The new position in the list (append or insert)

      DrawSpaceX mySpc = new DrawSpaceX { X1 = x3, X2 = x4 };
      _wpDrawSpacesX.Insert(sixIns, mySpc);

      // WaypointIndex stores the waypoint's Index, which is one more than its route position.
      var wp = Route[req.WaypointIndex - 1];

      // major Waypoint -> [ORDS]
      int y2 = req.RouteY;
      Point drawPos = new Point(x3, y2);
      if (!wp.IsTakeOffLocation)
      {
        drawPos.Y = s_RendererFindY(wp.GroundElevation);
        s_RendererG.DrawLine(iPens.DarkGray, xRoute, y2 + 6, xRoute, drawPos.Y + 2);
        s_RendererG.DrawLine(iPens.Gray_Light, xRoute +1, y2 + 6, xRoute +1, drawPos.Y + 2);
      }
      int wdMax2 = MainDisplayBox.Width - wpWidth - 2;
      x3 = MathUtil.Clamp(x3, 5, wdMax2);
      string decString = wp.ObjectShortName;
      int txti = decString.IndexOf(' ');
      if (txti >= 2)
        decString = decString.Substring(0, txti); // Remove the trailing 'INT RWY 14'

      iFont fi = wp.IsTakeOffLocation ? iFonts.Tahoma12Bold : iFonts.Tahoma10Bold;
      Size wpSize = fi.MeasureText(decString, 9999);
      int yH = Math.Min(s_RendererSize.Height - wpSize.Height, drawPos.Y + 5);
      
      var decClr = (wp.IsTakeOffLocation) ? iColors.White : iColors.Gray_Lighter3;
      iFont.Drawing.DrawTextOutlined(decString, fi, s_Renderer_Image, decClr, iColors.Black, x3, yH, outlineWidth: 1);
      return true;
    }
    private void _DrawEllipse(iPen pen, Point pos, int diameter, Graphics gpx)
    {
      // Half the diameter, rounded up. For example, 10 gives 5 and 9 gives 5, so the ellipse is
      // centred on pos.
      int rDiv2 = (diameter + 1) >> 1;
      gpx.DrawEllipse(pen, pos.X - rDiv2, pos.Y - rDiv2, diameter, diameter);
    }
    private void _FillEllipse(iBrush brush, Point pos, int diameter, Graphics gpx)
    {
      int rDiv2 = (diameter + 1) >> 1;
      gpx.FillEllipse(brush, pos.X - rDiv2, pos.Y - rDiv2, diameter, diameter);
    }
    #endregion Render_And_Draw_Elements
    #endregion Route and Rendering-related methods

    #region Render_Data_Objects
    /// <summary>
    /// A compact label request. RouteX and RouteY are the route point in pixels, and Width is the
    /// measured text width.
    /// </summary>
    private struct DrawWaypointTextRequest
    {
      public short WaypointIndex;
      public byte Priority;
      public byte Width;
      public short RouteX;
      public short RouteY;
      public override string ToString()
      {
        return "DWP[" + WaypointIndex + ", " + Priority + ", " + Width + ", " + "(" + RouteX + ", " + RouteY + ")]";
      }
    }

    /// <summary>
    /// An occupied horizontal pixel span, from X1 to X2, along the bottom of the profile.
    /// </summary>
    private struct DrawSpaceX
    {
      public int X1;
      public int X2;
      public override string ToString()
      {
        return "SpaceX[" + X1 + " => " + X2 + "]";
      }
    }
    #endregion Render_Data_Objects

    /// <summary>
    /// The main and outline pens for one alert level.
    /// </summary>
    private class PenPair
    {
      public iPen Main;
      public iPen Outline;

      public PenPair(iPen main, iPen outline)
      {
        Main = main;
        Outline = outline;
      }
    }
  }
}
