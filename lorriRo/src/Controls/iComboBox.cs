/*
 * A button-style control whose click moves the selection to the next string option and wraps to
 * the first after the last. It shows the selected option as centred text. The SelectedIndex setter
 * updates Text and raises SelectedIndexChanged. SelectedName shows "-" for any index outside the
 * list. Drawing picks a background and gradient from the enabled and pressed state, draws
 * outlines, and re-lays out the text when the selected name has changed.
 */
using System.Collections.Generic;
using System.Drawing;


namespace lorriRo.Controls
{
    internal class iComboBox : iControl
    {
        /// <summary>
        /// These static defaults are shared by every combo box; changing one affects all boxes
        /// created afterwards.
        /// </summary>
        public static iFont ComboFont = iFonts.UI.Button;
        public static  iBrush ComboBackgroundBrush = iBrush.Create(iColors.UI.ButtonBackground);
        public static iBrush ComboMouseDownBackgroundBrush = iBrush.Create(iColors.UI.ButtonDownBackground);


        /// <summary>
        /// The height comes from iButton.StandardHeight, so the control lines up with standard
        /// buttons.
        /// </summary>
        public iComboBox(int x, int y, int width, params string[] options) :
            this(new Rectangle(x, y, width, iButton.StandardHeight), options)
        { }

        public List<string> Options = new List<string>();

        public iPen MouseDownOutline = iPens.Black_Width4;
        public bool HasBorder = true;

        public iBrush MouseDownBackgroundBrush = ComboMouseDownBackgroundBrush;

        public bool UsesGradient = true;
        public iGradientColor GradientColor = iColors.UI.ButtonBackgroundGradient;
        public iGradientColor GradientColorDisabled = iColors.UI.ButtonDisabledGradient;
        public iGradientColor GradientColorDown = iColors.UI.ButtonDownGradient;

        /// <summary>
        /// When false, clicks still reach base.OnClick but leave the selection unchanged.
        /// </summary>
        public bool EnableIncrementOnClick = true;

        public iComboBox(Rectangle rect, params string[] options)
        {
            // Options are filled before Init so that SelectedName already gives the first option
            // as the initial text, or "-" if no options were passed.
            Options.AddRange(options);
            TextIndent = 5;
            Init(SelectedName, ComboFont, rect, ComboBackgroundBrush, iColors.UI.ButtonText);
            IsTextCentered = true;
            IsClickable = true;
        }


        int _selectedIndex;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // The index is not range-checked. An out-of-range value is stored, the text shows
                // "-", and the event still fires.
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    Text = SelectedName;
                    if (SelectedIndexChanged!=null)
                    {
                        SelectedIndexChanged(this);
                    }
                }
            }
        }

        public event System.Action<iComboBox> SelectedIndexChanged;

        public string SelectedName
        {
            get {
                if (SelectedIndex <0 || SelectedIndex >= Options.Count)
                {
                    return "-";
                }
                return Options[SelectedIndex];
            }
        }

        protected override void OnClick(int x, int y)
        {
            if (EnableIncrementOnClick)
            {
                // Wraps at the end; for example, with 3 options, index 2 becomes 0. A negative
                // index also restarts at 0. With an empty list the target is always 0, so the
                // click does nothing when the index is already 0.
                int newIndex = SelectedIndex + 1;
                if (newIndex >= Options.Count || newIndex < 0)
                {
                    newIndex = 0;
                }
                SelectedIndex = newIndex;
            }
            base.OnClick(x, y);
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            LocationOffset = new Point(x, y);

            Rectangle rect = new Rectangle(_frame.X + x, _frame.Y + y, _frame.Width, _frame.Height);

          
            iBrush brushToUse;
            // The pressed brush takes priority even when the control is disabled.
            if (IsMouseDown)
            {
                brushToUse = MouseDownBackgroundBrush;
            }
            else
            {
                // The ?? operator binds tighter than ?:, so a disabled control falls back to
                // BackgroundBrush only when BackgroundBrush_Disabled is null.
                brushToUse = Enabled ? BackgroundBrush : BackgroundBrush_Disabled ?? BackgroundBrush;
            }

            if (brushToUse!=null)
            {
                // The brush colour becomes the gradient base. Disabled takes priority over pressed
                // when choosing the gradient.
                if (UsesGradient)
                {
                    iGradientColor gradient = GradientColor;

                    if (!Enabled)
                    {
                        gradient = GradientColorDisabled;
                    }
                    else if (IsMouseDown)
                    {
                        gradient = GradientColorDown;
                    }

                    ImageUtility.GradientFill(bitmap, rect, brushToUse.CurrentBrush.Color, 0, gradient);

                }
                else
                {
                    g.FillRectangle(brushToUse, rect);
                }
            }


            // This black outline is always drawn, whatever the border and enabled settings.
            g.DrawRectangle(iPens.Black, rect);

            if (HasBorder && Enabled)
            {
                if (!IsMouseDown)
                {
                    g.DrawRectangle(iPens.Black, rect);
                    // Shrinking width and height by one pulls the right and bottom edges in, so
                    // the gray line sits just inside the black one there.
                    rect.Height--;
                    rect.Width--;
                    g.DrawRectangle(iPens.Gray, rect);
                }
                else if (MouseDownOutline != null)
                {
                    g.DrawRectangle(MouseDownOutline, rect);
                }
            }
            

            // Text is brought back in line with the selection on every draw, which undoes any
            // direct Text assignment, and a change forces a fresh text layout.
            bool textChanged = Text != SelectedName;
            Text = SelectedName;

            if (!string.IsNullOrEmpty(Text))
            {
                if (_textRectangle.Height == 0 | textChanged)
                {
                    _FindTextRectangle();
                }

                Rectangle textRect = _textRectangle;
                textRect.X += x;
                textRect.Y += y;

                iColor color = Enabled ? TextColor : ForeColor_Disabled;
                iFont.Drawing.DrawText(Text, Font, bitmap, color, textRect, IsTextCentered, TextLineSpacing);
            }
            

            base.OnDraw(g, bitmap, x, y);
        }

    }
}
