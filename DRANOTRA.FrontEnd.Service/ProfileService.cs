/*
 * Exposes the server's device and service capabilities, its device policy, and a directory
 * credential check as web operations. GetServiceProfile builds the profile from static
 * Capabilities values with no authentication. GetProfile returns the same profile, but only after
 * the request's credentials pass the directory check. CheckClientCredentials runs that check and
 * returns nothing. Both checking operations read domain, user name and password from the current
 * request, open a per-call net.tcp channel to the ADAuthenticationServer endpoint, and close or
 * abort it in a finally block.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using DRANOTRA.Common.Configuration.DataContracts;
using log4net;
using DRANOTRA.FrontEnd.Service.Helpers;
using System.Reflection;
using AdContracts = DRANOTRA.Kernel.Common.AD.Contracts;
using System.Diagnostics;
using System.Net;

namespace DRANOTRA.FrontEnd.Service
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ProfileService
    {
        /// <summary>
        /// Shared by every per-call instance of the service.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [OperationContract]
        [WebGet(UriTemplate = "serviceprofile", ResponseFormat = WebMessageFormat.Json)]
        public ServiceProfile GetServiceProfile()
        {
            return new ServiceProfile
                       {
                           Capability =  new Capability
                                             {
                                                 DeviceCapabilities = Capabilities.SupportedDevices,
                                                 ServerCapabilities = Capabilities.SupportedServiceCapabilities
                                             },
                           DevicePolicy =  new DevicePolicy
                                               {
                                                   AllowDeviceCredentialsPersistence = Capabilities.AllowDeviceCredentialsPersistence
                                               }
                       };
        }


        [OperationContract]
        [WebGet(UriTemplate = "clientcredentials")]
        public void CheckClientCredentials()
        {
            AdContracts.IAuthenticationService adAuth = null;
            ChannelFactory<AdContracts.IAuthenticationService> cf = null;
            var watch = Stopwatch.StartNew();
            // Initialised because the finally block reads it for the log. If Decode throws, the
            // log still runs, because the watch is nulled only on a false result.
            var userName = string.Empty;
            try
            {
                string domain;
                string password;

                // This overload yields only domain, user name and password. No device data is read
                // here.
                AuthenticationHelper.Decode(WebOperationContext.Current, out domain, out userName, out password);

                // authenticate against AD

                var ep = "net.tcp://" + ConfigurationManager.AppSettings["ADAuthenticationServer"] + "/authentication";

                
                cf = new ChannelFactory<AdContracts.IAuthenticationService>(new NetTcpBinding(),
                                                                       new EndpointAddress(new Uri(ep), new SpnEndpointIdentity(string.Empty)));
                adAuth = cf.CreateChannel();

                // An exception from this call leaves the watch set, so the timing is logged before
                // the exception propagates.
                var success = adAuth.AuthenticateAgainstAD(userName, domain, password);

                if (!success)
                {
                    // The watch is nulled so failed checks skip the timing log.
                    watch.Stop();
                    watch = null;
                    throw new WebFaultException<string>(
                        string.Format("{0} is not authorized against Active Directory. Please check your credentials", userName),
                        HttpStatusCode.Unauthorized);
                }
            }
            finally
            {
                // A faulted channel is aborted with its factory, because Close would throw over
                // the real exception.
                if (adAuth != null && ((ICommunicationObject)adAuth).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                if (watch != null)
                {
                    watch.Stop();
                    log.DebugFormat("Authentication against AD for {0} took {1}", userName, watch.Elapsed.ToString());
                }
            }

        }

        [OperationContract]
        [WebInvoke(UriTemplate = "", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        public ServiceProfile GetProfile()
        {
            AdContracts.IAuthenticationService adAuth = null;
            ChannelFactory<AdContracts.IAuthenticationService> cf = null;
            var watch = Stopwatch.StartNew();
            string userName = string.Empty;
            try
            {
                string domain;
                string password;

                AuthenticationHelper.Decode(WebOperationContext.Current, out domain, out userName, out password);

                // authenticate against AD

                var ep = "net.tcp://" + ConfigurationManager.AppSettings["ADAuthenticationServer"] + "/authentication";


                cf = new ChannelFactory<AdContracts.IAuthenticationService>(new NetTcpBinding(),
                                                                       new EndpointAddress(new Uri(ep), new SpnEndpointIdentity(string.Empty)));
                adAuth = cf.CreateChannel();

                // Only a true result reaches the return below. False throws a 401, and an
                // exception escapes after the channel cleanup.
                var success = adAuth.AuthenticateAgainstAD(userName, domain, password);

                if (!success)
                {
                    // Nulling the watch suppresses the timing log on a 401.
                    watch.Stop();
                    watch = null;
                    throw new WebFaultException<string>(
                        string.Format("{0} is not authorized against Active Directory. Please check your credentials", userName),
                        HttpStatusCode.Unauthorized);
                }

                // Built inside the try, so the finally block closes the channel and logs the
                // timing after the profile is created but before it is returned.
                return new ServiceProfile
                {
                    Capability = new Capability
                    {
                        DeviceCapabilities = Capabilities.SupportedDevices,
                        ServerCapabilities = Capabilities.SupportedServiceCapabilities
                    },
                    DevicePolicy = new DevicePolicy
                    {
                        AllowDeviceCredentialsPersistence = Capabilities.AllowDeviceCredentialsPersistence
                    }
                };
            }
            finally
            {
                if (adAuth != null && ((ICommunicationObject)adAuth).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                if (watch != null)
                {
                    watch.Stop();
                    log.DebugFormat("Authentication against AD for {0} took {1}", userName, watch.Elapsed.ToString());
                }
            }
        }

    }
}
