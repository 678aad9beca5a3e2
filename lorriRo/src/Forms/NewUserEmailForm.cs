using lorriRo.Controls;
using lorriRo.Licensing;
using System.Drawing;

namespace lorriRo.Forms
{
    /// <summary>
    /// NewUserEmailForm Summary:
    /// 
    /// This form is used to force anonymous account users to enter an email address.
    /// It will pop up automatically after a period of time in the application, when
    ///  this device is running under an anonymouse user.   The trick is to get them 
    ///  to the button that says 'Register Email' and then either have them enter their
    ///  registered email, or have them acccept the anonymous address.
    /// 
    /// Because Anonymouse users are only singletons for their device, we don't really
    ///  have to worry about showing this dialog again for the same user across multiple
    ///  devices, because there is no 'user' associated with multiple devices for anonymous users.
    ///  Instead its a per device data collection effort. 
    /// 
    /// Further, anonymous users only have a single device log for the device.  Anonymous users
    ///  do not have the concept of multiple devices because of the fact they actually don't
    ///  have an account. 
    /// </summary>
    internal class NewUserEmailForm : BaseLicenseForm
    {
        #region PrivateVariables

        private iCheckBox _cbNewsletter;
        private iButton _btnRegister;

        #endregion PrivateVariables

        #region Constructor

        public static NewUserEmailForm Instance { get; private set; }

        /// <summary>
        /// Use this call to display this modal dialog.
        /// </summary>
        public static void Show()
        {
            var form = new NewUserEmailForm(null);
            form.ShowDialog();
        }

        protected NewUserEmailForm(IForm owner)
            : base(owner)
        {

        }

        protected override void OnConstruct()
        {
            Instance = this;
            this.SetFullSizeFrame();

            var license = License.Instance;

            TitlebarText = "Enter Your Email Address";
            // Hiding the close button leaves the Register Email button, or the Done key, as the
            // way to leave this form.
            this.ToggleCloseButtonVisibility(false);

            // Begin controls layout

            int y = _titleBar.Bottom + 5;

            int x  = 10;

            var mainFont = iFonts.Tahoma14;
            var biggerFont = iFonts.Tahoma14Bold;

            var entryHeight = iFonts.IsLayoutEnlarged ? 60 : 50;

            int padding = 10;
            int width   = Width - 2 * padding;

            string displayText = "Please provide your email address so we can send you helpful information on "+
                                                                        "how to use our application.";

            Size sz = iFonts.GetSizedFont(mainFont).MeasureText(displayText, width - 20);

            y = AddControl(new iLabel(displayText,
                new Rectangle(x, y, width, sz.Height+10), 0, mainFont)).Bottom + 15;

            // The caption and the text box use the same rectangle, so the caption is drawn in the
            // same area as the entry box.
            AddControl(new iLabel("Email:",
                new Rectangle(x, y, width, entryHeight), 0, biggerFont) ) .LimitFontScale = true;

            _txtEmail = AddControl(new iTextBox(license.ValidEmail, 
                new Rectangle(x, y, width, entryHeight), 5, mainFont) as iTextBox);
            _txtEmail.IsClickable = true;
            _txtEmail.MaxCharacters = 100;
            _txtEmail.DisplayTextForDoneKey = "Send";
            _txtEmail.KeyboardMode = KeyboardMode.Email;

            if (License.Instance != null && License.Instance.Device != null)
            {
                _txtEmail.Text = License.Instance.Device.Email;
            }

            y = _txtEmail.Bottom + 12;

            int btnHeight = iButton.StandardHeight + 10;

            // Two buttons fill the width, with 10-pixel margins and a 10-pixel gap between them.
            // For example, Width 480 gives buttons 225 wide, starting at 10 and 245.
            int btnWid = ( Width - 30) / 2;

            _btnRegister = AddButton("Register Email", x , y, btnWid, btnRegister_Click) ;
            _btnRegister.Height = btnHeight;
            // The starting state uses a length test (more than 3 characters). Typing switches to
            // CouldBeValidEmail, so the two tests can disagree until the first keystroke.
            _btnRegister.Enabled = _txtEmail.Text.Length > 3;
            _btnRegister.Highlighted = true;

            var privacyButton = AddButton("View Privacy Policy", x + (btnWid+10), y, btnWid, privacyPolicy_Click);
            privacyButton.Height = btnHeight;

            y = privacyButton.Bottom + 25;
            _cbNewsletter = AddControl(new iCheckBox("Register for iFly monthly newsletter", new Rectangle(x, y, width, 50)))
                                as iCheckBox;
            _cbNewsletter.Checked = true;

            AddKeyboardControl(_txtEmail);

            _OnConstruct();
        }

        protected override void _keyboardControl_TypedTextChanged()
        {
            base._keyboardControl_TypedTextChanged();

            bool isValid = CouldBeValidEmail();
            // The redraw is scheduled only when the enabled state actually flips. It is deferred
            // to the next tick, like the login screen's button toggle.
            if (_btnRegister.Enabled != isValid)
            {
                _btnRegister.Enabled = isValid;
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    DrawnPanel.Draw("BtnRegisterEnableToggled");
                });
            }
        }

        protected override void OnDoneKey_Click(Keyboard kb)
        {
            this.RegisterEmail();
        }

        private void btnRegister_Click(iControl btn, Point mouseLoc)
        {
            this.RegisterEmail();
        }

        private void ShowAccountInfoForm()
        {
            this.ShowNextForm(AccountInformationForm.Create);
        }

        /// <summary>
        /// The email is written to both the user and the device and saved locally before the server
        /// call. The result of DeviceRegister is not checked, so the thanks message and Close
        /// always follow a valid email.
        /// </summary>
        protected void RegisterEmail()
        {
            // An invalid email leaves the form open without a message. Because the close button is
            // hidden, the user has to correct the address.
            if (!this.CouldBeValidEmail())
                return;

            License.Instance.User.Email = _txtEmail.Text;
            License.Instance.Device.Email = _txtEmail.Text;
            License.Instance.SaveOnDevice();

            lorriRo.Licensing.DeviceInfo outDevice;
            lorriRo.Licensing.Server.DeviceRegister(out outDevice);

            iMessageBox.ShowModal(this, "Thank you for registering.", "Welcome to iFly EFB", iMessageBox.Buttons.OK);

            Close();
        }

        #endregion Constructor
        ///// Private Methods  /////////////////////////////////////////////////////////////////////

        #region PrivateMethods



        #endregion PrivateMethods
    }
}
