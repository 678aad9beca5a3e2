/*
 * Runs a dialog where the user types a latitude and longitude, returning the entered coordinate or
 * the caller's default. The form keeps the pair as two strings, Latitude and Longitude, behind
 * degree-valued properties. Three pairs of handlers (decimal degrees, degrees/minutes and
 * degrees/minutes/seconds) all read and write those strings through ContextValue, so switching
 * display mode keeps the value. Radio buttons choose which handler panel is visible, and the
 * choice is saved to settings. On-screen keyboard events go to whichever handler last took focus
 * through SetActiveHandler.
 */
using lorriRo.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
namespace lorriRo.Forms
{
    /// Implements the form to enter desired Latitude and Longitude by the user
    internal class EnterCoordinatesForm : iForm
    {
        #region Static Members
        /// <summary>
        /// Any result other than Cancel yields EnteredLocation. On Cancel it returns the
        /// defaultValue argument as given, even a null one that the form replaced with the ownship
        /// location.
        /// </summary>
        public static Coordinate GetLatLon(string prompt, Coordinate defaultValue)
        {
            var form = new EnterCoordinatesForm(null, prompt, defaultValue);
            return (form.ShowDialog() == iDialogResult.Cancel) ? defaultValue : form.EnteredLocation;
        }
        /// <summary>
        /// Shared by every coordinate panel and the radio panel across all instances.
        /// </summary>
        private static iBrush s_PanelBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker));
        /// <summary>
        /// Static, so the chosen default source carries over to later dialogs. A constructor given
        /// a null default forces it to true, and the popup menu can change it. It sets the toggle
        /// button caption and the source _ApplyDefaultLocation reads.
        /// </summary>
        private static bool s_useOwnshipLocation;
        #endregion Static Members
        #region Control Members

        private CoordinatePanel PnlD;
        private CoordinatePanel PnlDM;
        private CoordinatePanel PnlDMS;
        /// <summary>
        /// Index 0, 1 and 2 must line up with RdoSetMode.SelectedIndex and LatLonFormatPref. The
        /// radio buttons are created in the same decimal, DM, DMS order.
        /// </summary>
        private CoordinatePanel[] Panels;

        private iButton BtnToggleDefaultLoc;
        private iButton BtnCancel;
        private iButton BtnDone;

        private iRadioButton RdoD;
        private iRadioButton RdoDM;
        private iRadioButton RdoDMS;
        private iRadioButton.ButtonSet RdoSetMode;

        #endregion Control Members
        #region Properties

        Coordinate _mapCenter;
        public Coordinate _defaultValue;
        /// <summary>
        /// Receives keypress, backspace and polarity events. It is null until a handler's SetFocus
        /// runs, and it changes only in SetActiveHandler.
        /// </summary>
        private ICoordinateHandler _activeTextHandler;

        /// <summary>
        /// These strings are the stored coordinate. Every handler and EnteredLocation derives its
        /// value from them.
        /// </summary>
        public string Latitude = "0";           //  Needs to be public to be bound
        public string Longitude = "0";
        public double LatitudeDegrees
        {
            // An unparseable latitude string yields 45 and an unparseable longitude yields -90.
            // For example, a lone "-" makes LatitudeDegrees return 45, while null or empty parse
            // as 0.
            get { return _ConvertStringToDouble(Latitude, 45); }
            // Rounds to four places before storing, so 12.345678 is kept as "12.3457".
            set { Latitude = Math.Round(value, 4).ToString(); }
        }
        public double LongitudeDegrees
        {
            get { return _ConvertStringToDouble(Longitude, -90); }
            set { Longitude = Math.Round(value, 4).ToString(); }
        }
        /// <summary>
        /// Catches every parse exception and returns the fallback instead, so callers always get a
        /// number.
        /// </summary>
        static double _ConvertStringToDouble(string numStr, double defaultValue)
        {
            if (string.IsNullOrEmpty(numStr)) numStr = "0";
            try {
                return double.Parse(numStr, CurrentState.Culture);
            }
            catch {
                return defaultValue;
            }
        }
        /// <summary>
        /// Rebuilt from the strings on each read. Setting it goes through the degree setters, so
        /// the values come back rounded to four decimals.
        /// </summary>
        public Coordinate EnteredLocation
        {
            get { return Coordinate.FromDegrees(LatitudeDegrees, LongitudeDegrees); }
            set { LatitudeDegrees = value.Latitude.Degrees; LongitudeDegrees = value.Longitude.Degrees; }
        }

        #endregion Properties
        #region Init
        /// <summary>
        /// With a null default the form starts at the aircraft's position and switches the shared
        /// flag to ownship. A non-null default is used as given and leaves the flag untouched.
        /// </summary>
        protected EnterCoordinatesForm(IForm owner, string prompt, Coordinate defaultValue) : base(owner, true)
        {
            _mapCenter = CurrentState.AviationMap.ModifiedCenterLocation;
            if (defaultValue.IsNull) {
                int screenX, screenY;
                AviationMap.Instance.Projection.CoordToScreenXY(CurrentState.Aircraft.Location, out screenX, out screenY);
                s_useOwnshipLocation = true;
                _ApplyDefaultLocation();
            }
            else {
                EnteredLocation = defaultValue;
                _defaultValue = defaultValue;
            }
            if (string.IsNullOrEmpty(prompt)) {
                prompt = "Enter Location Coordinate";
            }
            // Layout runs only after the entered value is set, because the handlers created there
            // read it on construction.
            OnConstruct(prompt);
        }

        protected void OnConstruct(string prompt)
        {
            // Form height is compact base plus keyboard height, at least 476 and below screen
            // height. For example, a 200-pixel keyboard on a tall screen gives 270+200=470, raised
            // to 476. The Y position leaves 10 pixels below the form.
            bool IsDialogCompact = (Constants.IsCompactLayout && Constants.IsPortraitMode);
            bool IsFormCompact = (Constants.Height < 550);
            var keyboardHeight = lorriRo.Controls.Keyboard.CalculateHeight(5);
            int formHDesired = (IsFormCompact ? 230 : 270) + keyboardHeight;
            const int HeightMinimum = 476;
            if (formHDesired < HeightMinimum) formHDesired = HeightMinimum;
            if (formHDesired >= Constants.Height) formHDesired = Constants.Height - 4;
            int formYDesired = Constants.Height - formHDesired - 10;

            const int formW = 480;
            const int keypadWidth = 205;
            // Centers on screen width less keypad and margin. A width of 800 gives
            // (800-205-100)/2=247, and compact portrait pins it to 0.
            int formX = (Constants.Width - keypadWidth - 100) / 2;
            if (IsDialogCompact) {
                formX = 0;
            }

            ConfigureMoveableDialog(formX, formYDesired, formW, formHDesired, prompt);

            const int CoreWidth = 200;

            int CoreGap = 10,
                x = CoreGap,
                y = 10,
                wid = CoreWidth,
                buttonHeight = lorriRo.Controls.iButton.StandardHeight;

            // The panels start just under the title bar, replacing the earlier y=10.
            y = _titleBar.Bottom + (IsFormCompact ? 2 : 4);
            wid = CoreWidth - 40;

            // All three panels share one rectangle and overlap. _RefreshPanel shows only the one
            // that matches the selected radio button.
            PnlD = _AddDisplayPanel(x, y, DecimalDegreesPanel.Create);
            PnlDM = _AddDisplayPanel(x, y, DegMinPanel.Create);
            PnlDMS = _AddDisplayPanel(x, y, DegMinSecPanel.Create);
            Panels = new CoordinatePanel[] { PnlD, PnlDM, PnlDMS };

            y = PnlD.Panel.Bottom + (IsFormCompact ? 2 : 4);
            // The keyboard sits below the panels. Its events are applied to the active handler's
            // Text by the Keypad_ methods, not to a text box directly.
            _keyboardControl = this.AddControl<Controls.Keyboard>(Controls.Keyboard.Create(
                new Rectangle(CoreGap, y, keypadWidth, keyboardHeight), 5, iBrush.Create(iColors.UI.PanelBackground)));
            _keyboardControl.MaxLength = 10;
            _keyboardControl.TrackTypedText = false;
            _keyboardControl.ToggledPolarity += Keypad_ToggledPolarity;
            _keyboardControl.Keypressed += Keypad_Keypressed;
            _keyboardControl.Backspaced += Keypad_Backspaced;
            _keyboardControl.Configure(KeyboardMode.Numeric_NegativeDecimal);

            x = _keyboardControl.Right + CoreGap;
            y += 5;
            wid = Width - 2 * CoreGap - x;
            int h = Constants.IsCompactLayout ? (IsFormCompact ? 146 : 160) : 200;
            var radioPanel = this.AddControl<iPanel>(new iPanel(new Rectangle(x, y, wid + 10,
                h), s_PanelBackgroundBrush));
            radioPanel.BorderPen = iPens.Black_Width2;
            x += 5; wid = Width - 2 * CoreGap - x;
            y += IsFormCompact ? 1 : 3;
            y = this.AddControl<iLabel>(new iLabel("Coordinate Display Mode:", new Rectangle(x, y, wid + 15, 25), 5, iFonts.Tahoma14Underlined)).Bottom + (IsFormCompact ? 0 : 4);
            var font = (Constants.IsCompactLayout ? iFonts.Tahoma13Bold : iFonts.Tahoma16Bold);
            RdoSetMode = iRadioButton.CreateSet("CoordinateMode");
            RdoD = this.AddControl<iRadioButton>(new iRadioButton(
                RdoSetMode, "Decimal Degrees", new Rectangle(x, y, wid + 10, buttonHeight)));
            RdoD.Font = font;
            y += buttonHeight;
            RdoDM = this.AddControl<iRadioButton>(new iRadioButton(
                RdoSetMode, "Degrees/Min", new Rectangle(x, y, wid - 25, buttonHeight)));
            RdoDM.Font = font;
            y += buttonHeight;
            RdoDMS = this.AddControl<iRadioButton>(new iRadioButton(
                RdoSetMode, "Degrees/Min/Sec", new Rectangle(x, y, wid + 12, buttonHeight)));
            RdoDMS.Font = font;
            RdoSetMode.SelectionChanged += RdoSetMode_SelectionChanged;
            lorriRo.Controls.iControl.SetFontDependencies(new lorriRo.Controls.iControl[] { RdoD, RdoDM, RdoDMS });

            #region OK and Cancel
            x = radioPanel.Left;
            wid = radioPanel.Width;
            int buttonYGap = IsFormCompact ? 4 : 7;
            int yAdjust = IsFormCompact ? 0 : 10;
            y = radioPanel.Bottom + buttonYGap;
            // The placeholder caption is replaced on the next line from s_useOwnshipLocation.
            BtnToggleDefaultLoc = AddButton("---", x, y, wid, BtnToggleDefault_Click);
            _SetToggleDefaultBtnText();
            BtnToggleDefaultLoc.Height += yAdjust;
            y = BtnToggleDefaultLoc.Bottom + buttonYGap;
            BtnCancel = AddButton("Cancel", x, y, wid, BtnCancel_Click);
            BtnCancel.Height += yAdjust;
            BtnCancel.Click += BtnCancel_Click;

            y = BtnCancel.Bottom + buttonYGap;
            BtnDone = AddButton("Done", x, y, wid, BtnDone_Click);
            BtnDone.Height += yAdjust;
            BtnDone.Highlighted = true;
            // If the Done button would overflow the form, the form grows by the overflow and moves
            // up by the same amount, keeping its bottom edge. For example, Bottom 480 with Height
            // 476 gives an adjustment of 4.
            int heightAdjust = BtnDone.Bottom + CoreGap - Height;
            if (heightAdjust > 0) {
                ConfigureMoveableDialog(formX, formYDesired - heightAdjust, formW, formHDesired + heightAdjust, prompt);
            }
            iControl.SetFontDependencies(BtnToggleDefaultLoc, BtnCancel, BtnDone);
            #endregion OK and Cancel

            // The saved preference 1 selects degrees/minutes, 2 selects degrees/minutes/seconds,
            // and any other value falls back to decimal degrees.
            switch (CurrentState.Settings.LatLonFormatPref)
            {
                case 1: RdoDM.Select(); break;
                case 2: RdoDMS.Select(); break;
                default: RdoD.Select(); break;
            }
            _OnConstruct();
        }

        /// <summary>
        /// Keeps the handler text parseable after deleting: an empty result becomes "0" and a bare
        /// sign becomes "-0".
        /// </summary>
        private void Keypad_Backspaced(Keyboard keyboard)
        {
            if (_activeTextHandler != null) {
                var newText = keyboard.ApplyBackspace(_activeTextHandler.Text);
                // Keyboard's internal value may not have changed even with backspace
                if (newText.Length == 0) newText = "0";
                else if (newText == "-") newText = "-0";
                _activeTextHandler.Text = newText;
            }
        }

        /// <summary>
        /// A lone "0" is treated as empty before the key is applied, so the first digit takes its
        /// place.
        /// </summary>
        private void Keypad_Keypressed(Keyboard keyboard, char keyValue)
        {
            if (_activeTextHandler != null) {
                var oldText = _activeTextHandler.Text;
                if (oldText == "0") oldText = "";
                // A second decimal point is ignored, as is any point in a box whose handler
                // refuses decimals (degree boxes in DM, every DMS box).
                if (keyValue == '.' && oldText.Contains(".")) return;
                if (keyValue == '.' && !_activeTextHandler.AcceptsDecimal) return;
                _activeTextHandler.Text = keyboard.ApplyKeypress(oldText, keyValue);
            }
        }

        /// <summary>
        /// Negates the stored value for the active latitude or longitude and redraws its boxes.
        /// Nothing happens before any handler has focus.
        /// </summary>
        private void Keypad_ToggledPolarity(Keyboard keyboard)
        {
            _activeTextHandler?.TogglePolarity();
        }

        private void RdoSetMode_SelectionChanged(iRadioButton rdo)
        {
            _SetPanelVisibilityAndFocus();
        }

        /// <summary>
        /// Saves the mode to settings only when it differs from the stored preference, then shows
        /// the matching panel.
        /// </summary>
        private void _SetPanelVisibilityAndFocus()
        {
            var selectedPanel = RdoSetMode.SelectedIndex;
            if (selectedPanel != CurrentState.Settings.LatLonFormatPref) {
                CurrentState.Settings.LatLonFormatPref = selectedPanel;
                CurrentState.Settings.Save();
            }
            _RefreshPanel();
        }

        /// <summary>
        /// The loop bound of 3 matches Panels. Focusing the latitude handler makes it the keyboard
        /// target at its first box, so every mode switch restarts input at latitude degrees.
        /// Longitude is only refreshed so its boxes show the current value.
        /// </summary>
        private void _RefreshPanel()
        {
            var selectedPanelIndex = RdoSetMode.SelectedIndex;
            // Show the right panel and populate it from the Context
            for (int i = 0; i < 3; i++) {
                var cPanel = Panels[i];
                cPanel.Panel.Visible = (selectedPanelIndex == i);
                if (selectedPanelIndex == i) {
                    cPanel.LtHandler.SetFocus();
                    cPanel.LgHandler.Refresh();
                }
            }
        }

        /// <summary>
        /// createHandler is one of the handler classes' static Create methods. It is called once
        /// for the latitude row and once for the longitude row at the same starting point.
        /// </summary>
        private CoordinatePanel _AddDisplayPanel(int pnlX, int pnlY,
            Func<EnterCoordinatesForm, iPanel, bool, Point,
            ICoordinateHandler> createHandler)
        {
            int w = this.Width - 20;
            int h = Constants.IsCompactLayout ? 130 : 150;
            var panel = this.AddControl<iPanel>(new iPanel(new Rectangle(pnlX, pnlY, w, h), s_PanelBackgroundBrush));
            panel.BorderPen = iPens.Black_Width2;
            var cPanel = new CoordinatePanel { Panel = panel };

            int x = 5, y = 30;
            cPanel.LtHandler = _AddCoordinateHandler(panel, x, y, true, createHandler);
            cPanel.LgHandler = _AddCoordinateHandler(panel, x, y, false, createHandler);

            return cPanel;
        }

        private ICoordinateHandler _AddCoordinateHandler(iPanel panel, int x, int y, bool isLatitude,
            Func<EnterCoordinatesForm, iPanel, bool, Point, ICoordinateHandler> createHandler)
        {
            int hgt = iButton.StandardHeight;
            // The longitude row sits one button height plus 10 pixels below latitude. The label's
            // fixed x=5 replaces the x argument.
            if (!isLatitude) y += hgt + 10;
            iLabel lbl = new iLabel((isLatitude ? "   Latitude" : "Longitude"),
                new Rectangle(5, y, 115, hgt - 10), 0, iFonts.Tahoma14Bold);
            panel.AddControl<iLabel>(lbl);
            x = lbl.Right + 5;
            return createHandler(this, panel, isLatitude, new Point(x, y));
        }
        #endregion Init
        #region User Input
        /// <summary>
        /// The click point is form-relative. Adding the form's location gives the screen point
        /// where the popup opens. Both items route to _SetOwnshipLocation with true or false as the
        /// payload.
        /// </summary>
        private void BtnToggleDefault_Click(iControl ctrl, Point mouseLoc)
        {
            mouseLoc.X += Location.X;
            mouseLoc.Y += Location.Y;

            var popup = new PopupMenu("Set Default Location", Coordinate.Null, mouseLoc, this);
            popup.AddItem<bool>("Ownship Location", null, true, _SetOwnshipLocation, null);
            popup.AddItem<bool>("Center of Map", null, false, _SetOwnshipLocation, null);
            popup.Show();
        }

        /// <summary>
        /// Replaces whatever was typed with the chosen source's current position. The panel is
        /// refreshed before BindFormData, which updates the toggle caption, and then the view is
        /// redrawn.
        /// </summary>
        private void _SetOwnshipLocation(Coordinate coord, Point mouseLoc, bool useOwnshipLoc)
        {
            s_useOwnshipLocation = useOwnshipLoc;
            _ApplyDefaultLocation();
            _RefreshPanel();
            BindFormData();
            DrawnPanel.Draw("ToggleDefaultLocation");
        }

        /// <summary>
        /// GetLatLon tests only for Cancel, so this OK result returns EnteredLocation.
        /// </summary>
        private void BtnDone_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.OK;
            Close();
        }

        private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Rebinds data and reselects the panel on every show, so latitude's first box takes
        /// keyboard focus each time the dialog opens.
        /// </summary>
        protected override bool _OnShowing()
        {
            CurrentState.AppForm.CenterChildForm(this);
            iForm.CloseCompetingForms(
                SetFlightPlanAltitudesForm.ActiveInstance,
                VerticalFlightPlanForm.ActiveInstance,
                AirspaceCheckForm.ActiveInstance);
            BindFormData();
            _SetPanelVisibilityAndFocus();
            return base._OnShowing();
        }

        /// <summary>
        /// Redraws after any control click, but only while the form is visible.
        /// </summary>
        protected override void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            base.OnControlClick(control, mouseX, mouseY);
            if (Visible) DrawnPanel.Draw("Details Updated");
        }

        /// <summary>
        /// The previous handler loses focus only when the target changes. Refresh then runs again,
        /// and the handler's text is copied into the keyboard so later keystrokes edit the value
        /// shown.
        /// </summary>
        private void SetActiveHandler(ICoordinateHandler handler)
        {
            if (!ReferenceEquals(_activeTextHandler, handler)) {
                if (_activeTextHandler != null) {
                    _activeTextHandler.OnLostFocus();
                }
                _activeTextHandler = handler;
            }
            if (_activeTextHandler != null) {
                _activeTextHandler.Refresh();
                _keyboardControl.TypedText = _activeTextHandler.Text;
            }
        }

        protected override void OnBindFormData()
        {
            base.OnBindFormData();
            _SetToggleDefaultBtnText();
        }

        private void _SetToggleDefaultBtnText()
        {
            BtnToggleDefaultLoc.Text = (s_useOwnshipLocation ? "Ownship Loc" : "Map Center");
        }

        /// <summary>
        /// Reads the ownship or map-center position at call time, not at construction, and writes
        /// it both as the default and as the entered coordinate.
        /// </summary>
        private void _ApplyDefaultLocation()
        {
            if (s_useOwnshipLocation) {
                _defaultValue = CurrentState.Aircraft.Location;
            }
            else {
                _defaultValue = CurrentState.AviationMap.ModifiedCenterLocation;
            }
            EnteredLocation = _defaultValue;
        }

        #endregion User Input
        #region Child Classes
        /// <summary>
        /// One display mode: its panel plus the latitude and longitude handlers placed on it.
        /// </summary>
        public class CoordinatePanel
        {
            public iPanel Panel;
            public ICoordinateHandler LtHandler;
            public ICoordinateHandler LgHandler;
        }
        /// <summary>
        /// Text is the content of the handler's focused box. Setting it validates the input and
        /// pushes the result into the form's stored coordinate.
        /// </summary>
        public interface ICoordinateHandler
        {
            void Refresh();
            void SetFocus(iTextBox focusBox = null);
            void OnLostFocus();
            string Text { get; set; }
            void TogglePolarity();
            bool AcceptsDecimal { get; }
        }

        /// <summary>
        /// Setting Text runs SetText, which validates and may revert, then copies the result into
        /// FocusedBox. OnTextChanged writes the form's value only when the text actually changed.
        /// OnRefresh goes the other way, rebuilding the boxes from the stored value.
        /// </summary>
        private abstract class BaseCoordinateHandler : ICoordinateHandler
        {
            public EnterCoordinatesForm Context;
            public iPanel Panel;
            /// <summary>
            /// Filled in creation order, so index 0 is the degrees box or the single decimal box.
            /// It must be non-empty before SetFocus or OnRefresh runs.
            /// </summary>
            public List<iTextBox> AllBoxes = new List<iTextBox>();
            public bool IsLatitude;     // if not, then Longitude
            protected string _text = "";
            public iTextBox FocusedBox = null;

            /// <summary>
            /// Index 0 is the positive hemisphere and index 1 the negative one. Sign logic in the
            /// subclasses depends on this order.
            /// </summary>
            static string[] s_LtHemispheres = new[] { "N", "S" };
            static string[] s_LgHemispheres = new[] { "E", "W" };

            protected abstract string SetText(string value);
            protected abstract void OnTextChanged();
            public abstract bool AcceptsDecimal { get; }

            public BaseCoordinateHandler(EnterCoordinatesForm context, iPanel panel, bool isLatitude)
            {
                Context = context; Panel = panel; IsLatitude = isLatitude;
            }
            public string Text {
                get { return _text; }
                set {
                    var oldText = _text;
                    _text = SetText(value);
                    if (FocusedBox != null) FocusedBox.Text = _text;
                    // Writing back the same text does not touch the stored coordinate, so repeated
                    // refreshes do not re-round it.
                    if (_text != oldText) {
                        OnTextChanged();
                    }
                }
            }

            protected abstract void OnRefresh();
            public double ContextValue
            {
                get { return IsLatitude ? Context.LatitudeDegrees : Context.LongitudeDegrees; }
                set { if (IsLatitude) Context.LatitudeDegrees = value; else Context.LongitudeDegrees = value; }
            }
            public string ContextStringValue
            {
                get { return IsLatitude ? Context.Latitude : Context.Longitude; }
                set { if (IsLatitude) Context.Latitude = value; else Context.Longitude = value; }
            }
            public void TogglePolarity()
            {
                ContextValue = -ContextValue;
                Refresh();
            }
            public void Refresh()
            {
                OnRefresh();
                _OnSetFocus();
            }
            /// <summary>
            /// A null box means the first box. For an explicit box, the others are unfocused and
            /// focus is applied again. Refresh runs before SetActiveHandler, so a newly active
            /// handler gets keyboard focus from SetActiveHandler's own Refresh.
            /// </summary>
            public void SetFocus(iTextBox focusBox)
            {
                FocusedBox = focusBox ?? AllBoxes[0];
                Refresh();
                Context.SetActiveHandler(this);
                if (focusBox != null) {
                    foreach (var box in AllBoxes) {
                        if (!ReferenceEquals(box, focusBox)) box.IsFocused = false;
                    }
                    _OnSetFocus();
                }
            }
            /// <summary>
            /// Acts only for the active handler. This stops a longitude refresh from taking the
            /// keyboard away from latitude.
            /// </summary>
            protected void _OnSetFocus()
            {
                if (FocusedBox != null && ReferenceEquals(Context._activeTextHandler, this)) {
                    FocusedBox.IsFocused = true;
                    Context._keyboardControl.FocusedTextBox = FocusedBox;
                }
            }
            public void OnLostFocus()
            {
                if (FocusedBox != null) {
                    FocusedBox.IsFocused = false;
                }
            }

            /// <summary>
            /// The header label is added only on the latitude row, so the longitude boxes below
            /// share the same column headers.
            /// </summary>
            protected iComboBox AddHemisphereBox(int x, int y, bool isLatitude)
            {
                int boxX = 50;
                var hemis = isLatitude ? s_LtHemispheres : s_LgHemispheres;
                var boxHemi = new iComboBox(new Rectangle(x, y, boxX, iButton.StandardHeight), hemis);
                boxHemi.SelectedIndexChanged += CboHemisphere_SelectedIndexChanged;
                Panel.AddControl<iComboBox>(boxHemi);
                if (isLatitude) {
                    var hdr3 = new iLabel("Hem.", new Rectangle(x, y - 25, boxX, 20), 5, iFonts.Tahoma12);
                    Panel.AddControl<iLabel>(hdr3);
                }
                return boxHemi;
            }

            /// <summary>
            /// Flips the sign only when it disagrees with the selection: choosing S for 12.5 gives
            /// -12.5, and 0 never flips. The text boxes are not redrawn here.
            /// </summary>
            private void CboHemisphere_SelectedIndexChanged(iComboBox cbxHem)
            {
                int hemNumerator = cbxHem.SelectedIndex == 1 ? -1 : 1;
                if (hemNumerator * ContextValue < 0) {
                    ContextValue = -ContextValue;
                }
            }

            /// <summary>
            /// Every box is registered in AllBoxes for focus handling. Only the latitude row gets a
            /// header 25 pixels above it.
            /// </summary>
            protected iTextBox AddTextBox(int x, int y, int w, bool isLatitude, string hdrText)
            {
                var box = new iTextBox("", new Rectangle(x, y, w, iButton.StandardHeight), 5, iFonts.Tahoma18);
                box.IsClickable = true;
                box.Click += TxtBox_Click;
                box.KeyboardMode = KeyboardMode.Numeric_NegativeDecimal;
                Panel.AddControl<iTextBox>(box);
                AllBoxes.Add(box);

                if (isLatitude) {
                    var hdr = new iLabel(hdrText, new Rectangle(x, y - 25, w, 20), 5, iFonts.Tahoma13);
                    Panel.AddControl<iLabel>(hdr);
                }
                return box;
            }

            private void TxtBox_Click(iControl txtBox, Point mousePos)
            {
                SetFocus(txtBox as iTextBox);
            }
        }

        /// <summary>
        /// A single 200-pixel box holds the whole signed value as typed.
        /// </summary>
        private class DecimalDegreesPanel : BaseCoordinateHandler
        {
            public static ICoordinateHandler Create(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, Point offset)
            {
                return new DecimalDegreesPanel(context, panel, isLatitude, offset.X, offset.Y);
            }

            public DecimalDegreesPanel(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, int x, int y) : base(context, panel, isLatitude)
            {
                AddTextBox(x, y, 200, isLatitude, "Decimal Degrees");
                Text = ContextStringValue;
            }

            public override bool AcceptsDecimal { get { return true; } }

            /// <summary>
            /// Input outside -180 to 180 reverts to the previous text, so typing "1800" after "180"
            /// keeps "180". Unparseable text passes through, because the fallback is the current
            /// value. While the stored value is negative, a leading "-" is added, so "5" becomes
            /// "-5".
            /// </summary>
            protected override string SetText(string newText)
            {
                if (newText == null) newText = "";
                double newValue = _ConvertStringToDouble(newText, ContextValue);
                if (newValue < -180 || newValue > 180) newText = _text;
                if (ContextValue < 0 && !newText.StartsWith("-") && newText.Length > 0) {
                    newText = "-" + newText;
                }
                return newText;
            }

            protected override void OnTextChanged()
            {
                // If the text cannot be parsed, the current value is kept.
                double value = _ConvertStringToDouble(_text, ContextValue);
                ContextValue = value;
            }
            protected override void OnRefresh()
            {
                if (FocusedBox == null) FocusedBox = AllBoxes[0];
                Text = ContextStringValue;
            }
        }

        /// <summary>
        /// Holds a degrees box, a decimal-minutes box and a hemisphere combo. The combo carries the
        /// sign.
        /// </summary>
        private class DegMinPanel : BaseCoordinateHandler
        {
            public static ICoordinateHandler Create(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, Point offset)
            {
                return new DegMinPanel(context, panel, isLatitude, offset.X, offset.Y);
            }

            iTextBox TxtDeg;
            iTextBox TxtMin;
            iComboBox CboHemisphere;

            public DegMinPanel(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, int x, int y) : base(context, panel, isLatitude)
            {
                int boxWDeg = 80;
                int boxWMin = 150;
                int boxGap = 10;
                TxtDeg = AddTextBox(x, y, boxWDeg, isLatitude, "Degrees");
                TxtMin = AddTextBox(x + boxWDeg + boxGap, y, boxWMin, isLatitude, "Decimal Minutes");
                CboHemisphere = AddHemisphereBox(x + boxWDeg + boxGap + boxWMin + boxGap, y, isLatitude);

                Refresh();
            }

            public override bool AcceptsDecimal { get { return (FocusedBox == TxtMin); } }

            /// <summary>
            /// oldValue comes from the focused box before the edit. In the degree box, a value
            /// beyond ±180 reverts, or resets to 0 if the old value was also out of range. The
            /// combo is then set from the sign stored before this edit.
            /// </summary>
            protected override string SetText(string newText)
            {
                double oldValue = _ConvertStringToDouble(FocusedBox.Text, 0);
                double newValue = _ConvertStringToDouble(newText, oldValue);

                if (ReferenceEquals(FocusedBox, TxtDeg)) {
                    // Degree value may be up to 180
                    if (Math.Abs(newValue) > 180) {
                        newText = _text;
                        newValue = oldValue;
                        if (Math.Abs(oldValue) > 180) {
                            newText = "0";
                            newValue = 0;
                        }
                    }
                    // Sync Hemisphere with degrees
                    CboHemisphere.SelectedIndex = (ContextValue < 0 ? 1 : 0);
                }
                else if (TxtDeg.Text == "180" || TxtDeg.Text == "-180") {
                    // When degrees are ±180, minutes are forced to "0", so the total cannot exceed
                    // 180.
                    newText = "0";
                }
                // Minutes fields is always between [0, 60)
                else if (newValue < 0 || newValue >= 60) {
                    // Minutes of 60 or more revert to the previous text, or to "0" if that was
                    // also invalid.
                    newText = (oldValue < 0 || oldValue >= 60) ? "0" : _text;
                }
                return newText;
            }

            protected override void OnTextChanged()
            {
                // Recomputes from both boxes. For example, "45" and "30.5" give
                // 45+Round(30.5/60,4)=45.5083, negated if the combo shows the negative hemisphere.
                double dval = (_ConvertStringToDouble(TxtDeg.Text, 0));
                double mval = (_ConvertStringToDouble(TxtMin.Text, 0));
                dval += Math.Round(mval / 60, 4);
                if (CboHemisphere.SelectedIndex == 1) {
                    dval = -dval;
                }
                ContextValue = dval;
            }
            /// <summary>
            /// Splits the absolute value. For example, 45.5083 gives degrees 45 and minutes
            /// Round(30.498,2)=30.5. A result of 12.99999 rounds to 60 minutes and carries to 13
            /// degrees 0 minutes. The final Text assignment passes through SetText and may write
            /// the value back.
            /// </summary>
            protected override void OnRefresh()
            {
                if (FocusedBox == null) FocusedBox = AllBoxes[0];
                double dval = ContextValue;
                bool hemi = (dval < 0);
                dval = Math.Abs(dval);
                int deg = (int)dval;
                double min = Math.Round(60 * (dval - deg), 2);
                if (min >= 60) {
                    deg++;
                    min -= 60;
                }
                TxtDeg.Text = deg.ToString();
                TxtMin.Text = min.ToString();
                CboHemisphere.SelectedIndex = (hemi ? 1 : 0);
                Text = FocusedBox.Text;
            }
        }

        /// <summary>
        /// Degrees, minutes and seconds are whole numbers in separate boxes, and the combo carries
        /// the sign.
        /// </summary>
        private class DegMinSecPanel : BaseCoordinateHandler
        {
            public static ICoordinateHandler Create(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, Point offset)
            {
                return new DegMinSecPanel(context, panel, isLatitude, offset.X, offset.Y);
            }

            iTextBox TxtDeg;
            iTextBox TxtMin;
            iTextBox TxtSec;
            iComboBox CboHemisphere;

            public DegMinSecPanel(EnterCoordinatesForm context, iPanel panel,
                bool isLatitude, int x, int y) : base(context, panel, isLatitude)
            {
                int boxWDeg = 80;
                int boxWMin = 80;
                int boxWSec = 80;
                int boxGap = 10;
                TxtDeg = AddTextBox(x, y, boxWDeg, isLatitude, "Degrees");
                TxtMin = AddTextBox(x + boxWDeg + boxGap, y, boxWMin, isLatitude, "Minutes");
                TxtSec = AddTextBox(x + boxWDeg + boxGap + boxWMin + boxGap, y, boxWSec, isLatitude, "Seconds");
                CboHemisphere = AddHemisphereBox(x + boxWDeg + boxGap + boxWMin + boxGap + boxWSec + boxGap, y, isLatitude);

                Refresh();
            }

            public override bool AcceptsDecimal { get { return false; } }

            protected override string SetText(string newText)
            {
                double oldValue = _ConvertStringToDouble(FocusedBox.Text, 0);
                double newValue = _ConvertStringToDouble(newText, oldValue);

                if (ReferenceEquals(FocusedBox, TxtDeg)) {
                    // Degree value may be up to 180
                    if (Math.Abs(newValue) > 180) {
                        newText = _text;
                        newValue = oldValue;
                        if (Math.Abs(oldValue) > 180) {
                            newText = "0";
                            newValue = 0;
                        }
                    }
                    // Sync Hemisphere with degrees
                    CboHemisphere.SelectedIndex = (ContextValue < 0 ? 1 : 0);
                }
                else if (TxtDeg.Text == "180" || TxtDeg.Text == "-180") {
                    newText = "0";
                }
                // Minutes and seconds fields are always between [0, 60)
                else if (newValue < 0 || newValue > 59) {
                    newText = (oldValue < 0 || oldValue > 59) ? "0" : _text;
                }
                return newText;
            }

            protected override void OnTextChanged()
            {
                // Each field is truncated to an integer. For example, 45°30'36" gives
                // 45+0.5+0.01=45.51.
                double dval = (int)(_ConvertStringToDouble(TxtDeg.Text, 0));
                int min = (int)(_ConvertStringToDouble(TxtMin.Text, 0));
                int sec = (int)(_ConvertStringToDouble(TxtSec.Text, 0));
                dval += Math.Round(min / 60.0, 4);
                dval += Math.Round(sec / 3600.0, 4);
                if (CboHemisphere.SelectedIndex == 1) {
                    dval = -dval;
                }
                ContextValue = dval;
            }

            /// <summary>
            /// Carries overflow upward. For example, 10.99999 gives 59 minutes and Round(59.964)=60
            /// seconds, which becomes 0 seconds and 60 minutes, then 11 degrees 0 minutes.
            /// </summary>
            protected override void OnRefresh()
            {
                if (FocusedBox == null) FocusedBox = AllBoxes[0];
                double dval = ContextValue;
                bool hemi = (dval < 0);
                dval = Math.Abs(dval);
                int deg = (int)dval;
                double min = 60 * (dval - deg);
                int imin = (int)min;
                if (imin >= 60) {
                    deg++;
                    imin -= 60;
                }
                int sec = (int)Math.Round(60 * (min - imin));
                if (sec >= 60) {
                    imin++;
                    sec -= 60;
                }
                if (imin >= 60) {
                    deg++;
                    imin -= 60;
                }

                TxtDeg.Text = deg.ToString();
                TxtMin.Text = imin.ToString();
                TxtSec.Text = sec.ToString();
                CboHemisphere.SelectedIndex = (hemi ? 1 : 0);
                Text = FocusedBox.Text;
            }
        }
        #endregion Child Classes
    }
}
