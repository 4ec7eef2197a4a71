// Stands in for WCF's System.ServiceModel.Activation.ServiceRoute (ASP.NET routing to a WCF
// service), which Mono 6.8 lacks. Requests under "prefix/" go to one Mono SvcHttpHandler per route.
using System.Reflection;
using System.Web;
using System.Web.Routing;

namespace System.ServiceModel.Activation
{
    public class ServiceRoute : Route
    {
        // The routes here all pass WebServiceHostFactory; the host is always built as a WebServiceHost.
        public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
            : base(routePrefix + "/{*pathInfo}", new SvcRouteHandler(routePrefix, serviceType))
        {
        }

        private class SvcRouteHandler : IRouteHandler
        {
            private readonly string prefix;
            private readonly Type serviceType;
            private IHttpHandler handler;

            public SvcRouteHandler(string prefix, Type serviceType)
            {
                this.prefix = prefix;
                this.serviceType = serviceType;
            }

            public IHttpHandler GetHttpHandler(RequestContext requestContext)
            {
                // Mono matches UriTemplate "" only with the trailing slash.
                var http = requestContext.HttpContext;
                if (http.Request.AppRelativeCurrentExecutionFilePath == "~/" + prefix)
                    http.RewritePath("~/" + prefix + "/");
                lock (this)
                {
                    if (handler == null)
                    {
                        // What Mono's SvcHttpHandlerFactory does before it builds a handler.
                        var wcf = typeof(ServiceHost).Assembly;
                        wcf.GetType("System.ServiceModel.ServiceHostingEnvironmentInternal")
                            .GetProperty("InAspNet", BindingFlags.Static | BindingFlags.NonPublic)
                            .SetValue(null, true, null);
                        handler = (IHttpHandler)Activator.CreateInstance(
                            wcf.GetType("System.ServiceModel.Channels.SvcHttpHandler"),
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                            new object[] { serviceType, typeof(RouteServiceHostFactory), "/" + prefix }, null);
                    }
                    return handler;
                }
            }
        }
    }
}
