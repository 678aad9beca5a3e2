/*
 * Builds the screen where a user enters a name, email and password to create an online account.
 * The same screen also routes existing users into login, password change, email change or device
 * detachment. OnConstruct, called from the base constructor, lays out the fields in one of two
 * arrangements that depend on screen shape, then wires up the buttons and keyboard tab order. Each
 * keystroke decides again whether Register may be enabled. Register or the keyboard's done key
 * runs RegisterNewAccount. It first tries a silent login, then asks the server whether the email
 * exists, and uses the answer to choose among the helper methods below, which update and save
 * License.Instance when they succeed.
 */
using System;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Licensing;

namespace lorriRo.Forms
{
	internal class AccountRegistrationForm : BaseLicenseForm
	{
		/// <summary>
		/// Assigned when OnConstruct runs, so it points at the most recently constructed
		/// registration form.
		/// </summary>
		public static AccountRegistrationForm Instance { get; private set; }
		/// <summary>
		/// Takes no owner and fits the Func&lt;iForm&gt; shape that ShowNextForm expects, so other
		/// license forms can queue this screen.
		/// </summary>
		public static AccountRegistrationForm Create()
		{
			return new AccountRegistrationForm(null);
		}

		iButton _btnRegister;
		protected iTextBox _txtFirstName;
		protected iTextBox _txtLastName;
		/// <summary>
		/// Password label of whichever layout was built; both layouts include it among the labels
		/// whose font scaling is linked.
		/// </summary>
		iLabel _pwdLabel;

		/// <summary>
		/// The body is empty because the base constructor calls OnConstruct, so all setup has
		/// already happened before this body runs.
		/// </summary>
		protected AccountRegistrationForm(IForm owner)
			: base(owner)
		{
		}

		protected override void OnConstruct()
		{
			Instance = this;

			SetFullSizeFrame();

			License license = License.Instance;

			TitlebarText = "Register New User Account";
			ToggleCloseButtonVisibility(false);

			// y starts just under the title bar and is advanced row by row; it is later reset from
			// the confirm-password box to place the buttons.
			int y = _titleBar.Bottom + 5;

			int x = 10;
			iFont				_fontLabel = iFonts.Tahoma14;
			iFont				_fontLabelBold = iFonts.Tahoma14Bold;
			const int defaultLabelHeight = 30;
			const int defaultTextHeight = 50;

			// An enlarged layout adds 5 to labels and 10 to text boxes, so the defaults become 35
			// and 60.
			int labelHeight = iFonts.IsLayoutEnlarged ? defaultLabelHeight + 5 : defaultLabelHeight;
			int txtHeight = iFonts.IsLayoutEnlarged ? defaultTextHeight + 10 : defaultTextHeight;

			// With ExtraWidth 0: nameFieldW is 425, halfWidth is (425 - 10) / 2 = 207 by integer
			// division, lastNameX is 227, btn2X is 445 and btn3X is 609.
			int nameFieldW = 425 + Constants.ExtraWidth;
			int halfWidth = (nameFieldW - x) / 2;

			int lastNameX = x + halfWidth + 10;

			int btn2X = x + nameFieldW + 10;
			int btn2W = 154;

			int btn3X = btn2X + btn2W + 10;
			int btn3W = 154;

			// Wide screens put the two name fields side by side and email, password and
			// confirmation in one row; other screens stack one labelled row per field.
			if (Constants.IsLandscapeMode || Constants.Width >= Constants.CompactDimensionThreshold)
			{
				// Screens shorter than 550 pixels override even the enlarged sizes with 24 and 35.
				if (Constants.Height < 550)
				{
					labelHeight = 24;
					txtHeight = 35;
				}

				iLabel _lblFirstName = AddControl(new iLabel("First Name:", new Rectangle(x, y, halfWidth, labelHeight), 5, _fontLabelBold));
				iLabel _lblLastName = AddControl(new iLabel("Last Name:", new Rectangle(lastNameX, y, halfWidth, labelHeight), 5, _fontLabelBold));

				// Moves down one pixel less than the label height, so each box overlaps its label
				// by one pixel.
				y += labelHeight - 1;

				_txtFirstName = (iTextBox)AddControl(new iTextBox(license.User.FirstName, new Rectangle(x, y, halfWidth, txtHeight), 5, _fontLabel));
				_txtFirstName.IsClickable = true;
				_txtFirstName.MaxCharacters = 30;
				_txtFirstName.IsFirstLetterAlwaysCapitalized = true;
				_txtFirstName.DisplayTextForDoneKey = "Next";
				_txtFirstName.KeyboardMode = KeyboardMode.Normal;

				_txtLastName = (iTextBox)AddControl(new iTextBox(license.User.LastName, new Rectangle(lastNameX, y, halfWidth, txtHeight), 5, _fontLabel));
				_txtLastName.IsClickable = true;
				_txtLastName.MaxCharacters = 30;
				_txtLastName.IsFirstLetterAlwaysCapitalized = true;
				_txtLastName.DisplayTextForDoneKey = "Next";
				_txtLastName.KeyboardMode = KeyboardMode.Normal;

				// With the defaults this adds 52, two more than the 50-pixel boxes, and the labels
				// below are placed 3 pixels lower still.
				y += labelHeight + 22;

				iLabel _lblEmail = AddControl(new iLabel("Email Address:", new Rectangle(x, y + 3, nameFieldW, labelHeight), 5, _fontLabelBold));
				string s = "Password:";
				// Both password labels start 5 pixels left of their boxes.
				iLabel _lblPwd = AddControl(new iLabel(s, new Rectangle(btn2X - 5, y + 3, btn2W, labelHeight), 5, _fontLabelBold));
				iLabel _lblPwdConfirm = AddControl(new iLabel("Confirm Passwd:", new Rectangle(btn3X - 5, y + 3, btn3W, labelHeight), 5, _fontLabelBold));
				_pwdLabel = _lblPwd;
				// Links the font scaling of all five labels; the stacked layout makes the same
				// call.
				iControl.SetFontDependencies(_lblFirstName, _lblLastName, _pwdLabel, _lblEmail, _lblPwdConfirm);

				y += labelHeight - 1;

				// This layout pre-fills from License.LastEmailEntered while the stacked one uses
				// license.ValidEmail; _OnShowing may overwrite either with the remembered or
				// logged-in email.
				_txtEmail = (iTextBox)AddControl(new iTextBox(License.LastEmailEntered, new Rectangle(x, y, nameFieldW, txtHeight), 5, _fontLabel));
				_txtEmail.IsClickable = true;
				_txtEmail.MaxCharacters = 100;
				_txtEmail.DisplayTextForDoneKey = "Next";
				_txtEmail.KeyboardMode = KeyboardMode.Email;

				// Pre-filled from the password remembered when an earlier license form closed; the
				// confirmation always starts empty and must be retyped.
				_txtPassword = (iTextBox)AddControl(new iTextBox(_lastEnteredPassword, new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtPassword.IsClickable = true;
				_txtPassword.IsTextObscured = true;
				_txtPassword.MaxCharacters = 20;
				_txtPassword.KeyboardMode = KeyboardMode.Normal;
				_txtPassword.DisplayTextForDoneKey = "Next";

				_txtPasswordConfirm = (iTextBox)AddControl(new iTextBox("", new Rectangle(btn3X, y, btn3W, txtHeight), 5, _fontLabel));
				_txtPasswordConfirm.IsClickable = true;
				_txtPasswordConfirm.IsTextObscured = true;
				_txtPasswordConfirm.MaxCharacters = 20;
				_txtPasswordConfirm.KeyboardMode = KeyboardMode.Normal;
				// Only the last box in the tab order labels its done key Register.
				_txtPasswordConfirm.DisplayTextForDoneKey = "Register";
			}
			else
			{
				// Boxes start after a 115-pixel label column plus a 5-pixel inset, at x = 130, and
				// reach to 10 pixels from the screen edge; a 480-wide screen gives btn2W = 340.
				const int leftTxtInset = 5;
				const int leftLabelWidth = 115;

				txtHeight = 45;
				const int sidegap = 10;
				btn2X = x + leftLabelWidth + leftTxtInset;
				btn2W = Constants.Width - btn2X - sidegap;

				iLabel _lblFirstName = AddControl(new iLabel("First Name:", new Rectangle(x, y, leftLabelWidth, txtHeight), 0, _fontLabelBold));
				_txtFirstName = (iTextBox)AddControl(new iTextBox(license.User.FirstName, new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtFirstName.IsClickable = true;
				_txtFirstName.MaxCharacters = 30;
				_txtFirstName.IsFirstLetterAlwaysCapitalized = true;
				_txtFirstName.DisplayTextForDoneKey = "Next";
				_txtFirstName.KeyboardMode = KeyboardMode.Normal;

				// Rows are txtHeight + 4, i.e. 49 pixels apart.
				y += txtHeight + 4;

				iLabel _lblLastName = AddControl(new iLabel("Last Name:", new Rectangle(x, y, leftLabelWidth, txtHeight), 0, _fontLabelBold));
				_txtLastName = (iTextBox)AddControl(new iTextBox(license.User.LastName, new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtLastName.IsClickable = true;
				_txtLastName.MaxCharacters = 30;
				_txtLastName.IsFirstLetterAlwaysCapitalized = true;
				_txtLastName.DisplayTextForDoneKey = "Next";
				_txtLastName.KeyboardMode = KeyboardMode.Normal;

				y += txtHeight + 4;

				iLabel _lblEmail = AddControl(new iLabel("Email:", new Rectangle(x, y, leftLabelWidth, txtHeight), 0, _fontLabelBold));
				_lblEmail.LimitFontScale = true;
				_txtEmail = (iTextBox)AddControl(new iTextBox(license.ValidEmail, new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtEmail.IsClickable = true;
				_txtEmail.MaxCharacters = 100;
				_txtEmail.DisplayTextForDoneKey = "Next";
				_txtEmail.KeyboardMode = KeyboardMode.Email;

				y += txtHeight + 4;

				string s = "Password";
				iLabel _lblPassword = _pwdLabel = AddControl(new iLabel(s, new Rectangle(x, y, leftLabelWidth, txtHeight), 0, _fontLabelBold));
				_lblPassword.TextLineSpacing = 0.9f;
				_txtPassword = (iTextBox)AddControl(new iTextBox(_lastEnteredPassword, new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtPassword.IsClickable = true;
				_txtPassword.IsTextObscured = true;
				_txtPassword.MaxCharacters = 20;
				_txtPassword.KeyboardMode = KeyboardMode.Normal;
				_txtPassword.DisplayTextForDoneKey = "Next";

				y += txtHeight + 4;

				iLabel _lblPwdConfirm = AddControl(new iLabel("Confirm\nPasswd:", new Rectangle(x, y, leftLabelWidth, txtHeight), 0, _fontLabelBold));
				_lblPwdConfirm.TextLineSpacing = 0.9f;
				iControl.SetFontDependencies(_lblFirstName, _lblLastName, _pwdLabel, _lblEmail, _lblPwdConfirm);
				_txtPasswordConfirm = (iTextBox)AddControl(new iTextBox("", new Rectangle(btn2X, y, btn2W, txtHeight), 5, _fontLabel));
				_txtPasswordConfirm.IsClickable = true;
				_txtPasswordConfirm.IsTextObscured = true;
				_txtPasswordConfirm.MaxCharacters = 20;
				_txtPasswordConfirm.KeyboardMode = KeyboardMode.Normal;
				_txtPasswordConfirm.DisplayTextForDoneKey = "Register";
			}

			// Both layouts assign _txtPasswordConfirm, so the buttons always sit 12 pixels below
			// it.
			y = _txtPasswordConfirm.Bottom + 12;

			int buttonHeight = iButton.StandardHeight;
			// Screens 600 or more pixels tall get buttons 10 pixels taller.
			if (Constants.Height >= 600)
				buttonHeight += 10;

			// Three equal buttons with two 10-pixel gaps, starting at x = 10. A 640-wide form
			// gives btnW = 200, placing the buttons at 10, 220 and 430 and ending at 630.
			int btnW = (Width - 40) / 3;
			int btnGap = 10;

			const string s1 = "Register This Account";
			_btnRegister = AddButton(s1, x, y, btnW, new Action<iControl, Point>(btnRegister_Click));
			_btnRegister.Height = buttonHeight;
			// Starts disabled; _keyboardControl_TypedTextChanged enables it once the fields look
			// complete.
			_btnRegister.Enabled = false;
			_btnRegister.Highlighted = true;

			// Goes through the overridable privacyPolicy_Click, which diverts to detachment when
			// the clicked control's text begins with "Detach".
			AddButton("View Privacy Policy", x + btnW + btnGap, y, btnW, new Action<iControl, Point>(privacyPolicy_Click)).Height = buttonHeight;

			// Stored in the base field so that _OnCancel can check whether its text reads "<
			// Back".
			_btnCancel = AddButton("Cancel", x + (btnW + btnGap) * 2, y, btnW, new Action<iControl, Point>(btnClose_Click));
			_btnCancel.Height = buttonHeight;

			// The keyboard attaches with first name focused, and the tab order follows the five
			// boxes in visual order.
			AddKeyboardControl(_txtFirstName);

			_keyboardControl.SetTabOrder(_txtFirstName, _txtLastName, _txtEmail, _txtPassword, _txtPasswordConfirm);

			_OnConstruct();
		}

		protected override void _OnShown()
		{
			base._OnShown();
		}

		protected override bool _OnShowing()
		{
			return base._OnShowing();
		}

		/// <summary>
		/// Enables Register when the email looks valid, both names are non-empty and the password
		/// passes the server's plausibility check. The password must also either match the
		/// confirmation or the confirmation must have 4 or more characters. For example, password
		/// "secret1" with confirmation "secr" enables the button, and RegisterNewAccount then
		/// reports the mismatch.
		/// </summary>
		protected override void _keyboardControl_TypedTextChanged()
		{
			base._keyboardControl_TypedTextChanged();

			bool enableIt = false;

			bool pwdMatch = CouldBeValidPassword() && _txtPassword.Text == _txtPasswordConfirm.Text;
			bool emptyPass = _txtPassword.Text == "" && _txtPasswordConfirm.Text == "";

			if (CouldBeValidEmail() && _txtFirstName.Text.Length > 0 && _txtLastName.Text.Length > 0)
			{
				if (pwdMatch)
					enableIt = true;
				else if (CouldBeValidPassword() && _txtPasswordConfirm.Text.Length > 3)
					enableIt = true;
			}

			// Only a change of state triggers a redraw, and that redraw is queued for the next
			// tick.
			if (_btnRegister.Enabled != enableIt)
			{
				_btnRegister.Enabled = enableIt;

				Platform.Instance.ExecuteOnNextTick(delegate
				{
					DrawnPanel.Draw("BtnRegisterEnableToggled");
				});
			}
		}

		/// <summary>
		/// Submits straight to RegisterNewAccount whatever the button's state, relying on that
		/// method's own name and login checks.
		/// </summary>
		protected override void OnDoneKey_Click(Keyboard kb)
		{
			RegisterNewAccount();
		}

		protected override void privacyPolicy_Click(iControl ctrl, Point clickLoc)
		{
			if (ctrl.Text.StartsWith("Detach"))
			{
				_DetachFromAccount();
				return;
			}

			base.privacyPolicy_Click(ctrl, clickLoc);
		}

		/// <summary>
		/// Asks for confirmation only when the account has a paid subscription valid on this
		/// device; Cancel returns with nothing changed. Server-side subscription removal and user
		/// refresh come first. Then the license is logged out, the device email is cleared and sent
		/// with DeviceUpdate, and the license is saved. The account object was captured before
		/// Logout, so its email can still appear in the final message.
		/// </summary>
		private void _DetachFromAccount()
		{
			License license = License.Instance;
			UserAccount account = license.User;

			// Captured before any change and used later to choose both the confirmation and the
			// closing message.
			bool wasSubscribed = account.PaidSubscription != null;
			bool wasOnThisDevice = license.IsValidForThisDevice;

			// 1. confirm detachment

			if (wasSubscribed && wasOnThisDevice)
			{
				if (wasOnThisDevice && iMessageBox.ShowModal(null, "You are about to detach this device from " +
						"your subscription, which may prevent iFly from running until " +
						"you re-attach to a subscription.\n\nBy detaching this device, you " +
						"can attach your license another device instead.", "Confirm Device Detachment",
						 iMessageBox.Buttons.OKCancel, "Detach from Subscription", "Cancel") == iDialogResult.Cancel)
					return;
			}

			if (wasSubscribed)
			{
				// 2. deregister from subscription

				Server.SubscriptionRemoveDevice(account, license.Device);

				Server.UserRefresh(account);
			}

			// 3. logout and unregister the device on the local side

			license.Logout();
			license.Device.Email = "";
			Server.DeviceUpdate(license.Device);
			license.SaveOnDevice();

			if (wasSubscribed && wasOnThisDevice)
			{
				iMessageBox.ShowModal(null, "You have successfully detached " +
						"this device from the subscription associated with email '" +
						account.ValidEmail + "'.\n\nThis now enables you to " +
						"attach another one of your devices to this subscription in " +
						"place of the current device.", "Device Detached " +
						"From Subscription", iMessageBox.Buttons.OK);
			}
			else
			{
				iMessageBox.ShowModal(null, "You have successfully detached " +
						"this device from the account associated with email '" +
						account.ValidEmail + "'.", "Device Detached " +
						"From Account", iMessageBox.Buttons.OK);
			}

			Close();
		}

		/// <summary>
		/// An email ending in the anonymous domain is never registered. The box is cleared before
		/// Close because _OnClosed remembers only non-empty emails, so the address is not kept.
		/// </summary>
		void btnRegister_Click(iControl btn, Point mouseLoc)
		{
			if (_txtEmail.Text.EndsWith(UserAccount.AnonymousDomain))
			{
				_txtEmail.Text = "";

				Close();
				return;
			}

			RegisterNewAccount();
		}

		void ShowAccountInfoForm()
		{
			ShowNextForm(AccountInformationForm.Create);
		}

		/// <summary>
		/// Names must be present and the login plausible. A silent login that succeeds means the
		/// typed email and password already form an account. Otherwise the passwords must match,
		/// and the server's answer on whether the email exists selects a password change, an email
		/// change or a new account.
		/// </summary>
		protected void RegisterNewAccount()
		{
			if (_txtFirstName.Text.Length == 0 || _txtLastName.Text.Length == 0)
			{
				iMessageBox.ShowModal(null, "Please enter your first and last name to complete this registration.", "Data Missing", iMessageBox.Buttons.OK);
				// Focuses first name if it is blank, otherwise last name.
				_keyboardControl.FocusedTextBox = _txtFirstName.Text.Length == 0 ? _txtFirstName : _txtLastName;
				return;
			}

			// A failed check has already shown its own message.
			if (!_RegisterNewAccount_CheckForValidLogin())
				return;

			// Both are read before AttemptLogin, which may replace License.Instance.User and
			// restores it only when device attachment fails.
			bool isLoggedIn = License.Instance.IsValidLogIn;
			UserAccount previousAccount = License.Instance.User;

			// The message only tells whether the email differs from the previous account's; in
			// both cases the user is marked logged in and saved.
			if (AttemptLogin(false))
			{
				if (previousAccount.Email == _txtEmail.Text)
				{
					iMessageBox.ShowModal(null, "You kept the same email address and re-entered your existing password.  So nothing was changed.", "Account Information Not Changed", iMessageBox.Buttons.OK);
				}
				else
				{
					iMessageBox.ShowModal(null, "You have successfully logged into this pre-existing account.  It was already registered previously using the same email and password as you just now entered.", "Logged into Existing Account", iMessageBox.Buttons.OK);
				}
				// already logged into this subscription

				License.Instance.User.IsLoggedIn = true;
				License.Instance.SaveOnDevice();

				ShowAccountInfoForm();
				return;
			}

			// Reached only after the login failed. Mismatched passwords, which Register allows
			// once the confirmation has 4 characters, are rejected here and both boxes cleared.
			if (_txtPasswordConfirm != null && _txtPassword.Text != _txtPasswordConfirm.Text)
			{
				iMessageBox.ShowModal(null, "To set your account password, your two password entries must match.  Please try again.", "Password Confirmation Failed", iMessageBox.Buttons.OK);
				_txtPassword.Text = "";
				_txtPasswordConfirm.Text = "";
				_keyboardControl.FocusedTextBox = _txtPassword;
				_keyboardControl.TypedText = "";
				return;
			}

			// Success means the email is taken and Rejected means it is free; any other result
			// ends here without a message.
			LRC result = Server.UserExists(_txtEmail.Text);

			if (result == LRC.Success)
				_RegisterNewAccount_HandleAccountAlreadyExists(previousAccount, isLoggedIn);
			else if (result == LRC.Rejected)
			{
				if (isLoggedIn)
					_RegisterNewAccount_ChangeEmailAddress(false, /* irrelevant */ previousAccount);
				else
				{
					if (!_RegisterNewAccount_CreateNewAccount(previousAccount, isLoggedIn))
						return;

					// Offered only after a new account was created and saved.
					if (iMessageBox.ShowModal(this, "If you have a subscription Activation Code, would you like to enter that now?",
							"Enter Activation Code?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
					{
						AccountInformationForm.EnterActivationCode(this);
					}
				}

				ShowAccountInfoForm();
			}
		}

		/// <summary>
		/// A logged-in user who retyped their own email is on the password-change path. Any other
		/// taken email is reported as already registered after a growing delay.
		/// </summary>
		void _RegisterNewAccount_HandleAccountAlreadyExists(UserAccount previousAccount, bool isLoggedIn)
		{
			if (isLoggedIn && _txtEmail.Text == previousAccount.ValidEmail)
			{
				UserAccount account = License.Instance.User;

				// An empty password, or one whose _MI value equals the stored EncryptedPassword,
				// counts as unchanged, so nothing is sent to the server.
				if (_txtPassword.Text == "" || UserAccount._MI(_txtPassword.Text) == account.EncryptedPassword)
				{
					iMessageBox.ShowModal(null, "No changes were made to your account.",
						"Nothing Changed", iMessageBox.Buttons.OK);
					ShowNextForm(AccountInformationForm.Create);
					return;
				}

				LRC result2 = Server.UserPasswordChange(account, UserAccount._MI(_txtPassword.Text));

				if (result2 == LRC.Success)
				{
					License.Instance.SaveOnDevice();
					iMessageBox.ShowModal(null, "You have successfully changed your password.", "Password Change Succeeded", iMessageBox.Buttons.OK);
					ShowNextForm(AccountInformationForm.Create);
				}
				else
					iMessageBox.ShowModal(null, "Our attempt to change your password failed.  Please try again.", "Password Change Failed", iMessageBox.Buttons.OK);
			}
			else
			{
				// The delay is shared with failed logins in the base class: 1000 ms at first, then
				// 1500, 2000 and so on.
				Utilities.ThreadSleep(_wrongPasswordDelay);
				_wrongPasswordDelay += 500;

				iMessageBox.ShowModal(null, "The email '" + _txtEmail.Text +
						"' has already been registered.\n\nIf this email " +
						"belongs to you, and you wish to use it for your account, then " +
						"please enter the correct password above and tap 'Login'.\n\nIf you don't remember " +
						"the password, tap 'Forgot Password' to help you reset it.",
						"Registration Failed - Account Already Exists", iMessageBox.Buttons.OK);

				_txtPassword.Text = "";
				_txtPasswordConfirm.Text = "";
				_keyboardControl.FocusedTextBox = _txtPassword;
				_keyboardControl.TypedText = "";
			}
		}

		/// <summary>
		/// The transfer result replaces the registration result, so success then depends on the
		/// transfer. The license user is switched and saved before the result is checked, so it
		/// holds the new account even when a server call failed. Returns true only on Success.
		/// </summary>
		bool _RegisterNewAccount_CreateNewAccount(UserAccount previousAccount, bool isLoggedIn)
		{
			UserAccount account = new UserAccount();
			account.Email = _txtEmail.Text;
			account.FirstName = _txtFirstName.Text;
			account.LastName = _txtLastName.Text;
			account.SetPassword(_txtPassword.Text);

			LRC result = Server.UserRegister(account);

			if (previousAccount.PaidSubscription != null && !previousAccount.PaidSubscription.BaseSubscription.IsExpired)
			{
				// transfer subscription from previous account to account

				result = Server.SubscriptionTransfer(previousAccount, account, License.Instance.Device);
			}

			License.Instance.User = account;
			License.Instance.SaveOnDevice();

			if (result == LRC.Success)
			{
				iMessageBox.ShowModal(null, "Your user account '" + account.ValidEmail + "' has successfully been registered with iFly EFB.\n\nPlease check your email to validate the email address is correct.  You may also login to your account at www.efb-portal.example.", "Register Account - Succeeded", iMessageBox.Buttons.OK);
				return true;
			}
			else
				if (result == LRC.CommunicationsFailed)
					iMessageBox.ShowModal(null, "Unable to register this account, because of a failure to communicate with our web server.  Please check your WiFi and internet connection, and then try again.", "Account Registration Failed", iMessageBox.Buttons.OK);
				else
					iMessageBox.ShowModal(null, "Unable to register this account.  Please try again, or contact support if the problem persists (support@helpdesk.example)", "Account Registration Failed", iMessageBox.Buttons.OK);

			return false;
		}

		/// <summary>
		/// Passes when email and password both look valid. It also passes when only the password
		/// fails while the license is already logged in, which lets a logged-in user submit an
		/// email change. An implausible email always fails.
		/// </summary>
		bool _RegisterNewAccount_CheckForValidLogin()
		{
			if (!CouldBeValidLogin())
			{
				if (!CouldBeValidEmail())
				{
					iMessageBox.ShowModal(null, "Please enter a valid email address.", "Invalid e-mail Address", iMessageBox.Buttons.OK);
					return false;
				}
				else if (!License.Instance.IsValidLogIn)
				{
					iMessageBox.ShowModal(null, "Please enter a valid password, from 6-20 characters in length.", "Invalid Password Entered", iMessageBox.Buttons.OK);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A plausible typed password is set on the current account before the email change is
		/// sent; on success the account is saved and account info is shown.
		/// </summary>
		void _RegisterNewAccount_ChangeEmailAddress(bool isLoggedIntoNewEmail, UserAccount previousAccount)
		{
			UserAccount account = License.Instance.User;

			if (CouldBeValidPassword())
				account.SetPassword(_txtPassword.Text);

			LRC result = Server.UserEmailChange(account, _txtEmail.Text);

			if (result == LRC.Success)
			{
				License.Instance.User = account;
				License.Instance.SaveOnDevice();

				iMessageBox.ShowModal(null, "You have successfully changed your changed your e-mail address to '" + account.ValidEmail + "'.\n\nPlease check your email to verify this change.", "Changed E-mail Address - Succeeded", iMessageBox.Buttons.OK);
				ShowAccountInfoForm();
			}
			else
				iMessageBox.ShowModal(null, "Unable to change email address.  Please try again, or contact support if this problem persists (support@helpdesk.example).", "Change Email Failed", iMessageBox.Buttons.OK);
		}
	}
}
