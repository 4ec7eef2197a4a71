/*
 * Tests the chat contract types without a running service: LoginSession's idle expiry and ticket
 * creation, and a serializer round trip of request and response objects. The round-trip test looks
 * up the QueryPresenceExplicit operation on IChatService and builds its serializers from that
 * operation's DataContractSerializerOperationBehavior and known types. Each value then goes
 * through RoundTrip, which also returns the written XML so the test can check which enum member
 * names appear in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using Xunit;

namespace Backend.Tests
{
    public class ChatContractsTests
    {
        [Fact]
        public void LoginSessionExpiresOneSecondAfterIdleTimeoutFromLastRequest()
        {
            var start = new DateTime(2020, 1, 1, 10, 0, 0);
            // The fourth argument is the idle timeout in seconds and the last argument becomes the
            // first request time, so expiry is measured from start.
            var session = LoginSession.Create("alice", "info", "WindowsPhone", 1200, start);

            // Worked boundary: 1200 seconds after the last request is still valid and 1201 is
            // expired, so IsExpired is true only strictly past the timeout.
            Assert.False(session.IsExpired(start.AddSeconds(1200)));
            Assert.True(session.IsExpired(start.AddSeconds(1201)));

            // A later request moves the window.
            session.LastRequestTime = start.AddSeconds(600);
            // With the last request at start+600 the boundary moves to 600+1200 = 1800: valid at
            // 1800 and expired at 1801.
            Assert.False(session.IsExpired(start.AddSeconds(1800)));
            Assert.True(session.IsExpired(start.AddSeconds(1801)));
        }

        [Fact]
        public void LoginSessionCreateGivesDifferentTicketsForSameInput()
        {
            // Both calls get identical arguments, including the same time, so the differing
            // tickets cannot come from any input passed here.
            var now = DateTime.Now;
            var a = LoginSession.Create("alice", "pw", "WindowsPhone", 60, now);
            var b = LoginSession.Create("alice", "pw", "WindowsPhone", 60, now);

            Assert.False(string.IsNullOrEmpty(a.TicketId));
            Assert.NotEqual(a.TicketId, b.TicketId);
            Assert.NotEqual(a.Ticket, b.Ticket);
        }

        [Fact]
        public void ChatRequestAndResponseSurviveTheContractsSerializer()
        {
            // Serializers built the way WCF builds them for IChatService's QueryPresenceExplicit
            // operation, declared as the base types so the known types carry the subtypes.
            var operation = ContractDescription.GetContract(typeof(IChatService)).Operations.Find("QueryPresenceExplicit");
            // Checks that the first body part of the operation found by name is the request type,
            // before any serializers are built from it.
            Assert.Equal(typeof(QueryPresenceExplicitRequest), operation.Messages[0].Body.Parts[0].Type);
            var behavior = new DataContractSerializerOperationBehavior(operation);

            var request = new QueryPresenceExplicitRequest
            {
                RequestID = "r1",
                TicketID = "t1",
                Uris = new List<string> { "sip:bob@example.org", "sip:carol@example.org" }
            };
            string xml;
            // The serializer is created for the base type LyncRequest, so reading back the subtype
            // depends on it being in operation.KnownTypes.
            var requestCopy = (QueryPresenceExplicitRequest)RoundTrip(behavior, typeof(LyncRequest), request, operation, out xml);
            Assert.Equal("r1", requestCopy.RequestID);
            Assert.Equal("t1", requestCopy.TicketID);
            Assert.Equal(request.Uris, requestCopy.Uris);
            // AcknowledgeSubscriberRequest is not this operation's request type, yet it is
            // expected to round-trip through the same serializer.
            var ack = (AcknowledgeSubscriberRequest)RoundTrip(behavior, typeof(LyncRequest), new AcknowledgeSubscriberRequest { SIPUri = "sip:bob@example.org" }, operation, out xml);
            Assert.Equal("sip:bob@example.org", ack.SIPUri);

            var response = new QueryPresenceExplicitResponse
            {
                RequestId = "r1",
                RequestOkay = RequestResult.Success,
                SearchContactsResult = new List<LIContact>
                {
                    new LIContact
                    {
                        Uri = "sip:bob@example.org",
                        DisplayName = "Bob",
                        Presence = PresenceStateAvailability.Available,
                        ContactGroups = new List<int> { 1, 3 },
                        PhoneNumbers = new Dictionary<string, string> { { "Work", "+15550100" } }
                    }
                }
            };
            var responseCopy = (QueryPresenceExplicitResponse)RoundTrip(behavior, typeof(LyncResponse), response, operation, out xml);
            // The other names for a value travel as the contract's own member name.
            Assert.Contains(">Succeeded<", xml);
            Assert.Contains(">Online<", xml);
            // The value written as Success reads back equal to Succeeded, and Available reads back
            // as Online.
            Assert.Equal(RequestResult.Succeeded, responseCopy.RequestOkay);
            var bob = responseCopy.SearchContactsResult.Single();
            Assert.Equal("Bob", bob.DisplayName);
            Assert.Equal(PresenceStateAvailability.Online, bob.Presence);
            // List order and dictionary entries inside a nested contract also survive the trip.
            Assert.Equal(new List<int> { 1, 3 }, bob.ContactGroups);
            Assert.Equal("+15550100", bob.PhoneNumbers["Work"]);
        }

        /// <summary>
        /// Builds a serializer for the declared type with root element "body" in the given
        /// namespace. It writes the value to memory, captures the bytes as UTF-8 text in xml, then
        /// reads the same bytes back, so callers get both the copy and what went over the wire.
        /// </summary>
        private static object RoundTrip(DataContractSerializerOperationBehavior behavior, Type declared, object value, OperationDescription operation, out string xml)
        {
            XmlObjectSerializer serializer = behavior.CreateSerializer(declared, "body", "http://tempuri.org/", operation.KnownTypes);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                xml = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                // The stream must be rewound after writing, or ReadObject would start at the end
                // and find nothing.
                stream.Position = 0;
                return serializer.ReadObject(stream);
            }
        }
    }
}
