/*
 * Builds the account login screen and handles its Login, Forgot Password, Cancel and typing
 * events. The constructor path reads the static IsAttemptingToChangeAccount flag once, then
 * chooses the status text, the field values and where Cancel leads. Layout runs in a single
 * top-to-bottom pass that carries a y cursor, and a tiny or narrow screen changes the font
 * heights, the padding and whether the login button sits beside or below the fields. Each
 * keystroke re-checks whether the email looks valid, and the login button is enabled or disabled
 * to match. Login either opens the account information form, opens the registration form when
 * changing account, or attempts a server login, and then syncs the device email.
 */
using lorriRo.Controls;
using lorriRo.Licensing;
using System;
using System.Drawing;

/*  LOGIN SCREEN  ..

        FORGOT PASSWORD

*/
namespace lorriRo.Forms
{
    /// <summary>
    /// Only one visible instance is allowed at a time, and the static Instance property tracks the
    /// most recently constructed form.
    /// </summary>
    internal class LicenseLoginForm : BaseLicenseForm
    {
        ///// PirvateVariables  ////////////////////////////////////////////////////////////////////

        #region PrivateVariables

        private iButton _loginButton;
        /// <summary>
        /// This is only ever read, and each read is guarded by a null check, so code that touches
        /// the register button is skipped while the field is unset.
        /// </summary>
        private iButton _registerButton;

        #endregion PrivateVariables

        ///// Constructor  /////////////////////////////////////////////////////////////////////////
        #region Constructor

        public static LicenseLoginForm Instance   { get; private set; }

        /// <summary>
        /// Returns null, not a form, while an earlier instance is still visible, so callers must
        /// handle a null result.
        /// </summary>
        public static LicenseLoginForm Create()
        {
            // Instance is assigned in OnConstruct, so before any form is built it is null and
            // creation goes ahead.
            if (Instance != null && Instance.Visible)
                return null;

            return new LicenseLoginForm( null );

        }

        /// <summary>
        /// A one-shot request flag that callers set before the form is built; OnConstruct copies it
        /// and resets it, so later forms open in normal login mode.
        /// </summary>
        public static bool IsAttemptingToChangeAccount;

        protected LicenseLoginForm(IForm owner)
            : base(owner)
        {          
        }

        /// <summary>
        /// Controls are added in order from top to bottom, and y always holds the bottom edge of
        /// the last row plus padding.
        /// </summary>
        protected override void OnConstruct()
        {
            Instance = this;


            this.SetFullSizeFrame();
            TitlebarText = "Account Login";

            // Example: a 1024x600 display is tiny because its height is at most 600, a 540x720
            // display is tiny because it is both narrow and short, and 540x740 is not tiny.
            bool tinyScreen = Constants.Height <= 600 || (Constants.Width < 550 && Constants.Height < 740);
            int extraPad    = tinyScreen ? 0 : 5;

            // Begin controls layout
            _isAttemptingToChangeAccount = IsAttemptingToChangeAccount;
            // Resetting the static flag straight after copying it keeps the change-account mode
            // from leaking into the next LicenseLoginForm that is created.
            IsAttemptingToChangeAccount = false;

            int y = _titleBar.Bottom + extraPad;
            int x = 10;

            iFont labelFont = Constants.IsCompactLayout ? iFonts.Tahoma13 : iFonts.Tahoma14;
            iFont labelSzFont = iFonts.GetSizedFont(labelFont);

            iFont smallFont = iFonts.Tahoma13Bold;
            iFonts.GetSizedFont(smallFont);

            // create an information Data-Label at the top of this screen
            // we need to present different information whether they
            // are currently logged in or not.  If they are not logged in,
            // we will just tell them their status.  If they are logged in
            //  we are going to tell them their tiral or subscription
            //  status and remind them to enter their email/password.
            string info = "";
            // The subscription status line is shown only in normal login mode, never when the user
            // came here to change account details.
            if (!_isAttemptingToChangeAccount)
            {
                if( License.Instance.Subscription == null)
                    info = "You currently have no active subscription.";
                else if (License.Instance.IsExpired)
                    info = "Your " + (License.Instance.IsTrialSubscription ? "Trial" : "Base") + " subscription has expired.";
                else
                {
                    // Casting to int truncates the hours. Example: 100.4 hours gives 100, 100/24
                    // gives 4, and the text reads "4 days", while 50.7 hours stays under 72 and
                    // reads "50 hours".
                    int tilExpireHr = (int)License.Instance.TimeTilExpiration.TotalHours;

                    long tilExpireDa = tilExpireHr / 24;
                    
                    string expireString = (tilExpireHr < 72) ? tilExpireHr.ToString()+" hours" : tilExpireDa.ToString()+" days";

                    info = "Your " + (License.Instance.IsTrialSubscription ? "Trial" : "Base") + " subscription has " + expireString + " remaining before it expires.";
                }

                // On larger screens the status gets its own label, measured with the sized font,
                // and info is cleared. On tiny screens the status is kept and two spaces are
                // appended so it joins the instruction text in a single label.
                if (!tinyScreen)
                {
                    int ht = labelSzFont.MeasureText( info, this.Width - 20).Height;
                    y = AddControl(new iLabel(info,
                        new Rectangle(x, y, this.Width - 20, ht), 0, labelFont)).Bottom
                        + 5 + extraPad;
                    info = "";
                }
                else
                {
                    info += "  ";
                }
            }

            // if the user has no account - because he's using the dev/anonymous account
            //  he needs to either create a new account or enter his registerd account information
            if( License.Instance.User.IsAnonymous )
                info += "To obtain subscription benefits, you must Register New Account.  If you have an existing iFly account, Login below.";
            else if (_isAttemptingToChangeAccount)
                info += "Before you can change your account email address or password, you must login.";
            else
                info += "Please enter your account password below.  If you forgot it, please tap the 'Forgot Password' link.";
            
            int lh;

            // The tiny-screen path measures with the unsized font, which keeps that label's height
            // in step with the compact layout.
            if (tinyScreen)
            {
                lh = labelFont.MeasureText(info, this.Width - 20).Height;
            }
            else
            {
                lh = labelSzFont.MeasureText(info, this.Width - 20).Height;
            }
            
            // On very short tiny screens the label height is capped at 44 pixels, so a long
            // message can be cut off to leave room for the entry fields.
            if (tinyScreen && Constants.Height < 550)
            {
                lh = MathUtil.Clamp(lh, 0, 44);
            }

            y = AddControl(new iLabel(info,
                new Rectangle(x, y, this.Width - 20, lh), 0, labelFont)).Bottom + 5+extraPad;

            int lineHt = iFonts.IsLayoutEnlarged ? 36 : 30;
            int digitHt = iFonts.IsLayoutEnlarged ? 55 : 45;


            // In compact layouts, an enlarged font on a screen that is not tiny gets 30-pixel
            // label rows; every other compact layout gets 22.
            if (Constants.IsCompactLayout)
            {
                lineHt = iFonts.IsLayoutEnlarged && !tinyScreen ? 30 : 22;
                digitHt = iFonts.IsLayoutEnlarged ? 42 : 36;
            }

            // Columns run left to right with 10-pixel gaps. With ExtraWidth 0 the email field
            // spans 10 to 395, the password field starts at 405, and the side-by-side login button
            // starts at 575; the stacked layout narrows the email field to 290.
            int emailWidth = 385 + Constants.ExtraWidth;
            int passWidth = 160;
            int loginHeight = 160;

            bool isStackedLayout = Constants.Width < Constants.CompactDimensionThreshold;
            if (isStackedLayout)
            {
                emailWidth = 290 + Constants.ExtraWidth;
                passWidth = 160;
                loginHeight = 225;
            }

            int xPass       = x + emailWidth + 10;
            int xLogin      = xPass + passWidth + 10;

            AddControl(new iLabel( "Email Address:",
                new Rectangle(x, y, emailWidth, lineHt), 5, smallFont));

            AddControl(new iLabel( "Password:",
                new Rectangle(xPass, y, passWidth, lineHt), 5, smallFont));

            y += lineHt;

            // The ValidEmail value set here is replaced by the device's stored email whenever a
            // device record exists.
            _txtEmail = AddControl(new iTextBox(License.Instance.ValidEmail,
                new Rectangle(x, y, emailWidth, digitHt), 5, labelFont) as iTextBox);
            _txtEmail.IsClickable = true;
            _txtEmail.MaxCharacters = 100;
            _txtEmail.DisplayTextForDoneKey = "Login";
            _txtEmail.KeyboardMode = KeyboardMode.Email;

            // The email cannot be edited in change-account mode, so the login there is for the
            // current address only.
            _txtEmail.Enabled = !_isAttemptingToChangeAccount;

            if (License.Instance != null && License.Instance.Device != null)
            {
                _txtEmail.Text = License.Instance.Device.Email;
            }

            // Registered users get their stored password decrypted and prefilled; anonymous users
            // start with an empty box, and change-account mode clears it again later.
            string pw = "";

            if (!License.Instance.User.IsAnonymous)
                pw = UserAccount.DecryptPassword(License.Instance.User.EncryptedPassword);

            _txtPassword = AddControl(new iTextBox(pw,
                new Rectangle(xPass, y, passWidth, digitHt), 5, labelFont)) as iTextBox;
            _txtPassword.IsClickable = true;
            _txtPassword.IsTextObscured = true;
            _txtPassword.MaxCharacters = 20;
            _txtPassword.DisplayTextForDoneKey = "Login";
            _txtPassword.KeyboardMode = KeyboardMode.Normal;

            int buttonHeight = iButton.StandardHeight + 5;
            if (iFonts.IsLayoutEnlarged && !tinyScreen)
            {
                buttonHeight += 10;
            }

            // In the stacked layout the login button spans the full width under the fields,
            // leaving a gap for the link row. Otherwise it sits right of the password box, using
            // loginHeight as its width and digitHt as its height so it lines up with the text
            // boxes.
            if (isStackedLayout)
            {
                y = _txtPassword.Bottom + 20 + lineHt;

                _loginButton = AddButton("Login", x, y, Width - 2 * x,
                    btnLogin_Click);
                _loginButton.Height = buttonHeight;
            }
            else
            {
                _loginButton = AddButton("Login", xLogin, y, loginHeight,
                    btnLogin_Click);
                _loginButton.Height = digitHt;
            }

            _loginButton.Highlighted = true;

            // The link row goes straight under the text boxes. In the stacked layout it falls in
            // the gap left above the login button.
            y = _txtEmail.Bottom + 5;

            var privacy = AddControl(new iLabel("Privacy Policy",
                new Rectangle(x, y, passWidth - 10, lineHt + extraPad), 5, iFonts.Tahoma16Underlined, null, iColors.UI.TextLink)) as iLabel;
            privacy.IsLink = true;
            privacy.IsTextVerticallyCentered = false;
            privacy.Click += new Action<iControl, Point>(this.privacyPolicy_Click);

            var forgotLabel = AddControl(new iLabel("Forgot Password",
                new Rectangle(xPass, y, passWidth, lineHt + extraPad), 5, iFonts.Tahoma16Underlined, null, iColors.UI.TextLink)) as iLabel;
            forgotLabel.IsLink = true;
            forgotLabel.IsTextVerticallyCentered = false;

            forgotLabel.Click += new Action<iControl, Point>(this.forgotPassword_Click);

            // The keyboard starts on the password box when the email already looks valid, and on
            // the email box otherwise.
            var editField = CouldBeValidEmail() ? _txtPassword : _txtEmail;
            AddKeyboardControl(editField);

            // Add cancel button.
            y = _keyboardControl.Top - buttonHeight - 5 - extraPad;

            // In change-account mode Cancel is aligned with the login button. Otherwise it fills
            // the third of three equal columns: with Width 600, bw is 180 and the button starts at
            // 10 + 200 * 2 = 410.
            if (_isAttemptingToChangeAccount)
            {
                _btnCancel = AddButton("Cancel", _loginButton.Left, y, _loginButton.Width, btnClose_Click);
                _btnCancel.Height = buttonHeight;
            }
            else
            {
                int bw = (Width - 60) / 3;
                _btnCancel = AddButton("Cancel", x + (bw + 20) * 2, y, bw, btnClose_Click);
                _btnCancel.Height = buttonHeight;
            }

            // Chains the email box to the password box so that advancing from the email field
            // moves on to the password field.
            _txtEmail.NextTextBox = _txtPassword;

            if (!_isAttemptingToChangeAccount)
            {
                SetTestInfo();
            }
            else
            {
                // we want to clear the password field if they are trying to chang their account information
                _txtPassword.Text = "";
            }

            // The initial enabled state comes from the prefilled values, so a returning user with
            // a stored email and password can log in at once.
            _loginButton.Enabled = CouldBeValidLogin();

            if (_registerButton != null)
                _registerButton.Highlighted = !_loginButton.Enabled;

            _OnConstruct();
        }

        protected override void _OnShown()
        {
            base._OnShown();
        }

        /// <summary>
        /// In change-account mode, cancelling returns to the account information form and does not
        /// simply close.
        /// </summary>
        protected override void _OnCancel()
        {
            if (_isAttemptingToChangeAccount)
            {
                this.ShowNextForm(AccountInformationForm.Create);
            }
            else
                base._OnCancel();
        }

        /// <summary>
        /// The flow has four steps: check the email format, ask the server whether the user exists,
        /// confirm with the user, then request the reset email. A communications failure returns
        /// without any message.
        /// </summary>
        private void forgotPassword_Click(iControl arg1, Point arg2)
        {
            string rawEmail = _txtEmail.Text;
            if (!CouldBeValidEmail())
            {
                iMessageBox.ShowModal(null, "Please enter your email address into box above before selecting 'Forgot Password'.\n\n" +
                    "The email address '"+rawEmail+"' does not appear to be valid.", "Invalid Email Address", iMessageBox.Buttons.OK);
                return;
            }

            var result = Server.UserExists(rawEmail);
            if (result == LRC.CommunicationsFailed)
                return;
            if (result == LRC.Rejected)
            {
                iMessageBox.ShowModal(null, "The email address '" + rawEmail + "' has not yet been registered for an iFly EFB account.\n\n" +
                    "If you would like to register this address for an iFly account, select the \"Register New Account\" option.", "User Account Not Found", iMessageBox.Buttons.OK);
                return;
            }

            iDialogResult dlgResult = iMessageBox.ShowModal(null,
                "Would you like us to send an email to '"+rawEmail+"' with a link to reset your password?", 
                "Reset Password?", iMessageBox.Buttons.YesNo, "  Yes, Send me this Email.  ", "Cancel");

            if (dlgResult == iDialogResult.Yes )
            {
                var rc = Server.UserPasswordReset(rawEmail);
                if (rc == LRC.Success)
                {
                    iMessageBox.ShowModal(null, "An email has been sent to '" + rawEmail + "' with a link that will " +
                                    "allow you to reset your password.", "Reset Password Email Success", iMessageBox.Buttons.OK);
                }
                else
                {
                    iMessageBox.ShowModal(null, "Our attempt to send email to '" + rawEmail + "' has failed.",
                                        "Email Attempt Failed", iMessageBox.Buttons.OK);
                }
            }
        }

        /// <summary>
        /// The button's enabled state is recomputed only when email validity differs from its
        /// current state, and the panel redraw is deferred to the next tick.
        /// </summary>
        protected override void _keyboardControl_TypedTextChanged()
        {
            base._keyboardControl_TypedTextChanged();

            if (CouldBeValidEmail() != _loginButton.Enabled)      // if we have a valid state change
            {
                _loginButton.Enabled = CouldBeValidLogin();

                // do the entire panel redraw at the next tick, to avoid
                //  inconsistent refresh rendering of button state.
                //  the log in button will appear noraml until
                //  a number of takes are typed... then the color will change. 
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    DrawnPanel.Draw("LoginButtonEnableToggled");
                });
            }

            if (_registerButton != null)
                _registerButton.Highlighted = !_loginButton.Enabled;
        }

        /// <summary>
        /// The keyboard's Done key, labelled "Login" on both text boxes, runs the same path as the
        /// Login button.
        /// </summary>
        protected override void OnDoneKey_Click(Keyboard kb)
        {
            _OnLoginClicked();
        }

        private void btnSkipRegistration_Click(iControl btn, Point mouseLoc)
        {
            _AttemptPurchase();
        }

        /// <summary>
        /// Tries a login first when both fields could be valid. If no login is attempted, or
        /// AttemptLogin returns false, the user is warned about buying without an account, and
        /// confirming only shows a notice that this is disabled.
        /// </summary>
        private void _AttemptPurchase()
        {
            bool attemptedLogin = false;
            if (CouldBeValidLogin())
            {
                attemptedLogin = AttemptLogin(true);
            }

            if (!attemptedLogin)
            {
                if (iMessageBox.ShowModal(null, "Purchasing a subscription without registering an account, will limit your subscription " +
                     "to running only on this device, and will not permit you to switch this subscription to any other devices.  " +
                     "Additionally we will be unable to provide you with customer support on the phone.\n\n" +
                     "Are you sure you want to purchase a subscription without first registering an iFly EFB account?",
                     "Subscription without Account - Limited Benefits", iMessageBox.Buttons.YesNo,
                       "Skip Registration", "<< Back") == iDialogResult.Yes)
                {
                    iMessageBox.ShowModal(null, "Purchasing Subscription without an email address has been temporariliy " +
                        "disabled.  Please create an account to continue.", "Anonymous Purchasing Disabled", iMessageBox.Buttons.OK);
                }
            }
        }

        private void btnRegister_Click(iControl btn, Point mouseLoc)
        {
            ShowNextForm(AccountRegistrationForm.Create);
        }

        private void btnLogin_Click( iControl btn, Point mouseLoc )
        {
            _OnLoginClicked();
        }

        /// <summary>
        /// Checks run in order: an anonymous-domain address closes the form without a login, then
        /// incomplete input is rejected, then the mode decides between registration, account
        /// information or a server login.
        /// </summary>
        private void _OnLoginClicked()
        {
            // in the event someone typed the anonymous domain into this form, 
            // take them to the home screen, don't call login.
            if (_txtEmail.Text.EndsWith(UserAccount.AnonymousDomain))
            {
                _txtEmail.Text = "";
                this.Close();
                return;
            }
            if (!this.CouldBeValidLogin())
            {
                // The message names the email when the email is invalid, and the password when
                // only the password is missing or invalid.
                string missingData = CouldBeValidEmail() ? "Password" : "e-mail";
                iMessageBox.ShowModal(null, "Please enter a valid " + missingData +" before trying to login.", "Invalid "+missingData, iMessageBox.Buttons.OK);
                return;
            }

            if (_isAttemptingToChangeAccount)
            {
                if (AttemptLogin(true))
                {
                    this.ShowNextForm(AccountRegistrationForm.Create);
                }
            }
            else
            {
                // Whichever branch runs here, the typed email then replaces the device email and
                // is sent to the server whenever the two differ.
                if (this._IsAlreadyLoggedIn())
                {
                    this.ShowNextForm(AccountInformationForm.Create);
                }
                else
                    AttemptLogin(true);
                if (lorriRo.Licensing.License.Instance.Device.Email != _txtEmail.Text)
                {
                    lorriRo.Licensing.License.Instance.Device.Email = _txtEmail.Text;
                    Licensing.Server.DeviceUpdate(lorriRo.Licensing.License.Instance.Device);
                }
            }
        }

        #endregion Constructor
        ///// Private Methods  /////////////////////////////////////////////////////////////////////

        #region PrivateMethods

        #endregion PrivateMethods
    }
}
