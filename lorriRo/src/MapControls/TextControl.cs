/*
 * Draws a text label into an overlay bitmap, with an optional suffix, outline and border, and can
 * blink by toggling overlay opacity. Mouse presses and night-mode changes set up a rebuild that
 * Render performs through GenerateMessageImage, which also shrinks the font until the text fits.
 * InitializeControl must run first, since Text and the blink code use the overlay directly.
 */
using System;
using System.Drawing;


namespace lorriRo.MapControls
{
    public class TextControl : MapControl
    {
        AlphaBitmap _finalImage;

        internal iFont Font { get; set; }

        string _text;

        /// <summary>
        /// Setting text stops blinking, restores full opacity and sends 255 to NextBlink listeners.
        /// It does not rebuild the image, so the new text appears on the next GenerateMessageImage.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                IsBlinking = false;
                Overlays[0].AlphaFactor = 255;

                if (NextBlink != null)
                    NextBlink(this, 255);
            }
        }

        iColor _foreColor;
        iColor _backColor;

        public iColor MouseDownForeColor = iColors.Black;
        public iColor MouseDownBackColor = iColors.White;
        internal iPen BorderPen;
        public iColor TextOutlineColor;
        public bool IsTextCentered = true;

       bool _isMouseDown;

        public iColor ForeColor { get { return _foreColor; } set { _foreColor = value; } }
        public iColor BackColor { get { return _backColor; } set { _backColor = value; } }

        bool _needsRegen;
        bool IsBlinking;

        /// <summary>
        /// Raised with the overlay alpha after each blink step, and with 255 when Text is set.
        /// </summary>
        public event Action<TextControl, int> NextBlink;
        /// <summary>
        /// When set, its result is appended to Text each time the image is built.
        /// </summary>
        public Func<string> GetSuffixMethod;
        private bool _isNightMode;

        /// <summary>
        /// Press and release both flag a rebuild, so the mouse-down colors are applied or removed
        /// on the next Render. Those colors are used only when the control is Clickable.
        /// </summary>
        public override void OnMouseDown(MapControl mapControl, int x, int y)
        {
            base.OnMouseDown(mapControl, x, y);
            _isMouseDown = true;
            _needsRegen = true;
            IsDirty = true;
        }

        public override void OnMouseUp(MapControl mapControl, int x, int y)
        {
            _isMouseDown = false;
            _needsRegen = true;
            IsDirty = true;

            base.OnMouseUp(mapControl, x, y);
        }

        public override void InitializeControl()
        {
            AddOverlay("TextControl:" + this.Name, null, AlphaFactor, Location.X, Location.Y);
        }

        public void EnableBlinking()
        {
            this.IsBlinking = true;
            _DoNextBlink();
        }

        /// <summary>
        /// Toggles opacity between 0 and 255 and schedules itself again 1200 ms later. Once
        /// IsBlinking is false, the next call restores 255 and ends the chain.
        /// </summary>
        private void _DoNextBlink()
        {
            if (!this.IsBlinking)
            {
                Overlays[0].AlphaFactor = 255;
                return;
            }

            if (Overlays[0].AlphaFactor > 0)
                Overlays[0].AlphaFactor = 0;
            else
                Overlays[0].AlphaFactor = 255;

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1200), _DoNextBlink);

            if (NextBlink != null)
                NextBlink(this, Overlays[0].AlphaFactor);
        }

        public void GenerateMessageImage()
        {
            try
            {
                if (Font == null)
                    Font = iFonts.Tahoma12Bold;
                // Cleared before drawing, so Render does not retry a failed build until another
                // press, release or night-mode change.
                _needsRegen = false;

                // The bitmap is recreated, and the old one disposed, only when it is missing or no
                // longer matches Size.
                if (_finalImage == null || (_finalImage.Width != Size.Width || _finalImage.Height != Size.Height))
                {
                    if (_finalImage != null) _finalImage.Dispose();
                    _finalImage = new AlphaBitmap("TextControl", Bitmaps.Create("TextControl", Size.Width, Size.Height, Bitmaps.PixelFormat, Bitmap.SrcAlphaType));
                }

                Overlays[0].AlphaBitmap = _finalImage;

                iColor backColor = (this.Clickable && _isMouseDown) ? MouseDownBackColor : _backColor;
                iColor foreColor = (this.Clickable && _isMouseDown) ? MouseDownForeColor : _foreColor;

                string text = Text;
                if (GetSuffixMethod != null)
                    text += GetSuffixMethod();

                using (Graphics graphics = Graphics.FromImage(_finalImage.Bitmap))
                {
                    graphics.Clear(backColor);

                    // do we need a smaller font?
                    iFont font = iFonts.GetButtonSizedFont(Font);
                    Size metrics = font.MeasureText(text);
                    int pix = (int)font.Size;
                    iFont smallerFont = font;
                    // Shrinks the font one pixel size at a time while the text overflows the width
                    // less 5 or the height less 2, never going below 11. Example: a 14 px font
                    // measuring 110 wide in a 100-wide control tries 13, then 12, and so on until
                    // it fits or reaches 11. Text is remeasured only when GetFont returns a
                    // different font.
                    while (pix > 11 && (metrics.Width > Size.Width - 5 || metrics.Height > Size.Height - 2))
                    {
                        pix--;
                        smallerFont = iFonts.GetFont(pix, font.Style);
                        if (smallerFont != font) // then it's a different font
                        {
                            font = smallerFont;
                            metrics = font.MeasureText(text);
                        }
                    }

                    // Uncentered text starts 7 px from the left; text is always centered
                    // vertically.
                    int left = 7;
                    if (IsTextCentered)
                        left = Size.Width / 2 - metrics.Width / 2;

                    int top = Size.Height / 2 - metrics.Height / 2;

                    if (TextOutlineColor == null)
                        iFont.Drawing.DrawText(text, font, _finalImage.Bitmap, foreColor, left, top);
                    else
                        iFont.Drawing.DrawTextOutlined(text, font, _finalImage.Bitmap, foreColor, TextOutlineColor, left, top, 1);

                    // The border rectangle ends at width - 1 and height - 1, so its right and
                    // bottom edges stay inside the bitmap.
                    if (BorderPen != null)
                        graphics.DrawRectangle(BorderPen, new Rectangle(0, 0, _finalImage.Width - 1, _finalImage.Height - 1));
                }

                _finalImage.Bitmap.MarkImageDirty("BannerMsgUpdated");
            }
            catch (Exception ex)
            {
                // Errors are logged with the text and swallowed, so a drawing failure never
                // reaches Render's caller.
                Log.Error("TextControl.GenerateMessageImage() - failed: {0}, {1}", Text, ex);
            }
        }

        public override bool Render()
        {
            // Rebuilds when flagged, or when the night-mode state differs from the one seen at the
            // last rebuild, and reports dirty.
            if (_needsRegen || _isNightMode != CurrentState.IsNightMode)
            {
                GenerateMessageImage();
                _isNightMode = CurrentState.IsNightMode;
                return true;
            }

            return false;
        }
    }
}
