/*
 * A slider for values from MinValue to MaxValue, dragged in steps of 5 units per tick over a
 * 20-tick track. RawValue holds the exact value; its setter pushes each change into RoundedValue,
 * which snaps to a multiple of 5, and each raises its own event only when it changes. Dragging
 * works relative to where the press began, and drawing places the thumb in proportion to RawValue
 * and prints RoundedValue with Suffix. The thumb image is loaded lazily and shared by all sliders.
 */
namespace lorriRo.Controls
{
    using System;
    using System.Drawing;

    class iSliderBar : iControl
    {
        private static iBrush BackgroundBrushDown = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Blue_DarkPale));
        public iBrush BarBrush;
        public iPen BorderPen = iPens.Black_Width2;

        public int MinValue { get; private set; }
        public int MaxValue { get; private set; }

        private static iGradientColor BlueGradient = new iGradientColor("BlueGradient", new iColor(iColors.Blue, iColors.Blue_Dark), 0.7f, 0f);

        public string Suffix = "";

        private int _tickXStep;

        public static AlphaBitmap ThumbImg
        {
            get
            {
                if (s_ThumbImg == null)
                {
                    s_ThumbImg = new AlphaBitmap(Constants.ImagesDir + "SliderButton2.png", Constants.ImagesDir + "SliderButton2_mask.png", false);
                    s_ThumbImg.UsesNightModeBitmap = true;
                    // The half width is cached with the image because the constructor needs it
                    // before any drawing.
                    s_HalfThumbWidth = s_ThumbImg.Width / 2;
                }
                return s_ThumbImg;
            }
        }
        private static AlphaBitmap s_ThumbImg;
        private static int s_HalfThumbWidth;

        public iSliderBar(Rectangle rect, iBrush backgroundBrush, iBrush barBrush, int minValue, int maxValue, int startingValue)
        {
            this.MinValue = minValue;
            this.MaxValue = maxValue;
            // Set before Init; a startingValue of 0 equals the default field, so no setter work or
            // events occur.
            this.RawValue = startingValue;
            // Reading ThumbImg loads the image and sets s_HalfThumbWidth, which the next line
            // needs.
            if (s_ThumbImg == null)
                s_ThumbImg = ThumbImg;
            // E.g. a 244-wide frame and 24-wide thumb give (244 - 4 - 24) / 20 = 10 pixels per
            // tick after truncation.
            this._tickXStep = (rect.Width - 4 - 2 * s_HalfThumbWidth) / 20;

            Init("", null, rect, backgroundBrush, null);
            BarBrush = barBrush;
            this.IsClickable = true;
        }

        private int _value;
        public int RoundedValue
        {
            get
            {
                return _value;
            }
            set
            {
                // Snaps by adding 3 before integer division: 7 becomes 10 and 6 becomes 5.
                value = ((value + 3) / 5) * 5;      // round to nearest 5
                if (value == _value)
                    return;
                _value = value;
                if (RoundedValueChanged != null)
                    RoundedValueChanged(value);
            }
        }

        private int _rawValue;
        public int RawValue
        {
            get
            {
                return _rawValue;
            }
            set
            {
                if (value == _rawValue)
                    return;
                _rawValue = value;
                // RoundedValue is updated before RawValueChanged fires, so raw-value handlers
                // already see the new rounded value.
                RoundedValue = _rawValue;
                if (RawValueChanged != null)
                    RawValueChanged(value);
            }
        }

        public event Action<int> RoundedValueChanged;
        public event Action<int> RawValueChanged;

        int _mouseDownX;
        int _mouseDownRawValue;
        protected override void OnMouseDown(int x, int y)
        {
            // The drag is measured from this press point and starting value, not from the thumb
            // position.
            _mouseDownX = x;
            _mouseDownRawValue = RawValue;
            base.OnMouseDown(x, y);
        }

        protected override void OnMouseMove(int x, int y)
        {
            base.OnMouseMove(x, y);

            // Pointer near or past the left edge snaps to MinValue, past the right edge to
            // MaxValue.
            if (x < (Location.X + 5))
            {
                RawValue = MinValue;
                return;
            }

            if (x > (Width + Location.X))
            {
                RawValue = MaxValue;
                return;
            }

            var xDiff = x - _mouseDownX;
            var tickMoveCount = (double)xDiff / (double)_tickXStep;
            // Each tick is 5 units: xDiff 25 with a 10-pixel step is 2.5 ticks, and
            // Math.Round(12.5) gives 12.
            var newRawValue = _mouseDownRawValue + (int)Math.Round(tickMoveCount * 5);
            // Keeps dragged values inside the slider's range.
            newRawValue = MathUtil.Clamp(newRawValue, this.MinValue, this.MaxValue);
            RawValue = newRawValue;
           }

        int _markerX;
        int _tickXStart;

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            LocationOffset = new Point(x, y);

            Rectangle frame = new Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);

            // A held slider uses the pressed background.
            var backgroundBrush = (IsMouseDown)
                          ? BackgroundBrushDown
                          : BackgroundBrush;
            if (backgroundBrush != null)
                g.FillRectangle(backgroundBrush, frame);

            // Clearing BorderPen here means the border step below never draws, whatever callers
            // set.
            BorderPen = null;

            // A negative RawValue skips the track, fill and thumb.
            if (BarBrush != null && RawValue >= 0)
            {
                int barY = Top + y + 2;
                int barXMinus10 = Left + x + 4;
                // E.g. a 10-pixel tick step with RawValue 50 gives a 100-pixel fill.
                int barWidth = (int)(_tickXStep * (RawValue * 0.2));
                int height = 20;
                int topTrim = 12;
                // The track spans all 20 ticks plus the thumb width, less one pixel.
                int trackWidth = _tickXStep * 20 + s_ThumbImg.Width - 1;

                // draw the black background bar
                _tickXStart = barXMinus10;
                g.FillRectangle(iBrushes.Black, new Rectangle(barXMinus10 - 1, barY + topTrim, trackWidth, height));
                var barRect = new Rectangle(barXMinus10 - 1, barY + topTrim + 1, barWidth + 1, height - 2);
                ImageUtility.GradientFill(bitmap, barRect, BarBrush.CurrentBrush.Color, 0f, BlueGradient);

                // Draw the left tick mark
                g.DrawLine(iPens.Black_Width3, barXMinus10 - 2, barY, barXMinus10 - 2, barY + 42);
                
                // Draw the right tick mark
                g.DrawLine(iPens.Black_Width3, barXMinus10 + trackWidth, barY, barXMinus10 + trackWidth, barY + 42);

                // The thumb's left edge follows the end of the fill.
                _markerX = Left + x + barWidth + 2;

                ImageUtility.DrawImage(s_ThumbImg, bitmap, g, new Rectangle(_markerX, barY - 1, s_ThumbImg.Width, s_ThumbImg.Height));
                var text = RoundedValue.ToString() + Suffix;

                var half = iFonts.Tahoma14Bold.MeasureText(text).Width;
                // Centres the text in a 76-pixel span that starts 8 pixels right of the thumb's
                // left edge.
                var centerIt = (76 - half) / 2;
                iFont.Drawing.DrawText(text, iFonts.Tahoma14Bold, bitmap, iColors.Black, _markerX + 8 + centerIt, barY + 9, 1.0f);

            }

            if (BorderPen != null)
                g.DrawRectangle(BorderPen, frame);

            if ((!String.IsNullOrEmpty(this.Text)) && (Font != null))
            {
                if (_textRectangle.Height == 0)
                    _FindTextRectangle();
                Rectangle textRect = _textRectangle;
                textRect.X += x;
                textRect.Y += y;
                iFont.Drawing.DrawText(Text, Font, bitmap, TextColor, textRect, IsTextCentered, TextLineSpacing);
            }
            base.OnDraw(g, bitmap, x, y);
        }
    }
}
