/*
 * A movable dialog for entering an hours-and-minutes duration with an on-screen numeric keypad.
 * Construction lays out the keypad, an hour box and a minute box, and Reset and Done buttons, then
 * shows the starting duration. Keypad typing is copied into whichever box has focus. Each focus
 * change parses both boxes into SelectedDuration and shows it again, so out-of-range entries get
 * clamped. Done applies the boxes, sets the OK result and closes, and closing schedules a
 * licensing check after the map's next paint.
 */
using System.Drawing;
using lorriRo.Controls;
using static lorriRo.AviationMap;
using lorriRo.Licensing;

namespace lorriRo.Forms
{
    //-------------------------------------------------------------------
    internal class DurationSelectorForm : iForm
    {
        /// <summary>Margin between the form edge and the keypad and buttons, and half the gap between the buttons.</summary>
        private const int _BorderWidth = 5;

        /// <summary>
        /// Refers to the most recently constructed dialog; the constructor assigns it.
        /// </summary>
        public static DurationSelectorForm Instance;
        public static DurationSelectorForm Create(IForm parent, Time initialDuration, string caption)
        {
            return new DurationSelectorForm(parent, initialDuration, caption);
        }

        public string Caption;
        public Time SelectedDuration { get; private set; }
        Time _initialDuration;

        /// <summary>
        /// Caption is stored before OnConstruct because the dialog title is configured from it;
        /// _initialDuration is kept so Reset can restore it.
        /// </summary>
        protected DurationSelectorForm(IForm owner, Time initialDuration, string caption)
            : base(owner, true)
        {
            _initialDuration = initialDuration;
            SelectedDuration = initialDuration;
            Caption = caption;
            Instance = this;
            OnConstruct();
        }

        protected void OnConstruct()
        {
            //
            // configure dialog boxing...
            //
            const int keyboardBorder = 5;
            int keyboardHeight = Keyboard.CalculateHeight(keyboardBorder);
            int buttonHeight = iButton.StandardHeight + 10;
            
            // Stacks the title bar, a 5 pixel gap, the keypad, a 10 pixel gap and the button row,
            // which is the standard button height plus 10.
            int dialogHeight = TitlebarHeight + 5 + keyboardHeight + 10 + buttonHeight;
            ConfigureMoveableDialog(0, 0, 475, dialogHeight, Caption);

            int x = _BorderWidth, y = _titleBar.Bottom + 5;
            _keyboardControl = AddControl(Keyboard.Create(new Rectangle(x, y, 245, keyboardHeight), keyboardBorder, iBrushes.Gray));
            _keyboardControl.TypedTextChanged += new Keyboard.TypedTextChangedEventHandler(KeyboardControl_TypedTextChanged);
            _keyboardControl.MaxLength = 2;
            _keyboardControl.Visible = true;
            _keyboardControl.OnDoneKey += OnDoneKey_Click;
            _keyboardControl.Configure(KeyboardMode.NumericOnly | KeyboardMode.ModeFlags.ShowDoneKey);
            // Committing on focus change normalizes the box being left, e.g. a minute entry of 75
            // is clamped and shown as 59.
            _keyboardControl.FocusedTextBoxChanged += (Keyboard kb) => { ApplyFormData(); BindForm(); };

            _hourTextbox = _AddTextBox("Hour", ref y);
            _hourTextbox.MaxCharacters = 3;

            _minuteTextbox = _AddTextBox("Minute", ref y);

            // Two equal buttons share the width minus four borders; with a 475 wide dialog each is
            // (475 - 20) / 2 = 227.
            int buttonWidth = (Width - (_BorderWidth * 4)) / 2;
            x = _BorderWidth;
            y = _keyboardControl.Bottom + 10;
            _btnCancel = AddButton("Reset", x, y, buttonWidth, btnReset_Click);
            _btnCloseForm = AddButton("Done", _btnCancel.Right + (_BorderWidth * 2), y, buttonWidth, btnCloseForm_Click);

            BindForm();
            _OnConstruct();
        }

        iButton _btnCloseForm, _btnCancel;

        iTextBox _hourTextbox;
        iTextBox _minuteTextbox;

        /// <summary>
        /// Places a box to the right of the keypad at y, puts its label to the right of the box,
        /// and advances y by 49 for the next row.
        /// </summary>
        private iTextBox _AddTextBox(string txt, ref int y)
        {
            int textBoxHeight = 43, numberWidth = 90;
            Rectangle r = new Rectangle(_keyboardControl.Right + _BorderWidth, y, numberWidth, textBoxHeight);
            var textBox = AddControl(new iTextBox("", r, 5, iFonts.Tahoma13Bold));
            textBox.IsClickable = true;
            textBox.MaxCharacters = 2;
            textBox.KeyboardMode = KeyboardMode.NumericOnly | KeyboardMode.ModeFlags.ShowDoneKey;
            // For the minute box this points back to the hour box, so Next cycles hour to minute
            // to hour; the hour box gets its link at the next line when the minute box is added.
            textBox.NextTextBox = _hourTextbox;
            textBox.PressSpaceToNext = true;
            textBox.DisplayTextForDoneKey = "Next";

            if (_lastTextBox != null) _lastTextBox.NextTextBox = textBox;
            _lastTextBox = textBox;

            r.X = textBox.Right + _BorderWidth;
            r.Width = Width - r.X - _BorderWidth;
            AddControl(new iLabel(txt, r, 0, iFonts.Tahoma13Bold));
            y += textBoxHeight + 6;
            return textBox;
        }
        iTextBox _lastTextBox;

        protected override void _OnClosed()
        {
            base._OnClosed();
            CurrentState.AviationMap.ExecuteAfterNextPaint(License.CheckLicensing);
        }

        /// <summary>
        /// Splits the duration into whole hours and leftover minutes, e.g. 2.5 hours gives "2" and
        /// "30"; minutes are padded to two digits. Focus defaults to the hour box, and the keypad
        /// buffer is synced to it.
        /// </summary>
        private void BindForm()
        {
            Time t = SelectedDuration;
            int h = (int)t.ToHours();
            t = t - Time.FromHours(h);
            int m = (int)t.ToMinutes();

            _hourTextbox.Text = h.ToString();
            _minuteTextbox.Text = m.ToString("00");

            if (_keyboardControl.FocusedTextBox == null) _keyboardControl.FocusedTextBox = _hourTextbox;
            _keyboardControl.TypedText = _keyboardControl.FocusedTextBox.Text;
        }
        private void KeyboardControl_TypedTextChanged()
        {
            if (_keyboardControl.FocusedTextBox != null)
            {
                // Input longer than the focused box allows is cut to its limit, and the keypad
                // buffer is reset to match.
                if (_keyboardControl.TypedText.Length > _keyboardControl.FocusedTextBox.MaxCharacters)
                {
                    _keyboardControl.FocusedTextBox.Text = _keyboardControl.TypedText.Substring(0, _keyboardControl.FocusedTextBox.MaxCharacters);
                    _keyboardControl.TypedText = _keyboardControl.FocusedTextBox.Text;
                }
                else
                    _keyboardControl.FocusedTextBox.Text = _keyboardControl.TypedText;
            }
            DrawnPanel.Draw(debugConditionalDraw: "Display KeyboardControl");
        }

        /// <summary>
        /// The value starts at minValue before parsing, and the result is clamped into
        /// minValue..maxValue.
        /// </summary>
        private int _GetDateComp(iTextBox textBox, int minValue, int maxValue)
        {
            string s = textBox.Text;
            int value = minValue;
            Utilities.TryParse(s, ref value);
            value = MathUtil.Clamp(value, minValue, maxValue);
            return value;
        }

        void btnReset_Click(iControl btn, Point mouseLoc)
        {
            // Discards edits and restores the duration the dialog opened with.
            SelectedDuration = _initialDuration;
            BindForm();
            DrawnPanel.Draw("ResetDuration");
        }
        void btnCloseForm_Click(iControl btn, Point mouseLoc)
        {
            // Applied before closing so SelectedDuration matches the boxes' current text.
            ApplyFormData();
            iDialogResult = iDialogResult.OK;
            Close();
        }
        void ApplyFormData()
        {
            // Hours fit the hour box's 3 characters; entries of "1" and "90" give 1 hour 59
            // minutes.
            int h = _GetDateComp(_hourTextbox, 0, 999);
            int m = _GetDateComp(_minuteTextbox, 0, 59);

            SelectedDuration = Time.FromHours(h) + Time.FromMinutes(m);
        }
    }
    //-------------------------------------------------------------------
}
