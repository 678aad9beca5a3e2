namespace lorriRo.Controls
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Label that paints its own background, border and text, can right-align its text, and can act
    /// as a link whose click area spans the measured text width.
    /// </summary>
    class iLabel : iContainerControl
    {
        public iPen BorderPen;
        /// <summary>
        /// The pressed-look defaults are static and shared, so every label starts with the same
        /// brush and color instance unless a field is reassigned.
        /// </summary>
        private static iBrush s_DefaultBackgroundBrush_MouseDown = iBrush.Create(new iColor(iColors.Blue_Darker, iColors.Blue_Darker));
        private static Color s_DefaultTextColor_MouseDown = new iColor(iColors.White, iColors.Gray_Light);
        public iBrush BackgroundBrush_MouseDown = s_DefaultBackgroundBrush_MouseDown;
        public Color TextColor_MouseDown = s_DefaultTextColor_MouseDown;
        public float GradientFactor;
        public iGradientColor GradientColor;
        public int RightPad = 7;
        private int _rightAlignedLeftIndent;
        public bool IsLink;   // see _CalculateClickArea to understand why the "link" is totally as wide as the text

        void Init(string text, Rectangle rect, int textOffset, iFont font, iBrush backgroundBrush, iColor textColor)
        {
            Init(text, font, rect, backgroundBrush, textColor);
            TextIndent = textOffset;
        }

        public iLabel(string text, Rectangle rect, int align, iFont font = null, iBrush backgroundBrush = null, iColor textColor = null)
        {
            Init(text, font, rect, backgroundBrush, textColor);
            this.TextIndent = align;
        }

        /// <summary>A label with the default font and colours and no text offset.</summary>
        public iLabel(string text, Rectangle rect)
            : this(text, rect, 0, (iFont)null)
        {
        }

        /// <summary>A label drawn in the given font, optionally in its own text colour.</summary>
        public iLabel(string text, Rectangle rect, iFont font, iColor fgColor = null, int horzAlignment = 0)
            : this(text, rect, horzAlignment, font, null, fgColor)
        {
        }

        /// <summary>A label placed by position and size; an empty one with a border pen serves as a line.</summary>
        public iLabel(string text, int x, int y, int width, int height, int textOffset = 0, iFont fonts = null, iBrush fillColor = null, iColor textColor = null)
            : this(text, new Rectangle(x, y, width, height), textOffset, fonts, fillColor, textColor)
        {
        }

        // convenience for accessing color and font from a UIStyle
        public iLabel(string text, Rectangle rect, int textOffset, UIStyle style)
            :
            this(text, rect, textOffset, style.Font, style.BackgroundBrush, style.TextColor)
        {
        }

        public iLabel(string text, Rectangle rect, UIStyle style)
            : this(text, rect, 0, style)
        {
        }

        /// <summary>
        /// Values forms pass as the text offset of a label that sizes its text to the frame. Text
        /// that does not fit is drawn in a smaller font anyway, so both are the offset 0.
        /// </summary>
        public static class AutoSizeOption
        {
            public const int None = 0;
            public const int ShrinkFontToFit = 0;
        }

        /// <summary>Alignment passed as the text offset: left-aligned text starts at the left edge.</summary>
        public static class DisplayAlignmentFlags
        {
            public const int Left = 0;
        }

        /// <summary>Sets the text colour and returns the label, so it can be set where the label is added.</summary>
        public iLabel SetForeColor(iColor color)
        {
            TextColor = color;
            return this;
        }

        /// <summary>
        /// Only fonts[0] is used; useBestFitFont is not read here. The frame grows taller when the
        /// measured text needs more room than rect gives, and never shrinks.
        /// </summary>
        public iLabel(string text, Rectangle rect, int textOffset, iBrush backgroundBrush, iColor textColor, bool useBestFitFont, iFont[] fonts)
        {
            var font = fonts[0];
            rect.Height = Math.Max(font.MeasureText(text, rect.Width, TextLineSpacing).Height, rect.Height);
            Init(text, rect, textOffset, font, backgroundBrush, textColor);
        }

        /// <summary>
        /// Repaint on release only when a pressed brush exists, because only then does the look
        /// differ between pressed and released.
        /// </summary>
        protected override void OnMouseUp(int x, int y)
        {
            base.OnMouseUp(x, y);
            if ((this.BackgroundBrush_MouseDown != null) && (this.Context != null))
            {
                this.Context.RefreshPresentation();
            }
        }

        public bool IsTextRightAligned
        {
            get;
            set;
        }

        /// <summary>
        /// After the base computes the text rectangle, the right-aligned indent is worked out once
        /// here and reused on every draw. For example, a 200 wide rectangle, 120 wide text and
        /// RightPad 7 give an indent of 73; wider text clamps the indent to 0.
        /// </summary>
        internal override void _FindTextRectangle()
        {
            base._FindTextRectangle();
            if (this.IsTextRightAligned)
            {
                int textWidth = ScaledFont.MeasureText(_DisplayText).Width;
                _rightAlignedLeftIndent = Math.Max(0, _textRectangle.Width - textWidth - RightPad);
            }
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            // The click area is computed lazily on first draw because measuring needs a drawing
            // pass; it is not recomputed if Text changes later.
            if (this.IsLink && (_clickArea == null))
            {
                _CalculateClickArea(g);
            }
            LocationOffset = new Point(x, y);
            Rectangle frame = new Rectangle(this.Frame.X + x, this.Frame.Y + y, this.Frame.Width, this.Frame.Height);
            iBrush backgroundBrush = BackgroundBrush;
            Color textColor = this.TextColor;
            if (IsMouseDown && (BackgroundBrush_MouseDown != null))
            {
                backgroundBrush = BackgroundBrush_MouseDown;
                textColor = this.TextColor_MouseDown;
            }
            if (backgroundBrush != null)
            {
                // The gradient is skipped while pressed so the pressed brush shows as a flat fill.
                if ((this.GradientFactor != 0f) || (GradientColor != null))
                {
                    if (!IsMouseDown)
                    {
                      // Night mode draws a softer gradient, at 60% of GradientFactor.
                      if (CurrentState.IsNightMode)
                      {
                          ImageUtility.GradientFill(bitmap, frame, (iColor)backgroundBrush.CurrentColor, this.GradientFactor * 0.6f, GradientColor);
                      }
                      else
                      {
                          ImageUtility.GradientFill(bitmap, frame, (iColor)backgroundBrush.CurrentColor, this.GradientFactor, GradientColor);
                      }
                    }
                    else
                        g.FillRectangle(backgroundBrush, frame);
                }
                else
                    g.FillRectangle(backgroundBrush, frame);
            }
            if (BorderPen != null)
                g.DrawRectangle(BorderPen, frame);
            if (!String.IsNullOrEmpty(this.Text))
            {
                // A zero height means the text rectangle has not been found yet, so it is computed
                // on first draw.
                if (_textRectangle.Height == 0)
                    _FindTextRectangle();
                Rectangle rect = _textRectangle;
                rect.X += x;
                rect.Y += y;

                // The right-aligned indent moves the left edge and shrinks the width by the same
                // amount, so the right edge stays put.
                if (this.IsTextRightAligned)
                {
                    rect.X += this._rightAlignedLeftIndent;
                    rect.Width -= this._rightAlignedLeftIndent;
                }

                int borderThickness = this.UseFullOutline ? 2 : 1;
                if (this.TextOutlineColor != null)
                {
                    iFont.Drawing.DrawTextOutlined(this.Text, this.Font, bitmap, textColor, TextOutlineColor, rect, borderThickness, TextLineSpacing, false);
                }
                else
                {
                    iFont.Drawing.DrawText(this.Text, this.Font, bitmap, textColor, rect, IsTextCentered, TextLineSpacing);
                }
            }
            base.OnDraw(g, bitmap, x, y);
        }

        /// <summary>
        /// Click area equals the frame, narrowed to the measured text width when the text is
        /// narrower; the height stays the full frame height.
        /// </summary>
        void _CalculateClickArea(Graphics g)
        {
            // since Mono will only return the text.Height, and since it's not practical to measure every single character in order to arrive at a "nicely tight link rectangle", we will just use the full width of the text, instead of a tight rectangle around each link character. That is, if the text reads:  Link #1<===>Link #2  <== each of these lines (the entire words "Link #1" and the entire words "Link #2") would be considered a separate link
            Size size = this.Font.MeasureText(Text, Frame.Width, TextLineSpacing);
            Rectangle area = Frame;
            if (size.Width < area.Width)
                area.Width = size.Width;
            this.ClickArea = area;
        }

        // because users interact differently with buttons versus links (links remain flat, always look clickable, etc.)
        public override bool IsClickable
        {
            get
            {
                // A link counts as clickable even when the base flag is false, so setting
                // IsClickable to false cannot disable a link.
                return (base.IsClickable || IsLink);
            }
            set
            {
                base.IsClickable = value;
            }
        }
    }
}
