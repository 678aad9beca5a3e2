/*
 * Shows a modal dialog that links this device to a solmeDexPlanner account and pulls flight plans
 * from it. ShowForm refreshes the stored-token sign-in before building the form. The constructor
 * lays out a status label, an Auto-Sync checkbox and four buttons, and _UpdateControls then sets
 * their text and enabled state from IsLoggedIn. The shared state is
 * CurrentState.Settings.iFP_Data: a '+' or '-' auto-sync flag, then the auth token, a device-ID
 * suffix, '|' and the username. Login writes that whole string, while the checkbox rewrites only
 * its first character.
 */
using System;
using System.Drawing;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;

using SkiaSharp;

using Android.Webkit;   // WebView

using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Forms;





namespace lorriRo.Forms
{
    /// <summary>
    /// solmeDexPlannerSyncForm.cs
    /// </summary>
    internal class solmeDexPlannerSyncForm : iForm
    {
        /// <summary>
        /// Holds two lines of text: the account name on its own line when logged in, otherwise a
        /// prompt to log in.
        /// </summary>
        private iLabel LblStatus;
        private iCheckBox ChkAutoSync;
        private iButton BtnSyncNow;
        private iButton BtnLogin;
        private iButton BtnHelp;
        private iButton BtnClose;

        /// <summary>
        /// Mirrors the checkbox. The initial true is always overwritten in OnConstruct by
        /// IsAutoSyncOn, and on login this value becomes the first character of iFP_Data.
        /// </summary>
        private bool _isAutoSync = true;

        /// <summary>
        /// ShowForm
        /// </summary>
        public static void ShowForm(IForm owner)
        {
            // Signs in with the stored token before the form reads the login state.
            lorriRo.Application.solmeDexPlannerSync.WebSignInWithToken();

            solmeDexPlannerSyncForm form = new solmeDexPlannerSyncForm(owner);
            form.ShowDialog();
        }

        /// <summary>
        /// Passes the owner and false to the base constructor, then builds every control before the
        /// dialog is shown.
        /// </summary>
        protected solmeDexPlannerSyncForm(IForm owner)
            : base(owner, false)
        {
            this.OnConstruct();
        }

        protected override void _OnShown()
        {
            base._OnShown();

            // Centered horizontally and pinned to the top, after the base class has shown the
            // form.
            this.Left = (Constants.Width - this.Width) / 2;
            // On iOS the form sits 20 pixels down; on other platforms it touches the top edge.
            this.Top = (Constants.IsIOS ? 20 : 0);
        }

        /// <summary>
        /// Lays the form out from top to bottom: the status label under the title bar, the checkbox
        /// 10 pixels below it, then a button row anchored to the bottom edge. Each button starts at
        /// the previous Right plus flexiGap, so Sync Now spans 5–135, Login 140–250, Help 255–360
        /// and Close 365–475, which fits the 480-pixel width.
        /// </summary>
        private void OnConstruct()
        {
            int formWidth = 480;
            int formHeight = 270;

            // Must run first, because the layout below reads _titleBar.Bottom, this.Width and
            // this.Height.
            this.ConfigureMoveableDialog(0, 0, formWidth, formHeight, "solmeDexPlanner - Flight Plan Sync");

            int x = 5;
            int buttonWidth = 110;
            int flexiGap = 5;
            int y = this._titleBar.Bottom + 5;
            int buttonHeight = iButton.StandardHeight + 5;

            int lblAutoSyncWidth = 120;
            int lblAutoSyncHeight = 50;

            int chkHeight = lblAutoSyncHeight;
            int chkWidth = 340;

            iFont smallLblFont = iFonts.Tahoma16Bold;
            // Width is this.Width minus 2 * x, leaving a 5-pixel margin on each side. The 80-pixel
            // height holds the two-line status text.
            this.LblStatus = this.AddControl(new iLabel("", new Rectangle(x, y, this.Width - (2 *x), 80),
                default,
                smallLblFont));

            bool isLoggedIn = lorriRo.Application.solmeDexPlannerSync.IsLoggedIn();

            // Auto-Sync
            y = this.LblStatus.Bottom + 10;

            // The checkbox is 120 + 340 = 460 pixels wide and 50 high.
            this.ChkAutoSync = this.AddControl(new iCheckBox("Auto-Sync", new Rectangle(x, y, lblAutoSyncWidth + chkWidth, lblAutoSyncHeight)));

            _isAutoSync = lorriRo.Application.solmeDexPlannerSync.IsAutoSyncOn();
            this.ChkAutoSync.Checked = this._isAutoSync;
            // Also set by _UpdateControls at the end of construction, so both places follow
            // IsLoggedIn.
            this.ChkAutoSync.Enabled = isLoggedIn;
            // The handler is subscribed after the initial Checked assignment, so that assignment
            // never reaches ChkAutoSync_CheckedChanged, which saves settings and shows a message
            // box.
            this.ChkAutoSync.CheckedChanged += new Action<iCheckBox>(this.ChkAutoSync_CheckedChanged);

            // BUTTONS:
            y = this.Height - buttonHeight;

            // "SYNC Now", "LOGIN/LOGOUT", "Close".
            this.BtnSyncNow = this.AddButton("Sync Now", x, y, 130, this.btnSyncNow_Click);
            x = this.BtnSyncNow.Right + flexiGap;

            this.BtnLogin = this.AddButton("Login", x, y, buttonWidth, this.btnLogin_Click);
            x = this.BtnLogin.Right + flexiGap;

            this.BtnHelp = this.AddButton("Help?", x, y, 105, this.btnHelp_Click);
            x = this.BtnHelp.Right + flexiGap;

            this.BtnClose = this.AddButton("Close", x, y, 110, this.btnClose_Click);

            iControl.SetFontDependencies(new iControl[] { this.BtnSyncNow, this.BtnLogin, this.BtnHelp, this.BtnClose});

            // Passes false because the form is still being built; the later callers pass true to
            // redraw.
            _UpdateControls(false);

            this._OnConstruct();
        }

        /// <summary>
        /// Sets every login-dependent control in one place. When logged in, Sync Now is enabled and
        /// highlighted and the button reads Logout. When logged out, Sync Now is disabled, the
        /// highlight moves to Login and the checkbox is disabled. It runs after construction, after
        /// a successful login and after logout.
        /// </summary>
        private void _UpdateControls(bool redraw)
        {
            // IMPORTANT: FORMATTING:
            // 1. When logged in, "solmeDexPlanner.com Account Name" MUST be on its own line!!!!
            string usernameLabel = "solmeDexPlanner Account Name";
            if (lorriRo.Application.solmeDexPlannerSync.IsLoggedIn())
            {
                // For username abc, this gives "solmeDexPlanner Account Name:" followed by a
                // newline and "   'abc'".
                this.LblStatus.Text = $"{usernameLabel}:\n   '{lorriRo.Application.solmeDexPlannerSync.GetUsername()}'";

                this.BtnSyncNow.Highlighted = true;
                this.BtnSyncNow.Enabled = true;

                this.BtnLogin.Text = "Logout";
                this.BtnLogin.Highlighted = false;

                this.ChkAutoSync.Enabled = true;
            }
            else
            {
                this.LblStatus.Text = "Not Logged into solmeDexPlanner yet.\n(Tap 'Login' to login.)";
                this.BtnSyncNow.Highlighted = false;
                this.BtnSyncNow.Enabled = false;

                this.BtnLogin.Text = "Login";
                this.BtnLogin.Highlighted = true;

                this.ChkAutoSync.Enabled = false;
            }

            if (redraw)
            {
                // Redraws the panel only when asked, so the label and button changes become
                // visible.
                this.DrawnPanel.Draw("ControlsUpdated");
            }
        }

        /// <summary>
        /// Persists the new checkbox state straight into iFP_Data and tells the user what it means.
        /// </summary>
        private void ChkAutoSync_CheckedChanged(iCheckBox cb)
        {
            // The stored data begins with the auto-sync flag, so empty data means there is no
            // login to update.
            if (string.IsNullOrEmpty(CurrentState.Settings.iFP_Data))
            {
                // Not logged in.
                return;
            }

            this._isAutoSync = cb.Checked;
            char autoSyncChar = (this._isAutoSync ? '+' : '-');

            // Store in settings.
            CurrentState.Settings.iFP_Data = autoSyncChar + CurrentState.Settings.iFP_Data.Substring(1);
            // Saved immediately, so the choice survives even if the form is closed without any
            // other action.
            CurrentState.Settings.Save();

            if (cb.Checked)
            {
                iMessageBox.ShowModal(this,
                    "You have Enabled Auto-Sync." +
                    "  Each time iFly EFB starts up, it will download changes made to flight plans in solmeDexPlanner.com to iFly EFB.",
                    "solmeDexPlanner Auto-Sync Enabled");
            }
            else
            {
                iMessageBox.ShowModal(this,
                    "You have Disabled Auto-Sync." +
                    "  Flight plans from solmeDexPlanner.com will now only be downloaded to iFly EFB when you manually open this form and tap 'Sync Now'.",
                    "solmeDexPlanner Auto-Sync Disabled");
            }
        }

        private void _SaveSettings()
        {
        }

        /// <summary>
        /// Asks for a username (prefilled with the current one, up to 50 characters) and then a
        /// password (up to 20). Cancelling either prompt returns without changing any settings.
        /// </summary>
        private void _UserLogin()
        {
            bool wasCancelled;
            string username = KeyboardForm.GetInput(this,
                "Enter your solmeDexPlanner Username", "Done",
                lorriRo.Application.solmeDexPlannerSync.GetUsername(), 1,
                false, 50, KeyboardMode.Normal,
                out wasCancelled);

            if (!wasCancelled)
            {
                // Applies to the next input only, so the password is masked.
                KeyboardForm.IsNextGetInputObscured = true;
                string password = KeyboardForm.GetInput(this,
                    "Enter your solmeDexPlanner Password",
                    "Submit", "", 1,
                    false, 20, KeyboardMode.Normal,
                    out wasCancelled);

                if (!wasCancelled)
                {
                    // A null token means the credentials were rejected. The method then returns
                    // before anything is written to settings.
                    string authToken = lorriRo.Application.solmeDexPlannerSync.WebSignIn(username, password);
                    if (authToken == null)
                    {
                        // Invalid username/password.
                        iMessageBox.ShowModal(this,
                            "The Username and Password you entered appear to be incorrect.   Please try again.",
                            "Login Failed");
                        return;
                    }

                    string deviceId = lorriRo.Licensing.DeviceInfo.GetLocalDeviceID();
                    // Uses the last up to 7 characters of the device ID; for shorter IDs the whole
                    // ID is used.
                    int deviceIdLength = Math.Min(7, deviceId.Length);
                    // For a device ID of length 10 such as ABCDEFGHIJ, the length is 7 and the
                    // start is 3, giving DEFGHIJ. A 4-character ID is used whole.
                    string deviceIdSuffix = deviceId.Substring(deviceId.Length - deviceIdLength);

                    // Save the auth token, username and auto-sync opt-in.
                    char autoSyncChar = (this._isAutoSync ? '+' : '-');

                    // Store in settings.
                    // Includes: autoSyncChar + authToken + deviceIdSuffix + "|" + username.
                    CurrentState.Settings.iFP_Data = autoSyncChar + authToken + deviceIdSuffix + "|" + username;
                    // Saved before WebSignInWithToken is called with no arguments, so that call
                    // works from the settings just written.
                    CurrentState.Settings.Save();

                    // Did it work?
                    var success = lorriRo.Application.solmeDexPlannerSync.WebSignInWithToken();
                    // The result can be null. Both null and false count as failure, and the
                    // iFP_Data saved above is left in place.
                    if ((success == null) || (success == false))
                    {
                        iMessageBox.ShowModal(this,
                            "solmeDexPlanner login appears to be experiencing technical difficulties.",
                            "Login Technical Failure");
                        return;
                    }
                    string autoSyncStr;
                    // Reads the flag back through IsAutoSyncOn rather than using _isAutoSync, so
                    // the message reflects what was stored.
                    if (lorriRo.Application.solmeDexPlannerSync.IsAutoSyncOn())
                    {
                        autoSyncStr = "AutoSync is Enabled, and therefore each time iFly EFB is started, these flight plans from your solmeDexPlanner account will be automatically downloaded to your device.";
                    }
                    else
                    {
                        autoSyncStr = "AutoSync is Disabled, and therefore iFly EFB will ONLY download your flight plans from your solmeDexPlanner account when you open this form and tap 'Sync Now'.";
                    }

                    iMessageBox.ShowModal(this,
                        $"Your login to solmeDexPlanner was successful.  Now you can download flight plans from solmeDexPlanner and solmeDexPlanner for AOPA to iFly EFB to this device.\n\n{autoSyncStr}",
                        "Login Successful");

                    this._UpdateControls(true);
                }
            }
        }

        /// <summary>
        /// Acts as a toggle. When logged in it asks to confirm a logout; otherwise it runs the
        /// login prompts.
        /// </summary>
        private void btnLogin_Click(iControl ctrl, Point mousePos)
        {
            if (lorriRo.Application.solmeDexPlannerSync.IsLoggedIn())
            {
                // Do you want to log out?
                iMessageBox.HighlightButtonIndex = 2;
                if (iMessageBox.ShowModal(this,
                    @"Do you want to log out of your solmeDexPlanner account, and stop syncing flight plans from solmeDexPlanner to iFly EFB on this device?",
                    "Logout?",
                    iMessageBox.Buttons.YesNo, "Yes, Logout", "No, Stay Logged In") == iDialogResult.Yes)
                {
                    // Logout
                    lorriRo.Application.solmeDexPlannerSync.WebSignout();
                    // Refreshes the controls only after a confirmed logout; answering No leaves
                    // everything unchanged.
                    this._UpdateControls(true);
                }
            }
            else
            {
                // Login.
                this._UserLogin();
            }
        }

        /// <summary>
        /// Sync Now is enabled only while logged in, as set by _UpdateControls.
        /// </summary>
        private void btnSyncNow_Click(iControl ctrl, Point mousePos)
        {
            this._DoFullSync();
        }

        /// <summary>
        /// Zeroes LastSyncSecondsFor_iFP before calling SynchronizeFlights, which the code treats
        /// as a full sync. On success it reports the three counts and closes the form; on failure
        /// it stays open so the user can retry.
        /// </summary>
        private void _DoFullSync()
        {
            // Override last sync seconds.
            lorriRo.Data.PersistentState2.Instance.LastSyncSecondsFor_iFP = 0;

            // Do a Full Sync:
            int flightPlansUpdated;
            int flightPlansRemoved;
            int flightPlansAdded;
            // A null response means success; any other string is the reason shown to the user.
            string syncResponse = lorriRo.Application.solmeDexPlannerSync.SynchronizeFlights(
                out flightPlansUpdated, out flightPlansRemoved, out flightPlansAdded);

            // The added, updated and removed counts come back through the out parameters and are
            // shown only on success.
            if (syncResponse == null)
            {
                // Success.
                iMessageBox.ShowModal(this,
                    "solmeDexPlanner.com Synchronization completed:" +
                    $"\n\n  Flight Plans Added: {flightPlansAdded}" +
                    $"\n  Flight Plans Updated: {flightPlansUpdated}" +
                    $"\n  Flight Plans Removed: {flightPlansRemoved}",
                    "solmeDexPlanner Sync Completed");

                // Closed on the next tick, after the modal message box returns.
                Platform.Instance.ExecuteOnNextTick(this.Close);
            }
            else
            {
                // Failure.
                iMessageBox.ShowModal(this,
                    $"iFly EFB failed to Sync with solmeDexPlanner.\n\nReason: {syncResponse}",
                    "solmeDexPlanner - Failed Sync");
            }
        }

        /// <summary>
        /// Closes without saving anything: login, logout and the checkbox have already stored their
        /// changes.
        /// </summary>
        private void btnClose_Click(iControl ctrl, Point mousePos)
        {
            this.Close();
        }
        private void btnHelp_Click(iControl ctrl, Point mousePos)
        {
            // The verbatim string keeps its line breaks and tabs as written, and doubled quotes
            // produce literal quote marks.
            string str =
@"iFly EFB is pleased to offer synchronization with your solmeDexPlanner or solmeDexPlanner for AOPA account.  This is one-way sychronization, from solmeDexPlanner to iFly EFB.  Changes made to Flight Plans on iFly EFB are NOT currently uploaded back to solmeDexPlanner.

	With this feature, flights planned in solmeDexPlanner or solmeDexPlanner for AOPA are downloaded to iFly EFB and then can be loaded like any other flight plan.  If you modify or delete flights in solmeDexPlanner or solmeDexPlanner for AOPA, those changes will be synchronized to iFly EFB.

	If you'd like this synchronization to happen automatically each time youy start iFly EFB, please check the Auto-Sync box on this form.  For efficiency, these auto-synchronizations will only download flights updated since the last synchronization.  To force a full synchronization, just tap the 'Sync Now' button on this form.

	To sign up for an solmeDexPlanner account, please visit solmeDexPlanner.com and tap or click ""Join"" on their website.";
            // Shown modally, so the form stays open behind it.
            iMessageBox.ShowModal(this, str, "solmeDexPlanner - HELP");
        }
    } // class solmeDexPlannerSyncForm
} // namespace iFly.Forms
