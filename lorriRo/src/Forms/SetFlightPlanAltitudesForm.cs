/*
 * A dialog for raising or lowering flight-plan altitudes, either the one route-wide altitude or
 * one waypoint's own target altitude. A static Show creates the single ActiveInstance and defers
 * display to the next tick. _OnShowing binds the form to CurrentState.FlightPlan, seeds a default
 * altitude, picks a waypoint and subscribes to route and plan events; _OnClosed unsubscribes and
 * saves the plan. Route selection, edits and clicks update CurrentWaypoint, which _DrawForm
 * redraws with terrain warning colors. Button clicks and holds pass a new altitude to
 * _SetCurrentWaypointTargetAltitude, which writes it, moves the winds query altitude there and
 * raises an Edited change event.
 */
using lorriRo.Controls;
using lorriRo.Database;
using lorriRo.MapLayers;
using System;
using System.Linq;
using System.Drawing;

namespace lorriRo.Forms
{
    class SetFlightPlanAltitudesForm : iForm
    {
        /// <summary>
        /// Grid in feet for held-button steps, the seeded default altitude and the larger click
        /// steps.
        /// </summary>
        public const int        RoundingPrecisionFeet = 500;

        #region --- DATA ---

        
        /// <summary>
        /// The one open instance; Show and _OnShowing set it, and _OnClosed clears it to null.
        /// </summary>
        public static SetFlightPlanAltitudesForm ActiveInstance = null;
        public static Altitude DefaultAltitudeAGL = Altitude.FromFeet(4000);

        /// <summary>
        /// Map point given to Show; _OnShowing centers on it only if it is valid.
        /// </summary>
        Coordinate                              _centerLocation;

        /// <summary>
        /// Passed on to VerticalFlightPlanForm.Show when this dialog closes through the Close
        /// button or the back button.
        /// </summary>
        public  bool                            ShowFlightPlanOnClose;

        #endregion

        #region --- INIT ---

        /// <summary>
        /// Replaces ActiveInstance with a new form and puts the map on centerLocation at once. The
        /// form's own Show runs on the next tick through the static field, so it acts on whichever
        /// instance is current when that tick runs.
        /// </summary>
        public static SetFlightPlanAltitudesForm Show(IForm owner, bool showFlightPlanOnClose, Coordinate centerLocation)
        {
            ActiveInstance = new SetFlightPlanAltitudesForm(owner);
            ActiveInstance.ShowFlightPlanOnClose = showFlightPlanOnClose;
            ActiveInstance.Owner = owner;
            ActiveInstance._centerLocation = centerLocation;
            AviationMap.Instance.ShowOnMap(centerLocation, true);
            Platform.Instance.ExecuteOnNextTick(delegate { ActiveInstance.Show(); });
            return ActiveInstance;
        }

        public FlightPlan FlightPlan                { get; private set; }
        /// <summary>
        /// Null when no flight plan is bound, so members that use Route assume _OnShowing has
        /// already succeeded.
        /// </summary>
        public WaypointList Route                   { get { return FlightPlan == null ? null : FlightPlan.Route; } }
        public Waypoint CurrentWaypoint                 { get; private set; }
        /// <summary>
        /// Reads and writes the route's own SelectedIndex and has no storage here, so the position
        /// stays with the route between openings of the dialog.
        /// </summary>
        private int _waypointIndex                  { get { return Route.SelectedIndex; } set { Route.SelectedIndex = value; } }
        /// <summary>
        /// The waypoint's stored TargetAltitude, which can be Null. _DrawForm shows
        /// Route.GetActualWaypointAltitude instead, which may differ.
        /// </summary>
        private Altitude CurrentAltitude                { get { return CurrentWaypoint.TargetAltitude; } }

        public void Invalidate()
        {
            base.Invalidate();
        }

        public Altitude                             DefaultAltitude       = Altitude.Null;
        public Altitude                             MaxAltitude           = Altitude.FromFeet(30000);
        public Altitude                             MinAltitude           = Altitude.FromFeet(- 500);
        /// <summary>
        /// Matches the held-button step; the increment handler builds the same value from the
        /// constant and the decrement handler reads only AltitudeDecrement.Feet.
        /// </summary>
        public readonly Altitude                    AltitudeIncrement     = Altitude.FromFeet(RoundingPrecisionFeet);
        public readonly Altitude                    AltitudeDecrement     = Altitude.FromFeet(-RoundingPrecisionFeet);

        lorriRo.Controls.iTextBox txtCurrentAltitude;
        lorriRo.Controls.iLabel txtTerrainElevation;
        lorriRo.Controls.iLabel lblTerrainElevation;
        lorriRo.Controls.iButton btnIncrement;
        lorriRo.Controls.iButton btnDecrement;
        lorriRo.Controls.iLabel lblAltitudeScope;

        /// <summary>
        /// Set just before this form changes the route selection itself, so the
        /// SelectedIndexChanged event that results is skipped once.
        /// </summary>
        bool _ignoreNextSelectedIndexChangedEvent = false;
        bool _wasWindsEnabled = false;
        /// <summary>
        /// Last altitude written to the text box. The click steps in _IncrementAltitude start from
        /// it, so it lags any change not yet redrawn.
        /// </summary>
        Altitude            _currentDisplayedAltitude;


        static iFont _normalAltitudeFont = iFonts.Tahoma16;
        static iFont _boldAltitudeFont =   iFonts.Tahoma16Bold;

        /// <summary>
        /// Refreshed in _OnWaypointIndexSet from Route.AreAllAltitudesNull.
        /// </summary>
        bool                        _wereAllAltitudesNull = false;

        private SetFlightPlanAltitudesForm(IForm owner) : base(owner, false)
        {
            OnConstruct();
        }

        /// <summary>
        /// Lets the label drag the dialog, and gives it the same colors when pressed as when not,
        /// so pressing it shows no highlight.
        /// </summary>
        private void _MakeLabelDraggable(lorriRo.Controls.iLabel lbl)
        {
            MakeControlAbleToDragForm(lbl);
            lbl.TextColor_MouseDown = lbl.TextColor;
            lbl.BackgroundBrush_MouseDown = lbl.BackgroundBrush;
        }

        /// <summary>
        /// Lays out two columns. The left column holds the scope label, the altitude labels, the
        /// terrain label and value, and a wide Close button at the bottom. The right column holds
        /// RAISE, the altitude box and LOWER, stacked from y = 5. The compact layout makes the form
        /// 20 px shorter and the buttons 10 px taller.
        /// </summary>
        private void OnConstruct()
        {
            #region --- FORM/PANEL ---
            int formHeight = Constants.IsCompactLayout ? 195    : 215;
            ConfigureMoveableDialog(Constants.Width - 270, 0, 270, formHeight);

            const int marginX = 5;
            int y = 0;
            const int btnLabelWidth = 145;
            const int altitudeWidth = 110;
            int stdHeight = iButton.StandardHeight;
            // On the compact layout buttons lose 5 px of the standard height, otherwise 15 px.
            int btnHeight =   stdHeight - (Constants.IsCompactLayout ? 5 : 15);
            int spacing =     (stdHeight + 5);
            int spacingAltBox = (btnHeight + 5);

            lblAltitudeScope = AddControl(new iLabel("Flight Plan", new Rectangle(marginX, y + 10, btnLabelWidth, btnHeight)
            ,   0, iFonts.Tahoma14Bold));
            _MakeLabelDraggable(lblAltitudeScope);
            y += spacingAltBox - 10;

            var lblAltitudeMSL = AddControl(new iLabel("Altitude(msl)", new Rectangle(marginX, y + 5, btnLabelWidth, btnHeight)
                , 0, iFonts.Tahoma14Bold));
            _MakeLabelDraggable(lblAltitudeMSL);
            // Blank second line under the altitude caption; it fills the rest of the row and can
            // also drag the form.
            var lblAltitudeMSL2 = AddControl(new iLabel("", new Rectangle(marginX, y + btnHeight, btnLabelWidth,  (spacing - btnHeight))
                , 0, iFonts.Tahoma14Bold));
            _MakeLabelDraggable(lblAltitudeMSL2);
            y += spacing;

            lblTerrainElevation = this.AddControl<iLabel>(new iLabel("Terrain(msl)", new Rectangle(marginX, y, btnLabelWidth, iButton.StandardHeight), 0,
                iFonts.Tahoma14Bold));
            _MakeLabelDraggable(lblTerrainElevation);
            y += (spacingAltBox - 10);

            txtTerrainElevation = this.AddControl<iLabel>(new iLabel("---"
            ,   new Rectangle(marginX, y, altitudeWidth, stdHeight - 10)
            ,   0, iFonts.Tahoma16));
            txtTerrainElevation.IsTextCentered = true;
            _MakeLabelDraggable(txtTerrainElevation);

            y += spacingAltBox + 5;

            AddButton("Close",          marginX,        y, btnLabelWidth + 5 + altitudeWidth, btnClose_Click);
            int x = marginX + btnLabelWidth + 5;

            // Resets y so the right column starts at the top beside the labels.
            y = 5;
            // Both step buttons play the click themselves, so the sound is turned off on the
            // button and played in the handlers instead. HeldDown gives repeated 500 ft snapping
            // steps, and MouseUp commits the change once the button is released.
            btnIncrement = AddButton("+RAISE+",          x,        y,   altitudeWidth, btnIncrement_Click);
            btnIncrement.IsClickSoundEnabled = false;
            btnIncrement.HeldDown += btnIncrement_HeldDown;
            btnIncrement.MouseUp += btnMouseUp;
            y += spacing;

            txtCurrentAltitude = this.AddControl<iTextBox>(new iTextBox("", new Rectangle(x + 1, y, altitudeWidth - 1, btnHeight), 3, iFonts.Tahoma16));
            y += spacingAltBox;

            btnDecrement = AddButton("-LOWER-",    x, y, altitudeWidth, btnDecrement_Click);
            btnDecrement.IsClickSoundEnabled = false;
            btnDecrement.HeldDown += btnDecrement_HeldDown;
            btnDecrement.MouseUp += btnMouseUp;
            y += spacing;
            #endregion


            _OnConstruct();

        }

        #endregion

        /// <summary>
        /// Only the sign of the change matters: _OnChangeAltitudeSetting passes the direction to
        /// _FindAltitudeSnap, which always moves one 500 ft step.
        /// </summary>
        private void btnIncrement_HeldDown(iControl btn, int holdCount)
        {
            Platform.Instance.PlayClick();
            _OnChangeAltitudeSetting(Altitude.FromFeet(RoundingPrecisionFeet));
        }

        private void btnDecrement_HeldDown(iControl btn, int holdCount)
        {
            Platform.Instance.PlayClick();
            _OnChangeAltitudeSetting(Altitude.FromFeet(AltitudeDecrement.Feet));
        }

        /// <summary>
        /// Seeds a route whose altitudes are all Null. The first waypoint gets the highest ground
        /// elevation on the route, starting from Altitude.MinimumAltitude, plus
        /// RouteSubSegment.WarningBuffer plus 500 ft, rounded by Round with a 500 ft argument. For
        /// example, with a highest ground of 3200 ft the sum is 3700 ft plus the buffer before
        /// rounding. UpdateRouteData then recomputes the route.
        /// </summary>
        void _EnsureDefaultAltitude()
        {
            if (Route.AreAllAltitudesNull())
            {
                Altitude alt = Altitude.MinimumAltitude;
                foreach(Waypoint wp in Route)
                    if (wp.GroundElevation > alt)
                        alt = wp.GroundElevation;
                alt = alt + Waypoint.RouteSubSegment.WarningBuffer + Altitude.FromFeet(RoundingPrecisionFeet);
                alt.Round(Altitude.FromFeet(RoundingPrecisionFeet));
                Route[0].TargetAltitude = alt;
                Route.UpdateRouteData();
            }
        }

        private void _EnableIncrementButtons()
        {
        }

        /// <summary>
        /// Unsubscribes itself if the form is hidden or the event is from another route. It follows
        /// the edited waypoint when an edit is committed, or when an existing waypoint ended its
        /// edit without being dragged.
        /// </summary>
        private void Waypoints_EditEnded(WaypointList route, WaypointList.WaypointListEditEvent evt)
        {
            if (!Visible || route != FlightPlan.Route)
            {
                WaypointList.EditManager.Ended -= Waypoints_EditEnded;
                return;
            }

            if (evt.WasEditCommitted || ((evt.IsWaypointNew == false && evt.WasDragged == false)))
            {
                if (CurrentWaypoint != evt.Waypoint)
                    _SetCurrentWaypoint(evt.Waypoint);
                _SetFocusOnCurrentWaypoint();
            }
        }

        /// <summary>
        /// A second click on the waypoint already being edited marks it focused, centers on it,
        /// refreshes and opens its context options. A click on any other waypoint is left to the
        /// selection-change handler.
        /// </summary>
        private void Waypoints_WaypointClicked(WaypointList route, Waypoint clickedWaypoint)
        {
            if (CurrentWaypoint == clickedWaypoint)
            {
                Route.IsSelectedWaypointFocused = true;
                _SetFocusOnCurrentWaypoint();
                _OnWaypointIndexSet();
                UI.Instance.ShowContextOptions(CurrentWaypoint.Location, CurrentWaypoint,  false);
                return;
            }
        }


        private void WaypointList_SelectedWaypointFocusChanged(WaypointList waypointList)
        {
            _EnableIncrementButtons();
        }

        /// <summary>
        /// Runs on every route selection change. If the selection was cleared while a waypoint is
        /// current, it selects the waypoint before it and sets the ignore flag so the echo event is
        /// skipped. For example, with waypoint 3 current it selects index 2, and for waypoint 0 it
        /// assigns -1. If a waypoint is selected, the form follows it unless a new waypoint is in
        /// the middle of being added.
        /// </summary>
        private void Waypoints_SelectedIndexChanged(WaypointList route)
        {
            _EnableIncrementButtons();

            if (_ignoreNextSelectedIndexChangedEvent)
            {
                _ignoreNextSelectedIndexChangedEvent = false;
                return;
            }

            if (route.SelectedWaypoint == null)
            {
                if (CurrentWaypoint != null)
                {
                    _ignoreNextSelectedIndexChangedEvent = true;
                    // SetSelectedIndex with false is used only when the waypoint is still in the
                    // route and not the first one; otherwise the plain setter receives Index - 1.
                    if (route.Contains(CurrentWaypoint) && CurrentWaypoint.Index > 0)
                        route.SetSelectedIndex(CurrentWaypoint.Index-1, false);
                    else
                        route.SelectedIndex = CurrentWaypoint.Index - 1;
                }
            }
            else
            {
                var evt = route.Edited;
                if (evt.Waypoint == null || !evt.IsWaypointNew)
                {
                    _SetCurrentWaypoint(route.SelectedWaypoint);
                    _SetFocusOnCurrentWaypoint();
                }
            }
            _DrawForm();
            DrawnPanel.Draw("SelectedWaypointChanged");
        }

        /// <summary>
        /// Every change of CurrentWaypoint made through this method also runs the index refresh and
        /// a repaint.
        /// </summary>
        private void _SetCurrentWaypoint(Waypoint currentWaypoint)
        {
            CurrentWaypoint = currentWaypoint;
            _OnWaypointIndexSet();
        }

        /// <summary>
        /// Events from a different plan are logged and that plan's subscription is dropped. For
        /// this plan, except on removals, the route selection moves to the changed waypoint when it
        /// is still in the route, so the dialog follows edits made elsewhere.
        /// </summary>
        private void FlightPlan_FlightPlanChanged(FlightPlan flightPlan, FlightPlan.ChangeEvent evt)
        {
            if (flightPlan != FlightPlan)
            {
                Log.Error("FlightPlanChanged() event handled for wrong flight plan!: {0} != {1}", flightPlan, FlightPlan);
                flightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
                return;
            }
            else
            {
                if (evt.Type != FlightPlan.ChangeEventType.Removed)
                {
                    if (evt.Waypoint != null)
                    {
                        int newIndex = FlightPlan.Route.IndexOf(evt.Waypoint);
                        if (newIndex >= 0 && newIndex != _waypointIndex)
                            _waypointIndex = newIndex;
                    }
                }
            }
            _OnWaypointIndexSet();
            CurrentState.AviationMap.SetMapChanged("SFPAF.PlanChanged");
            Invalidate();
        }

        /// <summary>
        /// Clears the static instance, stops forcing elevation highlights and ends route editing.
        /// It unhooks all five handlers attached in _OnShowing and saves the plan, and only when a
        /// plan was bound.
        /// </summary>
        protected override void _OnClosed()
        {
            ActiveInstance = null;
            ElevationHighlightsLayer.IsShowForced = false;
            base._OnClosed();
            RouteLayer.Instance.IsBeingEdited = false;
            if (FlightPlan != null)
            {
                WaypointList.SelectedWaypointFocusChanged -= WaypointList_SelectedWaypointFocusChanged;
                FlightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
                FlightPlan.Route.SelectedIndexChanged -= Waypoints_SelectedIndexChanged;
                FlightPlan.Route.WaypointClicked      -= Waypoints_WaypointClicked;
                WaypointList.EditManager.Ended -= Waypoints_EditEnded;
                FlightPlan.SaveActive();
            }

            CurrentWaypoint = null;
            CurrentState.AviationMap.SetMapChanged("SFPAF.Closed");
        }
        /// <summary>
        /// Stores the winds layer's previous state. If the winds database is enabled, it shows
        /// winds at the current waypoint's target altitude, closes the winds and weather-mode forms
        /// and reopens the winds form after 400 ms. Turning on forced elevation highlights comes
        /// last.
        /// </summary>
        protected override void _OnShown()
        {
            base._OnShown();

            _wasWindsEnabled = Winds.Layer.Enabled;
            if (Winds.Database.IsEnabled)
            {
                Winds.Layer.Enabled = true;
                Winds.Database.Instance.QueryAltitude = CurrentAltitude;
                if (ToggleWindsAloftForm.Instance != null)
                    ToggleWindsAloftForm.Instance.Close();
                if (WeatherModeForm.Instance != null)
                    WeatherModeForm.Instance.Close();
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), delegate { ToggleWindsAloftForm.ShowForm(); });
            }

            ElevationHighlightsLayer.IsShowForced = true;
        }

        /// <summary>
        /// Undoes what _OnShown set up: highlights off, winds and weather forms closed, winds layer
        /// off and the location of interest cleared. The base method runs last.
        /// </summary>
        protected override void _OnClosing()
        {
            ElevationHighlightsLayer.IsShowForced = false;
            if (ToggleWindsAloftForm.Instance != null)
                    ToggleWindsAloftForm.Instance.Close();
            if(WeatherModeForm.Instance != null)
                WeatherModeForm.Instance.Close();
            Winds.Layer.Enabled = false;
            CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null,  "AltPlan-Closing");
            base._OnClosing();
        }


        /// <summary>
        /// Returns false, so the form does not show, when there is no plan or its route is empty.
        /// Handlers on the previously bound plan are removed before rebinding, so reopening does
        /// not subscribe them twice. In flight with nothing selected, the plan's current target
        /// waypoint is selected. The first draw is deferred to the next tick.
        /// </summary>
        protected override bool _OnShowing()
        {
            ActiveInstance = this;
            lorriRo.Application.MapModeController.SetToLastFullAviationMapMode();
            VerticalFlightPlanForm.RecordMapWeatherModeToRestore();

            // Pins the dialog to the right edge, 8 px past it, and 30 px from the top.
            Left = Constants.Width - Width;
            Top = 30;
            Left += 8;

            if (FlightPlan != null)
            {
                FlightPlan.FlightPlanChanged -= FlightPlan_FlightPlanChanged;
                FlightPlan.Route.WaypointClicked -= Waypoints_WaypointClicked;
                FlightPlan.Route.SelectedIndexChanged -= Waypoints_SelectedIndexChanged;
            }
            WaypointList.EditManager.Ended -= Waypoints_EditEnded;
            FlightPlan = CurrentState.FlightPlan;
            if (FlightPlan == null || FlightPlan.Route == null || FlightPlan.Route.Count < 1)
            {
                Log.Error("No Flightplan is defined.  Can't open 'SetFlightPlanAltitude' form.");
                return false;
            }
            // Runs after the route check, because _EnsureDefaultAltitude indexes Route[0].
            DefaultAltitude = Altitude.Null;
            
            _EnsureDefaultAltitude();

            if (_waypointIndex < 0)                         // remembers where we last viewed for each route!
                _waypointIndex = 0;

            _EnableIncrementButtons();

            Waypoint wp = FlightPlan.Route.SelectedWaypoint;
            if (FlightPhaseManager.Instance.IsInFlight && wp == null)
            {
                CurrentState.FlightData.EnsureUpdated();
                Waypoint next = CurrentState.FlightPlan.CurrentTargetWaypoint;
                if (next != null && next != wp)
                {
                    Route.SelectedWaypoint = next;
                    wp = CurrentState.FlightPlan.CurrentTargetWaypoint;
                }
            }

            if (_centerLocation.IsValid)
                _CenterOnLocation(_centerLocation);

            if (wp != null)
            {
                _SetCurrentWaypoint(wp);
                _SetFocusOnCurrentWaypoint();
            }
            // Handlers are attached only after the waypoint is chosen above, so those choices do
            // not trigger them.
            RouteLayer.Instance.IsBeingEdited = true;
            WaypointList.SelectedWaypointFocusChanged += WaypointList_SelectedWaypointFocusChanged;
            FlightPlan.FlightPlanChanged += FlightPlan_FlightPlanChanged;
            FlightPlan.Route.WaypointClicked += Waypoints_WaypointClicked;
            FlightPlan.Route.SelectedIndexChanged += Waypoints_SelectedIndexChanged;
            WaypointList.EditManager.Ended += Waypoints_EditEnded;

            Platform.Instance.ExecuteOnNextTick(_DrawForm);
            return base._OnShowing();
        }

        private int _GetCurrentAltitude()
        {
            return _currentDisplayedAltitude.Feet;
        }

        protected override void _OnWindowsPainting()
        {
            base._OnWindowsPainting();
            _DrawForm();
        }

        /// <summary>
        /// Makes sure a waypoint is current before drawing. It selects index 0 when nothing is
        /// selected and closes the form if the route is empty or no waypoint can be found. Simple
        /// altitude mode shows one route-wide value labelled "Flight Plan", with no terrain
        /// readout. Otherwise it shows the waypoint's ground elevation under the label "Waypoint".
        /// </summary>
        private void _DrawForm()
        {
            if (CurrentWaypoint == null && FlightPlan.Route != null)
            {
                if (FlightPlan.Route.SelectedWaypoint == null)
                {
                    if(FlightPlan.Route.Count==0)
                    {
                        Close();
                        return;
                    }
                    FlightPlan.Route.SetSelectedIndex(0, false);
                }

                _SetCurrentWaypoint(FlightPlan.Route.SelectedWaypoint);
            }
            
            if (_waypointIndex < 0)                         // remembers where we last viewed for each route!
                _waypointIndex = 0;

            Waypoint wp = CurrentWaypoint;
            if (wp == null)
            {
                Close();
                return;
            }

            FlightPlan.Route.GetInheritedWaypointAltitude(CurrentWaypoint, true);

            if (Route.IsSimpleAltitudeMode())
            {
                lblTerrainElevation.Visible = false;
                txtTerrainElevation.Visible = false;

                lblAltitudeScope.Text = "Flight Plan";
            }
            else
            {
                lblTerrainElevation.Visible = true;
                txtTerrainElevation.Visible = true;
                txtTerrainElevation.Text = wp.GroundElevation.DisplayString(20);
                
                lblAltitudeScope.Text =  "Waypoint" ;
            }

            // The altitude actually used at this waypoint, which can come from an earlier waypoint
            // when this one has none of its own.
            Altitude actualWaypointAltitude = Route.GetActualWaypointAltitude(wp);

            if (actualWaypointAltitude.IsNull)
            {
                txtCurrentAltitude.Text = "<Not Set>";
                txtCurrentAltitude.ForeColor = iColors.Gray_Dark;
                txtCurrentAltitude.Font = _normalAltitudeFont;
                txtTerrainElevation.ForeColor = iColors.Black;
                txtTerrainElevation.Font = _normalAltitudeFont;
            }
            else
            {
                Color color = iColors.Black;
              
                // Height above the ground here. For example, 5000 ft over 4200 ft of terrain gives
                // 800 ft, which is compared with the cruise terrain alert thresholds.
                Altitude aglWaypoint = actualWaypointAltitude - wp.GroundElevation;

                iFont fnt = _normalAltitudeFont;

                // At or below the inform threshold the text is dark red; at or below the warn
                // threshold it is red and bold. The same font and color are applied to the terrain
                // readout.
                if (aglWaypoint <= CurrentState.Settings.Alerts.Cruise.Terrain.AglInformThreshold)
                {
                    Color colWarn = iColors.Red;
                    if (aglWaypoint <=CurrentState.Settings.Alerts.Cruise.Terrain.AglWarnThreshold)
                    {
                        color = colWarn;
                        fnt = _boldAltitudeFont;
                    }
                    else
                    {
                        color = Color.FromArgb(210, 0, 0);

                    }
                }

                // A disabled LOWER button shows dashes and keeps the previous
                // _currentDisplayedAltitude, so the click steps do not start from a hidden value.
                if (!btnDecrement.Enabled)
                {
                    txtCurrentAltitude.Text = "-----";
                    fnt = _normalAltitudeFont;
                    color = iColors.Gray_Dark;
                }
                else
                {
                    txtCurrentAltitude.Text = actualWaypointAltitude.DisplayString(1);
                    _currentDisplayedAltitude = actualWaypointAltitude;
                }
                
                txtCurrentAltitude.Font = fnt;
                txtCurrentAltitude.ForeColor = color;
            
                txtTerrainElevation.Font = fnt;
                txtTerrainElevation.ForeColor = color;
            }
            DrawnPanel.Draw("DrawForm");
        }

        /// <summary>
        /// Closing returns to the vertical flight plan form, as the back button does when the base
        /// class handles it.
        /// </summary>
        private void btnClose_Click(iControl btn, Point mousePos)
        {
            Close();
            VerticalFlightPlanForm.Show(CurrentState.AppForm, ShowFlightPlanOnClose);
        }
        public override bool HandleBackButton()
        {
            if (base.HandleBackButton())
            {
                VerticalFlightPlanForm.Show(CurrentState.AppForm, ShowFlightPlanOnClose);
                return true;
            }
            return false;
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// If the current waypoint's Index is beyond Route.Count, it falls back to the route's
        /// selected waypoint. It then records whether every altitude is Null and repaints.
        /// </summary>
        private void _OnWaypointIndexSet()
        {
            if (CurrentWaypoint == null) return;

            if (CurrentWaypoint.Index > FlightPlan.Route.Count)
                CurrentWaypoint = FlightPlan.Route.SelectedWaypoint;

          

            FlightPlan.Route.GetInheritedWaypointAltitude(CurrentWaypoint, true);
            _wereAllAltitudesNull = FlightPlan.Route.AreAllAltitudesNull();
            _EnableIncrementButtons();
            Invalidate();
        }
        /// <summary>
        /// Last waypoint the map focused on, so repeated calls for the same waypoint do not refocus
        /// the map.
        /// </summary>
        Waypoint        _lastCenteredWaypoint = null;

        /// <summary>
        /// Moves the location of interest to the current waypoint, but not while a waypoint edit is
        /// under way and not if it is already there.
        /// </summary>
        private void _SetFocusOnCurrentWaypoint()
        {
            if(CurrentWaypoint != null && Route.Edited.Waypoint==null && _lastCenteredWaypoint != CurrentWaypoint)
            {
                _lastCenteredWaypoint = CurrentWaypoint;
                CurrentState.App.LocationOfInterest.SetCoordinate(CurrentWaypoint.Location, "AltPlan-FocusWP");
                CurrentState.AviationMap.SetMapChanged("SFPAF.CenterOnWP");
            }
        }

        Coordinate                  _lastCenteredLocation = Coordinate.Null;
        /// <summary>
        /// Turns off airplane tracking before moving the map center, which keeps the map on the
        /// given point. A repeat of the last point does nothing.
        /// </summary>
        private void _CenterOnLocation(Coordinate loc)
        {
            if (loc != _lastCenteredLocation)
            {

                CurrentState.AviationMap.TrackingAirplane = false;
                CurrentState.AviationMap.SetModifiedCenterLocation(loc);
                CurrentState.AviationMap.SetMapChanged("SFPAF.CenterOnLoc");
                _lastCenteredLocation = loc;
                CurrentState.App.LocationOfInterest.SetCoordinate(loc,"AltPlan-Center");
            }
        }

        /// <summary>
        /// Handles held-button steps. It first resyncs to the route's selection and stops if
        /// nothing is selected. On a route with no altitudes at all, the first press only seeds the
        /// default altitude and does not step. Otherwise it steps one 500 ft grid position up or
        /// down from the actual altitude.
        /// </summary>
        private void _OnChangeAltitudeSetting(Altitude altitudeChange)
        {
            if(CurrentWaypoint != FlightPlan.Route.SelectedWaypoint)
            {
                _SetCurrentWaypoint(FlightPlan.Route.SelectedWaypoint);
                if (CurrentWaypoint == null) return;
            }

            if (Route.AreAllAltitudesNull())
            {
                _EnsureDefaultAltitude();
                FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));
                Invalidate();
                _DrawForm();
                return;
            }

            Altitude elev =  _GetCurrentWaypointAltitudeReadout();

            bool isIncrementing = altitudeChange._Feet >= 0;

            Waypoint wp = CurrentWaypoint;

            // Bearing of the next leg, else the leg into this waypoint, else zero.
            Angle bearing = (wp.NextWaypoint?.BearingFromPreviousWaypoint) ?? wp.BearingFromPreviousWaypoint ?? Angle.Zero;

            // is it possible the target altitude became Null at some point, had known elevation
            // for all route heights, but wasn't cleared?
            if (wp.TargetAltitude.IsNull && Route.AreAllAltitudesNull())
            {
                // Raises the starting point to the highest ground elevation along the route.
                foreach (Waypoint routeWp in Route)
                    if (elev < routeWp.GroundElevation)
                        elev = routeWp.GroundElevation;
            }

            Altitude newAlt = _FindAltitudeSnap(wp.GroundElevation, elev,  isIncrementing, bearing);
            
            _SetCurrentWaypointTargetAltitude(newAlt.Feet);
            _DrawForm();
        }

        /// <summary>
        /// Clamps to -500 to 55000 ft; for example, 60000 is stored as 55000. It then moves the
        /// winds query and slider to the new altitude, raises an Edited event and holds off the
        /// next map render by 200.
        /// </summary>
        private void _SetCurrentWaypointTargetAltitude(int newAltitudeFeet)
        {
            Altitude newAlt = Altitude.FromFeet(MathUtil.Clamp(newAltitudeFeet, -500, 55000));
            _SetCurrentWaypointTargetAltitude(CurrentWaypoint, newAlt);
            Winds.Database.Instance.QueryAltitude = newAlt;
            Winds.Layer.Enabled = true;
            if(ToggleWindsAloftForm.Instance != null)
                ToggleWindsAloftForm.Instance.UpdateAltitudeSlider();
            FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));
            AviationMap.SetEarliestTimeForNextRender("SetFlightAltIncr", 200);
            _DrawForm();
            Invalidate();
        }

        /// <summary>
        /// In simple mode the value goes on the first waypoint and applies to the whole route. In
        /// per-waypoint mode, a value equal to the altitude inherited from an earlier waypoint is
        /// stored as Null, so the waypoint keeps inheriting rather than holding its own copy.
        /// </summary>
        private void _SetCurrentWaypointTargetAltitude(Waypoint currentWaypoint, Altitude newAltitude)
        {
            if (Route.IsSimpleAltitudeMode())
                Route.FirstWaypoint.TargetAltitude = newAltitude;
            else  // owned waypoint
            {
                Waypoint inheritedWp = Route.GetInheritedWaypointAltitude(currentWaypoint, true);
                if (inheritedWp !=null && inheritedWp.TargetAltitude == newAltitude)
                    newAltitude = Altitude.Null;
                currentWaypoint.UserSetTargetAltitude(newAltitude);
            }
            CurrentState.AviationMap.SetMapChanged("SFPAF.SetWPAlt");
        }

        /// <summary>
        /// A Null altitude starts from ground elevation plus 500 ft, snapped to the grid. The value
        /// is snapped to the 500 ft grid, moved 500 ft in the given direction and snapped again,
        /// with floor 0 as the third argument. For example, 4500 ft becomes 5000 going up or 4000
        /// going down.
        /// </summary>
        private Altitude _FindAltitudeSnap(Altitude groundElevation, Altitude altitude, bool isIncrementing, Angle bearing)
        {
            if (altitude.IsNull)
            {
                altitude = Altitude.FromFeet(groundElevation.Feet + RoundingPrecisionFeet);
                altitude = Altitude.FromFeet(MathUtil.SnapToIncrement(altitude.Feet, RoundingPrecisionFeet));
            }

            Altitude newAlt = altitude;
            Altitude floor  = Altitude.Zero;
            Altitude snapIncrement = Altitude.Null;
            Altitude increment = Altitude.Null;

            newAlt = Altitude.FromFeet( MathUtil.SnapToIncrement(altitude.Feet, RoundingPrecisionFeet));
            snapIncrement = Altitude.FromFeet(RoundingPrecisionFeet);
            if (snapIncrement.IsValid)
            {
                increment = Altitude.FromFeet(MathUtil.SnapToIncrement((isIncrementing ? (newAlt + snapIncrement) : (newAlt - snapIncrement)).Feet, snapIncrement.Feet, floor.Feet));
            }
            else
                increment = newAlt;

            return increment;
        }

        private Altitude _GetCurrentWaypointAltitudeReadout()
        {
            return FlightPlan.Route.GetActualWaypointAltitude(CurrentWaypoint);
        }

        /// <summary>
        /// Runs when either step button is released. It asks the route for a full analysis on its
        /// next pass and raises one more Edited event so listeners see the final value.
        /// </summary>
        private void btnMouseUp(iControl btn, Point mousePos)
        {
            Route.DoFullAnalysisNextTime = true;
            FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, CurrentWaypoint));
            AviationMap.Instance.SetMapChanged("RouteAltitudeChanged");
        }

        private void btnIncrement_Click(iControl btn, Point mousePos)
        {
            _IncrementAltitude(1);
        }

        private void btnDecrement_Click(iControl btn, Point mousePos)
        {
            _IncrementAltitude(-1);
        }
        /// <summary>
        /// Counts consecutive clicks; positive for raises and negative for lowers.
        /// </summary>
        int _successiveIncr = 0;
        /// <summary>
        /// A click in the other direction resets the count, and so does the first click from zero,
        /// because Math.Sign(0) differs from ±1. The first five clicks in a row move 60 ft and
        /// round to 100 ft; from the sixth on they move 300 ft and round to 500 ft. For example,
        /// from 4500 ft one raise gives 4560 before rounding to a 100 ft multiple.
        /// </summary>
        void _IncrementAltitude(int polarity)
        {
            Platform.Instance.PlayClick();

            if (Math.Sign(_successiveIncr) != Math.Sign(polarity))
                _successiveIncr = 0;
            _successiveIncr += polarity;

            int incr = Math.Abs(_successiveIncr) <= 5 ? 60 : 300;
            int round = Math.Abs(_successiveIncr) <= 5 ? 100 : RoundingPrecisionFeet;
             Altitude altitudeChange = Altitude.FromFeet(_currentDisplayedAltitude.Feet + polarity * incr);
            
            altitudeChange.Round(Altitude.FromFeet(round));
            
            _SetCurrentWaypointTargetAltitude(altitudeChange.Feet);
        }
    }
}
