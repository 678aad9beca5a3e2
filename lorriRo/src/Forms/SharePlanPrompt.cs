/*
 * Small movable dialog that asks whether to share the current flight plan with other local
 * devices. The auto-share checkbox starts from a static that is remembered across instances. Share
 * Plan saves the checkbox into that static and into FlightPlan.IsSharingToOtherDevicesNow, then
 * shares CurrentState.FlightPlan. Cancel turns the sharing flag off without touching the
 * remembered choice. Both buttons set iDialogResult before closing.
 */
using System.Drawing;

using lorriRo.Controls;

using lorriRo.Data;

namespace lorriRo.Forms
{
    /// <summary>
    /// SharePlanPrompt.cs
    /// </summary>
    internal class SharePlanPrompt : iForm
    {
        private iCheckBox _cbAutoShare;

        public SharePlanPrompt()
            : base(false)
        {
            this.OnConstruct();
        }

        private void OnConstruct()
        {
            this.ConfigureMoveableDialog(0, 0, 460, 265, "Share Flight Plan?");
            this.CenterDialog();

            int x = 10;
            int y = this._titleBar.Bottom + 5;

            var lblInfo = this.AddControl(new iLabel("Tap 'Share Plan' to share this flight plan with other local devices.", new Rectangle(x, y, this.Width - 20, 60), default, iFonts.Tahoma16, null, null));
            lblInfo.IsTextVerticallyCentered = false;

            y = lblInfo.Bottom + 10;

            this._cbAutoShare = this.AddControl(new iCheckBox("Auto-Share Changes", new Rectangle(x, y, 400, 50)));
            this._cbAutoShare.Checked = s_AutoShareChecked;
            y += 70;

            // Two buttons share the width minus 10 px outer margins and a 10 px gap; at 460 wide
            // each is (460 - 30) / 2 = 215.
            int buttonWidth = (this.Width - 30) / 2;

            this.AddButton("Cancel", x, y, buttonWidth, this.BtnCancel_Click);
            x = x + buttonWidth + 10;
            this.AddButton("Share Plan", x, y, buttonWidth, this.BtnSharePlan_Click).Highlighted = true;

            this._OnConstruct();
        }

        private void BtnSharePlan_Click(iControl ctrl, Point mouseLoc)
        {
            this.iDialogResult = iDialogResult.OK;
            s_AutoShareChecked = this._cbAutoShare.Checked;
            FlightPlan.IsSharingToOtherDevicesNow = this._cbAutoShare.Checked;

            DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, true);

            this.Close();
        }

        private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            this.iDialogResult = iDialogResult.Cancel;
            // Auto-sharing stops, but s_AutoShareChecked keeps its value, so the next prompt shows
            // the last confirmed choice.
            FlightPlan.IsSharingToOtherDevicesNow = false;
            this.Close();
        }

        /// <summary>
        /// Starts true, so the first prompt shows the box checked; being static, it lasts for the
        /// life of the process.
        /// </summary>
        static bool s_AutoShareChecked = true;
    } // class SharePlanPrompt
} // namespace iFly.Forms
