// Stands in for the item, view and availability types of the EWS managed API
// (Microsoft.Exchange.WebServices.Data) that 012's ExchangeHelper uses; see ExchangeService.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Holds the appointment, view and availability types that ExchangeService fills from mailbox
    /// folders on disk, and a mail message whose Send writes an .eml file into each recipient's
    /// Inbox folder instead of submitting the message to a server.
    /// </summary>
    public enum MeetingAttendeeType { Organizer, Required }
    public enum SuggestionQuality { Excellent, Good, Fair, Poor }
    public enum FreeBusyViewType { FreeBusy }
    public enum AvailabilityData { FreeBusyAndSuggestions }

    public class Appointment
    {
        public string Subject { get; internal set; }
        public DateTime Start { get; internal set; }
        public DateTime End { get; internal set; }
        public TimeSpan Duration { get { return End - Start; } }
        public string Location { get; internal set; }
        public bool IsAllDayEvent { get; internal set; }
        public bool IsRecurring { get; internal set; }
    }

    /// <summary>
    /// This class can only be enumerated. The EWS class also exposes Items, TotalCount and
    /// MoreAvailable.
    /// </summary>
    public class FindItemsResults<T> : IEnumerable<T>
    {
        private readonly List<T> items;
        internal FindItemsResults(IEnumerable<T> items) { this.items = items.ToList(); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate) { StartDate = startDate; EndDate = endDate; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
    }

    public class TimeWindow
    {
        public TimeWindow(DateTime startTime, DateTime endTime) { StartTime = startTime; EndTime = endTime; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
    }

    public class AttendeeInfo
    {
        public string SmtpAddress { get; set; }
        public MeetingAttendeeType AttendeeType { get; set; }
    }

    public class AvailabilityOptions
    {
        public int MeetingDuration { get; set; }
        public int MaximumNonWorkHoursSuggestionsPerDay { get; set; }
        public SuggestionQuality MinimumSuggestionQuality { get; set; }
        public FreeBusyViewType RequestedFreeBusyView { get; set; }
    }

    public class GetUserAvailabilityResults
    {
        public IEnumerable<Suggestion> Suggestions { get; internal set; }
    }

    public class Suggestion
    {
        public DateTime Date { get; internal set; }
        public IEnumerable<TimeSuggestion> TimeSuggestions { get; internal set; }
    }

    public class TimeSuggestion
    {
        public DateTime MeetingTime { get; internal set; }
    }

    public class EmailMessage
    {
        private readonly ExchangeService service;
        public EmailMessage(ExchangeService service) { this.service = service; ToRecipients = new List<string>(); }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> ToRecipients { get; private set; }

        /// <summary>Delivers the message, sent as the impersonated user, into each recipient's Inbox as an .eml file.</summary>
        public void Send()
        {
            var from = service.Mailbox(service.ImpersonatedUserId == null ? null : service.ImpersonatedUserId.Id);
            var text = string.Format("From: {0}\r\nTo: {1}\r\nDate: {2:R}\r\nSubject: {3}\r\n\r\n{4}",
                Path.GetFileName(from), string.Join(", ", ToRecipients), DateTime.UtcNow, Subject, Body);
            foreach (var to in ToRecipients.Select(service.Mailbox).ToList())
            {
                var inbox = Directory.CreateDirectory(Path.Combine(to, "Inbox")).FullName;
                File.WriteAllText(Path.Combine(inbox, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N") + ".eml"), text);
            }
        }
    }
}
