// Stands in for Mono's net.tcp channel listener (System.ServiceModel's internal TcpChannelListener)
// under a service host. Mono's hands each accepted socket to AcceptChannel through an unlocked
// queue and, after taking one, walks the open channels while they close on other threads; when
// that walk throws, the socket is dropped: accepted, never read, never closed, and its caller
// waits for ever. This one queues accepted sockets in a BlockingCollection and opens Mono's own
// server-side session channel on each, as Mono's listener does.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NetTcpListener.StandIn
{
    internal class TcpSessionListener : ChannelListenerBase<IDuplexSessionChannel>
    {
        private static readonly ConstructorInfo serverChannel = typeof(ChannelListenerBase).Assembly
            .GetType("System.ServiceModel.Channels.NetTcp.TcpDuplexSessionChannel")
            .GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(c => c.GetParameters()[0].ParameterType == typeof(ChannelListenerBase));

        private readonly BlockingCollection<TcpClient> accepted = new BlockingCollection<TcpClient>();
        private readonly Func<TimeSpan, IDuplexSessionChannel> accept;
        private readonly Uri uri;
        private readonly object info; // Mono's TcpChannelInfo: the binding element, encoder and quotas
        private TcpListener listener;

        // Mono's listener, built from the same binding context and never opened, lends its URI and channel settings.
        public TcpSessionListener(IChannelListener mono, IDefaultCommunicationTimeouts timeouts) : base(timeouts)
        {
            uri = mono.Uri;
            info = mono.GetType().GetField("info", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mono);
            accept = OnAcceptChannel;
        }

        public override Uri Uri { get { return uri; } }

        protected override void OnOpen(TimeSpan timeout)
        {
            // As Mono: a localhost URI listens on every address.
            var address = string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                ? IPAddress.Any : Dns.GetHostEntry(uri.Host).AddressList[0];
            listener = new TcpListener(address, uri.Port);
            listener.Start();
            listener.BeginAcceptTcpClient(Accepted, null);
        }

        private void Accepted(IAsyncResult result)
        {
            try
            {
                try { accepted.Add(listener.EndAcceptTcpClient(result)); }
                catch (SocketException) { } // the peer left before the accept
                listener.BeginAcceptTcpClient(Accepted, null);
            }
            catch (Exception) when (State != CommunicationState.Opened) { } // closing: no more accepts
        }

        protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout)
        {
            TcpClient client;
            if (!accepted.TryTake(out client, (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue)))
                return null; // timed out or closed; the dispatcher asks again
            try
            {
                return (IDuplexSessionChannel)serverChannel.Invoke(new[] { this, info, client });
            }
            catch (TargetInvocationException)
            {
                client.Close(); // the peer is already gone
                return null;
            }
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return accept.BeginInvoke(timeout, callback, state);
        }

        protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return accept.EndInvoke(result);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            OnAbort();
        }

        protected override void OnAbort()
        {
            accepted.CompleteAdding();
            if (listener != null)
                listener.Stop();
            TcpClient client;
            while (accepted.TryTake(out client))
                client.Close();
        }

        // The service dispatcher opens, closes and accepts only; it never waits for a channel.
        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            throw new NotSupportedException();
        }
    }
}
