// Stands in for the Exchange server and the EWS managed API's ExchangeService
// (Microsoft.Exchange.WebServices.Data), in process. The mailbox store is the folder the Url points
// at: a file: URL names it directly; any other URL's path names a folder under the working
// directory (http://localhost/mailboxes -> ./mailboxes). Each mailbox is a folder named by its
// SMTP address holding calendar.txt (see MailboxStore.ReadCalendar) and Inbox/ for mail it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1 }
    public enum ConnectingIdType { SmtpAddress }
    public enum WellKnownFolderName { Calendar }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; private set; }
        public string Id { get; private set; }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }

        public ExchangeVersion RequestedServerVersion { get; private set; }
        public ICredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>No Autodiscover service runs on this machine: the Url has to be set.</summary>
        public void AutodiscoverUrl(string emailAddress)
        {
            throw new ServiceResponseException("No Autodiscover service found for " + emailAddress);
        }

        internal string StorePath
        {
            get { return Url.IsFile ? Url.LocalPath : Path.GetFullPath(Uri.UnescapeDataString(Url.AbsolutePath).TrimStart('/')); }
        }

        internal string Mailbox(string smtpAddress)
        {
            var dir = Path.Combine(StorePath, (smtpAddress ?? "").ToLowerInvariant());
            if (!Directory.Exists(dir))
                throw new ServiceResponseException("The SMTP address has no mailbox associated with it: " + smtpAddress);
            return dir;
        }

        /// <summary>The impersonated user's appointments (recurring ones as occurrences) overlapping the view.</summary>
        public FindItemsResults<Appointment> FindAppointments(WellKnownFolderName parentFolderName, CalendarView calendarView)
        {
            var mailbox = Mailbox(ImpersonatedUserId == null ? null : ImpersonatedUserId.Id);
            return new FindItemsResults<Appointment>(MailboxStore.Occurrences(mailbox, calendarView.StartDate, calendarView.EndDate).OrderBy(a => a.Start));
        }

        /// <summary>Suggests meeting times in the window at which every attendee is free, from their calendars.</summary>
        public GetUserAvailabilityResults GetUserAvailability(IEnumerable<AttendeeInfo> attendees, TimeWindow timeWindow,
            AvailabilityData requestedData, AvailabilityOptions options)
        {
            var busy = attendees.SelectMany(a => MailboxStore.Occurrences(Mailbox(a.SmtpAddress), timeWindow.StartTime, timeWindow.EndTime)).ToList();
            var length = TimeSpan.FromMinutes(options.MeetingDuration);
            var suggestions = new List<Suggestion>();
            for (var day = timeWindow.StartTime.Date; day < timeWindow.EndTime; day = day.AddDays(1))
            {
                var times = new List<TimeSuggestion>();
                int nonWork = 0;
                for (var slot = day; slot < day.AddDays(1); slot = slot.AddMinutes(30))
                {
                    if (slot < timeWindow.StartTime || slot + length > timeWindow.EndTime
                        || busy.Any(b => b.Start < slot + length && b.End > slot))
                        continue;
                    bool workHours = day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday
                        && slot.Hour >= 8 && slot + length <= day.AddHours(17);
                    if (workHours || nonWork++ < options.MaximumNonWorkHoursSuggestionsPerDay)
                        times.Add(new TimeSuggestion { MeetingTime = slot });
                }
                if (times.Count > 0)
                    suggestions.Add(new Suggestion { Date = day, TimeSuggestions = times });
            }
            return new GetUserAvailabilityResults { Suggestions = suggestions };
        }
    }

    internal static class MailboxStore
    {
        /// <summary>
        /// calendar.txt: one appointment a line, fields split by '|':
        /// start | minutes | subject | location | all day (true/false) | repeats every N days (0 = once).
        /// start is a local date/time, or "+d.hh:mm" counted from today's midnight. '#' starts a comment line.
        /// </summary>
        internal static IEnumerable<Appointment> Occurrences(string mailbox, DateTime from, DateTime to)
        {
            var file = Path.Combine(mailbox, "calendar.txt");
            if (!File.Exists(file))
                yield break;
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")))
            {
                var f = line.Split('|').Select(s => s.Trim()).ToArray();
                var start = f[0].StartsWith("+") ? DateTime.Today + TimeSpan.Parse(f[0].Substring(1), CultureInfo.InvariantCulture)
                    : DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                var length = TimeSpan.FromMinutes(int.Parse(f[1]));
                int every = int.Parse(f[5]);
                for (; start < to; start = start.AddDays(every))
                {
                    if (start + length > from)
                        yield return new Appointment { Subject = f[2], Start = start, End = start + length, Location = f[3], IsAllDayEvent = bool.Parse(f[4]), IsRecurring = every > 0 };
                    if (every <= 0)
                        break;
                }
            }
        }
    }
}
