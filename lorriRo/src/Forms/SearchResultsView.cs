/*
 * Shows a moveable dialog that lists nearby airports, navaids, fixes, custom waypoints or airways
 * around a queried coordinate or the aircraft's position, and moves and highlights the map for the
 * row the user selects. The constructor stores the query and builds the controls. _OnShowing
 * claims the static Instance, and _OnShown defers _BindFormData. That method reruns
 * _FindSearchResults when the filter scope changed or no results exist, filters them with
 * IsItemIncluded and turns them into ResultRow controls. Selecting a row updates the static
 * SelectedRow, SelectedAirport and RouteLayer.TempRoute and calls ShowPointsOnMap, and the static
 * FinalDraw hook draws the highlight. AirportInfo condenses each airport into a cached struct,
 * while METAR, parsed-METAR and wind offset caches are static and shared.
 */
using System;
using lorriRo.Controls;
using System.Collections.Generic;
using lorriRo.Data;
using System.Drawing;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using lorriRo.MapControls;
using System.Threading;
using static lorriRo.Data.CustomLocation;
using SkiaSharp;

namespace lorriRo.Forms
{
    class SearchResultsView : iForm, IObjectSearchResultsView
    {
        /// <summary>
        /// Cleared by OnFirstUseSelectAllGroups, so the automatic select-all of destination groups
        /// happens once per process, not once per dialog.
        /// </summary>
        public static bool IsFirstUseOfDestinations = true;

        /// <summary>
        /// RefreshScrollPanel does not re-sort the rows before this time. It is pushed 15 seconds
        /// ahead after each sort and after each new search.
        /// </summary>
        private Time _timeToCheckSorting = Time.ApplicationTime + Time.FromSeconds(15);
        /// <summary>
        /// Aircraft position at the last sort. A null value lets the next due check sort at once;
        /// otherwise the aircraft must have moved more than 1500 ft from here.
        /// </summary>
        private Coordinate _locationOfLastSort = Coordinate.Null;

        /// <summary>
        /// Cleared by the first ResultRow._OnSelected. While it is set, a nearby first selection
        /// delays the highlight instead of requesting centering.
        /// </summary>
        protected bool _isFirstSelection = true;
        /// <summary>
        /// Nonzero while QueryNewCoordinate's placeholder must stay on screen. _BindFormData delays
        /// its blit until this time, and _BlitView sets it back to zero, which also lets
        /// QueryNewCoordinate accept the next query.
        /// </summary>
        private Time _earliestTimeToShowResults;

        /// <summary>
        /// Two-colour text colour; the second colour is presumably picked in night mode by iColor.
        /// </summary>
        public static iColor TextColor = new iColor(iColors.Black, iColors.Gray_Light);

        protected iLabel LblSelectedItemDetails;
        protected iTextBox TxtSearchType;
        protected iImageButton BtnEmergency;
        protected iButton BtnSearch;
        protected iButton BtnCancel, BtnFlightPlan, BtnQuickView;

        private string _imgBtnSuffix;

        /// <summary>
        /// Wind drift per 500 ft altitude step, keyed by altitude in whole feet. _ApplyWindOffset
        /// fills it, and _ResetWindsCache clears it when the winds expire or the aircraft profile
        /// changes.
        /// </summary>
        private static Dictionary<int, Coordinate> s_WindOffset = new Dictionary<int, Coordinate>();
        /// <summary>
        /// Multiplier that turns wind speed and direction into a base-unit offset per altitude
        /// step. It is recomputed from the current aircraft profile in _ResetWindsCache.
        /// </summary>
        private static int s_WindFactor = 300;
        /// <summary>
        /// When this application time passes, _GetGlideStatusColor_Fallback rebuilds the wind cache
        /// before using it.
        /// </summary>
        private static Time s_WindExpiration;

        /// <summary>
        /// Scope flags that the current SearchResults were found with. _BindFormData searches again
        /// when NavDB.Find.Filter.SearchScopeFlags() differs, so -1 is used to request a fresh
        /// search.
        /// </summary>
        private int _lastSearchScopeFlags = -1;
        /// <summary>
        /// Rows from the initial bind, in display order. RefreshScrollPanel reorders this list and
        /// swaps row Top values together, so list order and on-screen order stay the same.
        /// </summary>
        private List<ResultRow> _rows = new List<ResultRow>();

        /// <summary>
        /// Fires every 2000 ms into _RefreshUI, which keeps the distance sort and panel drawing
        /// current.
        /// </summary>
        private ITimer _refreshTimer;

        /// <summary>
        /// Set in _OnShowing and cleared in _OnClosed only while it still refers to the closing
        /// form. Static handlers and ResultRow reach the live dialog through it.
        /// </summary>
        public static SearchResultsView Instance { get; private set; }

        /// <summary>
        /// Remembered from the layout methods for _isCoordUnderForm, which treats screen points
        /// inside this rectangle, plus a 7 px margin, as hidden by the dialog.
        /// </summary>
        private int _formHeight, _formWidth;

        /// <summary>
        /// Set by the Emergency button and cleared in _OnShowing. While set, each row tints its
        /// distance box by whether the aircraft can glide there.
        /// </summary>
        protected static bool IsEmergencyMode = false;

        /// <summary>
        /// Indexed by (int)Find.ResultsType, both for the search type text box and for the popup
        /// menu labels, so the order must follow that enum.
        /// </summary>
        private static string[] s_ResultsTypes = new string[] {
                    "All Airports",
                    "Filtered Airports...",
                    "Navaids (VOR, NDB)",
                    "Fixes / Intersections",
                    "Custom Waypoints",
                    "Airways",
                    "All Types"
                };

        /// <summary>
        /// Records that the Emergency button turned the glide ring on itself.
        /// </summary>
        private bool _needToTurnOffGlideRange = false;

        /// <summary>
        /// Group name to checked state for destination filtering. Names not present read as
        /// unchecked through GetGroupIsSelected.
        /// </summary>
        private static Dictionary<string, bool> SelectedDestinationGroups = new Dictionary<string, bool>();

        /// <summary>
        /// Called on the tick after _OnClosed with this view and the final iDialogResult, so the
        /// caller can act on Retry, OK or Cancel.
        /// </summary>
        internal Action<IObjectSearchResultsView, iDialogResult> FormClosed;

        /// <summary>
        /// Static, so it survives between dialog instances and separates the very first show in the
        /// process from later ones in _OnShown.
        /// </summary>
        private static bool s_HasBeenShown;
        /// <summary>
        /// Location of the last METAR geo search. _FindSearchResults queries again when the search
        /// location changes or when s_MetarQuery is null.
        /// </summary>
        private static Coordinate s_MetarQueryLocation;
        /// <summary>
        /// METAR stubs within 70 nm of s_MetarQueryLocation. ResultRow._InitInfo scans it for a
        /// report near each row; null forces a new query.
        /// </summary>
        protected static List<Weather.Metar.Stub> s_MetarQuery;
        /// <summary>
        /// Parsed METARs keyed by the encoded airport ID, filled lazily by ResultRow._InitInfo. It
        /// is cleared whenever the stub list is replaced, a new coordinate is queried or the form
        /// closes.
        /// </summary>
        protected static Dictionary<ulong, Weather.Metar> s_ParsedMetars = new Dictionary<ulong, Weather.Metar>();

        /// <summary>
        /// Unfiltered destination results. When it is non-null, _BindFormData re-filters it by
        /// group instead of searching again.
        /// </summary>
        private GeoSearchable.ResultsList FullResults;

        /// <summary>
        /// Airport whose fuel match is cached in _doesAirportHaveFuel, so _HighlightSelection
        /// recomputes the match only when the selected airport changes.
        /// </summary>
        private Airport.Header _lastAirport;
        private bool _doesAirportHaveFuel;

        /// <summary>
        /// Runs once per type, so the FinalDraw hook stays attached for the whole process;
        /// ImageManager_FinalDraw returns at once while no Instance exists.
        /// </summary>
        static SearchResultsView()
        {
            // Every map final draw calls into this class from here on.
            CurrentState.AviationMap.ImageManager.FinalDraw += ImageManager_FinalDraw;
        }

        /// <summary>
        /// Restores the map scale and airplane tracking that _OnShowing saved when the map was
        /// tracking the aircraft, then closes the current dialog, if there is one.
        /// </summary>
        public static void CloseInstance()
        {
            if (Instance != null)
            {
                if (Instance._trackingAirplaneMapScale.HasValue)
                {
                    AviationMap.Instance.SetScale(Instance._trackingAirplaneMapScale.Value);
                    AviationMap.Instance.TrackingAirplane = true;
                }
                Instance.Close();
            }
        }

        /// <summary>
        /// Builds a new view on every call. An older visible Instance is closed later, in the new
        /// view's _OnShowing.
        /// </summary>
        internal static SearchResultsView GetOrCreate(IForm parent, Coordinate loc, Action<IObjectSearchResultsView, iDialogResult> onClosed, bool includeAirways, GeoSearchable.ResultsList searchResults)
        {
            return new SearchResultsView(parent, loc, onClosed, includeAirways, searchResults);
        }

        /// <summary>
        /// Re-centres the search on another point while the dialog stays open. It clears the METAR
        /// caches, sets SearchResults to null so the next bind searches again, shows a placeholder
        /// label and schedules the bind 120 ms later.
        /// </summary>
        public void QueryNewCoordinate(Coordinate coord)
        {
            // _earliestTimeToShowResults stays nonzero from this call until _BlitView runs, so
            // taps during that window are dropped.
            if (_earliestTimeToShowResults.Milliseconds > 0) // already running a new coordinate query; ignore;
            {
                return;
            }
            QueryCoordinate = coord;
            s_MetarQuery = null;
            s_ParsedMetars.Clear();
            SearchResults = null; // will trigger _FindSearchResults on next pass;
            // Keeps the current map scale and asks ShowPointsOnMap to centre on the new point,
            // without selecting the first row automatically.
            _allowZoom = false;
            _centerOnFocalPoint = true;
            _autoSelectFirstRow = false;
            // Removes the old rows so only the placeholder label is drawn until the new results
            // are bound.
            MainScrollPanel.DrawnControls.Clear();
            var lbl = new iLabel("Searching new Location...", new Rectangle(10, 10, 250, 30), 0, iFonts.Tahoma14Bold);
            MainScrollPanel.AddDrawnControl(lbl);
            _BlitView();
            // Set after _BlitView because _BlitView sets it to zero. The delayed _BindFormData
            // then postpones its own blit until 500 ms have passed, so the placeholder stays
            // visible at least that long.
            _earliestTimeToShowResults = Time.ApplicationTime + Time.FromMilliseconds(500);
            MainScrollPanel.Draw("QueryingNewLocation");
            _UpdateSearchResults();
        }

        public bool IncludeAirways { get; private set; }
        public Coordinate QueryCoordinate { get; private set; }

        /// <summary>
        /// Stores the query and creates the controls. When results are supplied, the current scope
        /// flags are recorded so the first bind keeps them instead of searching. A null argument
        /// becomes an empty list and leaves the flags at -1, so the first bind searches.
        /// </summary>
        private SearchResultsView(IForm owner, Coordinate loc, Action<IObjectSearchResultsView, iDialogResult> onClosed, bool includeAirways, GeoSearchable.ResultsList searchResults)
            : base(owner, true)
        {
            QueryCoordinate = loc;
            s_MetarQuery = null;
            s_ParsedMetars.Clear();
            // SearchResults is never null after construction; QueryNewCoordinate is what sets it
            // back to null.
            SearchResults = searchResults ?? new GeoSearchable.ResultsList();
            _timeToCheckSorting = Time.ApplicationTime + Time.FromSeconds(15);
            // Starts the sort baseline at the aircraft's current position with a 15 second delay,
            // matching what _FindSearchResults sets after each search.
            _locationOfLastSort = CurrentState.PersistentState.CurrentLocation;
            IncludeAirways = includeAirways;
            if (searchResults != null)
            {
                _lastSearchScopeFlags = NavDB.Find.Filter.SearchScopeFlags();
            }

            _autoSelectFirstRow = true;
            _allowZoom = true;

            OnConstruct(); // so it will blitz when they call Show(), they need to know how long this dlg is going to take.
            FormClosed = onClosed;
        }

        /// <summary>
        /// Drops all cached wind offsets and recomputes s_WindFactor from the current aircraft
        /// profile. The glide speed is the best glide speed, or three quarters of the descent speed
        /// when no best glide speed is set, divided by the glide ratio. For example, a 100 kt
        /// descent speed gives 75, and with a glide ratio of 10 that gives 7.5.
        /// </summary>
        private static void _ResetWindsCache()
        {
            // update winds every 2 minutes;
            s_WindExpiration = Time.ApplicationTime + Time.FromMinutes(2);
            // Offsets computed with the previous factor or older winds would be wrong, so all of
            // them are rebuilt lazily by _ApplyWindOffset.
            s_WindOffset.Clear();

            var acp = AircraftProfile.Current;
            double gs = (acp.BestGlideSpeedKnots > 0 ? acp.BestGlideSpeedKnots : (acp.DescendSpeedKnots * 3) >> 2) / acp.GlideRatio;
            double rate = 299.99999400000013d / gs;
            s_WindFactor = (int)(1.6666667d * rate * 5.392919218525256d);
        }

        /// <summary>
        /// Resets the wind cache, picks image suffixes for night mode and builds either the
        /// portrait or the landscape layout. It then runs the shared base construction, saves the
        /// map scale and starts the 2 second refresh timer.
        /// </summary>
        protected void OnConstruct()
        {
            _ResetWindsCache();
            // Appended to the filter and emergency image names so the night-mode variants of the
            // images are loaded.
            _imgBtnSuffix = CurrentState.IsNightMode ? "_Night.png" : ".png";
            if (Constants.IsPortraitMode)
            {
                _OnConstruct_Short();
            }
            else
            {
                _OnConstruct_Narrow();
            }

            // Links the font sizing of the four command buttons.
            iControl.SetFontDependencies(BtnSearch, BtnCancel, BtnFlightPlan, BtnQuickView);

            _OnConstruct();

            // Static, so the scale from before this dialog moved the map is what later
            // ShowPointsOnMap calls use as their minimum scale.
            _mapScaleBeforeCentering = AviationMap.Instance.Scale;

            _refreshTimer = this.AddTimer(true, 2000, _RefreshUI);

            if (IsDestinationSearch)
            {
                Platform.Instance.ExecuteOnNextTick(() => SelectDestinationsSearchType(Point.Empty));
            }
        }

        /// <summary>
        /// Timer handler. Once another view has replaced this one, or Instance has been cleared, it
        /// disables its own timer and stops.
        /// </summary>
        private void _RefreshUI(object sender, EventArgs e)
        {
            if (Instance == null || !ReferenceEquals(Instance, this))
            {
                _refreshTimer.Enabled = false;
                return;
            }
            RefreshScrollPanel();
        }

        /// <summary>
        /// At most every 15 seconds, and only after the aircraft has moved more than 1500 ft since
        /// the last sort, it recomputes each row's distance and bearing and bubble-sorts the rows
        /// by distance. It then asks the scroll panel to redraw when needed.
        /// </summary>
        protected void RefreshScrollPanel()
        {
            if (_rows.Count > 0 && Time.ApplicationTime > _timeToCheckSorting)
            {
                Coordinate loc = CurrentState.PersistentState.CurrentLocation;
                if (_locationOfLastSort.IsNull || (loc.FindDistance(_locationOfLastSort).Feet > 1500))
                {
                    _timeToCheckSorting = Time.ApplicationTime + Time.FromSeconds(15);
                    _locationOfLastSort = loc;

                    foreach (var row in _rows)
                    {
                        row.Item.DistanceDirectionTo = new DistanceBearing(loc, row.Item.ObjectLocation);
                    }

                    // At most four bubble passes are made. A larger distance can travel far toward
                    // the end in one pass, but a nearer row moves up only one place per pass. For
                    // distances 5, 3, 8, 1 nm the passes give 3,5,1,8, then 3,1,5,8, then 1,3,5,8,
                    // and the fourth pass sees no change. Any disorder left over is corrected at
                    // later checks.
                    bool didChange = true;
                    int limit = 0;
                    while (didChange && limit <= 3)
                    {
                        didChange = false;
                        limit += 1;
                        // prevRow stays on the larger row after a swap, so that row keeps being
                        // compared against the rows that follow it.
                        ResultRow prevRow = _rows[0];
                        for (int i = 1; i < _rows.Count; ++i)
                        {
                            var row = _rows[i];
                            if (row.Item.DistanceDirectionTo.Distance < prevRow.Item.DistanceDirectionTo.Distance)
                            {
                                didChange = true;
                                // Swapping Top along with the list positions moves the rows on
                                // screen without rebuilding the panel.
                                int topSaved = prevRow.Top;
                                prevRow.Top = row.Top;
                                row.Top = topSaved;
                                _rows[i] = prevRow;
                                _rows[i - 1] = row;
                            }
                            else
                            {
                                prevRow = row;
                            }
                        }
                    }
                }
            }

            // The panel is redrawn only when it reports that its presentation changed, which keeps
            // the 2 second timer cheap.
            MainScrollPanel.RequestRefresh();
            if (MainScrollPanel.PresentationNeedsRefreshed)
            {
                MainScrollPanel.Draw("RefreshUI");
            }
        }

        /// <summary>
        /// Header height. It sets the height of the search type box in the landscape layout and is
        /// added into RowCountToFormHeight.
        /// </summary>
        private const int _hdrHt = 58;

        /// <summary>
        /// Landscape layout, 394 px wide. The height is 434 px on screens shorter than 590 px,
        /// otherwise the screen height minus 158; an 800 px screen gives 642. The four command
        /// buttons, each 92 px wide, sit in a row under the scroll panel.
        /// </summary>
        private void _OnConstruct_Narrow()
        {
            int formWidth, formHeight;
            formHeight = Constants.Height < 590 ? 434 : Constants.Height - 158;
            formWidth = 394;
            _formHeight = formHeight;
            _formWidth = formWidth;

            int x, y, labelHt;
            ConfigureMoveableDialog(0, 0, formWidth, formHeight, null);

            // Row 1: Query dropdown, Text Search button, entry
            x = 5;
            y = 4;
            labelHt = _hdrHt;

            // Tapping the filter image opens the search type menu directly; tapping the text box
            // goes through BtnChangeResultsType2_Click.
            iImageButton fltCfg = AddControl(new iImageButton("Filter", "FiltersConfig" + _imgBtnSuffix, x, y));
            fltCfg.HasBorder = true;
            fltCfg.Click += BtnChangeResultsType_Click;
            x = fltCfg.Right + 2;


            int txtWidth = 226;
            // The box shows the label of the current results type, and IsTextLocked keeps it from
            // being edited by typing.
            TxtSearchType = AddControl(new iTextBox(s_ResultsTypes[(int)Find.Filter.ResultsType], new Rectangle(x, y, txtWidth, labelHt - 1), 2, iFonts.Tahoma16Bold));
            TxtSearchType.IsClickable = true;
            TxtSearchType.IsTextLocked = true;
            TxtSearchType.Click += BtnChangeResultsType2_Click;

            x = TxtSearchType.Right + 2;
            BtnEmergency = AddControl(new iImageButton("Emergency", "EmergencyBtn" + _imgBtnSuffix, x, y));
            BtnEmergency.HasBorder = true;
            BtnEmergency.Click += BtnEmergency_Click;

            y = TxtSearchType.Bottom + 4;
            int btnHt = iButton.StandardHeight + 12;
            // The scroll panel fills the space between the header and the button row, which is the
            // standard button height plus 12.
            MainScrollPanel = new ScrollablePanel(this, 2, y, Width - 4, Height - y - 8 - btnHt);
            MainScrollPanel.AllowInitialVelocityForMissingScrollbar = false;

            // Frame drawn one pixel outside the scroll panel on each side.
            var outsideFrame = AddControl(new iPanel(new Rectangle(1, y - 1, Width - 2, MainScrollPanel.Height + 2)));
            outsideFrame.BorderPen = iPens.Black_Width2;

            //------
            int cmdBtnWid = 92;
            int cmdBtnOfs = cmdBtnWid + 5;
            // Slightly tighter line spacing so the two-line button labels fit.
            float lht = 0.93f;
            var r = new Rectangle(5, MainScrollPanel.Bottom + 4, cmdBtnWid, btnHt);

            BtnSearch = AddControl(new iButton("Text\nSearch", r));
            BtnSearch.TextLineSpacing = lht;
            BtnSearch.Click += BtnSearch_Click;

            r.X += cmdBtnOfs;
            BtnFlightPlan = AddControl(new iButton("Flight\nPlan", r));
            BtnFlightPlan.TextLineSpacing = lht;
            BtnFlightPlan.Click += BtnFlightPlan_Click;
            r.X += cmdBtnOfs;
            BtnQuickView = AddControl(new iButton("Quick\nView", r));
            BtnQuickView.TextLineSpacing = lht;
            BtnQuickView.Click += BtnQuickView_Click;
            r.X += cmdBtnOfs;
            BtnCancel = AddControl(new iButton("Done", r));
            BtnCancel.Click += BtnCancel_Click;
            BtnCancel.Highlighted = true;
        }

        /// <summary>
        /// Switches to All Airports, turns on emergency mode here and on the glide range layer, and
        /// clears the query coordinate. Setting _lastSearchScopeFlags to -1 makes the scheduled
        /// bind search again, and the type box is tinted red.
        /// </summary>
        private void BtnEmergency_Click(iControl ctrl, Point mouseLoc)
        {
            Find.Filter.ResultsType = NavDB.Find.ResultsType.AllAirports;
            IsEmergencyMode = true;
            AirplaneLayer.GlideRange.IsEmergencyMode = true;
            // With no valid query coordinate, _FindSearchResults searches around the aircraft's
            // current position.
            QueryCoordinate = Coordinate.Null;
            _lastSearchScopeFlags = -1;
            TxtSearchType.BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Red_Dark : iBrushes.Red_Paler;
            _UpdateSearchResults();

            // in emergency mode, automatically turn on glide range ring on map, but only IF the airplane is properly configured;
            if (!CurrentState.Settings.ShowGlideRingOnMap && !AirplaneLayer.GlideRange.AreGlideSettingsINVALID(AircraftProfile.Current))
            {
                _needToTurnOffGlideRange = true;
                CurrentState.Settings.ShowGlideRingOnMap = true;
            }
        }

        /// <summary>
        /// Tap handler for the search type text box. It opens the destination group menu in
        /// destination mode and the normal search type menu otherwise.
        /// </summary>
        private void BtnChangeResultsType2_Click(iControl ctrl, Point mouseLoc)
        {
            if (IsDestinationSearch)
            {
                SelectDestinationsSearchType(mouseLoc);
                return;
            }
            BtnChangeResultsType_Click(ctrl, mouseLoc);
        }

        private static bool IsDestinationSearch
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Offers every results type. UserSelectSearchType drops Airways when IncludeAirways is
        /// false.
        /// </summary>
        private void BtnChangeResultsType_Click(iControl ctrl, Point mouseLoc)
        {
            UserSelectSearchType(this, mouseLoc, IncludeAirways, SelectResultsType,
                    Find.ResultsType.AllAirports,
                    Find.ResultsType.FilteredAirports,
                    Find.ResultsType.NavaidsVORs,
                    Find.ResultsType.Intersections,
                    Find.ResultsType.CustomWaypoints,
                    Find.ResultsType.Airways,
                    Find.ResultsType.AllTypes);
        }

        /// <summary>
        /// Builds a popup menu with one radio item per type, checking the type that is active now.
        /// The Filtered Airports item also gets an Edit button, which is highlighted when that type
        /// is active and opens the filter form through Instance. Static, so other forms can reuse
        /// it with their own callback.
        /// </summary>
        public static void UserSelectSearchType(IForm parentForm, Point mouseLoc, bool includeAirways, Action<Coordinate, Point, Find.ResultsType> callback, params Find.ResultsType[] types)
        {
            var menu = new PopupMenu("Select Search Type", Coordinate.Null, mouseLoc, parentForm);

            foreach (Find.ResultsType rt in types)
            {
                if (rt == Find.ResultsType.Airways && !includeAirways)
                {
                    continue;
                }

                // The menu item tag is the ResultsType value itself, which the callback receives
                // as its third argument.
                menu.AddItem(s_ResultsTypes[(int)rt], menu.RadioImage(Find.Filter.ResultsType == rt), rt, callback);

                if (rt == Find.ResultsType.FilteredAirports)
                {
                    var btnEdit = new iButton("Edit", new Rectangle(0, 0, 100, menu.RowHeight - 6));
                    btnEdit.Click += _editFilterOptions_Click;
                    if (Find.Filter.ResultsType == rt)
                    {
                        btnEdit.Highlighted = true;
                    }
                    menu.AddControlToLastItem(btnEdit);
                }
            }

            menu.Show();
        }

        /// <summary>
        /// TryGetValue leaves the out value false when the group has never been set, so unknown
        /// groups read as unchecked.
        /// </summary>
        private static bool GetGroupIsSelected(string groupName)
        {
            bool isSelected;
            SelectedDestinationGroups.TryGetValue(groupName, out isSelected);
            return isSelected;
        }
        private static void SetGroupIsSelected(string groupName, bool isSelected)
        {
            SelectedDestinationGroups[groupName] = isSelected;
        }

        private static List<lorriRo.Data.CustomLocation.Group> AllGroups => lorriRo.Data.CustomLocation.Controller.Instance.AllGroups;

        /// <summary>
        /// Binds the results synchronously first so destination counts are current, then shows one
        /// check item per custom location group, plus Select All and Clear All. Each action reopens
        /// the menu on the next tick so the checks show the new state. With no groups, a message
        /// box is shown instead.
        /// </summary>
        private void SelectDestinationsSearchType(Point ignore)
        {
            _UpdateSearchResultsNow();   // Update to get count of Destinations;

            OnFirstUseSelectAllGroups();

            var menu = new PopupMenu("Select Destination Types", Coordinate.Null, new Point(Right, Top), this);

            foreach (var grp in AllGroups)
            {
                string name = grp.Name;
                string displayName = grp.GetDisplayName();

                bool isChecked = GetGroupIsSelected(name);

                // The group name is passed as the item tag and read back in _ToggleGroupChecked.
                menu.AddItem(displayName, menu.CheckImage(isChecked), name, _ToggleGroupChecked);
            }
            if (menu.MenuItemsCount > 0)
            {
                menu.AddItem("Select All", null, delegate (Coordinate c, Point p, object tag) { SelectAllGroups(refreshGroupsMenu: true); });
                menu.AddItem("Clear All", null, delegate (Coordinate c, Point p, object tag) { ClearAllGroups(refreshGroupsMenu: true); });
                menu.Show();
                return;
            }
            iMessageBox.ShowModal(this, "There are no Destinations to show.", "Define Destinations First", iMessageBox.Buttons.OK);
        }

        private void OnFirstUseSelectAllGroups()
        {
            if (IsFirstUseOfDestinations)
            {
                IsFirstUseOfDestinations = false;
                SelectAllGroups();
            }
        }

        private void SelectAllGroups(bool refreshGroupsMenu = false)
        {
            AllGroupsSelectedState(isSelected: true, refreshGroupsMenu: refreshGroupsMenu);
        }
        private void ClearAllGroups(bool refreshGroupsMenu = false)
        {
            AllGroupsSelectedState(isSelected: false, refreshGroupsMenu: refreshGroupsMenu);
        }
        /// <summary>
        /// Writes the same state for every group. When refreshGroupsMenu is set, the group menu
        /// reopens at the last click point.
        /// </summary>
        private void AllGroupsSelectedState(bool isSelected, bool refreshGroupsMenu)
        {
            foreach (var grp in AllGroups)
            {
                SetGroupIsSelected(grp.Name, isSelected: isSelected);
            }
            if (refreshGroupsMenu)
            {
                Platform.Instance.ExecuteOnNextTick(() => SelectDestinationsSearchType(PopupMenu.LastClickPoint));
            }
        }


        /// <summary>
        /// Flips the checked state of the group named by the tag and reopens the menu so the check
        /// marks update.
        /// </summary>
        private void _ToggleGroupChecked(Coordinate coord, Point mouseLoc, object tag)
        {
            string groupName = (string)tag;
            bool isChecked = GetGroupIsSelected(groupName);
            SetGroupIsSelected(groupName, !isChecked);
            Platform.Instance.ExecuteOnNextTick(() => SelectDestinationsSearchType(PopupMenu.LastClickPoint));
        }

        /// <summary>
        /// Static because the Edit button is created inside the static UserSelectSearchType. It
        /// reaches the open dialog through Instance and does nothing when none is open.
        /// </summary>
        private static void _editFilterOptions_Click(iControl ctrl, Point mouseLoc)
        {
            if (Instance != null)
            {
                Instance._ConfigureFilter();
            }
        }

        /// <summary>
        /// Closes the popup menu before opening the filter form, so the modal filter form does not
        /// show with the menu still open.
        /// </summary>
        private void _ConfigureFilter()
        {
            PopupMenu.ActiveInstance._form.Close();
            _SelectResultsType(Find.ResultsType.FilteredAirports, true);
        }

        private static void _AddResultsOption(PopupMenu menu, Find.ResultsType rt, Action<Coordinate, Point, Find.ResultsType> callback)
        {
            string label = s_ResultsTypes[(int)rt];
            menu.AddItem(label, menu.RadioImage(Find.Filter.ResultsType == rt), rt, callback);
        }

        /// <summary>
        /// Adapter from the popup menu callback signature; menu choices never force the filter
        /// form.
        /// </summary>
        private void SelectResultsType(Coordinate coord, Point mouseLoc, Find.ResultsType selectedType)
        {
            _SelectResultsType(selectedType, false);
        }
        /// <summary>
        /// Stores the chosen type in the shared NavDB filter. It shows the filter form when asked
        /// to, or when Filtered Airports is chosen with none of the four criteria enabled, then
        /// reruns the search through Instance.
        /// </summary>
        private void _SelectResultsType(Find.ResultsType selectedType, bool showFilterForm)
        {
            Find.Filter.ResultsType = selectedType;
            if (IsDestinationSearch)
            {
                SelectDestinationsSearchType(Point.Empty);
                return;
            }
            if (selectedType == Find.ResultsType.FilteredAirports)
            {
                if (!Find.Filter.FilterAirportsByRunwayLengthType && !Find.Filter.FilterAirportsByFuel &&
                    !Find.Filter.FilterAirportsByLightedRunway && !Find.Filter.FilterAirportsByHasPlates)
                {
                    showFilterForm = true;
                }
            }
            if (showFilterForm)
            {
                // The form is shown with ShowDialog before the results update, so the update sees
                // the filter settings as the form left them.
                FilterForm fltr = new FilterForm(Location);
                fltr.ShowDialog();
            }
            if (Instance != null)
            {
                Instance._UpdateSearchResults();
            }
        }

        /// <summary>
        /// Portrait layout, 480 px wide. The height comes from RowCountToFormHeight, and the
        /// command buttons are stacked in a 76 px column on the right, built upward from the
        /// bottom: Done, Quick View, Flight Plan, then Text Search.
        /// </summary>
        private void _OnConstruct_Short()
        {
            int rowCount = GetRowCount();

            int width, height;
            width = 480;
            height = RowCountToFormHeight(rowCount);
            _formHeight = height;
            _formWidth = width;



            int x, y;
            ConfigureMoveableDialog(0, 0, width, height, null);

            // Buttons, Right side: 
            int statusWidth = 76;
            int commandBtnWidth = statusWidth;
            // Buttons are shorter (60 px) when the form holds fewer than 4 rows, so all four fit
            // in the column.
            int buttonCommandHt = rowCount < 4 ? 60 : 70;

            int rightMarg, lowerMarg;
            rightMarg = 5;
            lowerMarg = 5;

            // Row 1: Query dropdown, Text Search button, entry
            x = 5;
            y = 4;

            iImageButton fltCfg = AddControl(new iImageButton("Filter", "FiltersConfig" + _imgBtnSuffix, x, y));
            fltCfg.Click += BtnChangeResultsType_Click;
            fltCfg.HasBorder = true;

            x = fltCfg.Right + 4;


            // The text box fills the width left between the filter button and the emergency
            // button, which sits above the button column.
            int txtWidth = Width - x - statusWidth - 9;
            TxtSearchType = AddControl(new iTextBox(s_ResultsTypes[(int)Find.Filter.ResultsType], new Rectangle(x, y, txtWidth, 57), 2, iFonts.Tahoma16Bold));
            TxtSearchType.IsClickable = true;
            TxtSearchType.IsTextLocked = true;
            TxtSearchType.Click += BtnChangeResultsType2_Click;

            x = TxtSearchType.Right + 4;
            BtnEmergency = AddControl(new iImageButton("Emergency", "EmergencyBtn" + _imgBtnSuffix, x, y));
            BtnEmergency.Click += BtnEmergency_Click;
            BtnEmergency.HasBorder = true;


            // Full width control..

            y = TxtSearchType.Bottom + 4;
            // The scroll panel stops short of the right-hand button column: its 76 px width plus 9
            // px and 5 px of margins.
            int scrollAreaWidth = Width - (commandBtnWidth + 9 + 5);
            MainScrollPanel = new ScrollablePanel(this, 3, y, scrollAreaWidth, Height - y - 4);
            MainScrollPanel.AllowInitialVelocityForMissingScrollbar = false;

            var outsideFrame = AddControl(new iPanel(new Rectangle(1, y - 1, scrollAreaWidth + 2, MainScrollPanel.Height + 2)));
            outsideFrame.BorderPen = iPens.Black_Width2;

            // Buttons, Right side: 
            float lht = 0.93f;
            var r = new Rectangle(Width - statusWidth - 5, Height - buttonCommandHt - lowerMarg, statusWidth, buttonCommandHt);

            BtnCancel = AddControl(new iButton("Done", r));
            BtnCancel.Click += BtnCancel_Click;
            BtnCancel.Highlighted = true;

            // Each button is placed one button height plus 5 px above the previous one.
            r.Y -= r.Height + rightMarg;
            BtnQuickView = AddControl(new iButton("Quick\nView", r));
            BtnQuickView.TextLineSpacing = lht;
            BtnQuickView.Click += BtnQuickView_Click;

            r.Y -= r.Height + rightMarg;
            BtnFlightPlan = AddControl(new iButton("Flight\nPlan", r));
            BtnFlightPlan.TextLineSpacing = lht;
            BtnFlightPlan.Click += BtnFlightPlan_Click;

            r.Y -= r.Height + rightMarg;
            BtnSearch = AddControl(new iButton("Text\nSearch", r));
            BtnSearch.TextLineSpacing = lht;
            BtnSearch.Click += BtnSearch_Click;

        }

        /// <summary>
        /// Form height for a given number of visible rows. When rowCount is zero, GetRowCount
        /// decides. Each row adds RowHeight, plus the header and a bottom margin of 40 px for fewer
        /// than 4 rows or 20 px otherwise. For example, 3 rows without the extra space give 3×80 +
        /// 58 + 40 = 338 px.
        /// </summary>
        public static int RowCountToFormHeight(int rowCount = 0, bool addExtra = false)
        {
            if (rowCount == 0)
            {
                rowCount = GetRowCount();
            }

            float extraSpace = 0.35f;   // set to 0.0f to turn off;
            // The optional extra adds about a third of a row, which hints that the list scrolls.
            int addHt = addExtra ? (int)(extraSpace * ResultRow.RowHeight) : 0;
            return rowCount * ResultRow.RowHeight + addHt + _hdrHt + (rowCount < 4 ? 40 : 20);
        }

        /// <summary>
        /// Five rows on the full layout. The compact layout uses 3 rows on screens up to 700 px
        /// tall and 4 rows on taller screens.
        /// </summary>
        private static int GetRowCount()
        {
            if (!Constants.IsCompactLayout)
            {
                return 5;
            }

            return Constants.Height <= 700 ? 3 : 4;
        }

        /// <summary>
        /// Closes with Retry, which the FormClosed callback receives. The selection is cleared, and
        /// the close is deferred until after this click handler has returned.
        /// </summary>
        private void BtnSearch_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Retry;
            ResultRow.SelectedRow = null;
            Platform.Instance.ExecuteOnNextTick(Close);
        }

        /// <summary>
        /// Reads the selected object's location before ResultRow.SelectedRow is cleared, because
        /// SelectedObject reads through that row. It then closes and opens the destinations form
        /// 200 ms later at that point.
        /// </summary>
        private void Destinations_Click(iControl ctrl, Point mouseLoc)
        {
            Coordinate searchLocation = Coordinate.Null;
            if (SelectedObject != null)
            {
                searchLocation = SelectedObject.ObjectLocation;
            }
            iDialogResult = iDialogResult.Cancel;
            ResultRow.SelectedRow = null;
            Platform.Instance.ExecuteOnNextTick(Close);

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), () => DestinationsForm.OpenOrCreateForm(searchLocation));

        }



        /// <summary>
        /// Closes with Cancel, resets the highlight render gate 200 ms later and restores the
        /// tracking scale that _OnShowing saved, if the map was tracking the aircraft then.
        /// </summary>
        private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            ResultRow.SelectedRow = null;
            Platform.Instance.ExecuteOnNextTick(Close);

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), () => UI.Instance.EarliestRenderCountToHighlightSearchResult = 0);

            if (_trackingAirplaneMapScale.HasValue)
            {
                AviationMap.Instance.SetScale(_trackingAirplaneMapScale.Value);
                AviationMap.Instance.TrackingAirplane = true;
            }
        }

        /// <summary>
        /// Delays the bind by 120 ms so the caller's redraw and any menu closing happen first.
        /// </summary>
        private void _UpdateSearchResults()
        {
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), _UpdateSearchResultsNow);
        }

        /// <summary>
        /// Scrolls back to the top before rebinding, so the first row of the new list is visible.
        /// </summary>
        private void _UpdateSearchResultsNow()
        {
            MainScrollPanel.ScrollY = 0;
            _BindFormData();
        }

        /// <summary>
        /// Captures the selected object before the selection is cleared, then shows its context
        /// options 120 ms after the dialog starts closing.
        /// </summary>
        private void BtnQuickView_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            NavDB.GeoSearchable so = SelectedObject;
            if (so != null)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), () => UI.Instance.ShowContextOptions(so.ObjectLocation, so, false, false));
            }
            ResultRow.SelectedRow = null;
            Platform.Instance.ExecuteOnNextTick(Close);
        }

        /// <summary>
        /// Opens the flight planning menu for the selected object. The static SelectedAirport set
        /// by the last row selection is passed with it and holds an empty header for non-airport
        /// rows.
        /// </summary>
        private void BtnFlightPlan_Click(iControl ctrl, Point mouseLoc)
        {
            NavDB.GeoSearchable so = SelectedObject;
            if (so != null)
            {
                var loc = so.ObjectLocation;
                var ap = SelectedAirport;
                FlightPlan.ShowFlightPlanningOptions(mouseLoc, so, false, loc, ap, null, false, false);
            }
        }

        private void _OnSelectRow()
        {
            if (SelectedObject == null)
            {
                return;
            }
            iDialogResult = iDialogResult.OK;
            Platform.Instance.ExecuteOnNextTick(Close);
        }

        /// <summary>
        /// Sets the navaid layer's fix-search flag for the Intersections type, hides instruments on
        /// compact layouts and hides the instrument controls on the map. It then defers a bind and
        /// draw.
        /// </summary>
        protected override void _OnShown()
        {
            base._OnShown();
            NavaidLayer.IsCurrentlySearchingForFixes = Find.Filter.ResultsType == Find.ResultsType.Intersections;

            // On the very first show in the process, the bind is also scheduled here, before the
            // instruments are hidden.
            if (!s_HasBeenShown)
            {
                s_HasBeenShown = true;
                BindFormDataAndDrawDeferred();
            }

            if (Constants.IsCompactLayout)
            {
                InstrumentControl.HideAllInstruments = true;
            }
            CurrentState.App.SetComponentVisibility();
            // Map controls are walked under the map's own lock, so this loop does not race other
            // code that walks the list under that lock.
            lock (AviationMap.Instance.MapControlsLock)
            {
                foreach (var mapCtrl in AviationMap.Instance.MapControls)
                {
                    if (mapCtrl is InstrumentControl)
                    {
                        mapCtrl.Visible = false;
                    }
                }
            }
            if (s_HasBeenShown)
            {
                BindFormDataAndDrawDeferred();
            }
        }

        /// <summary>
        /// Runs the bind, the blit and the scroll panel draw together on the next tick, after the
        /// show finishes.
        /// </summary>
        private void BindFormDataAndDrawDeferred()
        {
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                _BindFormData();
                _BlitView();
                MainScrollPanel.Draw("SearchResultsView.Initialize()");
            });
        }

        /// <summary>
        /// Clears emergency mode, falls back to All Airports when no airport filter criterion is
        /// enabled, and saves the map scale if the map is tracking the aircraft. It then closes any
        /// other visible instance, claims Instance, clears any stale row selection and closes
        /// competing forms.
        /// </summary>
        protected override bool _OnShowing()
        {
            IsEmergencyMode = false;
            if (_needToTurnOffGlideRange)
            {
                CurrentState.Settings.ShowGlideRingOnMap = true;
            }

            if (!Find.Filter.FilterAirportsByRunwayLengthType && !Find.Filter.FilterAirportsByFuel &&
                !Find.Filter.FilterAirportsByHasPlates && !Find.Filter.FilterAirportsByLightedRunway)
            {
                Find.Filter.ResultsType = NavDB.Find.ResultsType.AllAirports;
            }
            // Saved scale is restored by BtnCancel_Click or CloseInstance, which also turn
            // airplane tracking back on.
            if (AviationMap.Instance.TrackingAirplane)
            {
                _trackingAirplaneMapScale = AviationMap.Instance.Scale;
            }
            Log.Info("SearchResultsView.OnShowing...");
            // Only a different instance that is still visible is closed, so a reused form does not
            // close itself.
            if (Instance != null && !ReferenceEquals(Instance, this) && Instance.Visible)
            {
                Instance.Close();
            }
            Instance = this;

            UI.Instance.HideContextOptions();
            CurrentState.AppForm.CenterAndMaximizeChildForm(this);
            _needsToBindFormData = true;
            _bindFormDataNow = false;
            ResultRow.SelectedRow = null; // if we're re-using the form, make sure the row is not already selected;
            base._OnShowing();
            iForm.CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);
            return true;
        }

        /// <summary>
        /// Removes the fix highlight, the highlight render gate and the glide range emergency
        /// display before the base close runs.
        /// </summary>
        protected override void _OnClosing()
        {
            NavaidLayer.HighlightedFix = null;
            UI.Instance.EarliestRenderCountToHighlightSearchResult = 0;
            AirplaneLayer.GlideRange.IsEmergencyMode = false;
            base._OnClosing();
        }

        /// <summary>
        /// Releases Instance only if it still points at this form, so a newer dialog opened
        /// meanwhile keeps its claim. It also clears shared map state, the temporary route and the
        /// METAR caches, trims the airport cache and calls FormClosed on the next tick.
        /// </summary>
        protected override void _OnClosed()
        {
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
            UI.Instance.EarliestRenderCountToHighlightSearchResult = 0;
            CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null, "Search-Closed");
            base._OnClosed();
            // The AirportInfo cache is trimmed here, once per close, rather than during searches.
            AirportInfo.ClearCacheIfTooLarge();
            RouteLayer.TempRoute = null;
            InstrumentControl.HideAllInstruments = false;
            s_MetarQuery = null;
            s_ParsedMetars.Clear();
            if (FormClosed != null)
            {
                Platform.Instance.ExecuteOnNextTick(() => FormClosed(this, iDialogResult));
            }
            NavaidLayer.IsCurrentlySearchingForFixes = false;
            CurrentState.App.SetComponentVisibility();
            AviationMap.Instance.SetMapChanged("SearchResultsViewClosed");
        }

        /// <summary>
        /// Each mouse-up on a child control requests a scroll panel refresh so pressed and selected
        /// states are redrawn.
        /// </summary>
        protected override void OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {
            MainScrollPanel.RequestRefresh();
            base.OnControlMouseUp(control, mouseX, mouseY);
        }


        /// <summary>
        /// Find new nearby locations to snap to, based on the queried location or where the airplane is currently located.
        /// </summary>
        private void _FindSearchResults()
        {
            // Searches around the query coordinate, or around the aircraft when no valid query
            // coordinate is set.
            Coordinate loc = QueryCoordinate.IsValid ? QueryCoordinate : CurrentState.PersistentState.CurrentLocation;
            SearchResults = Find.FilteredSearchByLocation(loc);

            // FullResults collection allows user to toggle groups without rerunning the search
            FullResults = null;
            // In destination mode the full list is kept, so changing group checks only filters it
            // again.
            if (IsDestinationSearch)
            {
                FullResults = SearchResults;
                RemoveUnwantedDestinations();
            }
            // A fresh result list restarts the sort timer and baseline, so RefreshScrollPanel
            // leaves the new order alone for 15 seconds.
            _timeToCheckSorting = Time.ApplicationTime + Time.FromSeconds(15);
            _locationOfLastSort = CurrentState.PersistentState.CurrentLocation;


            // The METAR search within 70 nm runs only when the location changed or no list exists.
            // A new list invalidates the parsed reports, and the time taken is logged.
            if (s_MetarQueryLocation != loc || s_MetarQuery == null)
            {
                s_MetarQueryLocation = loc;
                var startTime = Environment.TickCount;
                s_MetarQuery = new List<Weather.Metar.Stub>(CurrentState.WeatherController.MetarsGeoSearch(loc, Distance.FromNauticalMiles(70)));
                s_ParsedMetars.Clear();
                int diff = Environment.TickCount - startTime;
                Log.Info("SearchResultsView.MetarQuery.Completed(): {0} msec, {1}", diff, s_MetarQuery.Count);
            }
        }

        /// <summary>
        /// Rebuilds SearchResults from FullResults, keeping only SearchResult items whose custom
        /// location group is checked. Items of any other type are dropped.
        /// </summary>
        private void RemoveUnwantedDestinations()
        {
            if (FullResults != null)
            {
                var allResults = new GeoSearchable.ResultsList();
                foreach (GeoSearchable item in FullResults)
                {
                    if (item is SearchResult destination &&
                        GetGroupIsSelected(destination.CustomLocation.GroupName))
                    {
                        allResults.Add(destination);
                    }
                }
                SearchResults = allResults;
            }
        }

        /// <summary>
        /// Bind the previously queried location values to the UI controls.
        /// </summary>
        private void _BindFormData()
        {
            // Searches again only when needed, then rebuilds the scroll panel: each included item
            // with a valid row gets a ResultRow stacked 2 px apart, up to the row cap. The first
            // row is selected, or a "(no matches found)" label is shown. Time spent searching and
            // building is logged.
            var startTime = Environment.TickCount;
            int ft1 = startTime;
            int ct = 0;
            try
            {
                SuspendLayout();
                TxtSearchType.Text = s_ResultsTypes[(int)Find.Filter.ResultsType];

                if (FullResults != null)
                {
                    OnFirstUseSelectAllGroups();
                    RemoveUnwantedDestinations();
                }
                else
                {
                    int nowSearchScopeFlags = NavDB.Find.Filter.SearchScopeFlags();
                    if (nowSearchScopeFlags != _lastSearchScopeFlags || SearchResults == null)
                    {
                        _lastSearchScopeFlags = nowSearchScopeFlags;
                        _FindSearchResults();
                        ft1 = Environment.TickCount - startTime;
                    }
                }

                MainScrollPanel.ClearControls();

                ResultRow rowSelected = null;
                ResultRow resultRow = null;
                // The first two results types, all airports and filtered airports, are capped at
                // 20 rows and every other type at 40, because each airport row costs an
                // AirportInfo build and a METAR lookup.
                _maxRows = Find.Filter.ResultsType <= Find.ResultsType.FilteredAirports ? 20 : 40;
                bool hasMoreResults = false;
                _rows.Clear();
                foreach (NavDB.GeoSearchable sr in SearchResults)
                {
                    // Excluded items and invalid rows do not advance ct, so the cap counts rows
                    // that are shown, not raw results.
                    if (!IsItemIncluded(sr))
                    {
                        continue;
                    }
                    if (ct >= _maxRows)
                    {
                        hasMoreResults = true;
                        break;
                    }
                    resultRow = ResultRow.Create(sr, ct);
                    if (!resultRow.IsValid)
                    {
                        continue;
                    }
                    resultRow.Context = this;
                    // Row positions follow ct, which gives 2, 84, 166 … for 80 px rows.
                    resultRow.Top = 2 + ct * (resultRow.Height + 2);
                    resultRow._InitInfo(); // expensive; needed to assess weather and other AD data;

                    ct++;

                    MainScrollPanel.AddDrawnControl(resultRow);
                    _rows.Add(resultRow);
                    if (rowSelected == null)
                    {
                        rowSelected = resultRow;
                    }
                }
                if (hasMoreResults)
                {
                    // resultRow is the last row built, which exists because the cap was reached.
                    // With a cap of 20 and 80 px rows, the button top is 7 + 20 × 82 = 1647.
                    int top = 7 + _maxRows * (resultRow.Height + 2);
                    _btnShowMore = new iButton("Show More Results", new Rectangle(10, top, MainScrollPanel.Width - 20, iButton.StandardHeight + 20));
                    _btnShowMore.Click += btnShowMore_Click;
                    MainScrollPanel.AddDrawnControl(_btnShowMore);
                }
                if (rowSelected != null)
                {
                    // If the first result is already visible beside the form, the next map focus
                    // is skipped, so selecting it does not move the map. If it is hidden, the map
                    // is moved to show it.
                    if (!_isCoordUnderForm(rowSelected.Item.ObjectLocation))
                    {
                        _skipNextFocus = true;
                    }
                    // Setting IsSelected runs _OnSelected, which updates SelectedAirport, the
                    // temporary route and the map position.
                    rowSelected.IsSelected = true;
                }
                else
                {
                    _skipNextFocus = true;
                    ResultRow.SelectedRow = null;
                    var lbl = new iLabel("(no matches found)", new Rectangle(20, 30, MainScrollPanel.Width - 9 - 40, 40), 0, iFonts.Tahoma13);
                    lbl.IsTextCentered = true;
                    MainScrollPanel.AddDrawnControl(lbl);
                }
            }
            finally
            {
                // The finally block logs and resumes layout even if the bind throws, so the form
                // is never left with layout suspended.
                int timeTotal = Environment.TickCount - startTime;
                Log.Info("SearchResultsView.BindData() completed: {0}/{1} msec, {2} rows", ft1, timeTotal - ft1, ct);
                ResumeLayout();
            }
            CurrentState.AviationMap.SetMapChanged("OSRV.BindData");
            // During a pending coordinate query, the blit waits for the rest of the 500 ms. For
            // example, if the query is due at 10,500 ms and it is now 10,380 ms, the blit runs 120
            // ms later.
            if (Time.ApplicationTime > _earliestTimeToShowResults)
            {
                _BlitView();
            }
            else
            {
                int msecs = (int)(_earliestTimeToShowResults.Milliseconds - Time.ApplicationTime.Milliseconds);
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(msecs), _BlitView);
            }
        }

        /// <summary>
        /// Row cap used by the last bind, which btnShowMore_Click continues from.
        /// </summary>
        private int _maxRows;
        private iButton _btnShowMore;

        /// <summary>
        /// Removes the Show More button and appends rows after the first _maxRows results,
        /// numbering them from _maxRows. It stops when the row count reaches 60, so a cap of 20
        /// allows up to 40 more rows.
        /// </summary>
        private void btnShowMore_Click(iControl ctrl, Point mouseLoc)
        {
            MainScrollPanel.DrawnControls.Remove(_btnShowMore);
            ResultRow resultRow = null;
            int count = 0;
            int ct = _maxRows;
            foreach (var result in SearchResults)
            {
                count++;
                if (count <= _maxRows)
                {
                    continue;
                }
                if (!IsItemIncluded(result))
                {
                    continue;
                }
                resultRow = ResultRow.Create(result, ct);
                if (!resultRow.IsValid)
                {
                    continue;
                }
                resultRow.Context = this;
                resultRow.Top = 2 + ct * (resultRow.Height + 2);
                resultRow._InitInfo(); // expensive; needed to assess weather and other AD data;

                ct++;

                MainScrollPanel.AddDrawnControl(resultRow);

                if (ct >= 60)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Zeroing the time marks any pending coordinate query as shown, which lets
        /// QueryNewCoordinate accept new taps. The scroll panel and the whole dialog are then
        /// redrawn.
        /// </summary>
        private void _BlitView()
        {
            _earliestTimeToShowResults = Time.Zero;
            MainScrollPanel.Invalidate();
            DrawnPanel.Draw("BindFormData");
        }

        /// <summary>
        /// Items other than airports, and airport codes not found in the database, are always
        /// included. Under Filtered Airports each enabled criterion must pass: lighting, runway
        /// length and surface, fuel, and approach plates. Under any other type, only water-only
        /// airports are dropped when the aircraft profile does not allow water runways.
        /// </summary>
        public static bool IsItemIncluded(GeoSearchable item)
        {
            if (item.ObjectType == "Apt")
            {
                Airport.Header apt = Find.AirportByCode(item.ObjectCode);
                if (apt.IsValid)
                {
                    var acp = AircraftProfile.Current;
                    AirportInfo newAI = default(AirportInfo);
                    // Builds the cached AirportInfo on the first lookup; later calls copy it from
                    // the cache.
                    AirportInfo.GetOrCreate(ref apt, ref newAI);
                    if (Find.Filter.ResultsType == Find.ResultsType.FilteredAirports)
                    {
                        if (Find.Filter.FilterAirportsByLightedRunway && !apt.IsLighted)
                        {
                            return false;
                        }
                        if (Find.Filter.FilterAirportsByRunwayLengthType)
                        {
                            // The stored length has 50 ft resolution, rounded down. For example, a
                            // 2,430 ft runway is stored as 48 and compares as 2,400 ft, so a
                            // profile needing 2,500 ft excludes it.
                            if (acp.MinRunwayLength > newAI.MaxRunwayLengthFt)
                            {
                                return false;
                            }
                            if (!ProfileMatchesRunwaySurface(newAI, acp))
                            {
                                return false;
                            }
                        }
                        if (Find.Filter.FilterAirportsByFuel)
                        {
                            if (!_MatchFuelType(newAI, acp))
                            {
                                return false;
                            }
                        }
                        if (Find.Filter.FilterAirportsByHasPlates)
                        {
                            if (!newAI.HasApproachPlates)
                            {
                                return false;
                            }
                        }

                    }
                    else if (!acp.AllowRunways_Water)
                    {
                        if (newAI.HasWaterSurface && !newAI.HasHardSurface && !newAI.HasSoftSurface && !newAI.HasFrozenSurface)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A 100LL profile needs the 100LL flag, which SetFuelTypes also sets for grade 100 and
        /// grade 115. A Jet A profile needs a jet fuel, and any other fuel type accepts either. All
        /// flags stay false when the airport's fuel types are unknown.
        /// </summary>
        protected static bool _MatchFuelType(AirportInfo ai, AircraftProfile acp)
        {
            if (acp.FuelType == AircraftProfile.FuelTypeOption.Default_100LL)
            {
                return ai.HasFuel100LL;
            }
            return acp.FuelType == AircraftProfile.FuelTypeOption.JetA ? ai.HasFuelJet : ai.HasFuel;
        }

        /// <summary>
        /// True when any surface class that the profile allows is present on any runway. It is not
        /// tied to the longest runway.
        /// </summary>
        private static bool ProfileMatchesRunwaySurface(AirportInfo ai, AircraftProfile acp)
        {
            if (acp.AllowRunways_Hard && ai.HasHardSurface)
            {
                return true;
            }
            if (acp.AllowRunways_Soft && ai.HasSoftSurface)
            {
                return true;
            }
            if (acp.AllowRunways_Frozen && ai.HasFrozenSurface)
            {
                return true;
            }
            if (acp.AllowRunways_Water && ai.HasWaterSurface)
            {
                return true;
            }
            return false;
        }

        public GeoSearchable.ResultsList SearchResults { get; set; }
        /// <summary>
        /// With exactly one result, that result counts as selected even without a selected row.
        /// Otherwise the selected row's item is returned, or null when nothing is selected or the
        /// list is empty.
        /// </summary>
        public GeoSearchable SelectedObject
        {
            get
            {
                if (SearchResults == null || SearchResults.Count == 0)
                {
                    return null;
                }
                if (SearchResults.Count == 1)
                {
                    return SearchResults[0];
                }
                ResultRow row = ResultRow.SelectedRow;
                if (row == null)
                {
                    return null;
                }
                return row.Item;
            }
        }

        protected bool _autoSelectFirstRow;
        /// <summary>
        /// When set and the target is more than 3 nm away, ShowPointsOnMap frames the query point
        /// or the target itself rather than the aircraft and the target together.
        /// </summary>
        protected bool _centerOnFocalPoint;
        /// <summary>
        /// Passed to the static ShowPointsOnMap; when false, the map pans but keeps its scale.
        /// </summary>
        protected bool _allowZoom;
        /// <summary>
        /// One-shot flag that lets the next ShowPointsOnMap move the map even when both points are
        /// already visible.
        /// </summary>
        protected bool _forceZoom;
        /// <summary>
        /// Static minimum scale for row-driven framing, saved before this dialog moves the map and
        /// updated when the user reframes a row.
        /// </summary>
        protected static int _mapScaleBeforeCentering;
        protected bool _skipNextFocus = false; // new search was initialized since last fix selection, row won't need to focus after an update;
        /// <summary>
        /// The first focus only pans the target to the focal point at the current scale, so the map
        /// scale is left as it was.
        /// </summary>
        private bool _isFirstFocus = true;

        /// <summary>
        /// Scale to restore when closing with Done or CloseInstance. It is null when the map was
        /// not tracking the aircraft at show time.
        /// </summary>
        private int? _trackingAirplaneMapScale;

        /// <summary>
        /// Chooses what to frame together with target c2 and whether to move the map at all. The
        /// first call only pans to c2. Later calls frame the aircraft and c2, or the query point
        /// and c2, or c2 with a small shifted point, and they return without moving when neither
        /// point is hidden and no zoom is forced.
        /// </summary>
        internal void ShowPointsOnMap(Coordinate c2, int minScale)
        {
            var c1 = CurrentState.PersistentState.CurrentLocation;
            Distance d = Utilities.Geo.FindDistance(c1, c2, false);
            bool isUfC1 = _isCoordUnderForm(c1);
            bool isUfC2 = _isCoordUnderForm(c2);
            if (_isFirstFocus)
            {
                _isFirstFocus = false;

                Point focalPoint = _CalcFocalPoint(c2, c2, out Rectangle scrnArea);
                _SetMapPosition(focalPoint, c2, 1, AviationMap.Instance.Scale);

                return;
            }
            // Parsed as (centring wanted and over 3 nm) or (both points hidden and the scale above
            // twice minScale), because && binds tighter than ||.
            if (_centerOnFocalPoint && d.InNauticalMiles > 3 || !isUfC1 && !isUfC2 && AviationMap.Instance.Scale > 2 * minScale)
            {
                if (QueryCoordinate.IsValid)
                {
                    c1 = QueryCoordinate;
                    isUfC1 = _isCoordUnderForm(c1);
                }
                else
                {
                    // With no query point, c1 becomes c2 shifted 8192 base units: in latitude in
                    // portrait mode, in longitude otherwise. This gives the framing a small span
                    // around the target.
                    c1 = c2;
                    isUfC1 = isUfC2;
                    if (Constants.IsPortraitMode) // if we are in portrait mode -- leave room at bottom of form;
                    {
                        c1.Latitude.BaseUnits += 8192;
                    }
                    else
                    {
                        c1.Longitude.BaseUnits += 8192;
                    }
                }
            }
            else
            {
                _allowZoom = true;
            }

            minScale = Math.Min(AviationMap.Instance.Scale, minScale);
            // When both points are visible and no zoom is forced, the map stays put and the
            // one-shot skip flag is reset for the next move.
            if (!_forceZoom && !isUfC1 && !isUfC2)
            {
                _skipNextFocus = false;
                return;
            }
            _forceZoom = false; // get one 'forced zoom', turn it off for all subsequent moves;
            ShowPointsOnMap(c1, c2, minScale);
        }

        /// <summary>
        /// Honours the one-shot _skipNextFocus set by _BindFormData, so a rebind does not move the
        /// map. Otherwise the move runs on the next tick.
        /// </summary>
        internal void ShowPointsOnMap(Coordinate c1, Coordinate c2, int minScale)
        {
            if (_skipNextFocus)
            {
                _skipNextFocus = false;
                return; // new query results, and this item is still closest; skip update to prevent map jumping around as user scrolls;
            }
            Platform.Instance.ExecuteOnNextTick(() => _ShowPointsOnMap(c1, c2, minScale));
        }

        /// <summary>
        /// True when a coordinate's screen position is within 80 px of the left or bottom edge or
        /// within 40 px of the top or right edge. It is also true inside the dialog's width and
        /// height measured from the screen origin, plus 7 px. For example, a form 394 px wide and
        /// 642 px tall hides the point (300, 200).
        /// </summary>
        private bool _isCoordUnderForm(Coordinate c)
        {
            AviationMap.Instance.Projection.CoordToScreenXY(c, out int x, out int y);
            if (x < 80 || y < 40 || x > Constants.Width - 40 || y > Constants.Height - 80)
            {
                return true;
            }
            if (x < _formWidth + 7 && y < _formHeight + 7)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the highlight gate to the next render, so the highlight is drawn only after the map
        /// has rendered at its new position.
        /// </summary>
        private void _ShowPointsOnMap(Coordinate c1, Coordinate c2, int minScale)
        {
            Point focalPoint = _CalcFocalPoint(c1, c2, out Rectangle scrnArea);
            UI.Instance.EarliestRenderCountToHighlightSearchResult = AviationMap.Instance._map.RenderCount + 1;
            ShowPointsOnMap(c1, c2, scrnArea, focalPoint, minScale, _allowZoom);
        }

        /// <summary>
        /// Finds the free screen area beside the dialog: to the right in landscape, below in
        /// portrait, or beyond the EFIS viewport when it is active. The focal point is the screen
        /// centre pushed by half the dialog size. For a 394 px wide landscape form on a 1280×800
        /// screen, this gives the point (837, 400) and the area (444, 50, 786, 700).
        /// </summary>
        private Point _CalcFocalPoint(Coordinate c1, Coordinate c2, out Rectangle scrnArea)
        {
            int x = Constants.IsPortraitMode ? 0 : Width;
            int y = Constants.IsPortraitMode ? Height : 0;
            if (EFIS.Instance.IsActive)
            {
                if (Constants.IsPortraitMode)
                {
                    y = EFIS.Instance.ViewportBounds.Bottom;
                }
                else
                {
                    x = EFIS.Instance.ViewportBounds.Right;
                }
            }
            int veeX = x >> 1;
            int veeY = y >> 1;
            int vX = Constants.Width - x - 100;
            int vY = Constants.Height - y - 100;

            x += 50; y += 50;

            if (Constants.IsPortraitMode)
            {
                veeY -= 50;
            }
            else if (c1.Longitude.BaseUnits == c2.Longitude.BaseUnits) // straight up -- center horizontal;
            {
                // When both points share a longitude, the framing is a pure north–south line, and
                // the focal point moves 20 px left.
                veeX -= 20; // nudge waypoint a bit to the left if route is due N or S;
            }

            scrnArea = new Rectangle(x, y, vX, vY);
            Angle ofs = Angle.Zero;
            // The rotation angle is zero, so pt equals (veeX, veeY).
            Point pt = MathUtil.Rotate(veeX, veeY, ofs);
            return new Point((Constants.Width >> 1) + pt.X, (Constants.Height >> 1) + pt.Y);
        }

        /// <summary>
        /// Frames c1 and c2 inside scrnArea, then hands the centre, the scale ratio and the new
        /// scale to _SetMapPosition. The ratio of the points' span to the area's diagonal, times
        /// 2.5, scales the current scale. For example, a ratio of 0.2 gives a factor of 0.5, so
        /// 1000 becomes 500. The result is then bounded below by minScale and above by the largest
        /// table scale.
        /// </summary>
        public static void ShowPointsOnMap(Coordinate c1, Coordinate c2, Rectangle scrnArea, Point focalPoint, int minScale, bool allowZoom, bool centerC1 = true)
        {
            Coordinate ctr = centerC1 ? c1 : Coordinate.FromBaseUnits((c1.Latitude.BaseUnits + c2.Latitude.BaseUnits) >> 1, (c1.Longitude.BaseUnits + c2.Longitude.BaseUnits) >> 1);
            Coordinate diff = Coordinate.FromBaseUnits(Math.Abs(c2.Latitude.BaseUnits - c1.Latitude.BaseUnits), Math.Abs(c2.Longitude.BaseUnits - c1.Longitude.BaseUnits));
            // Doubled span, in coordinate base units, between the two points.
            double diag = 2 * Math.Sqrt(diff.Latitude.BaseUnits * (double)diff.Latitude.BaseUnits + diff.Longitude.BaseUnits * (double)diff.Longitude.BaseUnits);

            AviationMap inst = AviationMap.Instance;
            int dist = (int)c1.FindDistance(c2).InNauticalMiles;
            int zoomLevel;
            // Distance bands choose a zoom level that caps minScale: under 100 nm gives 17,
            // 100–249 nm gives 18, 250–700 nm gives 19, and over 700 nm gives 20.
            if (dist < 250)
            {
                zoomLevel = dist < 100 ? 17 : 18;
            }
            else
            {
                zoomLevel = dist > 700 ? 20 : 19;
            }
            minScale = Math.Min(minScale, AviationMap.ScalesPerZoomLevel[zoomLevel]);

            Coordinate topLeft = inst.Projection.ScreenXYToCoord(scrnArea.X, scrnArea.Y);
            Coordinate botRt = inst.Projection.ScreenXYToCoord(scrnArea.Right, scrnArea.Bottom);
            Coordinate screenArea = Coordinate.FromBaseUnits(botRt.Latitude.BaseUnits - topLeft.Latitude.BaseUnits, botRt.Longitude.BaseUnits - topLeft.Longitude.BaseUnits);
            double diag2 = Math.Sqrt(screenArea.Latitude.BaseUnits * (double)screenArea.Latitude.BaseUnits + screenArea.Longitude.BaseUnits * (double)screenArea.Longitude.BaseUnits);

            double ratioOutput = diag / diag2;
            // Floor that keeps coincident or nearly coincident points from producing a scale
            // factor near zero.
            if (ratioOutput < 0.01d)
            {
                ratioOutput = 0.01d;
            }
            double scale = 2.5 * ratioOutput;
            int newScale = (int)(inst.Scale * scale);
            int preferredScale = 0;
            if (newScale < minScale)
            {
                scale *= minScale / (double)newScale;
                preferredScale = minScale;
            }
            else
            {
                int maxAllowedScale = AviationMap.ScalesPerZoomLevel[AviationMap.ScalesPerZoomLevel.Length - 1];
                if (newScale > maxAllowedScale)
                {
                    scale *= maxAllowedScale / (double)newScale;
                    preferredScale = maxAllowedScale;
                }
            }

            // Without zoom, the scale factor is forced to 1 so _SetMapPosition only pans.
            if (!allowZoom)
            {
                preferredScale = 0;
                scale = 1d;
            }
            else if (diag > 42000d && (int)AviationMap.Instance.MapModeType >= (int)AviationMap.ModeType.Raster) // always display least possible area for far away points;
            {
                // For widely separated points on raster maps, factors between 0.42 and 1.3 are
                // treated as no change, which avoids small rescales.
                if (scale < 1.3 && scale > 0.42)
                {
                    scale = 1d;
                }
            }
            if (preferredScale != 0)
            {
                newScale = preferredScale;
            }
            else
            {
                newScale = (int)(inst.Scale * scale);

                if (scale != 1d)
                {
                    // if next scale will be significantly different, check anyway, in case shift didn't have any significant effect
                    // (this can occur for subtly-changing zoom levels, like 550 to 590 that fall in the same bucket of 550)
                    int shiftCtr = 0;
                    // Steps through the application's scale table up to 12 times, from the current
                    // scale, and takes the first step whose ratio to the target lies between 0.6
                    // and 1.69. If none does, the computed newScale is kept.
                    double scale2 = scale;
                    bool zoomingOut = scale < 1d;
                    int zoomShift = -1;
                    if (!zoomingOut)
                    {
                        zoomShift = 1;
                    }
                    int earlierScale = inst.Scale;
                    do
                    {
                        double factorOut = zoomingOut ? scale2 : 1d / scale2;
                        int shiftScale = CurrentState.App.GetNextScale(zoomingOut, zoomShift, earlierScale, factorOut);
                        earlierScale = shiftScale;
                        scale2 = (double)newScale / shiftScale;
                        if (scale2 > 0.6 && scale2 < 1.69)
                        {
                            newScale = shiftScale;
                            break;
                        }
                        shiftCtr++;
                    } while (shiftCtr < 12);
                }
            }
            _SetMapPosition(focalPoint, ctr, scale, newScale);
        }

        /// <summary>
        /// Keeps the focal point's offset from the map centre, scaled by scaleRatio, so that ctr
        /// lands at the focal point after the rescale. The new centre is ctr plus (current centre
        /// minus the coordinate under the focal point) × scaleRatio. Airplane tracking is turned
        /// off so the map stays where it is put.
        /// </summary>
        private static void _SetMapPosition(Point focalPoint, Coordinate ctr, double scaleRatio, int newScale)
        {
            AviationMap inst = AviationMap.Instance;
            Coordinate orig = inst.CenterLocation;
            Coordinate cenoff = inst.Projection.ScreenXYToCoord(focalPoint.X, focalPoint.Y);
            Coordinate ofs = Coordinate.FromBaseUnits(orig.Latitude.BaseUnits - cenoff.Latitude.BaseUnits, orig.Longitude.BaseUnits - cenoff.Longitude.BaseUnits);
            long latBU = (long)(scaleRatio * ofs.Latitude.BaseUnits);
            ofs.Latitude = Coordinate1.FromBaseUnits(latBU);
            long longBU = (long)(scaleRatio * ofs.Longitude.BaseUnits);
            ofs.Longitude = Coordinate1.FromBaseUnits(longBU);
            Coordinate final = ctr + ofs;

            inst.SetScale(newScale);
            inst.TrackingAirplane = false;
            inst.CenterLocation = final;
        }

        private void _ToggleFilter(Coordinate coord, Point mouseLoc, int index)
        {
            bool isSet = Find.Filter.GetFlag(index);
            Find.Filter.SetFlag(index, !isSet);
            _UpdateSearchResults();
        }

        /// <summary>
        /// Set by each row selection; it is an empty header for rows that are not airports. The
        /// highlight drawing and the Flight Plan button read it.
        /// </summary>
        public static Airport.Header SelectedAirport;

        private static iPen _pen = ObjectHightLighter.Pen;
        private static iPen _penOutline = ObjectHightLighter.PenOutline;
        /// <summary>
        /// Single highlighter shared by every draw of this dialog.
        /// </summary>
        private static ObjectHightLighter HL = new ObjectHightLighter(true);

        /// <summary>
        /// Map draw hook. It does nothing without an open dialog or while a pinch gesture is in
        /// progress, so the highlight is not drawn mid-gesture. The pixel size is measured at the
        /// selected row's location, or at the query point when no row is selected.
        /// </summary>
        private static void ImageManager_FinalDraw(ImageLayerManager ilm)
        {
            if (Instance == null)
            {
                return;
            }
            AviationMap map = AviationMap.Instance;
            if (map.IsPinchInProgress)
            {
                return;
            }
            Coordinate loc = ResultRow.SelectedRow != null ? ResultRow.SelectedRow.Item.ObjectLocation : Instance.QueryCoordinate;
            ObjectHightLighter.CurrentPixelSize = map.ApproxDistancePerPixelX(loc);
            Instance._HighlightSelection(ilm);
        }

        /// <summary>
        /// Draws a circle at the query point and a leader from the dialog to the selection: a
        /// circle for non-airports, or the airport highlight with optional fuel pricing. While the
        /// render gate is set, nothing is drawn until the map has rendered past it at base zoom,
        /// and then the gate is cleared.
        /// </summary>
        private bool _HighlightSelection(ImageLayerManager ilm)
        {
            if (UI.Instance.AreContextOptionsShowing || Instance == null || Instance.SelectedObject == null || MainScrollPanel == null)
            {
                return false;
            }
            if (UI.Instance.EarliestRenderCountToHighlightSearchResult > 0)
            {
                if (ilm.BaseZoom != 1d || AviationMap.Instance._map.RenderCount < UI.Instance.EarliestRenderCountToHighlightSearchResult)
                {
                    return false;
                }
                UI.Instance.EarliestRenderCountToHighlightSearchResult = 0;
            }
            if (Instance.QueryCoordinate.IsValid && AviationMap.Instance._map.RenderCount >= UI.Instance.EarliestRenderCountToHighlightSearchResult)
            {
                HL.DrawCircle(ilm, Instance.QueryCoordinate, 40, 10);
            }
            if (ResultRow.SelectedRow == null)
            {
                return false;
            }
            if (AviationMap.Instance.IsMouseDownOverRoute)
            {
                return false;
            }
            HL.IsQuickDraw = CurrentState.AviationMap.QuickDrawMode;
            int halfWidth = Width >> 1;
            int halfHeight = Height >> 1;
            // The leader starts at the dialog's centre. In landscape it starts instead at the
            // dialog's right edge, level with the selected row, clamped to the dialog height.
            int lineX = Location.X + halfWidth;
            int lineY = Location.Y + halfHeight;
            if (Constants.IsLandscapeMode)
            {
                lineX = Right - 10;
                lineY = Location.Y + ResultRow.SelectedRow.CenterYLocation - MainScrollPanel.ScrollY;
                lineY = MathUtil.Clamp(lineY, 0, Height);
            }
            WaypointList route = RouteLayer.TempRoute;
            if (route != null && route.Count > 1)
            {
                // Moves the first waypoint of the temporary route to the aircraft's current
                // position on every draw, so the route line follows the aircraft.
                route[0].Location = CurrentState.PersistentState.CurrentLocation;
            }
            HL.LineStart = SKExtensions._SkiaExtensions.ToSK(new Point(lineX, lineY));
            HL.HalfFormWidth = 0;
            if (SelectedAirport.IsNull)
            {
                if (AviationMap.Instance._map.RenderCount >= UI.Instance.EarliestRenderCountToHighlightSearchResult)
                {
                    HL.DrawCircle(ilm, Instance.SelectedObject.ObjectLocation, 40, 7);
                }
                return true;
            }
            // The fuel match is recomputed only when the highlighted airport changes, and only
            // while the fuel price layer exists and is enabled.
            if (SelectedAirport != _lastAirport)
            {
                _lastAirport = SelectedAirport;
                if (FBO.FuelPriceLayer.Instance != null && FBO.FuelPriceLayer.Instance.Enabled)
                {
                    _doesAirportHaveFuel = _MatchFuelType(ResultRow.SelectedRow._airportDetail, AircraftProfile.Current);
                }
                else
                {
                    _doesAirportHaveFuel = false;
                }
            }
            bool showFuel = _doesAirportHaveFuel && FBO.FuelPriceLayer.Instance.Enabled && FBO.FuelPriceLayer.ShowFuelPrices;
            return HL.HighlightAirport(ilm, _lastAirport, showFuel);
        }

        /// <summary>
        /// Compact per-airport summary: flags packed into a ushort, runway end points reduced to
        /// sbyte pixel offsets, and frequencies stored as indexes into a shared string table.
        /// Instances are cached by airport code in s_AirportCache, which is cleared once it grows
        /// past 400 entries.
        /// </summary>
        public struct AirportInfo
        {
            private static Dictionary<StaticString, AirportInfo> s_AirportCache = new Dictionary<StaticString, AirportInfo>();
            public StaticString AirportCode;
            public StaticString AirportName;
            private static List<string> s_Frequencies = new List<string>();

            /// <summary>
            /// Runway end points beyond the first three, stored outside the struct by airport code
            /// so the struct stays small.
            /// </summary>
            private static Dictionary<StaticString, RunwayEP[,]> s_ExtraRunways = new Dictionary<StaticString, RunwayEP[,]>();

            public Airport.OwnershipType Ownership;
            public Airport.Type AirportType;

            /// <summary>
            /// Elevation is stored plus 10,000 ft so negative elevations fit in a ushort; for
            /// example, −200 ft is stored as 9,800. Pattern altitude is stored as given.
            /// </summary>
            ushort _elevationFt10K, _patternAltFt10K;

            public bool HasMoreRunways;
            public RunwayEP Runway1;
            public RunwayEP Runway1E;
            public RunwayEP Runway2;
            public RunwayEP Runway2E;
            public RunwayEP Runway3;
            public RunwayEP Runway3E;
            public uint LongestRunwayBaseID;
            public uint LongestRunwayRecipID;
            /// <summary>
            /// Longest runway length in 50 ft units, from 0 to 255. Lengths from 8,000 to 8,069 ft
            /// are held at 160, so values above 160 mean at least 8,070 ft.
            /// </summary>
            public byte MaxRunwayLength50;

            public Coordinate ClosestWeatherLocation;

            private const int MaxRunwaysShown = 3;

            /// <summary>
            /// Seeds index 0 of the frequency table with an empty string, so frequency indexes
            /// default to it.
            /// </summary>
            static AirportInfo()
            {
                s_Frequencies = new List<string>();
                s_Frequencies.Add("");
            }

            /// <summary>
            /// Bit set for the twelve boolean properties, bits 0 to 11.
            /// </summary>
            ushort _flags;

            public Airport.Details.CommFreqType ComType1;
            public ushort _freq1;
            public Airport.Details.CommFreqType ComType2;
            public ushort _freq2;

            /// <summary>
            /// Clears the airport cache and the frequency table together once more than 400
            /// airports are cached; it is called when the dialog closes.
            /// </summary>
            public static void ClearCacheIfTooLarge()
            {
                if (s_AirportCache.Count > 400)
                {
                    s_AirportCache.Clear();
                    s_Frequencies.Clear();
                }
            }

            /// <summary>
            /// Fills airportInfo only when the airport is valid and airportInfo is still empty. On
            /// a cache miss TryGetValue leaves the default value, which is then replaced by a newly
            /// built entry that is also cached.
            /// </summary>
            public static void GetOrCreate(ref Airport.Header airport, ref AirportInfo airportInfo)
            {
                if (airport.IsValid && airportInfo.AirportCode.IsNull && !s_AirportCache.TryGetValue(airport.AirportCode, out airportInfo))
                {
                    airportInfo = new AirportInfo(ref airport);
                    s_AirportCache.Add(airport.AirportCode, airportInfo);
                }
            }

            public bool IsValid => AirportCode.IsValid;

            public bool IsNull => AirportCode.IsNull;

            public bool IsHeliport => AirportType == Airport.Type.HELIPORT;

            public Altitude Elevation => Altitude.FromFeet(_elevationFt10K - 10000);

            public Altitude PatternAltitude => Altitude.FromFeet(_patternAltFt10K);

            /// <summary>
            /// 160 units is 8,000 ft, and the constructor holds lengths from 8,000 to 8,069 ft at
            /// 160, so this is true only for 8,070 ft and longer.
            /// </summary>
            public bool HasRunwayLongerThan8069 => MaxRunwayLength50 > 160;

            public int MaxRunwayLengthFt => MaxRunwayLength50 * 50;

            public bool IsPublic { get => _GetFlag(0); set => _SetFlag(0, value); }
            public bool HasATC { get => _GetFlag(1); set => _SetFlag(1, value); }
            public bool HasBeacon { get => _GetFlag(2); set => _SetFlag(2, value); }
            public bool HasFuel { get => _GetFlag(3); set => _SetFlag(3, value); }
            public bool HasLightedRunway { get => _GetFlag(4); set => _SetFlag(4, value); }
            public bool HasApproachPlates { get => _GetFlag(5); set => _SetFlag(5, value); }
            public bool HasHardSurface { get => _GetFlag(6); set => _SetFlag(6, value); }
            public bool HasSoftSurface { get => _GetFlag(7); set => _SetFlag(7, value); }
            public bool HasFrozenSurface { get => _GetFlag(8); set => _SetFlag(8, value); }
            public bool HasWaterSurface { get => _GetFlag(9); set => _SetFlag(9, value); }
            public bool HasFuel100LL { get => _GetFlag(10); set => _SetFlag(10, value); }
            public bool HasFuelJet { get => _GetFlag(11); set => _SetFlag(11, value); }

            /// <summary>
            /// Reads one bit of _flags; the bit number is the property's index, from 0 to 11.
            /// </summary>
            private bool _GetFlag(int bit)
            {
                int b = 1 << bit;
                return 0 != (_flags & b);
            }
            /// <summary>
            /// Sets the bit with OR, or clears it by subtracting it only when it is present, which
            /// has the same effect as masking it out.
            /// </summary>
            private void _SetFlag(int bit, bool setIt)
            {
                int b = 1 << bit;
                if (setIt)
                {
                    _flags = (ushort)(_flags | b);
                    return;
                }
                if (0 != (_flags & b))
                {
                    _flags = (ushort)(_flags - b);
                }
            }

            /// <summary>
            /// Looked up by index in the shared table, so equal frequency strings are stored once
            /// for all airports.
            /// </summary>
            public string Freq1 => s_Frequencies[_freq1];

            public string Freq2 => s_Frequencies[_freq2];

            /// <summary>
            /// Builds the summary from the header's details. MoreInfo is read and then set to null
            /// on the caller's header, passed by ref, so the caller no longer holds the details.
            /// Runway geometry, flags and the first two comm frequencies are then filled in.
            /// </summary>
            private AirportInfo(ref Airport.Header airport)
            {
                AirportCode = airport.AirportCode;
                AirportName = airport.AirportName;
                var details = airport.MoreInfo;
                airport.MoreInfo = null;

                _flags = 0;

                AirportType = details.AirportType;
                Ownership = details.Ownership;
                MaxRunwayLength50 = 50;
                _elevationFt10K = (ushort)(details.Elevation + 10000); // -1k .. 127.5k;
                if (details.PatternAltitude > 0)
                {
                    _patternAltFt10K = (ushort)details.PatternAltitude;
                }
                else
                {
                    // With no pattern altitude given, 1,000 ft above the field elevation is used.
                    _patternAltFt10K = (ushort)(details.Elevation + 1000);
                }

                details.CompleteRunwaysIfNecessary(true);
                RunwayEP[,] extraRunways;
                int maxRunwayLengthFt;
                // ProcessRunways returns the shared static s_EP array. Its six entries are copied
                // into fields at once because the next airport overwrites it.
                RunwayEP[,] ret = ProcessRunways(airport, details.Runways, out maxRunwayLengthFt, out extraRunways, out LongestRunwayBaseID, out LongestRunwayRecipID);

                Runway1 = ret[0, 0];
                Runway1E = ret[0, 1];
                Runway2 = ret[1, 0];
                Runway2E = ret[1, 1];
                Runway3 = ret[2, 0];
                Runway3E = ret[2, 1];

                // Clamping examples: 7,000 ft gives 140. 8,060 ft gives 161, which is held at 160
                // because it is under 8,070. 15,000 ft gives 300, which is capped at 255.
                int max = maxRunwayLengthFt / 50;
                if (max > 0xA0) // greater than 8000 
                {
                    if (maxRunwayLengthFt < 8070)
                    {
                        max = 0xA0;
                    }
                    else if (max > 0xFF)
                    {
                        max = 0xFF; // 0xFF == 12.7k ft+;
                    }
                }
                MaxRunwayLength50 = (byte)max;
                HasMoreRunways = extraRunways != null;
                if (HasMoreRunways)
                {
                    // Extra runways are stored once per airport code, and later builds keep the
                    // first array.
                    if (!s_ExtraRunways.ContainsKey(airport.AirportCode))
                    {
                        s_ExtraRunways.Add(airport.AirportCode, extraRunways);
                    }
                }

                ComType1 = Airport.Details.CommFreqType._None;
                _freq1 = 0;
                ComType2 = Airport.Details.CommFreqType._None;
                _freq2 = 0;

                ClosestWeatherLocation = details.ClosestWeatherLocation;

                _Initialize(airport, details);

            }

            /// <summary>
            /// Copies the boolean facts from the header and details, fills the fuel and surface
            /// flags, and keeps the type and first frequency of the first two comm entries.
            /// </summary>
            private void _Initialize(Airport.Header airport, Airport.Details details)
            {
                IsPublic = details.IsPublic;

                HasATC = details.HasATC == Bool3.Yes;
                HasBeacon = details.HasRotatingBeacon == Bool3.Yes;

                HasLightedRunway = airport.IsLighted;

                HasApproachPlates = details.HasApproachPlates;

                // Seeded from the header; SetRunwaySurfaceTypes can add hard surface from any
                // runway but never clears it.
                HasHardSurface = airport.HasHardSurface;

                SetFuelTypes(details);

                SetRunwaySurfaceTypes(details);

                int ct = 0;
                foreach (var comm in details.GetCommFrequencies())
                {
                    if (ct == 0)
                    {
                        ComType1 = comm.Type;
                        _freq1 = _GetFirstFreq(comm.Frequency);
                    }
                    else if (ct == 1)
                    {
                        ComType2 = comm.Type;
                        _freq2 = _GetFirstFreq(comm.Frequency);
                        break;
                    }
                    ct++;
                }
            }


            /// <summary>
            /// Interns the first frequency of a list into s_Frequencies and returns its index. The
            /// table is scanned from the end, and a new string is appended when it is not found;
            /// for example, the first "122.8" becomes a new index and later airports reuse that
            /// index.
            /// </summary>
            private ushort _GetFirstFreq(string allFreqs)
            {
                string f = _ParseFirstFreq(allFreqs);
                for (int i = s_Frequencies.Count - 1; i >= 0; --i)
                {
                    if (f == s_Frequencies[i])
                    {
                        return (ushort)i;
                    }
                }
                ushort ret = (ushort)s_Frequencies.Count;
                s_Frequencies.Add(f);
                return ret;
            }

            /// <summary>
            /// Cuts a frequency list down to its first entry: at the first comma, or else at " |",
            /// and earlier at a '(' or a space found beyond index 2. Strings over 10 characters are
            /// cut to at most 10. For example, "122.8 (CTAF), 123.0" has its comma at 12, its '('
            /// at 6 and a space at 5, which gives "122.8". A short string with no separators is
            /// returned whole.
            /// </summary>
            private string _ParseFirstFreq(string allFreqs)
            {
                int cutTo = allFreqs.IndexOf(',');
                if (cutTo < 0)
                {
                    cutTo = allFreqs.IndexOf(" |");
                }
                int cutTo2 = allFreqs.IndexOf('(');
                if (cutTo2 > 2 && cutTo2 < cutTo)
                {
                    cutTo = cutTo2;
                }
                int cutTo3 = allFreqs.IndexOf(' ');
                if (cutTo3 > 2 && cutTo3 < cutTo)
                {
                    cutTo = cutTo3;
                }
                if (allFreqs.Length > 10)
                {
                    if (cutTo > 10 || cutTo <= 2)
                    {
                        cutTo = 10;
                    }
                }
                if (cutTo > 2)
                {
                    return allFreqs.Substring(0, cutTo);
                }
                return allFreqs;
            }

            /// <summary>
            /// Yields the three primary slots even when they are empty (IsNull), then any extra
            /// runways from s_ExtraRunways.
            /// </summary>
            public IEnumerable<SearchResultsView.RunwayEP> GetRunways()
            {
                yield return Runway1;
                yield return Runway2;
                yield return Runway3;
                if (HasMoreRunways)
                {
                    var list = s_ExtraRunways[AirportCode];
                    for (int i = 0; i < list.GetLength(0); ++i)
                    {
                        yield return list[i, 0];
                    }
                }
            }

            /// <summary>
            /// Same order as GetRunways, but yields the extended end points that the outline pen
            /// uses for long runways.
            /// </summary>
            public IEnumerable<SearchResultsView.RunwayEP> GetExtendedRunways()
            {
                yield return Runway1E;
                yield return Runway2E;
                yield return Runway3E;
                if (HasMoreRunways)
                {
                    var list = s_ExtraRunways[AirportCode];
                    for (int i = 0; i < list.GetLength(0); ++i)
                    {
                        yield return list[i, 1];
                    }
                }
            }

            /// <summary>
            /// Shared output buffer for ProcessRunways; its contents are valid only until the next
            /// airport is processed.
            /// </summary>
            private static RunwayEP[,] s_EP = new RunwayEP[3, 2];

            private static List<EndPoints> s_EP_Unscaled = new List<EndPoints>(20);
            /// <summary>
            /// 1 &lt;&lt; 8 &lt;&lt; 3 is 2048: the smallest radius used for scaling, so short
            /// runways are not enlarged to fill the icon.
            /// </summary>
            private static int MaxRunwayLength_8 = (1 << 8 << 3);


            /// <summary>
            /// Measures each runway end's offset from the airport reference point, records the
            /// longest runway's two end IDs, then scales all ends so the farthest lies about 15 px
            /// from the icon centre, or 23 px when the longest runway is over 8,069 ft. The first
            /// three runways go into s_EP and the rest into extraRunways.
            /// </summary>
            private static RunwayEP[,] ProcessRunways(Airport.Header airport, List<AirportRunway> runways, out int maxRunwayLengthFt, out RunwayEP[,] extraRunways, out uint id1, out uint id2)
            {
                s_EP_Unscaled.Clear();
                int maxRad2 = 0;
                maxRunwayLengthFt = 0;

                Coordinate baseOfs, reciprocalOfs;
                AirportRunway longest = null;
                id1 = id2 = 0;

                // Only runways beyond the third need the extra array; three or fewer runways leave
                // it null, which is what HasMoreRunways tests.
                int remaining = runways.Count - 3;
                if (remaining > 0)
                {
                    extraRunways = new RunwayEP[remaining, 2];
                }
                else
                {
                    extraRunways = null;
                }

                foreach (var rwy in runways)
                {
                    int lenFt = rwy.Length.Feet;
                    if (lenFt > maxRunwayLengthFt)
                    {
                        maxRunwayLengthFt = lenFt;
                        longest = rwy;
                    }

                    if (rwy.BaseEnd.Location.IsValid)
                    {
                        baseOfs = rwy.BaseEnd.Location - airport.Location;
                        reciprocalOfs = rwy.ReciprocalEnd.Location - airport.Location;
                    }
                    else // calculate best guess for end points, from bearing and length;
                    {
                        baseOfs = Utilities.Geo.FindCoordinateAtDistanceAndBearing(airport.Location, rwy.Length, rwy.BaseDirection.TrueAngle) - airport.Location;
                        reciprocalOfs = Utilities.Geo.FindCoordinateAtDistanceAndBearing(airport.Location, rwy.Length, rwy.ReciprocalDirection.TrueAngle) - airport.Location;
                    }
                    double cosLat = airport.Location.Latitude.CosOf();
                    // Longitude offsets are shrunk by the cosine of the latitude, so east–west and
                    // north–south offsets use comparable units on the drawing.
                    baseOfs.Longitude.BaseUnits = (int)(cosLat * baseOfs.Longitude.BaseUnits);
                    reciprocalOfs.Longitude.BaseUnits = (int)(cosLat * reciprocalOfs.Longitude.BaseUnits);

                    var p1 = _FindRadiusSquaredBUx8(baseOfs, ref maxRad2);
                    var p2 = _FindRadiusSquaredBUx8(reciprocalOfs, ref maxRad2);

                    var ep = new EndPoints(p1, p2);
                    s_EP_Unscaled.Add(ep);
                }

                if (longest != null)
                {
                    uint bearing = _EncodeRunwayID(longest.BaseDirection.ID);
                    id1 = bearing;
                    uint reciprocal = _EncodeRunwayID(longest.ReciprocalDirection.ID);
                    id2 = reciprocal;
                }
                double factor = maxRunwayLengthFt > 8069 ? 23d : 15d;  // larger bounding box for longer runways;

                double sqrtMaxRad2 = Math.Sqrt(maxRad2);
                if (sqrtMaxRad2 < MaxRunwayLength_8)
                {
                    sqrtMaxRad2 = MaxRunwayLength_8;
                }
                // Example: if the farthest end is 4,096 units out, it is scaled to 15 px. If it is
                // only 1,000 units out, the 2,048 floor applies and it lands at about 7 px.
                double scalar = factor / sqrtMaxRad2;
                // maxRad2 is reused here as the loop count, at least 3, so the three primary slots
                // are always written; missing runways become default, empty entries.
                maxRad2 = Math.Max(s_EP_Unscaled.Count, 3);
                for (int i = 0; i < maxRad2; ++i)
                {
                    RunwayEP ep1, ep2;

                    if (i >= s_EP_Unscaled.Count)
                    {
                        ep1 = default(RunwayEP);
                        ep2 = default(RunwayEP);
                    }
                    else
                    {
                        var ep = s_EP_Unscaled[i];
                        _ScaleAndTranslate(ep.P1.X, ep.P1.Y, scalar, out Point s1, out Point s1x);
                        _ScaleAndTranslate(ep.P2.X, ep.P2.Y, scalar, out Point s2, out Point s2x);
                        ep1 = new RunwayEP(s1, s2);
                        ep2 = new RunwayEP(s1x, s2x);
                    }

                    if (i < 3)
                    {
                        s_EP[i, 0] = ep1;
                        s_EP[i, 1] = ep2;
                    }
                    else
                    {
                        int j = i - 3;
                        extraRunways[j, 0] = ep1;
                        extraRunways[j, 1] = ep2;
                    }
                }
                return s_EP;
            }

            /// <summary>
            /// Keeps the first two characters of the runway ID, so "09L" becomes "09", and packs
            /// them with ConvertString4ToUint32. _InitInfo reverses this with
            /// ConvertUint32ToString.
            /// </summary>
            private static uint _EncodeRunwayID(string idStr)
            {
                if (idStr != null && idStr.Length > 2)
                {
                    idStr = idStr.Substring(0, 2);
                }
                return StaticString.ConvertString4ToUint32(idStr);
            }

            private static void _ScaleAndTranslate(int pX, int pY, double scalar, out Point result, out Point resultExtended)
            {
                // get a reduced version of the end points, for quick-draw mode;
                pX = (int)Math.Round(pX * scalar);
                // Y is negated in the result because screen Y grows downward while latitude
                // offsets grow upward.
                pY = (int)Math.Round(pY * scalar);

                result = new Point(pX, -pY);
                resultExtended = result;

                int ax = Math.Abs(pX);
                int ay = Math.Abs(pY);
                // Each end is pushed one pixel outward along each axis that carries at least half
                // the other's magnitude, and the extended point one or two pixels more. For
                // example, (10, 2) gives (11, −2) with extended (13, −2), since only X qualifies
                // and it dominates.
                if (ax > (ay >> 1)) // not too perpendicular;
                {
                    int sign = Math.Sign(pX);
                    result.X += sign;
                    if (ax > ay)
                    {
                        resultExtended.X = result.X + 2 * sign;
                    }
                    else
                    {
                        resultExtended.X = result.X + sign;
                    }
                }
                if (ay > (ax >> 1)) // not too parallel;
                {
                    int sign = -Math.Sign(pY);
                    result.Y += sign;
                    if (ay > ax)
                    {
                        resultExtended.Y = result.Y + 2 * sign;
                    }
                    else
                    {
                        resultExtended.Y = result.Y + sign;
                    }
                }
            }


            /// <summary>
            /// Calculate radius squared in base units of 8, for end point calculation.  Updates maxRad2 when result is larger.
            /// </summary>
            /// <param name="ofs"></param>
            /// <param name="maxRad2"></param>
            /// <returns></returns>
            private static Point _FindRadiusSquaredBUx8(Coordinate ofs, ref int maxRad2)
            {
                // Shifting by 3 divides the base-unit offsets by 8, rounding toward negative
                // infinity.
                Point result = new Point(ofs.Longitude.BaseUnits >> 3, ofs.Latitude.BaseUnits >> 3); // enough detail to draw rough runway on minimap for searched airport;

                int rad2 = result.X * result.X + result.Y * result.Y;
                if (rad2 > maxRad2)
                {
                    maxRad2 = rad2;
                }

                return result;
            }

            /// <summary>
            /// Fuel flags are set only when the details say the fuel types are known; otherwise all
            /// three stay false and the airport fails any fuel filter.
            /// </summary>
            private void SetFuelTypes(Airport.Details details)
            {
                if (details.FuelInfo != Airport.Fuel_Info.HasFuel_TypeKnown)
                {
                    return;
                }
                HasFuel100LL = details.HasFuelGrade100 || details.HasFuelGrade100LL || details.HasFuelGrade115;
                HasFuelJet = details.HasJetA || details.HasJetA1 || details.HasJetA1Plus || details.HasJetB || details.HasJetBPlus;
                HasFuel = HasFuel100LL || HasFuelJet;
            }

            private void SetRunwaySurfaceTypes(Airport.Details details)
            {
                foreach (var rwy in details.Runways)
                {
                    SetRunwaySurfaceType(rwy.SurfaceType1, isPrimary: true);
                    SetRunwaySurfaceType(rwy.SurfaceType2, isPrimary: false);
                }
            }

            /// <summary>
            /// Maps a surface type to its class flag. An unrecognised class counts as hard only for
            /// a runway's primary surface, not its secondary one.
            /// </summary>
            private void SetRunwaySurfaceType(Airport.Surface_Type st, bool isPrimary)
            {

                Airport.Surface_Class sc = AirportRunway.GetRunwaySurfaceClass(st);
                switch (sc)
                {
                    case Airport.Surface_Class.Hard:
                        HasHardSurface = true;
                        break;
                    case Airport.Surface_Class.Soft:
                        HasSoftSurface = true;
                        break;
                    case Airport.Surface_Class.Water:
                        HasWaterSurface = true;
                        break;
                    case Airport.Surface_Class.Frozen:
                        HasFrozenSurface = true;
                        break;
                    default:
                        if (isPrimary)
                        {
                            HasHardSurface = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Runway end points as pixel offsets from the airport icon centre, small enough for sbyte
        /// because ProcessRunways scales them to about 15 or 23 px. All four zero marks an empty
        /// slot.
        /// </summary>
        public struct RunwayEP
        {
            public sbyte X1, Y1, X2, Y2;

            public bool IsNull => X1 == 0 && Y1 == 0 && X2 == 0 && Y2 == 0;

            public RunwayEP(Point p1, Point p2) : this(p1.X, p1.Y, p2.X, p2.Y)
            { }

            public RunwayEP(int x1, int y1, int x2, int y2)
            {
                X1 = (sbyte)x1; Y1 = (sbyte)y1; X2 = (sbyte)x2; Y2 = (sbyte)y2;
            }
        }

        /// <summary>
        /// Unscaled end point pair held between the two passes of ProcessRunways.
        /// </summary>
        private struct EndPoints
        {
            public Point P1, P2;

            public EndPoints(Point p1, Point p2)
            {
                P1 = p1; P2 = p2;
            }
        }

        /// <summary>
        /// Dialog with four checkboxes that show and set the airport search filter flags on
        /// NavDB.Find.Filter. The gear image opens the aircraft profile editor, and Done saves the
        /// flags.
        /// </summary>
        public class FilterForm : iForm
        {
            private iCheckBox _chkFilterRunwaysOK;
            private iCheckBox _chkFilterRunwaysLit;
            private iCheckBox _chkFilterFuel;
            private iCheckBox _chkFilterIFRPlates;

            private Point _location;

            public FilterForm(Point location) : base(false)
            {
                _location = location;
                OnConstruct();
            }

            private void OnConstruct()
            {
                _noTitleBarCloseButton = true;
                // The dialog has no close button on its title bar, so the title bar is made 5 px
                // shorter.
                TitlebarHeight -= 5;

                var loc = _location;

                ConfigureMoveableDialog(loc.X, loc.Y, 420, 220, "Airport Search Filters");

                DrawnPanel.BackColor = ConfigureMapModeForm.s_BottomPanelBrush.CurrentColor;

                // Top section: aircraft config;
                int x, y, ht;

                x = 5;
                int left = x - 5;

                y = _titleBar.Bottom;

                ht = 44;
                int rowHt = ht;
                // Checkbox width leaves 110 px on the right free for the gear image.
                int chkWidth = Width - x - 110;

                Bitmap bmp = CurrentState.IsNightMode ? ConfigureMapModeForm.s_GearImg_Night : ConfigureMapModeForm.s_GearImg;

                _chkFilterRunwaysOK = _AddCheckBox(this, "Runways OK for my Aircraft", new Rectangle(left, y, Width - 70 - x, ht), NavDB.Find.Filter.FilterAirportsByRunwayLengthType);
                // Renames the runway checkbox with the aircraft ID when one is set.
                _SetAircraftID();
                iPictureBox gear = AddControl(new iPictureBox(new Rectangle(Width - 70, y, bmp.Width, bmp.Height)));
                gear.Image = bmp;

                gear.IsClickable = true;
                gear.Click += configureAircraft_Click;

                y += rowHt;
                _chkFilterFuel = _AddCheckBox(this, "Fuel Available", new Rectangle(left, y, chkWidth, ht), NavDB.Find.Filter.FilterAirportsByFuel);

                y += rowHt;
                _chkFilterRunwaysLit = _AddCheckBox(this, "Lighted Runways", new Rectangle(left, y, chkWidth, ht), NavDB.Find.Filter.FilterAirportsByLightedRunway);
                y += rowHt;
                _chkFilterIFRPlates = _AddCheckBox(this, "IFR Procedures", new Rectangle(left, y, chkWidth, ht), NavDB.Find.Filter.FilterAirportsByHasPlates);

                int x3 = Width - 100;
                int ht3 = 50;
                y = Height - 2 * ht3 - 20;

                y += ht3 + 10;
                var rc = new Rectangle(x3, y, 90, ht3);

                iButton done = AddControl(new iButton("Done", rc));
                done.Highlighted = true;
                done.Click += btnDone_Click;

                iControl.SetFontDependencies(_chkFilterFuel, _chkFilterIFRPlates, _chkFilterRunwaysLit, _chkFilterRunwaysOK);
                base._OnConstruct();
            }

            /// <summary>
            /// Uses the quoted aircraft ID in the label when the profile has one, and "my Aircraft"
            /// otherwise.
            /// </summary>
            private void _SetAircraftID()
            {
                string aircraftName = "my Aircraft";
                if (AircraftProfile.Current != null && !string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
                {
                    aircraftName = "'" + AircraftProfile.Current.AircraftID + "'";
                }
                _chkFilterRunwaysOK.Text = "Runways OK for " + aircraftName;
            }


            /// <summary>
            /// Adds a checkbox and checks it only when asked, leaving the checkbox's default state
            /// alone otherwise.
            /// </summary>
            private iCheckBox _AddCheckBox(IControlParent parent, string text, Rectangle area, bool isChecked)
            {
                iCheckBox ret = parent.AddControl(new iCheckBox(text: text, area: area));
                if (isChecked)
                {
                    ret.Checked = isChecked;
                }
                return ret;
            }

            private void btnCancel_Click(iControl ctrl, Point mouseLoc)
            {
                iDialogResult = iDialogResult.Cancel;
                Close();
            }

            /// <summary>
            /// OK only when the saved filter flags changed, otherwise Cancel; the form closes
            /// either way.
            /// </summary>
            private void btnDone_Click(iControl ctrl, Point mouseLoc)
            {
                iDialogResult = _SaveApplySettings() ? iDialogResult.OK : iDialogResult.Cancel;
                Close();
            }

            /// <summary>
            /// Writes the four checkbox states to the shared filter and falls back to All Airports
            /// when none is checked. It saves at once and returns true only when
            /// CurrentState.PersistentState.AirportSearchFilterFlags differs from its value before
            /// the writes.
            /// </summary>
            private bool _SaveApplySettings()
            {
                int prevFlags = CurrentState.PersistentState.AirportSearchFilterFlags;


                NavDB.Find.Filter.FilterAirportsByRunwayLengthType = _chkFilterRunwaysOK.Checked;
                NavDB.Find.Filter.FilterAirportsByFuel = _chkFilterFuel.Checked;
                NavDB.Find.Filter.FilterAirportsByLightedRunway = _chkFilterRunwaysLit.Checked;
                NavDB.Find.Filter.FilterAirportsByHasPlates = _chkFilterIFRPlates.Checked;

                if (!_chkFilterRunwaysOK.Checked && !_chkFilterFuel.Checked && !_chkFilterIFRPlates.Checked && !_chkFilterRunwaysLit.Checked)
                {
                    Find.Filter.ResultsType = Find.ResultsType.AllAirports;
                }

                if (prevFlags != CurrentState.PersistentState.AirportSearchFilterFlags)
                {
                    CurrentState.PersistentState.SaveIfNeeded(saveNow: true);
                    return true;
                }
                return false;
            }


            /// <summary>
            /// After the profile editor, the runway checkbox label is refreshed in case the
            /// aircraft ID changed, and this form is kept on top.
            /// </summary>
            private void configureAircraft_Click(iControl ctrl, Point mouseLoc)
            {
                AircraftProfileForm.EditAircraftProfile(this, false);
                _SetAircraftID();
                TopMost = true;
            }
        }

        /// <summary>
        /// One 380×80 result row: an airport drawing or navaid icon, a bearing and distance box, a
        /// weather barb, a direct-to button, the name and info labels. A single static
        /// s_SelectedRow tracks the selection. A first tap on a row or its parts selects it, and
        /// later taps on the parts open details or move the map.
        /// </summary>
        public class ResultRow : iContainerControl
        {
            public int CenterYLocation => Top + (Height >> 1);

            /// <summary>
            /// Callers must check IsValid, because an airport code that is not in the database
            /// yields a row with no controls.
            /// </summary>
            public static ResultRow Create(GeoSearchable item, int index)
            {
                return new ResultRow(item, index);
            }

            public GeoSearchable Item { get; private set; }

            static ResultRow()
            {
                OutlinePenSelected = new iPen(new iColor(iColors.Blue_Dark, iColors.Blue_Darker), 5);
                OutlinePen = new iPen(new iColor(iColors.Black, iColors.Gray));

                // Alternating row backgrounds, picked by row index in _ConstructRow.
                s_BackgroundBrushes =
                    new[] {
                        iBrush.Create( iColor.FromGreyscale(0xE8, 27)),
                        iBrush.Create( iColor.FromGreyscale(0xD4, 12))
                    };
                TextColor_Selected = new iColor(iColors.White, iColors.Gray_Light);
                BackgroundBrush_Selected = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Blue_Darkest));
                BackgroundBrush_MouseDown = iBrushes.Gray_Dark;
                TextColor_MouseDown = new iColor(iColors.White, iColors.Gray_Lighter2);
                RowHeight = 80;

                s_RunwayHardPen = new iPen(new iColor(iColors.Gray_Lighter3, iColors.Gray_Light), 3);
                s_RunwayHardPenNarrow = new iPen(new iColor(iColors.Gray_Lighter3, iColors.Gray_Light), 2);
                s_RunwayHardPenOutline = new iPen(new iColor(iColors.Blue_Dark, iColors.Blue_Darker), 6);
                s_RunwaySoftUncontrolledPen = new iPen(new iColor(iColors.Purple, iColors.Purple_Dark2), 3);
                s_RunwaySoftControlledPen = new iPen(new iColor(iColors.Blue_Dark, iColors.Blue_Darker), 3);

                s_SelectedRow = null;

                _fontRegular = iFonts.Tahoma13;
                _fontBold = iFonts.Tahoma13Bold;
            }

            public static iPen OutlinePenSelected;
            public static iPen OutlinePen;

            private static iBrush[] s_BackgroundBrushes;
            public static iColor TextColor_Selected;
            public static iBrush BackgroundBrush_Selected;
            public static iBrush BackgroundBrush_MouseDown;
            public static iColor TextColor_MouseDown;

            static iFont _fontRegular;
            static iFont _fontBold;

            private int _index;

            iLabel _lblRunway, _lblRunway2, _lblCommsOrType, _lblComms2;

            iDynamicImageButton _imgIcon;

            iDynamicImageBox _imgDirection;
            public WindBarbDisplay _imgWeather;

            internal Airport.Header _airport;
            internal SearchResultsView.AirportInfo _airportDetail;

            public bool IsAirport, IsHeliport, IsValid;

            public static int RowHeight = 80;

            iButton BtnDirectTo;

            private Time _timeToRefreshDistanceBearing;

            private static AlphaBitmap s_BeaconIcon;
            private static AlphaBitmap s_BeaconIconPrivate;
            private static AlphaBitmap s_IconAirportPvtSoft;
            private static AlphaBitmap s_IconAirportPvtHard;
            private static AlphaBitmap s_IconAirportPubSoft;
            private static AlphaBitmap s_IconAirportPubHard;
            private static AlphaBitmap s_IconHeliport;

            private static iPen s_RunwayHardPen;
            private static iPen s_RunwayHardPenNarrow;
            private static iPen s_RunwayHardPenOutline;
            private static iPen s_RunwaySoftUncontrolledPen;
            private static iPen s_RunwaySoftControlledPen;

            protected Time _earliestTimeToHighlight;

            private static ResultRow s_SelectedRow;

            /// <summary>
            /// IsAirport is taken from the "Apt" object type, and IsValid from _ConstructRow.
            /// </summary>
            protected ResultRow(GeoSearchable item, int index)
            {
                Item = item;
                _index = index;
                IsClickable = true;
                IsAirport = Item.ObjectType == "Apt";
                IsValid = _ConstructRow(index);
            }

            /// <summary>
            /// Lays out the child controls; the icon, direction and weather controls stay disabled
            /// until the row is selected. It returns false without building anything for an airport
            /// code that is not found.
            /// </summary>
            private bool _ConstructRow(int index)
            {
                Click += _airportDirectionClick;
                if (IsAirport)
                {
                    _airport = Find.AirportByCode(Item.ObjectCode);
                    if (_airport.IsNull)
                    {
                        return false;
                    }
                }

                int iconHt = RowHeight - 6;
                int rowHt = RowHeight;
                int rowWidth = 380;
                Init(null, null, new Rectangle(1, 1, rowWidth, rowHt), null, null);

                int x = 4;
                int y = 4;
                var rcIcon = new Rectangle(x, y, 56, iconHt);
                if (IsAirport)
                {
                    _imgIcon = AddControl(new iDynamicImageButton(rcIcon, ButtonBackgroundBrush, _DrawAirportImage));
                }
                else
                {
                    _imgIcon = AddControl(new iDynamicImageButton(rcIcon, ButtonBackgroundBrush, _DrawNavaidImage));
                }
                _imgIcon.IsClickable = true;
                _imgIcon.Click += acBtn_Click;
                _imgIcon.Enabled = false;

                y = 23;
                x = _imgIcon.Right + 2;
                _imgDirection = AddControl(new iDynamicImageBox(new Rectangle(x, y, 45, 55), null, _DrawBearingDist));
                _imgDirection.IsClickable = true;
                _imgDirection.Click += _airportDirectionClick;
                _imgDirection.Enabled = false;

                x = _imgDirection.Right + 3;
                _imgWeather = AddControl(new WindBarbDisplay(new Rectangle(x, y, 80, 55), ButtonBackgroundBrush, 9, 18));
                _imgWeather.IsClickable = true;
                _imgWeather.Click += weatherImg_Click;
                _imgWeather.Enabled = false;

                x = _imgWeather.Right + 3;
                int btnWidth = 54;
                BtnDirectTo = new iButton("DT", new Rectangle(x, y, btnWidth, 55));
                BtnDirectTo.Bitmap = new AlphaBitmap(ImPath.UI("DirectTo.png"), Constants.ImagesDir + "DirectTo_mask.png", false);
                BtnDirectTo.Click += d2Btn_Click;
                AddControl(BtnDirectTo);

                x = _imgIcon.Right + 2;
                y = 0;
                int nameWidth = BtnDirectTo.Right - x;
                int maxNameLength = 19;
                // Names longer than 19 characters are cut to 17 and given "..", so a 26-character
                // name shows its first 17 characters.
                string name = Item.ObjectName.Length <= maxNameLength ? Item.ObjectName : Item.ObjectName.Substring(0, maxNameLength - 2) + "..";
                AddControl(new iLabel(name, new Rectangle(x, y, nameWidth, 24), 0, iFonts.Tahoma14));

                y = 2;
                x = BtnDirectTo.Right + 2;
                int lblWidth = Width - x;
                iFont lblFont = iFonts.Tahoma11Bold;
                if (IsAirport)
                {
                    y = 2;
                    _lblRunway = AddControl(new iLabel("", new Rectangle(x, y, lblWidth, 22), 0, lblFont));
                }
                y = BtnDirectTo.Top + 5;
                _lblCommsOrType = AddControl(new iLabel(" ", new Rectangle(x, y, lblWidth, 18), 0, lblFont));
                y = _lblCommsOrType.Bottom + 1;
                _lblComms2 = AddControl(new iLabel(" ", new Rectangle(x, y, lblWidth, 18), 0, lblFont));
                iControl.SetFontDependencies(_lblCommsOrType, _lblComms2);

                TextColor = new iColor(iColors.Black, iColors.Gray);
                // Background index ping-pongs across the brushes. With two brushes it alternates
                // 0, 1, 0, 1; with three it would run 0, 1, 2, 1, 0.
                int lastBrush = s_BackgroundBrushes.Length - 1;
                int brushIndex = index % (2 * lastBrush);
                if (brushIndex > lastBrush)
                {
                    brushIndex = 2 * lastBrush - brushIndex;
                }
                BackgroundBrush = s_BackgroundBrushes[brushIndex];
                return true;
            }

            private void CloseParentForm()
            {
                SearchResultsView.CloseInstance();
            }


            private GeoRectangle _FindFormGeoCoverage()
            {
                SearchResultsView inst = SearchResultsView.Instance;
                MapProjection proj = AviationMap.Instance._map.Projection;
                int padding = Constants.IsCompactLayout ? 7 : 12;
                var ptsClipArea = _FindPoints(inst.Top - padding, inst.Top + inst.Height + padding, inst.Left - padding, inst.Right + padding);
                var coords = _ScreenXYToCoord(proj, ptsClipArea);
                return new GeoRectangle(coords);
            }

            private IEnumerable<Point> _FindPoints(int top, int bottom, int left, int right)
            {
                yield return new Point(left, top);
                yield return new Point(right, top);
                yield return new Point(left, bottom);
                yield return new Point(right, bottom);
            }

            private IEnumerable<Coordinate> _ScreenXYToCoord(MapProjection proj, IEnumerable<Point> points)
            {
                foreach (var pt in points)
                {
                    Coordinate c = proj.ScreenXYToCoord(pt.X, pt.Y);
                    yield return c;
                }
            }

            /// <summary>
            /// The first tap only selects the row; a tap on a selected row opens the weather
            /// information for its location.
            /// </summary>
            private void weatherImg_Click(iControl ctrl, Point mouseLoc)
            {
                if (IsSelected)
                {
                    UI.Instance.ShowWeatherInfo(null, Adsb.AdsbDevice.ActiveInstance, Item.ObjectLocation);
                    return;
                }
                IsSelected = true;
            }

            /// <summary>
            /// On a selected row, reframes the map. Beyond 3 nm, with the aircraft inside the map's
            /// extended area, it toggles between target-only and combined framing. Otherwise it
            /// frames the aircraft and the target together, forcing a zoom when either point is
            /// hidden.
            /// </summary>
            private void _airportDirectionClick(iControl ctrl, Point mouseLoc)
            {
                if (IsSelected)
                {
                    SearchResultsView inst = SearchResultsView.Instance;
                    inst._allowZoom = true;
                    if (Item.DistanceDirectionTo.Distance.InNauticalMiles > 3d) // never zoom to less than 3 mile view in this dlg;
                    {
                        if (AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.ContainsCoord(CurrentState.PersistentState.CurrentLocation))
                        {
                            // set the "force zoom" flag if we are already zoomed way in; when user wants to jump in after opening the form, we should always let them;
                            inst._forceZoom = AviationMap.Instance.ZoomLevelEquiv > 19;
                            // set to opposite on each click, so zoom the other way next time;
                            inst._centerOnFocalPoint = !inst._centerOnFocalPoint;
                            // Target-only call: the overload decides the companion point from
                            // _centerOnFocalPoint, which this click just flipped.
                            inst.ShowPointsOnMap(Item.ObjectLocation, SearchResultsView._mapScaleBeforeCentering);
                            return;
                        }
                    }
                    // The current scale becomes the minimum for this and later framings.
                    SearchResultsView._mapScaleBeforeCentering = AviationMap.Instance.Scale;
                    // set the "force zoom" flag, if the user can't see the current airplane location from the center of the map...
                    if (inst._isCoordUnderForm(Item.ObjectLocation) || inst._isCoordUnderForm(CurrentState.PersistentState.CurrentLocation))
                    {
                        inst._forceZoom = true;
                    }

                    inst._centerOnFocalPoint = false;
                    inst.ShowPointsOnMap(CurrentState.PersistentState.CurrentLocation, Item.ObjectLocation, SearchResultsView._mapScaleBeforeCentering);
                    return;
                }
                IsSelected = true;
            }

            /// <summary>
            /// Selects the row and starts the direct-to menu. Airports pass their header, custom
            /// waypoints their CustomLocation and other items themselves.
            /// </summary>
            private void d2Btn_Click(iControl ctrl, Point mouseLoc)
            {
                IsSelected = true;
                if (IsAirport)
                {
                    FlightPlan.Menu_FlyDirectToAirport(Item.ObjectLocation, Platform.Instance.MousePosition, _airport);
                }
                else
                {
                    if (Item is SearchResult)
                    {
                        var cr = Item as SearchResult;
                        FlightPlan.Menu_FlyDirectTo(Item.ObjectLocation, Platform.Instance.MousePosition, cr.CustomLocation);
                    }
                    else
                    {
                        FlightPlan.Menu_FlyDirectTo(Item.ObjectLocation, Platform.Instance.MousePosition, Item);
                    }
                }
            }

            /// <summary>
            /// On a selected row, opens the airport information, or the context options at the
            /// item's location for other types.
            /// </summary>
            private void acBtn_Click(iControl ctrl, Point mouseLoc)
            {
                if (IsSelected)
                {
                    if (_airport.IsValid)
                    {
                        UI.Instance.DisplayAirportInfo(_airport);
                    }
                    else
                    {
                        UI.Instance.ShowContextOptions(Item.ObjectLocation, "nav");
                    }
                    return;
                }
                IsSelected = true;
            }

            /// <summary>
            /// Adds the cached drift for one altitude step to totalOffset. On a cache miss, the
            /// wind at that altitude and location is turned into base units: fixed-point cosine and
            /// sine are shifted down 15 bits, multiplied by s_WindFactor and the speed in knots,
            /// then shifted down 10 bits. Missing wind data adds nothing.
            /// </summary>
            private void _ApplyWindOffset(ref Coordinate totalOffset, Altitude altitude, Coordinate loc)
            {
                if (!SearchResultsView.s_WindOffset.TryGetValue(altitude.Feet, out Coordinate baseWindOffset))
                {
                    Winds.Wind data = Winds.Database.Instance.GetData(0, altitude, loc);
                    if (data.IsNull)
                    {
                        baseWindOffset = Coordinate.FromBaseUnits(0, 0);
                    }
                    else
                    {
                        int distBaseU = ((SearchResultsView.s_WindFactor * (data.Direction.CosOf_s25() >> 15)) * data.Speed.Knots) >> 10;
                        int distBaseV = ((SearchResultsView.s_WindFactor * (data.Direction.SinOf_s25() >> 15)) * data.Speed.Knots) >> 10;
                        baseWindOffset = Coordinate.FromBaseUnits(distBaseU, distBaseV);
                    }
                    SearchResultsView.s_WindOffset[altitude.Feet] = baseWindOffset;
                }

                totalOffset.Latitude.BaseUnits += baseWindOffset.Latitude.BaseUnits;
                totalOffset.Longitude.BaseUnits += baseWindOffset.Longitude.BaseUnits;
            }

            /// <summary>
            /// Draws the relative bearing arrow and the distance, after refreshing distance and
            /// bearing from the aircraft at most once a second. In emergency mode the box is tinted
            /// green, yellow or red by glide reachability, and red on the ground or early in the
            /// climb.
            /// </summary>
            private void _DrawBearingDist(iControl ctrl, Graphics g, Bitmap bitmap, Point offset)
            {
                Rectangle rcArrow = new Rectangle(offset.X + 1, offset.Y + 2, ctrl.Width - 1, ctrl.Height - 2);

                if (Time.ApplicationTime > _timeToRefreshDistanceBearing)
                {
                    Item.DistanceDirectionTo = new DistanceBearing(CurrentState.PersistentState.CurrentLocation, Item.ObjectLocation);
                    _timeToRefreshDistanceBearing = Time.ApplicationTime + Time.FromSeconds(1);
                }
                iColor clrBg;
                // Bearing relative to the current course, so an arrow pointing up means straight
                // ahead.
                var bearing = Item.DistanceDirectionTo.Bearing - CurrentState.PersistentState.CurrentCourse;
                var ac = CurrentState.Aircraft;

                var gl = AirplaneLayer.GlideRange.It;
                bool isReadyToDraw = (gl != null) && gl.IsReadyToDraw;

                if (SearchResultsView.IsEmergencyMode && ac.Altitude.IsValid)
                {
                    bool isNightMode = CurrentState.IsNightMode;
                    if ((int)ac.FlightPhase <= (int)FlightPhase.Ascend2000 || !ac.Altitude.IsValid)
                    {
                        clrBg = isNightMode ? iColors.Red_Dark : iColors.Red_Paler;
                    }
                    else
                    {
                        int clr;
                        if (isReadyToDraw)
                        {
                            // The glide range layer's status is preferred; the local estimate is
                            // used only when that layer is not ready to draw.
                            clr = gl.FindLocationGlideStatus(Item.ObjectLocation);
                        }
                        else
                        {
                            clr = _GetGlideStatusColor_Fallback(bearing);
                        }
                        if (clr >= 2)
                        {
                            clrBg = isNightMode ? iColors.Red_Dark : iColors.Red_Paler;
                        }
                        else if (clr == 1)
                        {
                            clrBg = isNightMode ? iColors.Orange_Dark : iColors.Yellow;
                        }
                        else
                        {
                            clrBg = isNightMode ? iColors.Green : iColors.Green_Brighter2;
                        }
                    }
                    // The tint is skipped while the box is pressed, so the pressed look shows.
                    if (!ctrl.IsMouseDown)
                    {
                        ImageUtility.GradientFill(bitmap, rcArrow, clrBg, factor: 0.2f);
                    }
                }


                DrawArrowBox(ctrl, bearing, Item.DistanceDirectionTo.Distance, offset, bitmap, g);
            }

            /// <summary>
            /// Estimates glide reach when the glide range layer is not ready. It returns 0 (in
            /// reach), 1 (marginal) or 2 (out of reach). The height above the airport less 250 ft,
            /// times the glide ratio, less 1,500 ft, gives the reach g. For example, a ratio of 10
            /// at 3,250 ft over a sea-level field gives g = 28,500 ft and a 75% limit of 21,000 ft,
            /// so 20,000 ft returns 0 and 30,000 ft returns 2.
            /// </summary>
            private int _GetGlideStatusColor_Fallback(Angle relativeBearing)
            {
                var ac = CurrentState.Aircraft;
                AircraftProfile acp = AircraftProfile.Current;
                double gr = acp.GlideRatio;
                Altitude altLessApt = Altitude.FromFeet(ac.Altitude.Feet - (_airportDetail.Elevation.Feet + 250));
                Distance g = Distance.FromFeet(-1500 + (int)(gr * altLessApt.Feet));
                Distance distToAp = Item.DistanceDirectionTo.Distance;

                // add distance for lateral displacement from turning to point or away add add turn radius * amount of bearing outside of 15 degrees each side;
                if (distToAp.Feet < g.Feet * 2)
                {
                    if (Winds.Database.IsReadyForUse)
                    {
                        if (Time.ApplicationTime > SearchResultsView.s_WindExpiration)
                        {
                            SearchResultsView._ResetWindsCache();
                        }
                        Altitude altWinding = ac.Altitude;
                        altWinding.Round(Altitude.FromFeet(500));
                        // we need to know a wind-corrected on which to base a location evaluation against glide circle...  Compute an adjusted point;
                        Coordinate pt = default(Coordinate);
                        // Sums the wind drift for each 500 ft step from the rounded aircraft
                        // altitude down to the field elevation, then measures from the drifted
                        // aircraft position.
                        while (altWinding > _airportDetail.Elevation)
                        {
                            _ApplyWindOffset(ref pt, altWinding, ac.Location);
                            altWinding.Feet -= 500;
                        }
                        Coordinate estimated = ac.Location;
                        estimated.Latitude.BaseUnits += pt.Latitude.BaseUnits;
                        estimated.Longitude.BaseUnits += pt.Longitude.BaseUnits;

                        Distance d2 = Utilities.Geo.FindDistance(estimated, _airport.Location);
                        distToAp = d2;
                    }


                    Distance turnRadius = acp.FindTurnRadius();
                    turnRadius.Feet >>= 1;
                    int bearingStarboard = Math.Abs(relativeBearing.Degrees);
                    int addDist = 0;
                    // Adds a share of half the turn radius for bearings beyond 30°. Up to 90° the
                    // share is (b − 30)/150; beyond that it is 0.4 + (b − 90)/35. For example, 60°
                    // with a 2,000 ft turn radius adds 200 ft, and 125° adds 1,400 ft.
                    if (bearingStarboard > 30)
                    {
                        float factor;
                        if (bearingStarboard <= 90) // twice the dist per angle;
                        {
                            factor = (bearingStarboard - 30) / 150f;
                        }
                        else       // more dist per angle;
                        {
                            factor = .4f + ((bearingStarboard - 90) / 35f);
                        }

                        addDist = (int)(factor * turnRadius.Feet);
                        distToAp.Feet += addDist;
                    }
                }

                if (distToAp < g)
                {
                    Distance yellow = Distance.FromFeet(-1500 + (int)(0.75 * gr * altLessApt.Feet));
                    if (distToAp < yellow)
                    {
                        return 0;
                    }
                    else return 1;
                }
                return 2;
            }


            /// <summary>
            /// Draws a 20 px arrow turned by the relative bearing, with a small circle at its pivot
            /// p0, a tick at the top marking straight ahead and a head of two 9 px strokes at ±40°.
            /// Below it goes the distance: whole miles from 10 nm up, one decimal below, in a font
            /// chosen by text length. "nm" is added when the text has fewer than 5 characters.
            /// </summary>
            public static void DrawArrowBox(iControl ctrl, Angle relativeBearing, Distance dist, Point offset, Bitmap bitmap, Graphics g)
            {
                g.DrawRectangle(iPens.Gray, new Rectangle(offset.X, offset.Y + 1, ctrl.Width, ctrl.Height - 2));

                Angle ang = relativeBearing;
                Point pt = MathUtil.Rotate(0d, 20.0d, ang);
                var pen = CurrentState.IsNightMode ? iPens.LightGray_Width2 : iPens.Black_Width2;
                int up = 24;
                int down = 35;

                // The pivot moves up or down when the arrow points steeply, so the arrow stays
                // inside the box.
                if (pt.Y <= -12)
                {
                    up = down + pt.Y;
                }
                else if (pt.Y >= 18)
                {
                    up = 7 + pt.Y;
                }
                //Points
                Point p0 = new Point(offset.X + 22, offset.Y + up);
                Point p1 = new Point(p0.X - pt.X, p0.Y - pt.Y);

                Point p2 = p0;

                g.DrawLine(pen, p1.X, p1.Y, p2.X, p2.Y);
                Rectangle rec = new Rectangle(p2.X - 2, p2.Y - 2, 3, 3);
                g.DrawEllipse(pen, rec);

                int top = offset.Y + 2;
                g.DrawLine(pen, p0.X, top, p0.X, top + 3);

                ang.Degrees += 40;
                pt = MathUtil.Rotate(0.0, 9.0, ang);
                g.DrawLine(pen, p1.X, p1.Y, p1.X + pt.X, p1.Y + pt.Y);
                ang.Degrees -= 80;
                pt = MathUtil.Rotate(0.0, 9.0, ang);
                g.DrawLine(pen, p1.X, p1.Y, p1.X + pt.X, p1.Y + pt.Y);


                // Example: 7.26 nm shows "7.3" and 125 nm shows "125". 9.96 nm rounds to "10.0",
                // which at four characters uses the smallest font.
                int iPrec = dist.InNauticalMiles >= 10 ? 0 : 1;
                string fStr = dist.InNauticalMiles >= 10 ? "#" : "#0.0";
                double dValue = dist.InNauticalMiles;
                string str = Math.Round(dValue, iPrec).ToString(fStr);

                var press = str.Length < 3 ? iFonts.Tahoma14Bold : (str.Length < 4 ? (dValue >= 100 ? iFonts.Tahoma12Bold : iFonts.Tahoma13Bold) : iFonts.Tahoma9);
                int width = press.MeasureText(str).Width;

                offset.Y += 35;
                int ofsY0 = str.Length < 4 ? 0 : 3;
                iFont.Drawing.DrawText(str, press, bitmap, iColors.UI.ButtonText, new Rectangle(offset.X, offset.Y + ofsY0, width + 2, 18));

                if (str.Length < 5)
                {
                    var pressNm = str.Length < 3 ? iFonts.Tahoma8 : iFonts.Tahoma6;
                    int ofsNm = str.Length < 3 ? 6 : 8;
                    int ofsNm2 = str.Length < 3 ? 2 : 0;
                    iFont.Drawing.DrawText("nm", pressNm, bitmap, iColors.UI.ButtonText, new Rectangle(offset.X + width + ofsNm2, offset.Y + ofsNm, 20, 12));
                }
            }

            /// <summary>
            /// Draws the navaid type icon centred near the top, with the object code below it when
            /// the code is shorter than 7 characters, in a smaller font for longer codes.
            /// </summary>
            private void _DrawNavaidImage(iControl ctrl, Graphics g, Bitmap bitmap, Point offset)
            {
                var icon = NavaidInfo.GetNavaidIcon(NavaidInfo.ParseNavaidTypeCode(Item.ObjectType));
                int left = ((ctrl.Width - icon.Width) >> 1);

                ImageUtility.DrawImage(icon, bitmap, g, new Rectangle(offset.X + left, offset.Y + 8, icon.Width, icon.Height));
                string str = Item.ObjectCode;
                if (str.Length < 7)
                {
                    var fnt = str.Length < 5 ? iFonts.Tahoma13Bold : (str.Length == 5 ? iFonts.Tahoma11Bold : iFonts.Tahoma9Bold);
                    int width = fnt.MeasureText(str).Width;
                    int left2 = ((ctrl.Width - width) / 2) - 1;
                    iFont.Drawing.DrawText(str, fnt, bitmap, iColors.UI.ButtonText, offset.X + left2, offset.Y + 50);
                }

            }

            /// <summary>
            /// Loads the airport icons on the first airport draw. Variants built without a mask
            /// path borrow the alpha factors of an earlier bitmap.
            /// </summary>
            private void _LoadImages()
            {
                s_BeaconIcon = _CreateABM("BeaconIcon", "BeaconIcon", null, true);
                s_BeaconIconPrivate = _CreateABM("BeaconIcon_Private", null, s_BeaconIcon, false);
                s_IconAirportPvtSoft = _CreateABM("AirportHollowPvt", "AirportHollow", null, true);
                s_IconAirportPubSoft = _CreateABM("AirportHollowPub", null, s_IconAirportPvtSoft, true);
                s_IconAirportPvtHard = _CreateABM("AirportSolidPvt", "AirportSolid", null, true);
                s_IconAirportPubHard = _CreateABM("AirportSolidPub", null, s_IconAirportPvtHard, true);
                s_IconHeliport = _CreateABM("Heliport", "Heliport", null, true);
            }

            /// <summary>
            /// With a mask name the mask image is loaded; without one, alpha factors are copied
            /// from abmAlpha when it is given.
            /// </summary>
            private AlphaBitmap _CreateABM(string imgName, string maskName = null, AlphaBitmap abmAlpha = null, bool usesNightMode = true)
            {
                string imgPath = Constants.ImagesDir + imgName + ".png";
                AlphaBitmap abm;
                if (maskName == null)
                {
                    abm = new AlphaBitmap(imgPath);
                    abm.AlphaFactors = abmAlpha?.AlphaFactors;
                }
                else
                {
                    string maskPath = Constants.ImagesDir + maskName + "_mask.png";
                    abm = new AlphaBitmap(imgPath, maskPath, false);
                }
                abm.UsesNightModeBitmap = usesNightMode;
                abm.IsDirtyingExpected = true;
                return abm;
            }

            /// <summary>
            /// Draws the airport symbol. A pvt or mil tag is drawn for non-public airports that are
            /// not publicly owned. A beacon and an icon are drawn for airports without a long
            /// runway, with fuel ticks around the icon. Runway lines are drawn for all but
            /// heliports, with an outline shadow first for long runways, and the airport code at
            /// the bottom.
            /// </summary>
            private void _DrawAirportImage(iControl ctrl, Graphics g, Bitmap bitmap, Point offset)
            {

                Point pt = offset;
                pt.X += 2;

                int vOfs = -7;

                if (s_BeaconIcon == null)
                {
                    _LoadImages();
                }

                if (!_airportDetail.IsPublic && _airportDetail.Ownership != Airport.OwnershipType.PubliclyOwned)
                {
                    iFont.Drawing.DrawText(_airportDetail.Ownership == Airport.OwnershipType.MilitaryOwned ? "mil" : "pvt", iFonts.Tahoma8, bitmap, iColors.UI.LabelText, new Rectangle(pt.X - 1, pt.Y, 18, 16));
                }

                if (_airportDetail.HasBeacon && !_airportDetail.HasRunwayLongerThan8069)
                {
                    // The beacon icon depends on whether the airport has ATC, and drawing it sets
                    // vOfs to 0, which moves the icon and runway centre down 7 px.
                    var abmBeacon = _airportDetail.HasATC ? s_BeaconIcon : s_BeaconIconPrivate;

                    vOfs = 0;
                    ImageUtility.DrawImage(abmBeacon, bitmap, g, new Rectangle(pt.X + 18, pt.Y + 1, abmBeacon.Width, abmBeacon.Height));
                }

                bool isHeli = _airportDetail.IsHeliport;
                // Blue marks airports with ATC and purple those without, with darker shades at
                // night.
                var runwayBrush = _airportDetail.HasATC ? CurrentState.IsNightMode ? iBrushes.Blue_Darker : iBrushes.Blue_Dark : CurrentState.IsNightMode ? iBrushes.Purple_Dark2 : iBrushes.Purple;

                var runwayPen = _airportDetail.HasHardSurface || _airportDetail.HasRunwayLongerThan8069 ? (_airportDetail.HasRunwayLongerThan8069 ? s_RunwayHardPenNarrow : s_RunwayHardPen) : (_airportDetail.HasATC ? s_RunwaySoftControlledPen : s_RunwaySoftUncontrolledPen);
                var runwayShadow = _airportDetail.HasRunwayLongerThan8069 ? s_RunwayHardPenOutline : null;
                if (!_airportDetail.HasRunwayLongerThan8069)
                {
                    var icon = isHeli ? s_IconHeliport
                        : (_airportDetail.HasHardSurface ? (_airportDetail.HasATC ? s_IconAirportPubHard : s_IconAirportPvtHard) : (_airportDetail.HasATC ? s_IconAirportPubSoft : s_IconAirportPvtSoft));

                    g.Canvas.DrawBitmap(icon.SKBitmap, pt.X + 4, pt.Y + 14 + vOfs, Bitmap.ImgPaint);

                    if (_airportDetail.HasFuel)
                    {
                        if (!_airportDetail.HasBeacon)
                        {
                            g.FillRectangle(runwayBrush, new Rectangle(pt.X + 21, pt.Y + 8 + vOfs, 10, 7));
                        }
                        g.FillRectangle(runwayBrush, new Rectangle(pt.X + 21, pt.Y + 57 + vOfs, 10, 4));
                        g.FillRectangle(runwayBrush, new Rectangle(pt.X, pt.Y + 30 + vOfs, 6, 10));
                        g.FillRectangle(runwayBrush, new Rectangle(pt.X + 46, pt.Y + 30 + vOfs, 6, 10));
                    }
                }
                Point ptCtr = new Point(pt.X + 26, pt.Y + 35 + vOfs);


                if (!isHeli)
                {
                    // For long runways, both the normal and the extended end points are stroked
                    // with the wide outline pen before the narrow runway pen goes over them.
                    if (runwayShadow != null)
                    {
                        foreach (var ep in _airportDetail.GetRunways())
                        {
                            _DrawRunway(g, ep, ptCtr, runwayShadow);
                        }
                        foreach (var ep in _airportDetail.GetExtendedRunways())
                        {
                            _DrawRunway(g, ep, ptCtr, runwayShadow);
                        }
                    }

                    foreach (var ep in _airportDetail.GetRunways())
                    {
                        _DrawRunway(g, ep, ptCtr, runwayPen);
                    }
                }

                var pres = iFonts.Tahoma14Bold;
                {
                    string idCode = _airportDetail.AirportCode.StringValue;
                    int width = pres.MeasureText(idCode).Width;
                    int left = (ctrl.Width - width) / 2 - 2;
                    // The code is drawn with a white outline only when the beacon was drawn and
                    // the map is in day mode.
                    if (vOfs < 0 || CurrentState.IsNightMode)
                    {
                        iFont.Drawing.DrawText(idCode, pres, bitmap, iColors.UI.ButtonText, pt.X + left, (pt.Y + 50));
                    }
                    else
                    {
                        iFont.Drawing.DrawTextOutlined(idCode, pres, bitmap, iColors.UI.ButtonText, iColors.White, pt.X + left, (pt.Y + 49), 2, 1f);
                    }
                }
            }

            private Point _FindRadiusSquaredBUx8(Coordinate ofs, ref int maxRad2)
            {
                Point result = new Point(ofs.Longitude.BaseUnits >> 3, ofs.Latitude.BaseUnits >> 3); // enough detail to draw rough runway on minimap for searched airport;

                int rad2 = result.X * result.X + result.Y * result.Y;
                if (rad2 > maxRad2)
                {
                    maxRad2 = rad2;
                }

                return result;
            }

            /// <summary>
            /// End points are offsets from the icon centre.
            /// </summary>
            private void _DrawRunway(Graphics g, RunwayEP ep, Point ctr, iPen pen)
            {
                g.DrawLine(pen, ctr.X + ep.X1, ctr.Y + ep.Y1, ctr.X + ep.X2, ctr.Y + ep.Y2);
            }

            /// <summary>
            /// Forwards the click to the context form before selecting, so the form sees the click
            /// first.
            /// </summary>
            protected override void OnClick(int x, int y)
            {
                base.OnClick(x, y);
                if (Context != null)
                {
                    Context.OnControlClick(this, x, y);
                }
                IsSelected = true;
            }

            protected override void OnMouseDown(int x, int y)
            {
                base.OnMouseDown(x, y);
            }

            protected override void OnMouseUp(int x, int y)
            {
                base.OnMouseUp(x, y);
            }

            /// <summary>
            /// Builds the AirportInfo once and fills the runway label, for example "09/27, 5000'",
            /// or "Heliport". It then attaches the first METAR whose location falls inside a
            /// GeoRectangle built with 2 nm around the airport's closest weather location, or 12 nm
            /// around the item for non-airports. Each report is parsed once and cached by airport
            /// ID.
            /// </summary>
            internal void _InitInfo()
            {
                if (_airport.IsValid && _airportDetail.IsNull)
                {
                    SearchResultsView.AirportInfo.GetOrCreate(ref _airport, ref _airportDetail);
                    IsHeliport = _airportDetail.IsHeliport;
                    if (IsHeliport)
                    {
                        _lblRunway.Text = "Heliport";
                    }
                    else
                    {
                        string id1 = StaticString.ConvertUint32ToString(_airportDetail.LongestRunwayBaseID);
                        string id2 = StaticString.ConvertUint32ToString(_airportDetail.LongestRunwayRecipID);
                        _lblRunway.Text = id1 + "/" + id2 + ", " + _airportDetail.MaxRunwayLengthFt.ToString() + "'";
                    }
                }

                var loc = _airport.IsValid ? _airportDetail.ClosestWeatherLocation : Item.ObjectLocation;

                var metars = SearchResultsView.s_MetarQuery;
                if (loc.IsValid && metars != null)
                {
                    int radiusNM = _airport.IsValid ? 2 : 12;
                    var geoMbr = new GeoRectangle(loc, Distance.FromNauticalMiles(radiusNM));
                    foreach (var metar1 in metars)
                    {
                        var metar2 = metar1;
                        if (geoMbr.ContainsCoord(metar2.Location))
                        {
                            if (!SearchResultsView.s_ParsedMetars.TryGetValue(metar2.AirportID.EncodedValue, out Weather.Metar newMetar))
                            {
                                newMetar = Weather.Metar.DeserializeItem(metar2);
                                // The deserialized report is given its location back before
                                // parsing, for the sake of wind estimates.
                                newMetar.Location = metar2.Location; // add location back in, for sake of wind estimates;
                                newMetar.Parse(newMetar.Text);
                                newMetar.ParseDetails();
                                SearchResultsView.s_ParsedMetars.Add(metar2.AirportID.EncodedValue, newMetar);
                            }
                            _imgWeather.Metar = newMetar;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Fills the background, outlines a selected row, and draws separator lines for
            /// unselected rows. An unselected row under a selected one draws the selected outline
            /// along its top edge.
            /// </summary>
            protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
            {
                Rectangle rect = new Rectangle(x + _frame.Left, y + _frame.Top, _frame.Width, _frame.Height);
                if (IsSelected)
                {
                    g.FillRectangle(BackgroundBrush_Selected, rect);
                }
                else
                {
                    g.FillRectangle(BackgroundBrush, rect);
                }
                if (IsSelected)
                {
                    rect.Width -= 3;
                    rect.Height += 3;
                    g.DrawRectangle(OutlinePenSelected, rect);
                }
                else
                {
                    if (IsRowAboveSelected)
                    {
                        g.DrawLine(OutlinePenSelected, rect.X, rect.Y, rect.Right - 1, rect.Y);
                    }
                    int yPos = y + _frame.Top;
                    if (_index == 0)
                    {
                        g.DrawLine(OutlinePen, x + _frame.Left, yPos, x + _frame.Right, yPos);
                    }
                    yPos = y + _frame.Bottom;
                    g.DrawLine(OutlinePen, x + _frame.Left, yPos, x + _frame.Right, yPos);
                }

                // A single space is the "not yet filled" marker, so the comm or type labels are
                // filled on the first draw only.
                if (_lblCommsOrType.Text == " ")
                {
                    if (IsAirport)
                    {
                        if (_airportDetail.ComType1 == Airport.Details.CommFreqType._None)
                        {
                            _lblCommsOrType.Text = "";
                        }
                        else if (_airportDetail.ComType2 == Airport.Details.CommFreqType._None)
                        {
                            _lblCommsOrType.Text = _GetCommTypeStr(_airportDetail.ComType1) + " " + _airportDetail.Freq1;
                        }
                        else
                        {
                            _lblCommsOrType.Text = _GetCommTypeStr(_airportDetail.ComType1) + " " + _airportDetail.Freq1;
                            _lblComms2.Text = _GetCommTypeStr(_airportDetail.ComType2) + " " + _airportDetail.Freq2;
                        }
                    }
                    else if (Item.ObjectType == "CL")
                    {
                        if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                        {
                            _lblCommsOrType.Text = "Custom WP";
                        }
                        else
                        {
                            _lblCommsOrType.Text = "Custom Waypoint";
                        }
                    }
                    else
                    {
                        _lblCommsOrType.Text = Item.ObjectType;
                        NavaidInfo.SearchResult nf = Item as NavaidInfo.SearchResult;
                        if (_lblComms2 != null && nf != null)
                        {
                            _lblComms2.Text = "(Frq " + nf.Navaid.Frequency + ")";
                        }
                    }
                }
                base.OnDraw(g, bitmap, x, y);
            }

            /// <summary>
            /// Unicom is abbreviated to "UNI."; other types use their enum names.
            /// </summary>
            private string _GetCommTypeStr(Airport.Details.CommFreqType ct)
            {
                if (ct == Airport.Details.CommFreqType.Unicom)
                {
                    return "UNI.";
                }
                return ct.ToString();
            }


            /// <summary>
            /// Changing the selection also sets the navaid layer's highlighted fix when the newly
            /// selected object is a fix, and clears it otherwise.
            /// </summary>
            internal static ResultRow SelectedRow
            {
                get => s_SelectedRow;
                set
                {
                    s_SelectedRow = value;
                    FixInfo.SearchResult fi = s_SelectedRow == null ? null : SearchResultsView.Instance.SelectedObject as FixInfo.SearchResult;
                    NavaidLayer.HighlightedFix = fi != null ? fi.Fix : null;
                }
            }

            /// <summary>
            /// Looks up the drawn control one index above this row. Any exception reads as false.
            /// </summary>
            public bool IsRowAboveSelected
            {
                get
                {
                    try
                    {
                        if (_index <= 0)
                        {
                            return false;
                        }
                        return SearchResultsView.Instance?.MainScrollPanel.DrawnControls[_index - 1] is ResultRow nextRow && nextRow.IsSelected;
                    }
                    catch // threaded;
                    {
                        return false;
                    }
                }
            }


            /// <summary>
            /// Setting the same value does nothing. Selecting deselects the previous row, runs
            /// _OnSelected and marks the map as changed; deselecting clears the static selection
            /// only if it points here.
            /// </summary>
            public bool IsSelected
            {
                get
                {
                    return ReferenceEquals(SelectedRow, this);
                }
                set
                {
                    if (value == IsSelected)
                    {
                        return;
                    }

                    if (value)
                    {
                        if (SelectedRow != null && !ReferenceEquals(SelectedRow, this))
                        {
                            SelectedRow._OnDeselected();
                        }

                        _OnSelected();
                        AviationMap.Instance.SetMapChanged("SelectionNRST");
                    }
                    else if (ReferenceEquals(SelectedRow, this))
                    {
                        _OnDeselected();
                    }
                    iColor textColor = value ? TextColor_Selected : TextColor;
                    _SetFontColor(textColor);
                }
            }

            /// <summary>
            /// Turns off the highlighted direct-to button and disables the icon and weather
            /// controls, then clears the static selection only while it still refers to this row.
            /// </summary>
            private void _OnDeselected()
            {
                SelectedRow._SetFontColor(TextColor);
                BtnDirectTo.Highlighted = false;
                _imgIcon.Enabled = false;
                _imgWeather.Enabled = false;
                if (ReferenceEquals(SelectedRow, this))
                {
                    SelectedRow = null;
                }
            }

            /// <summary>
            /// Makes this the selected row and enables its controls. A first selection under 60 nm
            /// delays highlighting by 400 ms; otherwise the dialog is asked to centre. The map is
            /// then framed at the current scale clamped to zoom levels 12 to 19, and a two-point
            /// temporary route from the aircraft to the item is published.
            /// </summary>
            private void _OnSelected()
            {
                if (SearchResultsView.Instance == null)
                {
                    return;
                }
                SelectedRow = this;


                BtnDirectTo.Highlighted = true;
                _imgIcon.Enabled = true;
                _imgWeather.Enabled = true;

                if ((int)Item.DistanceDirectionTo.Distance.InNauticalMiles < 60 && SearchResultsView.Instance._isFirstSelection)
                {
                    _earliestTimeToHighlight = Time.ApplicationTime + Time.FromMilliseconds(400);
                }
                else
                {
                    SearchResultsView.Instance._centerOnFocalPoint = true;
                }

                SearchResultsView.Instance._isFirstSelection = false;
                SearchResultsView.SelectedAirport = _airport;

                int newScale = MathUtil.Clamp(AviationMap.Instance.Scale, AviationMap.ScalesPerZoomLevel[12], AviationMap.ScalesPerZoomLevel[19]);

                SearchResultsView.Instance.ShowPointsOnMap(Item.ObjectLocation, newScale);

                WaypointList tmppoints = new WaypointList(null);
                var ac = AircraftState.Current;
                tmppoints.Add(new Waypoint(tmppoints, ac.Location));
                tmppoints.Add(new Waypoint(tmppoints, Item.ObjectLocation));
                // Once airborne past the 2,000 ft climb phase with a valid altitude, the route is
                // flown at the current altitude from an in-flight origin.
                if ((int)ac.FlightPhase > (int)FlightPhase.Ascend2000 && ac.Altitude.IsValid)
                {
                    tmppoints.SetAllUniformAltitude(ac.Altitude, false);
                    Waypoint start = tmppoints[0];
                    start.IsInFlightOrigin = true;
                    start.TargetAltitude = ac.Altitude;
                    start.ExpectedAltitude = ac.Altitude;
                }
                tmppoints.UpdateRouteData();
                RouteLayer.TempRoute = tmppoints;
            }

            private void _SetFontColor(iColor textColor)
            {
            }

            private void _SetFontColor(iColor textColor, params iLabel[] labels)
            {

                foreach (var item in labels)
                {
                    if (item != null)
                    {
                        item.TextColor = textColor;
                    }
                }
            }
        }
    }
}
