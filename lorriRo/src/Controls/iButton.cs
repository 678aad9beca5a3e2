namespace lorriRo.Controls
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Push button drawn on a form: a background (image, gradient or flat brush by state), an
    /// optional icon, centred text and a border. A button with a DialogResult other than None
    /// closes its form with that result when clicked.
    /// </summary>
    class iButton : iContainerControl
    {
        #region MEMBERS

        /// <summary>Outline drawn round the button while it is enabled, when HasBorder is set.</summary>
        public iPen BorderPen = iPens.Black;
        /// <summary>Outline used while disabled; null uses BorderPen.</summary>
        public iPen BorderPen_Disabled;
        public bool HasBorder = true;

        /// <summary>Result the form closes with when this button is clicked; None leaves the form open.</summary>
        public iDialogResult DialogResult = iDialogResult.None;

        /// <summary>With BGUsesImage set, this image fills the frame instead of the gradient or brush.</summary>
        public Bitmap BackgroundImage;
        public bool BGUsesImage;

        /// <summary>Icon drawn on the button, above the background and below the text.</summary>
        public AlphaBitmap Bitmap;

        /// <summary>False draws no text, for buttons that only show their icon.</summary>
        public bool RenderText = true;

        private Point? _bitmapOffset;

        #endregion

        #region CONSTRUCTORS

        public iButton(string text, Rectangle rect)
        {
            Init(text, iControl.DefaultFont, rect, iContainerControl.ButtonBackgroundBrush, iColors.UI.ButtonText);
            IsClickable = true;
            IsTextCentered = true;
            ApplyBGUsesGradient();
        }

        public iButton(string text, Rectangle rect, Action<iControl, Point> clickHandler)
            : this(text, rect)
        {
            if (clickHandler != null)
                Click += clickHandler;
        }

        /// <summary>
        /// A button of the standard height at (x, y).
        /// </summary>
        public iButton(string text, int x, int y, int width)
            : this(text, new Rectangle(x, y, width, StandardHeight))
        {
        }

        public iButton(string text, int x, int y, int width, Action<iControl, Point> clickHandler)
            : this(text, new Rectangle(x, y, width, StandardHeight), clickHandler)
        {
        }

        #endregion

        /// <summary>
        /// Where the icon is drawn, relative to the button's top left. Until set, the icon is
        /// centred vertically, and horizontally within TextIndent (or the whole button when it has
        /// no text).
        /// </summary>
        public Point BitmapOffset
        {
            get { return _bitmapOffset ?? _DefaultBitmapOffset(); }
            set { _bitmapOffset = value; }
        }

        private Point _DefaultBitmapOffset()
        {
            if (Bitmap == null)
                return Point.Empty;
            int areaWidth = (RenderText && !string.IsNullOrEmpty(Text) && TextIndent >= Bitmap.Width) ? TextIndent : Width;
            return new Point((areaWidth - Bitmap.Width) / 2, (Height - Bitmap.Height) / 2);
        }

        public override string ToString()
        {
            return "iButton[" + Text + "]";
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            LocationOffset = new Point(x, y);
            Rectangle frame = new Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);
            bool isPressed = IsMouseDownAndQualified();

            // Background: the image wins, then the gradient, then the brush. The state order is
            // disabled, pressed, highlighted, normal, as for panels.
            if (BGUsesImage && BackgroundImage != null)
            {
                g.DrawImage(BackgroundImage, frame, true);
            }
            else if (BGUsesGradient && BGGradient != null)
            {
                iGradientColor gradColor = BGGradient;
                if (!Enabled)
                    gradColor = BGDisabledGradient ?? BGGradient;
                else if (isPressed)
                    gradColor = BGPressedGradient ?? BGGradient;
                else if (Highlighted)
                    gradColor = BGHighlightGradient ?? BGGradient;
                ImageUtility.GradientFill(bitmap, frame, gradColor);
            }
            else
            {
                iBrush brush = BackgroundBrush;
                if (!Enabled)
                    brush = BackgroundBrush_Disabled ?? ButtonBackgroundBrush_Disabled;
                else if (isPressed)
                    brush = ButtonMouseDownBackgroundBrush;
                if (brush != null)
                    g.FillRectangle(brush, frame);
            }

            if (Bitmap != null)
            {
                Point offset = BitmapOffset;
                Rectangle iconRect = new Rectangle(frame.X + offset.X, frame.Y + offset.Y, Bitmap.Width, Bitmap.Height);
                if (Bitmap.DrawWithTransparency)
                    g.DrawImage(Bitmap.Bitmap, iconRect, true);
                else
                    ImageUtility.DrawImage(Bitmap, bitmap, g, iconRect);
            }

            if (RenderText && !string.IsNullOrEmpty(Text))
            {
                // A zero height means the text rectangle has not been found yet (or the font
                // changed), so it is computed now.
                if (_textRectangle.Height == 0)
                    _FindTextRectangle();
                Rectangle rect = _textRectangle;
                rect.X += x;
                rect.Y += y;

                iColor textColor = Enabled ? TextColor : ForeColor_Disabled;
                iFont font = ScaledFont ?? Font;
                if (TextOutlineColor != null)
                    iFont.Drawing.DrawTextOutlined(Text, font, bitmap, textColor, TextOutlineColor, rect, UseFullOutline ? 2 : 1, TextLineSpacing, IsTextCentered);
                else
                    iFont.Drawing.DrawText(Text, font, bitmap, textColor, rect, IsTextCentered, TextLineSpacing);
            }

            // Children (a checkbox or button placed on a menu item) draw over the button face.
            _OnDraw_DrawChildControls(g, bitmap, x, y);

            if (HasBorder)
            {
                iPen pen = (!Enabled && BorderPen_Disabled != null) ? BorderPen_Disabled : BorderPen;
                if (pen != null)
                    g.DrawRectangle(pen, frame);
            }
        }
    }
}
