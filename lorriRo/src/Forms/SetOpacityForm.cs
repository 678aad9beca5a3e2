/*
 * Shows one movable dialog with a slider, and optionally an invert-colors button, that adjusts the
 * opacity of whichever IHasOpacity object it was opened for. At most one dialog exists at a time,
 * held in the static Instance. ShowForm and HideForm move their work onto the main thread and
 * replace or close that dialog; static handlers for map mode, night mode and plate chart changes
 * also call them. The constructor copies the range and starting opacity from the setter and builds
 * the layout. Slider changes go back through SetOpacity, and closing notifies the setter and saves
 * settings if the opacity moved.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms {
    class SetOpacityForm: iForm {
        /// <summary>
        /// The static constructor subscribes once for the whole process, so these handlers run
        /// whether or not a dialog is open; each one checks Instance before acting.
        /// </summary>
        static SetOpacityForm() {
            Charts.GeorefPlateLayer.PlateOverlay.ChartChanged += PlateOverlay_ChartChanged;
            CurrentState.AviationMap.MapModeChanged += AviationMap_ModeChanged;
            CurrentState.IsNightModeChanged         += AviationMap_ModeChanged;
        }

        /// <summary>
        /// On a map or night mode change, the current opacity is applied again so the setter can
        /// react to the new mode. Hiding and then showing recreates the dialog, so the caption,
        /// which includes the map mode class, is rebuilt.
        /// </summary>
        private static void AviationMap_ModeChanged() {
            if(Instance == null || !Instance.Visible) return;

            IHasOpacity setter = Instance.OpacitySetter;
            setter.SetOpacity(setter.Opacity);
            HideForm(setter);
            ShowForm(setter);
        }

        private static void PlateOverlay_ChartChanged(Charts.GeorefPlateLayer layer) {
            if(Instance == null || !(Instance.OpacitySetter is Charts.GeorefPlateLayer)) return;
            // The dialog stays open only when the plate layer's new chart belongs to the chart
            // class the dialog was opened for; a null chart or a different class closes it.
            if(layer.CurrentChart != null && Charts.GeorefPlateLayer.OpacityFormChartClass == layer.CurrentChart.ChartClassNamePlural) return;
            SetOpacityForm.HideForm(Instance.OpacitySetter);
        }

        public static SetOpacityForm Instance { get; private set; }

        /// <summary>
        /// Closes the dialog only if it is showing this same setter, so a call for another setter
        /// leaves it alone. Off the main thread, the close is queued for the next tick and checks
        /// again that Instance is non-null.
        /// </summary>
        public static void HideForm(IHasOpacity opacitySetter) {
            if(Instance == null || Instance.OpacitySetter != opacitySetter) return;
            if(!CurrentState.IsMainThread) {
                Platform.Instance.ExecuteOnNextTick(delegate{if(Instance != null) Instance.Close();});
                return;
            }
            Instance.Close();
        }

        /// <summary>
        /// Off the main thread, the whole call is posted again to the next tick. A call with the
        /// setter already shown does nothing. A different setter closes the existing dialog first,
        /// and an inactive setter ends with no dialog open.
        /// </summary>
        public static void ShowForm(IHasOpacity opacitySetter) {
            if(opacitySetter == null) return;
            if(!CurrentState.IsMainThread) {
                Platform.Instance.ExecuteOnNextTick(delegate{ShowForm(opacitySetter);});
                return;
            }

            if(Instance != null) {
                if(Instance.OpacitySetter == opacitySetter) return;
                Instance.Close();
            }

            if(!opacitySetter.IsActive) return;
            Instance = new SetOpacityForm(opacitySetter);
            Instance.Show();
        }

        public string CaptionText    { get; private set; }
        public IHasOpacity OpacitySetter { get; private set; }
        public int InitialOpacity {get; private set;}

        private int _minOpacity;
        private int _maxOpacity;

        /// <summary>
        /// The min, max and starting opacity are captured here because OnConstruct needs them to
        /// build the slider; the caption is the setter's caption followed by the map mode class in
        /// parentheses.
        /// </summary>
        private SetOpacityForm(IHasOpacity opacitySetter): base(false) {
            CaptionText      = opacitySetter.GetCaption() + " (" + CurrentState.AviationMap.CurrentMapModeClass + ")";
            InitialOpacity   = opacitySetter.Opacity;
            _minOpacity      = opacitySetter.MinOpacity;
            _maxOpacity      = opacitySetter.MaxOpacity;
            OpacitySetter    = opacitySetter;
            OnConstruct();
        }

        protected override bool _OnShowing() {
            return base._OnShowing();
        }

        /// <summary>
        /// Records the opacity at show time; _OnClosing compares against it to decide whether
        /// settings need saving.
        /// </summary>
        protected override void _OnShown() {
            _initialOpacity = OpacitySetter.Opacity;
            base._OnShown();
        }

        /// <summary>
        /// Clears the singleton only if it still points here, since ShowForm may already have
        /// assigned a newer dialog. The location is kept so the next dialog opens where this one
        /// was.
        /// </summary>
        protected override void _OnClosing() {
            if(Instance == this) Instance = null;
            LastFormLocation = Location;
            OpacitySetter.OnOpacityFormClosed();
            if(OpacitySetter.Opacity != _initialOpacity) CurrentState.Settings.Save();
            base._OnClosing();
        }

        static iBrush SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
        /// <summary>
        /// Static so the position survives between dialogs; it stays null until the first dialog
        /// closes.
        /// </summary>
        public static Point? LastFormLocation;

        iSliderBar _sliderBar;
        int        _initialOpacity;
        iButton    _btnInvert;

        private void OnConstruct() {
            // The default position sits near the bottom-right corner, inset 76 pixels from each
            // edge, unless a previous location was remembered.
            int w     = 294;
            int h     = TitlebarHeight + 50;

            int pad   = 3;

            int y     = Constants.Height - 76 - h;
            int x     = Constants.Width - 76 - w;

            if(LastFormLocation != null) {
                x = LastFormLocation.Value.X;
                y = LastFormLocation.Value.Y;
            }

            // If the airmets toggle form is within 40 pixels vertically, this dialog moves to sit
            // just above it, two pixels clear of its top.
            if(ToggleAirmetsShownForm.Instance != null && Math.Abs(ToggleAirmetsShownForm.Instance.Top-y) < 40) {
                y = ToggleAirmetsShownForm.Instance.Top - h-1-1;
            }

            TitlebarHeight = TitlebarHeight;
            
            ConfigureMoveableDialog(x, y, w, h,CaptionText);
            _titleBar.IsTextFittingDisabled    = true;
            _titleBar.IsFontScalingDisabled    = true;
            _titleBar.Font                     = iFonts.Tahoma14Bold;

            DrawnPanel.BackColor               = iColors.Gray_Dark;

            bool optInvertColors = OpacitySetter.CanInvertColors;

            int btnInvertW = 75;
            int btnInvertH = 46;

            // The slider spans the width minus padding on both sides (294 - 6 = 288). With the
            // invert button it gives up 80 more (75 for the button plus a 5 gap), leaving 208, and
            // starts just right of the button.
            int sliderW    = w-pad-pad;
            if(optInvertColors) sliderW -= btnInvertW+5;

            int sliderY    = _titleBar.Bottom;
            int sliderX    = pad;
            if(optInvertColors) {
                _btnInvert = AddControl(new iButton("Invert", new Rectangle(sliderX, sliderY+1, btnInvertW, btnInvertH-2)));
                // The label reflects the current inversion state, so it reads Revert when the
                // colors are already inverted.
                _btnInvert.Text = OpacitySetter.AreColorsInverted ? "Revert\nColors" : "Invert\nColors";
                _btnInvert.Click                   += btn_Click;
                _btnInvert.Highlighted              = true;
                sliderX = _btnInvert.Right+pad;
            }

            _sliderBar = AddControl(new iSliderBar(new Rectangle(sliderX, sliderY, sliderW, btnInvertH), SliderBackgroundBrush, iBrushes.Blue, _minOpacity, _maxOpacity, InitialOpacity));
            _sliderBar.Suffix                  = "%";
            // Rounded values are applied to the setter, while the raw handler only refreshes the
            // title during a drag.
            _sliderBar.RoundedValueChanged    += _OnOpacityChanged;
            _sliderBar.RawValueChanged        += _sliderBar_RawValueChanged;

            _sliderBar.MouseDown              += _sliderBar_MouseDown;
            _sliderBar.MouseUp                += _sliderBar_MouseUp;

            _OnConstruct();
        }

        /// <summary>
        /// The button is disabled and unhighlighted for 200 ms after a click, so repeated taps
        /// within that window are ignored; _EnableBtnInvert restores it and redraws.
        /// </summary>
        private void btn_Click(iControl ctrl, System.Drawing.Point mouseLoc) {
            _btnInvert.Enabled      = false;
            _btnInvert.Highlighted  = false;

            OpacitySetter.InvertColors();
            _btnInvert.Text = OpacitySetter.AreColorsInverted ? "Revert\nColors" : "Invert\nColors";

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), _EnableBtnInvert);
        }

        private void _EnableBtnInvert() {
            _btnInvert.Enabled      = true;
            _btnInvert.Highlighted  = true;
            DrawnPanel.Draw("InvertButtonEnabled");
        }

        /// <summary>
        /// While the slider is held, the title shows the live value, for example "Set Opacity :
        /// 70%"; MouseUp puts the caption back.
        /// </summary>
        private void _sliderBar_MouseDown(iControl ctrl, Point mouseLoc) {
            TitlebarText = _GetTitleBarText(_sliderBar.RoundedValue);
            DrawnPanel.Draw("OpacityMouseDown");
        }

        private void _sliderBar_RawValueChanged(int rawValue) {
            TitlebarText = _GetTitleBarText(_sliderBar.RoundedValue);
            DrawnPanel.Draw("OpacityChanged");
        }

        private void _sliderBar_MouseUp(iControl ctrl, Point mouseLoc) {
            TitlebarText = CaptionText;
        }

        private void _OnOpacityChanged(int opacity) {
            if(OpacitySetter != null) OpacitySetter.SetOpacity(opacity);
            TitlebarText = _GetTitleBarText(_sliderBar.RoundedValue);
        }

        private string _GetTitleBarText(int opacity) {
            return "Set Opacity : "+opacity+"%";
        }
    }
}
