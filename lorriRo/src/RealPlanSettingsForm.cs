/*
 * Builds the Real Plan options dialog and writes each edit straight into Settings.Current, then
 * starts the optimizer. OnConstruct lays out controls top-down with a running y, and every text
 * field comes from _AddDataItem. _AddDataItem links the fields in tab order and routes clicks to a
 * keyboard editor, whose handlers parse the text into Settings fields. Pressing Run calls
 * StartRealPlan, which resets Routes and the wait counter, installs _SetNewFlightPlan as
 * OnRealPlanDone and calls FindRealPlan. FindRealPlan retries every 500 ms while a weather update
 * runs, then calls RealPlan.FindAsync. On success, _SetNewFlightPlan makes the fastest route
 * current and queues the approval form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using static lorriRo.AviationMap;
using lorriRo.Controls;
using lorriRo.Forms;
using static lorriRo.Map;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class RealPlan
    {
        internal partial class SettingsForm : lorriRo.Forms.iForm
        {
            /// <summary>
            /// When true, Cancel reopens the approval form and keeps Routes instead of clearing
            /// them.
            /// </summary>
            private bool _isFromApprovalForm = false;
            private iButton BtnGo;
            private iButton BtnCancel;
            private bool _isWideMode = Constants.Width >= 760;

            private iPanel _airspacePanel;
            private iTextBox _txtFuelStart;
            private iTextBox _txtFuelMax;
            private iTextBox _txtFuelMin;
            private iTextBox _txtFuelMinTime;
            private iTextBox _txtMaxAlt;
            private iTextBox _txtMinAGL;
            private iTextBox _txtMaintCost;
            private iCheckBox _cbAvoidWater;
            private iCheckBox _cbAdsbEquipped;
            private iCheckBox _cbMultiAltitude;
            private iComboBox _cmboWaterAvoidance;
            private iCheckBox _cbChooseFuelStops;
            private iCheckBox _cbShowVisuals;
            private string _speedUnits = "knots";
						/// <summary>
						/// Completion callback for RealPlan.FindAsync, with arguments in the order
						/// of _SetNewFlightPlan: success, fastest, cheapest, stitch time,
						/// complexity, elapsed. StartRealPlan assigns it before every search.
						/// </summary>
						public static Action<bool, FlightPlan, FlightPlan, Time, int, Time> OnRealPlanDone; 
						/// <summary>
						/// Set by StartRealPlan and cleared by _SetNewFlightPlan, so the approval
						/// form opens once per successful run.
						/// </summary>
						private static bool s_ShowApprovalForm = false;

            public static SettingsForm ActiveInstance { get; private set; } = null;
            public static void ShowForm(bool isFromApproval)
            {
                RealPlan.SettingsForm form = new RealPlan.SettingsForm(isFromApproval);
                form.ShowDialog();
            }

            public AircraftProfile Profile => AircraftProfile.Current;
            public Settings Settings => Settings.Current;

            /// <summary>
            /// Passes no owner to the base form, then builds every control in OnConstruct.
            /// </summary>
            public SettingsForm(bool isFromApproval) : base(null, false)
            {
                _isFromApprovalForm = isFromApproval;
                this.OnConstruct();
            }

            /// <summary>
            /// The first CheckedChanged of the visuals box only refreshes its text without
            /// advancing _visMode.
            /// </summary>
            private bool _isFirstVisualModeToggle = true;
            private Settings.VisualMode _visMode = Settings.VisualMode.ALL;

            /// <summary>
            /// While a weather update is in progress, this counts a wait and reschedules itself 500
            /// ms later. On the 13th wait it shows a busy box and stops, so at most 12 retries are
            /// queued. Once no update is running, it starts the search on the current plan.
            /// </summary>
            public static void FindRealPlan()
            {
                if (CurrentState.App.IsConductingWeatherUpdate)
                {
                    WaitCounts++;
                    if (WaitCounts > 12)
                    {
                        iMessageBox.ShowModal(null, "Conducting Weather/Winds update, please try again shortly.", "Busy with Weather Updates...");
                        return;
                    }

                    // Each retry adds one more dot, so the third wait shows "Updating
                    // Winds/Wx...". WaitCounts stays at 12 or below here, within the 20-character
                    // string.
                    CurrentState.App.MessageControl.AddMessage(3.0, "Updating Winds/Wx" + "....................".Substring(0, WaitCounts));
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(500), () => { FindRealPlan(); });
                    return;
                }

                FlightPlan originalRoute = CurrentState.FlightPlan;
                // With fewer than two waypoints no search starts, and OnRealPlanDone is never
                // invoked.
                if (originalRoute.Route.Count >= 2)
                {
                    Double startTimeOffset = originalRoute.Route.StartTimeOffsetFromWindsForecast.ToHours();
                    RealPlan.FindAsync(originalRoute.Route.FirstWaypoint, originalRoute.Route.LastWaypoint, true, startTimeOffset, OnRealPlanDone);
                }
            }

            /// <summary>
            /// Records the elapsed time even when the search fails. On success, the fastest route
            /// goes into slot 0 and becomes the current plan, and the previous plan is dropped. The
            /// cheapest route fills slot 1 only when one was found.
            /// </summary>
            private static void _SetNewFlightPlan(bool success, FlightPlan fastestRoute, FlightPlan cheapestRoute, Time stitchTime, Int32 complexity, Time elapsed)
            {
                RealPlan.LastElapsed = elapsed;
                if (!success)
                {
                    return;
                }

                RealPlan.Routes[0] = fastestRoute;
                CurrentState.FlightPlan = fastestRoute;
                CurrentState.PreviousFlightPlan = null;
                RealPlan.CurrentSelectedRouteType = RouteType.Fastest;
                if (cheapestRoute != null)
                {
                    RealPlan.Routes[1] = cheapestRoute;
                    CurrentState.RaiseAlternateFlightPlansChanged();
                }

                // The flag is reset before queuing, so a later completion without a new
                // StartRealPlan does not reopen the approval form.
                if (s_ShowApprovalForm)
                {
                    s_ShowApprovalForm = false;
                    Platform.Instance.ExecuteOnNextTick(() => RealPlan.ApprovalForm.ShowForm());
                }
            }
            public FlightPlan FP => CurrentState.FlightPlan;

						private List<iControl> _linkedLabels = new List<iControl>();
            /// <summary>
            /// Scales the 34-pixel base row by the font factor, so a factor of 1.5 gives 51 pixels.
            /// </summary>
            private int _rowHeight = Int32.Parse(Math.Round(34f * iFonts.FontSizeFactor).ToString());
            private int _rowSpace = 4;
            /// <summary>
            /// Layout runs top to bottom with y reset for each panel. The slider sits above the
            /// scroll panel, the option panels sit inside _panel, and the buttons sit below the
            /// scroll panel.
            /// </summary>
            private void OnConstruct()
            {
                this.ConfigureMoveableDialog(0, 0, 480, Constants.Height, "Real Plan Options");
                _noTitleBarCloseButton = true;
                this.TitlebarText = (this.Width < 630) ? "Real Plan" : "Real Plan Optimizer - Options";

                Int32 x = 4;
                Int32 y;

                y = _titleBar.Bottom + 2;
                Int32[] departureOptions;
                Int32 selIndex;
                Int32 count;
                // Returns the selectable minutes-ahead values, plus the index of the one matching
                // the plan's departure time.
                departureOptions = VerticalFlightPlanForm._GetTimeOptions(FP.DepartureTimeLocal, Winds.Database.Instance.MetaData, out selIndex, out count);

                this.AddControl<iLabel>(new iLabel("Departure Time", new Rectangle(0, y, 115, 50))).IsTextCentered = true;
                SliderTime = this.AddControl<iSliderSelections<int>>(new iSliderSelections<int>(new Rectangle(120, y, Width - 130, 50), SliderBackgroundBrush, iBrushes.Blue, 0, lorriRo.Forms.VerticalFlightPlanForm._GetDateTimeTextFromMinutesAhead, departureOptions));
                SliderTime.SelectionIndex = selIndex;
                SliderTime.SelectionIndexChanged += _OnTimeChanged;
                SliderTime.BaseFont = iFonts.Tahoma13Bold;
								SliderTime.FastIntervalIncrement = 4;

                y = SliderTime.Bottom + 10;
                // The scroll panel fills the space between the slider and the button row, leaving
                // 10 pixels and a button height at the bottom.
                MainScrollPanel = new lorriRo.Controls.ScrollablePanel(this, x, y, Width - 2 * x, Height - y - 10 - iButton.StandardHeight, true, true);
                if (CurrentState.IsNightMode)
                {
                    MainScrollPanel.BackColor = iColors.Gray_Darker3;
                }

                // A bordered panel drawn behind the scroll panel, widened to include its
                // scrollbar.
                this.AddControl<iPanel>(new iPanel(new Rectangle(x - 3, y - 2, MainScrollPanel.Width + MainScrollPanel.ScrollbarWidth + 5, MainScrollPanel.Height + 4))).BorderPen = iPens.Black_Width2;
                // Starts at full form height and is shrunk to the content bottom once all option
                // panels are placed.
                _panel = MainScrollPanel.AddControl<iPanel>(new iPanel(new Rectangle(0, 0, 460, Height)));

                y = 0;

                AircraftProfile p = AircraftProfile.Current;
                Settings s = Settings;

                string strAircraft = p.AircraftID;
                if (String.IsNullOrEmpty(strAircraft))
                {
                    strAircraft = "<Please Select>";
                }

                // Passing no change handler means _AddDataItem wires no click for this field. The
                // aircraft picker is attached separately on the next line.
                _txtAircraft = _AddDataItem(_panel, "Aircraft", strAircraft, null, null, ref y, false, false, true);
                _txtAircraft.Click += AcSelect_Click;
                // Replaces the advance made by _AddDataItem with a tighter 5-pixel gap below the
                // aircraft row.
                y = _txtAircraft.Bottom + 5;

                _airspacePanel = _panel.AddControl<iPanel>(new iPanel(new Rectangle(0, y, 460, 260)));
                _airspacePanel.BorderPen = iPens.Black_Width2;

                _airspacePanel.AddControl<iLabel>(new iLabel(("Airspaces to Avoid:"), new Rectangle(10, 2, 460, 26), 0, _hdrStyle));

                Int32 yAirspaceStart = 32;
                Int32 baseX = 0;
                y = yAirspaceStart;
                Int32 col = -1;

                // The first five layers stack in the left column at x 0, 45 pixels apart from y
                // 32. From the sixth layer on, col restarts at 0 in a right column at x 242, so
                // the seventh layer lands at y 77. The y advanced by _AddAirspaceCheckBox is
                // overwritten on each pass.
                foreach (IClickableLayer layer in VectorLayer.AirspaceLayers)
                {
                    col++;
                    if (col >= 5)
                    {
                        col = 0;
                        baseX = 242;
                    }
                    y = yAirspaceStart + col * 45;
                    Map.VectorLayer.Type layerType = layer.LayerType;
                    String displayName = VectorLayer.GetLayerTypeName(layerType);
                    if (layerType == VectorLayer.Type.TFRStadium)
                    {
                        displayName = "Stadium";
                    }

                    _AddAirspaceCheckBox(displayName, layerType, baseX, ref y);
                }

                iPanel panelFuelOptions = _panel.AddControl<iPanel>(new iPanel(new Rectangle(0, _airspacePanel.Bottom + 5, 460, 100)));
                panelFuelOptions.BorderPen = iPens.Black_Width2;

                panelFuelOptions.AddControl<iLabel>(new iLabel(("Fuel Options:"), new Rectangle(10, 2, 460, 26), 0, _hdrStyle));
                y = 32;
                _cbChooseFuelStops = panelFuelOptions.AddControl<iCheckBox>(new iCheckBox("Find Fuel Stops", new Rectangle(0, y, _Col1_Width, 40)));
                _cbChooseFuelStops.CheckedChanged += _cbChooseFuelStops_CheckedChanged;
                _cbShowVisuals = panelFuelOptions.AddControl<iCheckBox>(new iCheckBox("Show Visuals", new Rectangle(_Col2_X, y, _Col2_Width(panelFuelOptions), 40)));
                _cbShowVisuals.CheckedChanged += _cbShowVisuals_CheckedChanged;
                // _visMode must be loaded before _SetVisualCBText, which builds the label from it.
                _visMode = Settings.CurrentVisualMode;
                _SetVisualCBText(_cbShowVisuals);

                y = _cbChooseFuelStops.Bottom + 5;
                // Min Fuel Time uses the integer keypad (useDec false), while the other fuel
                // fields allow decimals.
                _txtFuelStart = _AddDataItem(panelFuelOptions, "Starting Fuel (Usable)", Settings.StartingFuel, _FuelUnits, this._OnModifyStartingFuel, ref y, true, true, true);
                _txtFuelMax = _AddDataItem(panelFuelOptions, "Max Fuel (Usable)", Settings.FuelRefillCapacity, _FuelUnits, this._OnModifyMaxFuel, ref y, true, true, true);
                _txtFuelMinTime = _AddDataItem(panelFuelOptions, "Min Fuel Time", Settings.FuelMinimumMinutes, "minutes", this._OnModifyMinFuelMinutes, ref y, true, false, true);
                // Fits the fuel panel to its last row, so the next panel can be placed from its
                // Bottom.
                panelFuelOptions.Height = y + 4;

                iPanel panelMoreOptions = _panel.AddControl<iPanel>(new iPanel(new Rectangle(0, panelFuelOptions.Bottom + 5, 460, 100)));
                panelMoreOptions.BorderPen = iPens.Black_Width2;

                panelMoreOptions.AddControl<iLabel>(new iLabel(("More Options:"), new Rectangle(10, 2, 460, 26), 0, _hdrStyle));
                y = 32;
                _txtMaxAlt = _AddDataItem(panelMoreOptions, "Max Alt(MSL)", Settings.CeilingAltitude.Feet, "ft", this._OnModifyMaxAltitude, ref y, true, true, true);
                _txtMinAGL = _AddDataItem(panelMoreOptions, "Min AGL", Settings.MinAGL.Feet, "ft", this._OnModifyMinAGL, ref y, true, true, true);
                // Starts as "---" rather than the stored cost. Its handler strips "$" and "(/hr)"
                // before parsing.
                _txtMaintCost = _AddDataItem(panelMoreOptions, "Maint Cost", "---", null, this._OnModifyMaintCost, ref y, true, true, true);
                Int32 x2;

                y = _txtMaintCost.Bottom + 5;
                _cbAdsbEquipped = panelMoreOptions.AddControl<iCheckBox>(new iCheckBox("ADSB Equipped", new Rectangle(0, y, panelMoreOptions.Width, 40)));
                _cbAdsbEquipped.CheckedChanged += _cbAdsbEquipped_CheckedChanged;

                y = _cbAdsbEquipped.Bottom + 5;
                _cbAvoidWater = panelMoreOptions.AddControl<iCheckBox>(new iCheckBox("Avoid Water", new Rectangle(0, y, 250, 40)));
                _cbAvoidWater.CheckedChanged += _cbAvoidWater_CheckedChanged;

                x2 = _cbAvoidWater.Right + 2;
                // The combo lists WaterAvoidanceOptions. Click-to-increment is off, and a click
                // opens a radio popup menu instead.
                _cmboWaterAvoidance = panelMoreOptions.AddControl<iComboBox>(new iComboBox(new Rectangle(x2, y, panelMoreOptions.Width - (x2 + 5), 40), RealPlan.Settings.WaterAvoidanceOptions));
                _cmboWaterAvoidance.EnableIncrementOnClick = false;
                _cmboWaterAvoidance.Click += _cmboWaterAvoidance_Click;
                _cmboWaterAvoidance.SelectedIndexChanged += _cmboWaterAvoidance_SelectedIndexChanged;

                y = _cmboWaterAvoidance.Bottom + 10;
                panelMoreOptions.Height = y;

                int panelSettingsBottom = panelMoreOptions.Bottom + 10;
                _panel.Height = panelSettingsBottom;

                iControl.SetFontDependencies(_linkedLabels.ToArray());

                y = MainScrollPanel.Bottom + 5;
                // Splits the width into two buttons with 10-pixel margins left, between and right.
                // At width 480 each is 225 wide: Cancel spans 10–235 and Run spans 245–470.
                Int32 buttonWidth = (Width - 30) / 2;
                x = 10;
                BtnCancel = AddButton("Cancel", x, y, buttonWidth, btnCancel_Click);
                x = BtnCancel.Right + 10;
                BtnGo = AddButton("Run Real Plan", x, y, buttonWidth, btnGo_Click);
                BtnGo.Highlighted = true;
                _OnConstruct();
            }

            /// <summary>
            /// Sets the winds query to the selected minutes ahead, then copies the resulting query
            /// time into the plan's UTC departure. The map is then marked changed so wind-dependent
            /// drawing updates.
            /// </summary>
            private void _OnTimeChanged(int timeIndex)
            {
                Int32 selectedValue = SliderTime.SelectedValue;
                Winds.Database.Instance.Times.SetQueryMinutesAhead("RPSF.TimeChanged", selectedValue);
                CurrentState.FlightPlan.SetDepartureTimeUTC("RPSF-TimeChanged-Winds", Winds.Database.Instance.Times.QueryTimeUTC);
                AviationMap.Instance.SetMapChanged("VPTimeChanged");

                DrawnPanel.QuickDraw(SliderTime);
            }

            /// <summary>
            /// Builds one radio item per option, casting the index to WaterAvoidance. Only the
            /// current setting shows as checked.
            /// </summary>
            private void _cmboWaterAvoidance_Click(iControl cmbo, Point mousePos)
            {
                PopupMenu menu = new PopupMenu("Water Avoidance Mode", Coordinate.Null, mousePos, this);
                for (int i = 0; i < RealPlan.Settings.WaterAvoidanceOptions.Length; i++)
                {
                    Settings.WaterAvoidance wa = (RealPlan.Settings.WaterAvoidance)i;
                    String name = RealPlan.Settings.WaterAvoidanceOptions[i];
                    Boolean isChecked = Settings.WaterAvoidanceSetting == wa;
                    menu.AddItem<Settings.WaterAvoidance>(name, menu.RadioImage(isChecked), wa, _OnWaterAvoidanceSelected);
                }
                menu.Show();
            }

            private void _OnWaterAvoidanceSelected(Coordinate coord, Point mousePos, Settings.WaterAvoidance waterAvoid)
            {
                Settings.WaterAvoidanceSetting = waterAvoid;
                _RefreshForm();
            }

            /// <summary>
            /// Relies on the combo index matching WaterAvoidance order.
            /// </summary>
            private void _cmboWaterAvoidance_SelectedIndexChanged(iComboBox cmbo)
            {
                Settings.WaterAvoidanceSetting = (RealPlan.Settings.WaterAvoidance)cmbo.SelectedIndex;
            }

            private void _cbChooseFuelStops_CheckedChanged(iCheckBox cb)
            {
                Settings.FindFuelStops = cb.Checked;
                _RefreshForm();
            }
            private void _cbShowVisuals_CheckedChanged(iCheckBox cb)
            {
                _CycleVisualMode(cb);
                _RefreshForm();
            }
            private String _lastVisText = null;
            /// <summary>
            /// The first toggle only refreshes the text. Unchecking while in ALL stores DISABLED
            /// but leaves _visMode at ALL. Unchecking in any other mode re-checks the box instead.
            /// A checked box advances the mode: Paths becomes Obstruction, and Highlights wraps to
            /// ALL. After disabling from ALL, checking again moves ALL to None. A saved DISABLED
            /// starts _visMode at DISABLED, so the next advance gives ALL.
            /// </summary>
            private void _CycleVisualMode(iCheckBox cb)
            {
                if (_isFirstVisualModeToggle)
                {
                    _isFirstVisualModeToggle = false;
                    _SetVisualCBText(cb);
                    return;
                }

                if (_visMode == Settings.VisualMode.ALL && !cb.Checked)
                {
                    Settings.CurrentVisualMode = Settings.VisualMode.DISABLED;
                    _SetVisualCBText(cb);
                    return;
                }

                if (!cb.Checked)
                {
                    cb.Checked = true;
                    return;
                }

                if (_visMode == Settings.VisualMode.Highlights)
                {
                    _visMode = Settings.VisualMode.ALL;
                }
                else
                {
                    _visMode = _visMode + 1;
                }

                Settings.CurrentVisualMode = _visMode;
                _SetVisualCBText(cb);
            }

            /// <summary>
            /// Shows "Show Visuals" when disabled, otherwise the current _visMode. It logs only
            /// when the text actually changes.
            /// </summary>
            private void _SetVisualCBText(iCheckBox cb)
            {
                if (Settings.CurrentVisualMode == Settings.VisualMode.DISABLED)
                {
                    cb.Text = "Show Visuals";
                }
                else
                {
                    cb.Text = "Show: " + _visMode.ToString();
                }

                if (cb.Text != _lastVisText)
                {
                    _lastVisText = cb.Text;
                    Log.Warn("RealPlan-ShowVisuals: {0}, '{1}'", _visMode, _lastVisText);
                }
            }

            private void _cbAvoidWater_CheckedChanged(iCheckBox cb)
            {
                Settings.AvoidWater = cb.Checked;
                _RefreshForm();
            }

            private void _cbAdsbEquipped_CheckedChanged(iCheckBox cb)
            {
                Settings.AdsbEquipped = cb.Checked;
            }

            /// <summary>
            /// Calls CaptureMinFuelRatio on the settings before the profile picker opens.
            /// _AcSelected then refreshes the form.
            /// </summary>
            private void AcSelect_Click(iControl arg1, Point arg2)
            {
                this.Settings.CaptureMinFuelRatio();
                AircraftProfile.UI.SelectProfile(this, _AcSelected, true, true);
            }

            private void _AcSelected()
            {
                _RefreshForm();
            }

            private static String _FuelUnits => CurrentState.Settings.FuelUnitAbbrev;
            /// <summary>
            /// Each of these handlers parses the trimmed text straight into its Settings field by
            /// reference, so edits take effect with no separate save step.
            /// </summary>
            private void _OnModifyStartingFuel(iControl ctrl, bool isComplete)
            {
                Utilities.TryParse(ctrl.Text.Trim(), 1, ref Settings.StartingFuel);
            }
            private void _OnModifyMaxFuel(iControl ctrl, bool isComplete)
            {
                Utilities.TryParse(ctrl.Text.Trim(), 1, ref Settings.FuelRefillCapacity);
            }
            private void _OnModifyMinFuel(iControl ctrl, bool isComplete)
            {
                Utilities.TryParse(ctrl.Text.Trim(), 1, ref Settings.FuelMinimum);
            }

            private void _OnModifyMinFuelMinutes(iControl ctrl, bool isComplete)
            {
                Utilities.TryParse(ctrl.Text.Trim(), 1, ref Settings.FuelMinimumMinutes);
            }
            private void _OnModifyMaxAltitude(iControl ctrl, bool isComplete)
            {
                // Writes the _Feet backing field of the stored Altitude directly through a ref.
                Utilities.TryParse(ctrl.Text.Trim(), ref Settings.CeilingAltitude._Feet);
            }
            private void _OnModifyMinAGL(iControl ctrl, bool isComplete)
            {
                Utilities.TryParse(ctrl.Text.Trim(), ref Settings.MinAGL._Feet);
            }
            /// <summary>
            /// val starts at 20, the same dollars as the 2000-cent default. "$25.50(/hr)" becomes
            /// "25.50" and is stored as 2550 cents.
            /// </summary>
            private void _OnModifyMaintCost(iControl ctrl, bool isComplete)
            {
                Double val = 20d;
                Utilities.TryParse(ctrl.Text.Replace("$", "").Replace("(/hr)", "").Trim(), ref val);
                Settings.MaintCostCentsHr = (Int32)Math.Round(100 * val);
            }

            private void _ValidateFormData()
            {
                _CheckFuelMax(ref Settings.StartingFuel, "Starting Fuel (Usable)");
                _CheckFuelMax(ref Settings.FuelRefillCapacity, "Max Fuel (Usable)");

                _EnsureValidMinFuel();
            }

            /// <summary>
            /// A minimum fuel at or above refill capacity is replaced with the profile default. For
            /// example, a minimum of 50 with a capacity of 40 is reset.
            /// </summary>
            private void _EnsureValidMinFuel()
            {
                if (Settings.FuelMinimum >= Settings.FuelRefillCapacity)
                {
                    Settings.SetDefaultMinFuel(Profile);
                }
            }
            private void _CheckFuelMax(ref Double fuelAmount, String fieldName)
            {
            }

            /// <summary>
            /// Places a label w1 wide at x1 with the box right after it, then moves y to 5 pixels
            /// below the box.
            /// </summary>
            private iTextBox _AddTextBox(String labelTxt, String defaultVal, String units, int x1, int w1, int w2, ref Int32 y, iPanel panel)
            {
                Int32 x2 = x1 + w1;
                panel.AddControl<iLabel>(new iLabel(labelTxt, new Rectangle(x1, y, w1, 30), 0, _dataStyle));
                iTextBox txt = panel.AddControl<iTextBox>(new iTextBox(defaultVal, new Rectangle(x2, y, w2, 30), 0, _labelBold, iBrushes.Gray_Lighter2, iColors.Black));
                txt.DisplayUnits = units;
                y = txt.Bottom + 5;
                return txt;
            }

            /// <summary>
            /// A checked box means the airspace is avoided, so a box starts checked when its type
            /// is not in IgnoredAirspaces. The layer type travels in Tag for the change handler.
            /// </summary>
            private iCheckBox _AddAirspaceCheckBox(String name, VectorLayer.Type typ, int x, ref Int32 y)
            {
                Rectangle rect = new Rectangle(x, y, 210, 40);
                y += 40;
                iCheckBox cb = _airspacePanel.AddControl<iCheckBox>(new iCheckBox(name, rect));
                cb.Tag = typ;
                cb.Checked = !Settings.IgnoredAirspaces.Contains(typ);
                cb.CheckedChanged += _AirspaceCb_CheckedChanged;
                return cb;
            }

            /// <summary>
            /// Adds on uncheck and removes on check, each only when needed, so IgnoredAirspaces
            /// never holds duplicates.
            /// </summary>
            private void _AirspaceCb_CheckedChanged(iCheckBox cb)
            {
                Map.VectorLayer.Type layerType = (Map.VectorLayer.Type)cb.Tag;
                bool alreadyIgnored = Settings.Current.IgnoredAirspaces.Contains(layerType);
                if (cb.Checked)
                {
                    if (alreadyIgnored)
                    {
                        Settings.Current.IgnoredAirspaces.Remove(layerType);
                    }
                }
                else
                {
                    if (!alreadyIgnored)
                    {
                        Settings.Current.IgnoredAirspaces.Add(layerType);
                    }
                }
            }

            /// <summary>
            /// From the approval flow, this closes and reopens the approval form on the next tick,
            /// keeping the computed Routes. Otherwise it clears Routes, closes and marks the map
            /// changed so drawn routes are refreshed.
            /// </summary>
            private void btnCancel_Click(iControl arg1, Point arg2)
            {
                if (_isFromApprovalForm)
                {
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        this.Close();
                        RealPlan.ApprovalForm.ShowForm();
                    });
                }
                else
                {
                    Routes = null;
                    Close();
                    AviationMap.Instance.SetMapChanged("CancelRealPlan");
                }
            }

            /// <summary>
            /// Blocks a second Run press while the close queued for the next tick is still pending.
            /// </summary>
            private bool _closeClicked = false;
            private void btnGo_Click(iControl arg1, Point arg2)
            {
                if (_closeClicked)
                {
                    return;
                }

                if (string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
                {
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        iMessageBox.ShowModal(this, "You must select an Aircraft profile for Real Plan to work.", "Please Select Aircraft Profile");
                    });
                    return;
                }

                // Finding fuel stops needs fuel price data. The age check uses
                // Winds.Database.LastUpdateTime floored to whole days, so 1.9 days counts as 1 and
                // prompts, while 0.9 counts as 0 and does not.
                if (Settings.Current.FindFuelStops)
                {
                    if (FBO.FuelPrice.Data == null)
                    {
                        iMessageBox.ShowModal(this, "Real Plan cannot find fuel stops without Fuel Price data.  Please connect to the internet and restart iFly to download the latest Fuel price data.", "Cannot Find Fuel Stops");
                        return;
                    }
                    else
                    {
                        TimeSpan age = Time.UtcNow - Winds.Database.LastUpdateTime;
                        Int32 days = (Int32)Math.Floor(age.TotalDays);
                        if (days >= 1)
                        {
                            iMessageBox.HighlightButtonIndex = 2;
                            if (iMessageBox.ShowModal(this, "Fuel Price data is more than '" + days.ToString() + "' days old, and so Fuel Price data may no longer be accurate.  To ensure more accurate results from Real Plan, please connect to the internet and restart iFly to download the latest Fuel price data.\n\nOr you may continue with Real Plan using the current expired Fuel Price data.", "Fuel Prices Out-of-Date", iMessageBox.Buttons.YesNo, "Proceed", "Cancel") == iDialogResult.No)
                            {
                                return;
                            }
                        }
                    }
                }

                // The flag and the queued close come before StartRealPlan, so the search begins
                // while this form is still closing.
                iForm.CloseCompetingForms(lorriRo.Forms.FlightPlanForm.ActiveInstance);
                _closeClicked = true;
                Platform.Instance.ExecuteOnNextTick(this.Close);
                StartRealPlan();
            }

            /// <summary>
            /// Allocates four route slots and saves the current plan as OriginalRoute, then strips
            /// earlier Real Plan insertions from it. It resets WaitCounts so the retry limit starts
            /// fresh, arms the approval flag and installs the completion callback before searching.
            /// </summary>
            public static void StartRealPlan()
            {
                Routes = new FlightPlan[4];
                OriginalRoute = CurrentState.FlightPlan;
                RealPlan.OriginalRoute.Route.Plan.RemoveRealPlanInsertions();
                WaitCounts = 0;
                s_ShowApprovalForm = true;
                OnRealPlanDone = _SetNewFlightPlan;
                CurrentState.FlightPlan.ShowOnMap();
                FindRealPlan();
            }

            private iSliderSelections<int> SliderTime ;

            private iTextBox _txtAircraft;

            private iPanel _panel;

            /// <summary>
            /// In a non-compact layout on a 460-wide panel, the label column is 240, values start
            /// at x 250 and are 205 wide. The compact layout widens the label column to 250.
            /// </summary>
            private int _Col1_Width => 250 - (Constants.IsCompactLayout ? 0 : 10);
            private int _Col2_X => 5 + _Col1_Width + 5;
            private int _Col2_Width(iPanel panel) => panel.Width - _Col2_X - 5;


            /// <summary>
            /// A field is enabled when it is editable or has a handler. Clicks are wired only when
            /// changeHandler is non-null. With editEnabled, a click opens the keyboard editor,
            /// which then calls changeHandler. Fields are chained through NextTextBox in creation
            /// order, and y moves down by the row height plus 4.
            /// </summary>
            private iTextBox _AddDataItem(iPanel panel, string labelText, object defaultValue, string units, Action<iControl, Boolean> changeHandler, ref int y, Boolean isNumeric, Boolean useDec, Boolean editEnabled)
            {
                Boolean handlerEnabled = editEnabled || changeHandler != null;
                const Int32 marginBetweenRows = 1;
                Int32 rowH = this._rowHeight;
                Int32 labelWidth = _Col1_Width;
                Int32 ctrlX = _Col2_X;
                Int32 ctrlW = _Col2_Width(panel);

                iLabel lbl = panel.AddControl<iLabel>(new iLabel(labelText, new Rectangle(5, y, labelWidth, rowH), 0, s_LabelFont));
                iFont valFont = handlerEnabled ? s_ValueFont : s_ValueFont_Disabled;
                iTextBox txt = panel.AddControl<iTextBox>(new iTextBox(defaultValue.ToString(), new Rectangle(ctrlX, y, ctrlW, rowH), 3, valFont));
                txt.Enabled = handlerEnabled;
                txt.IsClickable = handlerEnabled;
                txt.MaxCharacters = 70;
                txt.SuffixOnFocused = '|';
                txt.DisplayUnits = units;

                if (isNumeric)
                {
                    txt.KeyboardMode = useDec ? KeyboardMode.Numeric_Decimal : KeyboardMode.NumericOnly;
                }
                else
                {
                    txt.KeyboardMode = KeyboardMode.Normal;
                }
                txt.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
                txt.DisplayTextForDoneKey = "Done";

                Boolean isDay = !CurrentState.IsNightMode;

                if (!handlerEnabled)
                {
                    if (!isDay)
                    {
                        txt.TextColor = iColors.Gray_Light;
                        txt.BackgroundBrush = s_DisabledNightBrush;
                    }

                    txt.OutlinePen = (isDay ? iPens.Black : iPens.Lighter2Gray);
                }
                else
                {
                    txt.OutlinePen = (isDay ? iPens.Black_Width3 : iPens.Lighter2Gray_Width2);
                    txt.BackgroundBrush = s_EnabledBrush;
                    txt.BackgroundBrush_Focused = s_EnabledFocusedBrush;
                    txt.OutlinePen_Focused = (isDay ? iPens.Red_Darker_Width4 : iPens.LightGrayBlue_Width4);
                }
                if (!isDay)
                {
                    txt.TextColor = iColors.Gray_Lighter;
                }

                txt.AllowLowercase = true;

                // Without editEnabled, a click calls changeHandler directly instead of opening the
                // editor.
                Action<iControl, Boolean> clickHandler = changeHandler;
                if (editEnabled)
                {
                    clickHandler = (ctrl, isComplete) =>
                    {
                        _EditTextBox(ctrl, labelText, changeHandler);
                    };
                }

                if (changeHandler != null)
                {
                    txt.Click += (ctrl, mouseLoc) => _OnFieldClicked(ctrl, clickHandler);
                }

                // Links each new box after the previous one, giving the keyboard's next-field
                // order.
                if (_firstTextBox == null) _firstTextBox = txt;

                if (_prevTextBox != null)
                {
                    _prevTextBox.NextTextBox = txt;
                }
                _prevTextBox = txt;

                // Collects each label so OnConstruct can pass them all to SetFontDependencies.
                _linkedLabels.Add(lbl);

                if (marginBetweenRows != 0)
                {
                    y += rowH + _rowSpace;
                }
                return txt;
            }

            private const int XMargin = 5;

            private iTextBox _firstTextBox;
            private iTextBox _prevTextBox;
            
            /// <summary>
            /// Opens the keyboard editor titled with the field label, passing the change handler
            /// along. The form is refreshed after the dialog call returns.
            /// </summary>
            private void _EditTextBox(iControl ctrl, string labelText, Action<iControl, Boolean> textChangedHandler)
            {
                iTextBox txt = ctrl as iTextBox;
                EditTextBoxKeyboard.ShowDialog(this, labelText, txt, textChangedHandler);
                _RefreshForm();
            }

            private iTextBox _lastFocusTextBox;
        }
    }
}
