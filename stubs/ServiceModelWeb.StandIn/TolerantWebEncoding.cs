// Stands in for the web message encoding WCF's webHttpBinding uses, wrapped around Mono 6.8's own
// encoder: a POST without Content-Type reaches Mono's encoder as "" and an empty JSON body fails
// to start a reader (either kills the host), and a Content-Type the service sets reaches the reply
// twice (once as header, once as content type).
using System.IO;
using System.Net;
using System.ServiceModel.Channels;

namespace System.ServiceModel.Activation
{
    internal class TolerantWebEncodingElement : MessageEncodingBindingElement
    {
        private readonly MessageEncodingBindingElement inner;

        public TolerantWebEncodingElement(MessageEncodingBindingElement inner)
        {
            this.inner = inner;
        }

        public override MessageVersion MessageVersion
        {
            get { return inner.MessageVersion; }
            set { inner.MessageVersion = value; }
        }

        public override BindingElement Clone()
        {
            return new TolerantWebEncodingElement((MessageEncodingBindingElement)inner.Clone());
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new Factory(inner.CreateMessageEncoderFactory());
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return inner.GetProperty<T>(context);
        }

        private class Factory : MessageEncoderFactory
        {
            private readonly MessageEncoder encoder;

            public Factory(MessageEncoderFactory inner)
            {
                encoder = new Encoder(inner.Encoder);
            }

            public override MessageEncoder Encoder { get { return encoder; } }

            public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
        }

        private class Encoder : MessageEncoder
        {
            // Mono asks for ContentType right after WriteMessage, on the same thread.
            [ThreadStatic]
            private static string replyContentType;

            private readonly MessageEncoder inner;

            public Encoder(MessageEncoder inner)
            {
                this.inner = inner;
            }

            public override string ContentType { get { return replyContentType ?? inner.ContentType; } }

            public override string MediaType { get { return inner.MediaType; } }

            public override MessageVersion MessageVersion { get { return inner.MessageVersion; } }

            public override bool IsContentTypeSupported(string contentType)
            {
                return inner.IsContentTypeSupported(contentType);
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                return ReadMessage(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count), int.MaxValue, contentType);
            }

            // An empty body (which Mono's JSON/XML readers cannot start on) reads as an empty message.
            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                var body = new MemoryStream();
                stream.CopyTo(body);
                body.Position = 0;
                if (body.Length == 0)
                    return Message.CreateMessage(MessageVersion, (string)null);
                return inner.ReadMessage(body, maxSizeOfHeaders, string.IsNullOrEmpty(contentType) ? null : contentType);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                inner.WriteMessage(message, stream);
                // The service's own Content-Type becomes the reply's content type, not a second header.
                object property;
                var http = message.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property)
                    ? (HttpResponseMessageProperty)property : null;
                replyContentType = http != null ? http.Headers[HttpResponseHeader.ContentType] : null;
                if (replyContentType != null)
                    http.Headers.Remove(HttpResponseHeader.ContentType);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }
        }
    }
}
