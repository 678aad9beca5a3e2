/*
 * Shows a dialog filled by a clockwise or counter-clockwise rotation instruction image, placed at
 * the left or right edge, with the image serving as two tap targets along one side. ActiveInstance
 * points to the dialog from show until close.
 */
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms {
    class ShowDeviceOrientationInstr: iForm {
        public static ShowDeviceOrientationInstr ActiveInstance { get; private set; }
        iPictureBox PicMain;

        bool _isClockwise=false;
        public ShowDeviceOrientationInstr(IForm owner, bool isClockwise): base(owner, false) {
            _isClockwise = isClockwise;
            OnConstruct();
        }

        private void OnConstruct() {

            int w    = 474;
            int h    = 470;
            int y    = (Constants.Height-h)/2;
            // Clockwise sits at the left edge and counter-clockwise at the right, each one pixel
            // in.
            int x    = _isClockwise ? 1 : (Constants.Width)-w-1;

            ConfigureMoveableDialog(x, y, w, h);

            PicMain  = AddControl(new iPictureBox(new Rectangle(0, 0, w, h), null, null, null));
            PicMain.IsClickable = true;
            PicMain.MouseDown += PicMain_MouseDown;

            string imgDir = Constants.ImagesDir + "RotationMsgs/Msg"+(_isClockwise ? "CW" : "CCW")+".png";
            PicMain.Image = Bitmaps.LoadFromFile(imgDir);

            _OnConstruct();
        }

        /// <summary>
        /// The clockwise image is treated as turned 180 degrees, so the tap point is mirrored into
        /// the counter-clockwise frame before hit testing. Only a strip with x at most 50 responds:
        /// y from 45 to 223 closes the dialog, y from 245 to 423 closes it and restarts the
        /// application, and other taps are ignored.
        /// </summary>
        private void PicMain_MouseDown(iControl picBox, Point pos) {
            int y = pos.Y;
            int x = pos.X;
            if(_isClockwise) {
                y = Height-y;
                x = Width-x;
            }

            if(x > 50) return;
            if(y > 44 && y < 224) {
                Close();
                return;
            }

            if(y > 244 && y < 424) {
                Close();
                Platform.Instance.RestartApplication();
            }
        }

        protected override void _OnShown() {
            ActiveInstance = this;
            base._OnShown();
        }

        protected override void _OnClosing() {
            if(ActiveInstance == this) ActiveInstance = null;
            base._OnClosing();
        }
    }
}
