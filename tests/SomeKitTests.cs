/*
 * Tests SomeKit's HTTP helpers, serializers and AES wrapper. Each HTTP test starts ServeOnce, a
 * one-request listener on a background task whose reply function sees the request and its body.
 * The test then makes the call through the callback API and blocks in Wait until the success or
 * error callback fires. Authorized decodes the Basic header back into a user and password so that
 * the reply can echo them. The serialization and AES tests run in memory and use no listener.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SomeKit.Authentication;
using SomeKit.Security;
using SomeKit.Serialization;
using SomeKit.TypeSafe;
using SomeKit.TypeSafe.BasicAuthentication;
using Xunit;

namespace Backend.Tests
{
    [DataContract]
    public class Greeting
    {
        /// <summary>
        /// The JSON replies in the tests use these two member names, which deserialization maps
        /// back onto the properties.
        /// </summary>
        [DataMember] public string Text { get; set; }
        [DataMember] public int Count { get; set; }
    }

    public class SomeKitTests
    {
        const string Prefix = "http://127.0.0.1:9024/";

        // Serves one request: checks the Authorization header and answers with what reply() gives.
        static Task<string> ServeOnce(Func<HttpListenerRequest, string, string> reply, int status = 200)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            // The listener is started before the task runs, so the client's request cannot arrive
            // before the prefix is registered.
            return Task.Run(() =>
            {
                try
                {
                    // GetContext blocks the task until the single request arrives; the finally
                    // clause closes the listener whether the reply succeeded or threw.
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string text = reply(context.Request, body);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.KeepAlive = false; // the next test's listener is a new one: no reuse of this connection
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    // server.Wait() in each test rethrows any exception from this task, such as
                    // one from a failing reply function.
                    return body;
                }
                finally { listener.Close(); }
            });
        }

        static T Wait<T>(Action<Action<T>, Action<Exception>> call)
        {
            var done = new TaskCompletionSource<T>();
            // TrySetResult and TrySetException make a second callback harmless: only the first
            // result or exception is kept.
            call(r => done.TrySetResult(r), e => done.TrySetException(e));
            Assert.True(done.Task.Wait(10000), "no reply");
            // After the error callback, Result throws an AggregateException that wraps the error;
            // ErrorReplyReachesErrorHandler asserts on exactly that.
            return done.Task.Result;
        }

        static string Authorized(HttpListenerRequest request)
        {
            string user, password;
            // Decode fills the user and password from the header's value, and they come back
            // joined by a slash, as in "bob/pw".
            BasicAuthenticationHelper.Decode(request.Headers["Authorization"], out user, out password);
            return user + "/" + password;
        }

        [Fact]
        public void GetJsonWithBasicAuthenticationReturnsTypedResult()
        {
            var server = ServeOnce((req, body) => "{\"Count\":2,\"Text\":\"" + req.HttpMethod + " " + Authorized(req) + "\"}");
            var result = Wait<Greeting>((ok, err) => new Uri(Prefix + "hello").GetJson<Greeting>("bob", "pw", ok, err));
            Assert.Equal("GET bob/pw", result.Text);
            Assert.Equal(2, result.Count);
            server.Wait();
        }

        [Fact]
        public void PostJsonWithBasicAuthenticationSendsBodyAndReturnsTypedResult()
        {
            var server = ServeOnce((req, body) =>
                req.ContentType == "application/json" && body.Contains("\"Text\":\"hi\"")
                    ? "{\"Count\":3,\"Text\":\"" + Authorized(req) + "\"}" : "{}");
            var result = Wait<Greeting>((ok, err) =>
                new Uri(Prefix + "hello").PostJson<Greeting, Greeting>("alice", "a:b", new Greeting { Text = "hi" }, ok, err));
            Assert.Equal("alice/a:b", result.Text);
            Assert.Equal(3, result.Count);
            server.Wait();
        }

        [Fact]
        public void ErrorReplyReachesErrorHandler()
        {
            // A 404 status with a JSON body must still go to the error callback.
            var server = ServeOnce((req, body) => "{}", 404);
            var error = Assert.Throws<AggregateException>(() =>
                Wait<Greeting>((ok, err) => new Uri(Prefix + "missing").GetJson<Greeting>(ok, err)));
            // The inner exception is the error passed to err, expected to be a WebException.
            Assert.IsType<WebException>(error.InnerException);
            server.Wait();
        }

        [Fact]
        public void XmlAndJsonSerializationRoundTrip()
        {
            // The text mixes markup characters, quotes and a non-ASCII letter, which each
            // serializer must escape and restore.
            var greeting = new Greeting { Text = "round <trip> \"é\"", Count = 7 };
            var fromXml = greeting.SerializeXml().DeserializeXml<Greeting>();
            var fromJson = greeting.SerializeJson().DeserializeJson<Greeting>();
            Assert.Equal(greeting.Text, fromXml.Text);
            Assert.Equal(7, fromXml.Count);
            Assert.Equal(greeting.Text, fromJson.Text);
            Assert.Equal(7, fromJson.Count);
        }

        [Fact]
        public void AesDecryptsWithTheSamePasswordOnly()
        {
            string secret = AES.Encrypt("top secret text", "password", "salt1234");
            Assert.NotEqual("top secret text", secret);
            Assert.Equal("top secret text", AES.Decrypt(secret, "password", "salt1234"));
            string other = null;
            // Decrypting with the wrong password may throw or may return other text; either way
            // the result must differ from the plaintext.
            try { other = AES.Decrypt(secret, "another", "salt1234"); }
            catch (Exception) { }
            Assert.NotEqual("top secret text", other);
        }
    }
}
