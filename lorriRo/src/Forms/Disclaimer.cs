/*
 * Shows a full-screen warnings notice at startup and quits the application if the user rejects it,
 * then asks trial users for an email address. ShowIfAppropriate decides whether the notice is
 * needed and defers it by two seconds through the platform's delayed-action queue. It records the
 * acceptance date and a boot count in persistent state, then goes straight on to _OnFirstMapRender
 * without waiting for the dialog. The email prompt re-schedules itself every two seconds while any
 * modal form is open, so it waits behind the notice. The acceptance result is stored in
 * UI.HasUserAcceptedDisclaimer, which the static HasUserAccepted property wraps.
 */
using System;
using System.Drawing;
using System.Linq;

using lorriRo.Controls;
using static lorriRo.Utilities;
using static lorriRo.iFonts;
using static lorriRo.Constants;


namespace lorriRo.Forms
{
    /// <summary>
    ///   Disclaimer notice Form
    /// </summary>
    class DisclaimerForm : iForm
    {
        /// <summary>
        /// When true, the unforced path never schedules the notice, and _OnFirstMapRender shortens
        /// the email prompt delay from seven seconds to zero.
        /// </summary>
        public static bool SkipDisclaimer;

        #region Data

        /// <summary>
        /// Created in Construct; its width leaves room beside it for the quit button, and it is
        /// made 25 px taller than a standard button.
        /// </summary>
        iButton OKButton;
        iButton MoreInfoButton;
        /// <summary>
        /// Label inside the scroll panel that holds the measured warning text; the privacy link is
        /// placed directly below it.
        /// </summary>
        iLabel DisclamerMsg;

        #endregion

        #region Public access

        /// <summary>
        /// Static, so other code can read the outcome without a form instance; it reads and writes
        /// the flag held by UI.
        /// </summary>
        public new static bool HasUserAccepted
        {
            get => UI.HasUserAcceptedDisclaimer;
            set => UI.HasUserAcceptedDisclaimer = value;
        }

        /// <summary>
        /// With forced true the notice is shown whatever the confirmation date or HUD mode. Without
        /// it, the notice needs SkipDisclaimer to be false and the data update to be complete. The
        /// dialog runs from a delayed action, so this method returns before the user answers.
        /// </summary>
        public static void ShowIfAppropriate(bool forced)
        {
            // The default assumption is the user accepts in the case of brief outage
            HasUserAccepted = true;

            // Show the disclaimer when forced, or on startup when the user has not
            // confirmed it within the last 30 days.
            if (forced || (!SkipDisclaimer && Constants.IsDataUpdateComplete()))
            {
                // The closure runs two seconds later. Until then HasUserAccepted keeps the true
                // value set above, so nothing treats the user as having declined while the dialog
                // is still pending.
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () =>
                {
                    // A forced showing returns here. It does not refresh the confirmation date,
                    // increment the boot counter or save.
                    if (forced)
                    {
                        var d = new DisclaimerForm(null);
                        if (d.ShowDialog() != iDialogResult.OK)
                        {
                            _OnRejectWarnings();
                        }
                        return;
                    }
                    else if (forced || Time.Now > CurrentState.PersistentState2.DisclaimerConfirmationDate.AddDays(30.0))
                    {
                        // In either 3D HUD mode the notice is not shown and counts as accepted.
                        // The confirmation date is not updated, so the 30-day check still fires on
                        // the next ordinary boot.
                        if (Constants.IsRemote3dHudMode == false && Constants.Is3dHudMode == false)
                        {
                            var d = new DisclaimerForm(null);
                            // Any result other than OK counts as rejection, including a close
                            // through the quit button, which sets Cancel.
                            HasUserAccepted = d.ShowDialog() == iDialogResult.OK;
                            if (!HasUserAccepted)
                            {
                                // Rejection exits the application, so the return also skips the
                                // boot counter update below.
                                _OnRejectWarnings();
                                return;
                            }
                            else
                            {
                                // Our note in the persisted state is they have confirmed this info.
                                CurrentState.PersistentState2.DisclaimerConfirmationDate = Time.Now;
                            }
                        }
                        else
                        {
                            // No dialog in HUD mode, so acceptance is assumed.
                            HasUserAccepted = true;
                        }
                    }
                    else
                    {
                        // The last confirmation is within 30 days. For example, if it was
                        // confirmed 10 days ago, Now is not later than date + 30 days, and the
                        // notice is skipped.
                        HasUserAccepted = true;
                    }

                    // inc no matter what:
                    ++CurrentState.PersistentState2.BootupCounter;
                    // A single save persists the new confirmation date, if any, together with the
                    // incremented boot counter.
                    CurrentState.PersistentState2.Save();
                });
            }

            // Runs at once on every call, so first-render work and the email scheduling start
            // before the deferred notice appears.
            _OnFirstMapRender();
        }

        /// <summary>
        /// Resets the confirmation date to DateTime.MinValue so that Now is later than MinValue +
        /// 30 days on the next boot. The date is saved before exit so the reset survives.
        /// </summary>
        private static void _OnRejectWarnings()
        {
            HasUserAccepted = false;

            // A subsequent bootup will cause this Disclaimer to appear again
            CurrentState.PersistentState2.DisclaimerConfirmationDate = DateTime.MinValue;
            CurrentState.PersistentState2.Save();

            Platform.Instance.ExitApplication(null, null);
        }

        /// <summary>
        /// The app's first-render hook runs first. Then, only if the device has no email, the
        /// prompt is scheduled 7 s out, which falls after the notice's 2 s delay. With the notice
        /// skipped, the delay is 0 s.
        /// </summary>
        static void _OnFirstMapRender()
        {
            // Multiple new-user dialogs appear at start up and we want these to be ordered.
            CurrentState.App.OnFirstMapRender();

            if (string.IsNullOrEmpty(Licensing.License.Instance.Device.Email))
            {
                int tm = SkipDisclaimer ? 0 : 7;
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(tm), _GetNewUserEmail);
            }
        }

        /// <summary>
        /// When a modal form is open, this re-queues itself 2 s later and exits, and it repeats
        /// until no modal is showing. The prompt appears only for trial subscriptions whose device
        /// email is empty.
        /// </summary>
        static void _GetNewUserEmail()
        {
            if (iForm.CurrentModalForm != null)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _GetNewUserEmail);
                return;
            }

            var lic = Licensing.License.Instance;
            if (string.IsNullOrEmpty(lic.Device.Email) && lic.IsTrialSubscription)
            {
                // If we don't have a device email, but user email exists, use that and complete this dialog.
                // This way we don't interrupt user.
                if (!string.IsNullOrEmpty(lic.User.ValidEmail))
                {
                    // Copies the account email onto the device record and saves locally, so the
                    // prompt is never shown in this case.
                    lic.Device.Email = lic.User.ValidEmail;
                    lic.SaveOnDevice();
                    return;
                }

                // The whole days remaining are truncated by the cast. For example, 12.7 days left
                // gives "12 days remaining".
                string dlyTxt = lic.Subscription.IsExpired ? "Your 30-day Free Trial has expired.  "
                                                        : $"You have {(int)lic.Subscription.TimeTilExpiration.TotalDays} days remaining in your trial.  ";
                string txt = $"Thanks for giving us a try!  {dlyTxt}"
                                + "Please enter your email address so that we may provide you better support (we will keep this confidential).";

                // The text box is pre-filled with the user's valid email, which is empty or null
                // on this path because a non-empty one returned above.
                var kf = new KeyboardForm(null, KeyboardMode.Email, 100, true, "My Email Address:", txt, "Privacy Statement")
                {
                    TypedText = lic.User.ValidEmail
                };
                // _ValidateEmail stores an accepted address and explains a rejected one.
                // _NeedUserEmail reports whether the account still lacks a valid email.
                kf.Validator = _ValidateEmail;
                kf.StayOpenChecker = _NeedUserEmail;
                kf.MinCharacters = 0;
                kf.BtnDone.Text = "Done >";
                kf.BtnCancel.Text = "Skip >";
                // The form's link label opens the privacy statement dialog on top of the keyboard.
                kf.LblLink.Click += PrivacyStatement_Click;

                kf.ShowDialog();
            }
        }
        /// <summary>
        /// True while the license user has no valid email. It is used as the keyboard form's
        /// stay-open check.
        /// </summary>
        static bool _NeedUserEmail()
        {
            var lic = Licensing.License.Instance;
            return string.IsNullOrEmpty(lic.User.ValidEmail);
        }

        static void PrivacyStatement_Click(iControl ctrl, Point mouseLoc)
        {
            PrivacyStatementForm.Create().ShowDialog();
        }

        // user clicked a new-user button to confirm their email, etc. etc.
        static bool _ValidateEmail(string email)
        {
            // An address that passes the plausibility check is written to the device record and to
            // License.LastEmailEntered. It is then saved on the device, the device update is sent
            // to the licensing server, and the method returns true.
            if (!string.IsNullOrEmpty(email))
            {
                var lic = Licensing.License.Instance;
                if (Licensing.Server.CouldBeValidEmail(email))
                {
                    lic.Device.Email = email;
                    Licensing.License.LastEmailEntered = email;
                    lic.SaveOnDevice();
                    Licensing.Server.DeviceUpdate(lic.Device);
                    return true;
                }
            }

            // Empty and implausible input both end here. The message box is owned by the active
            // modal form, the keyboard, so it appears above it, and false is returned.
            iMessageBox.ShowModal(UI.Instance.ActiveModalForm, "This does not appear to be a valid email.  Please try again, or tap 'Skip' if you do not wish to provide us with your email at this time.", "Invalid Email Entered", iMessageBox.Buttons.OK);

            return false;
        }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public DisclaimerForm(IForm owner)
            : base(false)
        {
            Construct();
        }


        /// <summary>
        /// Create the contents of the form
        /// </summary>
        void Construct()
        {
            // The frame is sized first because every later position is derived from Width and
            // Height.
            SetFullSizeFrame();

            // For example, with a font factor of 1.0 the title bar is 40 px tall, or 30 px in
            // compact layout. The result is rounded to the nearest pixel.
            int titleHeight = (int)Math.Round(iFonts.ButtonFontSizeFactor * (Constants.IsCompactLayout ? 30 : 40));
            iFont titleFont = Constants.IsCompactLayout ? iFonts.Tahoma16Bold : iFonts.Tahoma22Bold;
            var lbl = AddControl(new iLabel("*** Warnings ***", new Rectangle(3, 3, Width - 6, titleHeight), 0, titleFont, iBrushes.White, iColors.Red_Dark));
            lbl.IsTextCentered = true;

            // The title label serves as the drag handle for moving the form.
            MakeControlAbleToDragForm(lbl);

            DrawnPanel.BorderPen = iPens.Red_Width3;
            DrawnPanel.BackColor = iColors.Gray_Dark;

            // The scroll panel fills the space between the title and the buttons, with button
            // height plus 40 px reserved at the bottom.
            int h = Height - lbl.Bottom - iButton.StandardHeight - 40;
            MainScrollPanel = new ScrollablePanel(this, 4, lbl.Bottom + 2, Width - 8, h, false, true);

            string disclamerMsg = $"Securely store this GPS device during takeoff and landing. Ensure device placement does not obstruct view or interfere with aircraft controls.\r\n\r\nData utilized in this GPS device comes from government and other 3rd party sources.  It is provided without express or implied warranty as to accuracy, completeness, reliability, or suitability. Example Avionics, LLC shall not be liable for any errors, inaccuracies, omissions, or other defects in the software or data contained on this device.\r\n\r\nThis device is intended to supplement other navigation data sources and should be considered only as an aid to enhance situational awareness. This device is not intended for use as a primary reference for navigation or obstacle/terrain avoidance. It is the pilot's sole responsibility to be aware of aircraft and surrounding conditions. Aircraft position, ground elevation, bearing, speed, and all other elements of the flight which may be displayed on this unit should be verified by the pilot using redundant external sources.\r\n\r\nTFR information displayed on this device is provided by the FAA and may be outdated. Always contact FSS for the latest TFR information.\r\n\r\nADSB/NEXRAD data should be used for long-range planning only. Weather information on this device, regardless of the source, is not appropriate for use in short-range weather avoidance.\r\n\r\nThe terrain awareness features in this device are an aid for terrain avoidance, but should not be used as a primary reference for terrain avoidance. This device is not certified for use in situations requiring a certified terrain awareness system. Terrain data is from 3rd party sources and may contain inaccuracies.\r\n\r\nLocation Access Usage:\nlorriRo EFB collects location data even when app is closed or not in use in order to provide you with navigation alerts, and to generate your detailed Flight Trail.";

            // This paragraph ends with blank lines so the link label placed below reads as its
            // continuation.
            disclamerMsg += "\r\n\r\nTap the link below to view our full Privacy Policy online (if this fails, you can also manually open a browser to 'https://www.efb-app.example/privacy'):\n\n";

            iFont fontText = Constants.IsCompactLayout ? iFonts.Tahoma14 : iFonts.Tahoma20;
            int disclamerWidth = Width - 42 - 15;
            // Measured at 0.94 line spacing, the same value given to TextLineSpacing below, so the
            // label's rectangle matches the drawn height. Changing one without the other would
            // clip the text or leave a gap. Five pixels are added for padding.
            var disclamerMsgSizeF = iFonts.GetSizedFont(fontText).MeasureText(disclamerMsg, disclamerWidth + 2, 0.94f);
            DisclamerMsg = (iLabel)MainScrollPanel.AddDrawnControl(new iLabel
                                                       (disclamerMsg,
                                                        new Rectangle(5, 2, disclamerMsgSizeF.Width, disclamerMsgSizeF.Height + 5),
                                                        0, fontText, null, null));
            DisclamerMsg.TextLineSpacing = 0.94f;
            DisclamerMsg.IsTextVerticallyCentered = false;
            DisclamerMsg.RightTextPad = 0;

            // The link sits in the scroll panel directly under the message, so it scrolls with the
            // text.
            int y = DisclamerMsg.Bottom;
            iFont urlFont = Constants.IsCompactLayout ? iFonts.Tahoma14BoldUnderlined : iFonts.Tahoma20BoldUnderlined;
            var lnk = MainScrollPanel.AddControl(new iLabel("View Privacy Policy Online",
                                      new Rectangle(25, y, disclamerMsgSizeF.Width - 20, 30), 0,
                                       urlFont, null,
                                       iColors.UI.TextLink));
            lnk.IsLink = true;
            lnk.Click += PrivacyPolicy_Click;

            // The button row is positioned from Constants.Height rather than the form's Height, 30
            // px plus a standard button height above the bottom.
            h = Constants.Height - 30 - iButton.StandardHeight;
            iFont buttonFont = Constants.IsCompactLayout ? iFonts.Tahoma13Bold : iFonts.Tahoma20Bold;
            // For example, with Width 800 the OK button spans x 10 to 610 and the quit button
            // spans 620 to 790, 170 px wide.
            OKButton = AddButton("I understand and accept these warnings.", 10, h, Width - 200, OKButton_Click);
            OKButton.Height += 25;
            OKButton.Font = buttonFont;
            var exitBtn = AddButton("Quit lorriRo", OKButton.Right + 10, h, 170, RejectButton_Click);
            exitBtn.Font = buttonFont;
            exitBtn.Height += 25;

            _OnConstruct();
        }

        void OKButton_Click(iControl btn, Point mousePos)
        {
            // Setting the result before Close is what ShowDialog returns to ShowIfAppropriate.
            iDialogResult = iDialogResult.OK; // This is default
            Close();
        }

        void RejectButton_Click(iControl btn, Point mousePos)
        {
            // Cancel makes ShowIfAppropriate call _OnRejectWarnings, which exits the app.
            iDialogResult = iDialogResult.Cancel;
            Close();
        }

        void PrivacyPolicy_Click(iControl link, Point mousePos)
        {
            // Hands the privacy page to whatever Android app handles ACTION_VIEW for the URI,
            // started from the main activity.
            var uri = Android.Net.Uri.Parse("https://www.efb-app.example/privacy");
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
            MainActivity.Instance.StartActivity(intent);
        }
        /// <summary>
        /// Shows a modal explanation of chart and database expiry. Any exception is logged with the
        /// limited logger and not rethrown.
        /// </summary>
        void MoreInfo_Click(iControl btn, Point mousePos)
        {
            try
            {
                string msg = "The maps and data displayed by the GPS expire frequently.   ";
                msg = msg + "To update your GPS with the latest charts and databases you need a subscription on the lorriRo website: www.efb-app.example.\r\n\r\n";
                msg = msg + "The next form will list all the charts and expiration dates.  If you will be flying in the area of an expired ";
                msg = msg + "chart it is strongly recommended that you immediately update your GPS.  Otherwise, to disable this warning on charts ";
                msg = msg + "that you do not use, those charts may be deleted from the device.";

                iMessageBox.ShowModal(this, msg, "Expiration Warning Information", iMessageBox.Buttons.OK);
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("Disclaimer.EventHandler() - exception: {0}", ex);
            }
        }

    } // Class Disclaimer
} // Namespace
