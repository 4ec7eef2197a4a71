/*
 * WCF service contract with two operations: a true/false credential check on user name, domain and
 * password, and a string SIP URI lookup by user name.
 */
using System.ServiceModel;

namespace DRANOTRA.Kernel.Common.AD.Contracts
{
    [ServiceContract]
    public interface IAuthenticationService
    {
        [OperationContract]
        bool AuthenticateAgainstAD(string userName, string domain, string password);

        [OperationContract]
        string GetUserSIPUri(string userName);
    }
}
