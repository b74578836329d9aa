using System;

namespace Business.Logic
{
    /// <summary>
    /// Google asked for account recovery options during sign-in instead of letting the login through.
    /// </summary>
    public class AccountsRecoveryPromptException : Exception
    {
        public AccountsRecoveryPromptException()
            : base("Google asks to confirm the account's recovery options. Sign in once in a browser, then try again.")
        {
        }
    }
}
