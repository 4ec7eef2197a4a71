/*
 * Writes a temporary mailbox store with one calendar.txt per address, points the calendar
 * service's EWSUrl setting at it as a file URI, and starts the service on 9203 by invoking OnStart
 * through reflection. Because of IClassFixture, xUnit shares one fixture across all CalendarTests
 * and disposes it afterwards, which stops the host and deletes the store. Every Call opens its own
 * net.tcp channel factory and aborts it when the call is done. Expected times are derived from the
 * fixture's Now, which is captured once when the fixture is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.Calendar.Contracts;
using Xunit;

namespace Backend.Tests
{
    // Starts 011's calendar host (OnStart) on loopback over a mailbox store written for the tests.
    public class CalendarFixture : IDisposable
    {
        /// <summary>
        /// The GUID keeps concurrent or earlier runs from sharing a store; Dispose deletes this
        /// directory.
        /// </summary>
        public readonly string Store = Path.Combine(Path.GetTempPath(), "calendar-tests-" + Guid.NewGuid().ToString("N"));
        public readonly DateTime Now = DateTime.Now;
        readonly DRANOTRA.Kernel.Calendar.CalService.CalendarService host = new DRANOTRA.Kernel.Calendar.CalService.CalendarService();

        public CalendarFixture()
        {
            var review = Now.AddHours(1);
            // Each line reads: start in local sortable form, duration in minutes, subject,
            // location, all-day flag, and a last field that is 1 on the Standup and Lunch entries
            // that the tests expect to recur. Far lies 10 days out, beyond the 3- and 7-day
            // windows.
            Mailbox("alice@test.local",
                review.ToString("s") + " | 60 | Review | Room 1 | false | 0",
                DateTime.Today.AddDays(2).ToString("s") + " | 1440 | Offsite | Hotel | true | 0",
                DateTime.Today.AddDays(-1).AddHours(9).ToString("s") + " | 30 | Standup | Corner | false | 1",
                Now.AddDays(10).ToString("s") + " | 60 | Far | Room 9 | false | 0");
            Mailbox("bob@test.local", DateTime.Today.AddDays(-1).AddHours(14).ToString("s") + " | 60 | Lunch | Canteen | false | 1");
            // Inside starts 30 minutes before Now plus 3 days and Past starts 2 minutes after it,
            // so a 3-day window must keep only Inside.
            Mailbox("edge@test.local",
                Now.AddDays(3).AddMinutes(-30).ToString("s") + " | 15 | Inside | | false | 0",
                Now.AddDays(3).AddMinutes(2).ToString("s") + " | 15 | Past | | false | 0");

            // All of these must be set before OnStart, which reads them.
            var values = new Dictionary<string, string> { { "Port", "9203" }, { "ExchangeVersion", "2010sp1" }, { "UseAutoDiscover", "false" }, { "EWSUrl", new Uri(Store).AbsoluteUri } };
            foreach (var v in values)
                AppSettings.Set(v.Key, v.Value);
            Invoke("OnStart", new object[] { new string[0] });
        }

        void Mailbox(string address, params string[] lines)
        {
            // CreateDirectory returns the directory even when it already exists, and WriteAllLines
            // replaces any earlier calendar.txt.
            File.WriteAllLines(Path.Combine(Directory.CreateDirectory(Path.Combine(Store, address)).FullName, "calendar.txt"), lines);
        }

        void Invoke(string method, object[] args)
        {
            typeof(DRANOTRA.Kernel.Calendar.CalService.CalendarService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, args);
        }

        /// <summary>
        /// Results must be materialised (for example with ToList) inside the lambda, because the
        /// channel is gone once the finally block aborts the factory.
        /// </summary>
        public T Call<T>(Func<ICalendarService, T> call)
        {
            var factory = new ChannelFactory<ICalendarService>(new NetTcpBinding(), "net.tcp://localhost:9203/calendar");
            try { return call(factory.CreateChannel()); }
            finally { factory.Abort(); }
        }

        public void Dispose()
        {
            Invoke("OnStop", new object[0]);
            // The recursive delete also removes the Inbox folder that SendMessage creates.
            Directory.Delete(Store, true);
        }
    }

    public class CalendarTests : IClassFixture<CalendarFixture>
    {
        readonly CalendarFixture f;
        public CalendarTests(CalendarFixture fixture) { f = fixture; }

        [Fact]
        public void GetCalendarGivesTheMailboxAppointmentsInTheWindow()
        {
            var list = f.Call(s => s.GetCalendar("alice@test.local", 3).ToList());
            var review = list.Single(a => a.Subject == "Review");
            // Re-parsing the "s" string drops the sub-second part exactly as the stored line did.
            // The parsed value has Kind Unspecified, which ToUniversalTime treats as local time.
            var start = DateTime.Parse(f.Now.AddHours(1).ToString("s"));
            Assert.Equal(start.ToUniversalTime(), review.Start);
            Assert.Equal(DateTimeKind.Utc, review.Start.Kind);
            Assert.Equal(start.AddHours(1).ToUniversalTime(), review.End);
            Assert.Equal("Room 1", review.Location);
            Assert.False(review.IsAllDayevent || review.IsRecurring);
            Assert.True(list.Single(a => a.Subject == "Offsite").IsAllDayevent);
            var standups = list.Where(a => a.Subject == "Standup").ToList();
            // The accepted range leaves room for the number of Standup occurrences to vary with
            // the time of day the test runs.
            Assert.InRange(standups.Count, 3, 4);
            Assert.All(standups, a => Assert.True(a.IsRecurring));
            Assert.DoesNotContain(list, a => a.Subject == "Far");

            // A mailbox with no folder in the store gives an empty list rather than a fault.
            Assert.Empty(f.Call(s => s.GetCalendar("nobody@test.local", 3).ToList()));
        }

        [Fact]
        public void GetCalendarLeavesOutAnAppointmentJustPastDaysAhead()
        {
            var subjects = f.Call(s => s.GetCalendar("edge@test.local", 3).Select(a => a.Subject).ToList());
            Assert.Equal(new[] { "Inside" }, subjects);
        }

        [Fact]
        public void SuggestedMeetingTimesClashWithNeitherMailbox()
        {
            // Each key is the day window used both to bound the suggestions and to fetch the busy
            // appointments. The overload that takes no day count is checked against 7 days.
            var cases = new Dictionary<int, Func<ICalendarService, IEnumerable<DateTime>>>
            {
                { 3, s => s.GetSuggestedMeetingTimesWithinDays(3, "alice@test.local", "bob@test.local") },
                { 7, s => s.GetSuggestedMeetingTimes("alice@test.local", "bob@test.local") },
            };
            foreach (var c in cases)
            {
                var suggested = f.Call(s => c.Value(s).ToList());
                var busy = f.Call(s => s.GetCalendar("alice@test.local", c.Key).Concat(s.GetCalendar("bob@test.local", c.Key)).ToList());
                Assert.NotEmpty(suggested);
                // This makes sure the clash check really includes Bob's recurring Lunch and does
                // not pass vacuously.
                Assert.Contains(busy, a => a.Subject == "Lunch");
                foreach (var t in suggested)
                {
                    Assert.InRange(t, f.Now, f.Now.AddDays(c.Key));
                    // Each suggestion counts as a one-hour slot, and the UTC appointment times are
                    // converted to local time to compare with it. For example, Lunch from 14:00 to
                    // 15:00 clashes with t = 13:30, since 14:00 < 14:30 and 15:00 > 13:30.
                    Assert.DoesNotContain(busy, a => a.Start.ToLocalTime() < t.AddHours(1) && a.End.ToLocalTime() > t);
                }
            }
        }

        [Fact]
        public void SendMessageLandsInTheRecipientsMailbox()
        {
            f.Call(s => { s.SendMessage("alice@test.local", "bob@test.local", "Lunch?", "At noon"); return 0; });
            // Single requires exactly one file in Bob's Inbox, so no other test may send to Bob.
            var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(f.Store, "bob@test.local", "Inbox")).Single());
            Assert.Contains("From: alice@test.local", mail);
            Assert.Contains("Subject: Lunch?", mail);
            Assert.EndsWith("At noon", mail);
        }

        [Fact]
        public void StartFailsWhenThePortIsTaken()
        {
            // The fixture's host holds 9203: a second start cannot listen there and must fail.
            var second = new DRANOTRA.Kernel.Calendar.CalService.CalendarService();
            var start = typeof(DRANOTRA.Kernel.Calendar.CalService.CalendarService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            // Reflection wraps the listen failure thrown inside OnStart in a
            // TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => start.Invoke(second, new object[] { new string[0] }));
        }
    }
}
