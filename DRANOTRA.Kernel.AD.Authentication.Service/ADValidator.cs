using System;
using System.Linq;
using System.Text;
using DRANOTRA.Kernel.Common.Log;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace DRANOTRA.Kernel.AD.Authentication.Service
{
    /// <summary>
    /// Helper Class to Validate Password in AD.
    /// </summary>
    class ADValidator
    {
        private static readonly log4net.ILog log = LogManagerWrapper.GetLogger(typeof(ADValidator));

        /// <summary>
        /// Check to see if AD is conscious and that the credentials are valid.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static bool IsLoginValid(string username, string domain, string password)
        {
            log.DebugFormat("Validating Login for {0}", username);
            try
            {
                // The bind uses the caller's own credentials. A wrong password shows up only when the
                // directory is first used, at FindOne below; a domain that cannot be found, at the lookup.
                DirectoryEntry de = new DirectoryEntry("LDAP://" + FriendlyDomainToLdapDomain(domain), username, password);
                //Normally this check would involve querying any object distibuted in the AD
                DirectorySearcher dsearch = new DirectorySearcher(de);
                // The user name is escaped so that characters such as '*' or ')' cannot widen or
                // reshape the filter.
                dsearch.Filter = string.Format("samaccountname={0}", EscapeLdapFilterValue(username));
                dsearch.PropertiesToLoad.Add("cn");
                // Finding the account both confirms the credentials bound and confirms that this
                // sAMAccountName exists.
                SearchResult results = dsearch.FindOne();
                if (results != null)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                // Bad credentials also end up here, so this is logged for ordinary failed logins
                // as well.
                log.Error(string.Format("Error validating validating {0}", username), e);
                // Every failure, including a rejected password, reads as an invalid login.
                return false;
            }
        }

        internal static string GetUserSIPUri(string userName)
        {
            log.DebugFormat("Get SIP for {0}", userName);
            DirectoryEntry de = new DirectoryEntry("LDAP://" + Domain.GetCurrentDomain().Name);

            // Without a search root, the searcher looks in the current domain using the process's
            // identity, not the user's credentials.
            DirectorySearcher dsearch = new DirectorySearcher();
            dsearch.Filter = string.Format("(&(SAMAccountName={0}))", EscapeLdapFilterValue(userName));
            SearchResult results = dsearch.FindOne();
            if (results != null)
            {
                // The attribute is absent for accounts not enabled for SIP, so the count is
                // checked before indexing.
                if (results.Properties["msRTCSIP-PrimaryUserAddress"].Count > 0)
                    return results.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString();
                else
                    return null;
            }
            else
            {
                return null;
            }
        }

        internal static string FriendlyDomainToLdapDomain(string friendlyDomainName)
        {
            log.DebugFormat("Lookup Domain for {0}", friendlyDomainName);
            string ldapDomainName = null;
            try
            {
                DirectoryContext dc = new DirectoryContext(DirectoryContextType.Domain, friendlyDomainName);
                Domain domain = Domain.GetDomain(dc);
                ldapDomainName = domain.Name;
            }
            catch (DirectoryServicesCOMException)
            {
                // The failure reaches the caller, which reads it as an invalid login.
                throw;
            }
            return ldapDomainName;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            // Escaping turns one character into three, so the output can reach three times the
            // input length.
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Each listed character becomes a backslash and two hex digits. For example, "a*b"
                // becomes "a\2ab".
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

    }
}
