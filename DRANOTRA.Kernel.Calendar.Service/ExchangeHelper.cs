using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DRANOTRA.Kernel.Common.Calendar.Contracts;
using Microsoft.Exchange.WebServices.Data;
using System.Net;
using log4net;
using ea = DRANOTRA.Kernel.Common.Log.EventArgumentsForTrace;
using lt = DRANOTRA.Kernel.Common.Log.LogEventType;
using DRANOTRA.Kernel.Common.Log;

namespace DRANOTRA.Kernel.Calendar.Service
{
    /// <summary>
    /// Helper for Exchange wiith some simple methods to query an exchange server
    /// </summary>
    public class ExchangeHelper
    {
        private static readonly ILog log = LogManagerWrapper.GetLogger(typeof(ExchangeHelper));

        /// <summary>
        /// The exchange service
        /// </summary>
        private ExchangeService service;

        /// <summary>
        /// Initialises a new instance of exchangehelper.
        /// </summary>
        public ExchangeHelper()
        {
            string exchangeVersion = ConfigurationManager.AppSettings["ExchangeVersion"];
            if (exchangeVersion.ToLower().Equals("2007sp1"))
                service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
            else if (exchangeVersion.ToLower().Equals("2010"))
                service = new ExchangeService(ExchangeVersion.Exchange2010);
            else if (exchangeVersion.ToLower().Equals("2010sp1"))
                service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);

            string path;
            try
            {
                path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                log.Debug(path);
                string[] lines = File.ReadAllLines(path + "\\exchange.dat");
                string serviceAccount = lines[0];
                string encodedpwd = lines[1];
                log.DebugFormat("{0}", serviceAccount);
                log.DebugFormat("selected Exchange version: {0}, Service account: {1}", ConfigurationManager.AppSettings["ExchangeVersion"], serviceAccount);
                string domain = serviceAccount.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[0];
                string user = serviceAccount.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1];
                string pwd = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(encodedpwd));
                service.Credentials = new NetworkCredential(user, pwd, domain);
            }
            catch (Exception ex)
            {
                log.Error("Failed to read exchangeaccount", ex);
            }
            bool useAutoDiscover = bool.Parse(ConfigurationManager.AppSettings["UseAutoDiscover"]);
            if(useAutoDiscover)
                service.AutodiscoverUrl(ConfigurationManager.AppSettings["ExchangeEmail"]);
            else
                service.Url = new Uri(ConfigurationManager.AppSettings["EWSUrl"]);

            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                                                                      delegate(
                                                                        object obj,
                                                                        X509Certificate certificate,
                                                                        X509Chain chain,
                                                                        SslPolicyErrors errors)
                                                                      { return errors == SslPolicyErrors.None; }
                                                                      );
        }



        /// <summary>
        /// Get the calendar of an user
        /// </summary>
        /// <param name="userToGet">The user to get the calendar from</param>
        /// <param name="daysAhead">The amount of days to calculate the calendar for</param>
        /// <returns>The calendar of the user</returns>
        public IEnumerable<LiAppointment> GetCalendar(string userToGet, int daysAhead)
        {
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userToGet);
            log.DebugFormat("Get calendar for {0}", userToGet);
            CalendarView calView = new CalendarView(DateTime.Now, DateTime.Now.AddDays(daysAhead));

            IEnumerable<LiAppointment> calendarEntries;
            try
            {
                FindItemsResults<Microsoft.Exchange.WebServices.Data.Appointment> appointments =
                    service.FindAppointments(WellKnownFolderName.Calendar, calView);
                calendarEntries = appointments.Select(a => new LiAppointment
                {
                    Subject = a.Subject,
                    Start = a.Start.ToUniversalTime(),
                    End = a.End.ToUniversalTime(),
                    Duration = a.Duration,
                    Location = a.Location,
                    IsAllDayevent = a.IsAllDayEvent,
                    IsRecurring = a.IsRecurring
                }
                );
            }
            catch (ServiceResponseException)
            {
                calendarEntries = new LiAppointment[] { };
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in getting calendar from {0}", userToGet), ex);
                calendarEntries = new LiAppointment[] { };
            }
            return calendarEntries;
        }

        /// <summary>
        /// Gets the next 7 days suggested meetingtimes between selfEmail and userMail
        /// </summary>
        /// <param name="selfEmail">Initial user</param>
        /// <param name="userMail">smtp of 2nd user</param>
        /// <returns>A list of suggested times</returns>
        public IEnumerable<DateTime> GetSuggestedMeetingTimes(string selfEmail, string userMail)
        {
            return GetSuggestedMeetingTimes(7, selfEmail, userMail);
        }

        /// <summary>
        /// Gets the next X days suggested meetingtimes between selfEmail and userMail
        /// </summary>
        /// <param name="daysToLookAhead">Days to calculate the next suggested meetingtime in</param>
        /// <param name="selfEmail">Initial user</param>
        /// <param name="userMail">smtp of 2nd user</param>
        /// <returns>A list of suggested times</returns>
        public IEnumerable<DateTime> GetSuggestedMeetingTimes(int daysToLookAhead, string selfEmail, string userMail)
        {
            List<AttendeeInfo> attendees = new List<AttendeeInfo>();
            attendees.Add(new AttendeeInfo() { SmtpAddress = selfEmail, AttendeeType = MeetingAttendeeType.Organizer });
            attendees.Add(new AttendeeInfo() { SmtpAddress = userMail.ToString(), AttendeeType = MeetingAttendeeType.Required });

            //Locate a suitable meeting time. This will not make an appointment!
            //http://msdn.microsoft.com/en-us/library/microsoft.exchange.webservices.data.getuseravailabilityresults.suggestions.aspx

            //Try to locate a suitable meeting time within the requested number of days.
            AvailabilityOptions availabilityOptions = new AvailabilityOptions();
            availabilityOptions.MeetingDuration = 60;  // Assume default meeting is 60min.
            availabilityOptions.MaximumNonWorkHoursSuggestionsPerDay = 1;
            availabilityOptions.MinimumSuggestionQuality = SuggestionQuality.Good;  //Must be set to Fair or Better to retrieve an actual Meeting Time.
            availabilityOptions.RequestedFreeBusyView = FreeBusyViewType.FreeBusy;

            try
            {
                GetUserAvailabilityResults userAvailabilityResults = service.GetUserAvailability(attendees,
                                                                      new TimeWindow(DateTime.Now, DateTime.Now.AddDays(daysToLookAhead)),
                                                                      AvailabilityData.FreeBusyAndSuggestions,
                                                                      availabilityOptions);

                List<DateTime> suggestedDateTimes = new List<DateTime>();
                foreach (Suggestion dayResult in userAvailabilityResults.Suggestions)
                    foreach (TimeSuggestion timeSuggestion in dayResult.TimeSuggestions)
                        suggestedDateTimes.Add(new DateTime(dayResult.Date.Year, dayResult.Date.Month, dayResult.Date.Day, timeSuggestion.MeetingTime.Hour, timeSuggestion.MeetingTime.Minute, timeSuggestion.MeetingTime.Second));

                return suggestedDateTimes;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Error in getting suggestedMeeting time between {0} and{1}", selfEmail, userMail), ex);
                return new DateTime[] { };
            }
        }
        
        /// <summary>
        /// Sends a message from an user to another user
        /// </summary>
        /// <param name="from">The user sending the email</param>
        /// <param name="to">The user to send to</param>
        /// <param name="subject">The subject of the email</param>
        /// <param name="message">the message content</param>
        public void SendMessage(string from, string to, string subject, string message)
        {
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, from);
            EmailMessage email = new EmailMessage(service);
            email.Subject = subject;
            email.Body = message;
            email.ToRecipients.Add(to);
            email.Send();
        }
    }
}
