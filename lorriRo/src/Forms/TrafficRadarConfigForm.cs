/*
 * Runs a movable dialog for the traffic radar instrument: a row of distance-range buttons in
 * nautical miles and two buttons that open menus for the clearance threshold and the instrument
 * size. The construction code lays out the buttons and then places the form next to the radar
 * instrument, keeping it on screen. _OnShown records the form in Instance and closes any earlier
 * one. RefreshFormInstance lets other code update the button labels while the form is visible.
 * Clicking the already selected range again within 350 ms closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Application;
using lorriRo.Adsb.Messages;
using lorriRo.Controls;
using lorriRo.MapControls;

namespace lorriRo.Forms
{
    class TrafficRadarConfigForm : iForm
    {
        iButton             _btnAltRange;
        iButton             _btnScreenSize;
        /// <summary>
        /// The list that _AddHorizButton appends to; it is set to _rangeBtns before the range row
        /// is built.
        /// </summary>
        List<iButton>       _currentBtns;
        int                 _btnHeight;
        int                 _btnXSpc;
        
        public static TrafficRadarConfigForm    ShowForm()
        {
            var form = new TrafficRadarConfigForm();
            form.Show();
            return form;
        }

        public static TrafficRadarConfigForm    Instance { get; private set; }

        private static TrafficRadar             RadarInstr              => TrafficRadar.Instance;

        private List<iButton>                   _rangeBtns = new List<iButton>();
        private List<iButton>                   _altBtns = new List<iButton>();
        private List<iButton>                   _sizeBtns = new List<iButton>();
        /// <summary>
        /// Time before which a second click on the same range counts as a double click and closes
        /// the form.
        /// </summary>
        private Time                            _rangeBtnDoubleClickExpiration = Time.Zero;

        private TrafficRadarConfigForm()
            : base(false)
        {
            OnConstruct();
        }

        private void OnConstruct()
        {
            const int cDefaultFormWidth = 480;
            const int cDefaultFormHeight = 320;

            const int c0 = 5;

            TitlebarHeight -= 12;

            ConfigureMoveableDialog(0, 0, cDefaultFormWidth, cDefaultFormHeight, "Traffic Radar - Distance Range (nm)");

            int         x = c0;
            int         y = 2;
            const int   cYSpc = 4;

            _btnXSpc = 5;

            _btnHeight = iButton.StandardHeight;
            
            var basePanel = new iPanel(new Rectangle(0, 0, cDefaultFormWidth, cDefaultFormHeight), null);
            
            basePanel.IsClickable = true;
            MakeControlAbleToDragForm(basePanel);

            y = _titleBar.Bottom + 2;
            x = c0;

            const int cNumPerRow = 7;
            // With a 480-pixel form the width is (480 - 10 - 30) / 7 = 62, giving x positions 5,
            // 72 … 407.
            int btnWidth = (cDefaultFormWidth - 2 * c0 - (cNumPerRow-1)*_btnXSpc) / cNumPerRow;
            
            int currValue = RadarInstr.DisplayRangeNM;

            _currentBtns = _rangeBtns;

            _AddHorizButton("1", btnWidth, y, ref x, 1, currValue, _OnRangeBtnClick);

            _AddHorizButton("2", btnWidth, y, ref x, 2, currValue, _OnRangeBtnClick);
            _AddHorizButton("3", btnWidth, y, ref x, 3, currValue, _OnRangeBtnClick);
            _AddHorizButton("5", btnWidth, y, ref x, 5, currValue, _OnRangeBtnClick);
            _AddHorizButton("7", btnWidth, y, ref x, 7, currValue, _OnRangeBtnClick);
            _AddHorizButton("10", btnWidth, y, ref x, 10, currValue, _OnRangeBtnClick);
            // Only the last range button's result is used, to move y below the row.
            y = _AddHorizButton("20", btnWidth, y, ref x, 20, currValue, _OnRangeBtnClick).Bottom + cYSpc;

            x = c0;
            // (480 - 15) / 2 = 232, so the clearance button is 242 wide at x 5 and the size button
            // is 222 wide at x 252.
            int innerWidth = (Width - 3 * c0)/2;
            int btnHeight = _btnHeight;

            _btnAltRange = AddControl(new iButton("(Clearance)", new Rectangle(x, y, innerWidth+10, btnHeight)));
            _btnAltRange.Click += _btnAltRange_Click;
            x = _btnAltRange.Right + c0;

            _btnScreenSize = AddControl(new iButton("(Size)", new Rectangle(x, y, innerWidth-10, btnHeight)));
            _btnScreenSize.Click += _btnScreenSize_Click;

            _SetButtonText();

            SetFontDependencies(_btnAltRange, _btnScreenSize);

            // The form shrinks to end 4 pixels below the second row.
            Height = _btnAltRange.Bottom + 4;
            int newHeight = Height;

            // Display below/above the RadarInstr if in Portrait mode or the screen is tall enough
            // Otherwise to the left of the instrument
            if (Constants.IsPortraitMode || (Constants.Height > 760))
            {
                // Places the form below the instrument, or above it if it would run off the
                // bottom, or at the bottom of the screen if above is off the top. It is aligned
                // with the instrument's left edge, shifted left if needed.
                y = RadarInstr.Location.Y + RadarInstr.Size.Height;
                if (y + newHeight > Constants.Height)
                {
                    y = RadarInstr.Location.Y - newHeight;
                    if (y < 0)
                        y = Constants.Height - newHeight;
                }
                x = RadarInstr.Location.X;
                if (x + cDefaultFormWidth > Constants.Width)
                    x = Constants.Width - cDefaultFormWidth;
            }
            else
            {
                // Places the form to the left of the instrument. If that is off screen, it goes to
                // the right. If both fail, it sits at the right screen edge below the instrument.
                // It is finally clamped to the bottom of the screen.
                x = RadarInstr.Location.X - cDefaultFormWidth;
                y = RadarInstr.Location.Y;
                if (x < 0)
                {
                    x = RadarInstr.Location.X + RadarInstr.Size.Width;
                    if (x + cDefaultFormWidth > Constants.Width)
                    {
                        x = Constants.Width - cDefaultFormWidth;
                        y = RadarInstr.Location.Y + RadarInstr.Size.Height;
                        if (y + newHeight > Constants.Height)
                            y = Constants.Height - newHeight;
                    }
                }
                if (y + newHeight > Constants.Height)
                    y = Constants.Height - newHeight;
            }

            SetFrame(x, y, Width, newHeight);

            _OnConstruct();
        }

        private void _btnScreenSize_Click(iControl btn, Point mouseLoc)
        {
            // Adds the form's position to the click point before handing it to the popup menu.
            mouseLoc.X += Left;
            mouseLoc.Y += Top;

            PopupMenu   m = new PopupMenu("Set Radar Instrument Size", Coordinate.Null, mouseLoc, this);
            // When the instrument is not always visible its sizes start at 2, so menu entry i
            // stands for size i + 2, for example "Small" for 2. Otherwise "Small" stands for 0.
            int         sizeOffset = RadarInstr.IsAlwaysVisible ? 0 : 2;
            int         size = RadarInstr.Info.Size;

            for (int i=0; i< _sizeNames.Length; i++)
            {
                int     entrySize = i + sizeOffset;
                bool    isSelected = size == entrySize;

                // entrySize is stored with the item and passed to _SetInstrSize when it is chosen.
                m.AddItem(_sizeNames[i], m.RadioImage(isSelected), entrySize, _SetInstrSize);

                if (isSelected)
                    m.HighlightLastItem();
            }
            m.Show();
        }

        private void _SetInstrSize(Coordinate coord, Point mouseLoc, int size)
        {
            RadarInstr.AdjustSize(size);
        }

        private void _btnAltRange_Click(iControl btn, Point mouseLoc)
        {
            mouseLoc.X += Left;
            mouseLoc.Y += Top;
            MainMenuController._SetTrafficClearanceThreshold(Coordinate.Null, mouseLoc, true);
        }

        private void _SetButtonText()
        {
            string[]    arr = TrafficReport.AltRangesDisplay;

            // The altitude range enum value indexes the display strings.
            _btnAltRange.Text = arr[(int)RadarInstr.AltitudeRange] + " (Clearance)";

           int sizeOffset = RadarInstr.IsAlwaysVisible ? 0 : 2;
            // Reverses the menu mapping: size 3 with offset 2 gives index 1, "Medium".
            string size = _sizeNames[RadarInstr.Info.Size - sizeOffset];
            _btnScreenSize.Text = size + " (Size)";
        }

        public void RefreshForm()
        {
            _SetButtonText();
            DrawnPanel.Draw("RefreshForm");
        }

        public static bool RefreshFormInstance()
        {
            // Returns false when there is no visible form, so callers can tell nothing was
            // refreshed.
            if (Instance == null || Instance.Visible == false)
                return false;

            if (RadarInstr != null)
                RadarInstr.WasShownForTrafficAlert = false;
            Instance.RefreshForm();
            return true;
        }

        protected override void DragControl_MouseMove(iControl control, Point mouseLoc)
        {
            // Set on any drag movement and not cleared anywhere in this class.
            WasDragged = true;
            base.DragControl_MouseMove(control, mouseLoc);
        }

        public bool WasDragged { get; private set; }

        /// <summary>
        /// Clears every button in the list and then highlights the clicked one, so only one range
        /// shows as selected.
        /// </summary>
        void _SetHighlightedButton(iControl btn, List<iButton> btnList)
        {
            foreach (var b in btnList)
            {
                b.Highlighted = false;
            }
            
            ((iButton)btn).Highlighted = true;
            DrawnPanel.Draw("ChangeBtnHighlight");
        }

        void _OnRangeBtnClick(iControl btn, Point mouseLoc)
        {
            // Tag holds the nautical-mile value stored by _AddHorizButton.
            int     newVal = (int)btn.Tag;

            // Closing is deferred to the next tick rather than done inside the click handler.
            if (RadarInstr.DisplayRangeNM == newVal && Time.ApplicationTime < _rangeBtnDoubleClickExpiration)
            {
                Platform.Instance.ExecuteOnNextTick(Close);
                return;
            }

            // For example, a click at time t sets the expiration to t + 350 ms; clicking the same
            // range again at t + 200 ms closes the form.
            _rangeBtnDoubleClickExpiration = Time.ApplicationTime + Time.FromMilliseconds(350);

            RadarInstr.SetRange("UserSetRange", newVal);
            RadarInstr.WasShownForTrafficAlert = false;

            _SetHighlightedButton(btn, _rangeBtns);
        }

        iButton _AddHorizButton(string txt, int width, int y, ref int x, int val, int currentVal, Action<iControl, Point> clickHandler)
        {
            var btn = AddControl(new iButton(txt, new Rectangle(x, y, width, _btnHeight), clickHandler));
            btn.Tag = val;

            if (val == currentVal)
                btn.Highlighted = true;

            // Stretches a button that ends within 20 pixels of the right edge to a 5-pixel margin:
            // the last range button at 407 becomes 480 - 407 - 5 = 68 wide.
            if (btn.Right > Width - 20)
                btn.Width = Width - btn.Left - 5;

            _currentBtns.Add(btn);

            // Advances the caller's x past this button and the gap, ready for the next button.
            x = x + width + _btnXSpc;

            return btn;
        }

        protected override void _OnShown()
        {
            // Keeps a single form: an earlier form still recorded in Instance is closed when a new
            // one is shown.
            if (Instance != null && Instance != this)
                Instance.Close();
            Instance = this;
            base._OnShown();
        }

        static string[]     _sizeNames = new string[]
        {
                "Small",
                "Medium",
                "Large",
                "X-Large"
        };
    }
}
