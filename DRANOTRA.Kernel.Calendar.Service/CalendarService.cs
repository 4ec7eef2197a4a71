using System;
using System.Collections.Generic;
using System.Linq;
using DRANOTRA.Kernel.Common.Calendar.Contracts;

namespace DRANOTRA.Kernel.Calendar.Service
{
    public class CalendarService : ICalendarService
    {
        /// <summary>
        /// The helper to read/write from the calendar
        /// </summary>
       private ExchangeHelper helper = new ExchangeHelper();

       #region ICalendarService implementation

        /// <summary>
        /// Uses the calendarhelper to get the calendar from the user
        /// </summary>
        /// <param name="userMail"></param>
        /// <param name="daysAhead"></param>
        /// <returns></returns>
        IEnumerable<LiAppointment> ICalendarService.GetCalendar(string userMail, int daysAhead)
        {
            return helper.GetCalendar(userMail, daysAhead);
        }

        /// <summary>
        /// Gets the next 7 days suggested meetingtimes between selfEmail and userMail
        /// </summary>
        /// <param name="selfEmail"></param>
        /// <param name="userMail"></param>
        /// <returns></returns>
        public IEnumerable<DateTime> GetSuggestedMeetingTimes(string selfEmail, string userMail)
        {
            return helper.GetSuggestedMeetingTimes(selfEmail, userMail);
        }

        /// <summary>
        /// Gets the next X days suggested meetingtimes between selfEmail and userMail
        /// </summary>
        /// <param name="daysToLookAhead"></param>
        /// <param name="selfEmail"></param>
        /// <param name="userMail"></param>
        /// <returns></returns>
        public IEnumerable<DateTime> GetSuggestedMeetingTimesWithinDays(int daysToLookAhead, string selfEmail, string userMail)
        {
            return helper.GetSuggestedMeetingTimes(daysToLookAhead, selfEmail, userMail);
        }

        /// <summary>
        /// Sends a message to another user on behalf of an other user
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="subject"></param>
        /// <param name="message"></param>
        public void SendMessage(string from, string to, string subject, string message)
        {
            helper.SendMessage(from, to, subject, message);
        }
        #endregion

    }
}
