/*
 * Shows status text on a banner bitmap. All AddMessage overloads end in the four-argument version,
 * which applies a priority gate, stores the message and asks the UI to bring the control to the
 * front. Render draws the background and the text each time it runs until the message's expiry,
 * then fades the overlay out. The background and final bitmaps are static, so every instance draws
 * into the same bitmap.
 */
using System;
using System.Drawing;

using static lorriRo.Platform;
using lorriRo.Forms;

namespace lorriRo.MapControls
{
    public class MessageControl : MapControl
    {
        class Message
        {
            public string Text;
            public iMessageBoxIcon Icon;
            public double Seconds;
            public DateTime ExpireTime;
        }

        /// <summary>
        /// Lower numbers win; see the gate in AddMessage.
        /// </summary>
        public const int DefaultPriority = 2;

        Message _currentMessage;
        int _currentMessagePriority;
        /// <summary>
        /// Application time until which only messages with an equal or lower priority number may
        /// replace the current one. It is always set two seconds ahead, whatever the display time.
        /// </summary>
        Time _currentMessageExpiration;

        iFont _font;
        int _yOffset;

        // background bitmaps used by all instances (so we don't constantly re-allocate/load this
        static string s_ImgBaseName;
        public static AlphaBitmap BaseImage;
        static AlphaBitmap s_FinalImage;

        public void AddMessage(double seconds, string text)
        {
            AddMessage(text, iMessageBoxIcon.None, seconds, DefaultPriority);
        }

        public void AddMessage(double seconds, string text, int priority)
        {
            AddMessage(text, iMessageBoxIcon.None, seconds, priority);
        }

        public void AddMessage(string text, iMessageBoxIcon icon, double seconds)
        {
            AddMessage(text, icon, seconds, DefaultPriority);
        }

        /// <summary>
        /// Null text is ignored. Example: a priority 1 message arrives, and 0.5 s later a
        /// DefaultPriority (2) one arrives. Since 1 &lt; 2 inside the two-second window, the second
        /// is dropped without notice. A priority 1 or 0 message would replace it, as would any
        /// message after the window.
        /// </summary>
        public void AddMessage(string text, iMessageBoxIcon icon, double seconds, int priority)
        {
            if (text == null)
                return;

            if (Time.ApplicationTime < _currentMessageExpiration && _currentMessagePriority < priority)
                return; // slient fail

            var message = new Message();
            message.Text = text;
            message.Icon = icon;
            message.Seconds = seconds;
            // Seconds equal to int.MaxValue marks a message that never expires on its own.
            if (seconds == int.MaxValue)
                message.ExpireTime = DateTime.MaxValue;
            else
                message.ExpireTime = Time.Now.AddSeconds(seconds);

            // Logs only when the text changes, and leaves out Nexrad update notices.
            if (_currentMessage == null || _currentMessage.Text != message.Text)
            {
                if (!message.Text.StartsWith("Updating Nexrad Images") && !message.Text.StartsWith("Updating Nexrad"))
                    Log.Info("StatusMessage[{0}]: '{1}'", seconds, message.Text);
            }

            _currentMessage = message;
            _currentMessagePriority = priority;
            _currentMessageExpiration = Time.ApplicationTime + Time.FromSeconds(2);
            IsDirty = true;

            // Bringing the control to the front is queued through the UI rather than done here.
            UI.InvokeAsyncFromUI("BringMessageControlToFront", BringToFront);
        }

        /// <summary>
        /// Picks the narrow background for compact portrait layouts and the wide one otherwise. It
        /// runs once, before the class's first use, including AirspaceAlertControl's read of
        /// BaseImage.
        /// </summary>
        static MessageControl()
        {
            s_ImgBaseName = Constants.IsCompactLayout && Constants.IsPortraitMode ? "MessageBackground" : "MessageBackground_wide";

            Bitmap bmp = Bitmaps.LoadFromFile(Constants.ImagesDir + s_ImgBaseName + ".png");
            BaseImage = new AlphaBitmap("MessageControlBaseImage", bmp);
            BaseImage.DrawWithTransparency = true;
            BaseImage.UsesNightModeBitmap = true;
        }

        public override void InitializeControl()
        {
            _font = iFonts.Tahoma12Bold;

            AddOverlay("MessageControl:" + this.Name, null, AlphaFactor, Location.X, Location.Y);
            this.ForcedRefreshMills = 1000; // once per second

            // The first instance initialized creates the shared final bitmap, and the others reuse
            // it.
            if (s_FinalImage == null)
            {
                Bitmap bmp = Bitmaps.Create("MessageControl", BaseImage.Width, BaseImage.Height, Bitmaps.PixelFormat, SkiaSharp.SKAlphaType.Unpremul);
                s_FinalImage = new AlphaBitmap("MessageControl", bmp);
            }
            Overlays[0].AlphaBitmap = s_FinalImage;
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
                    // Text offset: 4 px in the normal layout; with an enlarged layout, 2 px if
                    // compact, else 0.
                    _yOffset = iFonts.IsLayoutEnlarged ? (Constants.IsCompactLayout ? 2 : 0) : 4;

                    using (Graphics graphics = Graphics.FromImage(s_FinalImage.Bitmap))
                    {
                        graphics.DrawImage(BaseImage.Bitmap, new Rectangle(0, 0, BaseImage.Width, BaseImage.Height), true);

                        iFont font = iFonts.GetButtonSizedFont(_font);

                        iFont.Drawing.DrawText(_currentMessage.Text, font, s_FinalImage.Bitmap, iColors.Black, 3, _yOffset);

                        s_FinalImage.Bitmap.MarkImageDirty("SetStatusTxt");
                    }

                    Overlays[0].Visible = true;
                    // Night mode shows the banner at 192 of 255 opacity. This alpha is handed to
                    // CancelFade, which also stops any fade left from a previous expiry.
                    int alpha = CurrentState.IsNightMode ? 192 : 255;
                    Overlays[0].CancelFade(alpha);
                }
            }

            return false;
        }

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
