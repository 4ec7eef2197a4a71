/*
 * Extension methods on Uri that make the same HTTP calls as the same-named Uri extensions without
 * credentials, adding HTTP basic authentication on the way. Each public method passes its
 * arguments through unchanged, except the caller's optional header callback, which it swaps for a
 * wrapper built by one of the three private helpers. The wrapper runs the caller's callback first,
 * then for the Xml and Json variants sets the Accept and Content-Type media types, and finally
 * sets the basic authentication credentials. Because these steps run after the caller's own
 * callback, a maintainer adding headers should expect the values set here to be applied last.
 */
using System;
using System.Net;

using SomeKit.Serialization;
using SomeKit.Http;

namespace SomeKit.TypeSafe.BasicAuthentication
{
    /// <summary>
	/// httpでの簡易呼び出しをサポートするクラスです。
	/// </summary>
    public static class ClientHelper
    {
        #region POST

        /// <summary>
        /// Simplest overload: no body, no result and no success callback, only an error callback.
        /// headerHandler may stay null because the wrapper checks it when the request is prepared.
        /// </summary>
        public static void Post(this Uri uri, string userName, string password, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The wrapper captures userName and password in a closure and does nothing until the
            // forwarded call invokes it on the request it builds.
            uri.Post(errorHandler, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Same as the previous overload but with a success callback that takes no arguments.
        /// </summary>
        public static void Post(this Uri uri, string userName, string password, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Post(handler, errorHandler, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// serializer turns body into the request text. The credentials go through the generic
        /// wrapper, so no media type is set here and any Content-Type must come from the caller's
        /// headerHandler.
        /// </summary>
        public static void Post<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Post<BODY>(body, errorHandler, serializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// XML variant: takes no serializer and forwards to PostXml. Its wrapper sets
        /// application/xml as both Accept and Content-Type before adding the credentials.
        /// </summary>
        public static void PostXml<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostXml(body, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// JSON counterpart of PostXml above, with application/json as both media types.
        /// </summary>
        public static void PostJson<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostJson(body, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        public static void Post<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Post<BODY>(body, handler, errorHandler, serializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PostXml<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostXml<BODY>(body, handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PostJson<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostJson<BODY>(body, handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Response-only overload: deserializer turns the response text into RESULT, which is then
        /// handed to handler. No body is sent by this method.
        /// </summary>
        public static void Post<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Post<RESULT>(handler, errorHandler, deserializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PostXml<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostXml<RESULT>(handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PostJson<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostJson<RESULT>(handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Full form: serializer for the request body and deserializer for the response, both
        /// forwarded untouched along with the authenticated header wrapper.
        /// </summary>
        public static void Post<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Func<BODY, string> serializer, Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Post<BODY, RESULT>(body, handler, errorHandler, serializer, deserializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PostXml<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostXml<BODY, RESULT>(body, handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PostJson<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PostJson<BODY, RESULT>(body, handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        #endregion POST

        #region GET

        /// <summary>
        /// Generic GET: the caller supplies the deserializer and any media-type headers.
        /// </summary>
        public static void Get<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Get<RESULT>(handler, errorHandler, deserializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Unlike the Xml POST and PUT overloads, this does not forward to an Xml-named method. It
        /// calls the generic Get with a lambda that parses the response string through
        /// DeserializeXml&lt;RESULT&gt;, so both the parsing and the XML headers are decided here.
        /// </summary>
        public static void GetXml<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Get<RESULT>(
                handler: handler,
                errorHandler: errorHandler,
                deserializer: s => s.DeserializeXml<RESULT>(),
                headerHandler: headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Same shape as GetXml, but the response string is parsed with
        /// DeserializeJson&lt;RESULT&gt; and the wrapper sets JSON media types.
        /// </summary>
        public static void GetJson<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Get<RESULT>(
                handler: handler,
                errorHandler: errorHandler,
                deserializer: s => s.DeserializeJson<RESULT>(),
                headerHandler: headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        #endregion GET

        #region DELETE

        /// <summary>
        /// Unlike the other overloads, handler and errorHandler both default to null here and are
        /// forwarded as they are.
        /// </summary>
        public static void Delete(this Uri uri, string userName, string password, Action handler = null, Action<Exception> errorHandler = null, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Delete(handler, errorHandler, headerHandler.AppendBasicAuthentication(userName, password));
        }

        #endregion DELETE

        #region helpers

        /// <summary>
        /// 認証用ヘッダーを追加します。
        /// </summary>
        private static Action<HttpWebRequest> AppendBasicAuthentication(this Action<HttpWebRequest> headerHandler, string userName, string password)
        {
            // Returns a new delegate and never calls headerHandler right away. Nothing is applied
            // to a request until the forwarded HTTP call invokes the returned wrapper.
            return request =>
            {
                // This check lets callers use the default null header callback. Calling this
                // extension on a null delegate is legal because it is a static method call, so the
                // null only matters inside the closure.
                if (headerHandler != null)
                    headerHandler(request);
                // Set after the caller's callback runs, so the credentials given as arguments are
                // applied last for every request this wrapper touches.
                request.SetBasicAuthentication(userName, password);
            };
        }

        /// <summary>
        /// xml用と認証用ヘッダーを追加します。
        /// </summary>
        private static Action<HttpWebRequest> AppendXmlAndBasicAuthentication(this Action<HttpWebRequest> headerHandler, string userName, string password)
        {
            // Same structure as AppendBasicAuthentication, with the media-type steps placed
            // between the caller's callback and the credentials.
            return request =>
            {
                if (headerHandler != null)
                    headerHandler(request);
                // Accept and Content-Type are both set even for a GET, where no body is sent; the
                // same wrapper is shared by GET, POST and PUT.
                request.SetAcceptType("application/xml");
                request.SetContentType("application/xml");
                request.SetBasicAuthentication(userName, password);
            };
        }

        /// <summary>
        /// json用と認証用ヘッダーを追加します。
        /// </summary>
        private static Action<HttpWebRequest> AppendJsonAndBasicAuthentication(this Action<HttpWebRequest> headerHandler, string userName, string password)
        {
            // JSON twin of the XML helper; only the media-type string differs.
            return request =>
            {
                if (headerHandler != null)
                    headerHandler(request);
                // application/json is set as Accept, so the JSON deserializer used by GetJson
                // receives the format it expects when the server honours Accept.
                request.SetAcceptType("application/json");
                request.SetContentType("application/json");
                request.SetBasicAuthentication(userName, password);
            };
        }
        #endregion helpers

        #region PUT

        /// <summary>
        /// The PUT overloads mirror the POST set one for one: plain, with body, with result, and
        /// with both, each in generic, Xml and Json forms.
        /// </summary>
        public static void Put(this Uri uri, string userName, string password, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put(errorHandler, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void Put(this Uri uri, string userName, string password, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put(handler, errorHandler, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// serializer produces the request text, and no media type is set unless the caller's
        /// headerHandler does it.
        /// </summary>
        public static void Put<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put<BODY>(body, errorHandler, serializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Forwards to PutXml with the XML-and-credentials wrapper. The body is serialized by the
        /// forwarded call, not here.
        /// </summary>
        public static void PutXml<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutXml(body, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PutJson<BODY>(this Uri uri, string userName, string password, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutJson(body, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        public static void Put<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put<BODY>(body, handler, errorHandler, serializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PutXml<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutXml<BODY>(body, handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PutJson<BODY>(this Uri uri, string userName, string password, BODY body, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutJson<BODY>(body, handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Response-only PUT: no body argument, and deserializer maps the response text to RESULT
        /// for handler.
        /// </summary>
        public static void Put<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put<RESULT>(handler, errorHandler, deserializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PutXml<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutXml<RESULT>(handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        public static void PutJson<RESULT>(this Uri uri, string userName, string password, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutJson<RESULT>(handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// Full PUT with serializer and deserializer both caller-supplied; only the header callback
        /// is replaced, by the generic credentials wrapper.
        /// </summary>
        public static void Put<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Func<BODY, string> serializer, Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put<BODY, RESULT>(body, handler, errorHandler, serializer, deserializer, headerHandler.AppendBasicAuthentication(userName, password));
        }

        public static void PutXml<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutXml<BODY, RESULT>(body, handler, errorHandler, headerHandler.AppendXmlAndBasicAuthentication(userName, password));
        }

        /// <summary>
        /// JSON form of the full PUT: the forwarded PutJson handles the body and the response,
        /// while the wrapper adds the JSON media types and then the credentials.
        /// </summary>
        public static void PutJson<BODY, RESULT>(this Uri uri, string userName, string password, BODY body, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.PutJson<BODY, RESULT>(body, handler, errorHandler, headerHandler.AppendJsonAndBasicAuthentication(userName, password));
        }
        #endregion PUT
    }
}
