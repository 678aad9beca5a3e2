/*
 * Lets the user browse the procedure plates (charts) of one airport and chart type, preview a
 * selected procedure path on the map, and load it into the active flight plan. Only one form is
 * live at a time, reached through the static Instance. Static event handlers hooked in the static
 * constructor forward chart and flight plan changes to that instance. ShowForm closes competing
 * forms, then _ShowForm builds the form on the UI thread and Initialize picks the chart, procedure
 * and path. All previewing and path editing happens in TempFlightPlan, which _SyncTempFlightPlan
 * rebuilds from CurrentState.FlightPlan after each change to the main plan. Form refreshes are
 * coalesced into one _UpdateForm per map paint. Closing with Load checked copies the custom path
 * and procedure into the main plan and reopens the flight plan form or the plates overview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rect = System.Drawing.Rectangle;
using System.Linq;
using SDT = SkiaSharp;

using lorriRo;
using lorriRo.Controls;
using lorriRo.MapLayers;
using Airport = lorriRo.Airport;
using GNSB = Android.Provider.Settings.Global;

namespace lorriRo.Forms
{
    /// <summary>
    /// Modal-style plate browser. Its layout is chosen by orientation in OnConstruct, and its state
    /// is split between per-instance fields and static fields that survive from one opening to the
    /// next.
    /// </summary>
    class BrowsePlatesForm : iForm
    {
        /// <summary>
        /// Set in ShowForm when a flight plan form was closed to make room and the chart's airport
        /// is in the main plan, and reset to false when the form is shown directly. _OnClosed reads
        /// it to reopen the flight plan form, which takes precedence over returning to the plates
        /// overview.
        /// </summary>
        public static bool ShowFlightPlanFormOnClosed = false;
        /// <summary>
        /// Fingerprint of the temp plan (save string plus plates data) last handled by
        /// FlightPlan_AnyFlightPlanChanged; change events that leave this text unchanged are
        /// ignored.
        /// </summary>
        static string s_LastFPData;

        /// <summary>
        /// Creates the temp plan once for the process; every form instance reuses it. In
        /// update-only mode the event hooks are skipped, so none of the static handlers run. The
        /// hooks are never removed in this class, so each handler checks Instance itself.
        /// </summary>
        static BrowsePlatesForm()
        {
            s_TempFlightPlan = new FlightPlan();

            if (Constants.IsUpdateOnlyMode)
                return;

            Charts.GeorefPlateLayer.PlateOverlay.ChartChanged += PlateOverlay_ChartChanged;
            FlightPlan.AnyFlightPlanChanged += FlightPlan_AnyFlightPlanChanged;
            Charts.Menu.ChartSelected += Menu_ChartSelected;
        }

        /// <summary>
        /// A chart picked from the charts menu becomes the active plate. The full-screen or map
        /// decision is re-evaluated because the new chart may have no loadable procedure.
        /// </summary>
        static void Menu_ChartSelected(Charts.FileSet plate)
        {
            _UpdateFormOnPlateChange(plate);

            if (Instance != null)
                Instance._EnsureFullScreenOrMapMode();
        }

        /// <summary>
        /// Reacts only to changes of the live form's temp plan; changes to other plans, including
        /// the main plan, pass through untouched.
        /// </summary>
        static void FlightPlan_AnyFlightPlanChanged(FlightPlan fp, FlightPlan.ChangeEvent evt)
        {
            if (Instance != null && fp == Instance.TempFlightPlan)
            {
                // Repeated change events that leave the serialized plan and plates data identical
                // stop here, so the refit and form update below run once per real change.
                var curFP = fp.ToSaveString(false) + fp.PlatesData;
                if (s_LastFPData != curFP)
                {
                    s_LastFPData = curFP;

                    // A customized previewed procedure keeps the current map framing; otherwise
                    // the map is refit to the changed route after the next render.
                    if (AviationMap.Instance.PreviewedProcedure != null && !AviationMap.Instance.PreviewedProcedure.IsCustomized())
                        Instance._QueueFitPreviewToScreen();

                    // When Load is checked the procedure also lives in the main plan, so a custom
                    // path edited in the temp plan is mirrored there for the current chart.
                    if (Instance._chkLoaded != null && Instance._chkLoaded.Checked)
                    {
                        var path = fp.GetCustomProcPath(Instance.CurrentChart);
                        CurrentState.FlightPlan.SetCustomProcPath(Instance.CurrentChart, path);
                    }

                    Instance._QueueUpdateForm();
                }
            }
        }

        /// <summary>
        /// Chart changes on the georeferenced plate overlay go through the same path as a menu
        /// selection, minus the mode re-evaluation.
        /// </summary>
        static void PlateOverlay_ChartChanged(Charts.GeorefPlateLayer layer)
        {
            _UpdateFormOnPlateChange(layer.CurrentChart);
        }

        /// <summary>
        /// Null plates and a missing instance are ignored. Assigning _activePlate runs its setter,
        /// which swaps cached custom paths before the update is queued.
        /// </summary>
        static void _UpdateFormOnPlateChange(Charts.FileSet plate)
        {
            if (Instance != null && plate != null)
            {
                Instance._activePlate = plate;
                Instance._QueueUpdateForm();
            }
        }

        /// <summary>
        /// Set in Initialize, cleared in _OnClosing when this form closes, and nulled in _ShowForm
        /// when an older form is replaced.
        /// </summary>
        public static BrowsePlatesForm Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Matches by fix identifier: a route waypoint counts if any waypoint of the selected path
        /// has a FixID equal to its short name or its code. Pseudo waypoints never match, and with
        /// no selected path the answer is false.
        /// </summary>
        public bool IsWaypointPartOfSelectedProcedurePath(Waypoint wp)
        {
            if (_selectedPath == null)
                return false;

            if (wp.IsPseudoWaypoint)
                return false;

            foreach (var waypoint in _selectedPath.Waypoints)
            {
                if (waypoint.FixID == wp.ObjectShortName ||
                    waypoint.FixID == wp.ObjectCode)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The preview plan is stored on RouteLayer.TempPlan rather than in this form, so the route
        /// layer draws whatever plan this property holds.
        /// </summary>
        public FlightPlan TempFlightPlan
        {
            get { return RouteLayer.TempPlan; }
            set { RouteLayer.TempPlan = value; }
        }

        /// <summary>
        /// True only while _ShowForm runs Initialize and Show; the finally block clears it even if
        /// either call throws.
        /// </summary>
        public static bool IsInitializingNow
        {
            get;
            private set;
        }

        /// <summary>
        /// Off the main thread the close is deferred to the next tick, and Instance is checked
        /// again there because the form may already be gone. Passing true stops this close from
        /// reopening the plates overview.
        /// </summary>
        public static void HideForm(bool cancelReturnToOverview)
        {
            if (Instance != null)
            {
                if (cancelReturnToOverview)
                    Instance._returnToPlatesOverview = false;

                if (!CurrentState.IsMainThread)
                {
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        if (Instance != null)
                            Instance.Close();
                    });
                }
                else
                    Instance.Close();
            }
        }

        /// <summary>
        /// Order matters. If CloseCompetingForms returns true for the flight plan form or airport
        /// info display, the show is deferred a tick, and the flight plan form is marked to reopen
        /// when the chart's airport is in the main plan. If it returns true for the plates
        /// overview, the overview is reopened on close. Otherwise the remaining competing forms are
        /// closed and the form is shown at once.
        /// </summary>
        public static void ShowForm(Airport.Header airport, Waypoint airportWP, Charts.Type chartType, Charts.FileSet chart, bool autoLoadDefault, bool returnToPlatesOverview)
        {
            if (UI.Instance.AreContextOptionsShowing)
                UI.Instance.HideContextOptions();

            if (CloseCompetingForms(false, FlightPlanForm.ActiveInstance, AirportInfoDisplay.Instance))
            {
                if (chart != null && CurrentState.FlightPlan.FindAirportWaypoint(chart.AirportCode) != null)
                    ShowFlightPlanFormOnClosed = true;

                Platform.Instance.ExecuteOnNextTick(() => _ShowForm(airport, airportWP, chartType, chart, autoLoadDefault, returnToPlatesOverview));
                return;
            }
            if (CloseCompetingForms(false, PlateOverviewForm.ActiveInstance))
                returnToPlatesOverview = true;

            CloseCompetingForms(true);
            ShowFlightPlanFormOnClosed = false;
            _ShowForm(airport, airportWP, chartType, chart, autoLoadDefault, returnToPlatesOverview);
        }
        /// <summary>
        /// Re-invokes itself on the UI thread when called from elsewhere, so the body below runs
        /// only on the UI thread.
        /// </summary>
        public static void _ShowForm(Airport.Header airport, Waypoint airportWP, Charts.Type chartType, Charts.FileSet chart, bool autoLoadDefault, bool returnToPlatesOverview)
        {
            if (!CurrentState.IsUIThread)
            {
                UI.InvokeFromUI("ShowPlateOptionsForm", () => _ShowForm(airport, airportWP, chartType, chart, autoLoadDefault, returnToPlatesOverview));
                return;
            }

            // If there is one replace it.
            if (Instance != null)
            {
                // Clearing the flag first keeps the old form's _OnClosed from opening the plates
                // overview while the new form is coming up.
                Instance._returnToPlatesOverview = false;
                Instance.Close();
                Instance = null;
            }

            UI.Instance.HideContextOptions();
            // Airplane tracking is turned off so the later preview and fit calls decide the map
            // position.
            AviationMap.Instance.TrackingAirplane = false;

            var f = new BrowsePlatesForm();

            // The pager arrow bitmaps are loaded once per process. Compact portrait layouts use
            // the short images and all others the "_Tall" variants; each image is paired with its
            // "_mask" file.
            if (s_LeftArrow == null)
            {
                var compactLayout = Constants.IsCompactLayout && Constants.IsPortraitMode; ;
                var path = Constants.ImagesDir + "ButtonIcons/LeftClickArrow" + (compactLayout ? "" : "_Tall");
                s_LeftArrow = new AlphaBitmap(path + ".png", path + "_mask.png");

                path = Constants.ImagesDir + "ButtonIcons/RightClickArrow" + (compactLayout ? "" : "_Tall");
                s_RightArrow = new AlphaBitmap(path + ".png", path + "_mask.png");
            }

            try
            {
                IsInitializingNow = true;
                f.Initialize(airport, airportWP, chartType, chart, autoLoadDefault, returnToPlatesOverview);
                f.Show();
            }
            finally
            {
                IsInitializingNow = false;
            }
        }

        /// <summary>
        /// Forces an immediate (not queued) form refresh, but only for a visible, undisposed
        /// instance.
        /// </summary>
        public static void RefreshView()
        {
            if (Instance != null && Instance.Visible && !Instance.IsDisposed)
                Instance._UpdateForm("Refresh");
        }

        /// <summary>
        /// Fixed to the plate overlay controller in Initialize; used to show charts outside preview
        /// mode and to reach the overlay layer.
        /// </summary>
        public Charts.Controller Controller;
        public Airport.Header Airport;
        public Waypoint AirportWP;
        public Charts.Type ChartType;
        /// <summary>
        /// The plate selected in this form wins; the controller's chart is the fallback while
        /// _activePlate is null.
        /// </summary>
        public Charts.FileSet CurrentChart { get { return _activePlate ?? Controller.CurrentChart; } }

        /// <summary>
        /// Horizontal gap that _AddButton leaves after each button; both layouts end up with 3.
        /// </summary>
        int _xSpc = 3;

        /// <summary>
        /// Custom procedure path strings keyed by plate UniqueID. The _activePlate setter fills it
        /// when leaving a plate and replays it when returning, so a chosen transition survives
        /// cycling through plates.
        /// </summary>
        Dictionary<string, string> _customPathCache = new Dictionary<string, string>();

        iCheckBox _chkLoaded;
        iButton _btnPlateName;
        iPictureBox _pbPrevPlate;
        iPictureBox _pbNextPlate;
        iLabel _btnPlateName_l1;
        iLabel _btnPlateName_l2;
        iButton _btnTransitionID;
        iPictureBox _pbPrevTrans;
        iPictureBox _pbNextTrans;
        iLabel _btnTransitionID_l1;
        iLabel _btnTransitionID_l2;
        iButton _btnDone;
        iButton _btnLoad;
        iButton _btnRotate;
        iButton _btnMapToggle;
        Charts.Type _lastRenderedChartType;

        /// <summary>
        /// The procedure and path shown on the transition button. They are normally consistent
        /// (_selectedPath.Procedure is _selectedProcedure); _SyncTempFlightPlan checks this before
        /// previewing.
        /// </summary>
        ArincDB.IProcedure _selectedProcedure;
        ArincDB.IProcedurePathSet _selectedPath;

        /// <summary>
        /// Shared preview plan, created by the static constructor and assigned to TempFlightPlan in
        /// each Initialize.
        /// </summary>
        static FlightPlan s_TempFlightPlan;
        bool _returnToPlatesOverview;
        /// <summary>
        /// Starts from the autoLoadDefault argument. While true, every path selection is also
        /// loaded into the main plan through _LoadCurrent; unchecking Load clears it.
        /// </summary>
        bool _autoLoad;
        /// <summary>
        /// When true, _SyncTempFlightPlan reloads the selected path into the temp plan after each
        /// resync, so the preview keeps showing it.
        /// </summary>
        bool _previewCurrentProcedure;
        /// <summary>
        /// The first path loaded into the temp plan runs EnsureReasonableAltitude; later loads only
        /// recompute route data.
        /// </summary>
        bool _hasEnsuredAltitude;
        static AlphaBitmap s_LeftArrow;
        static AlphaBitmap s_RightArrow;
        /// <summary>
        /// ShowPlatesOnMap as it was at Initialize, written back to settings on close. It is
        /// cleared when the user unloads an approach while plates are shown on the map.
        /// </summary>
        bool _wereApproachesShownOnMap;

        /// <summary>
        /// X position of the press on the plate button; mouse moves compare against it to detect a
        /// horizontal swipe.
        /// </summary>
        int _btnPlateDownX;
        /// <summary>
        /// True while a swipe has highlighted one of the plate pager boxes; mouse up reads it to
        /// decide whether to page.
        /// </summary>
        bool _wasPlateBoxHighlighted;

        int _btnTransDownX;
        bool _wasTransBoxHighlighted;

        /// <summary>
        /// Width in pixels of the tap zones at each end of the plate button (_toggleMargin) and the
        /// transition button (_toggleMargin2) that act as previous and next.
        /// </summary>
        int _toggleMargin = 60;
        int _toggleMargin2 = 50;

        /// <summary>
        /// Charts of the current chart's airport and type, filled on first use by CurrentPlateList
        /// and kept for the life of this form.
        /// </summary>
        Charts.ChartList _peerPlates = new Charts.ChartList();

        /// <summary>
        /// The static flag is the user's full-screen preference carried between openings. The
        /// instance flag is the mode in effect, which _EnsureFullScreenOrMapMode may force to true
        /// when the chart's procedure cannot be loaded.
        /// </summary>
        static bool s_IsFullScreenMode = false;
        bool _isFullScreenMode;

        static AlphaBitmap s_IconBack;
        static AlphaBitmap s_IconForward;
        static AlphaBitmap s_IconMapMode;
        static AlphaBitmap s_IconPlateMode;
        static AlphaBitmap s_IconPlateMode_Disabled;
        static AlphaBitmap s_IconOptions;
        static AlphaBitmap s_IconRotate;
        static AlphaBitmap s_IconRotate_Disabled;

        /// <summary>
        /// Process-wide, so the empty-procedure warning in _OnClosed is shown at most once.
        /// </summary>
        static bool s_HasWarnedUserOfEmptyProcedures = false;

        /// <summary>
        /// Procedure of this airport and chart type already in the main plan. _LoadCurrent
        /// unassigns it when a different plate or path is loaded.
        /// </summary>
        ArincDB.ILoadedProcedure _previousLoadedProc;

        /// <summary>
        /// Coalesces fit requests: _QueueFitPreviewToScreen subscribes only while this is false,
        /// and _FitPreviewToScreen clears it.
        /// </summary>
        bool _isFitPreviewToScreenQueued;
        /// <summary>
        /// When true, the next preview fit snaps instead of animating; set on init and on mode
        /// toggles, cleared after every fit.
        /// </summary>
        bool _snapNextPreviewFit;
        /// <summary>
        /// Scale returned by the last FitAreaToScreen; _FitPreviewToScreen compares the current map
        /// scale against a quarter of it.
        /// </summary>
        int _lastPreviewScale;
        /// <summary>
        /// Bounds of the last previewed route section; _OnClosing reuses it to frame the map when
        /// the procedure was loaded.
        /// </summary>
        GeoRectangle _lastPreviewArea;

        BrowsePlatesForm()
            : base(false)
        {
        }

        /// <summary>
        /// Setup sequence: bind this as Instance, resolve the airport waypoint, sync the temp plan,
        /// choose the chart, choose and preview a path, then build controls and pick full-screen or
        /// map mode. It returns early, before any controls exist, when the airport has no charts.
        /// </summary>
        void Initialize(Airport.Header airport, Waypoint airportWP, Charts.Type chartType, Charts.FileSet chart, bool autoLoadDefault, bool returnToPlatesOverview)
        {
            Instance = this;
            Controller = Charts.Controller.PlateOverlay;
            _returnToPlatesOverview = returnToPlatesOverview;
            _wereApproachesShownOnMap = CurrentState.Settings.ShowPlatesOnMap;
            _autoLoad = autoLoadDefault;
            Charts.GeorefPlateLayer.ActiveLayer = Charts.GeorefPlateLayer.PlateOverlay;

            // Without a given waypoint, the waypoint that would receive the procedure is looked up
            // in the main plan, by chart if one was given, else by chart type and airport code.
            if (airportWP == null)
            {
                if (chart != null)
                    airportWP = CurrentState.FlightPlan.FindWaypointToLoadProcedure(chart);
                else
                    airportWP = CurrentState.FlightPlan.FindWaypointToLoadProcedure(chartType, airport.AirportCode.StringValue);
            }
            AirportWP = airportWP;

            // In georeferenced mode the map is centered on a valid airport before the preview
            // takes over.
            if (AviationMap.Instance.IsGeorefMode)
            {
                if (airport.IsValid)
                    AviationMap.Instance.ShowOnMap(airport.Location, false);

                CurrentState.RecordCurrentState("MAP");
            }

            // Mode and temp plan must be in place before _SyncTempFlightPlan, which writes into
            // TempFlightPlan.
            _isFullScreenMode = s_IsFullScreenMode;
            TempFlightPlan = s_TempFlightPlan;

            _previewCurrentProcedure = true;
            _SyncTempFlightPlan("Init");

            // Captured from the main plan before any auto-load, so _LoadCurrent can later unassign
            // what was loaded when the form opened.
            _previousLoadedProc = CurrentState.FlightPlan.GetLoadedAirportProcedure(airport, chartType);

            // Chart precedence: the explicit chart; else the procedure already loaded in the temp
            // plan; else the active layer's chart if it matches airport and type; else the first
            // loadable chart in the airport list; else that list's first chart.
            if (chart != null)
            {
                Airport = chart.Airport;
                ChartType = chart.ChartType;
            }
            else
            {
                Airport = airport;
                ChartType = chartType;

                var loadedProc = TempFlightPlan.GetLoadedAirportProcedure(airport, chartType);
                if (loadedProc != null)
                    chart = loadedProc.Plate;
                else
                {
                    chart = Charts.GeorefPlateLayer.ActiveLayer != null ?
                            Charts.GeorefPlateLayer.ActiveLayer.CurrentChart :
                            null;

                    if (chart == null || chart.Airport != Airport || chart.ChartType != ChartType)
                    {
                        var list = Charts.AirportCharts.GetCharts(airport.AirportCode, airport.State, chartType);
                        if (list.Count > 0)
                        {
                            var found = false;
                            for (int j = 0; j < list.Count; j++)
                            {
                                chart = list[j];
                                if (CurrentState.FlightPlan.CanProcedureBeLoaded(chart))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                                chart = list[0];
                        }
                        else
                        {
                            // With no charts for the type the form closes on the next tick, after
                            // first asking to download when the state's plates are missing.
                            Log.Warn("Can't show PlateOptionsForm for Airport: {0}, {1}", Airport, ChartType);

                            // Check to make sure the plates for this state are downloaded.
                            var info = Charts.AirportCharts.Create(Airport.AirportCode.StringValue, Airport.State);
                            if (info.ArePlatesMissing)
                            {
                                // Ask the user if they want to download.
                                Platform.Instance.ExecuteOnNextTick(() =>
                                {
                                    iMessageBox.HighlightButtonIndex = 2;
                                    var result = iMessageBox.ShowModal(this, "Plates for '" + Airport.State + "' are not downloaded.", "Plates Must be Downloaded", iMessageBox.Buttons.YesNo, "Download Now", "Cancel");
                                    // The form closes whichever button is chosen; only "Download
                                    // Now" starts the update check.
                                    Close();

                                    if (result == iDialogResult.Yes)
                                        lorriRo.Application.MainMenuController.Select_CheckForUpdates(Coordinate.Null, Platform.Instance.MousePosition, null);
                                });

                                return;
                            }

                            Platform.Instance.ExecuteOnNextTick(() => Close());
                            return;
                        }
                    }
                }
            }

            // The loaded chart replaces the listed entry; it becomes the active plate and the
            // overlay's current chart.
            chart = chart.Load() as Charts.FileSet;

            _activePlate = chart;
            Charts.GeorefPlateLayer.ActiveLayer.CurrentChart = chart;

            var proc = ArincDB.Instance.GetProcedureForChart(chart);
            // The plate is shown full screen when the user prefers it or when the chart has no
            // procedure data to draw on the map.
            if (s_IsFullScreenMode || proc == null || proc.IsEmpty)
                Charts.GeorefPlateLayer.ShowFullScreen(chart, Charts.Controller.PlateOverlay);

            var isLoaded = false;
            if (chart != null)
            {
                isLoaded = CurrentState.FlightPlan.IsProcedureLoaded(chart);

                var sharedProc = ArincDB.Instance.GetProcedureForChart(chart);
                var loadedProc = CurrentState.FlightPlan.GetLoadedPlateProcedure(chart);

                // A default path is chosen only when none is selected or it belongs to another
                // plate. With autoLoadDefault it is also loaded straight into the main plan.
                if (_selectedPath == null || _selectedPath.Plate != chart)
                {
                    _SelectDefaultProcedure(sharedProc, loadedProc);

                    if (autoLoadDefault && _selectedPath != null)
                        _selectedPath.LoadToFlightPlan(CurrentState.FlightPlan);
                }
            }

            // An empty procedure that is already loaded has evidently been seen, so the one-time
            // warning is suppressed.
            if (_selectedProcedure != null && _selectedProcedure.IsEmpty && isLoaded)
                s_HasWarnedUserOfEmptyProcedures = true;

            // Controls are built only after chart and path are settled; the _UpdateForm calls made
            // before this return early because the form is not yet showing.
            OnConstruct();

            // The first preview fit snaps instead of animating from wherever the map was.
            _snapNextPreviewFit = true;
            _EnsureFullScreenOrMapMode();

            if (!_isFullScreenMode)
            {
                lorriRo.Application.MapModeController.SetMode("PlateOptsform-Init", AviationMap.ModeType.Preview);
                _QueueFitPreviewToScreen();
            }
        }

        /// <summary>
        /// Rebuilds the temp plan from the main plan: its serialized data without loaded
        /// procedures, its plates data, and each non-empty custom procedure path, all set before
        /// ApplyDataString. Edits made only in the temp plan are discarded by this.
        /// </summary>
        void _SyncTempFlightPlan(string reason)
        {
            TempFlightPlan.DataString = CurrentState.FlightPlan.ToSaveString(false);
            TempFlightPlan.ClearLoadedProcedures();
            TempFlightPlan.PlatesData = CurrentState.FlightPlan.PlatesData;

            // Copy the custom procpaths over.
            foreach (var info in CurrentState.FlightPlan.GetLoadedProcedures())
            {
                if (!string.IsNullOrEmpty(info.CustomPath))
                    TempFlightPlan.SetCustomProcPath(info.Plate, info.CustomPath);
            }

            TempFlightPlan.ApplyDataString(true, false);

            // The selected path is re-previewed only when previewing is on and path and procedure
            // agree.
            if (_previewCurrentProcedure && _selectedPath != null && _selectedPath.Procedure == _selectedProcedure)
                _LoadSelectedPath();
        }

        /// <summary>
        /// Loads the selected path into the temp plan unless the temp plan already holds that exact
        /// path for its plate, so repeated syncs do not reload it each time.
        /// </summary>
        void _LoadSelectedPath()
        {
            var lp = TempFlightPlan.GetLoadedPlateProcedure(_selectedPath.Procedure.Plate);
            if (lp == null || lp.Path != _selectedPath)
            {
                // Load it into the TempFlightPlan so that we can edit it.
                _selectedPath.LoadToFlightPlan(TempFlightPlan);

                if (!_hasEnsuredAltitude)
                {
                    _hasEnsuredAltitude = true;
                    TempFlightPlan.EnsureReasonableAltitude(true);
                }
                else
                    TempFlightPlan.Route.UpdateRouteData();
            }
        }

        /// <summary>
        /// Switches the controller to a chart and records its airport and type as this form's.
        /// </summary>
        void _ShowChart(Charts.FileSet chart)
        {
            Airport = chart.Airport;
            ChartType = chart.ChartType;
            Controller.ShowChart(chart, true);
        }

        /// <summary>
        /// Vertical position for a pager arrow inside a button: it sits 2 or 3 pixels above the
        /// bottom edge. Example: button 70 high, arrow 40 high: (70-40-2)/2 = 14, clamped to 3, so
        /// y = Bottom-3-40.
        /// </summary>
        int _FindRockerImgY(iButton btn, AlphaBitmap abm)
        {
            // Find the location of the images for the pagers.
            int preceedingMargin = (btn.Height - abm.Height - 2) / 2;
            preceedingMargin = MathUtil.Clamp(preceedingMargin, 2, 3);
            return btn.Bottom - preceedingMargin - abm.Height;
        }

        /// <summary>
        /// Icons load first because the layouts use s_IconRotate. Landscape puts the panel at the
        /// right, portrait along the bottom. Pager arrows and swipe handlers are added only when
        /// the arrow bitmaps exist, since the handlers use those picture boxes.
        /// </summary>
        void OnConstruct()
        {
            _LoadIcons();

            if (Constants.IsLandscapeMode)
                _OnConstruct_RightSide();
            else
                _OnConstruct_Bottom();

            if (s_LeftArrow != null)
            {
                int imgY;
                imgY = _FindRockerImgY(_btnPlateName, s_LeftArrow);
                _pbPrevPlate = AddControl(new iPictureBox(new Rect(_btnPlateName.Left + 3, imgY, s_LeftArrow.Width, s_LeftArrow.Height))
                {
                    AlphaBitmap = s_LeftArrow,
                });
                _pbNextPlate = AddControl(new iPictureBox(new Rect(_btnPlateName.Right - s_RightArrow.Width - 2, imgY, s_RightArrow.Width, s_RightArrow.Height))
                {
                    AlphaBitmap = s_RightArrow,
                });

                imgY = _FindRockerImgY(_btnTransitionID, s_LeftArrow);
                _pbPrevTrans = AddControl(new iPictureBox(new Rect(_btnTransitionID.Left + 3, imgY, s_LeftArrow.Width, s_LeftArrow.Height))
                {
                    AlphaBitmap = s_LeftArrow,
                });
                _pbNextTrans = AddControl(new iPictureBox(new Rect(_btnTransitionID.Right - s_RightArrow.Width - 2, imgY, s_RightArrow.Width, s_RightArrow.Height))
                {
                    AlphaBitmap = s_RightArrow,
                });

                _btnPlateName.MouseDown += _btnPlateName_MouseDown;
                _btnTransitionID.MouseDown += _btnTransition_MouseDown;

                _btnPlateName.MouseUp += _btnPlateName_MouseUp;
                _btnTransitionID.MouseUp += _btnTransition_MouseUp;

                _btnPlateName.MouseMove += _btnPlateName_MouseMove;
                _btnTransitionID.MouseMove += _btnTransition_MouseMove;
            }

            _chkLoaded.Click += _chkLoaded_Click;
            _btnDone.Highlighted = false;

            _OnConstruct();

            // The first content fill is queued to after the next paint rather than run now.
            _QueueUpdateForm();
            AviationMap.Instance.SetMapChanged("PlateBrowserShown");
        }

        /// <summary>
        /// Mouse moves on the plate button are measured from the press position; see
        /// _HandleButtonMouseMove.
        /// </summary>
        void _btnPlateName_MouseMove(iControl btn, Point mouseLoc)
        {
            var dx = mouseLoc.X - _btnPlateDownX;
            _HandleButtonMouseMove(dx, _pbPrevPlate, _pbNextPlate, ref _wasPlateBoxHighlighted);
        }

        void _btnTransition_MouseMove(iControl btn, Point mouseLoc)
        {
            var dx = mouseLoc.X - _btnTransDownX;
            _HandleButtonMouseMove(dx, _pbPrevTrans, _pbNextTrans, ref _wasTransBoxHighlighted);
        }

        /// <summary>
        /// A horizontal drag of more than 40 pixels highlights the next box when moving right and
        /// the previous box when moving left. Dropping back within 40 pixels clears the highlight.
        /// Redraws happen only when the highlight turns on or off. Example: press at x=100, move to
        /// x=150 gives dx=50, so the next box lights.
        /// </summary>
        void _HandleButtonMouseMove(int dx, iPictureBox pbPrev, iPictureBox pbNext, ref bool wasBoxHighlighted)
        {
            if (Math.Abs(dx) > 40)
            {
                _ResetToggleBoxes(pbNext, pbPrev);

                if (dx > 0)
                    _HighlightBox(pbNext);
                else
                    _HighlightBox(pbPrev);

                if (!wasBoxHighlighted)
                    DrawnPanel.QuickDraw(_btnPlateName, pbNext, pbPrev);

                wasBoxHighlighted = true;
            }
            else if (wasBoxHighlighted)
            {
                _ResetToggleBoxes(pbNext, pbPrev);
                if (wasBoxHighlighted)
                    DrawnPanel.QuickDraw(_btnPlateName, pbNext, pbPrev);
                wasBoxHighlighted = false;
            }
        }

        /// <summary>
        /// A swipe highlight pages the plates on release. The direction comes from the next box's
        /// BorderPen, which only _HighlightBox sets; all boxes are cleared afterwards.
        /// </summary>
        void _btnPlateName_MouseUp(iControl btn, Point mouseLoc)
        {
            if (_wasPlateBoxHighlighted)
            {
                _wasPlateBoxHighlighted = false;
                // If the Pen is assigned, the loc reflects which one is highlighted.
                _GoNextPlate(_pbNextPlate.BorderPen != null ? 1 : -1);
            }
            _ResetToggleBoxes();
        }

        void _btnTransition_MouseUp(iControl btn, Point mouseLoc)
        {
            if (_wasTransBoxHighlighted)
            {
                _wasTransBoxHighlighted = false;
                // If the Pen is assigned, the loc reflects which one is highlighted.
                _GoNextTransition(_pbNextTrans.BorderPen != null ? 1 : -1);
            }
            _ResetToggleBoxes();
        }

        /// <summary>
        /// A press inside an end zone lights the matching pager box as immediate feedback. dx is
        /// taken from the button's left edge, so with a 60-pixel margin a press 30 pixels in lights
        /// "previous".
        /// </summary>
        void _btnPlateName_MouseDown(iControl btn, Point mouseLoc)
        {
            _btnPlateDownX = mouseLoc.X;

            _ResetToggleBoxes();
            var dx = mouseLoc.X - btn.Left;
            if (dx < _toggleMargin)
                _HighlightBox(_pbPrevPlate);
            else if (dx >= btn.Width - _toggleMargin)
                _HighlightBox(_pbNextPlate);
        }

        /// <summary>
        /// Same as the plate button, but with the 50-pixel transition margin.
        /// </summary>
        void _btnTransition_MouseDown(iControl btn, Point mouseLoc)
        {
            _btnTransDownX = mouseLoc.X;

            _ResetToggleBoxes();
            var dx = mouseLoc.X - btn.Left;
            if (dx < _toggleMargin2)
                _HighlightBox(_pbPrevTrans);
            else if (dx >= btn.Width - _toggleMargin2)
                _HighlightBox(_pbNextTrans);
        }

        /// <summary>
        /// Clears all four pager boxes, plate and transition alike.
        /// </summary>
        void _ResetToggleBoxes()
        {
            _ResetToggleBoxes(_pbNextPlate, _pbNextTrans, _pbPrevPlate, _pbPrevTrans);
        }

        /// <summary>
        /// A null BorderPen is what the mouse-up handlers read as "not highlighted".
        /// </summary>
        void _ResetToggleBoxes(params iPictureBox[] pbList)
        {
            foreach (var pb in pbList)
            {
                pb.BorderPen = null;
                pb.BackgroundBrush = null;
            }
        }

        void _HighlightBox(iPictureBox pb)
        {
            pb.BorderPen = iPens.Red_Width4;
            pb.BackgroundBrush = iBrushes.White;
        }

        /// <summary>
        /// Landscape layout: a 300-pixel-wide panel at the bottom right with a tall plate button, a
        /// transition button, and a row of Load, Rot, Map and Close. Compact example: row height
        /// 64, top label (int)(0.42*64) = 26, lower label 64-26+3 = 41, form height 2*4+2*3+3*64+30
        /// = 236.
        /// </summary>
        void _OnConstruct_RightSide()
        {
            _xSpc = 3;
            var labelHeight = Constants.IsCompactLayout ? 76 : 96;

            int m1Height = (int)(0.54 * iButton.StandardHeight);
            int m2Height = labelHeight - m1Height;
            var btnHeight2 = Constants.IsCompactLayout ? 64 : 70;

            int m1Height2 = (int)(0.42 * btnHeight2);
            int m2Height2 = btnHeight2 - m1Height2 + 3;

            var btnHeight = btnHeight2;
            m1Height = m1Height2;
            m2Height = m2Height2;

            int border = 4;
            int x = _xSpc;
            int width = 300;
            var formHeight = 2 * border + 2 * _xSpc + 3 * btnHeight + 30;
            var formY = Constants.Height - formHeight;
            var formX = Constants.Width - width;

            ConfigureMoveableDialog(formX, formY, width, formHeight);

            int y = 4;

            // Plate btns
            {
                x = border;
                _btnPlateName = AddControl(new iButton("", new Rect(x, y, width - 2 * x, btnHeight + 30), _btnPlateName_Click));
                _btnPlateName_l1 = AddControl(new iLabel("---", new Rect(x, y, _btnPlateName.Width, m1Height), 0)
                {
                    TextColor = iColors.UI.TextLink,
                });
                _btnPlateName_l1.IsTextCentered = true;

                // The second label is inset 25 pixels on each side so its text stays clear of the
                // pager arrows at the button edges.
                var mm = 25;
                var ww = _btnPlateName.Width - 2 * mm;
                _btnPlateName_l2 = AddControl(new iLabel("---", new Rect(x + mm, _btnPlateName_l1.Bottom - 5, ww, m2Height + 30), 0)
                {
                    IsTextCentered = true,
                    TextLineSpacing = 0.92f,
                    TextColor = iColors.UI.TextLink,
                    BaseFont = iFonts.Tahoma16Bold,
                });
            }

            // Quarter of the inner width. Example: (300-8-9)/4 = 70; the Close button then takes
            // whatever remains up to the plate button's right edge.
            var buttonWidth = (width - 2 * border - 3 * _xSpc) / 4;
            y = _btnPlateName.Bottom + _xSpc;

            // TransID btns
            {
                x = border;
                _btnTransitionID = AddControl(new iButton("", new Rect(x, y, width - 2 * x, btnHeight2), _btnTransID_Click));
                _btnTransitionID_l1 = AddControl(new iLabel("Transition:", new Rect(x, y, _btnTransitionID.Width, m1Height2), 0)
                {
                    IsTextCentered = true,
                    TextColor = iColors.UI.TextLink,
                });

                var mm = 25;
                var ww = _btnTransitionID.Width - 2 * mm;
                _btnTransitionID_l2 = AddControl(new iLabel("---", new Rect(x + mm, _btnTransitionID_l1.Bottom - 5, ww, m2Height), 0)
                {
                    IsTextCentered = true,
                    TextColor = iColors.UI.TextLink,
                    BaseFont = iFonts.Tahoma16Bold,
                });
            }

            y = _btnTransitionID.Bottom + _xSpc;
            x = border;

            {
                _chkLoaded = AddControl(new iCheckBox("", null, new Rect(x + 8, y - 1, 60, btnHeight2 + 2), "Load")
                {
                    ImageLeftMargin = 0,
                    SelectionRectangleLeftMargin = 0,
                    TextIndent = 0,
                    TextIndentOffset = 0,
                });
                x = _chkLoaded.Right + _xSpc;
                _btnRotate = _AddButton("Rot", s_IconRotate, buttonWidth, btnHeight2, y, ref x, _btnRotate_Click);
                _btnMapToggle = _AddButton("Map\nMode", null, buttonWidth, btnHeight2, y, ref x, _btnMapToggle_Click);
                var lastWidth = _btnPlateName.Right - x;
                _btnDone = _AddButton("Close", null, lastWidth, btnHeight2, y, ref x, _btnDone_Click);

                _btnDone.TextLineSpacing = 99;

                x = border;
                y = _btnMapToggle.Bottom + _xSpc;
            }
        }

        /// <summary>
        /// Portrait layout: a panel at most 560 pixels wide in two rows, the plate button on top
        /// with Load, Close, Rot, Map and the transition button below. Row height is 1.28 standard
        /// button heights, at least 56. Example with standard height 50: 64, top label 26, lower
        /// label 64-26+5 = 43, form height 3+64+5+64+5 = 141.
        /// </summary>
        void _OnConstruct_Bottom()
        {
            var btnHeight = (int)(iButton.StandardHeight * 1.28);
            if (btnHeight < 56)
                btnHeight = 56;

            var mHeight = (int)(0.42 * btnHeight);
            var xHeight = btnHeight - mHeight + 5;
            var zHeight = btnHeight + 5 - 5;

            var width = Constants.Width < 560 ? Constants.Width : 560;
            var x = 3;
            var y = 3;

            var formHeight = 1 * y + btnHeight + 5 + zHeight + 5;
            var formY = Constants.Height - 1 - formHeight;
            var formX = Constants.Width - width;

            ConfigureMoveableDialog(formX, formY, width, formHeight);

            y = 4;

            // Plate btns
            {
                x = 3;
                x++;
                _btnPlateName = AddControl(new iButton("", new Rect(x, y, width - x - 3 - 2, btnHeight), _btnPlateName_Click));
                _btnPlateName_l1 = AddControl(new iLabel("---", new Rect(x, y, _btnPlateName.Width, mHeight), 0)
                {
                    TextColor = iColors.UI.TextLink,
                });
                _btnPlateName_l1.IsTextCentered = true;

                var mm = 25;
                var ww = _btnPlateName.Width - 2 * mm;
                _btnPlateName_l2 = AddControl(new iLabel("---", new Rect(x + mm, _btnPlateName_l1.Bottom - 6, ww, xHeight), 0)
                {
                    IsTextCentered = true,
                    TextColor = iColors.UI.TextLink,
                    BaseFont = iFonts.Tahoma16Bold,
                });
            }

            x = 3 + 3;
            y = _btnPlateName.Bottom + 5;

            // TransID btns
            {
                _chkLoaded = AddControl(new iCheckBox("", null, new Rect(x, y - 3, 60, btnHeight + 2), "Load")
                {
                    ImageLeftMargin = 0,
                    SelectionRectangleLeftMargin = 0,
                    TextIndent = 0,
                    TextIndentOffset = 0,
                });

                x = _chkLoaded.Right + 3;
                // One sixth of the space right of the checkbox. Example at width 560: plate right
                // edge 555, x = 69, size (555-69)/6 = 81; Close gets 87, Rot and Map 81 each, and
                // the transition button fills the rest (223 pixels).
                var buttonSize = (_btnPlateName.Right - x) / 6;

                _btnDone = _AddButton("Close", null, buttonSize + 6, btnHeight, y, ref x, _btnDone_Click);
                _btnRotate = _AddButton("Rot", s_IconRotate, buttonSize, btnHeight, y, ref x, _btnRotate_Click);
                _btnMapToggle = _AddButton("Map", null, buttonSize, btnHeight, y, ref x, _btnMapToggle_Click);

                x += 5;

                _btnTransitionID = AddControl(new iButton("", new Rect(x, y, width - x - 5, btnHeight), _btnTransID_Click));
                var mm = 25;
                var ww = _btnTransitionID.Width - 2 * mm;
                _btnTransitionID_l1 = AddControl(new iLabel("Transition:", new Rect(x, y, _btnTransitionID.Width, mHeight), 0)
                {
                    IsTextCentered = true,
                    TextColor = iColors.UI.TextLink,
                });
                _btnTransitionID_l2 = AddControl(new iLabel("---", new Rect(x + mm, _btnTransitionID_l1.Bottom - 6, ww, xHeight), 0)
                {
                    IsTextCentered = true,
                    TextColor = iColors.UI.TextLink,
                    BaseFont = iFonts.Tahoma16Bold,
                });

                buttonSize = (_btnTransitionID.Width - 3) / 2;
                x = _btnTransitionID.Left;
            }
        }

        /// <summary>
        /// Loads the toolbar icons once per process. Disabled icons reuse the alpha factors of
        /// their enabled icon, and landscape picks the "CC" rotate image.
        /// </summary>
        void _LoadIcons()
        {
            if (s_IconBack == null)
            {
                s_IconBack = _LoadBitmap("Back");
                s_IconForward = _LoadBitmap("Forward");
                s_IconMapMode = _LoadBitmap("Map");
                s_IconOptions = _LoadBitmap("Options");

                s_IconPlateMode = _LoadBitmap("Plates");
                s_IconPlateMode_Disabled = _LoadBitmap("Plates_Disabled");
                s_IconPlateMode_Disabled.AlphaFactors = s_IconPlateMode.AlphaFactors;

                var ccSuffix = Constants.IsLandscapeMode ? "CC" : "";
                s_IconRotate = _LoadBitmap("Rotate" + ccSuffix);
                s_IconRotate_Disabled = _LoadBitmap("Rotate" + ccSuffix + "_Disabled");
                s_IconRotate_Disabled.AlphaFactors = s_IconRotate.AlphaFactors;
            }
        }

        /// <summary>
        /// The mask name drops "_Disabled", so a disabled icon shares its enabled icon's mask.
        /// Example: "Plates_Disabled" loads ButtonPlates_Disabled.png with ButtonPlates_mask.png.
        /// </summary>
        AlphaBitmap _LoadBitmap(string buttonName)
        {
            return new AlphaBitmap(Constants.ImagesDir + "ButtonIcons/Button" + buttonName + ".png", Constants.ImagesDir + "ButtonIcons/Button" + buttonName.Replace("_Disabled", "") + "_mask.png");
        }

        /// <summary>
        /// Adds a button at x and advances x past it plus _xSpc, so consecutive calls lay out a row
        /// left to right.
        /// </summary>
        iButton _AddButton(string text, AlphaBitmap bitmap, int width, int height, int y, ref int x, Action<iControl, Point> clickHandler)
        {
            var btn = AddControl(new iButton(text, new Rect(x, y, width, height), clickHandler));
            btn.Bitmap = bitmap;
            x = btn.Right + _xSpc;
            return btn;
        }

        /// <summary>
        /// Clears Instance only if it still refers to this form, since a newer form may have
        /// replaced it. With Load checked the map is framed on the last preview area; otherwise, on
        /// the next tick, on the bounds of the whole temp route.
        /// </summary>
        protected override void _OnClosing()
        {
            if (Instance == this)
                Instance = null;

            RouteLayer.ShowRouteAltitudes = false;

            CurrentState.App.GoBackToMapMode(Charts.Controller.ActiveLayer, false);

            if (_chkLoaded != null && _chkLoaded.Checked)
            {
                AviationMap.Instance.FitAreaToScreen(_lastPreviewArea, 2.5, true);
            }
            else
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    var list = new List<Coordinate>(TempFlightPlan.Route.Count);
                    foreach (var wp in TempFlightPlan.Route)
                        list.Add(wp.Location);
                    var gr = GeoRectangle.FromPoints(list.ToArray());
                    AviationMap.Instance.FitAreaToScreen(gr, 3, true);
                });
            }

            base._OnClosing();
        }

        /// <summary>
        /// With Load checked and a path selected, the temp plan's custom path and the path itself
        /// are applied to the main plan. Airways adjoining the procedure are reloaded from the real
        /// waypoints just before its first and just after its last waypoint.
        /// </summary>
        protected override void _OnClosed()
        {
            // Clear the location of interest on the map.
            CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null, "PlateOpt-Closed");

            if (_chkLoaded != null && _chkLoaded.Checked && _selectedPath != null)
            {
                var path = TempFlightPlan.GetCustomProcPath(_selectedPath.Plate);
                CurrentState.FlightPlan.SetCustomProcPath(_selectedPath.Plate, path);

                // If the user checked the option, then add the procedure to the current fltpln.
                var newProc = _selectedPath.LoadToFlightPlan(CurrentState.FlightPlan);

                CurrentState.FlightPlan.EnsureReasonableAltitude(true);

                // Ensure there's a path back up to airway.
                if (newProc != null && newProc.Waypoints.Count > 0)
                {
                    var prevWp = newProc.FirstWaypoint.PreviousRealWaypoint;
                    if (prevWp != null && prevWp.AirwayOwner != null)
                        prevWp.AirwayOwner.ReloadWithDefaultPath(false);

                    var nextWp = newProc.Waypoints[newProc.Waypoints.Count - 1].NextRealWaypoint;
                    if (nextWp != null && nextWp.AirwayOwner != null)
                        nextWp.AirwayOwner.ReloadWithDefaultPath(true);
                }
            }

            base._OnClosed();

            // The history timeout that _GoNextPlate pushes ahead is reset to zero so the last
            // chart shown is added to history now.
            if (_lastChart != null)
            {
                _lastChart.HistoryIgnoreTimeout = Time.Zero;
                CurrentState.App.AddToHistory(_lastChart);
            }

            // Deferred work: restore the plates-on-map setting, show a loaded approach chart on
            // the map when plates were shown before, warn once about an empty loaded procedure (or
            // show the IFR disclaimer), then reopen the flight plan form, which takes precedence
            // over the plates overview.
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                CurrentState.Settings.ShowPlatesOnMap = _wereApproachesShownOnMap;
                CurrentState.Settings.Save();

                if (_wereApproachesShownOnMap && CurrentChart != null && CurrentChart.ChartType == Charts.Type.Approach && Charts.Controller.LastChartShown != CurrentChart && _chkLoaded.Checked)
                {
                    Charts.Controller.SetMapModeToChart(CurrentChart);
                }

                CurrentState.App.PositionControls();
                CurrentState.App.SetComponentVisibility();

                if (_chkLoaded != null && _chkLoaded.Checked && _selectedProcedure != null)
                {
                    if (!s_HasWarnedUserOfEmptyProcedures && _selectedProcedure.IsEmpty)
                    {
                        s_HasWarnedUserOfEmptyProcedures = true;
                        iMessageBox.ShowModal(null, "The " + _selectedProcedure.PlateType.ToString() + " you have loaded does not have associated procedure data or waypoints provided by the FAA.  This plate will show up in your Flight Plan, but will have no waypoints associated with it.  If you want to add the associated waypoints, you can do this manually on the map and altitude planner.", "Plate Procedure is Missing");
                    }
                    else
                        TempFlightPlan.ShowIFRDisclaimer(false);
                }

                if (_returnToPlatesOverview || ShowFlightPlanFormOnClosed)
                {
                    if (ShowFlightPlanFormOnClosed)
                        UI.Instance.ShowFlightPlanForm(false);
                    else
                        UI.Instance.ShowPlateOverviewForm();
                }
            });
        }

        protected override bool _OnShowing()
        {
            return base._OnShowing();
        }

        /// <summary>
        /// Plates on the map are turned on while a plate is selected; _OnClosed restores the
        /// setting captured at Initialize.
        /// </summary>
        protected override void _OnShown()
        {
            if (!CurrentState.Settings.ShowPlatesOnMap && Charts.Controller.ActiveLayer.IsPlateSelected)
                CurrentState.Settings.ShowPlatesOnMap = true;

            base._OnShown();

            RouteLayer.ShowRouteAltitudes = true;

            Platform.Instance.ExecuteOnNextTick(() =>
            {
                CurrentState.App.PositionControls();
                CurrentState.App.SetComponentVisibility();
                CurrentState.App.SetupInstruments(null, false, "PlateOptionsShown");
            });

            if (!_isFullScreenMode)
                _QueueFitPreviewToScreen();
        }

        void _btnLoad_Click(iControl btn, Point mousePos)
        {
        }

        /// <summary>
        /// With a procedure loaded, the main plan gets a reasonable altitude and is saved before
        /// the deferred close. Non-georef plate mode also returns to map mode on the following
        /// tick.
        /// </summary>
        void _btnDone_Click(iControl btn, Point mousePos)
        {
            if (_chkLoaded.Checked && _activePlate != null)
            {
                CurrentState.FlightPlan.EnsureReasonableAltitude(true);
                CurrentState.FlightPlan.SaveActive();
            }

            Platform.Instance.ExecuteOnNextTick(() => Close());

            if (AviationMap.Instance.IsNonGeorefPlatesMode)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    CurrentState.App.GoBackToMapMode(Charts.Controller.ActiveLayer, false);
                });
            }
        }

        /// <summary>
        /// Leaving full screen caches the plate cropping first. The static preference is flipped,
        /// so the next opening starts in the same mode.
        /// </summary>
        void _btnMapToggle_Click(iControl btn, Point mousePos)
        {
            if (_isFullScreenMode)
                Charts.CachePlateCropping(CurrentChart);

            _snapNextPreviewFit = true;

            s_IsFullScreenMode = !s_IsFullScreenMode;
            _EnsureFullScreenOrMapMode();
            _UpdateForm("MapToggle");
        }

        /// <summary>
        /// Applies the full-screen preference. Map mode is overridden to full screen when the chart
        /// has no non-empty loaded procedure and cannot be loaded. From non-georef plate mode, map
        /// mode switches to Preview at zero rotation; otherwise full screen shows the plate and
        /// fits it, and map mode queues a preview fit.
        /// </summary>
        void _EnsureFullScreenOrMapMode()
        {
            _isFullScreenMode = s_IsFullScreenMode;

            var chart = CurrentChart;
            var loadedProc = TempFlightPlan.GetLoadedPlateProcedure(chart);

            AviationMap.Instance.PreviewedProcedure = loadedProc;

            // Ensure that a non-loadable proc won't try to go through the plate path.
            if (!_isFullScreenMode)
            {
                if (loadedProc == null || loadedProc.IsEmpty)
                    if (!TempFlightPlan.CanProcedureBeLoaded(chart))
                        _isFullScreenMode = true;
            }

            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
            {
                if (!_isFullScreenMode)
                {
                    lorriRo.Application.MapModeController.SetMode("PlateOptsform-EnsureFSMM", AviationMap.ModeType.Preview);
                    AviationMap.Instance.Rotation = Angle.Zero;
                    _QueueFitPreviewToScreen();
                }
                else
                    _FitPlateToScreen(true);
            }
            else
            {
                if (_isFullScreenMode)
                {
                    Charts.GeorefPlateLayer.ShowFullScreen(_activePlate, Charts.Controller.ActiveLayer.Controller);
                    _FitPlateToScreen(true);
                }
                else
                {
                    _QueueFitPreviewToScreen();
                }
            }
        }

        /// <summary>
        /// Queues the full-screen plate fit and marks the map for redraw; useCropCache chooses
        /// whether a cached crop may be reused.
        /// </summary>
        void _FitPlateToScreen(bool useCropCache)
        {
            Charts.Controller.QueueFitFullScreenPlateToScreen(CurrentChart, useCropCache);
            AviationMap.Instance.SetMapChanged("FitPlateToScreen");
        }

        /// <summary>
        /// Ignored in Preview mode. Rotation that is not a multiple of 90 degrees snaps to 0;
        /// otherwise it steps by -90 in landscape and +90 in portrait. Example: 45 goes to 0, and
        /// 90 in landscape goes to 0. The crop cache is cleared, so the refit does not use it.
        /// </summary>
        void _btnRotate_Click(iControl btn, Point mousePos)
        {
            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview)
                return;

            CurrentState.AviationMap.TrackingAirplane = false;
            CurrentState.Settings.SetMapOrientation("PlateOptFrm-RotateClick", Map.OrientationMode.Custom);

            Charts.ClearPlateCroppingCache(CurrentChart);

            if (CurrentState.AviationMap.Rotation.Degrees % 90 != 0)
                CurrentState.AviationMap.Rotation = Angle.FromDegrees(0);
            else if (Constants.IsLandscapeMode)
                CurrentState.AviationMap.RotateBy(-90);
            else
                CurrentState.AviationMap.RotateBy(90);

            CurrentState.AviationMap.SetMapChanged("PlateRotateClick");
            _FitPlateToScreen(false);
        }

        /// <summary>
        /// Toggles pinning of the current plate in the main plan, resyncs the temp plan and
        /// refreshes at once.
        /// </summary>
        void _TogglePinningForCurrentPlate(Coordinate coord, Point mouseLoc, Charts.FileSet chart)
        {
            CurrentState.FlightPlan.TogglePlatePinning(CurrentChart);
            _SyncTempFlightPlan("TogglePin");

            _UpdateForm("TogglePinning");
        }

        /// <summary>
        /// Closes the form, recenters a normal map on the airport when EnsureNormalMapMode returns
        /// true, and opens its context options.
        /// </summary>
        void _ViewAirportInformation(Coordinate coord, Point mouseLoc, Airport.Header airport)
        {
            Close();
            mouseLoc = Platform.Instance.MousePosition;

            if (CurrentState.AviationMap.EnsureNormalMapMode())
                CurrentState.AviationMap.SetModifiedCenterLocation(airport.Location);

            UI.Instance.ShowContextOptions(airport.Location, airport, false);
        }

        /// <summary>
        /// Closes the form and opens the opacity form for the controller's chart class.
        /// </summary>
        void _SetOpacity(Coordinate coord, Point mouseLoc, object tag)
        {
            Close();
            Charts.GeorefPlateLayer.OpacityFormChartClass = Controller.CurrentChart.ChartClassNamePlural;
            UI.Instance.ShowOpacityForm(Controller.Layer);
        }

        void _btnAirportCode_Click(iControl btn, Point mousePos)
        {
            Charts.Menu.SelectOtherAirports(Coordinate.Null, mousePos, CurrentChart.Airport);
        }

        /// <summary>
        /// Example: third of twelve plates shows "(3 of 12)"; from the tenth onward (index above 8)
        /// the shorter "/" form is used, as in "(10/12)".
        /// </summary>
        void _SetPlateNameText()
        {
            var current = CurrentChart;
            var nn = current.NiceName;

            var sep = CurrentIndex > 8 ? "/" : " of ";
            _btnPlateName_l1.Text = current.AirportCode + " - " + current.ChartClassName + " (" + (CurrentIndex + 1) + sep + CurrentPlateList.Count + ")";
            _btnPlateName_l2.Text = current.NiceName;
        }

        /// <summary>
        /// Any loaded procedure for the plate is unloaded before pinning toggles; previewing then
        /// follows the new pin state.
        /// </summary>
        void _chkPinned_Click(iControl btn, Point mousePos)
        {
            var curLP = CurrentState.FlightPlan.GetLoadedPlateProcedure(CurrentChart);
            if (curLP != null)
                _Unload(curLP);

            CurrentState.FlightPlan.TogglePlatePinning(CurrentChart);
            _previewCurrentProcedure = CurrentState.FlightPlan.IsPlatePinned(CurrentChart);
            _SyncTempFlightPlan("PinClick");
        }

        /// <summary>
        /// The checkbox is reset here and set from the actual loaded state by the next _UpdateForm.
        /// Unloading also turns off auto-load, preview and pinning, and stops approaches being
        /// re-shown on the map after close.
        /// </summary>
        void _chkLoaded_Click(iControl cb, Point mousePos)
        {
            var isLoaded = CurrentState.FlightPlan.GetLoadedPlateProcedure(CurrentChart);

            _chkLoaded.Checked = false;

            if (isLoaded != null)
            {
                _autoLoad = false;
                _previewCurrentProcedure = false;
                _Unload(isLoaded);

                CurrentState.FlightPlan.SetPlatePinning(false, isLoaded.Plate, false, false);

                if (isLoaded.PlateType == Charts.Type.Approach && CurrentState.Settings.ShowPlatesOnMap)
                    _wereApproachesShownOnMap = false;
                _SyncTempFlightPlan("LoadClick");
            }
            else
            {
                _LoadCurrent();
            }
        }

        /// <summary>
        /// Loads the selected path into the main plan, then resyncs, re-evaluates the mode and
        /// refreshes. Without a selected path only those final steps run.
        /// </summary>
        void _LoadCurrent()
        {
            CurrentState.FlightPlan.SetIgnoreAllAtitudesIfDefault(false);
            _previewCurrentProcedure = true;

            if (_selectedPath != null)
            {
                var toloadWP = CurrentState.FlightPlan.FindWaypointToLoadProcedure(CurrentChart);
                // An approach needs a landing at its load waypoint, so landing is toggled on when
                // the waypoint is not yet an airport landing.
                if (toloadWP != null && CurrentChart.ChartType == Charts.Type.Approach && !toloadWP.IsAirportLanding)
                    FlightPlan.Select_ToggleLanding(Coordinate.Null, Platform.Instance.MousePosition, toloadWP);

                // Unload the previous procedure for this type if one has been attached.
                if (_previousLoadedProc != null)
                {
                    // The earlier procedure is unassigned and unpinned only when it differs in
                    // plate or path from what is being loaded.
                    if (_previousLoadedProc.Plate != CurrentChart || _previousLoadedProc.Path != _selectedPath)
                    {
                        _previousLoadedProc.UnAssign("UnloadPrev", false);
                        CurrentState.FlightPlan.SetPlatePinning(false, _previousLoadedProc.Plate, false, false);
                    }
                }

                // Copy the proc info over to the main fltpln.
                var path = TempFlightPlan.GetCustomProcPath(CurrentChart);
                CurrentState.FlightPlan.SetCustomProcPath(CurrentChart, path);

                _selectedPath.LoadToFlightPlan(CurrentState.FlightPlan);
                CurrentState.FlightPlan.SetPlatePinning(true, CurrentChart, false, true);

                // Recorded so a later load can replace this one.
                _previousLoadedProc = CurrentState.FlightPlan.GetLoadedPlateProcedure(CurrentChart);

                AviationMap.Instance.SetMapChanged("ProcedureLoaded");
                CurrentState.App.SaveCurrentFlightPlan();
            }
            _SyncTempFlightPlan("LoadCurrent");

            _EnsureFullScreenOrMapMode();
            _UpdateForm("LoadCurrent");
        }

        /// <summary>
        /// Unassigns the procedure, rebuilds the temp plan, saves, and raises a ProcedureToggled
        /// change so other listeners see the unload.
        /// </summary>
        void _Unload(ArincDB.ILoadedProcedure proc)
        {
            proc.UnAssign("OptionsUnload", true); // Pass on the CustomPath;
            _SyncTempFlightPlan("Unload");

            CurrentState.App.SaveCurrentFlightPlan();

            CurrentState.FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.ProcedureToggled, null));
            AviationMap.Instance.SetMapChanged("ProcedureUnloaded");
        }

        /// <summary>
        /// At most one fit is pending. It runs after the next map render, with quick drawing forced
        /// until then.
        /// </summary>
        void _QueueFitPreviewToScreen()
        {
            if (!_isFitPreviewToScreenQueued)
            {
                CurrentState.AviationMap.QuickDrawMode = true;
                CurrentState.App.ForceNextQuickDraw = true;
                _isFitPreviewToScreenQueued = true;
                AviationMap.Instance.OnMapRenderAfterNext += _FitPreviewToScreen;
            }
        }

        /// <summary>
        /// Frames the previewed procedure in Preview mode. It collects route points whose procedure
        /// owner is the selected path at the same airport, plus the waypoint right after such a
        /// point, and adds the landing airport. The whole route is used only when fewer than two
        /// points result and nothing was framed before.
        /// </summary>
        void _FitPreviewToScreen()
        {
            _isFitPreviewToScreenQueued = false;
            if (AviationMap.Instance.MapModeType != AviationMap.ModeType.Preview)
                return;

            var pts = new List<Coordinate>(TempFlightPlan.Route.Count);
            var allPts = new List<Coordinate>(TempFlightPlan.Route.Count);
            bool backIntoAirway = false;

            foreach (var wp in TempFlightPlan.Route)
            {
                allPts.Add(wp.Location);

                if (backIntoAirway ||
                    (wp.ProcedureOwner != null &&
                     _selectedPath != null &&
                     wp.ProcedureOwner.Plate.AirportCode == _selectedPath.Procedure.Plate.AirportCode &&
                     (wp.ProcedureOwner.Path == _selectedPath ||
                      (wp.PreviousWaypoint != null &&
                       wp.PreviousWaypoint.ProcedureOwner != null &&
                       wp.PreviousWaypoint.ProcedureOwner.Path == _selectedPath)
                     )
                    )
                )
                {
                    pts.Add(wp.Location);
                }
            }
            if (_selectedProcedure != null)
            {
                var landingWP = TempFlightPlan.FindAirportWaypoint(_selectedProcedure.Plate.AirportCode);
                if (landingWP != null && !pts.Contains(landingWP.Location))
                    pts.Add(landingWP.Location);
            }

            if (pts.Count < 2 && _lastPreviewArea.IsNull)
                pts = allPts;

            // The stored area changes only with at least two points, or when there is no earlier
            // area to keep.
            if (pts.Count >= 2 || _lastPreviewArea.IsNull)
            {
                var gr = new GeoRectangle(pts, false);
                if (gr != _lastPreviewArea)
                {
                    _lastPreviewArea = gr;
                    CurrentState.App.ForceNextQuickDraw = true;
                    CurrentState.AviationMap.QuickDrawMode = true;
                }
            }
            // When the map scale is below a quarter of the last fitted scale (last 4000, so under
            // 1000), no new fit is made. Quick draw ends, a full render is forced, and a second
            // redraw is scheduled 700 ms later.
            if (AviationMap.Instance.Scale < _lastPreviewScale >> 2)
            {
                var avmap = AviationMap.Instance;
                avmap.QuickDrawMode = false;
                CurrentState.App.ForceNextQuickDraw = false;
                avmap.ImageManager.EarliestTimeToCombine = Time.Zero;
                AviationMap.ClearEarliestTimeForNextRender("ZoomAnimComplete");
                avmap.SetMapChanged("FitAreaToScreen");
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), () =>
                {
                    avmap.SetMapChanged("FitAreaToScreenDelayed");
                });
            }
            else
                _lastPreviewScale = AviationMap.Instance.FitAreaToScreen(_lastPreviewArea, 1.42, _snapNextPreviewFit);

            // Later fits animate; the previewed procedure is refreshed from the temp plan after
            // every fit.
            _snapNextPreviewFit = false;
            AviationMap.Instance.PreviewedProcedure
                = TempFlightPlan.GetLoadedPlateProcedure(CurrentChart);
        }

        /// <summary>
        /// Linear search of the plate list by UniqueID; -1 when the current chart is not in the
        /// list.
        /// </summary>
        int CurrentIndex
        {
            get
            {
                var list = CurrentPlateList;

                var index = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].UniqueID == CurrentChart.UniqueID)
                        return i;
                }
                return index;
            }
        }

        /// <summary>
        /// Moves through the plate list with wraparound. Example with five plates: index 4+1
        /// becomes 0, and 0-1 becomes 4; a current index of -1 with -1 also wraps to 4. The new
        /// name is drawn at once, before the slower plate switch.
        /// </summary>
        void _GoNextPlate(int increment)
        {
            var mode = AviationMap.Instance.MapModeType;

            _previewCurrentProcedure = true;
            var list = CurrentPlateList;
            if (list.Count < 1)
                return;

            var index = CurrentIndex + increment;

            if (index >= list.Count)
                index = 0;
            else if (index < 0)
                index = list.Count - 1;

            // Ensure that the user can see where they are getting taken.

            var plate = list[index];
            if (plate != null)
                plate.HistoryIgnoreTimeout = Time.ApplicationTime + Time.FromMilliseconds(2000);

            _btnPlateName_l2.Text = plate.NiceName;
            DrawnPanel.QuickDraw(_btnPlateName_l2);
            _SetActivePlate(IsPreviewMode, plate);

            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview)
            {
                AviationMap.Instance.PreviewedProcedure
                    = TempFlightPlan.GetLoadedPlateProcedure(
                        CurrentChart);
                _QueueFitPreviewToScreen();
            }
        }

        bool IsPreviewMode { get { return AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview; } }

        void _UpdateFormIfChanged()
        {
            if (Controller.CurrentChart != _lastChart)
                _UpdateForm("IfChanged");
        }

        /// <summary>
        /// Appends a waypoint for the airport to the temp plan when none exists and the code
        /// resolves to a valid airport; otherwise the plan is left as it is.
        /// </summary>
        void _EnsureAirportIsInFlightPlan(string airportCode)
        {
            var wp = TempFlightPlan.FindAirportWaypoint(airportCode);

            if (wp == null)
            {
                var ah = NavDB.Find.AirportByCode(airportCode);
                if (ah.IsValid)
                {
                    wp = new Waypoint(TempFlightPlan.Route);
                    wp.AssociateToAirport(ah);
                    TempFlightPlan.AppendRoutePoint(wp, true);
                }
            }
        }

        /// <summary>
        /// Chooses the path for the current chart: a path loaded in the main plan wins; with no
        /// procedure the selection is cleared; otherwise the shortest path from the load waypoint
        /// is found, passing the previous path's FullID as the custom path. effectsFullScreenMode
        /// records whether the procedure changed, which triggers a mode re-check.
        /// </summary>
        void _SelectDefaultProcedure(ArincDB.IProcedure proc, ArincDB.ILoadedProcedure lp)
        {
            TempFlightPlan.UnAssignCompetingProcedure(CurrentChart, false);
            TempFlightPlan.Route.SetCorrectIndices();

            bool effectsFullScreenMode = false;

            if (lp != null)
            {
                if (_selectedProcedure != lp.Procedure)
                    effectsFullScreenMode = true;

                _selectedPath = lp.Path;
                _selectedProcedure = _selectedPath.Procedure;
            }
            else if (proc == null)
            {
                if (_selectedProcedure != null)
                    effectsFullScreenMode = true;

                _selectedProcedure = null;
                _selectedPath = null;
            }
            else
            {
                if (_selectedProcedure != proc)
                    effectsFullScreenMode = true;
                _selectedProcedure = proc;

                _EnsureAirportIsInFlightPlan(_selectedProcedure.Plate.AirportCode);
                _SyncTempFlightPlan("_SelectDefaultProcedure");
                TempFlightPlan.UnAssignCompetingProcedure(proc.Plate, true);

                var wp = TempFlightPlan.FindWaypointToLoadProcedure(proc.Plate);
                if (wp != null)
                {
                    var customPath = _selectedPath != null ? _selectedPath.FullID : null;
                    _selectedPath = _selectedProcedure.FindShortestPath(TempFlightPlan, wp, customPath);
                }
            }

            if (_selectedPath != null)
            {
                _LoadSelectedPath();

                // A procedure already loaded in the main plan for this chart becomes the one
                // _LoadCurrent will replace.
                var foundLp = CurrentState.FlightPlan.GetLoadedPlateProcedure(CurrentChart);
                if (foundLp != null)
                    _previousLoadedProc = foundLp;

                if (_autoLoad)
                {
                    _LoadCurrent();
                }
            }
            else if (_autoLoad)
            {
                if (_previousLoadedProc != null)
                {
                    _previousLoadedProc.UnAssign("OptionsUnloadPrev", true);
                    CurrentState.FlightPlan.SetPlatePinning(false, _previousLoadedProc.Plate, false, false); // This will ensure that the modification date also gets updated for this approach.
                }
                else
                    TempFlightPlan.Route.UpdateRouteData();

                _previousLoadedProc = null;
            }
            else
                TempFlightPlan.Route.UpdateRouteData();

            if (effectsFullScreenMode)
                _EnsureFullScreenOrMapMode();

            AviationMap.Instance.SetMapChanged("PlateChanged");
        }

        /// <summary>
        /// Outside Preview mode the controller also shows the plate; the form is refreshed
        /// immediately either way.
        /// </summary>
        void _SetActivePlate(bool previewMode, Charts.FileSet plate)
        {
            _activePlate = plate;
            Charts.GeorefPlateLayer.ActiveLayer.CurrentChart = plate;

            if (!previewMode)
                Controller.ShowChart(plate, true);

            _UpdateForm("SetPlate");
            CurrentState.AviationMap.SetMapChanged("PlateViewToggled");
        }

        /// <summary>
        /// On a change, the outgoing plate's custom path is cached under its UniqueID and the
        /// incoming plate's cached path, if any, is written to both the temp and main plans.
        /// Assigning the same plate does nothing.
        /// </summary>
        Charts.FileSet _activePlate
        {
            get { return __activePlate; }
            set
            {
                if (__activePlate != value)
                {
                    if (__activePlate != null)
                        _customPathCache[__activePlate.UniqueID] = __activePlate.GetCustomProcPath(TempFlightPlan);

                    __activePlate = value;

                    if (__activePlate != null && _customPathCache.ContainsKey(__activePlate.UniqueID))
                    {
                        __activePlate.SetCustomProcPath(TempFlightPlan, _customPathCache[__activePlate.UniqueID]);
                        __activePlate.SetCustomProcPath(CurrentState.FlightPlan, _customPathCache[__activePlate.UniqueID]);
                    }
                }
            }
        }
        Charts.FileSet __activePlate;

        Charts.FileSet _lastChart;

        /// <summary>
        /// Static, so at most one queued update is pending even across instances.
        /// </summary>
        static bool s_IsUpdateFormQueued;

        /// <summary>
        /// Coalesces refresh requests into one _UpdateForm after the next map paint.
        /// </summary>
        void _QueueUpdateForm()
        {
            if (!s_IsUpdateFormQueued)
            {
                s_IsUpdateFormQueued = true;
                AviationMap.Instance.ExecuteAfterNextPaint(() => _UpdateForm("Queued"));
            }
        }

        /// <summary>
        /// The queue flag is cleared first so updates can be queued again. Before the form is
        /// showing only _lastChart is recorded, and with no chart the update is queued again. It
        /// sets button states from the loaded state and reselects a default path when the selection
        /// belongs to another plate.
        /// </summary>
        void _UpdateForm(string reason)
        {
            s_IsUpdateFormQueued = false;
            _lastChart = CurrentChart;

            if (!_wasOnShowingCalled)
                return;

            if (_lastChart == null)
            {
                _QueueUpdateForm();
                return;
            }

            var loaded = CurrentState.FlightPlan.GetLoadedPlateProcedure(CurrentChart);
            var proc = ArincDB.Instance.GetProcedureForChart(CurrentChart);
            var canProgBeLoaded = (proc != null && CurrentState.FlightPlan.CanProcedureBeLoaded(CurrentChart));

            _btnMapToggle.Enabled = canProgBeLoaded;

            // The button shows "Plate Mode" in full screen or when the procedure cannot be loaded;
            // it is disabled in the latter case.
            if (_isFullScreenMode || !canProgBeLoaded)
                _btnMapToggle.Text = "Plate\nMode";
            else
                _btnMapToggle.Text = "Map\nMode";

            _btnRotate.Enabled = AviationMap.Instance.MapModeType != AviationMap.ModeType.Preview;
            _btnRotate.Bitmap = _btnRotate.Enabled ? s_IconRotate : s_IconRotate_Disabled;

            _chkLoaded.Visible = true;
            _chkLoaded.Checked = loaded != null;
            _btnDone.Highlighted = _chkLoaded.Checked;
            _btnDone.Text = _chkLoaded.Checked ? "Done" : "Close";

            if (_selectedPath == null || _selectedPath.Plate != CurrentChart)
                _SelectDefaultProcedure(proc, loaded);


            // Without a procedure, the transition button becomes a page pager for multi-page
            // charts. Example: page index 0 of 3 reads "Page 1/3".
            if (_selectedProcedure == null)
            {
                if (CurrentChart.Filenames.Count > 1)
                {
                    _btnTransitionID_l1.Text = "Page " + (CurrentChart.Page + 1) + "/" + CurrentChart.Filenames.Count;
                    _btnTransitionID_l2.Text = "<< | >>";
                    _btnTransitionID.Enabled = true;
                }
                else
                {
                    _btnTransitionID_l2.Text = "---";
                    _btnTransitionID.Enabled = false;
                }
            }
            else
            {
                _btnTransitionID_l1.Text = "Transition:";
                if (_selectedProcedure.IsEmpty)
                {
                    _btnTransitionID_l1.Text = "Proc details";
                    _btnTransitionID_l2.Text = "not available";
                }
                else if (_selectedPath != null && !string.IsNullOrEmpty(_selectedPath.FullID))
                {
                    // The selected path is a custom, asymmetrical path. Check if the selected path has dots in it, as some do,
                    // and break it down accordingly.
                    if (_selectedPath.FullID.IndexOf('.') > 0)
                    {
                        // A FullID containing a dot is split into entry and exit transitions; an
                        // entry of "---" leaves the "Transition:" label in place.
                        _selectedProcedure.GetPathTransitions(_selectedPath.FullID, out String5 entryTransition, out String5 exitTransition);

                        if (entryTransition.Value != "---")
                            _btnTransitionID_l1.Text = entryTransition.Value;

                        _btnTransitionID_l2.Text = exitTransition.Value;
                    }
                    else
                    {
                        _btnTransitionID_l2.Text = _selectedPath.FullID;
                    }
                }
                else
                    _btnTransitionID_l2.Text = _selectedProcedure.CommonPath.FirstWaypointID.Value ?? "---";

                // Transitions can be cycled only when the procedure has more than one path; the
                // arrows follow that state.
                _btnTransitionID.Enabled = _selectedProcedure.PathCount > 1;
                _pbNextTrans.Visible = _btnTransitionID.Enabled;
                _pbPrevTrans.Visible = _btnTransitionID.Enabled;
            }

            _SetPlateNameText();

            _btnPlateName.Highlighted = _chkLoaded.Checked;

            _lastRenderedChartType = _lastChart.ChartType;
            DrawnPanel.Draw("PlateInfoUpdated");
        }

        /// <summary>
        /// Hands cycling to the plate layer, which picks the path increment steps away and reports
        /// back through _OnProcedureSelected.
        /// </summary>
        void _GoNextTransition(int increment)
        {
            Charts.GeorefPlateLayer.SelectProcedureToLoad(Coordinate.Null, Platform.Instance.MousePosition,
                    _selectedProcedure,
                    _selectedPath,
                    _OnProcedureSelected,
                    increment);
        }

        /// <summary>
        /// Taps in either end zone step the transition. On a multi-page chart with no path, a tap
        /// right of the middle turns to the next page and left of it to the previous one (from page
        /// 0, right gives page 1). Otherwise the position is shifted by the form's Left and Top
        /// before the path menu opens.
        /// </summary>
        void _btnTransID_Click(iControl btn, Point mousePos)
        {
            var dx = mousePos.X - btn.Left;

            if (dx < _toggleMargin2)
            {
                _GoNextTransition(-1);
                return;
            }
            else if (dx >= btn.Width - _toggleMargin2)
            {
                _GoNextTransition(1);
                return;
            }

            if (_selectedPath == null && CurrentChart.Filenames.Count > 1)
            {
                var xx = mousePos.X - btn.Left;
                int middle = btn.Width / 2;
                int counter = CurrentChart.Page + (xx > middle ? 1 : -1);
                Charts.CachePlateCropping(CurrentChart);
                CurrentState.App.SetActivePlatePage(counter);
                _UpdateForm("NextPage");
                return;
            }

            mousePos.X += Left;
            mousePos.Y += Top;

            Charts.GeorefPlateLayer.SelectProcedureForPlate(CurrentChart, _selectedPath, mousePos, _OnProcedureSelected);
        }

        /// <summary>
        /// The temp plan's custom path for the plate is cleared because an explicit path was
        /// chosen. A null path unassigns the competing procedure; a valid one is previewed, and
        /// also loaded into the main plan while auto-load is on.
        /// </summary>
        void _OnProcedureSelected(ArincDB.IProcedure proc, string pathID, Point mouseLoc)
        {
            TempFlightPlan.SetCustomProcPath(proc.Plate, "");

            var path = proc.GetPath(pathID);
            _selectedPath = path;
            _selectedProcedure = path == null ? null : path.Procedure;
            if (path != null)
            {
                path.LoadToFlightPlan(TempFlightPlan);
                if (_autoLoad)
                    _LoadCurrent();
            }
            else
                TempFlightPlan.UnAssignCompetingProcedure(CurrentChart, true);

            _UpdateForm("OnProcSelected");
            _QueueFitPreviewToScreen();
            AviationMap.Instance.SetMapChanged("ProcedureLoaded");
        }

        /// <summary>
        /// Taps within 60 pixels of either end step through plates; any other tap opens the plate
        /// list menu for the current airport and chart type.
        /// </summary>
        void _btnPlateName_Click(iControl btn, Point mousePos)
        {
            _ResetToggleBoxes();

            if (mousePos.X <= _toggleMargin)
            {
                _GoNextPlate(-1);
                return;
            }
            else if (mousePos.X >= btn.Width - _toggleMargin)
            {
                _GoNextPlate(1);
                return;
            }

            if (CurrentChart == null)
                return;

            Charts.Menu.SelectFromPlateList(CurrentChart.AirportCode + " - Select " + CurrentChart.ChartType.ToString(),
                                            CurrentChart.Airport,
                                            CurrentChart.ChartType,
                                            CurrentChart,
                                            false,
                                            CurrentPlateList);
        }

        /// <summary>
        /// Filled lazily from the current chart's airport and type on first access; a null list
        /// from GetListByType leaves it empty, so the lookup repeats on the next access.
        /// </summary>
        Charts.ChartList CurrentPlateList
        {
            get
            {
                if (_peerPlates.Count == 0)
                {
                    var chart = CurrentChart;
                    var info = Charts.AirportCharts.Create(chart.AirportCode, chart.State);
                    var list = info.GetListByType(chart.ChartType);
                    if (list != null)
                    {
                        foreach (var plate in list)
                            _peerPlates.Add(plate);
                    }
                }
                return _peerPlates;
            }
        }
    }
}
