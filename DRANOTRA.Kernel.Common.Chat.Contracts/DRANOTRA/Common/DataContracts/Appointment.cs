namespace DRANOTRA.Common.DataContracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One calendar appointment, built from the calendar service's LiAppointment.
    /// </summary>
    [DataContract]
    public class Appointment
    {
        #region datamembers

        /// <summary>
        /// The subject.
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// The start.
        /// </summary>
        [DataMember]
        public DateTime Start { get; set; }

        /// <summary>
        /// The end.
        /// </summary>
        [DataMember]
        public DateTime End { get; set; }

        /// <summary>
        /// The duration.
        /// </summary>
        [DataMember]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The location.
        /// </summary>
        [DataMember]
        public string Location { get; set; }

        /// <summary>
        /// Whether it lasts all day.
        /// </summary>
        [DataMember]
        public bool IsAllDayevent { get; set; }

        /// <summary>
        /// Whether it recurs.
        /// </summary>
        [DataMember]
        public bool IsRecurring { get; set; }

        #endregion
    }
}
