/*
 * Shows a pale red prompt offering to switch to a named display orientation, with a Yes button and
 * a Close button that counts down. A self-rescheduling 500 ms callback decrements a counter
 * starting at 21, blinks the background and closes the dialog when the counter reaches zero. The
 * static ActiveInstance keeps that chain going, so a closed or replaced dialog stops ticking. Yes
 * closes the dialog and calls the main menu's screen-orientation instructions handler, with
 * IsShowingInstructions set for the duration of that call.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms {
    class ShowDeviceOrientationChanged: iForm {
        public static ShowDeviceOrientationChanged ActiveInstance { get; private set; }
        private iLabel  LblText;
        private iButton BtnYes;
        private iButton BtnClose;

        private DisplayOrientationMode   _mode;
        private string            _modeName;
        public  static bool       IsShowingInstructions;

        /// <summary>
        /// The display name is the enum text cut at the first underscore, so a value named A_B
        /// shows as A; a name with no underscore, or with one only at the start, is left whole.
        /// </summary>
        public ShowDeviceOrientationChanged(IForm owner, DisplayOrientationMode mode): base(owner, false) {
            _mode      = mode;
            _modeName  = _mode.ToString();
            int dashI  = _modeName.IndexOf('_');
            if(dashI > 0) _modeName = _modeName.Substring(0, dashI);
            OnConstruct();
        }

        /// <summary>
        /// Counted in half-second ticks, so 21 gives a first label of Close (10) and about ten and
        /// a half seconds before the dialog closes itself.
        /// </summary>
        private        int          _timeOutCount = 21;

        private void OnConstruct() {
            int w      = 320;
            int h      = iButton.StandardHeight + 25;
            int x      = (Constants.Width-w)/2;
            int y      = (Constants.Height-h)/2;

            ConfigureMoveableDialog(x, y, w, h);
            DrawnPanel.BackColor        = iColors.Red_Pale;

            int xText     = 5;
            int vPad      = 5;

            iFont     font          = Constants.IsCompactLayout ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold;

            LblText = AddControl(new iLabel("Change to "+_modeName, new Rectangle(xText, vPad-4, Width-190, iButton.StandardHeight + 21), 0, font, null, null));
            xText = LblText.Right + 3;

            BtnYes   = AddButton("Yes", xText, vPad, 70, btnYes_Click);
            BtnYes.Height += 13;

            xText = BtnYes.Right + 5;
            BtnClose = AddButton("Close ("+(_timeOutCount/2)+")", xText, vPad, 100, btnClose_Click);
            BtnClose.Height += 13;

            iControl.SetFontDependencies(BtnYes, BtnClose);
            _OnConstruct();
        }

        /// <summary>
        /// Each showing adds one to the orientation change count, while each button press adds two;
        /// the first countdown tick is scheduled here.
        /// </summary>
        protected override void _OnShown() {
            UI.OrientationChangeCount++;
            ActiveInstance = this;
            base._OnShown();
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(500),OnTimedOut);
        }

        protected override void _OnClosing() {
            if(ActiveInstance == this) ActiveInstance = null;
            base._OnClosing();
        }

        /// <summary>
        /// The ActiveInstance check ends the chain once this dialog closes. Even counts use
        /// Red_Pale and odd ones Red_Paler, which makes the background blink. The label shows whole
        /// seconds left, so a count of 7 shows Close (3). An exception is logged as a warning and
        /// also ends the chain.
        /// </summary>
        private void OnTimedOut() {
            try {
                if(ActiveInstance == this) {
                    _timeOutCount--;
                    if(_timeOutCount <= 0) Close();
                    else {
                        DrawnPanel.BackColor = (_timeOutCount % 2) == 0  ? iColors.Red_Pale : iColors.Red_Paler;
                        BtnClose.Text        = "Close ("+(_timeOutCount/2)+")";
                        DrawnPanel.Draw("TimeOutCountdown");
                        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(500), OnTimedOut);
                    }
                }
            }
            catch(Exception ex) {
                Log.Warn("ShowDeviceOrientationChanged.OnTimedOut() - exception: {0}", ex);
            }
        }

        private void btnClose_Click(iControl ctrl, Point mousePos) {
            UI.OrientationChangeCount += 2;
            Close();
        }

        private void btnYes_Click(iControl ctrl, Point mousePos) {
            UI.OrientationChangeCount += 2;
            // The dialog closes before the instructions are requested; the flag is reset in
            // finally, so it is cleared even if that call throws.
            Close();

            try {
                IsShowingInstructions = true;
                lorriRo.Application.MainMenuController.SettingsMenu_ScreenOrientationInstructions();
            }
            finally {
                IsShowingInstructions = false;
            }
        }
    }
}
