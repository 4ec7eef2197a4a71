/*
 * Exposes user sign-in sessions by passing each call straight to the static DataAccess layer.
 * GetUserSignInInfo is the only method that reshapes data: it turns stored records into contract
 * SignInInfo objects. SignInUser takes the ticket that UpdateSignInInfo, SignOutUser and
 * GetChannelUri then use as their only key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRANOTRA.Kernel.Common.LiveData.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.DAL;
using SignInInfo = DRANOTRA.Kernel.Common.LiveData.Contracts.DataContracts.SignInInfo;

namespace DRANOTRA.Kernel.LiveData.Service
{
    public class AuthenticationService : IAuthenticationService
    {
        public void SignInUser(string sipUri, string deviceId, DRANOTRA.Common.Configuration.DataContracts.DeviceType deviceType, string ticket, string callbackUri, string deviceVersion)
        {

            DataAccess.SignInUser(sipUri, deviceId, deviceType, ticket, callbackUri, deviceVersion);
        }

        public IEnumerable<SignInInfo> GetUserSignInInfo(string sipUri)
        {
            var userSignInInformation = DataAccess.GetUserSignInInfo(sipUri);
            // The projection is lazy, so DataAccess is queried now but mapping runs on
            // enumeration; Enum.Parse is case-sensitive, also accepts numeric strings, and throws
            // ArgumentException when a stored device type names no DeviceType member. The ticket
            // is not copied into results.
            return userSignInInformation.Select(signInInfo => new SignInInfo
            {
                SipUri = signInInfo.SipUri,
                DeviceId = signInInfo.DeviceId,
                DeviceType = (DRANOTRA.Common.Configuration.DataContracts.DeviceType) Enum.Parse(typeof(DRANOTRA.Common.Configuration.DataContracts.DeviceType), signInInfo.DeviceType),
                CallbackUri = signInInfo.CallbackUri,
                DeviceVersion = signInInfo.DeviceVersion
            });
        }

        public void UpdateSignInInfo(string ticket, string callbackUri)
        {
            DataAccess.UpdateSignInInfo(ticket, callbackUri);
        }

        public void SignOutUser(string ticket)
        {
            DataAccess.SignOutUser(ticket);
        }

        public string GetChannelUri(string ticket)
        {
            return DataAccess.GetChannelUri(ticket);
        }
    }
}
