using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using DRANOTRA.FrontEnd.MPN.Service;
using DRANOTRA.Kernel.MPN.Utility;
using Xunit;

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
            typeof(MPNHostService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { null });
            listener.Prefixes.Add("http://127.0.0.1:9308/");
            listener.Start();
        }

        public virtual void Dispose()
        {
            listener.Close();
            typeof(MPNHostService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, null);
        }

        protected HttpListenerRequest Receive(out string body)
        {
            var pending = listener.BeginGetContext(null, null);
            Assert.True(pending.AsyncWaitHandle.WaitOne(20000), "no notification arrived");
            var context = listener.EndGetContext(pending);
            using (var reader = new StreamReader(context.Request.InputStream))
                body = reader.ReadToEnd();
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
            proxy.SendPush(new Toast { ChannelUri = "http://127.0.0.1:9308/phoneA", Title = "IM Invite from", SubTitle = "B<&>" });

            string body;
            var request = Receive(out body);
            Assert.Equal("POST /phoneA", request.HttpMethod + " " + request.Url.AbsolutePath);
            Assert.Equal("text/xml", request.ContentType);
            Assert.Equal("toast", request.Headers["X-WindowsPhone-Target"]);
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
            Assert.Null(request.Headers["X-WindowsPhone-Target"]);
            Assert.Equal("selfpresence", body);
        }
    }
}
