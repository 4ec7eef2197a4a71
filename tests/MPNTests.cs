/*
 * Drives the MPN host service end to end. The base class starts the host through its non-public
 * OnStart and runs an HTTP listener that stands for the push server, and each test catches what
 * the host posts there. The direct tests call SendPush and SendRawNotification through a net.tcp
 * proxy and check the headers and the XML or raw body. The chat test instead registers a channel
 * and starts an IM session through the chat fixture, then waits for the resulting toast. Each test
 * gets its own host and listener, built in the constructor and torn down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.FrontEnd.MPN.Service;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.MPN.Utility;
using Xunit;
using LiveDataAuth = DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService;

namespace Backend.Tests
{
    // 006's host opened as mono-service does (OnStart, FrontEndPort from tests/App.config) on 9208;
    // the channel URIs point at an HttpListener on 9308, standing for the push server.
    public abstract class MPNHostAndReceiver : IDisposable
    {
        readonly MPNHostService host = new MPNHostService();
        readonly HttpListener listener = new HttpListener();

        protected MPNHostAndReceiver()
        {
            // OnStart is not public, so reflection calls it; the single null is its argument
            // array.
            typeof(MPNHostService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { null });
            // This prefix must match the host and port of every channel URI the tests send, or the
            // listener never sees the POST.
            listener.Prefixes.Add("http://127.0.0.1:9308/");
            listener.Start();
        }

        public virtual void Dispose()
        {
            // Closing the listener releases its prefix, so the next test's constructor can start
            // another listener on the same port.
            listener.Close();
            typeof(MPNHostService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, null);
        }

        protected HttpListenerRequest Receive(out string body)
        {
            // Waits up to 20 seconds for one request; on a timeout the assertion fails instead of
            // blocking the test run.
            var pending = listener.BeginGetContext(null, null);
            Assert.True(pending.AsyncWaitHandle.WaitOne(20000), "no notification arrived");
            var context = listener.EndGetContext(pending);
            using (var reader = new StreamReader(context.Request.InputStream))
                body = reader.ReadToEnd();
            // Closing the response completes the host's HTTP call before the caller checks the
            // request.
            context.Response.Close();
            return context.Request;
        }
    }

    public class MPNTests : MPNHostAndReceiver
    {
        readonly IMPNService proxy;

        // Called as the chat service calls it.
        public MPNTests()
        {
            // Targets the host's endpoint on 9208 with no transport security; one channel is
            // created per test and aborted in Dispose.
            proxy = new ChannelFactory<IMPNService>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(new Uri("net.tcp://localhost:9208/mpn/Service.svc/"), EndpointIdentity.CreateSpnIdentity(""))).CreateChannel();
        }

        public override void Dispose()
        {
            ((ICommunicationObject)proxy).Abort();
            base.Dispose();
        }

        [Fact]
        public void SendPushPostsToastXmlToChannel()
        {
            // The subtitle holds <, & and >, which the expected body shows escaped as entities
            // inside wp:Text2.
            proxy.SendPush(new Toast { ChannelUri = "http://127.0.0.1:9308/phoneA", Title = "IM Invite from", SubTitle = "B<&>" });

            string body;
            var request = Receive(out body);
            Assert.Equal("POST /phoneA", request.HttpMethod + " " + request.Url.AbsolutePath);
            Assert.Equal("text/xml", request.ContentType);
            Assert.Equal("toast", request.Headers["X-WindowsPhone-Target"]);
            // A toast is expected with notification class 2; the raw test below expects 3.
            Assert.Equal("2", request.Headers["X-NotificationClass"]);
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><wp:Notification xmlns:wp=\"WPNotification\"><wp:Toast>" +
                "<wp:Text1>IM Invite from</wp:Text1><wp:Text2>B&lt;&amp;&gt;</wp:Text2></wp:Toast></wp:Notification>", body);
        }

        [Fact]
        public void SendRawNotificationPostsTypeAsUtf8Bytes()
        {
            proxy.SendRawNotification("http://127.0.0.1:9308/phoneA", "selfpresence");

            string body;
            var request = Receive(out body);
            Assert.Equal("3", request.Headers["X-NotificationClass"]);
            // A raw notification carries no target header, which is how the chat test below tells
            // it apart from a toast.
            Assert.Null(request.Headers["X-WindowsPhone-Target"]);
            Assert.Equal("selfpresence", body);
        }
    }

    // The chat side: Anna's phone registers its channel (LiveData sign-in and channel URI, then the
    // chat service's AddChannelUri, as the front end's mpn/channeluri does); John's IM invite
    // reaches it as a toast through the chat service's notification timer and 006.
    public class MPNChatTests : MPNHostAndReceiver, IClassFixture<ChatFixture>
    {
        readonly ChatFixture f;
        public MPNChatTests(ChatFixture fixture) { f = fixture; }

        [Fact]
        public void ImInviteReachesRegisteredChannelAsToast()
        {
            // One channel a call, as the front end makes them (Mono's listener serves a channel's first call).
            Func<LiveDataAuth> liveData = () => new ChannelFactory<LiveDataAuth>(new NetTcpBinding(), "net.tcp://localhost:9215/livedataauth").CreateChannel();
            // Sign-in uses a fresh random device ID in 32-digit "N" form and the user's ticket, so
            // each run registers a new device.
            liveData().SignInUser(f.Anna.SipURI, Guid.NewGuid().ToString("N"), DeviceType.Phone7, f.Anna.Ticket.ID, null, "7.1");
            liveData().UpdateSignInInfo(f.Anna.Ticket.ID, "http://127.0.0.1:9308/anna");
            // The URI given here is the one the toast must arrive on, and its path is checked
            // below.
            Assert.Equal(RequestResult.OkaySuccess, f.Chat.AddChannelUri(f.Req(f.Anna, new AddChannelUriRequest { ChannelUri = new Uri("http://127.0.0.1:9308/anna") })).RequestOkay);

            // The invite names only the registered user as recipient, with one message.
            f.Chat.InitiateImSession(f.Req(f.John, new InitiateImSessionRequest { Uris = new List<string> { f.Anna.SipURI }, Message = new IMMessage { Content = "Ping" } }));

            string body;
            HttpListenerRequest request;
            // Raw updates (Anna's own presence after sign-in) may arrive first.
            do request = Receive(out body); while (request.Headers["X-WindowsPhone-Target"] != "toast");
            // The path shows that the toast went to the channel registered above and not to
            // another one.
            Assert.Equal("/anna", request.Url.AbsolutePath);
            // Text2 must carry the sender's SIP URI, so the toast names who sent the invite.
            Assert.Contains("<wp:Text1>IM Invite from</wp:Text1><wp:Text2>" + f.John.SipURI + "</wp:Text2>", body);
        }
    }
}
