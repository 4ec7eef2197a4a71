/*
 * Adds Uri extension methods for PUT, POST, DELETE and GET that hand each request to HttpHelper
 * and adapt its string results to typed callbacks. A body is turned into a string before the call,
 * by a caller-supplied serializer or by SerializeXml/SerializeJson. The response string is turned
 * into RESULT the same way inside the success lambda. Calls that expect no response body wrap
 * their handler with EnsureEmptyResultHandler, which reports non-empty text to errorHandler. The
 * errorHandler and optional headerHandler are passed through to HttpHelper unchanged.
 */
using System;
using System.Net;

using SomeKit.Http;
using SomeKit.Authentication;
using SomeKit.Serialization;
using System.Diagnostics;

namespace SomeKit.TypeSafe
{
    public static class ClientHelper
    {
        #region -- PUT

        public static void Put(this Uri uri, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // With no success callback, the wrapper only checks that the response is empty, so
            // success is silent.
            HttpHelper.Put(uri, EnsureEmptyResultHandler(errorHandler), errorHandler, headerHandler);
           
        }

        public static void Put(this Uri uri, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.Put(uri, EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void Put<BODY> (this Uri uri, BODY body, Action<Exception> errorHandler,
                                      Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            // The serializer runs here, synchronously, before HttpHelper is called, so an
            // exception from it reaches the caller directly rather than errorHandler.
            HttpHelper.Put(uri, serializer(body), EnsureEmptyResultHandler(errorHandler), errorHandler, headerHandler);
        }

        public static void PutXml<BODY> (this Uri uri, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The lambda `() => {}` can only convert to Action, so overload resolution picks the
            // PutXml taking Action handler below rather than the RESULT overloads.
            PutXml(uri, body, () => {}, errorHandler, headerHandler);
        }

        public static void PutJson<BODY>(this Uri uri, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            PutJson(uri, body, () => { }, errorHandler, headerHandler);
        }

        public static void Put<BODY>(this Uri uri, BODY body,
                                     Action handler, Action<Exception> errorHandler,
                                      Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.Put(uri, serializer(body), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void PutXml<BODY>(this Uri uri, BODY body,
                                 Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The body is serialized as XML for the static BODY type, and the response is only
            // checked for being empty.
            HttpHelper.PutXml(uri, body.SerializeXml(), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void PutJson<BODY>(this Uri uri, BODY body,
                                 Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PutJson(uri, body.SerializeJson(), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void Put<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler,
                                  Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            // The deserializer runs inside the success callback, so a parse failure is thrown from
            // HttpHelper's callback rather than passed to errorHandler here.
            HttpHelper.Put(uri, res => handler(deserializer(res)), errorHandler, headerHandler);
        }

        public static void PutXml<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // A null body sends a PUT with no payload; only the response is parsed, as XML into
            // RESULT.
            HttpHelper.PutXml(uri, null, res => handler(res.DeserializeXml<RESULT>()), errorHandler, headerHandler);
        }

        public static void PutJson<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PutJson(uri, null, res => handler(res.DeserializeJson<RESULT>()), errorHandler, headerHandler);
        }

        public static void Put<BODY, RESULT>(this Uri uri, BODY body, 
                                             Action<RESULT> handler, Action<Exception> errorHandler,
                                             Func<BODY,string> serializer, Func<string, RESULT> deserializer,
                                             Action<HttpWebRequest> headerHandler = null)
        {
            // Both conversions are caller-supplied: serializer runs now, deserializer when the
            // response arrives.
            HttpHelper.Put(uri, serializer(body), res => handler(deserializer(res)), errorHandler, headerHandler);
        }

        public static void PutXml<BODY, RESULT>(this Uri uri, BODY body,
                                             Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PutXml(uri, body.SerializeXml(), res => handler(res.DeserializeXml<RESULT>()), errorHandler, headerHandler);
        }

        public static void PutJson<BODY, RESULT>(this Uri uri, BODY body,
                                             Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PutJson(uri, body.SerializeJson(), res => handler(res.DeserializeJson<RESULT>()), errorHandler, headerHandler);
        }

        #endregion

        #region -- DELETE

        /// <summary>
        /// Every parameter after uri is optional. uri.Delete() sends the request with no callbacks,
        /// and a non-empty response then only trips the Debug assertion because errorHandler is
        /// null.
        /// </summary>
        public static void Delete(this Uri uri, 
                                  Action handler = null, Action<Exception> errorHandler = null,
                                  Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.Delete(uri, EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        #endregion

        /// <summary>
        /// Builds the string callback given to HttpHelper. For null or "" it just calls handler.
        /// For "ok" it calls errorHandler with a message quoting "ok", then still calls handler, so
        /// both callbacks can fire for one response. Either callback may be null and is then
        /// skipped.
        /// </summary>
        private static Action<string> EnsureEmptyResultHandler(Action<Exception> errorHandler, Action handler = null)
        {
            return res =>
            {
                // The assertion fires only in Debug builds, before errorHandler gets the same
                // condition.
                Debug.Assert(string.IsNullOrEmpty(res));
                if (!string.IsNullOrEmpty(res) && errorHandler != null)
                    errorHandler(new Exception(string.Format("Invalid result from service. Empty result expected. \"{0}\" received.", res)));

                // This runs whether or not the response was empty, so handler must not assume
                // success was confirmed.
                if (handler != null)
                    handler();
            };
        }

        #region -- POST

        public static void Post(this Uri uri, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The same shape as the matching PUT overload: no success callback, only the
            // empty-response check.
            HttpHelper.Post(uri, EnsureEmptyResultHandler(errorHandler), errorHandler, headerHandler);
        }

        public static void Post(this Uri uri, Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.Post(uri, EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void Post<BODY>(this Uri uri, BODY body, Action<Exception> errorHandler,
                                      Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            // As with PUT, serializer exceptions are thrown here before any request is made.
            HttpHelper.Post(uri, serializer(body), EnsureEmptyResultHandler(errorHandler), errorHandler, headerHandler);
        }

        public static void PostXml<BODY>(this Uri uri, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The empty lambda again selects the Action-handler PostXml overload, keeping the
            // empty-response check.
            PostXml(uri, body, () => {}, errorHandler, headerHandler);
        }

        public static void PostJson<BODY>(this Uri uri, BODY body, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            PostJson(uri, body, () => { }, errorHandler, headerHandler);
        }

        public static void Post<BODY>(this Uri uri, BODY body,
                                     Action handler, Action<Exception> errorHandler,
                                      Func<BODY, string> serializer, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.Post(uri, serializer(body), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void PostXml<BODY>(this Uri uri, BODY body,
                                 Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The XML body is produced before the call; the response must be empty or errorHandler
            // is called.
            HttpHelper.PostXml(uri, body.SerializeXml(), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void PostJson<BODY>(this Uri uri, BODY body,
                                 Action handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PostJson(uri, body.SerializeJson(), EnsureEmptyResultHandler(errorHandler, handler), errorHandler, headerHandler);
        }

        public static void Post<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler,
                                  Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            // The response text is converted by the caller's deserializer inside the success
            // callback, then passed to handler.
            HttpHelper.Post(uri, res => handler(deserializer(res)), errorHandler, headerHandler);
        }

        public static void PostXml<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // A null body posts nothing; the response is parsed as XML into RESULT.
            HttpHelper.PostXml(uri, null, res => handler(res.DeserializeXml<RESULT>()), errorHandler, headerHandler);
        }

        public static void PostJson<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            HttpHelper.PostJson(uri, null, res => handler(res.DeserializeJson<RESULT>()), errorHandler, headerHandler);
        }

        public static void Post<BODY, RESULT>(this Uri uri, BODY body,
                                             Action<RESULT> handler, Action<Exception> errorHandler,
                                             Func<BODY,string> serializer, Func<string, RESULT> deserializer,
                                             Action<HttpWebRequest> headerHandler = null)
        {
            // serializer runs immediately and deserializer runs on the response, as in the
            // matching PUT.
            HttpHelper.Post(uri, serializer(body), res => handler(deserializer(res)), errorHandler, headerHandler);
        }

        public static void PostXml<BODY, RESULT>(this Uri uri, BODY body,
                                             Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // The body is written as XML and the response is read back as XML; the body and result
            // formats are not mixed.
            HttpHelper.PostXml(uri, body.SerializeXml(), res => handler(res.DeserializeXml<RESULT>()), errorHandler, headerHandler);
        }

        public static void PostJson<BODY, RESULT>(this Uri uri, BODY body,
                                             Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // JSON is used both ways, through DataContractJsonSerializer for BODY and RESULT.
            HttpHelper.PostJson(uri, body.SerializeJson(), res => handler(res.DeserializeJson<RESULT>()), errorHandler, headerHandler);
        }
        #endregion


        #region -- GET

        public static void Get<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, 
                                  Func<string, RESULT> deserializer, Action<HttpWebRequest> headerHandler = null)
        {
            // GET sends no body, so only a deserializer is needed; it runs on the response string
            // before handler.
            HttpHelper.Get(uri, res => handler(deserializer(res)), errorHandler, headerHandler);
        }

        public static void GetXml<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler , Action<HttpWebRequest> headerHandler = null)
        {
            // Calls HttpHelper.GetXml rather than Get, then parses the response as XML into
            // RESULT.
            HttpHelper.GetXml(uri, res => handler(res.DeserializeXml<RESULT>()), errorHandler, headerHandler);
        }

        public static void GetJson<RESULT>(this Uri uri, Action<RESULT> handler, Action<Exception> errorHandler, Action<HttpWebRequest> headerHandler = null)
        {
            // Calls HttpHelper.GetJson, then parses the response as JSON into RESULT; a parse
            // error is thrown from inside the callback.
            HttpHelper.GetJson(uri, res => handler(res.DeserializeJson<RESULT>()), errorHandler, headerHandler);
        }

        #endregion
    }
}
