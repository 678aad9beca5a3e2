/*
 * Shared base for the license and account screens. It builds each form through the abstract
 * OnConstruct, carries email and password between forms in static fields, and holds the login
 * flow. While one of these forms is shown, no-license shutdown enforcement is paused, and it
 * restarts on close. ShowNextForm closes the current form and opens the next on a later tick.
 * AttemptLogin checks the typed credentials against the current login or the server, then attaches
 * the device, and restores the previous user if attaching fails.
 */
using System;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Licensing;

namespace lorriRo.Forms
{
	internal abstract class BaseLicenseForm : iForm
	{
		public static bool UseTestInfo = false;
		public static bool AutoConfirmPurchase = false;
		public static bool IsRegisteringNew = false;

		/// <summary>
		/// When set, a successful login skips the follow-up navigation, and an unknown account is
		/// reported as an invalid password.
		/// </summary>
		protected bool _isAttemptingToChangeAccount;

		protected iTextBox _txtEmail;
		protected iTextBox _txtPassword;
		protected iTextBox _txtPasswordConfirm;

		protected iButton _btnCancel;

		/// <summary>
		/// Static so the values outlive a form: written in _OnClosed and read when the next license
		/// form fills its boxes.
		/// </summary>
		protected static string _lastEnteredEmail = null;
		protected static string _lastEnteredPassword = null;

		/// <summary>
		/// Milliseconds to wait before reporting a wrong password; each failure adds 500, and
		/// nothing here lowers it.
		/// </summary>
		protected static int _wrongPasswordDelay = 1000;

		/// <summary>
		/// Latest server login result; set back to null when the device cannot be attached.
		/// </summary>
		internal static LoginResult s_Login;

		/// <summary>
		/// Holds a single pending factory that _ShowNextFormNow consumes.
		/// </summary>
		static Func<iForm> s_NextFormCreationMethod;

		/// <summary>
		/// OnConstruct runs inside this constructor, so derived constructor bodies run only after
		/// the controls exist.
		/// </summary>
		protected BaseLicenseForm(IForm owner)
			: base(owner, true)
		{
			OnConstruct();
		}

		protected override string _BaseTypeName { get { return "BaseLicenseForm"; } }

		protected abstract void OnConstruct();

		/// <summary>
		/// The email of a logged-in, non-anonymous user takes priority over the remembered one, and
		/// null leaves the box as built. If the email box has keyboard focus, the typed text is
		/// synced as well.
		/// </summary>
		protected override bool _OnShowing()
		{
			if (_txtEmail != null)
			{
				string email = _lastEnteredEmail;

				if (License.Instance.User != null && !License.Instance.User.IsAnonymous)
					email = License.Instance.ValidEmail;

				if (email != null)
				{
					_txtEmail.Text = email;
					if (_keyboardControl != null && _keyboardControl.FocusedTextBox == _txtEmail)
						_keyboardControl.TypedText = email;
				}
			}

			return base._OnShowing();
		}

		protected override void _OnShown()
		{
			base._OnShown();

			License.PauseNoLicenseShutdownEnforcement();
		}

		/// <summary>
		/// Only a non-empty email is remembered, but the password is stored even when empty.
		/// Enforcement restarts after base cleanup.
		/// </summary>
		protected override void _OnClosed()
		{
			if (_txtEmail != null)
				if (!string.IsNullOrEmpty(_txtEmail.Text))
					_lastEnteredEmail = _txtEmail.Text;

			if (_txtPassword != null)
				_lastEnteredPassword = _txtPassword.Text;

			base._OnClosed();

			License.StartNoLicenseShutdownEnforcement(false);
		}

		protected bool CouldBeValidLogin()
		{
			return _txtEmail != null && _txtPassword != null &&
				Server.CouldBeValidLogin(_txtEmail.Text, _txtPassword.Text);
		}

		protected bool CouldBeValidPassword()
		{
			return _txtPassword != null && Server.CouldBeValidPassword(_txtPassword.Text);
		}

		protected bool CouldBeValidEmail()
		{
			return _txtEmail != null && Server.CouldBeValidEmail(_txtEmail.Text);
		}

		/// <summary>
		/// Returning true marks the back press as handled.
		/// </summary>
		public override bool HandleBackButton()
		{
			_OnCancel();
			return true;
		}

		protected void btnClose_Click(iControl btn, Point mouseLoc)
		{
			_OnCancel();
		}

		/// <summary>
		/// If Cancel's text starts with "&lt; Back", the form navigates to account info when logged
		/// in and to the login screen otherwise; in any other case it closes with OK.
		/// </summary>
		protected virtual void _OnCancel()
		{
			if (_btnCancel != null && _btnCancel.Text.StartsWith("< Back"))
			{
				if (License.Instance.IsValidLogIn)
					ShowNextForm(AccountInformationForm.Create);
				else
					ShowNextForm(LicenseLoginForm.Create);
				return;
			}

			iDialogResult = iDialogResult.OK;
			Close();
		}

		protected virtual void privacyPolicy_Click(iControl ctrl, Point clickLoc)
		{
			ShowPrivacyPolicy();
		}

		protected void ShowPrivacyPolicy()
		{
			PrivacyStatementForm.Create().ShowDialog();
		}

		protected void SetTestInfo()
		{
		}

		/// <summary>
		/// The factory is stored and scheduled before Close, so the next form opens on a later
		/// tick, after this one has closed.
		/// </summary>
		protected void ShowNextForm(Func<iForm> creationMethod)
		{
			s_NextFormCreationMethod = creationMethod;
			CurrentState.AviationMap.ExecuteOnNextTick(_ShowNextFormNow);
			Close();
		}

		/// <summary>
		/// The factory is cleared before ShowDialog, so when ShowNextForm was called twice before
		/// the tick, the second run finds null and opens nothing.
		/// </summary>
		static void _ShowNextFormNow()
		{
			if (s_NextFormCreationMethod != null)
			{
				iForm form = s_NextFormCreationMethod();
				s_NextFormCreationMethod = null;

				if (form != null)
					form.ShowDialog();
			}
		}

		/// <summary>
		/// Skips the server when the email matches the logged-in account and the typed password's
		/// _MI value equals that account's non-empty EncryptedPassword.
		/// </summary>
		protected bool _IsAlreadyLoggedIn()
		{
			License license = License.Instance;

			if (license.IsValidLogIn && _txtEmail != null && _txtEmail.Text == license.User.ValidEmail
				&& license.User.EncryptedPassword != "" && _txtPassword != null &&
			UserAccount._MI(_txtPassword.Text) == license.User.EncryptedPassword)
				return true;

			return false;
		}

		/// <summary>
		/// The previous user is kept so it can be restored if AttachDeviceToAccount fails; the
		/// result is true only when both the login and the attachment succeed.
		/// </summary>
		protected bool AttemptLogin(bool showFeedback)
		{
			UserAccount prevUser = License.Instance.User;

			bool success = _AttemptLogin(showFeedback);

			if (success)
			{
				bool attachSuccess = License.Instance.AttachDeviceToAccount(prevUser, License.Instance.User);

				if (!attachSuccess)
				{
					s_Login = null;
					License.Instance.User = prevUser;
				}

				return attachSuccess;
			}

			return false;
		}

		/// <summary>
		/// Returns false on communication failure, a wrong password, a full fleet account, an
		/// unknown email or implausible input. Messages appear only when showFeedback is set, apart
		/// from the unknown-account case while changing accounts. An unknown email can queue the
		/// registration form.
		/// </summary>
		bool _AttemptLogin(bool showFeedback)
		{
			if (_IsAlreadyLoggedIn())
				return true;

			string email = _txtEmail.Text;

			if (CouldBeValidLogin())
			{
				s_Login = Server.UserLogin(_txtEmail.Text, UserAccount._MI(_txtPassword.Text), "");

				if (s_Login.DidCommuincationsFail)
				{
					if (showFeedback)
						iMessageBox.ShowModal(null, "Failed to login, as the Server seems unreachable.  Please check your internet and/or WiFi connection and try again.", "Login Failed", iMessageBox.Buttons.OK);
					return false;
				}
				else if (s_Login.Account == null)
				{
					if (s_Login.DoesUserAccountExist)
					{
						if (showFeedback)
						{
							if (s_Login.IsFleetAccountFull)
								iMessageBox.ShowModal(null, "No more devices can be registered for this Fleet Account.  Before you can add more devices to this account, you must deregister existing devices, or purchase more seats for this account.", "Fleet Account Full", iMessageBox.Buttons.OK);
							else
							{
								Utilities.ThreadSleep(_wrongPasswordDelay);
								_wrongPasswordDelay += 500;

								_keyboardControl.FocusedTextBox = _txtPassword;
								_keyboardControl.TypedText = "";

								iMessageBox.ShowModal(null, "Your login attempt has failed, as the password you entered appears to be incorrect.  Please try again, or if you have forgotten your password, select 'Forgot Password' to help you reset the password.", "Login Failed", iMessageBox.Buttons.OK);
							}
						}
					}
					else
					{
						// does not exist
						if (_isAttemptingToChangeAccount)
							iMessageBox.ShowModal(null, "Invalid Password entered, please try again.", "Invalid Password", iMessageBox.Buttons.OK);
						else
						{
							if (showFeedback)
							{
								if (iMessageBox.ShowModal(null, "Your login attempt has failed, as the email address '" +
									email + "' has not yet been registered for an iFly EFB account.\n\nWould you like to register " +
									"this email for a new account now?",
									"Login Failed", iMessageBox.Buttons.YesNo, "Create New Account", "No thanks") == iDialogResult.Yes)
								{
									ShowNextForm(AccountRegistrationForm.Create);
								}
							}
						}
					}

					return false;
				}

				// logged in successfully

				License.Instance.User = s_Login.Account;
				// The new user is saved before AttemptLogin attempts the device attachment.
				License.Instance.SaveOnDevice();

				if (!_isAttemptingToChangeAccount)
				{
					if (showFeedback)
					{
						License.IsAttemptingToObtainLicense = true;

						CurrentState.AviationMap.ExecuteOnNextTick(_AfterLogin);
					}
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Waits for any open message box by retrying every 0.4 seconds, then opens account info;
		/// the finally clears IsAttemptingToObtainLicense even if that throws.
		/// </summary>
		void _AfterLogin()
		{
			if (iForm.CurrentModalForm is MessageBox)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(0.4), _AfterLogin);
				return;
			}

			try
			{
				ShowNextForm(AccountInformationForm.Create);
			}
			finally
			{
				License.IsAttemptingToObtainLicense = false;
			}
		}
	}
}
