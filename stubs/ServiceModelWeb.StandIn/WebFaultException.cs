// Stands in for WCF's System.ServiceModel.Web.WebFaultException<T>, which Mono 6.8 lacks: a fault
// whose detail reaches the HTTP client as the reply body with the given status code.
using System.Net;

namespace System.ServiceModel.Web
{
    internal interface IWebFault
    {
        object DetailObject { get; }
        Type DetailType { get; }
        HttpStatusCode StatusCode { get; }
    }

    public class WebFaultException<T> : FaultException<T>, IWebFault
    {
        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(detail, new FaultReason(Convert.ToString(detail)))
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }

        object IWebFault.DetailObject { get { return Detail; } }

        Type IWebFault.DetailType { get { return typeof(T); } }
    }
}
