/*
 * Shows the planned route alternatives in a moveable dialog with Time, Fuel, Dist and Cost
 * columns, lets the user pick one, and tears down planning state when it closes. Column positions
 * are computed once in the static constructor. The instance constructor builds the headers, a data
 * panel and three buttons, then _PopulateData fills the panel with one RealPlanControl per shown
 * route. Row clicks, radio selection, the expand toggle and outside flight plan changes all go
 * through SetDirty, which rebuilds the panel on the next tick. ShowForm creates a form only while
 * ActiveInstance is null, and closing with Cancel puts back the original route.
 */
using System.Drawing;
using System.Text;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.MapLayers;

namespace lorriRo {
    partial class RealPlan {

        internal partial class ApprovalForm : iForm {
            /// <summary>
            /// Defaults only; the static constructor overwrites these through _InitializeLayout
            /// before any instance reads them.
            /// </summary>
            private static int RouteControlWidth = 470;
            private static iFont LabelFont;
            private static int RouteControlHeight = 70;
            /// <summary>
            /// Left edges of the Type, Time, Fuel, Dist and Cost header columns; X1 to X4 are
            /// derived from the width, column size and X0.
            /// </summary>
            private static int X0, X1, X2, X3, X4;
            private static int ColumnWidth;

            /// <summary>
            /// Set in _OnShowing and cleared in _OnClosed; ShowForm uses it to avoid creating a
            /// second form.
            /// </summary>
            public static ApprovalForm ActiveInstance { get; private set; }
            private iButton BtnAccept, BtnSettings, BtnToggleExpand;

            /// <summary>
            /// When false, only the current flight plan's row is listed; _PopulateData forces it
            /// false when there is at most one route.
            /// </summary>
            private bool _isExpanded = true;

            /// <summary>
            /// Recreated on every _PopulateData together with the row controls; its
            /// SelectionChanged drives which route becomes current.
            /// </summary>
            private iRadioButton.ButtonSet OptionSet;
            private List<FlightPlan> _routes = new List<FlightPlan>();
            private iPanel _dataPanel;
            private int _routeCount;

            static ApprovalForm() {
                _InitializeLayout();
            }

            private static void _InitializeLayout() {
                if ( _isNarrow ) {
                    RouteControlWidth = 470;
                    RouteControlHeight = 100;
                    ColumnWidth = 75;
                    X0 = 3;
                    LabelFont = iFonts.Tahoma12Bold;
                } else {
                    RouteControlWidth = 550;
                    RouteControlHeight = 70;
                    ColumnWidth = 90;
                    X0 = 5;
                    LabelFont = iFonts.Tahoma14Bold;
                }

                int xAdj = ColumnWidth + X0;
                // X1 right-aligns the four numeric columns. Wide layout: xAdj = 95, so X1 = 550 -
                // 380 + 8 = 178, X2 = 178 + 95 + 7 = 280, X3 = 375, X4 = 470. Narrow layout: xAdj
                // = 78, giving 162, 247, 325 and 403. The extra 7 widens the gap after the Time
                // column.
                X1 = RouteControlWidth - 4 * xAdj + (_isNarrow ? 4 : 8);
                X2 = X1 + xAdj + 7;
                X3 = X2 + xAdj;
                X4 = X3 + xAdj;
            }

            public static void ShowForm() {
                if ( ActiveInstance == null ) {
                    ApprovalForm frm = new ApprovalForm( null );
                    frm.Show();
                }
            }

            public ApprovalForm( IForm owner ) : base( owner, false ) {
                OnConstruct();
            }

            private void OnConstruct() {
                // The first height estimate reserves 80 pixels per route plus the title bar, a
                // button row and a margin. Height is set again from the Done button below, and
                // again by _PopulateData once the rows exist.
                int routeHeight = 70 + 10;
                int imageHeight = ( TitlebarHeight + RealPlan.GetRouteCount() * routeHeight +
                                    iButton.StandardHeight + 40 );

                int imageWidth = _isNarrow ? 480 : 560;
                ConfigureMoveableDialog(
                    0,
                    0,
                    imageWidth,
                    imageHeight,
                    "Real Plan: " + RealPlan.LastElapsed.ToString()
                );

                IsFontScalingDisabled = true;

                // x is the left margin for the button row; y starts just under the title bar.
                int x = 5, width = this.Width - 2 * x, y = _titleBar.Bottom;
                var labelR = new Rectangle(
                    X0, y, ColumnWidth, 28
                );

                // The narrow layout has no Type header.
                if ( !_isNarrow ) {
                    AddControl( new iLabel( "Type", labelR, 0, _hdrStyle ) );
                }

                labelR.X = X1;
                AddControl( new iLabel( "Time", labelR, 5, _hdrStyle ) );
                labelR.X = X2;
                AddControl( new iLabel( "Fuel", labelR, 5, _hdrStyle ) );
                labelR.X = X3;
                AddControl( new iLabel( "Dist", labelR, 5, _hdrStyle ) );
                labelR.X = X4;
                                
                // The data panel starts 2 pixels below the header labels.
                y = AddControl( new iLabel( "Cost", labelR, 5, _hdrStyle ) ).Bottom + 2;

                // The panel starts out filling the space down to 60 pixels above the form's
                // bottom; _PopulateData later resizes it to fit the rows.
                _dataPanel = AddControl( new iPanel(
                    new Rectangle( 0, y, Width, Height - y - 60 ), null
                ) );

                y = _dataPanel.Bottom;

                // Three equal buttons with 10-pixel gaps. If Width is 560, w is 176 and the
                // buttons start at x = 5, 191 and 377.
                int w = (Width - 30) / 3;
                int xInc = w + 10;

                BtnToggleExpand = AddButton( "Show More", x, y, w, btnToggleExpand_Click );
                x += xInc;

                BtnSettings = AddButton( "Settings", x, y, w, btnSettings_Click );
                x += xInc;

                BtnAccept = AddButton( "Done", x, y, w, btnDone_Click );
                BtnAccept.Highlighted = true;

                this.Height = BtnAccept.Bottom + 6;

                iControl.SetFontDependencies( BtnSettings, BtnAccept, BtnToggleExpand );

                // This must run after the buttons exist, because _PopulateData sets their text,
                // visibility and y position.
                _PopulateData();
                _OnConstruct();
            }

            private void _PopulateData() {
                // Iterates over a copy, so the loop is not disturbed if RealPlan.Routes changes.
                List<FlightPlan> routes = new List<FlightPlan>( RealPlan.Routes );

                int i = 0;
                // index counts every slot, null ones included. Its value cast to RouteType
                // therefore matches the route's position in RealPlan.Routes, and
                // OptionSet_SelectionChanged indexes back with it.
                int index = -1;
                _dataPanel.RemoveAllControls();
                OptionSet = new iRadioButton.ButtonSet( "RealPlanSelection" );

                // Collapsed shows one row. With one route or none there is nothing to expand, so
                // the flag is cleared.
                int routeCount = _isExpanded ? RealPlan.GetRouteCount() : 1;
                if ( _isExpanded && routeCount <= 1 ) {
                    _isExpanded = false;
                }

                // Keeps the panel's current height if no row gets added.
                int panelHeight = _dataPanel.Height;

                foreach ( FlightPlan fp in routes ) {
                    index++;
                    if ( fp == null ) {
                        continue;
                    }

                    bool isCurrent = fp == CurrentState.FlightPlan;
                    if ( !isCurrent && !_isExpanded ) {
                        continue;
                    }

                    // A row is enabled when only one row is being shown or when it holds the
                    // baseline route.
                    bool isEnabled = ( routeCount == 1 || fp == RealPlan.BaselineRoute );
                    RealPlanControl brc = RealPlanControl.Create( fp, (RouteType) (byte) index,
                                                isCurrent, isEnabled, OptionSet, ref i, _isExpanded );
                    brc.Click += Brc_Click;

                    _dataPanel.AddControl( brc );

                    // The panel height becomes the bottom of the last added row plus 5.
                    panelHeight = brc.Bottom + 5;
                }

                // Below 25 pixels the form closes instead of laying out. Close is deferred to the
                // next tick so it does not run while the constructor or _SetDirty is still working
                // on the form.
                if ( panelHeight < 25 ) {
                    Platform.Instance.ExecuteOnNextTick( Close );
                    return;
                }

                _dataPanel.Height = panelHeight;

                BtnToggleExpand.Visible = true;
                // Collapsed with more routes available offers Show More. Expanded offers Show
                // Less. With a single route overall the button is hidden.
                if ( routeCount == 1 && RealPlan.GetRouteCount() > 1 ) {
                    BtnToggleExpand.Text = "Show More";
                } else if ( routeCount > 1 ) {
                    BtnToggleExpand.Text = "Show Less";
                } else {
                    BtnToggleExpand.Visible = false;
                }
                
                // Subscribed on each call because OptionSet is a new object every time.
                OptionSet.SelectionChanged += OptionSet_SelectionChanged;
                int y = _dataPanel.Bottom;
                // Moves the buttons under the resized panel and shrinks the frame to end 6 pixels
                // below Done.
                _SetButtonY( y, BtnToggleExpand, BtnAccept, BtnSettings );
                SetFrame( Left, Top, Width, BtnAccept.Bottom + 6 );
            }

            private void _SetButtonY( int y, params iButton[] btns ) {
                foreach ( iButton btn in btns ) {
                    btn.Location = new Point( btn.Location.X, y );
                }
            }

            private void Brc_Click( iControl arg1, Point arg2 ) {
                RealPlanControl rpc = arg1 as RealPlanControl;
                // Clicking the current route's row toggles expansion. Clicking another row while
                // expanded selects that row's radio option in OptionSet. Either way, the fueling
                // report below is shown.
                if ( rpc.FP == CurrentState.FlightPlan ) {
                    _isExpanded = !_isExpanded;
                    SetDirty();
                } else if ( _isExpanded ) {
                    rpc.RadioOpt.Select();
                }

                var fuelBuilder = new StringBuilder();
                fuelBuilder.AppendLine( rpc.FP.Name + ":" );
                PathFinding.FuelingInfo fuelingInfo;
                Waypoint fuelPoint = rpc.FP.Route.FirstWaypoint;
                Waypoint endPoint = rpc.FP.Route.LastWaypoint;
                float totalFuel = 0;

                // Walks the real waypoints from first to last and reports only fuel stops and the
                // final waypoint.
                while ( fuelPoint != null ) {
                    if ( !fuelPoint.IsFuelStop && fuelPoint != endPoint ) {
                        fuelPoint = fuelPoint.NextRealWaypoint;
                        continue;
                    }

                    if ( fuelPoint.FuelInfo != null ) {
                        // NOTE: could have defaulted to a static fuel stop
                        // so we need to show these details regardless
                        fuelingInfo = fuelPoint.FuelInfo;
                        if ( fuelingInfo != null ) {
                            // FuelCost is gallons times price, so 30.0 gal at $5.50 adds 165 to
                            // the total.
                            totalFuel += fuelingInfo.FuelCost;
                            string s;
                            // An IsNull entry (price 0) means no fuel is bought there, so the line
                            // shows the fuel left rather than a purchase.
                            if ( fuelingInfo.IsNull ) {
                                s = " - " + fuelPoint.ObjectCodeName + ", " + fuelPoint.DistanceToPreviousTakeoff( true, false ) + ", No Fuel: " + fuelingInfo.FuelRemainingBeforeFillup.ToString( "0.0" ) + " gal left";
                            } else {
                                s = " - " + fuelPoint.ObjectCodeName + ", " + fuelPoint.DistanceToPreviousTakeoff( true, false ) + ", Fuel: " + fuelingInfo.FuelPurchased.ToString( "0.0" ) + " gal @ $" +
                                    fuelingInfo.FuelPrice.ToString( "0.00" ) + " = $" + fuelingInfo.FuelCost.ToString( "0" );
                            }

                            fuelBuilder.AppendLine( s );
                        }
                    }

                    fuelPoint = fuelPoint.NextRealWaypoint;
                }
                fuelBuilder.AppendLine();

                // Rounded to whole dollars, e.g. 412.6 prints $413. The line is omitted when
                // nothing was bought.
                if ( totalFuel > 0 )
                    fuelBuilder.AppendLine( "Total Fuel Purchased: $" + ( (int) Math.Round( (double) totalFuel ) ).ToString() );
                if ( rpc.FP.NetFuelValueGainedDollars != 0 ) {
                    // A negative net value prints as a positive "Net Fuel Lost" amount.
                    if ( rpc.FP.NetFuelValueGainedDollars > 0 )
                        fuelBuilder.AppendLine( "Net Fuel Gained: $" + rpc.FP.NetFuelValueGainedDollars.ToString() );
                    else
                        fuelBuilder.AppendLine( "Net Fuel Lost: $" + ( -rpc.FP.NetFuelValueGainedDollars ).ToString() );
                }

                fuelBuilder.AppendLine( "Maintenance Cost: $" + rpc.FP.MaintCost.ToString() );
                fuelBuilder.AppendLine( "Total Cost Estimate: $" + rpc.FP.CostEstimateDollars.ToString() );
                iMessageBox.HighlightButtonIndex = 2;
                // The Cancel result belongs to the "Altitudes..." button. It opens the altitude
                // view on the next tick, after the message box is gone.
                if ( iMessageBox.ShowModal( this, fuelBuilder.ToString(),
                        rpc.Type.ToString() + " Route - Fueling Info",
                        iMessageBox.Buttons.OKCancel, "Close", "Altitudes..." ) == iDialogResult.Cancel ) {
                    Platform.Instance.ExecuteOnNextTick( _ShowAltitudes );
                }

                FBO.FuelPriceLayer.IsDirty = true;
            }

            /// <summary>
            /// Errors from opening the altitude view are logged through ErrorLimited rather than
            /// escaping the tick callback.
            /// </summary>
            private void _ShowAltitudes() {
                try {
                    lorriRo.Forms.VerticalFlightPlanForm.Show( CurrentState.AppForm, false );
                } catch ( Exception ex ) {
                    Log.ErrorLimited( "FlightPlanForm.SetAltitudes() - exception: {0}", ex );
                }
            }

            private void OptionSet_SelectionChanged( iRadioButton obj ) {
                // The radio Tag holds the RouteType, whose byte value is the route's slot in
                // RealPlan.Routes as assigned in _PopulateData. PreviousFlightPlan is cleared, and
                // listeners and the map are told about the new choice before the list is rebuilt.
                RouteType type = (RouteType) obj.Tag;
                CurrentState.FlightPlan = RealPlan.Routes[ (byte) type ];

                CurrentState.PreviousFlightPlan = null;
                RealPlan.CurrentSelectedRouteType = type;
                CurrentState.RaiseAlternateFlightPlansChanged();
                AviationMap.Instance.SetMapChanged( "NewRealPlanSelected" );
                SetDirty();
            }

            public void SetDirty() {
                // Deferred to the next tick so clicks and change events never rebuild controls
                // that are still handling the current event.
                Platform.Instance.ExecuteOnNextTick( _SetDirty );
            }

            private void _SetDirty() {
                _PopulateData();
                DrawnPanel.QuickDraw( _dataPanel );
                Refresh();
            }

            private void ToggleButtonEnables( bool areEnabled ) {
                BtnSettings.Enabled = areEnabled;
                BtnAccept.Enabled = areEnabled;
                BtnToggleExpand.Enabled = areEnabled;
            }

            public int CurrentIndex { get; set; }

            protected override bool _OnShowing() {
                Log.InfoFlush( "RealPlan-ApprovalForm -Showing" );
                // ActiveInstance is set only when the base allows the form to show.
                bool rtn = base._OnShowing();
                if ( rtn ) {
                    ActiveInstance = this;
                }

                return rtn;
            }

            protected override void _OnShown() {
                base._OnShown();
                CurrentIndex = 0;
                // Centered horizontally and placed at the top of the screen, 20 pixels down on
                // iOS.
                Left = ( Constants.Width - Width ) / 2;
                Top = Constants.IsIOS ? 20 : 0;
                // Route altitudes and elevation highlights stay forced on while the form is open;
                // _OnClosed turns both off.
                RouteLayer.ShowRouteAltitudes = true;
                ElevationHighlightsLayer.IsShowForced = true;

                // Both subscriptions are removed in _OnClosing. Any plan change rebuilds the list.
                FlightPlan.AnyFlightPlanChanged += FlightPlan_AnyFlightPlanChanged;
                CurrentState.FlightPlanChanged += CurrentState_FlightPlanChanged;
            }

            private void FlightPlan_AnyFlightPlanChanged( FlightPlan arg1, FlightPlan.ChangeEvent arg2 ) {
                SetDirty();
            }

            private void CurrentState_FlightPlanChanged( FlightPlan obj ) {
                SetDirty();
            }

            protected override void _OnClosing() {
                FlightPlan.AnyFlightPlanChanged -= FlightPlan_AnyFlightPlanChanged;
                CurrentState.FlightPlanChanged -= CurrentState_FlightPlanChanged;

                base._OnClosing();
                // A Cancel result restores RealPlan.OriginalRoute and then discards the
                // alternatives through _OnDone.
                if ( iDialogResult == iDialogResult.Cancel ) {
                    CurrentState.FlightPlan = RealPlan.OriginalRoute;
                    _OnDone();
                }
            }

            protected override void _OnClosed() {
                // Cleared only while it still refers to this form, so a newer instance stays
                // registered.
                if ( ActiveInstance == this ) {
                    ActiveInstance = null;
                }

                base._OnClosed();
                if ( WeatherModeForm.Instance != null ) {
                    WeatherModeForm.Instance.Close();
                }

                if ( ToggleWindsAloftForm.Instance != null ) {
                    ToggleWindsAloftForm.Instance.Close();
                }

                // Drops the path finder's node rows, final path and obstruction data, plus the
                // plan's original path reference, and clears PathFinding.ActiveInstance.
                PathFinding pf = PathFinding.ActiveInstance;
                if ( pf != null ) {
                    pf.AllNodes.FinalPath = null;
                    pf.AllNodes.Rows = null;
                    PathFinding.ActiveInstance = null;
                    pf.RP.ObstructionDataSet = null;
                    CurrentState.FlightPlan.OriginalRealPlanPath = null;
                }

                RouteLayer.ShowRouteAltitudes = false;
                ElevationHighlightsLayer.IsShowForced = false;
            }

            public void ShowRoute() {
                CurrentState.LoadAlternateFlightPlan( 0 );
                DrawnPanel.Draw( "ShowAirspace()" );
            }

            /// <summary>
            /// Done keeps whatever route is current and then discards the alternatives through
            /// _OnDone.
            /// </summary>
            private void btnDone_Click( iControl ctrl, Point mousePos ) {
                Close();
                _OnDone();
            }

            /// <summary>
            /// Clears RealPlan.Routes and tells listeners and the map that the alternatives are
            /// gone.
            /// </summary>
            private void _OnDone() {
                RealPlan.Routes = null;
                CurrentState.RaiseAlternateFlightPlansChanged();
                AviationMap.Instance.SetMapChanged( "CancelRealPlan" );
            }

            private void btnToggleExpand_Click( iControl ctrl, Point mousePos ) {
                _isExpanded = !_isExpanded;
                SetDirty();
            }

            /// <summary>
            /// Settings closes this form first, then opens the settings form.
            /// </summary>
            private void btnSettings_Click( iControl ctrl, Point mousePos ) {
                Close();
                SettingsForm.ShowForm( true );
            }

            private void btnSelectRoute_Click( iControl ctrl, Point mousePos ) {
                Close();
            }

            private void btnNext_Click( iControl ctrl, Point mousePos ) {
                // Steps forward, clamped at the last index of _routes, then redraws through
                // ShowRoute.
                CurrentIndex++;
                if ( CurrentIndex > _routes.Count - 1 ) {
                    CurrentIndex = _routes.Count - 1;
                }

                ShowRoute();
            }

            private void btnPrev_Click( iControl ctrl, Point mousePos ) {
                // Steps back, clamped at 0, then redraws through ShowRoute.
                CurrentIndex--;
                if ( CurrentIndex < 0 ) {
                    CurrentIndex = 0;
                }

                ShowRoute();
            }

        }
    }
}
