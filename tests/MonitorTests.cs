/*
 * Pings the loopback address through PingHelper and waits up to 15 seconds for PingComplete. It
 * then checks the reported host and result, and that the send time falls between the start of the
 * test and the last reply.
 */
using System;
using System.Threading;
using DRANOTRA.Monitor.ServiceMonitor.Services;
using Xunit;

namespace Backend.Tests
{
    // Only 023's non-WPF part runs under Mono: the front-end ping.
    public class MonitorTests
    {
        [Fact]
        public void PingHelperReportsRoundTripThroughPingComplete()
        {
            var helper = new PingHelper("127.0.0.1");
            PingRoundTripEventArgs done = null;
            var completed = new ManualResetEventSlim();
            // The handler stores the event arguments before it sets the event, so done is filled
            // in once Wait returns true.
            helper.PingComplete += (s, e) => { done = e; completed.Set(); };
            DateTime before = DateTime.Now;

            helper.SendPing();

            Assert.True(completed.Wait(15000), "no PingComplete");
            Assert.Equal("127.0.0.1", done.HostName);
            Assert.Equal("Success", done.Result);
            Assert.Equal("Success", helper.Result);
            // The range check fails if PingSent comes before the test started or after LastReply.
            Assert.InRange(done.PingSent, before, done.LastReply);
        }
    }
}
