/*
 * Shows one timed alert banner on the map. AddMessage stores the latest message and marks the
 * control dirty, replacing any earlier one. Each time Render runs, it redraws the message
 * background and the text into a private masked bitmap until the message expires, then fades the
 * overlay out. InitializeControl must run before Render, because Render uses the overlay and both
 * bitmaps that it creates.
 */
using System;
using System.Drawing;

using lorriRo.Forms;

using Newtonsoft.Json;

namespace lorriRo.MapControls
{
    public class AirspaceAlertControl : MapControl
    {
        class Message
        {
            public string Text;
            public iMessageBoxIcon Icon;
            public int Seconds;
            public DateTime ExpireTime;
        }

        Message _currentMessage;
        AlphaBitmap _backImage;
        AlphaBitmap _finalImage;

        public void AddMessage(string text, iMessageBoxIcon icon, int seconds)
        {
            var message = new Message();

            message.Text = text;
            message.Icon = icon;
            message.Seconds = seconds;
            // A value of int.MaxValue seconds is a sentinel: the message stays until another one
            // replaces it.
            if (seconds == int.MaxValue)
                message.ExpireTime = DateTime.MaxValue;
            else
                message.ExpireTime = Time.Now.AddSeconds(seconds);

            _currentMessage = message;
            IsDirty = true;
        }

        public override void InitializeControl()
        {
            AddOverlay("AirspaceAlertControl:" + Name, null, AlphaFactor, Location.X, Location.Y);
            ForcedRefreshMills = 1000;

            // Borrows MessageControl's static background, which that class's static constructor
            // loads on first access. The final bitmap is sized to match and gets its own mask.
            _backImage = MessageControl.BaseImage;
            Bitmap obmp = Bitmaps.Create("AirspaceAlertControl", _backImage.Width, _backImage.Height, Bitmaps.PixelFormat);
            _finalImage = new AlphaBitmap("AirspaceAlertControl", obmp, Constants.ImagesDir + "MessageBackground_mask.png");
            Overlays[0].AlphaBitmap = _finalImage;
        }

        public override bool Render()
        {
            if (_currentMessage != null)
            {
                if (Time.Now > _currentMessage.ExpireTime)
                {
                    _currentMessage = null;
                    Overlays[0].FadeTo(0);
                }
                else
                {
                    // The background is copied over the whole bitmap first, so the previous text
                    // is erased before the current text is drawn at (3, 6).
                    using (Graphics graphics = Graphics.FromImage(_finalImage.Bitmap))
                    {
                        graphics.DrawImage(_backImage.Bitmap, 0, 0, true);
                        iFont.Drawing.DrawText(_currentMessage.Text, iFonts.Tahoma12Bold, _finalImage.Bitmap, iColors.Black, 3, 6);
                    }
                    Overlays[0].Visible = true;
                    Overlays[0].AlphaFactor = 255;
                }
            }
            return false;
        }

        /// <summary>
        /// The getter always reports false, yet the setter still passes the value to the base.
        /// </summary>
        public override bool Clickable
        {
            get { return false; }
            set
            {
                base.Clickable = value;
            }
        }
    }
}
