using DRANOTRA.Kernel.Common.AD.Contracts;

namespace DRANOTRA.Kernel.AD.Authentication.Service
{
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// Validates the credentials against AD.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="password">The password.</param>
        public bool AuthenticateAgainstAD(string userName, string domain, string password)
        {
            // Returns false rather than throwing when the bind fails, the lookup fails or the
            // account is not found.
            if (ADValidator.IsLoginValid(userName, domain, password))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the user SIP URI.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        public string GetUserSIPUri(string userName)
        {
            // Returns null when no account matches or the account has no primary SIP address.
            return ADValidator.GetUserSIPUri(userName);
        }

    }
}
