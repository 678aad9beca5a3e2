/*
 * Shows a movable, tabbed quick-view form for a map point, with one current form held in the
 * static Instance. ShowForm closes any open form and builds a new one; its constructor sorts the
 * focus item into marker, waypoint, custom location, traffic, airport or METAR, then calls
 * OnConstruct. OnConstruct adds the tabs and runs _InitializeMapData, which searches the area
 * around the coordinate, stores the nearest hits in a QueryResultSet and picks a default tab from
 * a ranked series of pixel-distance tests. Each tab lazily creates a PanelContent subclass that
 * builds rows and buttons from the form's results, and a one-second timer refreshes the active
 * panel. A static FinalDraw handler draws map highlights for the selected tab. Static fields carry
 * the last tab, form positions and a pending runway view from one form to the next, with short
 * expiry times.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SkiaSharp;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using NotamShape = lorriRo.Adsb.NOTAM.NotamShape;
using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Elevations;
using static lorriRo.FBO;
using lorriRo.Licensing;
using lorriRo.MapLayers;
using lorriRo.SKExtensions;
using static lorriRo.MET;
using AviationMap = lorriRo.AviationMap;
using iPen = lorriRo.iPen;
using iBrush = lorriRo.iBrush;
using iFonts = lorriRo.iFonts;
using iFont = lorriRo.iFont;
using iColors = lorriRo.iColors;
using iColor = lorriRo.iColor;
using iPens = lorriRo.iPens;
using iBrushes = lorriRo.iBrushes;
using static lorriRo.Charts;
using TabOption = lorriRo.Controls.iTabbedPanel.TabOption;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;

namespace lorriRo.Forms
{
    partial class ContextOptionsForm : iForm
    {
        /// <summary>
        /// The current form. ShowForm sets it, and _Custom_OnClosing clears it only when the
        /// closing form is this one. The timer, the FinalDraw handler and the panels all read it,
        /// and a form that finds it no longer matches closes itself on its next tick.
        /// </summary>
        public static ContextOptionsForm Instance;
        /// <summary>
        /// One-shot request: _OnClosed resets it and then opens the vertical flight plan form.
        /// </summary>
        public static bool ShowVerticalFlightPlanFormOnClose = false;
        /// <summary>
        /// One-shot request: _OnClosing turns airplane tracking back on and resets it.
        /// </summary>
        public static bool SetTrackingModeOnClose = false;
        /// <summary>
        /// Callback raised after a tab change, after the form is shown and after it closes. Any
        /// exception it throws is swallowed at each of those call sites.
        /// </summary>
        public static Action OnTabToggled = null;
        /// <summary>
        /// Airport set by the runway button just before the form is reopened. The next OnConstruct
        /// swaps the tabs for a RunwayInfoPanel, and its finally block resets this to Null whether
        /// or not that succeeded. While it is set, the tab panel is not made a drag handle.
        /// </summary>
        private static Airport.Header s_ShowRunwaysNextTime;

        /// <summary>
        /// End of a 400 ms window, restarted on every show and hide, during which HideForm refuses
        /// to close the form.
        /// </summary>
        static private Time s_EarliestTimeToHideForm;
        /// <summary>
        /// Text of the tab to restore on the next form. _Custom_OnClosing writes it, ShowForm
        /// discards it once s_PersistExpiration has passed, and _DetermineIfShouldPersist accepts
        /// it only if that tab still has nearby content.
        /// </summary>
        static private string s_PersistTabSelection;
        static private Time s_PersistExpiration;
        public bool IsMapClick;
        public object FocusItem;
        /// <summary>
        /// Query point. _InitializeMapData can move it onto a custom location, a nearby flight plan
        /// waypoint or a fix, and the Nav panel can move it onto a clicked navaid or fix.
        /// </summary>
        private Coordinate _coordinate;
        public Marker Marker;
        public CustomLocation CustomWaypoint;
        private Waypoint _waypoint;
        public TrafficReport SelectedTraffic;
        /// <summary>
        /// Static, so it is shared by every form; NavPanel and ShowFlightPlanningOptions read it
        /// from here.
        /// </summary>
        public static bool IsOnRouteLine;
        public bool IsWeatherSelected;
        public bool PreferAirspaceSelection;
        public CustomLocation CustomLocation;


        /// <summary>
        /// The search results below are filled by _InitializeMapData and read by the tab panels and
        /// the highlight drawing. The DoesTabHaveContent assignments in OnConstruct need
        /// TrafficFound, WeatherFound, AirportsFound and AirspacesFound to be non-null by then.
        /// </summary>
        protected List<TrafficReport> TrafficFound;
        protected Weather.SearchResults WeatherFound;
        /// <summary>
        /// Starts as the Null stub, not null, so the IsValid and IsNull checks work before any
        /// weather search has run.
        /// </summary>
        protected Weather.Metar.Stub SelectedMetar = Weather.Metar.Stub.Null;
        protected Weather.Taf.Stub SelectedTAF = Weather.Taf.Stub.Null;
        protected Weather.Taf SelectedTAFParsed;
        protected NavDB.NavaidInfo ClosestNavaid;
        protected NavDB.FixInfo ClosestFix;
        /// <summary>
        /// Index into AirportsFound, changed by the airport panel's nearby selection;
        /// SelectedAirport guards against it running past the end.
        /// </summary>
        protected int SelectedAirportIndex;
        protected List<Airport.Header> AirportsFound;
        protected bool IsAirportFuelPriceSelected;
        protected bool IsRealViewImageAvailable;
        protected int SelectedAirspaceIndex;
        /// <summary>
        /// Each inner list is one group of airspace results shown as one page in the airspace
        /// panel. The first entry of a group drives its header and its map highlight.
        /// </summary>
        protected List<List<MetaDataResult>> AirspacesFound;
        protected bool CanAnimateNexrad;
        protected bool CanStopNexradAnimation;
        protected bool CanAnimateRadar;
        protected bool CanStopRadarAnimation;
        protected List<Obstruction> Obstructions;

        static Time s_WeatherSelectionExpiration;
        /// <summary>
        /// Default form size. The runway view replaces it with the size from
        /// RunwayInfoPanel.GetAreas.
        /// </summary>
        static readonly Size FormSize = new Size(320, 285);
        /// <summary>
        /// Remembered form positions for the two placements. _IsCurrentFocalPointHi picks one: the
        /// Hi placement is used when the point lies in the right half, or the lower half in
        /// portrait, so the form sits away from the point.
        /// </summary>
        static Point s_LastLocationLo = GetInitialialLocation_Lo();
        static Point s_LastLocationHi = GetInitialialLocation_Hi();

        public static iPen ForecolorPen = new iPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
        public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);
        /// <summary>
        /// Panel of the selected tab. Only _panel_TabSelectionChanged assigns it; the timer
        /// refreshes it and _OnClosed reads it.
        /// </summary>
        private ContextOptionsForm.PanelContent _activePanel;
        protected lorriRo.Controls.iTabbedPanel _panel;
        private TabOption _tabAirport;
        private TabOption _tabWX;
        private TabOption _tabAirspace;
        private TabOption _tabNav;
        private TabOption _tabTraffic;
        private RunwayInfoPanel _runwaysPanel;
        /// <summary>
        /// Counts _OnClosed calls. The first two are logged as info, later ones as rate-limited
        /// warnings.
        /// </summary>
        private int _closeCount;

        protected lorriRo.Controls.iPictureBox BtnClose;
        private Point _initialLocation;
        private static AlphaBitmap _closeImg;
        private static AlphaBitmap _closeDownImg;
        /// <summary>
        /// One cached panel per tab, created on first selection by _GetOrCreatePanel and reused
        /// when the user switches back to that tab.
        /// </summary>
        private PanelContent _pAirport;
        private PanelContent _pAirportSelect;
        private PanelContent _pWx;
        private PanelContent _pAirspace;
        private PanelContent _pNav;
        private PanelContent _pTraffic;
        /// <summary>
        /// Set in _OnShowing. The airport panel only asks for a redraw after this, since before it
        /// the form is still being built.
        /// </summary>
        protected bool _wasOnShowingCalled;
        /// <summary>
        /// First tab accepted by _SetDefaultTab. Later calls cannot replace it, so the order of
        /// those calls in _InitializeMapData is the order of priority.
        /// </summary>
        private TabOption _defaultTab;
        /// <summary>
        /// Nearest result and its pixel distance for each kind of map object, used to rank the
        /// default tab and by the Nav panel's navaid-or-fix choice.
        /// </summary>
        public QueryResultSet Query;
        /// <summary>
        /// Set when the SUA layer returned shapes at the point. The third tab is then labelled
        /// "Met" instead of "Aspc", and the airspace panel adds an icon box.
        /// </summary>
        private bool _areMetsFound;

        /// <summary>
        /// Pens and highlighter are shared by every form, because the static FinalDraw handler
        /// draws through them.
        /// </summary>
        private static iPen _pen = ObjectHightLighter.Pen;
        private static iPen _penOutline = ObjectHightLighter.PenOutline;
        private static ObjectHightLighter HL = new ObjectHightLighter(false);
        private SKPoint[] _points;
        private int _pointCount;
        /// <summary>
        /// Reused by _HighlightAirspace when it draws outlines.
        /// </summary>
        private SKPath _path;

        /// <summary>
        /// Runs once per process, so one FinalDraw subscription serves every form. The handler
        /// returns at once when no form is current.
        /// </summary>
        static ContextOptionsForm()
        {
            CurrentState.AviationMap.ImageManager.FinalDraw += ImageManager_FinalDraw;
        }

        /// <summary>
        /// Loads five tabs times three states, 15 images in all, with names such as
        /// "AptTab-active.png" under the ContextForm image folder.
        /// </summary>
        public static void PreloadImages()
        {
            string[] tabs = { "Apt", "Wx", "Aspc", "Trfc", "Nav" };
            string[] states = { "", "-active", "-disabled" };

            string dir = Constants.ImagesDir + "ContextForm/";

            foreach (string tab in tabs)
                foreach (string state in states)
                    Bitmaps.LoadFromFile(dir + tab + "Tab" + state + ".png");
        }

        /// <summary>
        /// Opens a new form for a point. If HideForm declines because the guard window is still
        /// open, the request is dropped. Otherwise it forgets an expired persisted tab, restarts
        /// the guard, builds and shows the form, and hides the search results, which
        /// _Custom_OnClosing shows again later.
        /// </summary>
        public static void ShowForm(Coordinate coord, object focusItem, bool isOnRouteLine, bool isMapClick)
        {
            if (!HideForm())
                return;

            // A remembered tab lives 4 seconds after the previous form closed; after that the new
            // form picks its tab from the search alone.
            if (Time.ApplicationTime > s_PersistExpiration)
                s_PersistTabSelection = null;

            // A HideForm arriving within 400 ms of this point returns false, so the form that was
            // just opened stays up.
            s_EarliestTimeToHideForm = Time.ApplicationTime + Time.FromMilliseconds(400);

            Log.Info("ShowQV: {0}, {1}, {2}", isOnRouteLine, coord, focusItem);
            Instance = new ContextOptionsForm(null, coord, focusItem, isOnRouteLine, isMapClick);
            Instance.Show();

            UI.Instance.SetSearchResultsVisible(false);
        }

        /// <summary>
        /// Returns true when no form is open or a close has been started, and false inside the
        /// guard window. Off the UI thread the close is queued through UI.InvokeFromUI, so true
        /// does not mean the form is already gone.
        /// </summary>
        public static bool HideForm()
        {
            if (Instance != null)
            {
                if (Time.ApplicationTime < s_EarliestTimeToHideForm)
                    return false;

                // Hiding also restarts the window, so a show that follows at once goes through but
                // a second hide does not.
                s_EarliestTimeToHideForm = Time.ApplicationTime + Time.FromMilliseconds(400);

                if (CurrentState.IsUIThread)
                    Instance.Close();
                else
                {
                    UI.InvokeFromUI("CloseQV", Instance.Close);
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Runs the closing bookkeeping before the base close. _OnClosing calls it again, and that
        /// second call does nothing because Instance no longer points at this form.
        /// </summary>
        public void Close()
        {
            _Custom_OnClosing();

            base.Close();
        }

        /// <summary>
        /// Clears the selected traffic and the highlighted fix, tells the active panel it is
        /// hidden, and turns airplane tracking back on if that was requested.
        /// </summary>
        protected override void _OnClosing()
        {
            if (TrafficReport.SelectedReport != null)
            {
                TrafficReport.SelectedReport = null;
            }
            _activePanel?.OnHidden();

            NavDB.NavaidLayer.HighlightedFix = null;

            if (SetTrackingModeOnClose)
            {
                AviationMap.Instance.TrackingAirplane = true;
                SetTrackingModeOnClose = false;
            }
            _Custom_OnClosing();
            base._OnClosing();
        }

        /// <summary>
        /// Only acts for the current form. It clears Instance, records the tab to restore and gives
        /// that record 4 seconds, and shows the search results again. Example: with Nav as the
        /// default and Wx selected, "Wx" is stored. If the user stayed on the default tab, a stored
        /// text that differs from it is dropped and a matching one is kept. Exceptions are logged
        /// rather than thrown so the close still goes on.
        /// </summary>
        private void _Custom_OnClosing()
        {
            try
            {
                if (Instance == this)
                {
                    Instance = null;

                    if (_panel.SelectedTab != _defaultTab)
                        s_PersistTabSelection = _panel.SelectedTab.Text;
                    else if (s_PersistTabSelection != _panel.SelectedTab.Text)
                        s_PersistTabSelection = null;
                    s_PersistExpiration = Time.ApplicationTime + Time.FromSeconds(4);

                    UI.Instance.SetSearchResultsVisible(true);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ContextOptions.OnClosing() - failed: {0}", ex);
            }
        }

        public Coordinate Coordinate
        {
            get
            {
                return _coordinate;
            }
            set
            {
                _coordinate = value;
            }
        }

        /// <summary>
        /// Setting a waypoint while the plan approval form is open also sets the altitudes that
        /// form queries. The waypoint's expected altitude is used, or its target altitude when that
        /// is null. Terrain altitude is 1000 ft above the query altitude for a landing waypoint,
        /// otherwise MinAGL below it. Example: target 5500 ft, not landing, MinAGL 1000 ft gives
        /// terrain altitude 4500 ft.
        /// </summary>
        public Waypoint Waypoint
        {
            get
            {
                return _waypoint;
            }
            set
            {
                _waypoint = value;

                if (_waypoint != null && RealPlan.ApprovalForm.ActiveInstance != null)
                {
                    RealPlan.QueryAltitude = _waypoint.ExpectedAltitude;
                    if (RealPlan.QueryAltitude.IsNull)
                        RealPlan.QueryAltitude = _waypoint.GetTargetAltitude();

                    if (_waypoint.IsLanding)
                        RealPlan.TerrainAltitude = RealPlan.QueryAltitude + Altitude.FromFeet(1000);
                    else
                        RealPlan.TerrainAltitude = RealPlan.QueryAltitude - RealPlan.Settings.Current.MinAGL;

                    CurrentState.App.MessageControl.AddMessage(3, "Query Altitude: " + RealPlan.QueryAltitude);
                }
            }
        }

        /// <summary>
        /// Returns the Null header when the index is past the end, so an empty list gives Null.
        /// AirportsFound must already be assigned.
        /// </summary>
        public Airport.Header SelectedAirport
        {
            get
            {
                if (SelectedAirportIndex >= AirportsFound.Count)
                    return Airport.Header.Null;
                else
                    return AirportsFound[SelectedAirportIndex];
            }
        }

        /// <summary>
        /// Setting true opens a 2 s window and setting false closes it; reading is true only inside
        /// that window. _OnClosed sets it from the active tab, and the next form reads it to keep
        /// weather in the search and to accept a remembered Wx tab.
        /// </summary>
        public static bool WasWeatherSelectedLastTime
        {
            set
            {
                s_WeatherSelectionExpiration = value ? Time.ApplicationTime + Time.FromSeconds(2) : Time.Zero;
            }
            get
            {
                return Time.ApplicationTime < s_WeatherSelectionExpiration;
            }
        }

        /// <summary>
        /// Default spot for the Lo placement. In portrait the form is centred at the bottom: screen
        /// 480 wide gives x = (480 - 320) / 2 = 80. Compact layouts put it at the right edge 4 px
        /// above the top; other layouts at the top right.
        /// </summary>
        private static Point GetInitialialLocation_Lo()
        {
            if (Constants.IsPortraitMode)
                return new Point((Constants.Width - FormSize.Width) / 2, Constants.Height - FormSize.Height);
            
            if (Constants.IsCompactLayout)
                return new Point(Constants.Width - FormSize.Width, -4);
            
            return new Point(Constants.Width - FormSize.Width, 0);
        }

        /// <summary>
        /// The Hi placement defaults to the top-left corner.
        /// </summary>
        private static Point GetInitialialLocation_Hi()
        {
            return new Point(0, 0);
        }

        /// <summary>
        /// Stores the query and works out what the focus item means, then builds the form through
        /// OnConstruct.
        /// </summary>
        private ContextOptionsForm(IForm owner, Coordinate coord, object focusItem, bool isOnRouteLine, bool isMapClick)
            : base(owner, true)
        {
            Coordinate = coord;
            IsMapClick = isMapClick;
            FocusItem = focusItem;
            // Taken before focusItem is reassigned below. A generic searchable item later turns it
            // into "nav".
            string focusString = focusItem as string;

            // A fix picked from a search is used as the closest fix directly, with no distance
            // search.
            if (focusItem is NavDB.FixInfo.SearchResult)
                ClosestFix = (focusItem as NavDB.FixInfo.SearchResult).Fix;

            // Goes through the Waypoint setter, so the approval-form altitude update can run here.
            Waypoint = focusItem as Waypoint;

            // A waypoint tied to an airport is treated as that airport, which presets the airport
            // list and the Apt tab.
            if (Waypoint != null)
            {
                Airport.Header aptInfo = Waypoint.GetAssociatedAirport(false);
                if (aptInfo.IsValid)
                    focusItem = aptInfo;
            }
            else if (focusItem is NavDB.GeoSearchable)
            {
                // An airport search result is unwrapped to its header; any other searchable result
                // steers the form to the Nav tab.
                if (focusItem is Airport.SearchResult)
                    focusItem = ((Airport.SearchResult)focusItem).Airport;
                else
                    focusString = "nav";
            }

            //
            // Try to cast as any of our known types.
            Marker = focusItem as Marker;
            CustomWaypoint = focusItem as CustomLocation;
            SelectedTraffic = focusItem as TrafficReport;
            // When the focus is not traffic, the previous traffic selection is dropped.
            if (SelectedTraffic == null)
            {
                TrafficReport.LastSelectedReport = null;
            }

            TopDragOffscreenAmount = 0;

            // A valid preset airport becomes a one-entry list, and _InitializeMapData then skips
            // its own airport search.
            if (focusItem is Airport.Header && ((Airport.Header)focusItem).IsValid)
            {
                AirportsFound = new List<Airport.Header>(1);
                AirportsFound.Add((Airport.Header)focusItem);
            }


            IsOnRouteLine = isOnRouteLine;

            //
            // Check for pre-selection options.
            if (!string.IsNullOrEmpty(focusString))
            {
                if (focusString == "weather")
                {
                    IsWeatherSelected = true;
                }
                else if (focusString == "airspace")
                {
                    PreferAirspaceSelection = true;
                }
                else if (focusString == "nav")
                {
                    // Stored as the tab to restore; _DetermineIfShouldPersist accepts "Nav" with
                    // no range check.
                    s_PersistTabSelection = "Nav";
                }
            }
            else if (focusItem is Weather.Metar.Stub)
            {
                SelectedMetar = (Weather.Metar.Stub)focusItem;
            }

            // A marker's waypoint and route-line flag are used only when no waypoint came with the
            // focus item.
            if (Marker != null && Waypoint == null)
            {
                Waypoint = Marker.Waypoint;
                IsOnRouteLine = Marker.IsOnRouteLine;
            }

            OnConstruct();
        }

        /// <summary>
        /// Swaps the tabbed content for the runway view. It needs a valid METAR whose parsed winds
        /// exist, and an airport from the pending static or, failing that, from the METAR. The
        /// pending static is consumed either way. It returns false, leaving the tabs in place, when
        /// any of these is missing.
        /// </summary>
        protected bool _ShowRunwaysPanel()
        {
            if (this.SelectedMetar.IsNull)
                return false;
            Weather.Metar metar = lorriRo.Weather.Metar.DeserializeItem(SelectedMetar);
            if (metar == null)
                return false;
            metar.ParseDetails();
            if (metar.Winds == null)
                return false;

            Airport.Header airportInfo = ContextOptionsForm.s_ShowRunwaysNextTime;
            ContextOptionsForm.s_ShowRunwaysNextTime = Airport.Header.Null;
            if (airportInfo.IsNull)
            {
                airportInfo = metar.Airport;
                if (airportInfo.IsNull)
                    return false;
            }

            // Saved before resizing: once _runwaysPanel is set, _SaveFormLocation skips saving.
            _SaveFormLocation();
            DrawnPanel.RemoveAllControls();
            RunwayInfoPanel.GetAreas(out Size theSize, out Rectangle panelArea,
                out Rectangle hdrArea, out Rectangle scrollArea, out Rectangle picArea);

            this.Size = theSize;
            DrawnPanel.Size = theSize;
            this._runwaysPanel = new RunwayInfoPanel(panelArea, this, airportInfo, metar);
            this._runwaysPanel.Populate(hdrArea, scrollArea, picArea);
            this.DrawnPanel.AddControl(this._runwaysPanel);

            // Shifts the form back on screen when the larger runway size runs past the right or
            // bottom edge. Example: Right 700 on an 640-wide screen moves X left by 60. The left
            // and top edges are not checked.
            var loc = this.Location;
            // Force containment.
            var delta = this.Right - Constants.Width;
            if (delta > 0)
                loc.X -= delta;
            delta = this.Bottom - Constants.Height;
            if (delta > 0)
                loc.Y -= delta;
            this.Location = loc;
            // The dialog is reconfigured at the adjusted spot and size so dragging uses the new
            // frame.
            this._initialLocation = this.Location;
            this.ConfigureMoveableDialog(_initialLocation.X, _initialLocation.Y, theSize.Width, theSize.Height);
            return true;
        }

        private Point _GetDefaultLocation()
        {
            if (_IsCurrentFocalPointHi())
                return s_LastLocationHi;
            else
                return s_LastLocationLo;
        }

        /// <summary>
        /// Remembers where the user dragged the form for the current placement. In compact layouts
        /// a Hi position is kept only if the form stays in the left (or upper) half, and a Lo
        /// position only if it stays in the right (or lower) half. Example: compact landscape,
        /// screen 800 wide, Hi, form at X 200 and 320 wide ends at 520, past 400, so it is not
        /// stored.
        /// </summary>
        private void _SetDefaultLocation()
        {
            if (_IsCurrentFocalPointHi())
            {
                if (Constants.IsCompactLayout)
                {
                    if (Constants.IsPortraitMode)
                    {
                        if (Location.Y + Height > (Constants.Height >> 1))
                            return;
                    }
                    else
                    {
                        if (Location.X + Width > (Constants.Width >> 1))
                            return;
                    }
                }
                s_LastLocationHi = Location;
                return;
            }

            if (Constants.IsCompactLayout)
            {
                if (Constants.IsPortraitMode)
                {
                    if (Location.Y < (Constants.Height >> 1))
                        return;
                }
                else
                {
                    if (Location.X < (Constants.Width >> 1))
                        return;
                }
            }

            s_LastLocationLo = Location;
        }

        /// <summary>
        /// Projects the coordinate to screen pixels. If the expanded alerts form is visible, the
        /// point is averaged with that form's centre so the choice also avoids it. Portrait
        /// compares y to half the height. Compact layouts add 40 px to x: x 370 on an 800 screen
        /// gives 410 &gt; 400, so Hi.
        /// </summary>
        private bool _IsCurrentFocalPointHi()
        {
            int x, y;
            AviationMap coordMap = CurrentState.AviationMap;
            coordMap.Projection.CoordToScreenXY(this.Coordinate, out x, out y);

            AlertsForm alertForm = AlertsForm.ActiveInstance;
            if (alertForm != null && alertForm.Visible && alertForm.IsExpanded)
            {
                int mx = alertForm.Left + (alertForm.Width >> 1);
                int my = alertForm.Top + (alertForm.Height >> 1);
                x = (x + mx) >> 1;
                y = (y + my) >> 1;
            }

            if (Constants.IsPortraitMode)
                return y > (Constants.Height >> 1);
            if (Constants.IsCompactLayout)
                return (x + 40) > (Constants.Width >> 1);
            return x > (Constants.Width >> 1);
        }

        /// <summary>
        /// The runway view keeps the location it set itself. Otherwise the remembered spot for the
        /// current placement is used. Outside compact layouts, if that spot would cover the tapped
        /// point, the fixed default for that placement is used instead. _initialFrame is the base
        /// form's frame.
        /// </summary>
        private void _ResolveInitialLocation()
        {
            if(this._runwaysPanel != null)
            {
                return;
            }

            //
            // Calc default location.
            _initialLocation = _GetDefaultLocation();

            if (!Constants.IsCompactLayout)
            {
                Rectangle formArea = new Rectangle(_initialLocation.X, _initialLocation.Y, Width, Height);
                CurrentState.AviationMap.Projection.CoordToScreenXY_Precise(this.Coordinate, out int mapPointX, out int mapPointY);
                var mapPoint = new Point(mapPointX, mapPointY);

                if (formArea.Contains(mapPoint))
                    _initialLocation = _IsCurrentFocalPointHi() ? GetInitialialLocation_Hi() : GetInitialialLocation_Lo();
            }

            _initialFrame = new Rectangle(_initialLocation.X, _initialLocation.Y, Width, Height);
        }

        /// <summary>
        /// Builds the form in a set order: location, frame and tab panel; airspaces before the
        /// tabs, because _areMetsFound names the third tab; close button; the map search; tab
        /// selection; tab content flags; the optional runway view; the derived-class hook; and the
        /// 1 s refresh timer.
        /// </summary>
        protected void OnConstruct()
        {
            _ResolveInitialLocation();

            ConfigureMoveableDialog(_initialLocation.X, _initialLocation.Y, FormSize.Width, FormSize.Height);

            DrawnPanel.BorderPen = iPens.Black;

            _panel = AddControl<lorriRo.Controls.iTabbedPanel>(
                new lorriRo.Controls.iTabbedPanel(new Rectangle(2, 2, this.Width - 4, Height - 5), null, DrawnPanel));

            // While a runway view is pending, the tab panel is not made a drag handle.
            if (s_ShowRunwaysNextTime.IsNull)
                this.MakeControlAbleToDragForm(_panel);

            AirspacesFound = _GetAirspacesForLocation(this.Coordinate);

            //
            // Add tabs.
            _tabAirport = _AddTabOption("Apt");
            _tabWX = _AddTabOption("Wx");
            if (_areMetsFound)
            {
                _tabAirspace = _AddTabOption("Met");
            }
            else
            {
                _tabAirspace = _AddTabOption("Aspc");
            }

            _tabNav = _AddTabOption("Nav");
            _tabTraffic = _AddTabOption("Trfc");

            // Subscribed before SelectedTab is assigned further down, so that assignment can drive
            // _panel_TabSelectionChanged and populate the first panel.
            _panel.TabSelectionChanged += _panel_TabSelectionChanged;

            // Close button is 61 x 50 px in the bottom-right corner, 1 px in from the right edge.
            int y2 = 50;
            int x2 = 61;
            this.BtnClose = AddControl(new iPictureBox(new Rectangle(this.Width - x2 - 1, this.Height - y2, x2, y2)));
            // The two button images are loaded once and shared by every form.
            if (_closeImg == null)
            {
                _closeImg = new AlphaBitmap("ContextCloseBtn", Bitmaps.LoadFromFile(Constants.ImagesDir + "ContextForm/CloseButton.png"), false);
                _closeImg.UsesNightModeBitmap = true;
                
                _closeDownImg = new AlphaBitmap("ContextCloseBtnDown", Bitmaps.LoadFromFile(Constants.ImagesDir + "ContextForm/CloseButton-down.png"), false);
                _closeDownImg.UsesNightModeBitmap = true;
            }
            this.BtnClose.AlphaBitmap = _closeImg;
            this.BtnClose.IsClickable = true;
            this.BtnClose.Click += new Action<iControl, Point>(BtnClose_Click);
            this.BtnClose.MouseDown += BtnClose_MouseDown;
            this.BtnClose.MouseUp += BtnClose_MouseUp;

            // When the custom waypoint editor is open and visible, Nav is claimed first, and
            // NavPanel then offers "Set Custom Waypoint" for this point.
            if (EditCustomWaypointForm.Instance != null)
                _SetDefaultTab(_tabNav, EditCustomWaypointForm.Instance.Visible);

            _InitializeMapData();

            // A weather preset wins over the computed default, and Nav is used if no default was
            // chosen.
            if (IsWeatherSelected)
                _panel.SelectedTab = _tabWX;
            else
                _panel.SelectedTab = _defaultTab ?? _tabNav;

            _tabAirport.DoesTabHaveContent = AirportsFound.Count > 0;
            _tabAirspace.DoesTabHaveContent = AirspacesFound.Count > 0;
            _tabTraffic.DoesTabHaveContent = TrafficFound.Count > 0;
            _tabWX.DoesTabHaveContent = WeatherFound.Count > 0;

            //
            // Some places bail out without allowing us to toggle.
            if (s_ShowRunwaysNextTime.IsValid)
            {
                try
                {
                    if (_ShowRunwaysPanel())
                    {
                        Log.Info("ShowRunwaysPanel() - success: {0}", this.SelectedMetar);
                    }
                    else
                    {
                        Log.Warn("ShowRunwaysPanel() - FAILED: {0}", this.SelectedMetar);
                    }
                }
                finally
                {
                    s_ShowRunwaysNextTime = Airport.Header.Null;
                }
            }
            //
            // Do derived class builders.
            _OnConstruct();


            // Every second _UpdateContentTick refreshes the active panel and closes this form once
            // it is no longer current.
            this.AddTimer(true, 1000, this._UpdateContentTick);
        }

        /// <summary>
        /// The close button shows its pressed image from mouse-down to mouse-up.
        /// </summary>
        private void BtnClose_MouseUp(iControl ctrl, Point mouseLoc)
        {
            BtnClose.AlphaBitmap = _closeImg;
        }

        private void BtnClose_MouseDown(iControl ctrl, Point mouseLoc)
        {
            BtnClose.AlphaBitmap = _closeDownImg;
        }

        /// <summary>
        /// Only refreshes a visible, fully populated panel. On the Nav panel it also puts the
        /// route's selected waypoint back to this form's waypoint if something else changed it, and
        /// marks the map changed so the selection is redrawn.
        /// </summary>
        void _UpdateContentTick(object sender, EventArgs args)
        {
            if (this.Visible && _activePanel != null  && _activePanel.IsPopulated)
            {
                _activePanel.UpdateContent();

                // Make sure the route's selected waypoint remains in alignment.
                if (_activePanel is NavPanel && Waypoint != null 
                    && CurrentState.FlightPlan.Route.SelectedWaypoint != Waypoint)
                {
                    CurrentState.FlightPlan.Route.SelectedWaypoint = Waypoint;
                    AviationMap.Instance.SetMapChanged("ReselectingWaypoint");
                }
            }

            // Check for auto-closing.
            if (this != Instance)
                this.Close();
        }

        public PanelContent ActivePanel
        {
            get
            {
                return _activePanel;
            }
        }

        /// <summary>
        /// Shows route altitudes only on Nav, hides the old panel, and fills the new one;
        /// PopulateContent builds a panel's controls only the first time. It then sets or clears
        /// the map highlights for the new tab. On the airspace tab, the first shape of the current
        /// group is highlighted; leaving the traffic, airport or weather tabs clears their
        /// selection flags.
        /// </summary>
        protected void _panel_TabSelectionChanged(TabOption opt)
        {
            RouteLayer.ShowRouteAltitudes = (opt.Text == "Nav");
            var oldPanel = _activePanel;

            _activePanel = _GetPanelContentForTab(opt);

            if (oldPanel != null)
            {
                if (oldPanel != _activePanel)
                    oldPanel.OnHidden();
            }

            _activePanel.PopulateContent();

            CurrentState.AviationMap.SetMapChanged("ContextOptionsToggled");

            // Uses the group index at the time of the switch; the airspace panel's Next button
            // moves the highlight itself.
            if (ReferenceEquals(_activePanel, _pAirspace) && AirspacesFound.Count > 0)
            {
                var result = AirspacesFound[this.SelectedAirspaceIndex][0];
                LineShapeSectorLayer.HighlightedAirspaceName = result.Shape.IdName;
                LineShapeSectorLayer.HighlightedAirspaceType = result.Layer.LayerType;
            }
            else
            {
                LineShapeSectorLayer.HighlightedAirspaceName = null;
                LineShapeSectorLayer.ClearHighlightedShapes();
            }

            if (!ReferenceEquals(_activePanel, _pTraffic))
                TrafficReport.IsSelectedReportOnScreen = false;

            if (!ReferenceEquals(_activePanel, _pAirport))
                Airport.SelectedAirport = null;

            WeatherLayer.IsWeatherFocused = ReferenceEquals(_activePanel, _pWx);

            CurrentState.AviationMap.SetMapChanged("OptionsPanelToggled");

            try
            {
                OnTabToggled?.Invoke();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Pans the map to the point if it lies outside the extended map bounds, and marks it as
        /// the location of interest until the form closes.
        /// </summary>
        protected override void _OnShown()
        {
            base._OnShown();

            if (!CurrentState.AviationMap._map.MapInfo.ExtendedGeoMbr.ContainsCoord(this.Coordinate))
                CurrentState.AviationMap.ShowOnMap(this.Coordinate, false);

            CurrentState.App.LocationOfInterest.SetCoordinate(this.Coordinate, "QV.OnShown");

            CurrentState.AviationMap.SetMapChanged("ContextOptionsShown");

            Log.Info("ContextOptions.Shown: {0}, {1}", this.Coordinate, this.FocusItem);
            try
            {
                OnTabToggled?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reverses what showing the form set up. Route altitudes stay on only while the approval
        /// form is open. Weather is remembered for 2 s if the Wx tab was active. The location of
        /// interest, airspace highlight, traffic on-screen flag, selected airport and weather focus
        /// are cleared, and the dragged position is saved.
        /// </summary>
        protected override void _OnClosed()
        {
            this._closeCount++;
            if (_closeCount <= 2)
                Log.Info("ContextOptions.Closed...");
            else
                Log.WarnLimited("ContextOptions.Closed multiple times...: {0}", this._closeCount);

            RouteLayer.ShowRouteAltitudes = RealPlan.ApprovalForm.ActiveInstance != null;
            WasWeatherSelectedLastTime = ReferenceEquals(_activePanel, _pWx);
            CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null, "QV.Closed");
            _SaveFormLocation();
            LineShapeSectorLayer.HighlightedAirspaceName = null;
            LineShapeSectorLayer.ClearHighlightedShapes();
            TrafficReport.IsSelectedReportOnScreen = false;
            Airport.SelectedAirport = null;

            WeatherLayer.IsWeatherFocused = false;

            base._OnClosed();

            CurrentState.AviationMap.SetMapChanged("ContextOptionsClosed");

            if (ShowVerticalFlightPlanFormOnClose)
            {
                ShowVerticalFlightPlanFormOnClose = false;
                VerticalFlightPlanForm.Show(CurrentState.AppForm, false);
            }
            try
            {
                OnTabToggled?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the position only when the user moved the form off its computed spot, and never
        /// for the runway view.
        /// </summary>
        void _SaveFormLocation()
        {
            if (Location != _initialLocation && _runwaysPanel == null)
                _SetDefaultLocation();
        }

        /// <summary>
        /// "Met" and "Aspc" share the airspace panel, and any text not listed gets the Nav panel.
        /// </summary>
        private PanelContent _GetPanelContentForTab(TabOption opt)
        {
            switch (opt.Text)
            {
                case "Apt":
                    return _GetOrCreatePanel(ref _pAirport, AirportPanel.Create);
                case "Wx":
                    return _GetOrCreatePanel(ref _pWx, WxPanel.Create);
                case "Met":
                case "Aspc":
                    return _GetOrCreatePanel(ref _pAirspace, AirspacePanel.Create);
                case "Trfc":
                    return _GetOrCreatePanel(ref _pTraffic, TrafficPanel.Create);
                default:
                    return _GetOrCreatePanel(ref _pNav, NavPanel.Create);
            }
        }

        /// <summary>
        /// Passing the field by reference lets a new panel be stored in it, so each tab's panel is
        /// constructed once per form.
        /// </summary>
        private PanelContent _GetOrCreatePanel(ref PanelContent content, Func<ContextOptionsForm, PanelContent> constructor)
        {
            if (content != null)
                return content;
            else
            {
                content = constructor.Invoke(this);
                return content;
            }
        }

        void BtnClose_Click(iControl btn, Point mouseLoc)
        {
            this.Close();
        }
        /// <summary>
        /// The option is also added as a control of the form so it draws and takes clicks.
        /// </summary>
        private TabOption _AddTabOption(string text)
        {
            TabOption result = _panel.AddOption(text, _GetTabColor(text));
            this.AddControl<lorriRo.Controls.iTabbedPanel.TabOption>(result);
            return result;
        }

        /// <summary>
        /// Every tab gets the weather panel's header colour, whatever its text.
        /// </summary>
        private iColor _GetTabColor(string text)
        {
            return WxPanel.HeaderBGColor;
        }

        /// <summary>
        /// Adds a 290 px wide check box to the scroll panel and moves y to 5 px below it, so calls
        /// stack. Example: y 10 and a standard height of 28 leave y at 43.
        /// </summary>
        private lorriRo.Controls.iCheckBox _AddCheckBox(string text, int x, ref int y, Action<iCheckBox> handler)
        {
            lorriRo.Controls.iCheckBox result
                = MainScrollPanel.AddControl(new iCheckBox(text, new Rectangle(x, y, 290, iControl.StandardHeight)));

            result.TextIndent = 0;
            result.TextIndentOffset = 0;

            result.CheckedChanged += handler;

            y = result.Bottom + 5;

            return result;
        }

        /// <summary>
        /// Places a 120 px button at x 300, level with the given check box.
        /// </summary>
        private lorriRo.Controls.iButton _AddConfigureButton(string text, lorriRo.Controls.iCheckBox box, Action<iControl, Point> clickHandler)
        {
            int x = 300;
            int y = box.Location.Y;

            lorriRo.Controls.iButton result = MainScrollPanel.AddControl(new iButton(text, x, y, 120));
            result.Click += clickHandler;

            return result;
        }

        /// <summary>
        /// Closes the form and opens the opacity settings for the radar layer.
        /// </summary>
        private void _btnConfigRadar_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            UI.Instance.ShowOpacityForm(Radar.MapLayer.Instance);
        }

        /// <summary>
        /// Asks for a weather update with an argument of 3, then opens the opacity settings for the
        /// map's transparent overlay before closing.
        /// </summary>
        private void _btnConfigWeather_Clicked(iControl btn, Point mouseLoc)
        {
            CurrentState.App.SetNextWeatherUpdateTime(3);

            UI.Instance.ShowOpacityForm(CurrentState.AviationMap._map.TransOverlay);
            Close();
        }

        private void _btnConfigPlates_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            UI.Instance.ShowOpacityForm(Charts.GeorefPlateLayer.PlateOverlay);
        }

        /// <summary>
        /// Closes the flight-plan altitude, vertical flight plan and airspace check forms, which
        /// compete for the same screen space. It resolves the location again now the form's size is
        /// set, binds data, and marks the form as shown for the airport panel.
        /// </summary>
        protected override bool _OnShowing()
        {
            CloseCompetingForms(new iForm[] { SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance });
            _ResolveInitialLocation();
            this.BindFormData();
            this._wasOnShowingCalled = true;
            base._OnShowing();
            return true;
        }


        /// <summary>
        /// Claims the default tab only if the condition holds and no tab has been claimed yet. It
        /// returns true only when this call claimed it, so callers can act only when their tab won.
        /// </summary>
        private bool _SetDefaultTab(TabOption opt, bool conditional)
        {
            if (conditional && _defaultTab == null)
            {
                _defaultTab = opt;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Static and shared with the highlighter: the map distance covered by one screen pixel
        /// near the query point. Distances found here are divided by it to get pixel counts.
        /// </summary>
        protected static Distance CurrentPixelSize
        {
            get { return ObjectHightLighter.CurrentPixelSize; }
            set { ObjectHightLighter.CurrentPixelSize = value; }
        }
        /// <summary>
        /// Searches the area around the coordinate for custom locations, route waypoints, markers,
        /// traffic, navaids, fixes, weather, airports, airspaces and obstructions, storing each
        /// nearest hit with its pixel distance in Query. Several steps move the coordinate onto
        /// what was hit, so later searches use the moved point. It then claims the default tab
        /// through a ranked list of tests.
        /// </summary>
        private void _InitializeMapData()
        {
            // Measured once at the starting point and used for every feet-to-pixel conversion
            // below.
            CurrentPixelSize = CurrentState.AviationMap.ApproxDistancePerPixelX(Coordinate);

            CurrentState.AviationMap.Projection.CoordToScreenXY_Precise(this.Coordinate, out int x, out int y);
            Point queryPoint = new Point(x, y);

            this.Query = new QueryResultSet();
            int zoom = CurrentState.AviationMap.ZoomLevelEquiv;
            bool isVectorMode = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector;


            //
            // Over-ride default selections with explicit or implied selections.
            if (SelectedMetar.IsValid)
            {
                _SetDefaultTab(_tabWX, true);
            }

            if (SelectedTraffic != null)
            {
                _SetDefaultTab(_tabTraffic, true);
            }

            if (_areMetsFound)
            {
                _SetDefaultTab(_tabAirspace, true);
            }

            //
            // Look for custom waypoints near click point.
            this.CustomLocation = null;
            bool skipUpdFromWaypoint = false;
            // Map taps on visible custom locations are tested first against each drawn rectangle
            // and then, if none matched, against the enlarged rectangles. A hit moves the
            // coordinate onto the location, claims Nav, and sets skipUpdFromWaypoint so later
            // waypoint and fix matches cannot move it again.
            if (IsMapClick && CurrentState.Settings.AreCustomLocationsShown)
            {
                foreach (CustomLocation cwp in CustomLocation.Controller.Instance.GetAllVisible(true, null))
                {
                    if (cwp.RenderedRectangle.Contains(queryPoint))
                    {
                        skipUpdFromWaypoint = true;

                        this.CustomLocation = cwp;
                        this.Coordinate = cwp.Location;
                        _SetDefaultTab(_tabNav, true);
                        break;
                    }
                }

                if (this.CustomLocation == null)
                {
                    foreach (CustomLocation cwp in CustomLocation.Controller.Instance.GetAllVisible(true, null))
                    {
                        if (cwp.ExpandedRenderedRectangle.Contains(queryPoint))
                        {
                            skipUpdFromWaypoint = true;

                            this.CustomLocation = cwp;
                            this.Coordinate = cwp.Location;
                            _SetDefaultTab(_tabNav, true);
                            break;
                        }
                    }
                }
            }

            //
            // Look for flight plan waypoints near query point.
            if (this.Waypoint != null && !this.Waypoint.HasAssociatedAirport)
            {
                _SetDefaultTab(_tabNav, true);
            }
            else if (!(this.FocusItem is NavDB.Find.LatLonSearchResult))
            {
                Distance proxyAreaDist = Distance.FromFeet(CurrentPixelSize.Feet * PixelCount.Standard.Value);
                proxyAreaDist.Feet += 300;

                this.Waypoint = CurrentState.FlightPlan.Route.FindClosestWaypoint(this.Coordinate, proxyAreaDist);

                if (this.Waypoint != null)
                {
                    // 600 ft is taken off the distance before converting to pixels, with 0 or less
                    // counting as zero pixels. Example: 1100 ft at 50 ft per pixel gives 10
                    // pixels. Within the standard count the coordinate moves onto the waypoint,
                    // unless a custom location already set it.
                    proxyAreaDist = this.Coordinate.FindDistance(this.Waypoint.Location);
                    proxyAreaDist.Feet -= 600;

                    PixelCount waypointPixels = this.Query.Waypoint.PixelsAway =
                        proxyAreaDist.Feet <= 0 ? PixelCount.Zero : new PixelCount(proxyAreaDist.Feet / CurrentPixelSize.Feet);

                    Query.Waypoint.SetResult(this.Waypoint, waypointPixels);

                    if (this.Waypoint != null
                        && waypointPixels.Value < PixelCount.Standard.Value
                        && skipUpdFromWaypoint == false)
                    {
                        this.Coordinate = this.Waypoint.Location;
                    }
                }
            }

            //
            // Look for custom waypoints near query point.
            if (this.CustomWaypoint != null)
            {
                _SetDefaultTab(_tabNav, true);
            }
            else
            {
                var areaDist = CurrentPixelSize * PixelCount.Standard.Value;
                var cwp = CustomLocation.Controller.Instance.FindClosestInRangeSelected(this.Coordinate, areaDist);
                if (cwp != null)
                {
                    var diff = cwp.Location.FindDistance(this.Coordinate);
                    PixelCount cwpPixels = new PixelCount(diff.Feet / CurrentPixelSize.Feet);

                    Query.CustomWaypoint.SetResult(cwp, cwpPixels);
                }
            }

            //
            // Look for markers near query point..
            if (Marker != null)
            {
                _SetDefaultTab(_tabNav, true);
                Waypoint = Marker.Waypoint;
            }
            else
            {
                Marker = MarkerLayer.Instance.FindNearestMarker(this.Coordinate, PixelCount.Standard,
                    out Query.Marker.PixelsAway);

                if (Marker != null && ReferenceEquals(Marker, MarkerLayer.Instance.TempMarker))
                    Marker = null;

                Query.Marker.Object = Marker;
            }

            //
            // Look for traffic near query point..
            if (SelectedTraffic != null)
            {
                TrafficFound = new List<TrafficReport>();
                TrafficFound.Add(SelectedTraffic);
            }
            else
            {
                TrafficFound = ContextOptionsForm.FindNearbyTraffic(queryPoint, out Query.Traffic.Object, out Query.Traffic.PixelsAway);
            }

            //
            // Look for navaids near query point.
            ClosestNavaid = FindClosestNavaid(Coordinate, out Query.Navaid.Object, out Query.Navaid.PixelsAway);

            // Look for fixes near query point.
            if (ClosestNavaid.Location.IsNull || !Query.Navaid.IsWithinRange(PixelCount.Standard))
            {
                if (NavDB.Find.ShouldIncludeFixes || CurrentState.Settings.ShowFixesOnMap)
                {
                    if (ClosestFix != null)
                    {
                        Query.Fix.Object = ClosestFix;
                        Query.Fix.PixelsAway = PixelCount.Zero;
                    }
                    else
                    {
                        ClosestFix = FindClosestFixInfo(Coordinate, out Query.Fix.Object, out Query.Fix.PixelsAway);

                        // When fixes are drawn and one lies within the standard count, the
                        // coordinate moves onto it, unless it already sits on the waypoint or a
                        // custom location set it.
                        if (CurrentState.Settings.ShowFixesOnMap && ClosestFix != null
                            && Query.Fix.PixelsAway.Value <= PixelCount.Standard.Value)
                        {
                            if (this.Waypoint == null || this.Coordinate != this.Waypoint.Location)
                            {
                                if (!skipUpdFromWaypoint)
                                    this.Coordinate = Query.Fix.Object.Location;
                            }
                        }
                    }
                }
            }

            //
            // Look for weather near query point.
            bool isWxShowing = WeatherLayer.IsShownOnMap || WasWeatherSelectedLastTime || Weather.IsManualForecastTime;
            bool isAirportRenderedInChartOverlay = false;
            Airport.Header closestChartAirport = Airport.Header.Null;
            Distance closestChartAirportDist = Distance.MaxValue;

            // Built at the possibly moved coordinate, so weather is found around the snapped
            // object.
            this.WeatherFound = new Weather.SearchResults(this.Coordinate);
            WeatherFound.ClosestReportDistance();


            // A preset airport claims Apt and skips the search. Otherwise airports are searched in
            // the map's vector mode first, and again without it if that finds none.
            if (this.AirportsFound != null && this.AirportsFound.Count > 0)
            {
                _SetDefaultTab(_tabAirport, true);
            }
            else
            {
                bool isVectorSearch = isVectorMode;
                List<Airport.SearchResult> apts = NavDB.Find.AirportsByLocationWithExtension(this.Coordinate, PixelCount.Standard, 999, isVectorSearch);

                if (apts.Count == 0 && isVectorSearch)
                {
                    isVectorSearch = false;
                    apts = NavDB.Find.AirportsByLocationWithExtension(this.Coordinate, PixelCount.Standard, 999, isVectorSearch);
                }

                // With fuel prices shown, the list narrows to the first airport with a displayed
                // price. Otherwise an airport waypoint narrows the list to the entry whose code
                // matches either of the waypoint airport's two codes.
                if (FuelPriceLayer.ShowFuelPrices == true)
                {
                    this.IsAirportFuelPriceSelected = this.FilterAirportsToShownFuelPrice(apts);
                }
                else if (Waypoint != null && Waypoint.Type == lorriRo.Waypoint.WaypointType.Airport && Waypoint.HasAssociatedAirport)
                {
                    // If a waypoint is selected, then prefer the airport associated with the waypoint to any other airport.
                    
                    if (Waypoint.TypeInfo is Waypoint.WaypointTypeInfo.AirportWaypointInfo wptAptInfo)
                    {
                        string wptAirportIataCode = wptAptInfo.Airport.AirportCode;
                        Airport.Header wptAirport = wptAptInfo.Airport;
                        string wptAirportIcaoCode = wptAirport.MoreInfo.ICAO_Code;

                        for (int i = 0; i < apts.Count; ++i)
                        {
                            var hdr = apts[i];
                            if (hdr.Airport.AirportCode == wptAirportIataCode || hdr.Airport.AirportCode == wptAirportIcaoCode)
                            {
                                apts.Clear();
                                apts.Add(hdr);
                                break;
                            }
                        }
                    }
                }

                // More than 9 results are pruned from the end, removing airports not visible at
                // this zoom, until 9 are left or the list has been walked. Example: 12 results
                // whose last four are hidden lose the last three.
                if (apts.Count > 9)
                {
                    for (int i = apts.Count - 1; i >= 0; --i)
                    {
                        var apt = apts[i];
                        if (!_IsAirportVisible(apt.Airport, isVectorMode, zoom))
                        {
                            apts.RemoveAt(i);
                            if (apts.Count <= 9)
                                break;
                        }
                    }
                }

                this.AirportsFound = new List<Airport.Header>(apts.Count);

                foreach (Airport.SearchResult sr in apts)
                    this.AirportsFound.Add(sr.Airport);

                //
                // Look for airport plates near query point.
                GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
                if (plateLayer != null && plateLayer.IsShowing
                    && plateLayer.CurrentChart != null
                    && plateLayer.CurrentChart.LastRenderedGeoArea.HasValue)
                {
                    if (plateLayer.CurrentChart.LastRenderedGeoArea.Value.ContainsCoord(this.Coordinate))
                    {
                        var apt = plateLayer.CurrentChart.Airport;
                        if (apt.IsValid)
                        {
                            if (!AirportsFound.Contains(plateLayer.CurrentChart.Airport))
                                AirportsFound.Add(plateLayer.CurrentChart.Airport);

                            isAirportRenderedInChartOverlay = CurrentState.AviationMap._map.MapInfo.ExtendedGeoMbr.ContainsCoord(apt.Location);
                        }
                    }
                }
            }

            //
            // Find most applicable airport.
            //
            IsRealViewImageAvailable = false;
            // In non-georeferenced plates mode, unless the focus item is an airport, the chart's
            // airport replaces the whole list at distance zero. Otherwise the nearest airport that
            // is visible, or any airport when a fuel price was matched, is chosen.
            if (AirportsFound.Count > 0)
            {
                if (AviationMap.Instance.IsNonGeorefPlatesMode
                    && GeorefPlateLayer.ActiveLayer != null
                    && GeorefPlateLayer.ActiveLayer.CurrentChart != null
                    && !(this.FocusItem is Airport.Header))
                {
                    closestChartAirport = GeorefPlateLayer.ActiveLayer.CurrentChart.Airport;
                    closestChartAirportDist = Distance.Zero;

                    this.AirportsFound.Clear();
                    this.AirportsFound.Add(closestChartAirport);
                }
                else
                {
                    foreach (Airport.Header apt in this.AirportsFound)
                    {
                        if (IsAirportFuelPriceSelected || this._IsAirportVisible(apt, isVectorMode, zoom))
                        {
                            Distance dist = this.Coordinate.FindDistance(apt.Location);

                            if (dist < closestChartAirportDist)
                            {
                                closestChartAirportDist = dist;
                                closestChartAirport = apt;
                            }
                        }
                    }
                }

                //
                // Save the results in the query description.
                if (closestChartAirport.IsValid)
                {
                    // A showing plate whose airport code differs wins over the nearest airport.
                    // 1500 ft is taken off the distance before converting to pixels, and 0 or less
                    // counts as zero. Example: 2500 ft at 50 ft per pixel gives 20 pixels.
                    GeorefPlateLayer glayer = Charts.Controller.ActiveLayer;
                    if (glayer != null && glayer.IsShowing && glayer.CurrentChart != null && glayer.CurrentChart.Airport.AirportCode != closestChartAirport.AirportCode)
                        closestChartAirport = glayer.CurrentChart.Airport;

                    closestChartAirportDist.Feet -= 1500;
                    PixelCount pixelsAway = closestChartAirportDist.Feet <= 0
                        ? PixelCount.Zero
                        : new PixelCount(closestChartAirportDist.Feet / CurrentPixelSize.Feet);
                    this.Query.Airport.SetResult(closestChartAirport, pixelsAway);
                }

                //
                // Determine if realview image is available.
                this.IsRealViewImageAvailable = AirportsFound[0].MoreInfo.HasRealviewImage;
            }

            //
            // Determine closest airspace.
            //
            _SetDefaultTab(_tabAirspace, this.AirspacesFound.Count > 0 && PreferAirspaceSelection);

            this.CanAnimateNexrad = false;
            if (isWxShowing)
            {
                // Nexrad animation is offered only when weather shows, at least one image exists
                // and radar does not cover it.
                var nexRad = (NexradLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);
                if (nexRad.NumberOfImages >= 1 && nexRad.IsOccludedByRadar == false)
                {
                    this.CanAnimateNexrad = true;
                }
            }

            // If no custom location was hit yet, the nearest visible one within range is picked.
            // The range is the standard pixel count in feet, times the constant below, then
            // squared. Each candidate's squared distance must be under that range and under the
            // best so far, so the closest in range wins.
            if (CustomLocation == null && CurrentState.Settings.AreCustomLocationsShown)
            {
                var pixelThreshold = PixelCount.Standard.Value;
                var metersPerPix = CurrentState.AviationMap._map.ApproxDistancePerPixelX(this.Coordinate, useCachedValue: false);
                var dirDistance = Distance.FromFeet(pixelThreshold * metersPerPix.Feet);
                long rangeFt = (long) (dirDistance.Feet * 5.392919218525256);
                long rangeThresholdSq = rangeFt * rangeFt;
                long belowThresholdDistSq = long.MaxValue;

                foreach (CustomLocation cwp in CustomLocation.Controller.Instance.GetAllVisible(true, null))
                {
                    var relativeDistance = Utilities.Geo.FindDistance_SquaredUnits(this.Coordinate, cwp.Location);
                    if (relativeDistance < rangeThresholdSq && relativeDistance < belowThresholdDistSq)
                    {
                        belowThresholdDistSq = relativeDistance;
                        CustomLocation = cwp;
                    }
                }
            }

            // Look for obstructions.
            Obstructions = Obstruction.Layer.FindObstructionsAtMapLocation(Coordinate);


            // Determine which radar to animate.
            if (isWxShowing && ((Radar.MapLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Radar)).CanAnimate())
            {
                if (Radar.MapLayer.IsAnimatingNow)
                    this.CanStopRadarAnimation = true;
                else
                    this.CanAnimateRadar = true;
            }


            // Chooses the METAR or TAF to show and records its location and pixel distance as the
            // weather result.
            _DetermineWeatherItem(this.WeatherFound.Metars, this.WeatherFound.TAFs, out Query.Weather.Object, out Query.Weather.PixelsAway);

            //
            // Determine which airspace to use (or to show descriptions from)
            if (AirspacesFound.Count > 0)
            {
                foreach (List<MetaDataResult> mdrs in AirspacesFound)
                {
                    if (mdrs[0].Layer.Enabled)
                    {
                        Query.Airspace.SetResult(mdrs, PixelCount.Zero);
                        break;
                    }
                }

                // One final failure check
                if (Query.Airspace.Object == null)
                {
                    Query.Airspace.SetResult(AirspacesFound[0], PixelCount.Zero);

                    // We'll let it show as selected but behind the tab so-to-speak -- the user can toggle it on by selecting the visibility switch.
                    if (AviationMap.Instance.MapModeType != AviationMap.ModeType.VFR)
                        Query.Airspace.IsVisible = false;
                }
            }

            //
            // Adjust tab selectionsn based on queries.
            //

            TabOption persistedTab = _DetermineIfShouldPersist(s_PersistTabSelection, zoom);
            if (persistedTab != null)
                _SetDefaultTab(persistedTab, true);

            // The waypoint's tab is Apt when it has an airport and Nav otherwise, and it needs the
            // waypoint within the near count. If that claims Apt and the selected airport's code
            // differs from the waypoint's code, the airport found by the waypoint's code replaces
            // the list.
            TabOption waypointTab = this.Waypoint != null && this.Waypoint.HasAssociatedAirport ? _tabAirport : _tabNav;
            if (_SetDefaultTab(waypointTab, Query.Waypoint.IsWithinRange(PixelCount.Near))
                && ReferenceEquals(_defaultTab, _tabAirport))
            {
                // If the Waypoint is associated with an airport, use the airport associated with the waypoint.
                var airport = this.SelectedAirport;
                if (airport.AirportCode.StringValue != this.Waypoint.ObjectCode)
                {
                    var acAirport = NavDB.Find.AirportByCode(this.Waypoint.ObjectCode);
                    if (acAirport.IsValid)
                    {
                        AirportsFound.Clear();
                        AirportsFound.Add(acAirport);
                    }
                }
            }

            // With a manual forecast time, nearby weather ranks above traffic and airports.
            if (Weather.IsManualForecastTime)
                _SetDefaultTab(_tabWX, Query.Weather.IsWithinRange(PixelCount.Standard));

            // Near traffic claims the tab only when zoom is 17 or lower; claiming it also makes
            // that report the selected traffic.
            if (zoom <= 17 && _SetDefaultTab(_tabTraffic, Query.Traffic.IsWithinRange(PixelCount.Near)))
                this.SelectedTraffic = Query.Traffic.Object;

            // An airport drawn in the plate overlay and within the standard count comes next.
            _SetDefaultTab(_tabAirport, isAirportRenderedInChartOverlay && Query.Airport.IsWithinRange(PixelCount.Standard));

            // An airport within the standard count claims Apt when zoom is 18 or lower; above that
            // it must be within the near count.
            PixelCount apNearThreshPix = zoom <= 18 ? PixelCount.Standard : PixelCount.Near;
            _SetDefaultTab(_tabAirport, Query.Airport.IsWithinRange(apNearThreshPix));
            _SetDefaultTab(_tabNav, Query.Marker.IsWithinRange(PixelCount.Standard) || Query.CustomWaypoint.IsWithinRange(PixelCount.Standard));

            // Then traffic within the standard count at zoom 19 or lower, navaids within the near
            // count at zoom 17 or lower, and within the standard count at zoom 15 or lower.
            if (zoom <= 19 && _SetDefaultTab(_tabTraffic, Query.Traffic.IsWithinRange(PixelCount.Standard)))
                this.SelectedTraffic = Query.Traffic.Object;

            if (zoom <= 17)
                _SetDefaultTab(_tabNav, Query.Navaid.IsWithinRange(PixelCount.Near));

            if (zoom <= 15)
                _SetDefaultTab(_tabNav, Query.Navaid.IsWithinRange(PixelCount.Standard));

            if (isWxShowing)
                this._SetDefaultTab(_tabWX, Query.Weather.IsWithinRange(PixelCount.Standard));

            // Last come airport and waypoint at the standard count, an airspace containing the
            // point if visible, and finally Nav, which always succeeds when nothing else was
            // claimed.
            _SetDefaultTab(_tabAirport, Query.Airport.IsWithinRange(PixelCount.Standard));
            _SetDefaultTab(waypointTab, Query.Waypoint.IsWithinRange(PixelCount.Standard));
            _SetDefaultTab(_tabAirspace, Query.Airspace.IsVisible && Query.Airspace.IsWithinRange(PixelCount.Zero));
            _SetDefaultTab(_tabNav, true);
        }

        /// <summary>
        /// Vector mode asks the airport layer. Otherwise no airport counts as visible at zoom 21 or
        /// higher, and only public ones at zoom 17 to 20.
        /// </summary>
        private bool _IsAirportVisible(Airport.Header airport, bool isVectorMode, int zoom)
        {
            if (isVectorMode)
            {
                return AirportLayer.IsAirportVisible(airport.AirportCode);
            }

            if (zoom >= 21)
            {
                return false;
            }
            if (zoom >= 17 && !airport.MoreInfo.IsPublic)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts the remembered tab only when its content is still near this point. Wx also needs
        /// the weather layer on or weather picked on the last form. Nav is always accepted; "Met"
        /// and any other text give null.
        /// </summary>
        private TabOption _DetermineIfShouldPersist(string tabText, float zoomEquiv)
        {
            if (tabText == null)
                return null;

            switch (tabText)
            {
                case "Apt":
                    if (!Query.Airport.IsWithinRange(PixelCount.Standard))
                        return null;
                    return _tabAirport;

                case "Wx":
                    if ((!WeatherLayer.IsShownOnMap && !WasWeatherSelectedLastTime) || !Query.Weather.IsWithinRange(PixelCount.Standard))
                        return null;
                    return _tabWX;

                case "Aspc":
                    if (!Query.Airspace.IsWithinRange(PixelCount.Zero))
                        return null;
                    return _tabAirspace;

                case "Trfc":
                    if (!Query.Traffic.IsWithinRange(PixelCount.Standard))
                        return null;
                    return _tabTraffic;

                case "Nav":
                    return _tabNav;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Picks the first METAR and first TAF from the lists. An expired TAF is dropped, and so is
        /// the METAR when a manual forecast time hides METARs. When both exist at different
        /// stations, a METAR more than 12000 ft farther than the TAF is dropped. Example: METAR
        /// 30000 ft, TAF 15000 ft, 30000 &gt; 27000, so the TAF is used. The TAF is decoded only
        /// when it alone remains.
        /// </summary>
        private void _DetermineWeatherItem(List<Weather.Metar.Stub> metars, List<Weather.Taf.Stub> tafs,
            out Coordinate location, out PixelCount pixelsAway)
        {
            location = Coordinate.Null;
            pixelsAway = PixelCount.MaxValue;

            // With no weather found, the location stays Null and the distance stays at the
            // maximum.
            if (this.WeatherFound == null || this.WeatherFound.Count == 0)
                return;

            try
            {
                SelectedMetar = metars.Count > 0 ? metars[0] : Weather.Metar.Stub.Null;
                SelectedTAF = tafs.Count > 0 ? tafs[0] : Weather.Taf.Stub.Null;

                if (SelectedTAF.IsValid)
                {
                    SelectedTAF.InvalidateActiveChange();
                    if (SelectedTAF.IsExpired)
                        SelectedTAF = Weather.Taf.Stub.Null;
                }

                if (Weather.IsManualForecastTime && !Weather.AreMetarsShown)
                    SelectedMetar = Weather.Metar.Stub.Null;

                if (SelectedMetar.IsNull && SelectedTAF.IsNull)
                    return;

                //
                // If the metar and TAF are different locations, only select the closest one, if it's close...
                if (SelectedTAF.IsValid && SelectedMetar.IsValid)
                {
                    if (SelectedMetar.Location != SelectedTAF.Location)
                    {
                        var metarDist = Coordinate.FindDistance(SelectedMetar.Location);
                        var tafDist = Coordinate.FindDistance(SelectedTAF.Location);
                        if (metarDist.Feet > tafDist.Feet + 12000)
                            SelectedMetar = Weather.Metar.Stub.Null;
                    }
                }

                if (SelectedMetar.IsNull && SelectedTAF.IsValid)
                {
                    SelectedTAFParsed = Weather.Taf.Data.DeserializeItem(SelectedTAF);
                }
            }
            catch (Exception ex)
            {
                Log.Error("WxPanel._PopulateWeatherItems() - failed: {0}, {1}, {2}", 
                    this.SelectedMetar, SelectedTAF, ex);
            }

            // Reported location is the METAR's when valid, otherwise the TAF's. Pixels are the
            // plain distance divided by the pixel size, with nothing subtracted.
            location = SelectedMetar.IsValid
                ? SelectedMetar.Location
                : SelectedTAF.Location;

            var dist = Coordinate.FindDistance(location);
            pixelsAway = dist.Feet <= 0
                ? PixelCount.Zero : new PixelCount(dist.Feet / CurrentPixelSize.Feet);
        }

        /// <summary>
        /// Converts each airport code with ConvertString4ToUint32 and compares it with the IDs of
        /// prices drawn in the rendered area. The first airport in list order with a match becomes
        /// the only entry and the method returns true. Otherwise the list is unchanged and it
        /// returns false.
        /// </summary>
        private bool FilterAirportsToShownFuelPrice(List<Airport.SearchResult> airports)
        {
            if (FuelPriceLayer.ShowFuelPrices == true && FuelPriceLayer.Instance != null)
            {
                for (int i = 0; i < airports.Count; ++i)
                {
                    var hdr = airports[i];
                    var aptId = NavDB.StaticString.ConvertString4ToUint32(hdr.Airport.AirportCode);

                    foreach (DisplayedPrice dp in FuelPriceLayer.Instance.DisplayedPricesInRenderedArea)
                    {
                        if (aptId == dp._AirportID)
                        {
                            airports.Clear();
                            airports.Add(hdr);
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Tries the SUA clickable layer first when SUAs are shown and records whether it found
        /// anything. If that was skipped or found nothing, the regular airspace layers are
        /// searched.
        /// </summary>
        private List<List<MetaDataResult>> _GetAirspacesForLocation(Coordinate coord)
        {
            List<List<MetaDataResult>> result = null;

            if (Suas.ShowOnMap == true)
            {
                result = ContextOptionsForm.GetAirspacesForLocation(coord, MET.ActiveSuas.ClickableLayer);
                _areMetsFound = result.Count > 0;
            }

            // SUAs are checked ahead of the regular airspace layers.
            if (result == null || result.Count == 0)
            {
                result = ContextOptionsForm.GetAirspacesForLocation(coord, Map.VectorLayer.AirspaceLayers);
            }

            return result;
        }

        /// <summary>
        /// Gets metadata for the map's bounding rectangle around the point. It keeps only shapes
        /// that really contain it and, when a low-altitude threshold is set, drops SUAs whose floor
        /// is given in feet above that threshold. The kept results are then wrapped one per list,
        /// or grouped by name and layer. The layers list must have at least one entry.
        /// </summary>
        public static List<List<MetaDataResult>> GetAirspacesForLocation(Coordinate coord, List<AviationMap.IClickableLayer> layers)
        {
            GeoRectangle bounds = CurrentState.AviationMap._map.FindBoundingRectangle(coord);
            var metaDataResults_raw = new List<MetaDataResult>(CurrentState.AviationMap.GetMetaData(bounds, false, layers).ToFlatList());
            
            if (metaDataResults_raw.Count > 0)
            {
                // SUAs get a post-filter so they behave kindly to the map symbols.
                bool removeHighSuas = CurrentState.Settings.SUA_LowAltThreshold._Feet > 0;
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = metaDataResults_raw.Count - 1; i >= 0; --i)
                {
                    var result = metaDataResults_raw[i];
                    GeoShape shape = result.Shape;

                    if (shape is Airspace.SUA suaInfo
                        && removeHighSuas
                        && suaInfo.LowAltitude.IsValid 
                        && suaInfo.LowAltitude.Feet > CurrentState.Settings.SUA_LowAltThreshold.Feet
                        && ((suaInfo.LowAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != Airspace.AltitudeType.None))
                    {
                        metaDataResults_raw.RemoveAt(i);
                        continue;
                    }

                    var contains = false;
                    // The point must fall inside at least one part's polygon; the part's bounding
                    // rectangle is passed along with its points.
                    foreach (var part in shape.Parts)
                    {
                        var partTemp2 = new GeoRectangle(part.Points);
                        if (GeoPoly.ContainsCoordinate(coord, partTemp2, part.Points))
                        {
                            contains = true;
                            break;
                        }
                    }

                    if (!contains)
                        metaDataResults_raw.RemoveAt(i);
                }
            }

            List<List<MetaDataResult>> results = null;

            // Want each result as an individual object.
            if (layers[0].ToString().Contains("'MET'"))
            {
                results = new List<List<MetaDataResult>>();
                
                foreach (MetaDataResult mdr in metaDataResults_raw)
                {
                    var subList = new List<MetaDataResult>();
                    subList.Add(mdr);
                    results.Add(subList);
                }
            }
            // Group unlike results with same ID.
            else
            {
                // Other layers group by comparable name plus layer text, so pieces of one airspace
                // share a page. Shapes without a name are left out, and long TFR names are
                // shortened on the shape itself.
                var groupings = new Dictionary<string, List<MetaDataResult>>();

                foreach (MetaDataResult result in metaDataResults_raw)
                {
                    GeoShape shape = result.Shape;
                    if (!string.IsNullOrEmpty(shape.Name))
                    {
                        if (shape.ShapeType == GeoShape.Type.TFR && shape.Name.Contains("Temporary flight restrictions"))
                            shape.Name = shape.Name.Replace("Temporary flight restrictions", "TFR");

                        string key = Airspace.DetermineComparableName(shape.IdName) +" (" + result.Layer.ToString() +")";
                        List<MetaDataResult> mdrSet;

                        if (!groupings.TryGetValue(key, out mdrSet))
                        {
                            mdrSet = new List<MetaDataResult>();
                            groupings.Add(key, mdrSet);
                        }

                        mdrSet.Add(result);
                    }
                }

                results = new List<List<MetaDataResult>>(groupings.Values);
            }

            return results;
        }

        /// <summary>
        /// Finds the nearest fix and its pixel distance, giving the fix both as the return value
        /// and through closestFix. It uses the fixes the navaid layer already found when there are
        /// any, otherwise a database query for one fix within the far count. 40 ft is taken off the
        /// distance, floored at 0, and pixels are rounded to nearest. Example: 1040 ft at 50 ft per
        /// pixel gives (1000 + 25) / 50 = 20. A fix beyond the allowed count is dropped.
        /// </summary>
        public static NavDB.FixInfo FindClosestFixInfo(Coordinate coord, out NavDB.FixInfo closestFix, out PixelCount pixelsAway)
        {
            Distance closestDist = Distance.MaxValue;
            closestFix = null;
            pixelsAway = PixelCount.MaxValue;

            // Far is allowed when fixes are drawn on the map, or when the database query is used;
            // the cached path with fixes hidden allows only the standard count.
            PixelCount maxPixelDistance = CurrentState.Settings.ShowFixesOnMap ? PixelCount.Far : PixelCount.Standard;
            Distance dispPixelDist = CurrentState.AviationMap.ApproxDistancePerPixelX(coord);

            //
            // Optimized iteration on already-cached values.
            if (NavDB.NavaidLayer.Instance != null && NavDB.NavaidLayer.Instance.FixesFound.Count > 0)
            {
                foreach (NavDB.FixInfo.SearchResult sr in NavDB.NavaidLayer.Instance.FixesFound)
                {
                    var dist = Utilities.Geo.FindDistance(sr.ObjectLocation, coord, false);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestFix = sr.Fix;
                    }
                }
            }
            else
            {
                maxPixelDistance = PixelCount.Far;
                List<NavDB.FixInfo.SearchResult> fixes = NavDB.Find.FixesByLocation(coord, maxPixelDistance, 1);
                if (fixes.Count > 0)
                {
                    closestFix = fixes[0].Fix;
                }
            }

            if (closestFix != null)
            {
                closestDist = coord.FindDistance(closestFix.Location);

                const int FixCenterAdjustment = 40;
                closestDist.Feet = Math.Max(0, closestDist.Feet - FixCenterAdjustment);

                pixelsAway = new PixelCount((closestDist.Feet + (dispPixelDist.Feet >> 1)) / dispPixelDist.Feet);
            }


            if (closestFix != null)
            {
                if (pixelsAway.Value > maxPixelDistance.Value)
                {
                    pixelsAway = PixelCount.MaxValue;
                    closestFix = null;
                }
            }

            return closestFix;
        }

        /// <summary>
        /// Returns an empty NavaidInfo, never null, when nothing is found or the waypoint is a fix,
        /// while the out parameter may stay null. The search radius is the far count in feet,
        /// raised to 10 NM when that is under 60000 ft. Pixels are rounded to nearest, as for
        /// fixes.
        /// </summary>
        public NavDB.NavaidInfo FindClosestNavaid(Coordinate coord, out NavDB.NavaidInfo closestNavaid, out PixelCount pixelsAway)
        {
            pixelsAway = PixelCount.MaxValue;
            closestNavaid = null;
            Distance closestDist = Distance.MaxValue;

            // Check whether the current waypoint is the closest navaid to query point.
            if (this.Waypoint != null && this.Waypoint.Type == lorriRo.Waypoint.WaypointType.Fix)
                return new NavDB.NavaidInfo();

            if (coord.IsValid)
            {
                Distance searchRadius = NavDB.Find.ConvertPixelsToDist(coord, PixelCount.Far);

                // Give a little wiggle-room for navaids.
                if (searchRadius.Feet < 60000)
                    searchRadius = Distance.FromNauticalMiles(10);

                var navaids = NavDB.Find.NavaidsByLocation(coord, searchRadius, 1, vorsOnly: false);
                if (navaids.Count > 0)
                {
                    closestNavaid = navaids[0].Navaid;
                    Distance dispPixelDist = CurrentState.AviationMap.ApproxDistancePerPixelX(coord);

                    closestDist = coord.FindDistance(closestNavaid.Location);
                    pixelsAway = new PixelCount((closestDist.Feet + (dispPixelDist.Feet >> 1)) / dispPixelDist.Feet);
                }
            }

            if (closestNavaid == null)
            {
                closestNavaid = new NavDB.NavaidInfo();
            }

            return closestNavaid;
        }

        /// <summary>
        /// Measures screen distance from the tapped pixel to where each report was last drawn,
        /// skipping grounded traffic at zoom 10 or more. Reports within the standard count are
        /// returned closest first, with the closest one and its distance as outputs. Each visited
        /// report's distance is written to PixelsFromClickPoint, which the sort uses.
        /// </summary>
        static public List<TrafficReport> FindNearbyTraffic(Point queryPoint, out TrafficReport closestReport, out PixelCount pixelsAway)
        {
            closestReport = null;
            pixelsAway = PixelCount.MaxValue;
            bool ignoreGrounded = AviationMap.Instance.ZoomLevel >= 10;
            List<TrafficReport> trafficReports = new List<TrafficReport>();
            //
            // Find the closest traffic within a certain proximity.
            if (TrafficReport.ExistingReports.Count > 0)
            {
                int maxPixelDistance = PixelCount.Standard.Value;
                int closestDist = int.MaxValue;
                
                // Reports are read under a lock on the shared collection.
                Lock.Execute(TrafficReport.ExistingReports, "ContextMenuController.FindTraffic", () =>
                {
                    foreach (var kvp in TrafficReport.ExistingReports)
                    {
                        var distSq = (int)MathUtil.FindPointDistance(queryPoint, kvp.Value.LastRenderedScreenPosition);
                        TrafficReport traf = kvp.Value;
                        if (ignoreGrounded && traf.IsOnGround)
                            continue;
                        traf.PixelsFromClickPoint = distSq;
                        if (distSq <= maxPixelDistance)
                        {
                            if (distSq < closestDist)
                                closestDist = distSq;

                            trafficReports.Add(traf);
                        }
                    }
                }, 300);

                trafficReports.Sort(ContextOptionsForm.CompareClickedTraffic.Instance);
            }

            if (trafficReports.Count > 0)
            {
                closestReport = trafficReports[0];
                pixelsAway = new PixelCount(closestReport.PixelsFromClickPoint);
            }

            return trafficReports;
        }

        /// <summary>
        /// Skips drawing during a pinch or while the layer manager's base zoom is not 1, then
        /// measures the pixel size at the form's point again before drawing the highlight.
        /// </summary>
        private static void ImageManager_FinalDraw(ImageLayerManager ilm)
        {
            if (Instance == null)
                return;

            AviationMap map = AviationMap.Instance;
            if (map.IsPinchInProgress || ilm.BaseZoom != 1.0)
                return;

            CurrentPixelSize = map.ApproxDistancePerPixelX(Instance.Coordinate);
            Instance._HighlightSelection(ilm);
        }

        internal ObjectHightLighter Highlighter
        {
            get { return HL; }
        }

        /// <summary>
        /// Draws the map highlight for the selected tab and returns whether something was drawn.
        /// Nothing is drawn over a full-screen EFIS or before the tab panel exists. Highlight lines
        /// start at the form's centre, and HalfFormWidth gets a quarter of the width: 320 px gives
        /// 80.
        /// </summary>
        private bool _HighlightSelection(ImageLayerManager ilm)
        {
            if (EFIS.Instance.IsActive && EFIS.Instance.IsFullScreen)
                return false;

            if (_panel == null)
                return false;

            TabOption tab = _panel.SelectedTab;
            HL.IsQuickDraw = CurrentState.AviationMap.QuickDrawMode;

            int halfWidth = Width >> 1;
            int halfHeight = Height >> 1;
            int centerX = Location.X + halfWidth;
            int centerY = Location.Y + halfHeight;
            HL.LineStart = new SKPoint(centerX, centerY);
            HL.HalfFormWidth = halfWidth >> 1;

            // Airport tab: highlights the selected airport. Below zoom 12 it adds a 20-foot
            // circle, and below zoom 8 it also draws the nav highlight if no line was drawn. With
            // no airport it falls back to the nav highlight.
            if (tab == _tabAirport)
            {
                if (SelectedAirport.IsValid)
                {
                    if (HL.HighlightAirport(ilm, SelectedAirport, IsAirportFuelPriceSelected))
                    {
                        if (CurrentState.AviationMap.ZoomLevel < 12)
                        {
                            if (!HL.DidDrawLine && CurrentState.AviationMap.ZoomLevel < 8)
                                _HighlightNav(ilm);

                            HL.DrawCircle(ilm, SelectedAirport.Location, 20, 2, true, false);
                        }
                        return true;
                    }
                }
                else
                {
                    return _HighlightNav(ilm);
                }
                return false;
            }

            if (tab == _tabWX)
                return _HighlightWX(ilm);

            if (tab == _tabAirspace)
                return _HighlightAirspace(ilm);

            if (tab == _tabNav)
            {
                bool result = _HighlightNav(ilm);

                // With geohash phrases on and the map idle at base zoom, the phrase cell's outline
                // is drawn in red, closing back on its first corner.
                if (CurrentState.Settings.GeoHashPhrasesOn && ilm.BaseZoom == 1.0 && !AviationMap.Instance.IsMouseDown)
                {
                    Utilities.GeohashPhraseEncoder.GeohashPhraseInfo phrase = NavPanel.GeoHashPhrase;
                    Coordinate[] corners = { phrase.TopLeft, phrase.TopRight, phrase.BottomRight, phrase.BottomLeft, phrase.TopLeft };
                    SKPoint[] points = new SKPoint[5];
                    Map.Drawing.FastGeopointArraytoPointArray(corners, ref points, AviationMap.Instance._map.Projection, false);
                    ilm.MergedImageG.DrawLines(iPens.Red_Width2, points);
                }
                return result;
            }

            return tab == _tabTraffic && _HighlightTraffic(ilm);
        }

        /// <summary>
        /// Circles the METAR station, or else the TAF station with a larger circle, and falls back
        /// to the nav highlight.
        /// </summary>
        private bool _HighlightWX(ImageLayerManager ilm)
        {
            if (SelectedMetar.IsValid)
            {
                HL.DrawCircle(ilm, SelectedMetar.Location, 5000, 11);
                return true;
            }

            if (SelectedTAF.IsValid)
            {
                HL.DrawCircle(ilm, SelectedTAF.Location, 10000, 15);
                return true;
            }

            return _HighlightNav(ilm);
        }

        /// <summary>
        /// The airspace outlines are drawn only while the highlighted shapes match the current map
        /// scale and centre. The outline pen goes first and the main pen on top, clipped to the
        /// EFIS map area when EFIS is active, with the shared list locked. A circle at the point is
        /// drawn in every case.
        /// </summary>
        private bool _HighlightAirspace(ImageLayerManager ilm)
        {
            if (Instance.AirspacesFound.Count == 0)
            {
                HL.DrawCircle(ilm, Instance.Coordinate, 40, 4);
                return true;
            }

            if (LineShapeSectorLayer.HighlightedScale == CurrentState.AviationMap.Scale
                && LineShapeSectorLayer.HighlightedCoord == CurrentState.AviationMap.CenterLocation)
            {
                Graphics g = ilm.MergedImageG;
                bool isEfis = EFIS.Instance.IsActive;
                try
                {
                    LineShapeSectorLayer.IsDrawingHighlightedShapesNow = true;
                    if (isEfis)
                    {
                        Rectangle mapArea = EFIS.Instance.GetMapArea();
                        g.SetClipRegion(mapArea);
                    }

                    lock (LineShapeSectorLayer.HighlightedShapes)
                    {
                        if (_path == null)
                            _path = new SKPath();

                        foreach (GeoShape shape in LineShapeSectorLayer.HighlightedShapes)
                        {
                            foreach (GeoShape.Part part in shape.Parts)
                            {
                                _path = part.SKPath;
                                if (_penOutline != null)
                                    g.Canvas.DrawPath(_path, _penOutline.CurrentPen.Paint);
                                g.Canvas.DrawPath(_path, _pen.CurrentPen.Paint);
                            }
                        }
                    }
                }
                finally
                {
                    if (isEfis)
                        g.ClearClipRegion();
                    LineShapeSectorLayer.IsDrawingHighlightedShapesNow = false;
                }
            }

            HL.DrawCircle(ilm, Instance.Coordinate, 40, 4);
            return true;
        }

        /// <summary>
        /// The point circle is size 9, or 3 when a waypoint circle is drawn and the point is not on
        /// the closest fix. A shown fuel price gets a circle sized from its box's half diagonal
        /// plus 4 px. Example: a 40 x 20 box gives sqrt(20*20 + 10*10) = 22, plus 4 = 26 px, or
        /// 1300 ft at 50 ft per pixel.
        /// </summary>
        private bool _HighlightNav(ImageLayerManager ilm)
        {
            int circleSize = 9;

            if (SelectedAirport.IsValid && IsAirportFuelPriceSelected && FuelPriceLayer.Instance.Enabled)
            {
                Size priceSize = FuelPriceLayer.LastRectangleSize;
                int halfWidth = priceSize.Width >> 1;
                int halfHeight = priceSize.Height >> 1;
                int radiusFeet = (4 + (int)Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight)) * CurrentPixelSize.Feet;
                HL.DrawCircle(ilm, SelectedAirport.Location, radiusFeet, 10, true, false);
            }
            else if (Instance.Waypoint != null && !Instance.Waypoint.IsPseudoWaypoint)
            {
                if (this.Coordinate != Instance.Waypoint.Location)
                {
                    int waypointSize = iFonts.IsLayoutEnlarged ? 10 : 8;
                    HL.DrawCircle(ilm, Instance.Waypoint.Location, 400, waypointSize, true, false);

                    if (ClosestFix == null || ClosestFix.Location != this.Coordinate)
                        circleSize = 3;
                }
            }
            else if (Instance.Marker != null)
            {
                int markerSize = iFonts.IsLayoutEnlarged ? 12 : 10;
                HL.DrawCircle(ilm, Instance.Marker.Location, 40, markerSize, true, false);
            }

            HL.DrawCircle(ilm, Instance.Coordinate, 7, circleSize);
            return true;
        }

        /// <summary>
        /// A stale report clears the selection and closes the form. The outline is drawn only if it
        /// was rendered for the current scale and centre. The circle is centred on the outline's
        /// bounds with radius half the diagonal plus 7, or at the report's position with radius 10
        /// when there is no outline. Example: bounds 30 x 40 give 25 + 7 = 32.
        /// </summary>
        private bool _HighlightTraffic(ImageLayerManager ilm)
        {
            SKPoint[] outline = TrafficReport.SelectedReportOutline;
            TrafficReport report = TrafficReport.SelectedReport;

            if (!CurrentState.Settings.ShowTrafficOnMap)
                return false;

            if (report == null)
                return _HighlightNav(ilm);

            if (report.IsStale)
            {
                TrafficReport.SelectedReport = null;
                UI.Instance.HideContextOptions();
                return false;
            }

            if (TrafficReport.IsSelectedReportOnScreen
                && TrafficReport.LastRenderedMapScale == CurrentState.AviationMap.Scale
                && TrafficReport.LastRenderedMapCoordinate == CurrentState.AviationMap.CenterLocation)
            {
                if (_penOutline != null)
                {
                    ImageUtility.Color565 outlineColor = ImageUtility.Color565.FromColor(_penOutline.CurrentColor);
                    ImageUtility.DrawLines(ilm.MergedImageG, outlineColor, outline, (int)_penOutline.Width, true);
                }

                ImageUtility.Color565 color = ImageUtility.Color565.FromColor(_pen.CurrentColor);
                ImageUtility.DrawLines(ilm.MergedImageG, color, outline, (int)_pen.Width, true);
            }

            int radius = 10;
            int x, y;
            if (outline != null)
            {
                Rectangle bounds = MathUtil.FindBoundingRectangle(outline).ToSD();
                int halfWidth = bounds.Width >> 1;
                int halfHeight = bounds.Height >> 1;
                x = bounds.X + halfWidth;
                y = bounds.Y + halfHeight;
                radius = (int)Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
                radius += 7;
            }
            else
            {
                CurrentState.AviationMap._map.Projection.CoordToScreenXY(report.Location, out x, out y);
            }

            CurrentState.App.LocationOfInterest.SetCoordinate(report.Location, "HighlightTraffic");
            HL.DrawCircle(ilm, x, y, radius, 10, false, true);
            return true;
        }

        /// <summary>
        /// Sorts traffic by pixel distance from the tap, closest first.
        /// </summary>
        class CompareClickedTraffic : IComparer<TrafficReport>
        {
            public static CompareClickedTraffic Instance = new CompareClickedTraffic();

            public int Compare(TrafficReport x, TrafficReport y)
            {
                return x.PixelsFromClickPoint.CompareTo(y.PixelsFromClickPoint);
            }
        }


        
        /// <summary>
        /// Airport tab: four buttons in two columns at the bottom, then a block of rows for the
        /// selected airport covering name, elevation, a runway or wind summary and clickable
        /// frequencies.
        /// </summary>
        public class AirportPanel : PanelContent
        {
            public const string PanelName = "Airport";

            iButton _BtnOptions;
            iButton _BtnViewPlates;

            public static PanelContent Create(ContextOptionsForm form)
            {
                return new AirportPanel(form);
            }

            private AirportPanel(ContextOptionsForm form)
                : base(PanelName, form, null)
            {
            }

            /// <summary>
            /// Rows shrink and buttons take half the width each; with 316 px that is (316 - 16) / 2
            /// = 150. Buttons are added only for a valid airport, but the rows are filled either
            /// way.
            /// </summary>
            protected override void _OnPopulateContent()
            {
                if (Form.SelectedAirport.IsValid)
                {
                    // Make the font smaller for this layout.
                    MaxRowHeight -= 8;
                    RowHeight -= 2;
                    ButtonWidth = (Width - 16) / 2;

                    int y = Height - BottomMargin + 2;
                    int col = 0;

                    AddButton("Flight\nPlanning", ref col, ref y, _FlightPlanning_Click, true, 2);

                    // Plate options are offered while a plate is showing with a current chart;
                    // otherwise plates, or just the diagram without an IFR license.
                    bool hasChartSetsToShow = (GeorefPlateLayer.ActiveLayer?.IsShowingPlate ?? false) ? GeorefPlateLayer.ActiveLayer.CurrentChart != null : false;
                    if (hasChartSetsToShow)
                    {
                        _BtnViewPlates = AddButton("Plate\nOptions", ref col, ref y, _ViewPlateOptions_Click, true, 2);
                    }
                    else
                    {
                        string btnText = License.Instance.IncludesIFR ? "View\nPlates" : "View\nDiagram";
                        _BtnViewPlates = AddButton(btnText, ref col, ref y, _ViewPlates_Click, true, 2);
                    }

                    string infoBtnText = Form.SelectedAirport.IsHeliport ? "Heliport\nInfo..." : "Airport\nInfo...";
                    iButton btnInfo = AddButton(infoBtnText, ref col, ref y, _MoreInfo_Click, true, 2);
                    btnInfo.Highlighted = true;

                    _BtnOptions = AddButton("More\nOptions", ref col, ref y, _Options_Click, true, 2);
                }
                _ShowAirport();
            }

            /// <summary>
            /// Removes the previous airport's labels, so switching airports can rebuild in place.
            /// It looks for a METAR within 3 NM, queues a chart content check, enables the plates
            /// button only when plates or a diagram exist, and resets the map's two plate-search
            /// times. It then lays out the rows.
            /// </summary>
            private void _ShowAirport()
            {
                if (_panel.DrawnControls != null)
                {
                    //
                    // Remove all labels.
                    for (int i = _panel.DrawnControls.Count - 1; i >= 0; --i)
                    {
                        if (_panel.DrawnControls[i] is lorriRo.Controls.iLabel)
                            _panel.DrawnControls.RemoveAt(i);
                    }
                }

                int y = TopMargin;

                Airport.Header airport = Form.SelectedAirport;

                // Get METAR if available.
                var list = CurrentState.WeatherController.MetarsGeoSearch(airport.Location, Distance.FromNauticalMiles(3));
                if(list.Count > 0)
                {
                    // The METAR's location is copied from the stub before the text and details are
                    // parsed.
                    _metarStub = list[0];
                    _metar = lorriRo.Weather.Metar.DeserializeItem(_metarStub);
                    _metar.Location = _metarStub.Location;

                    // Someday we'll serialize the parsed data and we can get rid of these calls to Parse.
                    _metar.Parse(_metar.Text);
                    _metar.ParseDetails();
                }

                Platform.Instance.QueueStreamingRequest("QV.AptPanel.Init",
                    () => new AirportCharts.ContentCheck(airport.AirportCode, airport.State, true));


                if (this._BtnViewPlates != null)
				{
					if(airport.MoreInfo.HasDiagram || airport.MoreInfo.HasPlates)
						this._BtnViewPlates.Enabled = true;
					else
						this._BtnViewPlates.Enabled = false;
				}

                AviationMap.Instance._map.TimeToSearchForClosestAirportToCenter = Time.Zero;
                Charts.Controller.PlateOverlay.Layer.TimeToCheckForNextPlate = Time.Zero;

                if (CurrentState.Settings.ShowPlatesOnMap)
                {
                    Charts.Controller.AutoShowLastSelectedPlate(airport, false);
                }

                // With no airport only a message row is shown, after the plate logic above has
                // already run.
                if (airport.IsNull)
                {
                    AddDataRow("No Airports found in vicinity.", PanelContent.ValueStyle.BackgroundBrush, PanelContent.ValueStyle.TextColor, PanelContent.ValueStyle.Font, ref y);

                    return;
                }

                Airport.Details details = airport.MoreInfo;
                Airport.SelectedAirport = details;

                // Names of 18 or more characters are abbreviated, then cut to 16 characters plus
                // "..." if still too long. Example: a 25-character name that stays 20 after
                // abbreviation becomes 19 characters.
                string airportName_adj = (string)airport.AirportName;
                if (airportName_adj.Length >= 18)
                {
                    airportName_adj = airportName_adj.Replace("AIRPORT", "APT");
                    airportName_adj = airportName_adj.Replace("METROPOLITAN", "METRO");
                    airportName_adj = airportName_adj.Replace("COUNTY", "CNTY");

                    if (airportName_adj.Length >= 18)
                        airportName_adj = airportName_adj.Substring(0, 16) + "...";
                }

                // Header colour shows whether the airport has a tower.
                _headerBackgroundBrush = details.HasATC == Bool3.Yes ? ControlledAirportBrush : UncontrolledAirportBrush;

                // Title
                AddHeaderRow(airport.AirportCode.ToString(), airportName_adj, ref y, RowHeight);

                AddDataRow("Elev.", airport.MoreInfo.Elevation.ToString() + " ft", ref y);

                // Runway Info
                _AddRunwayContent(details, ref y);
                AddDisplayFreqs(details, ref y);
                
                if (Form._wasOnShowingCalled)
                {
                    Form.DrawnPanel.Draw("SelectedAirportChanged");
                }
            }

            Weather.Metar.Stub _metarStub;
            Weather.Metar _metar;

            /// <summary>
            /// Without a METAR with winds, or for a heliport, the row shows the longest runway's
            /// ID, surface and size and stops. With winds, the row's header becomes a "Rwy" button
            /// that opens the runway view. The best runway for the wind is drawn with its wind
            /// arrow, length, surface and wind speed.
            /// </summary>
            private void _AddRunwayContent(Airport.Details details, ref int y)
            {
                if (details.Runways.Count == 0)
                    return;

                // Label runways AND calcs.
                iLabel rwLbl = AddDataRow("Rwy", "", ref y, MaxRowHeight, 2*RowHeight);

                // Determine wind conditions.
                AirportRunway windRunway = null;
                Angle hdg = Angle.Null;
                Weather.Metar.ParsedWinds winds = null;
                if (_metar != null && _metar.Winds != null && !details.IsHeliport)
                {
                    winds = _metar.Winds;
                    hdg = winds.Winddir;
                }
                else
                {
                    windRunway = details.LongestRunway;
                    string runwayInfo =  
                        windRunway.RunwayIDPair + ", " + windRunway.SurfaceType1.ToString()
                        + "\n" + windRunway.Length.Feet + " x " + windRunway.Width.Feet + " ft";

                    rwLbl.Text = runwayInfo;
                    return;
                }

                // Calm wind leaves no heading, so the best-runway choice ignores direction.
                if (winds.WindSpeed == 0 && winds.GustSpeed == 0)
                    hdg = Angle.Null;

                
                _lastHdrLabel.Text = null;
                var button = _lastHdrLabel.AddControl<lorriRo.Controls.iButton>(
                     new lorriRo.Controls.iButton(
                         "Rwy", 
                         new System.Drawing.Rectangle(3, 3, _lastHdrLabel.Width - 6, _lastHdrLabel.Height - 6)));
                button.Highlighted = true;
                button.Click += RunwyInfo_Click;

                windRunway = details.GetBestRunway(hdg, AircraftProfile.Current);

                AirportRunway.DirectionalRunway dr1;
                // The runway end within 90° of the wind direction is used, otherwise the
                // reciprocal; with no heading the base end is used.
                if (hdg.IsNull)
                    dr1 = windRunway.BaseDirection;
                else if (Math.Abs((hdg - windRunway.BaseDirection.TrueAngle).Degrees) < 90)
                    dr1 = windRunway.BaseDirection;
                else
                    dr1 = windRunway.ReciprocalDirection;

                // Label for Runway.
                int rwyWidth = 52;

                rwLbl.Click += RunwyInfo_Click;
                rwLbl.IsClickable = true;
                Form.MakeControlAbleToDragForm(rwLbl);

                iFont idFont = iFonts.Tahoma16Bold;
                iFont unitFont = iFonts.Tahoma11;

                Rectangle locRwLbl = new Rectangle(2, 2, rwyWidth, 2 * RowHeight - 2);
                iDynamicImageBox fg = rwLbl.AddControl<iDynamicImageBox>(new iDynamicImageBox(locRwLbl, null, _DrawRunway));
                fg.Tag = new ContextOptionsForm.AirportPanel.RunwayInfo
                {
                    DR1 = dr1,
                    Surface = windRunway.SurfaceType1
                };

                //
                // Runway Length
                Rectangle nextArea = locRwLbl;
                nextArea.Y = locRwLbl.Top + RowHeight + 1;
                nextArea.X = locRwLbl.Right;
                nextArea.Height = RowHeight - 2;
                nextArea.Width = rwLbl.Width - nextArea.X;

                // Surface name comes from the SurfaceTypes table indexed by the enum's byte value.
                string surface = Airport.SurfaceTypes[(byte)windRunway.SurfaceType1];

                string lenStr = windRunway.Length.Feet.ToString() + "', " + surface;
                // If the length and surface text is too wide for the space, the font drops one
                // size and the label moves down 1 px.
                if (idFont.MeasureText(lenStr).Width >= (nextArea.Width - 2))
                {
                    idFont = iFonts.Tahoma14Bold;
                    nextArea.Y += 1;
                }

                var ctr4 = _AddNonScaledLabel(rwLbl, new iLabel(lenStr, nextArea, 0, idFont, null, iColors.Black));
                ctr4.TextYOffset = -3;
                ctr4.IsFontScalingDisabled = true;
                ctr4.IsTextFittingDisabled = true;

                //
                // Wind speed
                idFont = iFonts.Tahoma18Bold;
                
                Rectangle nextArea2 = locRwLbl;
                nextArea2.X = locRwLbl.Right + 5;
                nextArea2.Y = 0;
                nextArea2.Width = rwLbl.Width - nextArea2.X - 1;
                nextArea2.Height = RowHeight - 2;

                string windState;
                // Gusts show as a range, for example "12-20"; otherwise only the steady speed.
                if (winds.GustSpeed > winds.WindSpeed)
                    windState = winds.WindSpeed + "-" + winds.GustSpeed;
                else
                    windState = winds.WindSpeed.ToString();

                int strWidth = idFont.MeasureText(windState).Width;
                nextArea2.Width = strWidth + 3;
                _AddNonScaledLabel(rwLbl, new iLabel(windState, nextArea2, 0, idFont, null, iColors.Blue_Darker));

                nextArea2.X = nextArea2.Right;
                nextArea2.Width = 30;
                nextArea2.Y += 2;

                _AddNonScaledLabel(rwLbl, new iLabel("kts", nextArea2, 0, unitFont, null, iColors.Blue_Darker)); 
            }

            /// <summary>
            /// Tag given to the runway drawing box: the end to draw and the surface.
            /// </summary>
            private class RunwayInfo
            {
                public AirportRunway.DirectionalRunway DR1;
                public Airport.Surface_Type Surface;
            }

            /// <summary>
            /// Runway outline points, computed on the first draw and reused afterwards.
            /// </summary>
            private System.Drawing.Point[] _rnwyPoints;
            private System.Drawing.Point[] _rnwyIdPts;
            private System.Drawing.Point[] _rnwyArrowPts;
            private System.Drawing.Rectangle _rnwyIdArea;

            private iDynamicImageBox _relWindArrow1;

            /// <summary>
            /// Draws a runway glyph: a surface-coloured upper part with centre dashes, a green
            /// lower part with the runway ID, and an outline. If a METAR is present it adds a wind
            /// arrow relative to the runway, or "var" when the direction is unknown or the wind is
            /// calm.
            /// </summary>
            private void _DrawRunway(iControl ctrl, Graphics gpx, Bitmap bitmap, Point offset)
            {
                const int windArrowRadius = 10;
                const int arrowCircleRadius = 3;
                const int arrowCircleOffset = 6;
                const int arrowArrowLength = 9;
                const int windArrowArrowOffset = 40;

                var y = offset.Y;
                var half = y + RowHeight;

                // These will get cleared each population.
                if (_rnwyPoints == null)
                {
                    var bottom = y + ctrl.Height - 1;
                    var margin = 5;
                    var right = offset.X + ctrl.Width - margin;
                    var left = offset.X + margin;

                    var bottomRight = offset.X + ctrl.Width - 1;
                    var bottomLeft = offset.X;

                    var margin3 = 3;
                    var right3 = offset.X + ctrl.Width - margin3;
                    var left3 = offset.X + margin3;

                    // Top Left, Top Right, Bottom Right, Bottom Left
                    _rnwyPoints = new System.Drawing.Point[]
                    {
                        new System.Drawing.Point(left, y),
                        new System.Drawing.Point(right, y),

                        new System.Drawing.Point(bottomRight, bottom),
                        new System.Drawing.Point(bottomLeft, bottom),

                        new System.Drawing.Point(left, y)
                    };

                    _rnwyIdPts = new System.Drawing.Point[]
                    {
                        new System.Drawing.Point(left3, half),
                        new System.Drawing.Point(right3, half),

                        new System.Drawing.Point(bottomRight, bottom),
                        new System.Drawing.Point(bottomLeft, bottom),

                        new System.Drawing.Point(left3, half)
                    };

                    _rnwyArrowPts = new System.Drawing.Point[]
                    {
                        new System.Drawing.Point(left, y),
                        new System.Drawing.Point(right, y),

                        new System.Drawing.Point(right3, half),
                        new System.Drawing.Point(left3, half),

                        new System.Drawing.Point(left, y)
                    };

                    _rnwyIdArea = new Rectangle(left3, half, ctrl.Width - (2 * margin3), bottom - half);
                }

                var dr = ctrl.Tag as ContextOptionsForm.AirportPanel.RunwayInfo;
                var runway = dr.DR1;

                ContextOptionsForm.RunwayInfoPanel.PenBrush penBrush;
                var bgBrush = RunwayInfoPanel.GetSurfaceColor(dr.Surface, out penBrush);

                gpx.FillPolygon(bgBrush, _rnwyArrowPts);

                int x2 = offset.X + (ctrl.Width >> 1);
                int y2a = y + 2;
                int y2b = y2a + 10;

                iPen penTrack = RunwayInfoPanel.LinePen;
                penTrack.Width = 4;
                // Dashes are 10 px long every 16 px, starting at width 4 and getting 1 px wider
                // each time; the last is cut to end just above the middle. Example: half = y + 28
                // gives dashes y+2..12 at width 4 and y+18..27 at width 5.
                while (y2a < half)
                {
                    gpx.DrawLine(penTrack, x2, y2a, x2, y2b);
                    y2a += 16;
                    y2b += 16;

                    if (y2a >= half)
                        break;
                    if (y2b >= half)
                        y2b = half - 1;

                    ++penTrack.Width;
                }

                var idBG = CurrentState.IsNightMode ? iBrushes.Green_Light : iBrushes.Green_PlaneIcon;

                gpx.FillPolygon(idBG, _rnwyIdPts);
                gpx.DrawLines(iPens.Black, _rnwyIdPts);
                
                gpx.DrawLines(iPens.Black_Width2, _rnwyPoints);

                iFont.Drawing.DrawText(runway.ID, iFonts.Tahoma16Bold, bitmap, iColors.Black, _rnwyIdArea, true, 1f);


                if (_metar == null)
                    return;


                //
                // Wind arrow
                Angle rwyHeading = runway.TrueAngle;

                Angle windDir = _metar.Winds.Winddir;
                if (windDir.IsValid)
                {
                    // The reported direction is turned 180° so the arrow points where the wind
                    // blows, and the angle relative to the runway heading sets its rotation.
                    windDir.DegreesD += 180.0; // To be pointing in the direction the wind is blowing.
                    windDir.Normalize();
                }

                Angle wind = windDir.IsValid && (_metar.Winds.WindSpeed != 0 || _metar.Winds.GustSpeed != 0) 
                    ? windDir - rwyHeading : Angle.Null;

                if (wind.IsNull)
                {
                    iFont.Drawing.DrawText("var", iFonts.Tahoma13Bold, bitmap, iColors.Red_Dark, offset.X + 7, offset.Y + 1);
                    return;
                }

                Angle windAngle = wind;
                // The shaft runs through the centre 10 px each way; a dot marks the tip, and two 9
                // px barbs at ±40° sit at the other end.
                System.Drawing.Point windPt = MathUtil.Rotate(0, windArrowRadius, windAngle);

                iPen windPen = penBrush.Pen;

                Point center = new Point(offset.X + (ctrl.Width >> 1), offset.Y + 2 + (ctrl.Height >> 2));

                Point circlePos = new Point(center.X - windPt.X, center.Y - windPt.Y);
                Point arrowTip = new Point(center.X + windPt.X, center.Y + windPt.Y);
                
                gpx.DrawLine(windPen, circlePos.X, circlePos.Y, arrowTip.X, arrowTip.Y);
                
                Rectangle arrowCirc = new Rectangle(arrowTip.X - arrowCircleRadius, arrowTip.Y - arrowCircleRadius, 
                    arrowCircleOffset, arrowCircleOffset);
                gpx.FillEllipse(penBrush.Brush, arrowCirc);

                windAngle.Degrees += windArrowArrowOffset;
                windPt = MathUtil.Rotate(0, arrowArrowLength, windAngle);
                gpx.DrawLine(windPen, circlePos.X, circlePos.Y, circlePos.X + windPt.X, circlePos.Y + windPt.Y);

                windAngle.Degrees -= (2 * windArrowArrowOffset);
                windPt = MathUtil.Rotate(0, arrowArrowLength, windAngle);
                gpx.DrawLine(windPen, circlePos.X, circlePos.Y, circlePos.X + windPt.X, circlePos.Y + windPt.Y);
            }


            /// <summary>
            /// Stores the airport as the pending runway view and reopens the form at the same point
            /// with the METAR stub as focus. The new form's OnConstruct then builds the runway
            /// view.
            /// </summary>
            private void RunwyInfo_Click(iControl ctrl, System.Drawing.Point mouseLoc)
            {
                s_ShowRunwaysNextTime = Form.SelectedAirport;
                UI.Instance.ShowContextOptions(Form.Coordinate, this._metarStub, isOnRouteLine: false, isMapClick: false);
            }


            /// <summary>
            /// Turns off fitting and scaling so the runway labels keep the fonts chosen here.
            /// </summary>
            private iLabel _AddNonScaledLabel(iContainerControl parent, iLabel child)
            {
                child.IsTextFittingDisabled = true;
                child.IsFontScalingDisabled = true;
                parent.AddControl<lorriRo.Controls.iLabel>(child);
                return child;
            }

            public static iBrush UncontrolledAirportBrush = iBrush.Create(new iColor(iColors.Purple_Dark, iColors.Purple_Dark));
            public static iBrush ControlledAirportBrush = iBrush.Create(new iColor(iColors.Blue_Dark, iColors.Blue_Darker));
            static iBrush _greenBG = iBrush.Create(new iColor(iColors.Green_PlaneIcon, iColors.Green));

            /// <summary>
            /// Adds one clickable row per frequency, 4 px lower when there are more than two. Long
            /// text is cut near a space with ".." added, at most 69 characters until one row needs
            /// a second line, then 19. Example: a 70-character entry with a space at index 62
            /// becomes 64 characters, and being over 19 makes that row rowHeight - 12 taller.
            /// </summary>
            private void AddDisplayFreqs(Airport.Details details, ref int y)
            {
                // Airport Freq Info
                List<Airport.Details.CommFrequency> freqs = new List<Airport.Details.CommFrequency>(details.GetCommFrequencies());
                int rowHeight = freqs.Count > 2 ? RowHeight - 4 : RowHeight;

                bool isMultiRow = false;

                foreach (var kvp in freqs)
                {
                    int realRowHeight = rowHeight;

                    string freq = kvp.Frequency;
                    const int NMaxLength = 69;

                    const int N1MLength = 19;
                    int maxLength = isMultiRow ? N1MLength : NMaxLength;
                    if (freq.Length > (maxLength - 5))
                    {
                        int minLength = MathUtil.Min(freq.Length - 1, maxLength);

                        int idx = freq.IndexOf(' ', maxLength - 8);
                        if (idx < (maxLength - 9))
                            idx = minLength;
                        if (idx > minLength)
                            idx = minLength;

                        if (idx < freq.Length - 1)
                        {
                            freq = freq.Substring(0, idx) + "..";
                        }

                        if (!isMultiRow && freq.Length > N1MLength)
                        {
                            isMultiRow = true;
                            realRowHeight += (rowHeight - 12);
                        }
                    }

                    var key = kvp.Type;
                    AddDataRow(key.ToString(), freq, ref y, realRowHeight, realRowHeight);
                    // The row's label opens airport info when clicked.
                    _lastHdrLabel.IsClickable = true;
                    _lastHdrLabel.TextColor = iColors.UI.TextLink_Dark;
                    _lastHdrLabel.Font = iFonts.Tahoma13BoldUnderlined;
                    _lastHdrLabel.Click += _lastHdrLabel_Click;
                }
            }

            /// <summary>
            /// Closes the form first when the search results view exists, then shows airport info.
            /// </summary>
            private void _lastHdrLabel_Click(iControl ctrl, Point mouseLoc)
            {
                if (SearchResultsView.Instance != null)
                    Form.Close();
                if (Form.SelectedAirport.IsValid)
                    UI.Instance.DisplayAirportInfo(Form.SelectedAirport);
            }



            /// <summary>
            /// Opens the airport options menu at the tap, turned from panel to screen coordinates
            /// by adding the form's location.
            /// </summary>
            private void _Options_Click(iControl btn, Point mouseLoc)
            {
                Airport.Header airport = Form.SelectedAirport;
                if (airport.IsNull)
                    return;

                mouseLoc.X = mouseLoc.X + Form.Location.X;
                mouseLoc.Y = mouseLoc.Y + Form.Location.Y;

                PopupMenu menu = new PopupMenu("Airport Options", airport.Location, mouseLoc, Form);

                menu.AddItem("Search Nearby", null, _SearchNearby);
                menu.HighlightLastItem();

                menu.AddItem<Airport.Header>("Extend Runways", "ExtendedRunways", airport, _SelectExtendedRunways);

                if (airport.MoreInfo.HasRealviewImage)
                    menu.AddItem<Airport.Header>("Zoom to Airport RealView", "Zoom", airport, _ZoomToAirport);
                else if (airport.MoreInfo.HasDiagram)
                    menu.AddItem<Airport.Header>("Zoom to Airport Diagram", "Chart_AirportDiagram_G", airport, _ZoomToAirport);


                menu.AddItem("Add Custom Waypoint", "CustomLocation", _SelectEditCustomWaypoint);

                menu.Show();
            }

            private void _SelectEditCustomWaypoint(Coordinate coord, Point mouseLoc, object tag)
            {
                UI.Instance.CustomLocationForm_Show(CurrentState.AppForm, coord, null, null, false);
            }

            private void _SelectMeasureDistance(Coordinate coord, Point mouseLoc, object args)
            {
                var contextForm = Form;
                NavPanel.SelectMeasureDistance(contextForm);
            }

            private void _ZoomToAirport(Coordinate coord, Point mouseLoc, Airport.Header airport)
            {
                CurrentState.AviationMap.ZoomToAirportView(airport);
                Form.Close();
            }

            private void _SelectExtendedRunways(Coordinate coord, Point mouseLoc, Airport.Header airport)
            {
                FlightPlan.ExtendRunway_SelectRunway(mouseLoc, airport);
            }

            /// <summary>
            /// The airport is read before closing so the nearby search centres on it.
            /// </summary>
            private void _SearchNearby(Coordinate coord, Point mouseLoc, object tag)
            {
                Airport.Header closestAirport = Form.SelectedAirport;

                Form.Close();
                NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.FilteredAirports;
                NavDB.Find.ShowNearbySearchResults(closestAirport.Location);
            }

            /// <summary>
            /// Changes the selected airport, pans to it if it is off the map, and rebuilds the
            /// rows.
            /// </summary>
            private void _SelectNearbyAirport(Coordinate coord, Point mouseLoc, int index)
            {
                Form.SelectedAirportIndex = index;

                Airport.Header airport = Form.SelectedAirport;
                if (airport.IsValid)
                {
                    if (!CurrentState.AviationMap._map.MapInfo.ExtendedGeoMbr.ContainsCoord(airport.Location))
                        CurrentState.AviationMap.ShowOnMap(airport.Location, false);
                }

                _ShowAirport();
            }


            private void _MoreInfo_Click(iControl btn, Point mouseLoc)
            {
                if(SearchResultsView.Instance != null)
                    Form.Close();

                if (Form.SelectedAirport.IsValid)
                    UI.Instance.DisplayAirportInfo(Form.SelectedAirport);
            }

            /// <summary>
            /// Plate menus open at the form's top-left corner, not at the tap.
            /// </summary>
            private void _ViewPlates_Click(iControl btn, Point mouseLoc)
            {
                mouseLoc.X = Form.Location.X;
                mouseLoc.Y = Form.Location.Y;
                Charts.Menu.ViewPlates(mouseLoc, Form.SelectedAirport);
            }
            
            private void _ViewPlateOptions_Click(iControl btn, Point mouseLoc)
            {
                mouseLoc.X = Form.Location.X;
                mouseLoc.Y = Form.Location.Y;
                Charts.Menu.ViewPlateOptions(mouseLoc, Form.SelectedAirport);
            }

            private void _RealView_Click(iControl btn, Point mouseLoc)
            {
                Form.Close();
                CurrentState.AviationMap.ZoomToAirportView(Form.SelectedAirport);
            }

            private void _FlightPlanning_Click(iControl btn, Point mouseLoc)
            {
                NavPanel.ShowFlightPlanningOptions(mouseLoc, Form, Form.SelectedAirport);
            }
        }


        public partial class WxPanel : PanelContent
        {
            public static PanelContent Create(ContextOptionsForm form)
            {
                return new WxPanel(form);
            }

            /// <summary>
            /// Header colours, also used for every tab by _GetTabColor.
            /// </summary>
            public static iColor HeaderBGColor = new iColor(Color.FromArgb(0, 141, 255), Color.FromArgb(0, 106, 192));
            public static iBrush HeaderBG = iBrush.Create(HeaderBGColor);
            static iFont s_DescFont = iFonts.Tahoma14;
            private lorriRo.Controls.iButton _btnAnimateRadar;

            private WxPanel(ContextOptionsForm form)
                : base("Wx", form, HeaderBG)
            {

            }

            public Weather.Metar.Stub SelectedMetar { get { return this.Form.SelectedMetar; } }

            public Weather.Taf SelectedTAF { get { return this.Form.SelectedTAFParsed; } }

            /// <summary>
            /// Shows the METAR, else the decoded TAF, else a "none found" row; an exception while
            /// building rows is swallowed so the buttons are still added. Buttons take half the
            /// width each. With no weather, Wx Info is left out and the animate button spans both
            /// columns: 149 px becomes 304.
            /// </summary>
            protected override void _OnPopulateContent()
            {
                bool isNoWx = false;
                this.BottomMargin = 54;

                try
                {
                    if (this.SelectedMetar.IsValid)
                    {
                        _PopulatePanel_Metar();
                    }
                    else if (this.SelectedTAF != null)
                    {
                        _PopulatePanel_TAF();
                    }
                    else
                    {
                        isNoWx = true;

                        int y = this.TopMargin;
                        string wxType = Weather.IsManualForecastTime ? "TAF" : "weather";
                        this.AddDataRow("No " + wxType + " found in vicinity.",
                            ValueStyle.BackgroundBrush, ValueStyle.TextColor, ValueStyle.Font, ref y);
                    }
                }
                catch
                {
                }


                int btnWd = (this.Width - 18) / 2;

                if (!isNoWx)
                {
                    var btnMoreReports = this.AddControl(new iButton("Wx\nInfo", new Rectangle(6, this.Height - 52, btnWd, 42)));
                    btnMoreReports.Highlighted = true;
                    btnMoreReports.TextLineSpacing = 0.93f;
                    btnMoreReports.Click += btnMoreReports_Click;
                }

                int btnX = 6 + btnWd + 6;

                if (isNoWx)
                {
                    btnX = 6;
                    btnWd = (btnWd * 2) + 6;
                }
                this._btnAnimateRadar = this.AddControl(new iButton("Animate\nNexrad", new Rectangle(btnX, this.Height - 52, btnWd, 42)));
                this._btnAnimateRadar.TextLineSpacing = 0.93f;
                this._btnAnimateRadar.Click += this.btnAnimateNexrad_Click;
                this._UpdateAnimateRadarButton(refreshForm: false);
            }

            public override void UpdateContent()
            {
                base.UpdateContent();
                this._UpdateAnimateRadarButton(refreshForm: true);
            }

            /// <summary>
            /// Enabled while Nexrad can animate or is animating, and labelled to stop or start.
            /// Redraws only when asked, since the first call happens while the panel is still being
            /// built.
            /// </summary>
            private void _UpdateAnimateRadarButton(bool refreshForm)
            {
                if (this._btnAnimateRadar == null)
                    return;

                var isRadarAnimating = CurrentState.App.IsNexradAnimating();
                var available = CurrentState.App.CanNexradAnimate() && !isRadarAnimating;

                this._btnAnimateRadar.Enabled = available || isRadarAnimating;
                this._btnAnimateRadar.Text = isRadarAnimating ? "Stop\nAnimation" : "Animate\nNexrad";

                if (refreshForm)
                {
                    this.Form.DrawnPanel.Draw("ButtonEnableToggled");
                }
            }

            /// <summary>
            /// Opens weather info at the chosen station and records which report type was shown, or
            /// at the form's point when neither exists.
            /// </summary>
            private void btnMoreReports_Click(iControl ctrl, Point mouseLoc)
            {
                Coordinate coord = Form.Coordinate;
                if (this.SelectedMetar.IsValid)
                {
                    coord = this.SelectedMetar.Location;
                    WeatherInfoDisplay.LastSelectedWxType = "METAR";
                }
                else if (this.SelectedMetar.IsNull && this.SelectedTAF != null)
                {
                    coord = this.SelectedTAF.Location;
                    WeatherInfoDisplay.LastSelectedWxType = "TAF";
                }

                UI.Instance.ShowWeatherInfo(null, Application.MainModule.Instance.AdsbDevice, coord);
            }

            private void btnAnimateNexrad_Click(iControl ctrl, Point mouseLoc)
            {
                CurrentState.App.ToggleNexradAnimation();
                this._UpdateAnimateRadarButton(true);
            }

            /// <summary>
            /// Header row with the flight rules colour, the station and its distance from the
            /// tapped point, then wind, visibility, clouds and weather from the decoded report.
            /// A report that cannot be read shows the header only.
            /// </summary>
            private void _PopulatePanel_Metar()
            {
                int y = 1;
                Weather.Metar.Stub stub = this.SelectedMetar;
                string stationID = stub.AirportID.Value;

                // Header shows the flight rules, station and distance from the point; the colour
                // is taken at 1 plus the flight rules value.
                string text = "[" + stub.FR.ToString() + "] " + stationID + " (" + DistanceToRptStation(stationID).ToStringNM(0) + ")";
                iBrush headerBrush = Weather.ReportColorBrushes[1 + (byte)stub.FR];
                iLabel hdr = AddDataRow(text, headerBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                hdr.TextOutlineColor = (iColor)iColors.Gray_Darker;
                hdr.UseFullOutline = true;

                Weather.Metar metar = Weather.Metar.DeserializeItem(stub);
                if (metar == null)
                    return;
                metar.ParseDetails();

                if (metar.Winds != null)
                    AddDataRow("Wind", metar.Winds.DisplayString(false), ref y);
                if (metar.Visibility != null)
                    AddDataRow("Vis.", metar.Visibility.DisplayString(), ref y);
                if (metar.SkyCondition != null)
                    AddDataRow("Clds", string.Join(", ", metar.SkyCondition.GetDescriptions(false, true)), ref y);
                if (metar.WeatherConditions != null)
                    AddDataRow("Wx", metar.WeatherConditions.ToString(), ref y);
            }

            /// <summary>
            /// Shows the TAF's active change, or a "TAF Error" row when it has none. Clouds show
            /// the first solid layer, with ".." when there are more.
            /// </summary>
            private void _PopulatePanel_TAF()
            {
                int y = 1;
                Weather.Taf.Change change = this.SelectedTAF.ActiveChange;
                if(change == null)
                {
                    AddDataRow("TAF Error", Weather.ReportColorBrushes[1], HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                    return;
                }

                string text = "[" + change.FR.ToString() + "] " + this.SelectedTAF.AirportID.Value + " (TAF)";

                iBrush headerBrush = Weather.ReportColorBrushes[1 + (byte)change.FR];
                iLabel hdr = AddDataRow(text, headerBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                hdr.TextOutlineColor = (iColor)iColors.Gray_Darker;
                hdr.UseFullOutline = true;

                AddDataRow("Wind", change.WindsDescription(true), ref y);
                AddDataRow("Vis.", change.VisibilityDescription(), ref y);

                if (change.CloudCount > 0)
                    AddDataRow("Clds", change.FirstSolidCloudLayer.DisplayString(true) + (change.CloudCount > 1 ? ".." : ""), ref y);
                if (change.WeatherPhenomenaCount > 0)
                    AddDataRow("Wx", change.WeatherDescription(true), ref y);
            }

            /// <summary>
            /// A missing airport reads as 1000 NM away.
            /// </summary>
            private Distance DistanceToApt(Airport.Header airportInfo)
            {
                if (!airportInfo.IsValid)
                    return Distance.FromNauticalMiles(1000);

                Coordinate coord = this.Form.Coordinate;
                var aptLoc = airportInfo.Location;
                return Distance.BetweenCoords(coord, aptLoc);
            }

            /// <summary>
            /// A station with no known location reads as 1000 NM away.
            /// </summary>
            private Distance DistanceToRptStation(string code)
            {
                Coordinate rptLoc = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(code);
                if(!rptLoc.IsValid)
                    return Distance.FromNauticalMiles(1000);

                Coordinate coord = this.Form.Coordinate;
                return Distance.BetweenCoords(coord, rptLoc);
            }
        }



        /// <summary>
        /// Airspace tab: one group of results per page, with a coloured header, description text, a
        /// More Info button and a Next button that steps through the groups.
        /// </summary>
        public class AirspacePanel : PanelContent
        {
            private iLabel _lblName;
            private iLabel _lblDescription;
            static iFont s_FontDescription = iFonts.Tahoma14;
            private iButton _btnNext;
            private iButton _btnMore;
            private iPictureBox _hdrIcon;

            public static PanelContent Create(ContextOptionsForm form)
            {
                return new AirspacePanel(form);
            }
            private StringBuilder _sb = new StringBuilder();
            private AirspacePanel(ContextOptionsForm form)
                : base("Airspace", form, HeaderBG)
            {
            }

            /// <summary>
            /// MET shapes get a fixed colour by class, except the combined turbulence and IFR
            /// class, which falls through. Other shapes use their layer's brush darkened, and the
            /// existing brush is reused when the colour already matches.
            /// </summary>
            private iBrush _GetHeaderBrush(MetaDataResult firstResult)
            {

                if (_airspaceShape is MET.IMetShape metInfo)
                {
                    switch (metInfo.MetClass)
                    {
                        case ClassTypes.Turbulence | ClassTypes.IFR:
                            break;
                        case ClassTypes.Ice:
                            return iBrushes.Blue_Dark;
                        case ClassTypes.IFR:
                            return iBrushes.Gray_Dark;
                        case ClassTypes.Lightning:
                            return iBrushes.YellowBrown;
                        case ClassTypes.SIGMET:
                            return iBrushes.Red_Dark;
                        case ClassTypes.Turbulence:
                            return iBrushes.Orange_Dark;
                    }
                }

                iBrush brush = ((LineShapeSectorLayer)firstResult.Layer).GetBrushForShape(firstResult.Shape);
                Color newColor = _DarkenColor(brush.CurrentColor);

                if (newColor != this._lblName.BackgroundBrush.CurrentColor)
                {
                    return iBrush.Create(newColor);
                }

                return _lblName.BackgroundBrush;
            }

            /// <summary>
            /// With nothing found, only a message row is shown. Otherwise it builds a header; when
            /// MET shapes were found, a 40 px icon box sits at its left. The description fills the
            /// space down to the buttons. Next is enabled only when there are two or more groups.
            /// </summary>
            protected override void _OnPopulateContent()
            {
                int y = 1;
                if (Form.AirspacesFound.Count == 0)
                {
                    AddDataRow("No Airspaces found here.", HeaderStyle.BackgroundBrush, HeaderStyle.TextColor, HeaderStyle.Font, ref y);
                    return;
                }

                int headerHeight = ButtonHeight + 10;
                _lblName = AddDataRow("header", HeaderIdStyle.BackgroundBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                _lblName.Height = headerHeight;
                _lblName.TextOutlineColor = (iColor)iColors.Black;
                _lblName.UseFullOutline = true;

                if (Form._areMetsFound)
                {
                    var _hdrGraySpot = this.AddControl(new lorriRo.Controls.iPanel(new Rectangle(
                        _lblName.Left, _lblName.Top + 1, 40, _lblName.Height - 1), iBrushes.Gray_Lighter2));
                    _hdrGraySpot.BorderPen = iPens.DarkerGray_Width2;
                    _hdrIcon = this.AddControl(new iPictureBox(
                        new Rectangle(_lblName.Left + 2, _lblName.Top + 12, 36, 36)));

                    _lblName.Left += 40;
                    _lblName.Width -= 40;
                }

                y = _lblName.Bottom;
                _lblDescription = AddDataRow("", ValueStyle.BackgroundBrush, ValueStyle.TextColor, s_FontDescription, ref y);

                y = Height - 10 - ButtonHeight;
                _lblDescription.Height = y - 3 - _lblDescription.Top;
                _lblDescription.IsTextVerticallyCentered = false;
                _lblDescription.IsTextFittingDisabled = true;

                ButtonWidth = (Width - 16) / 2;
                int col = 0;

                _btnMore = AddButton("More\nInfo", ref col, ref y, _btnMoreClick, true, 2);
                _btnMore.Highlighted = true;
                _btnNext = AddButton(this._GetNextButtonText(), ref col, ref y, _btnNextClick, true, 2);
                if (Form.AirspacesFound.Count > 1)
                {
                    _btnNext.Highlighted = true;
                }
                else
                    _btnNext.Enabled = false;

                _ShowAirspace();
            }


            /// <summary>
            /// Example: index 1 of 3 groups gives "Next &gt;&gt;" and "(2 of 3)".
            /// </summary>
            string _GetNextButtonText()
            {
                return "Next >>\n(" + (Form.SelectedAirspaceIndex + 1) + " of " + Form.AirspacesFound.Count + ")";
            }

            GeoShape _airspaceShape;

            /// <summary>
            /// Sorts and filters the current group in place, so the stored results change, and
            /// keeps its first shape for the header and icon.
            /// </summary>
            private List<MetaDataResult> _SetCurrentAirspace()
            {
                List<MetaDataResult> results = Form.AirspacesFound[Form.SelectedAirspaceIndex];
                Airspace.Processing.SortAndFilterAltitudes(results);
                var first = results[0];
                this._airspaceShape = first.Shape;

                return results;
            }

            private string _GetMetImageName()
            {
                var metInfo = this._airspaceShape as MET.IMetShape;
                if (metInfo != null)
                {
                    switch (metInfo.MetClass)
                    {
                        case ClassTypes.Turbulence | ClassTypes.IFR:
                            break;
                        case ClassTypes.Ice:
                            return "Icing";
                        case ClassTypes.IFR:
                            if (metInfo.Condition == "IFR")
                            {
                                return "IFR";
                            }
                            else
                            {
                                return "MtnObscuration";
                            }
                        case ClassTypes.Lightning:
                            return metInfo.IsOutlook ? "Convective Outlook" : "Convective Active";
                        case ClassTypes.SIGMET:
                            return "Convective Active";
                        case ClassTypes.Turbulence:
                            return metInfo.IsMoreSevere ? "TurbulanceMod" : "Turbulance Low";
                    }
                }

                return metInfo.IsMoreSevere ? "TurbulanceMod" : "Turbulance Low";
            }


            /// <summary>
            /// Rebuilds header, icon, description and map highlight for the current group. Stadium
            /// TFRs get fixed text and an added name line. Warning through prohibited types get
            /// their type appended unless the name has it. TFRs state whether they are active now.
            /// More Info is enabled when the text overflows or the shape's text can wrap.
            /// Exceptions are swallowed; the Next label is always updated.
            /// </summary>
            private void _ShowAirspace()
            {
                try
                {
                    _sb.Length = 0;

                    var results = _SetCurrentAirspace();
                    MetaDataResult firstResult = results[0];

                    var brush = _GetHeaderBrush(firstResult);
                    this._lblName.BackgroundBrush = brush;

                    // NOTAM shapes, MET shapes and TFRs carrying a NOTAM keep text fitting on and
                    // always enable More Info.
                    bool canWrapISI = this._airspaceShape is NotamShape || this._airspaceShape is MetShape 
                        || (this._airspaceShape is Airspace.TFR && (this._airspaceShape as Airspace.TFR).Notam != null);


                    var shape = this._airspaceShape;
                    if (shape.Name.Contains("Temporary flight restrictions"))
                        shape.Name = shape.Name.Replace("Temporary flight restrictions", "TFR");

                    LineShapeSectorLayer.HighlightedAirspaceName = shape.IdName;
                    LineShapeSectorLayer.HighlightedAirspaceType = firstResult.Layer.LayerType;
                    LineShapeSectorLayer.ClearHighlightedShapes();

                    CurrentState.AviationMap.SetMapChanged("ToggleHighlightedAirspace");


                    Map.VectorLayer.Type layerType = firstResult.Layer.LayerType;
                    string nameText = shape.Name;

                    if (layerType == Map.VectorLayer.Type.TFRStadium)
                    {
                        _sb.AppendLine("Stadium TFR - applies during active events. Check schedule.\nAltitude: 0 to 3000 ft");
                        nameText = "FDC NOTAM 4/3621\n" + nameText;
                    }
                    else if (layerType >= Map.VectorLayer.Type.Warning && layerType <= Map.VectorLayer.Type.Prohibited)
                    {
                        if(!nameText.Contains(layerType.ToString()))
                            nameText = nameText + " (" + layerType.ToString() + ")";

                    }
                    else if (layerType == Map.VectorLayer.Type.TFRs)
                    {
                        if (_airspaceShape is Airspace.TFR tfrInfo)
                        {
                            _sb.AppendLine((tfrInfo.IsActiveNow ? "Now Active:" : "NOT ACTIVE.\nBecomes Active:") + tfrInfo.DateRange);
                        }
                    }

                    if(this.Form._areMetsFound && this._hdrIcon != null)
                    {
                        string iconPath = this._GetMetImageName();
                        this._hdrIcon.AlphaBitmap = ImageUtility.LoadBitmapFromFile(
                            Constants.ImagesDir + "METs/" + iconPath + ".png", null);
                    }

                    _lblName.Text = nameText;
                    _lblName.SetScaledFont();

                    if (layerType != Map.VectorLayer.Type.TFRStadium)
                    {
                        for (int i = 0; i < results.Count; ++i)
                            Airspace.Processing.AppendText(results[i], _sb, false);

                        // Drops the newline left by the last appended entry.
                        if (_sb.Length > 0)
                            _sb.Remove(_sb.Length - 1, 1); // last \n
                    }

                    _lblDescription.Text = _sb.ToString();
                    _lblDescription.IsTextFittingDisabled = !canWrapISI;

                    // Now determine if we need more for the 'more' button.
                    Size descSize = _lblDescription.ScaledFont.MeasureText(_lblDescription.Text, _lblDescription.Width - 7);
                    _btnMore.Enabled = descSize.Height >= _lblDescription.Height || canWrapISI;

                    _sb.Length = 0;
                }
                catch (Exception)
                {
                }

                _btnNext.Text = _GetNextButtonText();
            }


            /// <summary>
            /// Night mode halves each channel and day mode keeps three quarters. Example: 200
            /// becomes 100 at night and 150 by day.
            /// </summary>
            private Color _DarkenColor(Color color)
            {
                if (CurrentState.IsNightMode)
                {
                    int r2 = (color.R << 1) >> 2;
                    int g2 = (color.G << 1) >> 2;
                    int b2 = (color.B << 1) >> 2;

                    return Color.FromArgb(r2, g2, b2);
                }
                else
                {
                    int r2 = ((color.R << 1) + color.R) >> 2;
                    int g2 = ((color.G << 1) + color.G) >> 2;
                    int b2 = ((color.B << 1) + color.B) >> 2;

                    return Color.FromArgb(r2, g2, b2);
                }
            }

            /// <summary>
            /// Shows the full details of the current group only, wrapped as a one-group list.
            /// </summary>
            private void _btnMoreClick(iControl ctrl, Point mouseLoc)
            {
                List<MetaDataResult> results = Form.AirspacesFound[Form.SelectedAirspaceIndex];

                var metSort = new List<List<MetaDataResult>>(1);
                metSort.Add(results);

                Airspace.ShowAirspaceDetails(Form.Coordinate, Platform.Instance.MousePosition, metSort);
            }

            /// <summary>
            /// Steps to the next group, wrapping to the first: index 2 of 3 goes to 0.
            /// </summary>
            private void _btnNextClick(iControl ctrl, Point mouseLoc)
            {
                Form.SelectedAirspaceIndex = (Form.SelectedAirspaceIndex + 1) % Form.AirspacesFound.Count;

                _ShowAirspace();
            }
            /// <summary>
            /// Appends the first result with the flag set and the rest without it, after sorting
            /// the group in place.
            /// </summary>
            private void _AppendAirspaceDetails(StringBuilder text, List<MetaDataResult> results)
            {
                if (results.Count == 0)
                    return;

                Airspace.Processing.SortAndFilterAltitudes(results);

                Airspace.Processing.AppendText(results[0], text, true);
                for (int i = 1; i < results.Count; ++i)
                {
                    Airspace.Processing.AppendText(results[i], text, false);
                }
            }


            public static iBrush HeaderBG = iBrush.Create(new iColor(Color.FromArgb(230, 0, 0), Color.FromArgb(173, 0, 0)));
        }


        /// <summary>
        /// Nav tab: the point's coordinates, elevation, distance and bearing from the aircraft, or
        /// geohash phrase rows, and the nearest navaid, fix, airway or custom location. Below are
        /// the planning, custom waypoint, nearby search and more-options buttons. A second view
        /// shows a custom location when the point sits on one.
        /// </summary>
        public class NavPanel : PanelContent
        {
            private iLabel _headerLabel;
            private iLabel _distLabel;
            private iLabel _bearingLabel;
            private iDynamicImageBox _distBearingIcon;
            private iLabel _ghpCodeLabel;
            private iLabel _ghpPhraseLabel;
            /// <summary>
            /// Static, so _HighlightSelection can outline the cell of the phrase shown last.
            /// </summary>
            public static Utilities.GeohashPhraseEncoder.GeohashPhraseInfo GeoHashPhrase;
            private Angle? _bearing;
            private bool _isFlightPlanEmpty;

            public static PanelContent Create(ContextOptionsForm form)
            {
                return new NavPanel(form);
            }

            public NavDB.NavaidInfo ClosestNavaid
            {
                get { return Form.ClosestNavaid; }
            }

            public NavDB.FixInfo ClosestFix
            {
                get { return Form.ClosestFix; }
            }

            /// <summary>
            /// Starts in the custom location view when the point equals that location's position.
            /// </summary>
            private NavPanel(ContextOptionsForm form)
                : base("Nav", form, HeaderBG)
            {
                if (Form.CustomLocation != null && Form.Coordinate == Form.CustomLocation.Location)
                {
                    Form.FocusItem = Form.CustomLocation;
                    IsCustomWP = true;
                }
            }

            private Waypoint Waypoint
            {
                get { return Form.Waypoint; }
            }

            private bool IsOnRouteLine
            {
                get { return ContextOptionsForm.IsOnRouteLine; }
            }

            public bool IsCustomWP { get; private set; }

            /// <summary>
            /// Narrows the label column while building, restoring it in the finally block even if
            /// building throws.
            /// </summary>
            protected override void _OnPopulateContent()
            {
                try
                {
                    Col1Width = s_DefaultCol1Width - 10;
                    __OnPopulateContent();
                }
                finally
                {
                    Col1Width = s_DefaultCol1Width;
                }
            }

            /// <summary>
            /// Makes the form's waypoint the route's selected one. Buttons start two rows up from
            /// the bottom: a height of 285 with 46 px buttons and 4 px gaps gives 285 - 100 - 6 =
            /// 179. Rows are built for either the custom location view or the point view.
            /// </summary>
            private void __OnPopulateContent()
            {
                int y = 1;
                Waypoint waypoint = Form.Waypoint;
                bool hasWaypoint = waypoint != null;
                if (hasWaypoint)
                    CurrentState.FlightPlan.Route.SelectedWaypoint = Form.Waypoint;

                HeaderBackgroundBrush = hasWaypoint ? s_HeaderBackgroundWP : s_HeaderBackground;
                RowHeight = s_DefaultRowHeight - 2;
                int buttonsTop = Height - 2 * (ButtonHeight + ButtonYSpace) - 6;

                if (IsCustomWP)
                {
                    Col1Width = s_DefaultCol1Width - 16;
                    CustomLocation cwp = Form.CustomLocation;
                    _headerLabel = AddDataRow(cwp.Name, HeaderBackgroundBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                    _headerLabel.IsTextCentered = true;
                    _headerLabel.OnDrawn = _DrawCWPIcon;

                    int iconHeight = cwp.IconType.Icon.Image.Height + 4;
                    if (_headerLabel.Height < iconHeight)
                        _headerLabel.Height = iconHeight;

                    y = _headerLabel.Bottom;
                    _headerLabel.TextIndent = iconHeight;
                    _headerLabel.IsTextCentered = false;
                    _headerLabel.TextOutlineColor = (iColor)iColors.Black;

                    AddDataRow("Type", cwp.IconType.Name, ref y);
                    // A group row is added only for a non-default group, and only when the
                    // description is missing or under 40 characters.
                    if (cwp.Description == null || cwp.Description.Length < 40)
                    {
                        if (cwp.GroupName != "Default")
                            AddDataRow("Grp", cwp.GroupName, ref y);
                    }
                    AddDataRow("Desc", cwp.Description, ref y, 999, RowHeight);
                    Col1Width = s_DefaultCol1Width;
                }
                else
                {
                    _headerLabel = AddDataRow(Form.Coordinate.ToDmsString(), HeaderBackgroundBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                    _headerLabel.IsTextCentered = true;
                    _headerLabel.TextOutlineColor = (iColor)iColors.Black;

                    if (hasWaypoint)
                    {
                        string wptText = waypoint.ObjectShortName;
                        // A navaid waypoint shows its frequency only when the navaid lies within
                        // 3000 ft of the waypoint.
                        if (waypoint.Type == lorriRo.Waypoint.WaypointType.Navaid)
                        {
                            NavDB.NavaidInfo wptNavaid = NavDB.Find.NavaidById(waypoint.ObjectShortName);
                            if (wptNavaid != null)
                            {
                                if (Utilities.Geo.FindDistance(wptNavaid.Location, waypoint.Location, false).Feet < 3000
                                    && !string.IsNullOrEmpty(wptNavaid.Frequency))
                                    wptText = wptText + " (Frq " + wptNavaid.Frequency + ")";
                            }
                        }
                        AddDataRow("Waypt", wptText, ref y);
                    }

                    Altitude elevation = ElevationService.Instance.GetElevation(0, false, Form.Coordinate);
                    AddDataRow("Elev.", elevation.DisplayString(10), ref y);

                    if (CurrentState.Settings.GeoHashPhrasesOn)
                    {
                        _distLabel = AddDataRow("Dist.", "", ref y);
                        _ghpCodeLabel = AddDataRow("Phrase", "", ref y);
                        _ghpPhraseLabel = AddDataRow("", "", ref y, 70, 70);
                        _ghpPhraseLabel.Width += _ghpPhraseLabel.Left;
                        _ghpPhraseLabel.Left = 0;
                        _SetDistanceBearingText();
                        _UpdateGeoHashPhraseContent();
                    }
                    else
                    {
                        _distLabel = AddDataRow("Dist.", "", ref y);
                        _bearingLabel = AddDataRow("Brng", "", ref y);
                        _SetDistanceBearingText();

                        var navaidResult = Form.Query.Navaid;
                        var fixResult = Form.Query.Fix;
                        NavDB.NavaidInfo navaid = ClosestNavaid;
                        NavDB.FixInfo fix = ClosestFix;

                        // Shows the navaid when it is not farther than the fix (ties go to it),
                        // otherwise the fix when it is strictly closer. A waypoint on an airway or
                        // procedure replaces both with that path's name.
                        bool showNavaid = navaidResult.Object != null && navaidResult.Object.Location.IsValid
                            && (fixResult.Object == null || navaidResult.PixelsAway.Value <= fixResult.PixelsAway.Value);
                        bool showFix = !showNavaid && fixResult.Object != null
                            && (navaidResult.Object == null || fixResult.PixelsAway.Value < navaidResult.PixelsAway.Value);
                        bool isFixWaypoint = false;

                        if (hasWaypoint && waypoint.HasLoadedPathOwner)
                        {
                            string pathType = "Airwy";
                            if (waypoint.ProcedureOwner != null)
                            {
                                pathType = waypoint.ProcedureOwner.PlateType == Charts.Type.Approach ? "Aprch"
                                    : waypoint.ProcedureOwner.PlateType == Charts.Type.Departure ? "Deprt" : "STAR";
                            }
                            AddDataRow(pathType, waypoint.PathOwner.ShortName, ref y);
                        }
                        else
                        {
                            if (hasWaypoint)
                            {
                                // A fix waypoint always uses its own fix and hides the navaid; the
                                // fix row appears only when the waypoint has no user name.
                                if (Form.Waypoint.TypeInfo is Waypoint.WaypointTypeInfo.FixWaypointInfo fixInfo)
                                {
                                    fix = fixInfo.Fix;
                                    showNavaid = false;
                                    showFix = Form.Waypoint.UserName == null;
                                    isFixWaypoint = true;
                                }
                            }
                            else if (Form.CustomLocation != null)
                            {
                                // The custom location row is one line when a navaid or fix row
                                // follows, and full text otherwise.
                                bool isShortRow = showFix || showNavaid;
                                int maxHeight = isShortRow ? RowHeight : 999;
                                string cwpText = isShortRow ? Form.CustomLocation.Name : Form.CustomLocation.GetDisplayText();
                                iLabel cwpLabel = AddDataRow("CWP", cwpText, ref y, maxHeight, RowHeight);
                                if (cwpLabel != null)
                                {
                                    cwpLabel.Tag = Form.CustomLocation;
                                    cwpLabel.TextColor = iColors.UI.TextLink_Dark;
                                    cwpLabel.IsClickable = true;
                                    cwpLabel.Click += CustomLocation_Click;
                                    cwpLabel.BaseFont = iFonts.Tahoma14BoldUnderlined;
                                }
                            }

                            if (showNavaid)
                            {
                                string freqText = !string.IsNullOrEmpty(navaid.Frequency) ? " (Frq " + navaid.Frequency + ") - " : " - ";
                                string typeCode = navaid.TypeCodeStr;
                                if (typeCode.StartsWith("FAN"))
                                    typeCode = "FAN";

                                iLabel navaidLabel = AddDataRow(typeCode, navaid.FacilityId + freqText + navaid.Name, ref y);
                                // The navaid becomes a link only when the point is not already on
                                // it.
                                if (navaidLabel != null && Form.Coordinate != navaid.Location)
                                {
                                    navaidLabel.Tag = navaid;
                                    navaidLabel.TextColor = iColors.UI.TextLink_Dark;
                                    navaidLabel.IsClickable = true;
                                    navaidLabel.Click += navaid_Click;
                                    navaidLabel.BaseFont = iFonts.Tahoma14BoldUnderlined;
                                }
                            }
                            else if (showFix)
                            {
                                bool isAtFix = Form.Coordinate == fix.Location;
                                // The fix is highlighted when the point is on it or it is the
                                // waypoint's fix, but not for a waypoint owned by a procedure.
                                NavDB.NavaidLayer.HighlightedFix = isAtFix || isFixWaypoint ? fix : null;
                                if (this.Waypoint != null && this.Waypoint.ProcedureOwner != null)
                                    NavDB.NavaidLayer.HighlightedFix = null;

                                iLabel fixLabel = AddDataRow("Fix", (string)fix.FixName, ref y);
                                if (fixLabel != null && !isAtFix)
                                {
                                    fixLabel.Tag = fix;
                                    fixLabel.TextColor = iColors.UI.TextLink_Dark;
                                    fixLabel.IsClickable = true;
                                    fixLabel.Click += navaid_Click;
                                    fixLabel.BaseFont = iFonts.Tahoma14BoldUnderlined;
                                }
                            }
                        }
                    }
                }

                ButtonWidth = (Width - 16) / 2;
                int col = 0;
                y = buttonsTop;

                _isFlightPlanEmpty = CurrentState.FlightPlan == null || CurrentState.FlightPlan.Route == null || CurrentState.FlightPlan.Route.Count == 0;

                iButton btnPlanning = AddButton("Flight\nPlanning", ref col, ref y, _btnClick_Planning, true, 2);

                // Button text is "Edit" on a custom location and "Add" otherwise. While the editor
                // is open outside the custom location view it becomes "Set".
                // _btnClick_CustomWaypoint chooses its action from this first word.
                bool isCwpSelected = Form.CustomLocation != null && Form.Coordinate == Form.CustomLocation.Location;
                string cwpBtnText = isCwpSelected ? "Edit Custom\nWaypoint" : "Add Custom\nWaypoint";
                bool isEditingCwp = EditCustomWaypointForm.Instance != null;
                if (isEditingCwp)
                {
                    if (IsCustomWP)
                        isEditingCwp = false;
                    else
                        cwpBtnText = "Set Custom\nWaypoint";
                }

                iButton btnCwp = AddButton(cwpBtnText, ref col, ref y, _btnClick_CustomWaypoint, true, 2);
                btnCwp.Highlighted = isEditingCwp || isCwpSelected;

                iButton btnSearch = AddButton("Search\nNearby", ref col, ref y, _btnClick_SearchNearby, true, 2);
                btnSearch.Highlighted = !isEditingCwp;

                string moreText = IsCustomWP ? "Nav\nInfo" : "More\nOptions";
                iButton btnMore = AddButton(moreText, ref col, ref y, _btnClick_MoreOptions, true, 2);
                if (IsCustomWP)
                    btnMore.Highlighted = true;

                iControl.SetFontDependencies(new iControl[] { btnPlanning, btnCwp, btnSearch, btnMore });
            }

            /// <summary>
            /// Starts at precision 9 and drops 2 for each scale threshold the map scale exceeds.
            /// Example: scale 800000 exceeds 20000 and 700000 but not 10000000, giving 5. Cell size
            /// is the distance between the cell's bottom-left and top-left corners.
            /// </summary>
            private void _UpdateGeoHashPhraseContent()
            {
                int precision = 9;
                int scale = AviationMap.Instance.Scale;
                for (int i = 0; i < s_PrecisionScales.Length; ++i)
                {
                    if (scale <= s_PrecisionScales[i])
                        break;
                    precision -= 2;
                }

                var phraseInfo = Utilities.GeohashPhraseEncoder.Encode(Form.Coordinate, precision);
                GeoHashPhrase = phraseInfo;

                Distance cellSize = Utilities.Geo.FindDistance(phraseInfo.BottomLeft, phraseInfo.TopLeft, false);
                _ghpCodeLabel.Text = phraseInfo.GeohashCode + " (" + cellSize.ToString() + ")";
                _ghpPhraseLabel.Text = phraseInfo.GeohashPhrase;
            }

            /// <summary>
            /// Draws the custom location icon 3 px in and 4 px down inside the header label.
            /// </summary>
            private void _DrawCWPIcon(iControl lbl, Graphics g, Bitmap b, Point loc)
            {
                Bitmap icon = Form.CustomLocation.IconType.Icon.Image.Bitmap;
                Rectangle iconArea = new Rectangle(lbl.Left + 3, lbl.Top + 4, icon.Width, icon.Height);
                g.DrawImage(icon, iconArea, true);
            }

            /// <summary>
            /// Runs every second, since the aircraft moves: it updates distance and bearing, the
            /// phrase when on, and redraws.
            /// </summary>
            public override void UpdateContent()
            {
                base.UpdateContent();
                _SetDistanceBearingText();

                if (CurrentState.Settings.GeoHashPhrasesOn)
                    _UpdateGeoHashPhraseContent();

                Form.DrawnPanel.Draw("RefreshNavPanel");
            }

            /// <summary>
            /// Switches to the custom location view, centres the map on it and moves the query
            /// point there.
            /// </summary>
            private void CustomLocation_Click(iControl label, Point mouseloc)
            {
                if (Form.CustomLocation != null)
                {
                    IsCustomWP = true;
                    Form.FocusItem = Form.CustomLocation;
                    Coordinate coord = Form.CustomLocation.Location;
                    AviationMap.Instance.SetModifiedCenterLocation(coord);
                    Form.Coordinate = coord;
                    _RePopulateContent();
                }
            }

            /// <summary>
            /// Centres on the clicked navaid (the closest one) or fix, moves the query point there
            /// and rebuilds the rows; a fix also becomes the highlighted fix.
            /// </summary>
            private void navaid_Click(iControl label, Point mouseloc)
            {
                bool isNavaid = label.Tag is NavDB.NavaidInfo;
                Coordinate coord = isNavaid ? ClosestNavaid.Location : ((NavDB.FixInfo)label.Tag).Location;
                AviationMap.Instance.CenterLocation = coord;
                Form.Coordinate = coord;

                if (!isNavaid)
                    NavDB.NavaidLayer.HighlightedFix = (NavDB.FixInfo)label.Tag;

                _RePopulateContent();
            }

            /// <summary>
            /// Clears the layout and row headers, then builds the rows again through the
            /// column-width wrapper.
            /// </summary>
            private void _RePopulateContent()
            {
                _layoutPanel.RemoveAllControls();
                _rowHeaders.Clear();
                _OnPopulateContent();

                if (_rowHeaders.Count > 0)
                    iControl.SetFontDependencies(_rowHeaders.ToArray());
            }

            /// <summary>
            /// Distance and bearing run from the aircraft to the point, with the bearing marked
            /// "mag" or "true". With phrases on both go in one row, since the bearing row is
            /// replaced by phrase rows.
            /// </summary>
            private void _SetDistanceBearingText()
            {
                string distText = null;
                string unitText = null;
                DistanceBearing distBearing = new DistanceBearing(CurrentState.Aircraft.Location, Form.Coordinate);
                _bearing = distBearing.Bearing;
                distBearing.Distance.GetText(out distText, out unitText, true, false);

                bool isMagnetic = DistanceBearing.MagneticBearings;
                string bearingText = Utilities.Geo.NiceDirection(distBearing.Bearing, CurrentState.Aircraft.Location, isMagnetic)
                    + (isMagnetic ? " mag" : " true");

                if (CurrentState.Settings.GeoHashPhrasesOn)
                {
                    if (_distLabel != null)
                        _distLabel.Text = distText + " " + unitText + " @ " + bearingText;
                }
                else
                {
                    if (_distLabel != null)
                        _distLabel.Text = distText + " " + unitText;
                    if (_bearingLabel != null)
                        _bearingLabel.Text = bearingText;
                }
            }

            /// <summary>
            /// Builds a multi-line summary of coordinates, distance and bearing from the aircraft,
            /// elevation and the waypoint name.
            /// </summary>
            private string _GetHeaderText()
            {
                Altitude elevation = ElevationService.Instance.GetElevation(0, false, Form.Coordinate);
                string distText = null;
                string unitText = null;
                DistanceBearing distBearing = new DistanceBearing(CurrentState.Aircraft.Location, Form.Coordinate);
                distBearing.Distance.GetText(out distText, out unitText, true, false);

                bool isMagnetic = DistanceBearing.MagneticBearings;
                string bearingText = Utilities.Geo.NiceDirection(distBearing.Bearing, CurrentState.Aircraft.Location, isMagnetic)
                    + (isMagnetic ? " mag" : " true");

                string waypointText = "";
                if (Form.Waypoint != null)
                    waypointText = "\nWaypoint: " + Form.Waypoint.ObjectShortName;

                return Form.Coordinate.ToDmsString() + "\n" + distText + " " + unitText + " @ " + bearingText
                    + "\nElevation " + elevation.DisplayString(10) + waypointText;
            }

            private void _btnClick_Planning(iControl btn, Point mouseLoc)
            {
                ShowFlightPlanningOptions(mouseLoc, Form, Airport.Header.Null);
            }

            /// <summary>
            /// Opens the planning menu at the tap in screen coordinates, for the waypoint's
            /// position when there is a waypoint, otherwise the point.
            /// </summary>
            public static void ShowFlightPlanningOptions(Point mouseLoc, ContextOptionsForm form, Airport.Header airport)
            {
                Coordinate coord = form.Waypoint != null ? form.Waypoint.Location : form.Coordinate;
                FlightPlan.ShowFlightPlanningOptions(new Point(mouseLoc.X + form.Location.X, mouseLoc.Y + form.Location.Y),
                    form.Waypoint, ContextOptionsForm.IsOnRouteLine, coord, airport, null, false, false);
            }

            /// <summary>
            /// In the custom location view this button switches back to the point view. Otherwise
            /// it opens a menu to add or remove a marker, browse legends on VFR or IFR maps, and
            /// show obstruction info with the count found.
            /// </summary>
            private void _btnClick_MoreOptions(iControl btn, Point mouseLoc)
            {
                if (IsCustomWP)
                {
                    IsCustomWP = false;
                    _RePopulateContent();
                    return;
                }

                mouseLoc.X = mouseLoc.X + Form.Location.X;
                mouseLoc.Y = mouseLoc.Y + Form.Location.Y;

                PopupMenu menu = new PopupMenu("Select Option", Form.Coordinate, mouseLoc, Form);

                string markerText = Form.Marker != null ? "Remove Marker" : "Add Marker";
                string markerImg = Form.Marker != null ? "MarkerX" : "Marker";
                menu.AddItem(markerText, markerImg, _SelectAddRemoveMarker);

                if (CurrentState.AviationMap.IsVFRorIFR)
                    menu.AddItem("Browse Map Legends", menu.ForwardImgPath, Charts.Menu.SelectBrowseLegends);

                menu.AddItem("Obstruction Info (" + Form.Obstructions.Count + ")", "ObstructionInfo", _ShowObstructionInfo);
                menu.Show();
            }

            private void _ShowObstructionInfo(Coordinate coord, Point mouseLoc, object tag)
            {
                UI.Instance.ShowObstructionInfo(null, Form.Coordinate);
            }

            private void _SearchNearby(Coordinate coord, Point mouseLoc, object tag)
            {
                Form.Close();
                NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.AllTypes;
                NavDB.Find.ShowNearbySearchResults(Form.Coordinate);
            }

            private void _btnClick_SearchNearby(iControl btn, Point mouseLoc)
            {
                Form.Close();
                NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.AllTypes;
                NavDB.Find.ShowNearbySearchResults(Form.Coordinate);
            }

            private void _SelectMeasureDistance(Coordinate coord, Point mouseLoc, object args)
            {
                SelectMeasureDistance(Form);
            }

            /// <summary>
            /// Closes the form and opens the measure tool with both ends at the last highlight
            /// circle, or the screen centre. The second end is moved 100 px vertically in landscape
            /// or 180 px horizontally otherwise, towards the middle. Example: landscape 600 high
            /// with the circle at y 400 puts the end at y 300.
            /// </summary>
            public static void SelectMeasureDistance(ContextOptionsForm contextForm)
            {
                contextForm.Close();
                AviationMap.Instance.SnapMeasureToolToNextMouseDown = true;
                AviationMap.MeasureTool.Instance.IsActive = true;

                Point? lastCircle = ObjectHightLighter.LastCirclePosition.ToSD();
                Point startPt = lastCircle.HasValue ? lastCircle.Value : new Point(Constants.Width / 2, Constants.Height / 2);
                Point endPt = startPt;

                if (Constants.IsLandscapeMode)
                    endPt.Y = endPt.Y + (endPt.Y > Constants.Height / 2 ? -100 : 100);
                else
                    endPt.X = endPt.X + (endPt.X > Constants.Width / 2 ? -180 : 180);

                AviationMap.MeasureTool.Instance.UpdatePoints(true, startPt, endPt);
                AviationMap.MeasureTool.Instance.UpdatePoints(false, startPt, endPt);
                AviationMap.MeasureTool.Instance.IsActive = false;

                CurrentState.App.MessageControl.AddMessage(5, "Drag end points to measure distance.");
            }

            /// <summary>
            /// Removes the form's marker, or adds one at the waypoint or point; the form is closed
            /// first but its fields are still read.
            /// </summary>
            private void _SelectAddRemoveMarker(Coordinate coord, Point mouseLoc, object args)
            {
                Form.Close();
                if (Form.Marker != null)
                {
                    FlightPlan.Menu_RemoveMarker(Form.Coordinate, mouseLoc, Form.Marker);
                    return;
                }

                coord = Form.Waypoint != null ? Form.Waypoint.Location : Form.Coordinate;
                FlightPlan.Menu_AddMarker(coord, mouseLoc, null);
            }

            /// <summary>
            /// Removes a marker sitting exactly on the point. It then sends "Set" to the open
            /// editor, opens a new custom location for "Add", and otherwise edits the current one.
            /// </summary>
            private void _btnClick_CustomWaypoint(iControl btn, Point mouseLoc)
            {
                Form.Close();

                if (Form.Marker != null && Form.Coordinate == Form.Marker.Location)
                    FlightPlan.Menu_RemoveMarker(Form.Coordinate, mouseLoc, Form.Marker);

                if (EditCustomWaypointForm.Instance != null && btn.Text.StartsWith("Set"))
                {
                    EditCustomWaypointForm.Instance.SetCoordinate(Form.Coordinate);
                    return;
                }

                if (btn.Text.StartsWith("Add"))
                {
                    UI.Instance.CustomLocationForm_Show(CurrentState.AppForm, Form.Coordinate, null, null, false);
                    return;
                }

                UI.Instance.CustomLocationForm_Show(CurrentState.AppForm, Form.Coordinate, Form.CustomLocation, null, false);
            }

            public static iBrush HeaderBG = iBrush.Create(new iColor(iColors.Green, iColors.Green_Dim));
            private static iBrush s_HeaderBackground = iBrush.Create(new iColor(iColors.Green, iColors.Green_Dim));
            private static iBrush s_HeaderBackgroundWP = iBrush.Create(new iColor(iColors.Purple_Dark, iColors.Purple_Darker));
            /// <summary>
            /// Ascending scale thresholds for lowering the phrase precision.
            /// </summary>
            private static int[] s_PrecisionScales = { 20000, 700000, 10000000, 20000000 };
        }


        /// <summary>
        /// Runway view: header with code, name and close button; pattern altitude and wind; a
        /// scrolling list of runway rows ordered for the best headwind; and an airport picture
        /// whose zoom and weather areas respond to taps.
        /// </summary>
        public class RunwayInfoPanel : lorriRo.Controls.iPanel
        {
            public ContextOptionsForm Form;
            public Airport.Header Airport;
            public Weather.Metar Metar;
            private iPictureBox _aptDiagramPicBox;
            /// <summary>
            /// One offscreen map shared by every runway view, sized from the picture box of the
            /// first view that uses it.
            /// </summary>
            private static Map s_MapSingleton;
            /// <summary>
            /// Static press flags: mouse-down records which area was pressed, and Click acts on
            /// them.
            /// </summary>
            private static bool _isMouseDownZoomView;
            private static bool _isMouseDownWx;
            private Rectangle _wxArea;
            private Rectangle _zoomViewArea;

            public RunwayInfoPanel(Rectangle fullArea, ContextOptionsForm parent, Airport.Header airport, Weather.Metar metar)
                : base(fullArea, null)
            {
                Form = parent;
                this.Airport = airport;
                Metar = metar;
            }

            /// <summary>
            /// Replaces the form's scroll panel and builds the view. The pattern is elevation plus
            /// pattern height, or about elevation plus 1000 ft when none is given. Example:
            /// elevation 600 and pattern 1000 give "1600 MSL (est)".
            /// </summary>
            public void Populate(Rectangle hdrArea, Rectangle scrollArea, Rectangle picArea)
            {
                IsClickable = true;

                Form.MainScrollPanel = new ScrollablePanel(Form, scrollArea.X, scrollArea.Y, scrollArea.Width, scrollArea.Height, true, true);
                Form.MainScrollPanel.BackColor = (iColor)(CurrentState.IsNightMode ? iColors.Gray_MedLight : iColors.Gray_Lighter3);
                ScrollablePanel scrollPanel = Form.MainScrollPanel;

                Rectangle frame = Frame;
                iPanel outerBorder = this.AddControl(new iPanel(frame, null));
                outerBorder.BorderPen = iPens.HighlightedObject;
                outerBorder.IsClickable = true;

                Rectangle innerFrame = new Rectangle(3, 3, frame.Width - 6, frame.Height - 6);
                outerBorder.AddControl(new iPanel(innerFrame, null)).BorderPen = iPens.Black_Width2;

                Airport.Details details = this.Airport.MoreInfo;

                int labelWidth = 80;
                int valueWidth = 278;
                int x1 = 1 + hdrArea.X;
                int x2 = x1 + labelWidth;
                int y = 5;
                int rowHeight = 28;
                int rowStep = rowHeight + 2;

                iPanel hdrPanel = this.AddControl(new iPanel(hdrArea, iBrushes.Black));
                hdrPanel.BorderPen = iPens.Black_Width2;
                Form.MakeControlAbleToDragForm(hdrPanel);

                iLabel codeLabel = this.AddControl(new iLabel(this.Airport.AirportCode.StringValue, new Rectangle(x1, y, labelWidth, rowHeight), 0, HeaderIdStyle));
                codeLabel.BackgroundBrush = details.HasATC == Bool3.Yes ? AirportPanel.ControlledAirportBrush : AirportPanel.UncontrolledAirportBrush;
                codeLabel.TextOutlineColor = (iColor)iColors.Black;

                Rectangle nameArea = new Rectangle(x2, y, valueWidth - 30, rowHeight);
                this.AddControl(new iLabel((string)this.Airport.AirportName, nameArea, 0, HeaderStyle));
                this.AddControl(new iButton("X", new Rectangle(nameArea.Right - 1, y - 1, 32, rowHeight + 2))).Click += CloseBtn_Click;

                y += rowStep;

                Altitude patternAlt = Altitude.FromFeet(details.Elevation + details.PatternAltitude);
                string patternText;
                if (details.PatternAltitude > 0)
                    patternText = patternAlt.Feet.ToString() + " MSL (est)";
                else
                    patternText = "Not Specified (~" + (details.Elevation + 1000).ToString() + " MSL)";

                this.AddControl(new iLabel("Pattern", new Rectangle(x1, y, labelWidth, rowHeight), 0, LabelStyle));
                this.AddControl(new iLabel(patternText, new Rectangle(x2, y, valueWidth, rowHeight), 0, ValueStyle));

                y += rowStep;

                // Gusts show as a range, for example "10 - 18 kts"; an unknown direction shows as
                // "Var".
                Weather.Metar.ParsedWinds winds = Metar.Winds;
                string speedText = winds.GustSpeed > winds.WindSpeed
                    ? winds.WindSpeed + " - " + winds.GustSpeed + " kts"
                    : winds.WindSpeed + " kts";

                this.AddControl(new iLabel("Wind", new Rectangle(x1, y, labelWidth, rowHeight), 0, LabelStyle));
                if (winds.Winddir.IsNull)
                    this.AddControl(new iLabel("Var @ " + speedText, new Rectangle(x2, y, valueWidth, rowHeight), 0, ValueStyle));
                else
                    this.AddControl(new iLabel(winds.Winddir.Degrees360 + "° @ " + speedText, new Rectangle(x2, y, valueWidth, rowHeight), 0, ValueStyle));

                //
                // Runway rows.
                y = 0;
                int rowX = 0;
                // Row positions restart at 0 inside the scroll panel. A runway is listed when it
                // has a reciprocal ID or is at least 150 ft long, and each 92 px row is followed
                // by a 1 px gap.
                foreach (AirportRunway runway in details.SortRunwaysForBestHeadwind(winds.Winddir))
                {
                    if (!string.IsNullOrEmpty(runway.ReciprocalDirection.ID) || runway.Length.Feet >= 150)
                    {
                        RunwayDetailRow row = RunwayDetailRow.CreateRow(runway, Metar, rowX, ref y);
                        scrollPanel.AddControl(row);
                    }
                }

                // The border wraps the scroll panel and its scroll bar.
                Rectangle scrollBorder = scrollPanel.Frame;
                scrollBorder.X -= 3;
                scrollBorder.Y -= 2;
                scrollBorder.Height += 2;
                scrollBorder.Width += 1;
                scrollBorder.Width += scrollPanel.ScrollbarWidth;
                this.AddControl(new iPanel(scrollBorder, null)).BorderPen = iPens.Black_Width2;

                //
                // Airport diagram.
                _aptDiagramPicBox = this.AddControl(new iPictureBox(picArea, iBrushes.Blue, null, null));
                _aptDiagramPicBox.BorderPen = iPens.Black_Width2;
                Form.MakeControlAbleToDragForm(_aptDiagramPicBox);

                // Fills the picture and returns the zoom and weather tap areas by reference.
                AirportInfoDisplay.BuildAirportImage(_aptDiagramPicBox, MapSingleton, this.Airport, Metar, false, ref _wxArea, ref _zoomViewArea);
                _aptDiagramPicBox.IsClickable = true;
                Form.MakeControlAbleToDragForm(_aptDiagramPicBox);
                _aptDiagramPicBox.MouseDown += AptDiagramPicBox_MouseDown;
                _aptDiagramPicBox.MouseUp += AptDiagramPicBox_MouseUp;
                _aptDiagramPicBox.Click += AptDiagramPicBox_Click;
            }

            /// <summary>
            /// Every surface gets the same light grey fill and the dark pen and brush.
            /// </summary>
            public static iBrush GetSurfaceColor(Airport.Surface_Type surface, out PenBrush penBrush)
            {
                penBrush = _darkPenBrush;
                return iBrushes.Gray_Lighter2;
            }

            private void CloseBtn_Click(iControl ctrl, Point mouseLoc)
            {
                UI.Instance.HideContextOptions();
            }

            private Map MapSingleton
            {
                get
                {
                    if (s_MapSingleton == null)
                    {
                        s_MapSingleton = new Map("ContextOpts.RwyInfo", _aptDiagramPicBox.Width, _aptDiagramPicBox.Height, null, false, false, null, false);
                        s_MapSingleton.UseGL = false;
                    }
                    return s_MapSingleton;
                }
            }

            /// <summary>
            /// Wide (640 px or more) or short (under 620 px) screens get a 630 x 300 form, with a
            /// 256 x 287 picture on the left, a header at (262, 4) and a 358 x 194 list below it.
            /// Others get 372 x 620, with header and a 358 x 228 list on top and a 360 x 284
            /// picture at y 327.
            /// </summary>
            public static void GetAreas(out Size formSize, out Rectangle panelArea, out Rectangle hdrArea, out Rectangle scrollArea, out Rectangle picArea)
            {
                if (Constants.Width >= 640 || Constants.Height < 620)
                {
                    int width = 630;
                    int height = 300;
                    formSize = new Size(width, height);
                    width -= 6;
                    height -= 6;

                    int x = 1;
                    int y = 1;
                    panelArea = new Rectangle(x, y, width, height);

                    int picWidth = 256;
                    int infoWidth = 360;
                    x += 3;
                    y += 3;
                    picArea = new Rectangle(x, y, picWidth, height - 7);

                    x += picWidth + 2;
                    hdrArea = new Rectangle(x, y, infoWidth, 90);

                    x += 3;
                    y += 4;
                    infoWidth -= 2;
                    scrollArea = new Rectangle(x, y + hdrArea.Height, infoWidth, height - 100);
                    return;
                }

                int pWidth = 372;
                int pHeight = 620;
                formSize = new Size(pWidth, pHeight);
                pWidth -= 6;
                pHeight -= 6;

                int px = 1;
                int py = 1;
                panelArea = new Rectangle(px, py, pWidth, pHeight);

                int contentWidth = 360;
                int topHeight = 328;
                int picHeight = 290;
                px += 3;
                py += 3;
                hdrArea = new Rectangle(px, py, contentWidth, 90);

                px += 3;
                py += 4;
                contentWidth -= 2;
                scrollArea = new Rectangle(px, py + hdrArea.Height, contentWidth, topHeight - 100);

                py = topHeight - 1;
                picArea = new Rectangle(px - 3, py, contentWidth + 2, picHeight - 6);
            }

            /// <summary>
            /// Converts the press to picture coordinates. A press in the zoom area redraws its
            /// label pressed, and a press in the weather area outlines it in red.
            /// </summary>
            private void AptDiagramPicBox_MouseDown(iControl ctrl, Point mouseLoc)
            {
                int y = mouseLoc.Y - _aptDiagramPicBox.Top;
                int x = mouseLoc.X - _aptDiagramPicBox.Left;
                _isMouseDownZoomView = _zoomViewArea.Contains(x, y);
                _isMouseDownWx = _wxArea.Contains(x, y);

                if (_isMouseDownZoomView)
                {
                    AirportInfoDisplay.DrawAirportImageText(_aptDiagramPicBox.Image.GetCanvas(), _aptDiagramPicBox, this.Airport, _isMouseDownZoomView, false, ref _zoomViewArea);
                    Form.DrawnPanel.QuickDraw(new iControl[] { _aptDiagramPicBox });
                }

                if (_isMouseDownWx)
                {
                    using (Graphics g = Graphics.FromImage(_aptDiagramPicBox.Image))
                    {
                        g.DrawRectangle(iPens.Red_Dark_Width2, _wxArea);
                    }
                }
            }

            /// <summary>
            /// Redraws the zoom label from the static press flag, which stays set until the next
            /// press so Click can still read it.
            /// </summary>
            private void AptDiagramPicBox_MouseUp(iControl ctrl, Point mouseLoc)
            {
                AirportInfoDisplay.DrawAirportImageText(_aptDiagramPicBox.Image.GetCanvas(), _aptDiagramPicBox, this.Airport, _isMouseDownZoomView, false, ref _zoomViewArea);
                Form.DrawnPanel.QuickDraw(new iControl[] { _aptDiagramPicBox });
            }

            /// <summary>
            /// A zoom-area press zooms to the airport and closes the form. The diagram is also
            /// shown when it exists and auto-show allows it, unless diagrams default to full screen
            /// and the setting to show diagrams is off. A weather-area press shows weather instead.
            /// Errors are logged at a limited rate.
            /// </summary>
            private void AptDiagramPicBox_Click(iControl ctrl, Point mouseLoc)
            {
                Airport.Header airport = this.Airport;
                try
                {
                    if (_isMouseDownZoomView)
                    {
                        CurrentState.AviationMap.ZoomToAirportView(airport);

                        bool showDiagram = airport.MoreInfo.HasDiagram && Charts.Controller.ShouldAutoShowDiagram(airport.AirportCode.StringValue);
                        if (showDiagram && Charts.FileSet.DefaultDiagramsToFullscreen && !CurrentState.Settings.DefaultToShowAptDiagrams)
                            showDiagram = false;

                        Log.Info("AirportInfo.ZoomToView: {0}, {1}, {2}", airport.AirportCode, airport.MoreInfo.HasRealviewImage, showDiagram);

                        if (showDiagram)
                        {
                            Charts.Controller.SetAirportDiagramVisibility(airport.AirportCode.StringValue, true);

                            if (Charts.FileSet.DefaultDiagramsToFullscreen)
                                Charts.GeorefPlateLayer._ShowFullScreen_Diagrams(airport.Location, mouseLoc, airport.MoreInfo);
                            else
                                Charts.GeorefPlateLayer._ShowDiagram(airport.Location, mouseLoc, null);
                        }

                        UI.Instance.HideContextOptions();
                    }
                    else if (_isMouseDownWx)
                    {
                        _ShowWeatherOnMap();
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("AirportInfoDisplay.AirportImageMouseDown() - exception: {0}", ex);
                }
            }

            /// <summary>
            /// Closes the flight plan form and this form, frames the airport on the map and reopens
            /// the form there with "weather", which selects the Wx tab.
            /// </summary>
            private void _ShowWeatherOnMap()
            {
                Log.Info("AirportInfo.ShowWx: {0}", this.Airport.AirportCode);

                if (FlightPlanForm.ActiveInstance != null)
                    FlightPlanForm.ActiveInstance.Close();

                UI.Instance.HideContextOptions();
                AviationMap.Instance.ShowOnMap(this.Airport.Location, 16, 15, 18, false, false);
                UI.Instance.ShowContextOptions(this.Airport.Location, "weather", false);
            }

            /// <summary>
            /// Larger styles than PanelContent's, used only by this view.
            /// </summary>
            protected static readonly iColor LabelBackground = new iColor(Color.Silver, iColors.Gray_Darker2);
            protected static readonly iColor DataBackground = new iColor(iColors.White, iColors.Gray);
            protected static UIStyle HeaderIdStyle = new UIStyle(iFonts.Tahoma18Bold, iColors.UI.InfoForms.HeaderText, iBrush.Create(iColors.UI.InfoForms.HeaderBackground), null);
            protected static UIStyle HeaderStyle = new UIStyle(iFonts.Tahoma18Bold, iColors.UI.InfoForms.DataText, iBrush.Create(DataBackground), null);
            protected static UIStyle LabelStyle = new UIStyle(iFonts.Tahoma14, iColors.UI.InfoForms.LabelText, iBrush.Create(LabelBackground), null);
            protected static UIStyle ValueStyle = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.DataText, iBrush.Create(DataBackground), null);
            /// <summary>
            /// Shared by both runway drawings, which change its width while drawing dashes.
            /// </summary>
            public static iPen LinePen = new iPen(new iColor(iColors.White, iColors.Gray_Lighter2));

            private static PenBrush _lightPenBrush = new PenBrush
            {
                Pen = new iPen(new iColor(iColors.White, iColors.Gray_Lighter), 2f, false),
                Brush = iBrush.Create(iColors.White, iColors.Gray_Lighter)
            };

            private static PenBrush _darkPenBrush = new PenBrush
            {
                Pen = iPens.Black_Width2,
                Brush = iBrushes.Black
            };

            public class PenBrush
            {
                public iPen Pen;
                public iBrush Brush;
            }

            /// <summary>
            /// One 352 x 92 px row: runway pair, size, surface, a runway glyph with wind arrow, and
            /// crosswind and headwind parts.
            /// </summary>
            public class RunwayDetailRow : lorriRo.Controls.iPanel
            {
                private static AlphaBitmap s_ArrowUp;
                private static AlphaBitmap s_ArrowDown;
                private static AlphaBitmap s_ArrowRight;
                private static AlphaBitmap s_ArrowLeft;
                private Weather.Metar _metar;
                private iDynamicImageBox _relWindArrow1;
                private iDynamicImageBox _relWindArrow2;

                /// <summary>
                /// Arrow images are loaded once, on the first row created.
                /// </summary>
                private static void _LoadImages()
                {
                    s_ArrowUp = _LoadArrow("Up");
                    s_ArrowDown = _LoadArrow("Down");
                    s_ArrowRight = _LoadArrow("Right");
                    s_ArrowLeft = _LoadArrow("Left");
                }

                private static AlphaBitmap _LoadArrow(string dir)
                {
                    AlphaBitmap arrow = AlphaBitmap.CreateWithMask(Constants.ImagesDir + "WxIcons/Arrow-" + dir + ".png", false);
                    arrow.UsesNightModeBitmap = true;
                    return arrow;
                }

                public static RunwayDetailRow CreateRow(AirportRunway runway, Weather.Metar metar, int x, ref int y)
                {
                    if (s_ArrowUp == null)
                        _LoadImages();

                    RunwayDetailRow row = new RunwayDetailRow(new Rectangle(x - 1, y - 1, 352, 92), metar);
                    row._AddRunwayContent(runway);
                    y = row.Bottom + 1;
                    return row;
                }

                private int _x1 = 2;
                private int _x2 = 70;
                private int _x3 = 225;
                private iColor _fntColor = new iColor(iColors.Black, iColors.Black);

                private RunwayDetailRow(Rectangle area, Weather.Metar metar)
                    : base(area, null)
                {
                    _metar = metar;
                }

                /// <summary>
                /// Adds the text labels, then picks the end to draw at the bottom. On calm or
                /// unknown wind it is the base end. It is also the base end when the wind is within
                /// 90° of it or there is no reciprocal; otherwise it is the reciprocal. Example:
                /// wind 100° on a base end of 090° gives 10°, so the base end.
                /// </summary>
                private void _AddRunwayContent(AirportRunway runway)
                {
                    BorderPen = iPens.Gray_Width2;

                    Weather.Metar.ParsedWinds winds = _metar.Winds;
                    Angle windDir = winds.Winddir;
                    iFont font = iFonts.Tahoma14;
                    iFont unitFont = iFonts.Tahoma11;

                    int y = 2;
                    int height = RowHeight - 2;
                    int col1Width = _x2 - _x1 - 2;
                    int col3Width = Width - _x3;

                    Rectangle area = new Rectangle(_x1, y, col1Width, height);
                    area.X = _x2;

                    string dimensions = runway.Length.Feet.ToString() + " x " + runway.Width.Feet.ToString();
                    string rwyText = "Rwy " + runway.RunwayIDPair;

                    Size textSize = font.MeasureText(rwyText);
                    area.Width = textSize.Width + 3;
                    _AddNonScaledLabel(this, new iLabel(rwyText, area, 0, font, null, _fntColor));

                    font = iFonts.Tahoma16Bold;
                    area.Y += 2 * RowHeight;
                    textSize = font.MeasureText(dimensions);
                    area.Width = textSize.Width + 3;
                    _AddNonScaledLabel(this, new iLabel(dimensions, area, 0, font, null, _fntColor));

                    Rectangle unitArea = area;
                    unitArea.X = area.Right - 3;
                    unitArea.Y += 2;
                    unitArea.Height -= 4;
                    _AddNonScaledLabel(this, new iLabel("ft", unitArea, 0, unitFont, null, _fntColor));

                    area.X = _x3 + 6;
                    area.Width = col3Width;
                    string surface = runway.SurfaceType1.ToString();
                    _AddNonScaledLabel(this, new iLabel(surface, area, 0, font, null, _fntColor));

                    AirportRunway.DirectionalRunway dr1, dr2;
                    if (windDir.IsNull || (winds.WindSpeed == 0 && winds.GustSpeed == 0))
                    {
                        dr1 = runway.BaseDirection;
                        dr2 = runway.ReciprocalDirection;
                    }
                    else if (Math.Abs((windDir - runway.BaseDirection.TrueAngle).Degrees) <= 90 || string.IsNullOrEmpty(runway.ReciprocalDirection.ID))
                    {
                        dr1 = runway.BaseDirection;
                        dr2 = runway.ReciprocalDirection;
                    }
                    else
                    {
                        dr1 = runway.ReciprocalDirection;
                        dr2 = runway.BaseDirection;
                    }

                    _AddRunwayDirections(dr1, dr2, runway.SurfaceType1, winds, out _relWindArrow1, y, _greenBG);
                }

                /// <summary>
                /// The wind is taken relative to the drawn runway end and turned 180°. Sine and
                /// cosine come back from SinOf_s25 and CosOf_s25, shifted right 15 and passed as
                /// factor_s10. Their signs choose right or left and up or down arrows, and their
                /// sizes scale the speeds.
                /// </summary>
                private void _AddRunwayDirections(AirportRunway.DirectionalRunway dr1, AirportRunway.DirectionalRunway dr2, Airport.Surface_Type surface,
                    Weather.Metar.ParsedWinds winds, out iDynamicImageBox arrowBox, int y, iBrush bgBrush)
                {
                    int width = 58;
                    int height = 3 * RowHeight - 1;
                    Rectangle area = new Rectangle(_x1, y, width, height);

                    arrowBox = this.AddControl(new iDynamicImageBox(area, null, _DrawRelWindArrow));
                    arrowBox.Tag = new RunwayInfo
                    {
                        DR1 = dr1,
                        DR2 = dr2,
                        Surface = surface
                    };

                    Angle relWind = winds.Winddir.IsNull ? Angle.Null : winds.Winddir - dr1.TrueAngle;
                    if (relWind.IsValid)
                    {
                        relWind.Degrees += 180;
                        relWind.Normalize();

                        int crossFactor = relWind.SinOf_s25() >> 15;
                        int headFactor = relWind.CosOf_s25() >> 15;

                        AlphaBitmap crossImg = crossFactor > 0 ? s_ArrowRight : s_ArrowLeft;
                        AlphaBitmap headImg = headFactor > 0 ? s_ArrowUp : s_ArrowDown;

                        crossFactor = Math.Abs(crossFactor);
                        headFactor = Math.Abs(headFactor);

                        y += RowHeight - 2;
                        _AddWindComp(winds, crossImg, crossFactor, _x2, y, 2);
                        _AddWindComp(winds, headImg, headFactor, _x3 - 18, y, -2);
                    }
                }

                /// <summary>
                /// Speed parts are rounded to nearest: (512 + speed * factor) &gt;&gt; 10. Example:
                /// factor 512 with 15 kts gives (512 + 7680) &gt;&gt; 10 = 8; gusts above that show
                /// as a range.
                /// </summary>
                private void _AddWindComp(Weather.Metar.ParsedWinds winds, AlphaBitmap img, int factor_s10, int x, int y, int txtMargin)
                {
                    iFont font = iFonts.Tahoma18Bold;
                    int imgSize = 28;

                    Rectangle imgArea = new Rectangle(x - 4, y, imgSize, imgSize);
                    this.AddControl(new iPictureBox(imgArea, null, null, null)).AlphaBitmap = img;

                    int speed = (512 + winds.WindSpeed * factor_s10) >> 10;
                    int gust = (512 + winds.GustSpeed * factor_s10) >> 10;
                    string speedText = gust > speed ? speed + "-" + gust : speed.ToString();

                    int textWidth = font.MeasureText(speedText).Width + 3;
                    Rectangle textArea = new Rectangle(imgArea.Right + txtMargin, y, textWidth, imgSize);
                    _AddNonScaledLabel(this, new iLabel(speedText, textArea, 0, font, null, _fntColor));

                    Rectangle unitArea = textArea;
                    unitArea.X = textArea.Right - 2;
                    unitArea.Y += 2;
                    unitArea.Height -= 4;
                    unitArea.Width = 30;

                    iFont unitFont = iFonts.Tahoma11;
                    _AddNonScaledLabel(this, new iLabel("kts", unitArea, 0, unitFont, null, _fntColor));
                }

                /// <summary>
                /// Draws the runway glyph for this row: the reciprocal ID in a red top band, the
                /// drawn end's ID in a green bottom band, centre dashes between them, and a wind
                /// arrow 14 px each way from the centre, or "var".
                /// </summary>
                private void _DrawRelWindArrow(iControl ctrl, Graphics g, Bitmap bitmap, Point offset)
                {
                    if (_metar == null)
                        return;

                    RunwayInfo info = ctrl.Tag as RunwayInfo;
                    AirportRunway.DirectionalRunway runway = info.DR1;
                    AirportRunway.DirectionalRunway reverseDir = info.DR2;

                    Angle rwyHeading = runway.TrueAngle;
                    Angle windDir = _metar.Winds.Winddir;
                    windDir.Degrees += 180;
                    windDir.Normalize();

                    Angle wind = windDir.IsValid && (_metar.Winds.WindSpeed != 0 || _metar.Winds.GustSpeed != 0)
                        ? windDir - rwyHeading : Angle.Null;

                    int margin = 6;
                    int top = offset.Y;
                    int bottom = top + ctrl.Height;
                    int left = offset.X + margin;
                    int right = offset.X + ctrl.Width - margin;
                    int left2 = offset.X;
                    int right2 = offset.X + ctrl.Width;
                    int topBottom = top + 20;
                    int btmTop = bottom - 24;
                    int marg = 4;
                    int margy = 2;

                    _rwyPts[0] = new Point(left, top);
                    _rwyPts[1] = new Point(right, top);
                    _rwyPts[2] = new Point(right2, bottom);
                    _rwyPts[3] = new Point(left2, bottom);
                    _rwyPts[4] = _rwyPts[0];

                    _rwyTopPts[0] = new Point(left, top);
                    _rwyTopPts[1] = new Point(right, top);
                    _rwyTopPts[2] = new Point(right2 - marg, topBottom);
                    _rwyTopPts[3] = new Point(left2 + marg, topBottom);
                    _rwyTopPts[4] = _rwyTopPts[0];

                    _rwyBtmPts[0] = new Point(left2 + margy, btmTop);
                    _rwyBtmPts[1] = new Point(right2 - margy, btmTop);
                    _rwyBtmPts[2] = new Point(right2, bottom);
                    _rwyBtmPts[3] = new Point(left2, bottom);
                    _rwyBtmPts[4] = _rwyBtmPts[0];

                    _rwyMidPts[0] = _rwyTopPts[3];
                    _rwyMidPts[1] = _rwyTopPts[2];
                    _rwyMidPts[2] = _rwyBtmPts[1];
                    _rwyMidPts[3] = _rwyBtmPts[0];
                    _rwyMidPts[4] = _rwyMidPts[0];

                    PenBrush penBrush;
                    iBrush bgBrush = GetSurfaceColor(info.Surface, out penBrush);
                    g.FillPolygon(bgBrush, _rwyMidPts);

                    int centerX = offset.X + (ctrl.Width >> 1);
                    iPen penTrack = LinePen;
                    int y2a = topBottom + 2;
                    int y2b = topBottom + 12;
                    penTrack.Width = 4;
                    // Same dash pattern as the airport panel's glyph, but between the two bands.
                    while (true)
                    {
                        g.DrawLine(penTrack, centerX, y2a, centerX, y2b);
                        y2a += 16;
                        y2b += 16;

                        if (y2a >= btmTop)
                            break;
                        if (y2b >= btmTop)
                            y2b = btmTop - 1;

                        ++penTrack.Width;
                    }

                    var topBG = CurrentState.IsNightMode ? iBrushes.Red_Pale : iBrushes.Red_Paler;
                    var bottomBG = CurrentState.IsNightMode ? iBrushes.Green_Light : iBrushes.Green_PlaneIcon;

                    g.FillPolygon(topBG, _rwyTopPts);
                    g.DrawLines(iPens.Black, _rwyTopPts);

                    g.FillPolygon(bottomBG, _rwyBtmPts);
                    g.DrawLines(iPens.Black, _rwyBtmPts);

                    g.DrawLines(iPens.Black, _rwyPts);

                    var topRect = new Rectangle(left, top, right - left, topBottom - top);
                    iFont.Drawing.DrawText(reverseDir.ID, iFonts.Tahoma14Bold, bitmap, iColors.Black, topRect, true, 1f);

                    var btmRect = new Rectangle(left2 + margy, btmTop, right2 - left2 - (2 * marg), bottom - btmTop);
                    iFont.Drawing.DrawText(runway.ID, iFonts.Tahoma18Bold, bitmap, iColors.Black, btmRect, true, 1f);

                    if (wind.IsNull)
                    {
                        iFont.Drawing.DrawText("var", iFonts.Tahoma13Bold, bitmap, iColors.Red_Dark, offset.X, offset.Y + 1, false, 1f);
                        return;
                    }

                    Angle windAngle = wind;
                    Point windPt = MathUtil.Rotate(0, 14, windAngle);
                    iPen windPen = penBrush.Pen;

                    Point center = new Point(offset.X + (ctrl.Width >> 1), offset.Y + (ctrl.Height >> 1) - 2);
                    Point circlePos = new Point(center.X - windPt.X, center.Y - windPt.Y);
                    Point arrowTip = new Point(center.X + windPt.X, center.Y + windPt.Y);

                    g.DrawLine(windPen, circlePos.X, circlePos.Y, arrowTip.X, arrowTip.Y);

                    Rectangle arrowCirc = new Rectangle(arrowTip.X - 3, arrowTip.Y - 3, 6, 6);
                    g.FillEllipse(penBrush.Brush, arrowCirc);

                    windAngle.Degrees += 40;
                    windPt = MathUtil.Rotate(0, 9, windAngle);
                    g.DrawLine(windPen, circlePos.X, circlePos.Y, circlePos.X + windPt.X, circlePos.Y + windPt.Y);

                    windAngle.Degrees -= 80;
                    windPt = MathUtil.Rotate(0, 9, windAngle);
                    g.DrawLine(windPen, circlePos.X, circlePos.Y, circlePos.X + windPt.X, circlePos.Y + windPt.Y);
                }

                private iLabel _AddNonScaledLabel(iContainerControl parent, iLabel child)
                {
                    child.IsTextFittingDisabled = true;
                    child.IsFontScalingDisabled = true;
                    parent.AddControl<lorriRo.Controls.iLabel>(child);
                    return child;
                }

                /// <summary>
                /// Row height here is fixed at 28, separate from the panels' RowHeight.
                /// </summary>
                private static int RowHeight = 28;
                private static iBrush _greenBG = iBrush.Create(new iColor(iColors.Green_PlaneIcon, iColors.Green));
                private static iBrush _redBG = iBrush.Create(new iColor(iColors.Red_Paler, iColors.Red_Pale));
                /// <summary>
                /// Shared point arrays, refilled on every draw of any row.
                /// </summary>
                private static Point[] _rwyPts = new Point[5];
                private static Point[] _rwyTopPts = new Point[5];
                private static Point[] _rwyBtmPts = new Point[5];
                private static Point[] _rwyMidPts = new Point[5];

                private class RunwayInfo
                {
                    public AirportRunway.DirectionalRunway DR1;
                    public AirportRunway.DirectionalRunway DR2;
                    public Airport.Surface_Type Surface;
                }
            }
        }


        /// <summary>
        /// Traffic tab: a header with type, distance, clock position and altitude, six data rows,
        /// and Track and Next buttons. The rows are refreshed every second for the report shown.
        /// </summary>
        public class TrafficPanel : PanelContent
        {
            private int _currentIndex;
            private iLabel _lblHeader;
            private iLabel _lblCallsign;
            private iLabel _lblAltitude;
            private iLabel _lblDistance;
            private iLabel _lblCourse;
            private iLabel _lblVertSpeed;
            private iLabel _lblAge;
            private iButton _btnNext;
            private iButton _btnToggleTrack;

            public static PanelContent Create(ContextOptionsForm form)
            {
                return new TrafficPanel(form);
            }

            private TrafficPanel(ContextOptionsForm form)
                : base("Traffic", form, HeaderBG)
            {
            }

            /// <summary>
            /// With no traffic, the message depends on whether an ADS-B device is active.
            /// </summary>
            protected override void _OnPopulateContent()
            {
                int y = 1;
                if (Form.TrafficFound.Count == 0)
                {
                    if (AdsbDevice.ActiveInstance != null)
                    {
                        _lblHeader = AddDataRow("No Traffic found in vicinity.", HeaderStyle.BackgroundBrush, HeaderStyle.TextColor, HeaderStyle.Font, ref y);
                        return;
                    }

                    _lblHeader = AddDataRow("ADSB Device required for Traffic Info.", HeaderStyle.BackgroundBrush, HeaderStyle.TextColor, HeaderStyle.Font, ref y);
                    return;
                }

                int headerHeight = ButtonHeight + 10;
                _lblHeader = AddDataRow("header", HeaderIdStyle.BackgroundBrush, HeaderIdStyle.TextColor, ValueStyle.Font, ref y);
                _lblHeader.Height = headerHeight;
                _lblHeader.TextOutlineColor = (iColor)iColors.Black;
                y = _lblHeader.Bottom;

                RowHeight = 28;
                BottomMargin = 8 + ButtonHeight;

                _lblCallsign = AddDataRow("Callsign", "", ref y);
                _lblAltitude = AddDataRow("Altitude", "", ref y);
                _lblDistance = AddDataRow("Distance", "", ref y);
                _lblCourse = AddDataRow("Course", "", ref y);
                _lblVertSpeed = AddDataRow("VertSpd", "", ref y);
                _lblAge = AddDataRow("Updated", "", ref y);

                y = Height - 10 - ButtonHeight;
                ButtonWidth = (Width - 16) / 2;
                int col = 0;

                _btnToggleTrack = AddButton(_GetToggleTrackingButtonText(), ref col, ref y, _btnToggleTrackClick, true, 2);
                _btnToggleTrack.Highlighted = true;
                _btnNext = AddButton(_GetNextButtonText(), ref col, ref y, _btnNextClick, true, 2);
                if (Form.TrafficFound.Count > 1)
                    _btnNext.Highlighted = true;
                else
                    _btnNext.Enabled = false;

                _ShowSelectedTraffic();
            }

            /// <summary>
            /// Leaving the tab drops the last selected report.
            /// </summary>
            public override void OnHidden()
            {
                base.OnHidden();
                TrafficReport.LastSelectedReport = null;
            }

            /// <summary>
            /// Turning tracking on asks for confirmation the first time in the process. Cancel
            /// leaves it off, while OK skips later questions. Turning tracking off never asks.
            /// </summary>
            private void _btnToggleTrackClick(iControl ctrl, Point mouseLoc)
            {
                TrafficReport report = Form.TrafficFound[_currentIndex];
                bool shouldToggle = true;

                if (!report.IsBeingTracked)
                {
                    if (!s_hasInformedTracking)
                    {
                        shouldToggle = false;
                        string msg = "Tracking for Aircraft '" + report.CallSign + "' is enabled, and alerts for this aircraft are now inhibited.";
                        iMessageBox.HighlightConfirmButton();
                        if (iMessageBox.ShowModal(null, msg, "Aircraft Tracking On", iMessageBox.Buttons.OKCancel) == iDialogResult.OK)
                        {
                            s_hasInformedTracking = true;
                            shouldToggle = true;
                        }
                    }
                    else
                    {
                        shouldToggle = true;
                    }
                }

                if (shouldToggle)
                {
                    report.IsBeingTracked = !report.IsBeingTracked;
                    _ShowSelectedTraffic();
                }
            }

            /// <summary>
            /// Steps through the reports, wrapping from the last to the first.
            /// </summary>
            private void _btnNextClick(iControl ctrl, Point mouseLoc)
            {
                _currentIndex = (_currentIndex + 1) % Form.TrafficFound.Count;
                _ShowSelectedTraffic();
            }

            private string _GetNextButtonText()
            {
                return "Next >>\n(" + (_currentIndex + 1) + " of " + Form.TrafficFound.Count + ")";
            }

            private string _GetToggleTrackingButtonText()
            {
                if (!Form.TrafficFound[_currentIndex].IsBeingTracked)
                    return "Track\nAircraft";
                return "Stop\nTracking";
            }

            public override void UpdateContent()
            {
                base.UpdateContent();
                if (Form.TrafficFound.Count > 0)
                    _ShowSelectedTraffic();
            }

            /// <summary>
            /// Names the source of the report; unknown types show as "Traffic".
            /// </summary>
            private string _GetTypeText(AddressType at)
            {
                switch (at)
                {
                    case AddressType.AdsbWithIcaoAddress:
                    case AddressType.AdsbWithSelfAssignedAddress:
                        return "Traffic";
                    case AddressType.ExtendedSquitterMessage:
                        return "Trfc(ES)";
                    case AddressType.SurfaceVehicle:
                        return "Trfc(SFC)";
                    case AddressType.TisbWithIcaoAddress:
                    case AddressType.TisbWithTrackFileId:
                        return "Trfc(TIS)";
                    default:
                        return "Traffic";
                }
            }

            /// <summary>
            /// Marks the shown report as selected. A new selection resets the on-screen flag so its
            /// outline is drawn only after it is rendered again. Distance shows one decimal under
            /// 120000 ft. Vertical speed under 50 fpm reads as level. Age is whole seconds,
            /// truncated. Errors are swallowed; the buttons and redraw always run.
            /// </summary>
            private void _ShowSelectedTraffic()
            {
                try
                {
                    TrafficReport report = Form.TrafficFound[_currentIndex];
                    report.UpdateAlertStatus(true);
                    TrafficReport.LastSelectedReport = report;

                    Time age = Time.ApplicationTime - report.DecodedTime;
                    if (TrafficReport.SelectedReport != report)
                    {
                        TrafficReport.SelectedReport = report;
                        TrafficReport.IsSelectedReportOnScreen = false;
                    }

                    string clockPos = report.RelativeCourse.ToClockHour();
                    int decimals = report.Distance.Feet < 120000 ? 1 : 0;
                    string altText = report.Altitude.IsValid ? report.Altitude.Feet + " msl" : "<??? msl>";
                    string typeText = _GetTypeText(report.ID.AddressType);
                    string headerText = typeText + ": " + report.Distance.ToStringNM(decimals) + "\n" + clockPos + ", " + altText;

                    _lblHeader.Text = headerText;
                    _lblHeader.SetScaledFont();

                    _lblCallsign.Text = report.CallSign.Length > 0 ? report.CallSign : "<unknown>";
                    _lblAltitude.Text = altText;
                    _lblDistance.Text = report.Distance.ToStringNM(decimals);
                    _lblCourse.Text = report.Heading.Degrees360 + "° @ " + report.HorizontalVelocityKnots.ToString("0#") + "kts";

                    string vertText = "<??? fpm>";
                    if (report.IsVerticalVelocityAvailable)
                    {
                        int fpm = Math.Abs(report.VerticalVelocityFeetPerMinute.FPM);
                        if (fpm < 50)
                            vertText = "Level Flight";
                        else if (report.VerticalVelocityFeetPerMinute.FPM < 0)
                            vertText = "Descend " + fpm + " fpm";
                        else
                            vertText = "Climb " + fpm + " fpm";
                    }
                    _lblVertSpeed.Text = vertText;

                    _lblAge.Text = ((int)(age.Milliseconds / 1000L)).ToString() + " seconds ago";
                }
                catch (Exception)
                {
                }

                _btnNext.Text = _GetNextButtonText();
                _btnToggleTrack.Text = _GetToggleTrackingButtonText();
                Form.DrawnPanel.Draw("TrafficPanelUpdated");
            }

            public static iBrush HeaderBG = iBrush.Create(new iColor(Color.FromArgb(233, 233, 34), Color.FromArgb(174, 174, 25)));
            /// <summary>
            /// Process-wide, so the tracking confirmation appears once per run.
            /// </summary>
            private static bool s_hasInformedTracking = false;
        }


        /// <summary>
        /// Base class for tab content. It lays rows out as label and value columns that grow with
        /// their text, and buttons in a grid. It builds its controls on first display and puts the
        /// same panel back on later displays.
        /// </summary>
        public abstract class PanelContent
        {
            public readonly string Name;
            public ContextOptionsForm Form;
            protected lorriRo.Controls.iPanel _panel;
            protected lorriRo.Controls.iPanel _layoutPanel;
            protected iBrush _headerBackgroundBrush;
            public bool IsPopulated;
            protected iBrush HeaderBackgroundBrush;
            protected iLabel _lastHdrLabel;

            protected abstract void _OnPopulateContent();

            /// <summary>
            /// Set once from the tab panel's width; Height always follows the form.
            /// </summary>
            protected int Width { get; private set; }

            protected int Height
            {
                get { return Form.Height; }
            }

            protected int Col1Width = s_DefaultCol1Width;
            protected int TopMargin = 2;
            protected int LeftMargin = 2;
            protected int BottomMargin = 108;
            protected int RowHeight = s_DefaultRowHeight;
            protected int MaxRowHeight = 2 * s_DefaultRowHeight;
            protected List<iControl> _rowHeaders = new List<iControl>();
            protected int ButtonLeftMargin = 6;
            protected int ButtonWidth = 79;
            protected int ButtonHeight = 46;
            protected int ButtonXSpace = 4;
            protected int ButtonYSpace = 4;
            protected List<iButton> _buttons = new List<iButton>();

            public PanelContent(string name, ContextOptionsForm form, iBrush headerBG)
            {
                Name = name;
                Form = form;
                Width = form._panel.Width;
                _headerBackgroundBrush = headerBG;
            }

            public virtual void OnHidden()
            {
            }

            /// <summary>
            /// Clears the tab panel's controls, which takes the previous tab's panel off. Content
            /// is built on the first call and re-added after. A 2 px inset border is then added and
            /// button fonts are tied together. IsPopulated stays false during the work so the timer
            /// does not refresh a half-built panel.
            /// </summary>
            public void PopulateContent()
            {
                IsPopulated = false;

                iTabbedPanel tabPanel = Form._panel;
                if (tabPanel.DrawnControls != null)
                    tabPanel.DrawnControls.Clear();

                if (_panel == null)
                {
                    _panel = tabPanel.AddControl(new iPanel(new Rectangle(0, 0, tabPanel.Width, tabPanel.Height), null));
                    _layoutPanel = _panel;
                    _OnPopulateContent();

                    if (_rowHeaders.Count > 0)
                        iControl.SetFontDependencies(_rowHeaders.ToArray());
                }
                else
                {
                    tabPanel.AddControl(_panel);
                }

                Rectangle borderArea = new Rectangle(2, 2, Width - 4, Height - 9);
                this.AddControl(new iPanel(borderArea, null)).BorderPen = iPens.Black;

                if (_buttons.Count > 1)
                {
                    iControl[] buttons = _buttons.ToArray();
                    iControl.SetFontDependencies(buttons);
                }

                IsPopulated = true;
            }

            public virtual void UpdateContent()
            {
            }

            public virtual void DepopulateContent()
            {
            }

            /// <summary>
            /// Clickable children also become drag handles for the form.
            /// </summary>
            protected T AddControl<T>(T child) where T : iControl
            {
                if (child.IsClickable)
                    Form.MakeControlAbleToDragForm(child);

                return _layoutPanel.AddControl<T>(child);
            }

            protected iLabel AddOutlinedLabel(iLabel label)
            {
                label.BorderPen = iPens.Black;
                return this.AddControl(label);
            }

            /// <summary>
            /// Example: width 316 with a 70 px label column leaves 242.
            /// </summary>
            protected int Col2Width
            {
                get { return Width - Col1Width - 4; }
            }

            /// <summary>
            /// Header height grows with the text up to MaxRowHeight.
            /// </summary>
            protected void AddHeaderRow(string labelText, string dataText, ref int y)
            {
                int adjHeight = _AdjustHeight(RowHeight, dataText, HeaderStyle.Font, Col2Width, MaxRowHeight);
                AddHeaderRow(labelText, dataText, ref y, adjHeight);
            }

            protected void AddHeaderRow(string labelText, string dataText, ref int y, int adjHeight)
            {
                iLabel idLabel = AddOutlinedLabel(new iLabel(labelText, new Rectangle(LeftMargin, y, Col1Width, adjHeight), 3, HeaderIdStyle));
                idLabel.BackgroundBrush = _headerBackgroundBrush;
                idLabel.TextOutlineColor = (iColor)iColors.Black;
                if (HeaderBackgroundBrush != null)
                    idLabel.BackgroundBrush = HeaderBackgroundBrush;

                AddOutlinedLabel(new iLabel(dataText, new Rectangle(LeftMargin + Col1Width, y, Col2Width, adjHeight), 3, HeaderStyle));
                y += adjHeight;
            }

            protected iLabel AddDataRow(string labelText, string dataText, ref int y)
            {
                return AddDataRow(labelText, dataText, ref y, MaxRowHeight, RowHeight);
            }

            /// <summary>
            /// Height starts at RowHeight clamped to the bounds and grows with the text. If it does
            /// not fit above BottomMargin it is cut to the room left, or the row is skipped and
            /// null returned when less than RowHeight remains. Example: height 285, margin 108 and
            /// y 150 leave 27, so null.
            /// </summary>
            protected iLabel AddDataRow(string labelText, string dataText, ref int y, int maxRowHeight, int minRowHeight)
            {
                int height = MathUtil.Clamp(RowHeight, minRowHeight, maxRowHeight);
                int adjHeight = _AdjustHeight(height, dataText, ValueStyle.Font, Col2Width, maxRowHeight);
                if (adjHeight < minRowHeight)
                    adjHeight = minRowHeight;

                int available = Height - BottomMargin - y;
                if (adjHeight > available)
                {
                    if (available < RowHeight)
                        return null;
                    adjHeight = available;
                }

                // Callers style the last label through _lastHdrLabel.
                _lastHdrLabel = AddOutlinedLabel(new iLabel(labelText, new Rectangle(LeftMargin, y, Col1Width, adjHeight), 3, LabelStyle));
                _rowHeaders.Add(_lastHdrLabel);

                iLabel dataLabel = AddOutlinedLabel(new iLabel(dataText, new Rectangle(LeftMargin + Col1Width, y, Col2Width, adjHeight), 3, ValueStyle));
                dataLabel.TextLineSpacing = 0.77f;

                y += adjHeight;
                return dataLabel;
            }

            /// <summary>
            /// Full-width row as tall as its text, at least RowHeight.
            /// </summary>
            protected iLabel AddDataRow(string headerText, iBrush backgroundBrush, iColor textColor, iFont font, ref int y)
            {
                Size textSize = font.MeasureText(headerText, Width);
                int height = Math.Max(textSize.Height, RowHeight);
                Rectangle area = new Rectangle(LeftMargin, y, Width - LeftMargin - 2, height);

                iLabel label = AddOutlinedLabel(new iLabel(headerText, area, 3, font, backgroundBrush, textColor));
                y += height;
                return label;
            }

            /// <summary>
            /// Measures the text 7 px narrower than the column and adds 6. Example: 40 px of text
            /// needs 46, which is used when it lies between the height and the maximum.
            /// </summary>
            protected int _AdjustHeight(int height, string text, iFont fnt, int width, int maxRowHeight)
            {
                int textHeight = fnt.MeasureText(text, width - 7).Height + 6;
                if (height < textHeight)
                {
                    if (textHeight > maxRowHeight)
                        return maxRowHeight;
                    return textHeight;
                }
                return height;
            }

            /// <summary>
            /// Column x is margin plus column times (width plus gap); after the last column the row
            /// moves down by button height plus gap. Example: width 150 puts column 1 at 6 + 154 =
            /// 160.
            /// </summary>
            protected iButton AddButton(string text, ref int btnColumn, ref int y, Action<iControl, Point> clickHandler, bool isEnabled, int columns)
            {
                int x = ButtonLeftMargin + btnColumn * (ButtonWidth + ButtonXSpace);
                iButton button = this.AddControl(new iButton(text, new Rectangle(x, y, ButtonWidth, ButtonHeight)));
                button.Click += clickHandler;

                if (!isEnabled)
                    button.Enabled = false;

                btnColumn++;
                if (btnColumn >= columns)
                {
                    btnColumn = 0;
                    y += ButtonHeight + ButtonYSpace;
                }

                _buttons.Add(button);
                return button;
            }

            protected static UIStyle HeaderIdStyle = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.HeaderText, iBrush.Create(iColors.UI.InfoForms.HeaderBackground), null);
            protected static UIStyle HeaderStyle = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.DataText, iBrush.Create(iColors.UI.InfoForms.DataBackground), null);
            protected static UIStyle LabelStyle = new UIStyle(iFonts.Tahoma13, iColors.UI.InfoForms.LabelText, iBrush.Create(iColors.UI.InfoForms.LabelBackground), null);
            protected static UIStyle ValueStyle = new UIStyle(iFonts.Tahoma14Bold, iColors.UI.InfoForms.DataText, iBrush.Create(iColors.UI.InfoForms.DataBackground), null);
            protected static int s_DefaultCol1Width = 70;
            protected static int s_DefaultRowHeight = 28;
        }


        #region [class] MapQueryResult<,>
        /// <summary>
        /// Nearest hit of one kind and how many pixels it lies from the point. PixelsAway starts at
        /// PixelCount.MaxValue.
        /// </summary>
        public class MapQueryResult<T>
        {
            public T Object;
            public PixelCount PixelsAway;

            /// <summary>
            /// Uses the static pixel size at the time of reading, not at the time of the search.
            /// </summary>
            public Distance DistanceAway { get { return Distance.FromFeet(PixelsAway.Value * CurrentPixelSize.Feet); } }

            public bool IsVisible = true;

            public MapQueryResult()
            {
                this.PixelsAway = PixelCount.MaxValue;
            }

            public override string ToString()
            {
                return Object.GetType().Name + "(" + PixelsAway.Value + " pix)";
            }

            /// <summary>
            /// The test is inclusive: exactly at the limit counts as in range.
            /// </summary>
            public bool IsWithinRange(PixelCount pixels)
            {
                return PixelsAway.Value <= pixels.Value;
            }

            public void SetResult(T obj, PixelCount pixels)
            {
                this.Object = obj;
                this.PixelsAway = pixels;
            }
        }

        /// <summary>
        /// One slot per kind of map object, filled by _InitializeMapData and read by the tab
        /// ranking and the Nav panel.
        /// </summary>
        public class QueryResultSet
        {
            public MapQueryResult<Airport.Header> Airport = new MapQueryResult<Airport.Header>();
            public MapQueryResult<Coordinate> Weather = new MapQueryResult<Coordinate>();
            public MapQueryResult<List<MetaDataResult>> Airspace = new MapQueryResult<List<MetaDataResult>>();
            public MapQueryResult<Marker> Marker = new MapQueryResult<Marker>();
            public MapQueryResult<CustomLocation> CustomWaypoint = new MapQueryResult<CustomLocation>();
            public MapQueryResult<Waypoint> Waypoint = new MapQueryResult<Waypoint>();
            public MapQueryResult<TrafficReport> Traffic = new MapQueryResult<TrafficReport>();
            public MapQueryResult<NavDB.NavaidInfo> Navaid = new MapQueryResult<NavDB.NavaidInfo>();
            public MapQueryResult<NavDB.FixInfo> Fix = new MapQueryResult<NavDB.FixInfo>();

            public QueryResultSet()
            {
            }
        }
        #endregion
    }
}
