// Stands in for the parts of WCF's web hosting that Mono 6.8 gets wrong or lacks when a service is
// reached through ServiceRoute: builds the WebServiceHost (on the tolerant encoder), turns
// WebFaultException<T> into its status and detail, and absorbs Mono's void-reply and late-reply crashes.
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Collections.ObjectModel;

namespace System.ServiceModel.Activation
{
    internal class RouteServiceHostFactory : WebServiceHostFactory
    {
        // Mono's SvcHttpHandler passes the service type's full name.
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            var serviceType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(constructorString)).First(t => t != null);
            var host = CreateServiceHost(serviceType, baseAddresses);
            // WebServiceHost adds no default endpoint where one exists at the base address already.
            var binding = new CustomBinding(new WebHttpBinding());
            var encoding = binding.Elements.Find<MessageEncodingBindingElement>();
            binding.Elements[binding.Elements.IndexOf(encoding)] = new TolerantWebEncodingElement(encoding);
            host.AddServiceEndpoint(serviceType, binding, baseAddresses[0]);
            host.Description.Behaviors.Add(new WebFaultBehavior());
            return host;
        }
    }

    internal class WebFaultBehavior : IServiceBehavior, IErrorHandler, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
            {
                channel.ErrorHandlers.Add(this);
                foreach (var endpoint in channel.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                    foreach (var operation in endpoint.DispatchRuntime.Operations)
                    {
                        var description = serviceDescription.Endpoints
                            .SelectMany(e => e.Contract.Operations).First(o => o.Name == operation.Name);
                        var get = description.Behaviors.Find<WebGetAttribute>();
                        var invoke = description.Behaviors.Find<WebInvokeAttribute>();
                        var json = (get != null ? get.ResponseFormat : invoke != null ? invoke.ResponseFormat : WebMessageFormat.Xml) == WebMessageFormat.Json;
                        var isVoid = description.SyncMethod != null && description.SyncMethod.ReturnType == typeof(void);
                        operation.Invoker = new MarkingInvoker(operation.Invoker, new ReplyKind { Json = json, Void = isVoid });
                    }
                }
            }
        }

        // A reply that comes after its web request has ended throws HttpException; the error is
        // handled here, since Mono would answer it with a fault that throws again and ends the process.
        public bool HandleError(Exception error)
        {
            return error is System.Web.HttpException;
        }

        // Mono's web encoder cannot write a SOAP fault (the host dies), so every error becomes a
        // plain reply: a WebFaultException's detail with its status, anything else its message with 500.
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var web = error as IWebFault;
            var detail = web != null ? web.DetailObject : error.Message;
            var detailType = web != null ? web.DetailType : typeof(string);
            var kind = OperationContext.Current != null ? OperationContext.Current.Extensions.Find<ReplyKind>() : null;
            var json = kind != null && kind.Json;
            if (kind != null)
                OperationContext.Current.Extensions.Remove(kind); // the fault has a body to send
            XmlObjectSerializer serializer = json
                ? (XmlObjectSerializer)new DataContractJsonSerializer(detailType)
                : new DataContractSerializer(detailType);
            fault = Message.CreateMessage(version, null, detail, serializer);
            fault.Properties.Add(WebBodyFormatMessageProperty.Name,
                new WebBodyFormatMessageProperty(json ? WebContentFormat.Json : WebContentFormat.Xml));
            var http = new HttpResponseMessageProperty { StatusCode = web != null ? web.StatusCode : HttpStatusCode.InternalServerError };
            http.Headers[HttpResponseHeader.ContentType] = json ? "application/json; charset=utf-8" : "application/xml; charset=utf-8";
            fault.Properties.Add(HttpResponseMessageProperty.Name, http);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return null;
        }

        // Mono crashes writing a void operation's empty reply body.
        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            var kind = OperationContext.Current != null ? OperationContext.Current.Extensions.Find<ReplyKind>() : null;
            if (reply == null || kind == null || !kind.Void)
                return;
            object property;
            if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
                reply.Properties.Add(HttpResponseMessageProperty.Name, property = new HttpResponseMessageProperty());
            ((HttpResponseMessageProperty)property).SuppressEntityBody = true;
        }

        // What the current call's operation replies: JSON or not, a body or none.
        private class ReplyKind : IExtension<OperationContext>
        {
            public bool Json;
            public bool Void;

            public void Attach(OperationContext owner)
            {
            }

            public void Detach(OperationContext owner)
            {
            }
        }

        private class MarkingInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly ReplyKind kind;

            public MarkingInvoker(IOperationInvoker inner, ReplyKind kind)
            {
                this.inner = inner;
                this.kind = kind;
            }

            public bool IsSynchronous { get { return inner.IsSynchronous; } }

            public object[] AllocateInputs()
            {
                return inner.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                OperationContext.Current.Extensions.Add(kind);
                return inner.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                OperationContext.Current.Extensions.Add(kind);
                return inner.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                return inner.InvokeEnd(instance, out outputs, result);
            }
        }
    }
}
