/*
 * Runs the floating clouds/conditions panel over the aviation map: a time slider that sets how far
 * ahead the cloud forecast is queried, seven radio buttons that choose the cloud display mode, a
 * legend picture and an opacity button. One live form is tracked in the static Instance, and
 * static handlers for clouds-database and map-mode events act only through it. ShowForm opens the
 * form only when the database is ready and recent, and OnConstruct adjusts the saved query time
 * for any shift in the region's hours skew. _OnShown turns the weather display flags on and
 * _OnClosed turns them off, while slider moves pass through _OnTimeChanged into the database query
 * time and Weather.ForecastTimeUTC.
 */
using System;
using static lorriRo.Weather;
using static lorriRo.Charts;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;
using static lorriRo.Clouds;

namespace lorriRo.Forms
{
    using Database = lorriRo.Clouds.Database;

    class WeatherModeForm : iForm
    {
        #region Variables

        /// <summary>
        /// Hooks are attached once per process, before any instance exists, so each static handler
        /// must check Instance for null before touching the form.
        /// </summary>
        static WeatherModeForm()
        {
            Clouds.Database.DatabaseUpdated += _OnCloudsDBUpdated;
            Clouds.Database.QueryMinutesChanged += _HandleQueryMinutesChanged;
            CurrentState.AviationMap.MapModeChanged += AviationMap_MapModeChanged;
        }

        private static void AviationMap_MapModeChanged()
        {
            if (Instance != null)
            {
                // Relies on the ordering of the ModeType enum: any mode at or after _Clouds keeps
                // the form visible, and any earlier mode hides it without closing it.
                var visible = AviationMap.Instance.MapModeType >= AviationMap.ModeType._Clouds;
                if (Instance.Visible != visible)
                {
                    Instance.Visible = visible;
                }
            }
        }

        static void _OnCloudsDBUpdated(Clouds.Database db)
        {
            if (Instance != null)
            {
                // Records the skew of the region being replaced (0 when there was none) so the
                // next OnConstruct can shift the saved query time by the difference, e.g. skew 0
                // to 1 moves a saved 120 minutes to 60.
                s_lastDatabaseHrsSkew = Instance._cloudRegion?.HoursSkew ?? 0;

                Instance._cloudRegion = db._lastRegion;
                // The form is closed and then rebuilt 40 ms later so the slider options are
                // regenerated from the new region; closing alone would leave stale time values.
                UI.InvokeFromUI("ReOpen Forecast Form", Instance.Close);
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40), () => ShowForm());
            }
        }

        public static WeatherModeForm Instance { get; private set; }
        private readonly string CaptionText = "Clouds / Conditions";
        public static void ToggleForm(bool showIt)
        {
            // A true argument only opens when no form exists, and a false argument only closes an
            // existing one, so repeated calls with the same flag change nothing.
            var cloudsForm = Instance;
            if (showIt)
            {
                if (cloudsForm == null)
                {
                    Log.Info("Clouds - form opening now");
                    cloudsForm = ShowForm();
                    // A null result from ShowForm means the database was not ready and recent; the
                    // layer is turned off again and the user is offered an immediate download.
                    if (cloudsForm == null)
                    {
                        // Form not shown normally because local data wasn't best.

                        Layer.Enabled = false;

                        iMessageBox.HighlightConfirmButton();
                        if (iMessageBox.ShowModal(null,
                            "Recent Clouds data is not available.\n\n" +
                            "Attempt to download it now? (requires internet connnection)",
                            "Local Clouds Data Not Found",
                            iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                        {
                            CurrentState.App.RequestImmediateWeatherUpdate("Toggled Clouds");
                        }
                    }
                }
                else
                {
                    Log.Info("Clouds - form already opened!");
                }
            }
            else if (cloudsForm != null)
            {
                Log.Info("Clouds - Closing form!: {0}", cloudsForm);
                cloudsForm.Close();
            }
        }

        public static WeatherModeForm ShowForm()
        {
            // The layer is enabled before the readiness check and turned back off below if the
            // data is unusable, so a failed open leaves the layer off.
            Layer.Enabled = true;

            // RESET THE FORECAST TIME TO CURRENT WHEN OPENING THIS FORM
            Database.Instance.SetQueryMinutesAheadToDefault();

            if (AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel)
            {
                CurrentState.App.GoBackToMapMode(Charts.Controller.ActiveLayer, false);
            }

            // The zoom is forced to at least 14 unless a RealPlan is active, so an active plan
            // keeps whatever zoom it has.
            if (AviationMap.Instance.ZoomLevel < 14 && !RealPlan.IsActive)
            {
                AviationMap.Instance.ZoomLevel = 14;
            }

            // JUST SET THE FLAG
            Database.SetEnabled();
            
            // IF IT'S NOT YET READY, AUTO CLOSE INSTANTLY.
            if (!Database.IsReadyAndRecent)
            {
                Layer.Enabled = false;
                return null;
            }
            // Runs only after the readiness check, so the hours skew is refreshed only for data
            // that will actually be shown.
            Database.UpdateHoursSkew(false);

            // The Instance is assigned only in _OnShown, so a form that is constructed but not yet
            // shown does not count here.
            if (Instance != null && Instance.Visible)
            {
                // NO BUTTON TO TOGGLE SINCE ITS MENU ITEM ALWAYS ON
                return Instance;
            }

            var wxForm = new WeatherModeForm();
            wxForm.Show();
            return wxForm;
        }

        /// <summary>
        /// Keeps the slider in step with query-time changes made elsewhere, for example the reset
        /// in ShowForm.
        /// </summary>
        static void _HandleQueryMinutesChanged(int minsAhead)
        {
            if (Instance != null)
            {
                Instance._SetSliderBarTimeIndex();
            }
        }

        void _SetSliderBarTimeIndex()
        {
            // While the user holds the slider the external value is ignored, so a database change
            // cannot yank the thumb out from under a drag.
            if (!_sliderBarTime.IsMouseDown)
            {
                // Picks the slider entry nearest to the database's current minutes-ahead, since
                // that value need not match any entry exactly.
                _sliderBarTime.SelectionIndex = Database.Instance.FindClosestTimeIndex(Database.Instance.Times.QueryMinutesAhead, _sliderBarTime.Values);
            }
        }

        /// <summary>
        /// The int.MinValue start value is replaced on the first construction or database update
        /// before any subtraction uses it.
        /// </summary>
        static int s_lastDatabaseHrsSkew = int.MinValue;

        private Clouds.Region _cloudRegion;

        iButton btnMoreInfo;
        static iBrush SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
        iSliderSelections<int> _sliderBarTime;
        iSliderSelections<Altitude> _sliderBarAlt;

        List<iRadioButton> _cloudModeOpts = new List<iRadioButton>();
        List<iRadioButton> _cloudCvgOpts = new List<iRadioButton>();
        int _lastLayerIndex = -1;



        int _savedCloudsMinsAhead;
        static System.Drawing.Point? s_LastFormLocation;

        /// <summary>
        /// Builds the slider values in minutes ahead from the region's MaxHoursAhead plus
        /// HoursSkew, or from 0 when there is no region.
        /// </summary>
        private int[] _GetTimeOptions()
        {
            var hoursAhead = _cloudRegion?.MaxHoursAhead ?? 0;
            hoursAhead += _cloudRegion?.HoursSkew ?? 0;

            // When skew has pushed the usable range below zero, only one entry is offered, e.g.
            // hoursAhead -2 gives the single value -60.
            if (hoursAhead < 0)
            {
                return new int[] { 60 * (hoursAhead + 1) };
            }

            Database.Instance.GetLocalDateTimeTextFromMinutesAhead(0, false, out var minsNow);
            // The start offset depends on which quarter hour the local time is in: minsNow 20
            // gives quarter 1 (odd) and i0 15, while minsNow 35 gives quarter 2 (even) and i0 0.
            int i0 = minsNow / 15 % 2 == 0 ? 0 : 15;

            // Holds two entries per hour plus one; each entry steps by RadioHeight (30) from i0,
            // so hoursAhead 3 with i0 15 yields 15, 45, 75 … 195, seven values.
            var selections = new int[1 + 2 * hoursAhead]; // multiples of 15 are selectable
            for (int i = hoursAhead * 2; i >= 0; i--)
            {
                int minutes = i0 + i * RadioHeight;
                selections[i] = minutes;
            }
            return selections;
        }

        /// <summary>
        /// Used by the slider during fast drags: it looks at the local quarter hour the proposed
        /// entry lands on and shifts the index by one to steer away from it.
        /// </summary>
        private int _TimeSlider_GetNextSelectionIndex_FastMovement(int currentIndex, int nextIndex)
        {
            int minsAhead = _sliderBarTime.GetValueOfIndex(nextIndex);
            Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minsAhead, false, out int mins);
            int m = mins / 15;
            // Quarter 1 (e.g. :20) steps back one index and quarter 3 (e.g. :50) steps forward
            // one; quarters 0 and 2 keep the proposed index.
            if (m == 1) // every hour not selectable - jump by 2
            {
                nextIndex--;
            }
            else if (m == 3)
            {
                nextIndex++;
            }

            return nextIndex;
        }

        /// <summary>
        /// Counts slow drag steps in the current direction; both fields are reset on a direction
        /// change and the count also on mouse up.
        /// </summary>
        int _slowTimeDragCount;
        int _lastSlowTimeDragSign;

        /// <summary>
        /// For the first two slow steps in one direction the slider moves one entry at a time, and
        /// from the third step on it snaps by local quarter hour.
        /// </summary>
        private int _TimeSlider_GetNextSelectionIndex_SlowMovement(int currentIndex, int indexIncr)
        {
            var sign = Math.Sign(indexIncr);
            // Reversing direction starts the count again, so turning back always begins with
            // single-entry steps.
            if (sign != _lastSlowTimeDragSign)
            {
                _lastSlowTimeDragSign = sign;
                _slowTimeDragCount = 0;
            }
            int nextIndex = currentIndex + indexIncr;
            _slowTimeDragCount++;
            if (_slowTimeDragCount >= 3)
            {
                int minsAhead = _sliderBarTime.GetValueOfIndex(nextIndex);
                Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minsAhead, false, out int mins);
                int m = mins / 15;

                // On exactly the third step an odd quarter (1 or 3) is pushed one more entry in
                // the drag direction, lining later steps up on even quarters.
                if (_slowTimeDragCount == 3)
                {
                    if (m % 2 == 1)
                    {
                        nextIndex += Math.Sign(indexIncr);
                    }
                }
                else
                {
                    // From the fourth step on the skip depends on quarter m: forward m 0 jumps +2
                    // and m 3 jumps -1, while backward m 0 jumps -2 and m 3 jumps -3.
                    int skip = indexIncr >= 0 ?
                        (2 - m) :          // 2 3 4 . 0
                        (m == 0 ? -2 : -m); // 4 . 0 1 2
                    nextIndex += skip;
                }
            }

            return nextIndex;
        }

        private string _GetTimeSliderText(int minutesAhead) => Database.Instance.GetLocalDateTimeTextFromMinutesAhead(minutesAhead, false);

        /// <summary>
        /// Passes false to the base form constructor and builds all controls at once; the form is
        /// not registered as Instance until it is shown.
        /// </summary>
        private WeatherModeForm() : base(false)
        {
            OnConstruct();
            
        }


        protected override bool _OnShowing()
        {
            return base._OnShowing();
        }

        protected override void _OnShown()
        {
            // Closes an older form before this one takes over, so rapid repeated opens leave only
            // one form registered.
            if (Instance != null && Instance != this)
            {
                Instance.Close(); // avoid two forms at once could occur if spammed
            }

            Instance = this;
            base._OnShown();
            // Setting IsExpanded starts the delayed resize to the full height; the form is built
            // at the shortened height.
            IsExpanded = true;


            // ENABLE WEATHER WHILE THIS FORM IS UP.
            IsWeatherMode = true;
            // These flags turn on clouds, METARs and TAFs and turn off winds while the form is up;
            // _OnClosed reverses the clouds and METAR/TAF layer settings.
            AllowCloudsToShow = true;
            AllowWindsToShow = false;
            AllowMetarsToShow = true;
            AllowTAFsToShow = true;
            _SetWeatherLayer(WeatherLayers.MetarTAFs, true);

            _SetLegendImage();

            // The check is deferred 70 ms and queued to the UI thread, so a form closed in the
            // meantime is caught by the scope test rather than drawn.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () => UI.InvokeAsyncFromUI("EnsureWeatherFormDrawn", EnsureDrawn));

            void EnsureDrawn()
            {
                // Race condition if the Form opens and subsequently closes almost instantly.
                // InvokeAsyncFromUI tends to occur after an instant close.
                // But verify anyway...
                if (Clouds.Layer.Instance?.IsTimeInScope == false)
                {
                    Close();
                    CurrentState.App.MessageControl.AddMessage(7, "Clouds Data Expired.  Needs Update.");
                }
                else
                {
                    DrawnPanel.Draw("OnShown");
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Shared by all form instances, so each mode's legend file is read from disk at most once
        /// per process.
        /// </summary>
        static Dictionary<CloudMode, Bitmap> s_LegendImages = new Dictionary<CloudMode, Bitmap>();

        private void _SetLegendImage()
        {
            var mode = CurrentCloudMode;
            if (!s_LegendImages.TryGetValue(mode, out Bitmap image))
            {
                // The file name is built from the CloudMode name, so each mode needs a matching
                // "_Legend.png" in the Palettes folder.
                image = new Bitmap(Constants.ImagesDir + "Palettes/" + mode + "_Legend.png", true);
                s_LegendImages[mode] = image;
            }

            // Assigns the image only when it differs, so repeat calls with the same mode leave the
            // picture box alone.
            if (_colorLegend.Image != image)
            {
                _colorLegend.Image = image;
            }
        }

        /// <summary>
        /// Holds the query minutes saved when the form last closed; int.MinValue marks that no form
        /// has closed yet and selects the first-time branch in OnConstruct.
        /// </summary>
        internal static int LastQueryMinutesAhead = int.MinValue;



        /// <summary>
        /// Builds the whole form; the time slider must exist before the option buttons, because the
        /// buttons are stacked below the slider's bottom edge.
        /// </summary>
        void OnConstruct()
        {
            // DEFAULT TO TIME NOW
            Database.Instance.EnsureQueryMinutesAhead(LastQueryMinutesAhead);
            // Keeps the query time in effect at construction time in _savedCloudsMinsAhead.
            _savedCloudsMinsAhead = Database.Instance.Times.QueryMinutesAhead;


            int weatherFormWidth = 235;
            int weatherFormHeight = 351;
            _shortenedHeight = 137;

            int leftEdge = 3;

            int formTop = Constants.Height - weatherFormHeight;
            int formLeft = Constants.Width - 1 - weatherFormWidth;
            // A location saved by _OnClosing overrides the bottom-right default, so the form
            // reopens where it was last closed.
            if (s_LastFormLocation != null)
            {
                formLeft = s_LastFormLocation.Value.X;
                formTop = s_LastFormLocation.Value.Y;
            }

            TitlebarHeight -= 12;
            ConfigureMoveableDialog(formLeft, formTop, weatherFormWidth, weatherFormHeight, CaptionText);
            _titleBar.IsTextFittingDisabled = true;
            _titleBar.IsFontScalingDisabled = true;
            _titleBar.Font = iFonts.Tahoma14Bold;

            // TOP SECTION WITH SLIDER FOR TIME SELECTION
            int h = 0;
            int height = 46;
            int width = weatherFormWidth - leftEdge * 2 - (h + 1);
            int x = leftEdge + h;
            int y = _titleBar.Bottom;
            
            int[] timeSelectionValues;

            // SANITY CHECK THE EXPECTED HOURS SKEW (make sure we don't need to adjust)
            _cloudRegion = Database.Instance._lastRegion;

            // The first-time branch also runs when there is no region, because the skew difference
            // below needs both an old and a new skew.
            if (LastQueryMinutesAhead == int.MinValue || _cloudRegion == null)
            {
                // FIRST TIME
                s_lastDatabaseHrsSkew = _cloudRegion?.HoursSkew ?? 0;
                int _ = _cloudRegion?.CurrentHourSlice ?? 0;
                LastQueryMinutesAhead = Database.Instance.Times.QueryMinutesAhead;
            }
            else
            {
                // Shifts the saved time by the change in skew: old skew 0, new skew 1, saved 120
                // minutes gives 60, and CurrentHourSlice becomes round(60/60) = 1.
                var incremental = _cloudRegion.HoursSkew - s_lastDatabaseHrsSkew;
                LastQueryMinutesAhead = LastQueryMinutesAhead - 60 * incremental;
                s_lastDatabaseHrsSkew = _cloudRegion.HoursSkew;
                _cloudRegion.CurrentHourSlice = (int)Math.Round((double)LastQueryMinutesAhead / 60);
            }
            // The options are computed after the region and skew are settled, because
            // _GetTimeOptions reads them.
            timeSelectionValues = _GetTimeOptions();
            
            _sliderBarTime = AddControl(new iSliderSelections<int>(
                new Rectangle(x, y, width, height),
                SliderBackgroundBrush, iBrushes.Blue, 0,
                _GetTimeSliderText,
                timeSelectionValues));

            // The change handler is attached before any selection is set, so _OnTimeChanged
            // receives every selection change made after this point.
            _sliderBarTime.SelectionIndexChanged += _OnTimeChanged;

            // Init with Time NOW
            _sliderBarTime.SelectionIndex = LastQueryMinutesAhead / RadioHeight;

            _sliderBarTime.MouseDown += _sliderTime_MouseDown;
            _sliderBarTime.MouseUp += _sliderBar_MouseUp;
            _SetSliderBarTimeIndex();

            _sliderBarTime.BaseFont = iFonts.Tahoma13Bold;
            _sliderBarTime.GetNextSelectedIndex_SlowMovement = _TimeSlider_GetNextSelectionIndex_SlowMovement;
            _sliderBarTime.GetNextSelectedIndex_FastMovement = _TimeSlider_GetNextSelectionIndex_FastMovement;
            // A second MouseUp handler clears the slow-drag counter, alongside the one that
            // redraws the title.
            _sliderBarTime.MouseUp += _sliderBarTime_MouseUp;

            y += 48;

            y = _sliderBarTime.Bottom + 3;

            x = leftEdge + 4;

            if (_shortenedHeight != y)
            {
                // The collapsed height ends just under the slider, so the collapsed form shows
                // only the title and the time slider.
                _shortenedHeight = y;
            }
            // FRAME UNDER TOP SLIDER FOR FORECAST TYPES 
            AddControl(new iPanel(new Rectangle(x - 2, y - 2, Width + 2, 2), null)).BorderPen = iPens.Black;
            y = _AddWeatherOptions(y);

            // The full height covers the frame, the seven mode buttons and a 6-pixel margin; the
            // form starts collapsed until IsExpanded is set in _OnShown.
            _fullHeight = y + 6;
            DrawnPanel.IsQuickDrawEnabled = true;
            Height = _shortenedHeight;
            _EnableOptions();
            _SetRadioTexts();
            _OnConstruct();
        }

        /// <summary>
        /// Ends a drag, so the next slow drag starts again with single-entry steps.
        /// </summary>
        private void _sliderBarTime_MouseUp(iControl ctrl, Point mouseLoc)
        {
            _slowTimeDragCount = 0;
        }

        /// <summary>
        /// Besides sizing the buttons, RadioHeight is also used as the 30-minute step for the time
        /// slider values and their index.
        /// </summary>
        const int RadioHeight = 30;
        const int RadioSpacing = 7;
        const int RadioCount = 7;
        iRadioButton.ButtonSet _radCvg, _radMode;
        iPictureBox _colorLegend;
        iRadioButton _cvgOptBtn;
        iRadioButton _baseOptBtn;
        iRadioButton _topOptBtn;

        private int _AddWeatherOptions(int y)
        {
            int colorModeWidth = 60;
            // The buttons take the width left after the 60-pixel legend column and the spacing.
            int width = Width - (colorModeWidth + RadioSpacing);
            int height = RadioHeight;
            var x = 2;
            var rect = new Rectangle(x, y + 5, width, height);

            List<iRadioButton> modeControls = _cloudModeOpts;
            modeControls.Clear();

            // All seven mode buttons share this set, so selecting one clears the others; their Tag
            // holds the CloudMode that ModeSet_SelectionChanged reads.
            _radMode = new iRadioButton.ButtonSet("CloudModes")
            {
                HandleOnClickFirst = true
            };
            _AddOptRad(ref rect, _radMode, "Flight Rule", CloudMode.FR, modeControls);
            _AddOptRad(ref rect, _radMode, "Visibility", CloudMode.Vis, modeControls);
            _AddOptRad(ref rect, _radMode, "Lo-Ceiling", CloudMode.Ceil, modeControls);

            // Each _AddOptRad call moves rect down by 37 pixels (30 height plus 7 spacing), so the
            // buttons stack with no overlap.
            _baseOptBtn = _AddOptRad(ref rect, _radMode, "Base Alt", CloudMode.Base, modeControls);
            _topOptBtn = _AddOptRad(ref rect, _radMode, "Top Alt", CloudMode.Top, modeControls);
            _AddOptRad(ref rect, _radMode, "Convective", CloudMode.CvgConv, modeControls);
            _cvgOptBtn = _AddOptRad(ref rect, _radMode, "Total Cvg", CloudMode.Cvg, modeControls);


            // The first button is selected before the change handler is attached, so this start-up
            // selection does not run ModeSet_SelectionChanged.
            _radMode.SelectedIndex = 0;
            _radMode.SelectionChanged += ModeSet_SelectionChanged;
            _cvgOptBtn.Click += CvgOpt_Click;

            // CONFIGURE COLOR MODE BUTTONS
            iControl.SetFontDependencies(_cloudModeOpts.ToArray());

            // The legend sits to the right of the button column; with the usual 30-pixel button
            // height it is 25 pixels tall.
            var legendRect = new Rectangle(rect.Right + 1, y + 10, colorModeWidth, rect.Height - 5);
            _colorLegend = AddControl(new iPictureBox(legendRect, iBrushes.Magenta));

            if (CurrentCloudMode == CloudMode.Cvg)
            {
                _lastCtrlClicked = _cvgOptBtn;
            }

            // VISIBILITY BACKGROUND OPACITY FORM
            var gearBtn = AddControl(new iButton("Opcty", _colorLegend.Left, _cvgOptBtn.Top - 3, _colorLegend.Width));
            gearBtn.Height -= 10;
            gearBtn.Click += GearBtn_Click;

            // rect has already been moved below the last button, so this is the first free row,
            // about y + 264.
            return rect.Top;
        }

        private void GearBtn_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            UI.Instance.ShowOpacityForm(Layer.Instance);
        }

        private void CvgOpt_Click(iControl ctrl, Point mp)
        {
            _ToggleCloudMode(ctrl, mp);
        }

        /// <summary>
        /// Its only caller is the coverage button's Click handler, so ctrl is that button.
        /// </summary>
        private void _ToggleCloudMode(iControl ctrl, Point mp)
        {
            var saved = CurrentCloudLayerFocus;
            // The underline is applied by _SetRadioBaseFont only while the coverage button is
            // selected, so only a click on an already restyled button cycles the coverage mode.
            if (0 != (ctrl.BaseFont.Style & System.Drawing.FontStyle.Underline))
            {
                CurrentCloudMode = CloudMode.Cvg;
                int step = 1;
                var mode = CurrentCloudCoverageMode + step;
                // Advances the mode by one and wraps past Count to TOTAL, then raises anything
                // below High up to High, so values ordered before High are never reached by
                // cycling.
                if (mode >= CloudCoverageMode.Count)
                {
                    mode = CloudCoverageMode.TOTAL;
                }
                if (mode < CloudCoverageMode.High)
                {
                    mode = CloudCoverageMode.High;
                }
                // Stored statically so the chosen coverage mode survives closing the form and is
                // restored when Cvg mode is picked again.
                s_lastCCCM = mode;
                CurrentCloudCoverageMode = mode;
            }
            else
            {
                _lastCtrlClicked = ctrl;
            }

            CurrentState.App.MessageControl.AddMessage(7,
                 "Cloud Cvg: " + CurrentCloudCoverageModeDesc()
                );

            _SetRadioTexts();
        }

        private void _SetRadioTexts()
        {
            // When cloud layers are shown the label keeps its existing text; otherwise it names
            // the current coverage mode.
            if (!Clouds.ShowCloudLayers)
            {
                _cvgOptBtn.Text = CurrentCloudCoverageMode + " Cvg";
            }

            _SetRadioBaseFont(_cvgOptBtn);
       }



        /// <summary>
        /// Only _cvgOptBtn is restyled: bold and underlined in a blue tint for day or night while
        /// selected, and its original color otherwise.
        /// </summary>
        void _SetRadioBaseFont(params iRadioButton[] rbs)
        {
            _cvgOptBtn.BaseFont = _cvgOptBtn.IsSelected ? iFonts.Tahoma16BoldUnderlined : iFonts.Tahoma16Bold;
            // The original text color is captured on the first call, before any restyle, so it can
            // be restored after deselection.
            if (_origTextColor == null)
            {
                _origTextColor = _cvgOptBtn.TextColor;
            }
            if (_cvgOptBtn.IsSelected)
            {
                _cvgOptBtn.TextColor = CurrentState.IsNightMode ? iColors.Blue_Lighter : iColors.Blue_Dark;

            }
            else
            {
                _cvgOptBtn.TextColor = _origTextColor;
            }
        }

        iControl _lastCtrlClicked;
        static CloudCoverageMode s_lastCCCM = CloudCoverageMode.TOTAL;
        static bool _wasLastCtrlClickCvg = false;
        iColor _origTextColor = null;

        bool _queueRealPlanRecalc;

        private void ModeSet_SelectionChanged(iRadioButton rb)
        {
            if (rb != null)
            {
                // The radio button's Tag holds the CloudMode passed to _AddOptRad.
                CurrentCloudMode = (CloudMode)rb.Tag;
                if (CurrentCloudMode == CloudMode.Cvg)
                {
                    // Picking Cvg mode restores the last coverage mode chosen by cycling instead
                    // of whatever mode is current.
                    if (CurrentCloudCoverageMode != s_lastCCCM)
                    {
                        CurrentCloudCoverageMode = s_lastCCCM;
                    }
                }
            }
            _EnableOptions();
            _SetRadioTexts();
            _lastCtrlClicked = null;
        }

        /// <summary>
        /// Helper for tagged layer checkboxes; each box is shifted 9 pixels left and the next row
        /// is placed 5 pixels below it.
        /// </summary>
        private iCheckBox _AddOptCB(ref Rectangle rect, string text, object tag, List<iCheckBox> controls, bool isChecked)
        {
            var cbRect = rect;
            cbRect.X -= 9;
            var cb = AddControl(new iCheckBox(text, cbRect));
            cb.Tag = tag;
            cb.TextIndentOffset = -2;
            cb.Checked = isChecked;
            cb.Click += CbOpt_Click;
            controls.Add(cb);
            rect.Y = rect.Bottom + 5;
            return cb;
        }

        private void CbOpt_Click(iControl cb, Point mousePos)
        {
            // The checkbox Tag is cast to WeatherLayers, so only WeatherLayers values may be used
            // as tags here.
            var layer = (WeatherLayers)cb.Tag;
            _SetWeatherLayer(layer, cb as iCheckBox);
            _EnableOptions();
        }

        private bool _SetWeatherLayer(WeatherLayers layer, iCheckBox cb)
        {
            // A null checkbox counts as checked, so the layer is enabled.
            return _SetWeatherLayer(layer, cb?.Checked ?? true);
        }

        private bool _SetWeatherLayer(WeatherLayers layer, bool enable)
        {
            // Works on bit flags: enabling ORs the layer into CurrentLayersEnabled and disabling
            // clears only its bits, so other enabled layers stay as they are.
            var current = CurrentLayersEnabled;
            if (enable)
            {
                current |= layer;
            }
            else
            {
                current &= ~layer;
            }

            CurrentLayersEnabled = current;
            return enable;
        }

        /// <summary>
        /// Refreshes the legend for the current mode and, when clouds are enabled, selects the
        /// first mode button whose tag matches CurrentCloudMode.
        /// </summary>
        private void _EnableOptions()
        {
            _SetLegendImage();
            if (AreCloudsEnabled)
            {
                foreach (var rb in _radMode.Buttons)
                {
                    if ((CloudMode)rb.Tag == CurrentCloudMode)
                    {
                        _radMode.SelectedButton = rb;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides every control given, using Visible rather than Enabled.
        /// </summary>
        private void _SetControlEnables(bool enable, System.Collections.Generic.IEnumerable<iControl> controls)
        {
            foreach (var control in controls)
            {
                control.Visible = enable;
            }
        }

        /// <summary>
        /// Places one mode button at rect, registers it with both the list and the radio set, then
        /// moves rect down by the button height plus RadioSpacing.
        /// </summary>
        private iRadioButton _AddOptRad(ref Rectangle rect, iRadioButton.ButtonSet set, string text, object tag, List<iRadioButton> controls)
        {
            iRadioButton rb = AddControl(new iRadioButton(set, text, rect));
            rb.Tag = tag;
            rb.BackgroundBrush = iBrushes.Green;
            controls.Add(rb);
            set.AddButton(rb);
            rect.Y = rect.Bottom + RadioSpacing;
            return rb;
        }


        private void _SetTitlebarText(string text = null, iControl dirtyControl = null, bool drawNow = true)
        {
            // A null text keeps the current title; the redraw is a quick draw of the title bar,
            // plus dirtyControl when one is given.
            text = text ?? TitlebarText;
            TitlebarText = text;

            if (drawNow)
            {
                if (dirtyControl != null)
                {
                    DrawnPanel.QuickDraw(_titleBar, dirtyControl);
                }
                else
                {
                    DrawnPanel.QuickDraw(_titleBar);
                }
            }
        }

        /// <summary>
        /// While the slider is held, the title shows the selected local time.
        /// </summary>
        private void _sliderTime_MouseDown(iControl ctrl, Point mouseLoc) => _SetTitlebarText(_GetTitleBarText_Time());

        /// <summary>
        /// Leaves the current title text in place without a quick draw, then redraws the whole
        /// panel once the drag ends.
        /// </summary>
        private void _sliderBar_MouseUp(iControl ctrl, Point mouseLoc)
        {
            _SetDefaultTitlebarText();
            DrawnPanel.Draw("SliderMouseUp");
        }

        private void _SetDefaultTitlebarText()
        {
            _SetTitlebarText(null, null, drawNow: false);
        }

        //////////////////////////////////////////////
        // TIME MANAGEMENT
        public static event Action<int> TimeChanged;
        /// <summary>
        /// Applies a new slider position: the database query time, the map refresh, the title, a
        /// status message, the METAR permission, TimeChanged listeners and the forecast time, in
        /// that order.
        /// </summary>
        private void _OnTimeChanged(int timeIndex)
        {
            Database.Instance.Times.SetQueryMinutesAhead("WxForm.TimeChanged", _sliderBarTime.SelectedValue);

            AviationMap.Instance.SetMapChanged("CloudsTimeChanged");
            _titleBar.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;

            string timeText = _GetTitleBarText_Time();
            _SetTitlebarText(timeText);
            DrawnPanel.QuickDraw(new iControl[] {_titleBar, _sliderBarTime });

            // The integer division by 15 comes before dividing by 4.0, so hours are whole quarter
            // hours: 95 minutes gives 6 quarters and shows +1.5 hrs.
            double forecastHrs = Database.Instance.Times.QueryMinutesAhead / 15 / 4.0;
            CurrentState.App.MessageControl.AddMessage(7,
                 timeText + $" [+{ forecastHrs} hrs]");

            // The actual minutes ahead come from the database, which may differ from the slider
            // value; they drive both the METAR cutoff and ForecastTimeUTC.
            int mins = Database.Instance.GetActualMinutesAhead();
            Weather.AllowMetarsToShow = mins <= 240; // any longer than 4-hrs out, the timing becomes unuseful or confuses air/ground

            // Listeners get the slider index, not minutes; they can read the minutes from the
            // database, which has already been updated.
            TimeChanged?.Invoke(timeIndex);

            Weather.ForecastTimeUTC = Time.UtcNow.AddMinutes(mins);
        }

        /// <summary>
        /// Clears the queued flag and, only while a RealPlan approval form is open, has every
        /// non-null route re-analysed in full and marks that form dirty.
        /// </summary>
        private void _RecalcFlightData()
        {
            _queueRealPlanRecalc = false;
            if (RealPlan.ApprovalForm.ActiveInstance != null)
            {
                if (RealPlan.Routes != null)
                {
                    foreach (var route in RealPlan.Routes)
                    {
                        if (route != null)
                        {
                            route.Route.DoFullAnalysisNextTime = true;
                            route.Route.UpdateRouteData(true);
                        }
                    }
                }
                RealPlan.ApprovalForm.ActiveInstance.SetDirty();
            }
        }

        string _GetTitleBarText_Time()
        {
            int timeSkew = _sliderBarTime.SelectedValue;
            // The sentinel is compared as a threshold, so any value at or above it counts as out
            // of range.
            if (timeSkew >= 999000000) // appears when out of range - data validity expired
            {
                return "Clouds - HIDDEN";
            }
            return Database.Instance.GetLocalDateTimeTextFromMinutesAhead(timeSkew, true) + " (lcl)";
        }
        #endregion

        private void btnMoreInfo_Click(iControl btn, System.Drawing.Point mousePos)
        {
            IsExpanded = !IsExpanded;
        }

        Time _earliestTimeToRefreshExpandedContent;
        System.Drawing.Point _lastSavedFormPosition;
        System.Drawing.Point _lastPaintedLocation;
        int? _nextYLocation, _prevYLocation;

        /// <summary>
        /// When the form is expanded and no pending Y position is stored, the saved previous Y is
        /// dropped as well, so a later collapse has no position to restore.
        /// </summary>
        private void OnLocationChanged()
        {
            if (IsExpanded)
            {
                if (_nextYLocation == null)
                {
                    _prevYLocation = null;
                }
            }
        }

        /// <summary>
        /// The setter runs the resize sequence even when the value does not change.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                _OnIsExpandedChanged();
            }
        }

        /// <summary>
        /// The dialog is hidden first, then resized and shown 70 ms later, and only if the form has
        /// not been closed in between.
        /// </summary>
        private void _OnIsExpandedChanged()
        {
            UI.InvokeFromUI("AlertsForm.ExpandChanged", () => _dialog.Hide());
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () =>
            {
                if (!_wasClosed)
                {
                    UI.InvokeFromUI("AlertsForm.ChangeExpand", _OnIsExpandedChanged_Now);
                    _dialog.Show();
                }
            });
        }

        void _OnIsExpandedChanged_Now()
        {
            var parent = CurrentState.AppForm;
            // Converting the screen origin into client coordinates gives the parent's client
            // offset, which enters the bottom-overflow sum below.
            var p = parent.PointToClient(new System.Drawing.Point());
            
            int formHeight = IsExpanded ? _fullHeight : _shortenedHeight;
            Height = formHeight;

            if (IsExpanded)
            {
                _DrawForm();
                _SetExpandButtonText();

                // This gives how far the expanded form would run past the bottom edge, e.g. Top
                // 500, full height 300, offset 0, screen 768 gives 33 and a target Y of 467.
                int tamper = (Top + _fullHeight + p.Y + 1)- Constants.Height;
                if (tamper > 0 &&
                    Top <= Constants.Height + 20) // sanity bit so the form doesn't get stranded vertically if it's completely off the screen.
                {
                    _nextYLocation = Top - tamper;
                    _prevYLocation = Location.Y;
                }
                else
                {
                    _nextYLocation = null;
                }
            }
            else
            {
                _SetExpandButtonText();
                // Collapsing moves the saved pre-expansion Y into the pending position so the form
                // can return to where it was before being pushed up.
                if (_prevYLocation != null)
                {
                    // same orientation as when expanded
                    _nextYLocation = _prevYLocation;
                }
                _prevYLocation = null;
                _DrawForm();
            }

            // Applies the new height through SetFrame at the current left and top.
            SetFrame(Left, Top, Width, Height);

            Invalidate();
        }

        private void _SetExpandButtonText()
        {
            if (btnMoreInfo != null)
            {
                string text = IsExpanded ? "-" : "+";
                btnMoreInfo.Text = text;
            }
        }

        /// <summary>
        /// Runs the base painting first, then the form's own drawing hook.
        /// </summary>
        protected override void _OnWindowsPainting()
        {
            base._OnWindowsPainting();
            _DrawForm();
        }

        void _DrawForm()
        {
        }

        void _UpdateButtons()
        {
        }

        #region ClosingStuff

        int _fullHeight;
        int _shortenedHeight;
        bool _isExpanded = false;
        bool _wasClosedByUser;

        protected override void _OnClosing()
        {
            // Only the registered form clears Instance, so closing a form that has already been
            // replaced does not unregister its successor.
            if (Instance == this)
            {
                Instance = null;

                // ENSURE DRAG LAYER DISABLED ON OUR WAY OUT
                Winds.Layer.Enabled = false;
            }

            // Saved statically for OnConstruct to reuse as the next form's position.
            s_LastFormLocation = Location;
            base._OnClosing();

            // REVERT FORECAST TIME TO NOW UNLESS REMOVED PRIOR
            Weather.ForecastTimeUTC = new DateTime(0);
            Winds.Database.UpdateHoursSkew(false);

            if (_wasClosedByUser)
            {
                // SHOW IN-FORM BUTTON FOR USER TO RE-OPEN.
                AviationMap.Instance.ImageManager.StartAnimation(this, CurrentState.App._picWarnings);
            }

            // CHECK IF PUSHED ONTO SCREEN OVERFLOW MARGINS WHEN CONTRACTED, THEN RESTORE THAT
            // PUSH.
            var location = Location;
            // A Y saved before the form was pushed up on expansion replaces the current Y, so the
            // stored location is the form's unpushed position.
            if (_prevYLocation != null)
            {
                _nextYLocation = _prevYLocation;
                _prevYLocation = null;
                location.Y = _nextYLocation.Value;
            }
            _nextYLocation = null;

            // Persistent state is written only when the location has changed, avoiding a save on
            // every close.
            if (CurrentState.PersistentState.AlertFormLocation != location)
            {
                CurrentState.PersistentState.AlertFormLocation = location;
                CurrentState.PersistentState.SaveIfNeeded(true);
            }
        }

        protected override void _OnClosed()
        {
            IsWeatherMode = false;
            AllowCloudsToShow = false;
            AllowMetarsToShow = true;
            AllowTAFsToShow = true;
            // Clears only the METAR/TAF layer bits set in _OnShown; other enabled layers are left
            // on.
            _SetWeatherLayer(WeatherLayers.MetarTAFs, false);

            // Stores the final query time so the next OnConstruct can restore it and adjust it for
            // skew.
            LastQueryMinutesAhead = Database.Instance.Times.QueryMinutesAhead;
 
            Log.Info("AlertsForm - now closed.");

            base._OnClosed();

            // SHOW THE ALERT-FORM'S CLOSED ICON AS TO SIGNAL THAT WE'RE NOT OBSCURING THE VIEW ANY MORE.
            CurrentState.App.HandleAlertsUpdated();

            if (PopupMenuForm.Instance != null && PopupMenuForm.Instance.Visible)
            {
                PopupMenuForm.Instance.Close();
            }
        }
    
        #endregion

    }
}
