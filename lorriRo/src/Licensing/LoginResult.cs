/*
 * Records one login attempt. The constructor stores the entered email, password and local security
 * token and runs the Server format checks on the email and password. OnLoginAttempted then records
 * the server's answer. The other properties are derived from that state: a login counts as
 * successful only when an account was stored, a communications failure is reported only after an
 * attempt was recorded, and the password match is left to the account itself. Until
 * OnLoginAttempted has run, WereCommunicationsAttempted and DidCommuincationsFail are both false.
 */
using global::System;
using UserAccount = lorriRo.Licensing.UserAccount;

namespace lorriRo.Licensing
{
    /// <summary>
    /// Result of a Login attempt.
    /// </summary>
    internal class LoginResult
    {
        private bool _wereCommunicationsAttempted;
        private bool _didCommunicationsSucceed;
        public bool IsFleetAccountFull;

        public String EnteredEmail { get; private set; }

        public String EnteredPasswordEncrypted { get; private set; }

        public String LocalSecurityToken { get; private set; }

        public Boolean CouldEmailBeValid { get; private set; }

        public Boolean CouldPasswordBeValid { get; private set; }

        /// <summary>
        /// Both format checks must pass; either one failing makes the whole login invalid before
        /// any server contact.
        /// </summary>
        public Boolean CouldLoginBeValid { get { return CouldEmailBeValid && CouldPasswordBeValid; } }


        /// <summary>
        /// Outcome of response.
        /// </summary>
        public Boolean DoesUserAccountExist { get; private set; }

        public UserAccount Account{ get; private set; }

        public Boolean WasLoginSuccessful { get { return Account != null; } }

        /// <summary>
        /// Were communications ever attempted?
        /// </summary>
        public Boolean WereCommunicationsAttempted { get { return _wereCommunicationsAttempted; } }

        /// <summary>
        /// Both flags start false, so without the attempted flag this would report failure before
        /// anything was sent.
        /// </summary>
        public Boolean DidCommuincationsFail { get { return _wereCommunicationsAttempted && !_didCommunicationsSucceed; } }

        /// <summary>
        /// Easily determine if the entered password matches the password for the found
        /// user account.
        /// </summary>
        public Boolean DoesPasswordMatch
        {
            get
            {
                // With no account this is false; otherwise the account compares the entered
                // password exactly as it was stored by the constructor.
                if (Account != null && Account.CheckEnteredPassword(EnteredPasswordEncrypted) == true) return true;
                return false;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public LoginResult(String email, String password, string securityToken)
        {
            EnteredEmail = email;
            EnteredPasswordEncrypted = password;
            LocalSecurityToken = securityToken;
            CouldEmailBeValid = lorriRo.Licensing.Server.CouldBeValidEmail(email);
            CouldPasswordBeValid = lorriRo.Licensing.Server.CouldBeValidPassword(password);
        }


        public override String ToString()
        {
            return "Login[" + EnteredEmail + ", " + (WasLoginSuccessful ? "Success" : "Failed") + "]";
        }


        public void OnLoginAttempted(LRC commResponse, Boolean doesAccountExist, UserAccount account)
        {
            // Any LRC value other than CommunicationsFailed counts as successful communication.
            _didCommunicationsSucceed = (commResponse != LRC.CommunicationsFailed);

            // When communications fail, DoesUserAccountExist and Account keep their earlier values
            // (false and null on a first call), so WasLoginSuccessful stays false.
            if (_didCommunicationsSucceed == true)
            {
                DoesUserAccountExist = doesAccountExist;
                Account = account;

                // The account's flags are updated and the license is saved on the device only when
                // an account came back.
                if (account != null)
                {
                    account.ExistsOnServer = doesAccountExist;
                    account.IsLoggedIn = true;
                    License.Instance.SaveOnDevice();
                }
            }

            // Set last and set on both paths, so a failed attempt still counts as attempted.
            _wereCommunicationsAttempted = true;
        }
    }
}
