/*
 * Sends asynchronous HTTP requests through HttpWebRequest and reports the outcome through
 * callbacks rather than return values. The verb helpers build a request with GetRequest, which
 * runs the caller's header handler, optionally set XML or JSON content and accept types, and hand
 * the request to SendRequest. With a body, the request stream is opened first and
 * GetRequestStreamCallback writes the body before asking for the response; without one, the
 * response is requested directly. GetResponseCallback reads the whole response as a string for the
 * result handler, and failures at any stage go to the error handler when one is given.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using SomeKit.Authentication;

namespace SomeKit.Http
{
    public static class HttpHelper
    {
        public static class SerializationType
        {
            public const string XML = "application/xml";
            public const string JSON = "application/json";
        }

        public static class Verbs
        {
            public const string GET = "GET";
            public const string POST = "POST";
            public const string PUT = "PUT";
            public const string DELETE = "DELETE";
        }

        /// <summary>
        /// Carries the request and both callbacks across each Begin/End pair, so the static
        /// callbacks can finish the call; it travels as the AsyncState object.
        /// </summary>
        private class AsyncState
        {
            public HttpWebRequest Request { get; set; }
            public Action<string> FinalHandler { get; set; }
            public Action<Exception> ErrorHandler { get; set; }
        }

        /// <summary>
        /// Adds the body for the request-stream stage; the same object is then read as a plain
        /// AsyncState by GetResponseCallback.
        /// </summary>
        private class AsyncStateWithBody : AsyncState
        {
            public string Body { get; set; }
        }

        public static void Delete(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // DELETE sends no body, so it uses the body-less SendRequest and goes straight to the
            // response stage.
            var request = uri.GetRequest(Verbs.DELETE, headerHandler);
            request.SendRequest(resultHandler, errorHandler);
        }

        public static void SendRequest(this Uri uri, string verb, string contentType, string acceptType, Action<string> resultHandler, Action<Exception> errorHandler, string body = null, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetRequest(verb, headerHandler);
            // The setters ignore null or empty types, so callers can pass null to leave either
            // header alone; they run after the header handler, so a non-empty value here replaces
            // one the handler set.
            request.SetContentType(contentType);
            request.SetAcceptType(acceptType);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static HttpWebRequest GetRequest(this Uri uri, string verb, Action<HttpWebRequest> headerHandler = null)
        {
            // The cast gives null for non-HTTP schemes such as file URIs, so this helper expects
            // an http or https URI.
            var request = WebRequest.Create(uri) as HttpWebRequest;
            request.Method = verb;
            // The header handler runs after the method is set and before anything is sent, so it
            // can add headers or credentials.
            if (headerHandler != null)
                headerHandler(request);
            return request;
        }

        public static HttpWebRequest GetRequest(this Uri uri, string verb, string contentType, string acceptType, Action<HttpWebRequest> headerHandler = null)
        {
            // Chain is called on a possibly null headerHandler, which works because Chain skips a
            // null first action; the caller's handler runs before the content and accept types are
            // applied.
            return uri.GetRequest(verb, headerHandler.Chain(request =>
            {
                request.SetContentType(contentType);
                request.SetAcceptType(acceptType);
            }));
        }

        private static HttpWebRequest GetXmlRequest(this Uri uri, string verb, bool setContentType = true, Action<HttpWebRequest> headerHandler = null)
        {
            // A false setContentType gives a null content type, which SetContentType skips; for
            // example, GetXml ends with Accept set to application/xml and no Content-Type.
            return uri.GetRequest(verb, setContentType ? SerializationType.XML : null, SerializationType.XML, headerHandler);
        }

        private static HttpWebRequest GetJsonRequest(this Uri uri, string verb, bool setContentType = true, Action<HttpWebRequest> headerHandler = null)
        {
            return uri.GetRequest(verb, setContentType ? SerializationType.JSON : null, SerializationType.JSON, headerHandler);
        }

        /// <summary>
        /// Second stage for requests with a body: finishes opening the request stream, writes the
        /// body, then starts the response stage with the same state object.
        /// </summary>
        private static void GetRequestStreamCallback(IAsyncResult asyncResult)
        {
            var state = asyncResult.AsyncState as AsyncStateWithBody;
            try
            {
                Stream postStream = state.Request.EndGetRequestStream(asyncResult);

                // The body is encoded as UTF-8, so the byte count can exceed the character count:
                // "é" is one char but two bytes.
                if (!string.IsNullOrEmpty(state.Body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(state.Body);
                    postStream.Write(bytes, 0, bytes.Length);
                    postStream.Close();
                }

                // The response is requested only after the body has been written; exceptions from
                // this stage go to the error handler and are dropped when there is none.
                state.Request.BeginGetResponse(GetResponseCallback, state);
            }
            catch (Exception ex)
            {
                if (state.ErrorHandler != null)
                    state.ErrorHandler(ex);
            }
        }

        /// <summary>
        /// Final stage: completes the response, reads its whole body into one string and delivers
        /// it to the result handler.
        /// </summary>
        private static void GetResponseCallback(IAsyncResult asyncResult)
        {
            var state = asyncResult.AsyncState as AsyncState;
            try
            {
                // EndGetResponse throws a WebException for error status codes such as 404, so
                // those reach the error handler rather than the result handler.
                var response = state.Request.EndGetResponse(asyncResult);
                Stream responseStream = response.GetResponseStream();
                var responseReader = new StreamReader(responseStream);

                string result = responseReader.ReadToEnd();

                responseStream.Close();
                responseReader.Close();
                response.Close();

                // This call is inside the try, so an exception thrown by the result handler is
                // also passed to the error handler.
                if (state.FinalHandler != null)
                    state.FinalHandler(result);
            }
            catch (Exception ex)
            {
                if (state.ErrorHandler != null)
                    state.ErrorHandler(ex);
            }
        }

        public static void Post(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetRequest(Verbs.POST, headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static void Post(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // A null body makes SendRequest skip the request stream, so this POST is sent without
            // writing a body.
            uri.Post(null, resultHandler, errorHandler, headerHandler);
        }

        public static void PostXml(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The named argument leaves setContentType at true, so both Content-Type and Accept
            // become application/xml.
            var request = uri.GetXmlRequest(Verbs.POST, headerHandler: headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static void PostJson(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetJsonRequest(Verbs.POST, headerHandler: headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static void Get(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetRequest(Verbs.GET, headerHandler);
            request.SendRequest(resultHandler, errorHandler);
        }

        public static void GetXml(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetXmlRequest(Verbs.GET, false, headerHandler);
            request.SendRequest(resultHandler, errorHandler);
        }

        public static void GetJson(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetJsonRequest(Verbs.GET, false, headerHandler);
            request.SendRequest(resultHandler, errorHandler);
        }

        public static void Put(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetRequest(Verbs.PUT, headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static void Put(this Uri uri, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            uri.Put(null, resultHandler, errorHandler, headerHandler);
        }

        public static void PutXml(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetXmlRequest(Verbs.PUT, headerHandler: headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        public static void PutJson(this Uri uri, string body, Action<string> resultHandler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            var request = uri.GetJsonRequest(Verbs.PUT, headerHandler: headerHandler);
            request.SendRequest(body, resultHandler, errorHandler);
        }

        /// <summary>
        /// Body-less send that starts the response stage directly. The catch covers only failures
        /// raised synchronously by BeginGetResponse; later failures arrive through
        /// GetResponseCallback.
        /// </summary>
        public static void SendRequest(this HttpWebRequest request, Action<string> resultHandler = null, Action<Exception> errorHandler = null)
        {
            try
            {
                request.BeginGetResponse(GetResponseCallback, new AsyncState()
                {
                    Request = request,
                    FinalHandler = resultHandler,
                    ErrorHandler = errorHandler
                });
            }
            catch (Exception ex)
            {
                if (errorHandler != null)
                    errorHandler(ex);
            }
        }

        /// <summary>
        /// A null or empty body goes to the body-less overload; any other body opens the request
        /// stream first, and both paths end in GetResponseCallback.
        /// </summary>
        public static void SendRequest(this HttpWebRequest request, string body, Action<string> resultHandler = null, Action<Exception> errorHandler = null)
        {
            try
            {
                if (string.IsNullOrEmpty(body))
                    request.SendRequest(resultHandler, errorHandler);
                else
                    request.BeginGetRequestStream(
                        GetRequestStreamCallback,
                        new AsyncStateWithBody()
                        {
                            Request = request,
                            Body = body,
                            FinalHandler = resultHandler,
                            ErrorHandler = errorHandler
                        });
            }
            catch (Exception ex)
            {
                if (errorHandler != null)
                    errorHandler(ex);
            }
        }

        public static void SetAcceptType(this HttpWebRequest request, string acceptType)
        {
            if (!string.IsNullOrEmpty(acceptType))
                request.Accept = acceptType;
        }

        public static void SetContentType(this HttpWebRequest request, string contentType)
        {
            if (!string.IsNullOrEmpty(contentType))
                request.ContentType = contentType;
        }

        /// <summary>
        /// Sets the Authorization header from BasicAuthenticationHelper.Encode; a null or empty
        /// user name throws ArgumentException, while a null password is treated as empty.
        /// </summary>
        public static void SetBasicAuthentication(this HttpWebRequest request, string userName, string password)
        {
            if (String.IsNullOrEmpty(userName))
                throw new ArgumentException(string.Format("User name cannot be empty."));

            if (password == null)
                password = string.Empty;

            request.Headers[HttpRequestHeader.Authorization] = BasicAuthenticationHelper.Encode(userName, password);
        }
    }
}
