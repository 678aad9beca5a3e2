/*
 * Shows the artificial horizon as a movable dialog with a settings button, used for the emergency
 * horizon display. The form draws from one 276 by 275 bitmap, FinalImage, which it creates at
 * construction and puts into the picture box each time it is shown. Showing the form turns off the
 * gyro controller's mute-until-new-alert flag, and closing it turns that flag back on.
 * InvalidatePicture redraws the panel once new content is ready.
 */
using SkiaSharp;

using SkiaSharp.Views.Android;

using System.Drawing.Imaging;

using lorriRo.Controls;

using lorriRo.Application;

using lorriRo.SerialDevices;

namespace lorriRo.Forms
{
    class ArtificialHorizonEmergencyForm : iForm, IEmergencyArtificialHorizonForm
    {
        protected iPictureBox picMain;
        protected iButton btnMute;

        public Bitmap FinalImage { get; private set; } = null;

        public ArtificialHorizonEmergencyForm() : base(false)
        {
            OnConstruct();
        }

        private void OnConstruct()
        {
            int leftSideWidth = 281;
            // The dialog is 282 wide and 280 plus the title bar high, placed 286 pixels from the
            // screen's right edge and centred vertically.
            var frame = new System.Drawing.Rectangle(Constants.Width - leftSideWidth - 5, (Constants.Height - (280 + TitlebarHeight)) / 2, leftSideWidth + 1, (280 + TitlebarHeight));
            ConfigureMoveableDialog(frame.Left, frame.Top, frame.Width, frame.Height, "Artificial Horizon", true);

            picMain = AddControl(new iPictureBox(new System.Drawing.Rectangle(2, _titleBar.Bottom, 276, 275)));
            picMain.Name = "ArtificialHorizon";
            picMain.BorderPen = iPens.Gray;

            // A 50-pixel button placed 2 pixels inside the picture's bottom-right corner.
            iButton btnSettings = AddButton("", picMain.Right - 52, picMain.Bottom - 52, 50);
            btnSettings.BackgroundImage = new Bitmap(ImPath.UI("Settings.png"));
            btnSettings.BGUsesImage = true;
            btnSettings.BorderPen = null;
            btnSettings.HasBorder = false;
            btnSettings.Click += BtnSettings_Click;

            DrawnPanel.BorderPen = iPens.Gray;

            if (FinalImage == null)
                FinalImage = new Bitmap(276, 275, Bitmaps.PixelFormat);

            _OnConstruct();
        } // void OnConstruct()

        private void BtnSettings_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            MainMenuController.SettingsMenu_AHRSAlerts(Platform.Instance.MousePosition);
        }

        protected override bool _OnShowing()
        {
            // While the dialog is visible, alerts are not held muted.
            GyroController.Instance.IsMutedUntilNewAlert = false;

            // The picture box is resized to the bitmap so the image is shown at full size.
            picMain.Image = FinalImage;
            picMain.Height = FinalImage.Height;
            picMain.Width = FinalImage.Width;

            return base._OnShowing();
        } // bool _OnShowing()

        protected override void _OnClosing()
        {
            // Closing the dialog mutes alerts until a new one arrives.
            GyroController.Instance.IsMutedUntilNewAlert = true;

            base._OnClosing();
        } // void _OnClosing()

        public void InvalidatePicture()
        {
            DrawnPanel.Draw();
        } // void InvalidatePicture()
    } // class ArtificialHorizonEmergencyForm
} // namespace iFly.Forms
