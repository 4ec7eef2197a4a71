namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks for a user's calendar or for free meeting times.
    /// </summary>
    [DataContract]
    public class CalendarQuery
    {
        #region datamembers

        /// <summary>
        /// The e-mail address of the user whose calendar is read.
        /// </summary>
        [DataMember]
        public string UserEmail { get; set; }

        /// <summary>
        /// How many days to look ahead.
        /// </summary>
        [DataMember]
        public int DaysAhead { get; set; }

        /// <summary>
        /// The e-mail address of the asking user.
        /// </summary>
        [DataMember]
        public string OwnEmail { get; set; }

        #endregion
    }
}
