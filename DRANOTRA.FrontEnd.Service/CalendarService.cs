/*
 * Exposes two JSON POST operations that check the caller's Active Directory credentials through a
 * remote authentication service and then forward the query to a remote calendar service over
 * net.tcp. Each call builds its own channel factories from addresses in appSettings, closes them
 * in finally blocks, and logs at debug level how long each remote step took. GetCalendar returns
 * an empty list when the calendar capability is off, and otherwise maps the results into
 * Appointment objects. GetMeetingTimesWithinDays has no capability check and turns any
 * authentication failure into a web fault before the calendar call.
 */
namespace DRANOTRA.FrontEnd.Service
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Web;
    using DRANOTRA.Common.Configuration.DataContracts;
    using DRANOTRA.Common.DataContracts;
    using DRANOTRA.FrontEnd.Service.Helpers;
    using DRANOTRA.Kernel.Common.AD.Contracts;
    using System.Net.Sockets;
    using DRANOTRA.Kernel.Common.Calendar.Contracts;
    using log4net;
    using System.Reflection;
    #endregion
    #region Service Contracts

    /// <summary>
    /// PerCall gives each request a fresh instance, so the methods share nothing but the static
    /// logger.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    public class CalendarService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        #region CalendarService JsonStackService

        /// <summary>
        /// Reached as a POST to getcalendar with a JSON CalendarQuery body; the result is
        /// serialized back as a JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getcalendar", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public IEnumerable<Appointment> GetCalendar(CalendarQuery query)
        {
            // The capability check comes before authentication, so with calendar support off the
            // caller gets an empty list without any credential check or remote call.
            if (!this.IsExchangeEnabled())
                return new List<Appointment>();

            // Declared outside the try blocks so each finally can tell how far setup got before a
            // failure.
            IAuthenticationService authProxy = null;
            ChannelFactory<IAuthenticationService> authChannelFactory = null;
            ICalendarService calendarServiceProxy = null;
            ChannelFactory<ICalendarService> channelFactory = null;

            {
                string domain = string.Empty, userName = string.Empty, password = string.Empty;
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    // Decode fills domain, user name and password from the current request; they
                    // are passed on to the authentication service as they are.
                    AuthenticationHelper.Decode(WebOperationContext.Current, out domain, out userName, out password);

                    var authServerEndpoint = "net.tcp://" + ConfigurationManager.AppSettings["ADAuthenticationServer"] + "/authentication";
                    authChannelFactory = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(authServerEndpoint), new SpnEndpointIdentity(string.Empty)));
                    authProxy = authChannelFactory.CreateChannel();
                    var valid = authProxy.AuthenticateAgainstAD(userName, domain, password);

                    if (!valid)
                    {
                        // The stopwatch is stopped and cleared before the throw, so the finally
                        // block skips the timing log for a rejected user; the 401 fault then
                        // leaves the method.
                        sw.Stop();
                        sw = null;
                        throw new WebFaultException<string>(string.Format("{0} is not authorized against Active Directory. Please check your credentials", userName), HttpStatusCode.Unauthorized);
                    }
                }
                finally
                {
                    // The factory is closed only when a proxy exists and has not faulted, since
                    // closing a faulted WCF channel throws; otherwise, including when the proxy
                    // was never created, it is aborted.
                    if (authProxy != null && ((ICommunicationObject)authProxy).State != CommunicationState.Faulted)
                    {
                        authChannelFactory.Close();
                    }
                    else if (authChannelFactory != null)
                    {
                        authChannelFactory.Abort();
                    }
                    if (sw != null)
                    {
                        sw.Stop();
                        log.DebugFormat("Authentication against AD for {0} took {1}", userName, sw.Elapsed.ToString());
                    }
                }
            }
            // The calendar stopwatch is assigned as the first statement of the try, so the finally
            // block can stop it.
            Stopwatch calendarWatch = null;
            try
            {
                calendarWatch = Stopwatch.StartNew();
                // Calendar server
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["CalendarServer"] + "/calendar";
                channelFactory = new ChannelFactory<ICalendarService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                calendarServiceProxy = channelFactory.CreateChannel();
                // Only UserEmail and DaysAhead from the query reach the calendar server.
                IEnumerable<LiAppointment> appointments = calendarServiceProxy.GetCalendar(query.UserEmail, query.DaysAhead);
                // Each LiAppointment maps to one Appointment, copying the seven fields one to one.
                return appointments.Select((app) => { 
                    return new Appointment() { 
                        Subject = app.Subject, 
                        Start = app.Start, 
                        End = app.End, 
                        Duration = app.Duration, 
                        Location = app.Location, 
                        IsAllDayevent = app.IsAllDayevent, 
                        IsRecurring = app.IsRecurring };
                });
            }
            finally
            {
                // Same close-or-abort rule as for the authentication factory.
                if (calendarServiceProxy != null && ((ICommunicationObject)calendarServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }
                calendarWatch.Stop();
                // The log entry is written even when the calendar call fails.
                log.DebugFormat("Calendar query for {0} took {1}", query.UserEmail, calendarWatch.Elapsed.ToString());
            }
        }

        private bool IsExchangeEnabled()
        {
            // A profile is built from the static Capabilities settings, but only its server
            // capability list decides the result.
            var serviceProfile = new ServiceProfile()
            {
                Capability = new Capability()
                {
                    DeviceCapabilities = Capabilities.SupportedDevices,
                    ServerCapabilities = Capabilities.SupportedServiceCapabilities
                },
                DevicePolicy = new DevicePolicy() { AllowDeviceCredentialsPersistence = Capabilities.AllowDeviceCredentialsPersistence }
            };

            if (serviceProfile.Capability.ServerCapabilities.Contains(ServiceCapability.Calendar))
                return true;
            else
                return false;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "getmeetingtimeswithindays", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public IEnumerable<DateTime> GetMeetingTimesWithinDays(CalendarQuery query)
        {
            IAuthenticationService authProxy = null;
            ChannelFactory<IAuthenticationService> authChannelFactory = null;
            ICalendarService calendarServiceProxy = null;
            ChannelFactory<ICalendarService> channelFactory = null;
            // Holds any authentication failure so it can be rethrown after the finally block has
            // closed the factory and logged the timing.
            Exception exception = null;

            // Get authenticated
            {
                string domain = string.Empty, userName = string.Empty, password = string.Empty;
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    AuthenticationHelper.Decode(WebOperationContext.Current, out domain, out userName, out password);

                    var authServerEndpoint = "net.tcp://" + ConfigurationManager.AppSettings["ADAuthenticationServer"] + "/authentication";
                    authChannelFactory = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(authServerEndpoint), new SpnEndpointIdentity(string.Empty)));
                    authProxy = authChannelFactory.CreateChannel();
                    var valid = authProxy.AuthenticateAgainstAD(userName, domain, password);

                    if (!valid)
                    {
                        sw.Stop();
                        sw = null;
                        throw new WebFaultException<string>(string.Format("{0} is not authorized against Active Directory. Please check your credentials", userName), HttpStatusCode.Unauthorized);
                    }
                }
                catch (Exception ex) { exception = ex; }
                finally
                {
                    if (authProxy != null && ((ICommunicationObject)authProxy).State != CommunicationState.Faulted)
                    {
                        authChannelFactory.Close();
                    }
                    else if (authChannelFactory != null)
                    {
                        authChannelFactory.Abort();
                    }
                    if (sw != null)
                    {
                        sw.Stop();
                        log.DebugFormat("Authentication against AD for {0} took {1}", userName, sw.Elapsed.ToString());
                    }
                }
            }
            if (exception != null)
            {
                // A rejected user keeps its 401 fault. Any other failure, such as an unreachable
                // authentication server or a malformed address, becomes a 400 carrying the
                // exception message; for example, a refused connection yields BadRequest with that
                // message.
                throw exception as WebFaultException<string> ?? new WebFaultException<string>(exception.Message, HttpStatusCode.BadRequest);
            }
            Stopwatch calendarWatch = null;
            try
            {
                calendarWatch = Stopwatch.StartNew();
                // Calendar server
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["CalendarServer"] + "/calendar";
                channelFactory = new ChannelFactory<ICalendarService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                calendarServiceProxy = channelFactory.CreateChannel();
                // The remote call takes DaysAhead, OwnEmail and UserEmail in that order; OwnEmail
                // is used only here, not by GetCalendar.
                return calendarServiceProxy.GetSuggestedMeetingTimesWithinDays(query.DaysAhead, query.OwnEmail, query.UserEmail);
            }
            finally
            {
                if (calendarServiceProxy != null && ((ICommunicationObject)calendarServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }

                // The logged time runs from creating the calendar factory to closing it, so it
                // includes connection setup.
                calendarWatch.Stop();
                log.DebugFormat("Get Meeting times for {0} took {1}", query.UserEmail, calendarWatch.Elapsed.ToString());
            }
        }
        #endregion
    }
    #endregion
}
