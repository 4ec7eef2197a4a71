using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace DRANOTRA.Kernel.Common.Calendar.Contracts {
    /// <summary>
    /// Appointment data sent between the WCF service and its clients; the serializer writes only
    /// members marked DataMember, so a new property without it never crosses the wire.
    /// </summary>
    [DataContract]
    public class LiAppointment {
        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        /// <summary>
        /// Duration is stored apart from Start and End, so nothing here keeps the three consistent.
        /// </summary>
        [DataMember]
        public TimeSpan Duration { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public bool IsAllDayevent { get; set; }

        [DataMember]
        public bool IsRecurring { get; set; }
    }

    /// <summary>
    /// Each OperationContract method is a remote call, so changing a signature breaks existing
    /// clients.
    /// </summary>
    [ServiceContract]
    public interface ICalendarService {
        [OperationContract]
        IEnumerable<LiAppointment> GetCalendar(string userMail, int daysAhead);
        [OperationContract]
        IEnumerable<DateTime> GetSuggestedMeetingTimes(string selfEmail, string userMail);
        [OperationContract]
        IEnumerable<DateTime> GetSuggestedMeetingTimesWithinDays(int daysToLookAhead, string selfEmail, string userMail);
        [OperationContract]
        void SendMessage(string from, string to, string subject, string message);
    }
}
