/*
 * Draws a bar filled in proportion to Progress out of ProgressMax, with the percentage written
 * centred on it. Progress and ProgressPercent share one state: each setter stores its value and
 * recomputes the other. Text is rewritten on every draw from the percentage, so ManualText is the
 * only way to show other text.
 */
namespace lorriRo.Controls
{
    using System;
    using System.Drawing;

    class iProgressBar : iControl
    {
        public iBrush BarBrush;
        public iPen BorderPen = iPens.Black_Width2;

        private int _progress;

        private int _progressPercent;

        public int ProgressMax = 100;

        public iGradientColor GradientColor;

        public string ManualText;

        public iProgressBar(Rectangle rect, iFont font, iBrush backgroundBrush, iColor textColor, iBrush barBrush, int startingPercent)
            : this(rect, font, backgroundBrush, textColor, barBrush, 0.4f)
        {
            ProgressPercent = startingPercent;
        }

        public iProgressBar(Rectangle rect, iFont font, iBrush backgroundBrush, iColor textColor, iBrush barBrush, int startingPercent, float gradient)
            : this (rect, font, backgroundBrush, textColor, barBrush, gradient)
        {
            ProgressPercent = startingPercent;
        }

        public iProgressBar(Rectangle rect, iFont font, iBrush backgroundBrush, iColor textColor, iBrush barBrush, float gradient)
        {
            // The text starts as "0%" and is recomputed in OnDraw anyway.
            Init("0%", font, rect, backgroundBrush, textColor);
            // With no font, Font is forced to null, and the text step in OnDraw is then skipped.
            if (font == null)
                this.Font = null;
            this.TextIndent = 0;
			this.BarBrush = barBrush;
			// The bar gradient is built once from barBrush's current colour, so barBrush must be
			// non-null here; later changes to BarBrush do not change the gradient.
			this.GradientColor = new iGradientColor("ProgressBar", (iColor)BarBrush.CurrentColor, gradient, 0f);
			IsTextCentered = true;
        }

        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if (value == _progress)
                    return;
                _progress = value;
                // Integer division truncates: Progress 37 with ProgressMax 200 gives 18 percent.
                _progressPercent = _progress * 100 / ProgressMax;
            }
        }

        public int ProgressPercent
        {
            get
            {
                return _progressPercent;
            }
            set
            {
                if (value == _progressPercent)
                    return;
                _progressPercent = value;
                // Rounds back to units: percent 33 with ProgressMax 200 gives 66.
                _progress = (int)Math.Round((double)ProgressMax * (double)_progressPercent / 100.0);
            }
        }

    protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
    {
        LocationOffset = new Point(x, y);

        Rectangle frame = new Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);
        var backgroundBrush = BackgroundBrush;
        if (backgroundBrush != null)
            g.FillRectangle(backgroundBrush, frame);

        // Zero or negative progress draws no bar and shows "0%".
        if (BarBrush != null && Progress > 0)
        {
            int totalWidth = Width;
            // E.g. Progress 50 of 100 on a 240-wide frame gives a 120-pixel bar from the left
            // edge.
            int barWidth = Progress * totalWidth / ProgressMax;
            int barHeight = Height;
            Rectangle barRect = new Rectangle(Left + x, Top + y, barWidth, barHeight);

            ImageUtility.GradientFill(bitmap, barRect, GradientColor);
            Text = ProgressPercent.ToString() + "%";
        }
        else
            Text = "0%";

        if (BorderPen != null)
            g.DrawRectangle(BorderPen, frame);

        // ManualText replaces the computed text after it is set above, just before the text is
        // drawn.
        if (!String.IsNullOrEmpty(ManualText))
            Text = ManualText;

        if ((!String.IsNullOrEmpty(this.Text)) && (Font != null))
        {
            // A zero height means the text rectangle has not been computed yet.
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
