/*
 * A floating dialog with two sliders that picks the forecast time and the altitude shown by the
 * winds-aloft map layer. The static constructor subscribes to database updates, query-minute
 * changes and map-mode changes, and each handler acts only on the single live Instance. ToggleForm
 * and ShowForm prepare the layer and database, and return null without opening a form when the
 * database is not ready; otherwise a new form is shown and _OnShown closes any older one and
 * registers itself. Slider changes are written back to Winds.Database and mark the map changed,
 * and the title bar shows the value being dragged until mouse-up. Closing clears Instance,
 * disables the layer and remembers the position for the next open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using static lorriRo.Charts;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.Core;

namespace lorriRo.Forms {
    internal class ToggleWindsAloftForm : iForm {

        /// <summary>
        /// Raised by _2OnTimeChanged with the slider index, after the database's query minutes have
        /// already been updated.
        /// </summary>
        public static event Action<int> TimeChanged;
        /// <summary>
        /// Assigned in _OnShown and cleared in _OnClosing only by the form that holds it, so the
        /// static handlers do nothing while no form is open.
        /// </summary>
        public static ToggleWindsAloftForm Instance { get; private set; }

        private readonly string CaptionText = "Hi-Res Winds Aloft";
        private Winds.MetaData _metaData;
        private iSliderSelections<int> _sliderBarTime;
        private iSliderSelections<Altitude> _sliderBarAlt;
        private int _savedWindMinsAhead;
        /// <summary>
        /// Shared by both sliders of every instance; created once in the static constructor.
        /// </summary>
        private static iBrush SliderBackgroundBrush;

        /// <summary>
        /// Runs once for the type, so these subscriptions outlive any single form; this is why
        /// every handler checks Instance for null.
        /// </summary>
        static ToggleWindsAloftForm() {
            SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
            Winds.Database.DatabaseUpdated += _OnWindsDBUpdated;
            Winds.Database.QueryMinutesChanged += _HandleQueryMinutesChanged;
            CurrentState.AviationMap.MapModeChanged += AviationMap_MapModeChanged;
        }

        /// <summary>
        /// Shows the form only while the map mode is at or above InstrumentsPanel in enum order,
        /// and assigns Visible only when it would change.
        /// </summary>
        private static void AviationMap_MapModeChanged() {
            if (Instance != null) {
                var isVisible = AviationMap.Instance.MapModeType >= AviationMap.ModeType.InstrumentsPanel;
                if (Instance.Visible != isVisible) {
                    Instance.Visible = isVisible;
                }
            }
        }

        /// <summary>
        /// _metaData must be refreshed first because _GetTimeOptions reads it; the altitude list
        /// does not depend on the database.
        /// </summary>
        private static void _OnWindsDBUpdated(Winds.Database db) {
            if (Instance != null) {
                Instance._metaData = db.MetaData;
                Instance._sliderBarAlt.Values = Instance._GetAltOptions();
                Instance._sliderBarTime.Values = Instance._GetTimeOptions();
            }
        }

        /// <summary>
        /// When opening fails because ShowForm returned null, the layer is turned off and the user
        /// may request an immediate weather download; no form is opened in that case.
        /// </summary>
        public static void ToggleForm(bool showIt) {
            var form = Instance;
            if (showIt) {
                if (form == null) {
                    Log.Info("Hi-Res Winds - form opening now");
                    form = ShowForm();
                    if (form == null) {
                        Winds.Layer.Enabled = false;
                        iMessageBox.HighlightConfirmButton();
                        var dlgResult = iMessageBox.ShowModal(null, "Recent hi-res winds data is not available on this device.\n\nAttempt to download it now? (requires internet connnection)", "Local Winds Data Not Found",
                            iMessageBox.Buttons.YesNo);
                        if (dlgResult == iDialogResult.Yes) {
                            CurrentState.App.RequestImmediateWeatherUpdate("Toggled Winds Aloft");
                        }
                    }
                }
                else {
                    Log.Info("Hi-Res Winds - form already opened!");
                }
            }
            else {
                if (form != null) {
                    Log.Info("Hi-Res Winds - Closing form!: {0}", form.ToString());
                    form.Close();
                }
            }
        }

        /// <summary>
        /// Order matters: the layer is enabled and query minutes reset before the readiness check,
        /// and both the layer and the null return undo this on failure. An already visible Instance
        /// is returned as is; a new form becomes Instance only once _OnShown runs.
        /// </summary>
        public static ToggleWindsAloftForm ShowForm() {
            Winds.Layer.Enabled = true;
            Winds.Database.Instance.SetQueryMinutesAheadToDefault("ToggleWindsAloftForm-ShowForm");
            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel) {
                CurrentState.App.GoBackToMapMode(Controller.ActiveLayer, false);
            }
            if (AviationMap.Instance.ZoomLevel < 14 && !RealPlan.IsActive) {
                AviationMap.Instance.ZoomLevel = 14;
            }
            Winds.Database.SetEnabled();
            if (Winds.Database.IsReadyForUse == false) {
                Winds.Layer.Enabled = false;
                return null;
            }
            Winds.Database.UpdateHoursSkew();
            if (Instance != null && Instance.Visible) {
                return Instance;
            }
            ToggleWindsAloftForm windsForm = new ToggleWindsAloftForm();
            windsForm.Show();
            return windsForm;
        }

        /// <summary>
        /// Private, so forms are created only through ShowForm.
        /// </summary>
        private ToggleWindsAloftForm()
            : base(false) {
            OnConstruct();
        }

        /// <summary>
        /// Closing the older form runs its _OnClosing, which clears Instance and disables the
        /// layer; the layer and wind flags are therefore set again after this form registers.
        /// </summary>
        protected override void _OnShown() {
            if (ToggleWindsAloftForm.Instance != null && ToggleWindsAloftForm.Instance != this) {
                ToggleWindsAloftForm.Instance.Close();
            }
            ToggleWindsAloftForm.Instance = this;
            base._OnShown();
            Winds.Layer.Enabled = true;
            Weather.IsWeatherMode = false;
            Weather.AllowCloudsToShow = false; // to disable WX-map clouds when weather is turned off
            Weather.AllowWindsToShow = true;
        }

        /// <summary>
        /// Only the registered form clears Instance and disables the layer, so a replaced form
        /// closing late cannot switch off its successor's layer. The location is saved in every
        /// case for the next OnConstruct.
        /// </summary>
        protected override void _OnClosing() {
            if (ToggleWindsAloftForm.Instance == this) {
                ToggleWindsAloftForm.Instance = null;
                Winds.Layer.Enabled = false;
            }
            s_LastFormLocation = Location;
            base._OnClosing();
            Winds.Database.UpdateHoursSkew();
        }

        protected override void _OnClosed() {
            Weather.AllowWindsToShow = false;
            base._OnClosed();
        }

        /// <summary>
        /// The default position puts the form 60 px left of the screen's right edge, with its
        /// bottom at the screen height. titleH is computed before TitlebarHeight is reduced by 12.
        /// Each control is 270 - 6 - 59 = 205 px wide.
        /// </summary>
        private void OnConstruct() {
            _savedWindMinsAhead = Winds.Database.Instance.Times.QueryMinutesAhead;
            int formW = 270;
            int titleH = TitlebarHeight + 98 - 12;
            int margin = 3;
            int formX = Constants.Width - 60 - formW;
            int formY = Constants.Height - titleH;
            if (s_LastFormLocation != null) {
                formX = s_LastFormLocation.Value.X;
                formY = s_LastFormLocation.Value.Y;
            }
            TitlebarHeight -= 12;
            ConfigureMoveableDialog(formX, formY, formW, titleH, CaptionText);
            _titleBar.IsTextFittingDisabled = true;
            _titleBar.IsFontScalingDisabled = true;
            _titleBar.Font = iFonts.Tahoma14Bold;
            _titleBar.IsClickable = true;

            int labelW = 58;
            int controlH = 46;
            int controlW = formW - margin * 2 - (labelW + 1);
            int nextY = _titleBar.Bottom;
            int controlX = margin + labelW;

            var tLabel = AddControl(new iLabel("Time", new Rectangle(margin, nextY, labelW, controlH), 0, iFonts.Tahoma13Bold));
            tLabel.BackgroundBrush_MouseDown = null;
            tLabel.IsTextCentered = true;
            _metaData = Winds.Database.Instance.MetaData;
            var timeValues = _GetTimeOptions();
            var altValues = _GetAltOptions();

            _sliderBarTime = AddControl(new iSliderSelections<int>(new Rectangle(controlX, nextY, controlW, controlH), SliderBackgroundBrush, iBrushes.Blue, 0, _GetTimeSliderText, timeValues));
            _sliderBarTime.SelectionIndexChanged += _OnTimeChanged;
            _sliderBarTime.MouseDown += _sliderTime_MouseDown;
            _sliderBarTime.MouseUp += _sliderBar_MouseUp;
            this._SetSliderBarTimeIndex();
            _sliderBarTime.BaseFont = iFonts.Tahoma13Bold;

            nextY += 48;
            var aLabel = AddControl(new iLabel("Alt.", new Rectangle(margin, nextY, labelW, controlH), 0, iFonts.Tahoma13Bold));
            aLabel.BackgroundBrush_MouseDown = null;
            aLabel.IsTextCentered = true;
            _sliderBarAlt = AddControl(new iSliderSelections<Altitude>(new Rectangle(controlX, nextY, controlW, controlH), SliderBackgroundBrush, iBrushes.Blue, 0, _GetAltSliderText, altValues));
            // Read from the layer, while _OnAltChanged writes the altitude to Winds.Database.
            Altitude altitude = Winds.Layer.Instance.QueryAltitude;
            if (altitude.IsNull) {
                // if previously "USER FL" was chosen on the paged map then we may not have an alt! If so, default to 6kft
                altitude = Altitude.FromFeet(6000);
            }
            // The change handler is attached after this initial selection, so setting it cannot
            // run _OnAltChanged.
            _sliderBarAlt.SelectionIndex = Winds.Database.Instance.MetaData.FindAltIndex(altitude.Feet);
            _sliderBarAlt.SelectionIndexChanged += _OnAltChanged;
            _sliderBarAlt.MouseDown += _sliderAlt_MouseDown;
            _sliderBarAlt.MouseUp += _sliderBar_MouseUp;

            iControl.SetFontDependencies(tLabel, aLabel);
            MakeControlsAbleToDragForm(tLabel, aLabel);
            DrawnPanel.IsQuickDrawEnabled = true;
            _OnConstruct();
        }

        /// <summary>
        /// A null text keeps the current title; dirtyControl is redrawn together with the title
        /// bar, and drawNow false only stores the text.
        /// </summary>
        private void _SetTitlebarText(string text = null, iControl dirtyControl = null, bool drawNow = true) {
            text = text ?? TitlebarText;
            TitlebarText = text;
            if (drawNow) {
                if (dirtyControl != null) {
                    DrawnPanel.QuickDraw(_titleBar, dirtyControl);
                }
                else {
                    DrawnPanel.QuickDraw(_titleBar);
                }
            }
        }

        private void _sliderTime_MouseDown(iControl ctrl, Point mouseLoc) {
            this._SetTitlebarText(_GetTitleBarText_Time(), null, true);
        }

        private void _sliderAlt_MouseDown(iControl ctrl, Point mouseLoc) {
            this._SetTitlebarText(_GetTitleBarText_Alt(), null, true);
        }

        private void _sliderBar_MouseUp(iControl ctrl, Point mouseLoc) {
            this._SetDefaultTitlebarText();
            DrawnPanel.Draw("SliderMouseUp");
        }

        /// <summary>
        /// Minute values at or above 999000000 mean winds are hidden; _GetTimeOptions puts
        /// 999999999 as the last slider position, so that position shows the red HIDDEN title.
        /// </summary>
        private void _SetDefaultTitlebarText() {
            if (Winds.Database.Instance.Times.QueryMinutesAhead < 999000000) {
                TitlebarText = CaptionText;
                _titleBar.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
            }
            else {
                TitlebarText = "Winds Aloft - HIDDEN";
                _titleBar.TextColor = iColors.Red_Paler;
            }
        }

        /// <summary>
        /// Keeps the time slider in step when the query minutes change elsewhere.
        /// </summary>
        private static void _HandleQueryMinutesChanged(int minsAhead) {
            if (ToggleWindsAloftForm.Instance != null) {
                ToggleWindsAloftForm.Instance._SetSliderBarTimeIndex();
            }
        }

        private void _SetSliderBarTimeIndex() {
            // Skipped while the user is dragging, so an outside change cannot move the thumb under
            // the pointer.
            if (!_sliderBarTime.IsMouseDown) {
                _sliderBarTime.SelectionIndex = Winds.Database.Instance.FindClosestTimeIndex(Winds.Database.Instance.Times.QueryMinutesAhead, _sliderBarTime.Values);
            }
        }

        private void _OnTimeChanged(int timeIndex) {
            // Deferred to the next tick; _2OnTimeChanged reads the slider's SelectedValue at that
            // time, while timeIndex is only passed on to TimeChanged.
            Platform.Instance.ExecuteOnNextTick(() => _2OnTimeChanged(timeIndex));
        }

        static System.Drawing.Point? s_LastFormLocation = null;

        private void _2OnTimeChanged(int timeIndex) {
            // Stores the selected minutes, which may be the 999999999 hidden sentinel, then
            // redraws the map and title before notifying listeners.
            Winds.Database.Instance.Times.SetQueryMinutesAhead("TogWindForm.TimeChanged", _sliderBarTime.SelectedValue);
            AviationMap.Instance.SetMapChanged("WindsTimeChanged");
            _titleBar.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
            _SetTitlebarText(_GetTitleBarText_Time(), null, true);
            DrawnPanel.QuickDraw(_titleBar, _sliderBarTime);
            if (TimeChanged != null) {
                TimeChanged(timeIndex);
            }
        }

        private bool _queueRealPlanRecalc;

        /// <summary>
        /// Acts only while an approval form is open: each non-null route is flagged for full
        /// analysis and updated, then the form is marked dirty.
        /// </summary>
        private void _RecalcFlightData() {
            _queueRealPlanRecalc = false;
            if (RealPlan.ApprovalForm.ActiveInstance != null) {
                if (RealPlan.Routes != null) {
                    foreach (var fp in RealPlan.Routes) {
                        if (fp != null) {
                            fp.Route.DoFullAnalysisNextTime = true;
                            fp.Route.UpdateRouteData(true);
                        }
                    }
                }
                RealPlan.ApprovalForm.ActiveInstance.SetDirty();
            }
        }

        private string _GetTitleBarText_Time() {
            int minsAhead = _sliderBarTime.SelectedValue;
            // The same hidden threshold as _SetDefaultTitlebarText.
            if (minsAhead >= 999000000) {
                return "Winds Aloft - HIDDEN";
            }
            return Winds.Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minsAhead, true) + " (local)";
        }

        private void _OnAltChanged(int altIndex) {
            // Treats the index as thousands of feet, matching _GetAltOptions: index 6 gives 6000
            // ft.
            Altitude alt = Altitude.FromFeet(altIndex * 1000);
            Winds.Database.Instance.QueryAltitude = alt;
            AviationMap.Instance.SetMapChanged("WindsAltitudeChanged");
            this._SetTitlebarText(_GetTitleBarText_Alt(), _sliderBarAlt, true);
        }

        public void UpdateAltitudeSlider() {
            // Resyncs the slider from the layer's altitude, for changes made outside this form.
            _sliderBarAlt.SelectionIndex = Winds.Database.Instance.MetaData.FindAltIndex(Winds.Layer.Instance.QueryAltitude.Feet);
        }

        private string _GetTitleBarText_Alt() {
            // The "#,###" format groups thousands: 12000 ft gives "Altitude: 12,000 ft".
            return "Altitude: " + _sliderBarAlt.SelectedValue.Feet.ToString("#,###") + " ft";
        }

        private Altitude[] _GetAltOptions() {
            // Indices 1 to 41 hold 1000 to 41000 ft, so an index equals thousands of feet; index 0
            // keeps the type's default value.
            var alts = new Altitude[42];
            for (int index = 1; index < alts.Length; index++) {
                Altitude alt = Altitude.FromFeet(index * 1000);
                alts[index] = alt;
            }
            if (alts.Length == 0) {
                return new[] { Altitude.FromFeet(10000) };
            }
            return alts;
        }

        private string _GetAltSliderText(Altitude alt) {
            // Shows thousands of feet to one decimal: 6000 ft gives "6 Kft".
            return (Math.Round(alt.Feet / 1000.0, 1)) + " Kft";
        }

        /// <summary>
        /// Builds hourly minute offsets from hour 0 up to the largest hours-ahead value, filling
        /// gaps. For [-1, 0, 3, 6], -1 adds nothing because hour starts at 0, 0 adds 0, 3 adds 60
        /// to 180 and 6 adds 240 to 360. A value smaller than one already reached adds nothing.
        /// </summary>
        private int[] _GetTimeOptions() {
            var mins = new List<int>(_metaData.RelativeHoursAhead.Count);
            int hour = 0;
            foreach (int hoursAhead in _metaData.RelativeHoursAhead) {
                // Values below -2 are ignored entirely, and -2 or -1 still add nothing because the
                // inner loop needs hoursAhead >= hour.
                if (hoursAhead >= -2) {
                    while (hoursAhead >= hour) {
                        mins.Add(hour * 60);
                        hour++;
                    }
                }
            }
            if (mins.Count == 0) {
                // Fallback when no hour was added, such as when every value is negative: the last
                // entry times 60, so -3 gives -180. RelativeHoursAhead must have at least one
                // entry here.
                mins.Add(60 * _metaData.RelativeHoursAhead[_metaData.RelativeHoursAhead.Count - 1]);
            }
            // The final slider position is the hidden sentinel checked by the title-bar methods.
            mins.Add(999999999);
            return mins.ToArray();
        }

        /// <summary>
        /// Gives each slider position its local date-time label through the database.
        /// </summary>
        private string _GetTimeSliderText(int minutesAhead) {
            return Winds.Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minutesAhead);
        }
    }
}
