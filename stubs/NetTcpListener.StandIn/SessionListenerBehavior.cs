// Stands in for Mono's net.tcp channel listener under a service host (see TcpSessionListener): a
// service behavior, named in a program's App.config, that gives each net.tcp endpoint of the host
// a TCP transport whose session channels come from TcpSessionListener.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace NetTcpListener.StandIn
{
    public class SessionListenerElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(SessionListenerBehavior); } }

        protected override object CreateBehavior()
        {
            return new SessionListenerBehavior();
        }
    }

    public class SessionListenerBehavior : IServiceBehavior
    {
        // Runs before the host builds its listeners from the endpoints' bindings.
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                var binding = new CustomBinding(endpoint.Binding);
                var tcp = binding.Elements.Find<TcpTransportBindingElement>();
                if (tcp == null || tcp is SessionTcpTransport)
                    continue;
                binding.Elements[binding.Elements.IndexOf(tcp)] = new SessionTcpTransport(tcp);
                endpoint.Binding = binding;
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    public class SessionTcpTransport : TcpTransportBindingElement
    {
        public SessionTcpTransport(TcpTransportBindingElement settings) : base(settings)
        {
        }

        public override BindingElement Clone()
        {
            return new SessionTcpTransport(this);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            var mono = base.BuildChannelListener<TChannel>(context);
            if (typeof(TChannel) != typeof(IDuplexSessionChannel))
                return mono;
            return (IChannelListener<TChannel>)new TcpSessionListener(mono, context.Binding);
        }
    }
}
