/*
 * Sets up the web application at startup: ten URL prefixes are each routed to a WCF service class
 * hosted for web-style requests. Then log4net is configured from a file in the application root,
 * and that file is watched for edits.
 */
namespace DRANOTRA.FrontEnd.Service
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.Web;
    using System.Web.Routing;

    using log4net;
    using log4net.Config;

    public class Global : System.Web.HttpApplication
    {
        private void Application_Start(object sender, EventArgs e)
        {
            this.RegisterRoutes();
            string configPath = Server.MapPath("~/log4net.config");
            // ConfigureAndWatch re-reads the file whenever it changes, so logging settings take
            // effect without restarting the application.
            XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(configPath));
        }

        private void RegisterRoutes()
        {
            // Requests whose path starts with a prefix, such as profile/..., are served by that
            // service type through WebServiceHostFactory.
            RouteTable.Routes.Add(new ServiceRoute("profile", new WebServiceHostFactory(), typeof(ProfileService)));
            RouteTable.Routes.Add(new ServiceRoute("authentication", new WebServiceHostFactory(), typeof(AuthenticationService)));
            RouteTable.Routes.Add(new ServiceRoute("contact", new WebServiceHostFactory(), typeof(ContactService)));
            RouteTable.Routes.Add(new ServiceRoute("search", new WebServiceHostFactory(), typeof(SearchService)));
            RouteTable.Routes.Add(new ServiceRoute("image", new WebServiceHostFactory(), typeof(ImageService)));
            RouteTable.Routes.Add(new ServiceRoute("user", new WebServiceHostFactory(), typeof(UserService)));
            RouteTable.Routes.Add(new ServiceRoute("calendar", new WebServiceHostFactory(), typeof(CalendarService)));
            RouteTable.Routes.Add(new ServiceRoute("conversation", new WebServiceHostFactory(), typeof(ConversationService)));
            RouteTable.Routes.Add(new ServiceRoute("mpn", new WebServiceHostFactory(), typeof(MPNService)));
            RouteTable.Routes.Add(new ServiceRoute("cf", new WebServiceHostFactory(), typeof(CallForwardingService)));
        }
    }
}
