/*
 * Integration tests for the front end. The front end runs behind nginx and FastCGI. The kernel
 * services it calls are started in this process, and LiveData runs as a separate mono-service
 * process. FrontEndFixture builds all of this once for the test class, in the order its
 * constructor sets out: kernel hosts with AppSettings overrides, the LiveData process, a copied
 * site with rewritten configs, fastcgi, nginx, warm-up polling, then two sign-ins whose tickets
 * the tests reuse. Tests send HTTP requests through Call, which returns the body and status even
 * for error statuses. Dispose tears everything down in reverse, restores the overridden settings
 * and deletes the run folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.FrontEnd.Service;
using DRANOTRA.FrontEnd.Service.Helpers;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using Xunit;

namespace Backend.Tests
{
    // The front end (007) hosted as scripts/start.sh hosts it: the site assembled from 007's build
    // output under fastcgi-mono-server4 (FastCGI on 9229) behind nginx on 9280, its Web.config
    // pointing at kernel hosts opened in process as mono-service opens them (OnStart): AD
    // authentication (004) 9221, AD search (001) 9222, calendar (011) 9223, chat (014) 9224; and
    // LiveData (020) under mono-service on 9225-9227, over the MariaDB scripts/test.sh starts.
    public class FrontEndFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder under the temp path for each fixture. It holds the mailbox, the LiveData
        /// copy, the site, the nginx config and logs, the event log and the LiveData lock file, and
        /// Dispose deletes it with all of them.
        /// </summary>
        public readonly string Run = Path.Combine(Path.GetTempPath(), "frontend-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tickets reused by the route tests. John is retried during construction but may still be
        /// null if every attempt failed; Anna is tried once.
        /// </summary>
        public readonly string John, Anna;
        /// <summary>
        /// Services whose OnStart returned without throwing, in start order; Dispose stops them
        /// newest first.
        /// </summary>
        readonly List<ServiceBase> kernel = new List<ServiceBase>();
        /// <summary>
        /// The value each AppSettings key had before its first override. "Port" is set three times,
        /// but only the first original is kept, so Dispose restores the pre-fixture value.
        /// </summary>
        readonly Dictionary<string, string> changed = new Dictionary<string, string>();
        readonly Process fastcgi;

        /// <summary>
        /// The trailing slash is trimmed so GetDirectoryName yields the parent. For example,
        /// .../bin/Debug/net48 gives Configuration "Debug", which is used to find the sibling
        /// projects' builds of the same configuration.
        /// </summary>
        static readonly string TestOutput = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(TestOutput));
        static string Root
        {
            get
            {
                // Walks up from the configuration folder until a folder holds Backend.sln. If none
                // does, GetDirectoryName eventually returns null and the next Path.Combine throws.
                var root = Path.GetDirectoryName(TestOutput);
                while (!File.Exists(Path.Combine(root, "Backend.sln")))
                    root = Path.GetDirectoryName(root);
                return root;
            }
        }

        public FrontEndFixture()
        {
            // One appointment two hours from now, written as " | "-separated fields. The calendar
            // service's EWSUrl below is the file URI of the mailboxes folder, and the calendar
            // test expects its subject and location back.
            var mailbox = Directory.CreateDirectory(Path.Combine(Run, "mailboxes", "john.doe@contoso.local")).FullName;
            File.WriteAllText(Path.Combine(mailbox, "calendar.txt"), DateTime.Now.AddHours(2).ToString("s") + " | 30 | Planning | Room 2 | false | 0");
            // Each Start writes its settings just before that service's OnStart, so the same key
            // ("Port") can carry a different value for each service.
            Start(new DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService.ADAuthService(), "Port", "9221");
            Start(new DRANOTRA.Kernel.AD.Search.ADSearchService.ADSearchService(), "Port", "9222");
            Start(new DRANOTRA.Kernel.Calendar.CalService.CalendarService(), "Port", "9223", "ExchangeVersion", "2010sp1",
                "UseAutoDiscover", "false", "EWSUrl", new Uri(Path.Combine(Run, "mailboxes")).AbsoluteUri);
            // LiveData runs in its own process, as the README runs it: Mono's net.tcp client leaves a
            // completed transaction on its pool threads, which LINQ to SQL in the same process trips on.
            var liveData = Path.Combine(Root, "DRANOTRA.Kernel.LiveData.LiveDataService", "bin", Configuration, "net48");
            // The build output is copied so the config rewrite below never touches it.
            var liveDataCopy = Directory.CreateDirectory(Path.Combine(Run, "livedata")).FullName;
            foreach (var file in Directory.GetFiles(liveData))
                File.Copy(file, Path.Combine(liveDataCopy, Path.GetFileName(file)));
            var exe = Path.Combine(liveDataCopy, "DRANOTRA.Kernel.LiveData.LiveDataService.exe");
            // Every quoted value starting with 810 becomes 922, so "8105" becomes "9225"; this
            // moves LiveData's endpoints onto 9225-9227.
            File.WriteAllText(exe + ".config", File.ReadAllText(exe + ".config").Replace("\"810", "\"922"));
            // -l names the lock file that Dispose later reads for the process id to kill, and -d
            // sets the working folder. WaitForExit waits only for the mono-service command; the
            // service keeps running until Dispose.
            var service = new ProcessStartInfo("mono-service", "-l:" + Run + "/livedata.lock -d:" + liveDataCopy + " " + exe) { UseShellExecute = false };
            service.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Run + "/eventlog";
            Process.Start(service).WaitForExit();
            // Chat is started after the LiveData process is launched. Its settings point at AD
            // authentication (9221), LiveData auth and stats (9225, 9227) and a front-end port of
            // 9228.
            Start(new DRANOTRA.Kernel.Chat.LPChatService.ChatService(), "ChatPort", "9224", "FriendlyName", "LPChatService",
                "GRUU", "sip:lpchat@localhost;gruu", "PORT", "5061", "HomeServer", "localhost", "AuthenticationServerName", "localhost",
                "AuthenticationPort", "9221", "AuthTimeoutInMinutes", "20", "LiveDataAuthServer", "localhost", "LiveDataAuthPort", "9225",
                "LiveDataStatsServer", "localhost", "LiveDataStatsPort", "9227", "FrontEndServer", "localhost", "FrontEndPort", "9228");

            var output = Path.Combine(Root, "DRANOTRA.FrontEnd.Service", "bin", Configuration, "net48");
            // CreateDirectory returns the bin folder; Parent gives the site root that holds
            // Global.asax, log4net.config and Web.config.
            var site = Directory.CreateDirectory(Path.Combine(Run, "frontend", "bin")).Parent.FullName;
            foreach (var dll in Directory.GetFiles(output, "*.dll"))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
            foreach (var file in new[] { "Global.asax", "log4net.config" })
                File.Copy(Path.Combine(output, file), Path.Combine(site, file));
            // The kernel addresses localhost:8101-8106 become the test hosts' 9221-9226.
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(output, "Web.config")).Replace("localhost:810", "localhost:922"));
            // The config is written into Run because nginx is started with -p Run. Its listen
            // address moves to 9280, and its FastCGI upstream moves to 9229, where
            // fastcgi-mono-server4 listens below.
            File.WriteAllText(Path.Combine(Run, "nginx.conf"), File.ReadAllText(Path.Combine(output, "nginx.conf"))
                .Replace("127.0.0.1:8080", "127.0.0.1:9280").Replace("127.0.0.1:8090", "127.0.0.1:9229"));

            // Serves the copied site as the root application.
            fastcgi = Process.Start(new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + site + " /socket=tcp:127.0.0.1:9229") { UseShellExecute = false });
            // An empty signal starts nginx.
            Nginx("");
            // The first request compiles Global.asax and registers the routes.
            HttpStatusCode status = 0;
            // Up to 120 tries, 500 ms apart (about a minute). Call reports status 0 when nothing
            // answers, so the loop keeps going until nginx and FastCGI respond. Success is not
            // asserted here.
            for (var i = 0; i < 120 && status != HttpStatusCode.OK; i++, Thread.Sleep(500))
                Call("GET", "profile/serviceprofile", null, null, out status);
            // 014 starts its communication platform ten seconds after OnStart.
            for (var i = 0; i < 60 && (John = SignIn("contoso:jdoe:Doe-pass1:Phone7:dev-j")) == null; i++)
                Thread.Sleep(500);
            // Anna signs in with the optional trailing version field ("2.0"); John's credentials
            // have none.
            Anna = SignIn("contoso:asmith:Smith-pass1:Android:dev-a:2.0");
        }

        public string SignIn(string credentials)
        {
            HttpStatusCode status;
            // The Base64 credentials go in the Authorization header, and the body is the JSON
            // string "Online".
            var ticket = Call("POST", "authentication/signin", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)), "\"Online\"", out status);
            // The ticket comes back as a JSON string, so the surrounding quotes are trimmed.
            return status == HttpStatusCode.OK ? ticket.Trim('"') : null;
        }

        void Nginx(string signal)
        {
            // -p, -c and -e keep nginx's prefix, config and error log inside Run. The signal is
            // appended: "" starts nginx and "-s stop" stops it.
            Process.Start(new ProcessStartInfo("nginx", "-p " + Run + "/ -c " + Run + "/nginx.conf -e " + Run + "/nginx-error.log " + signal) { UseShellExecute = false }).WaitForExit();
        }

        void Start(ServiceBase service, params string[] settings)
        {
            // Settings come as key, value pairs; an odd count would index past the end.
            for (var i = 0; i < settings.Length; i += 2)
            {
                if (!changed.ContainsKey(settings[i]))
                    changed[settings[i]] = AppSettings.Get(settings[i]);
                AppSettings.Set(settings[i], settings[i + 1]);
            }
            // A null service only applies settings; Dispose uses this to restore the originals.
            if (service == null)
                return;
            // OnStart is protected on ServiceBase, so it is reached by reflection. An exception it
            // throws arrives wrapped in TargetInvocationException, and the service is then not
            // added to kernel.
            service.GetType().GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            kernel.Add(service);
        }

        public string Call(string method, string path, string authorization, string json, out HttpStatusCode status)
        {
            // Every request goes through nginx on 9280, not straight to FastCGI.
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9280/" + path);
            request.Method = method;
            request.Timeout = 60000;
            // The header carries raw Base64 credentials or a ticket, with no scheme prefix.
            if (authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            if (json != null)
            {
                request.ContentType = "application/json";
                using (var body = request.GetRequestStream())
                    body.Write(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
            }
            else if (method == "POST")
                request.ContentLength = 0;
            HttpWebResponse response;
            // HttpWebRequest throws on 4xx/5xx, but the exception carries the response, so its
            // status and body are returned as for success. Only failures without a response
            // (refused connection, timeout) yield status 0 and null.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            catch (WebException) { status = 0; return null; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // Shutdown runs in this order: nginx, the LiveData process (SIGTERM to the pid in its
            // lock file), FastCGI, then the in-process kernel hosts.
            Nginx("-s stop");
            Process.Start("kill", "-TERM " + File.ReadAllText(Path.Combine(Run, "livedata.lock")).Trim()).WaitForExit();
            fastcgi.Kill();
            fastcgi.WaitForExit();
            // Reverses the list in place, so chat stops first and AD authentication last.
            kernel.Reverse();
            foreach (var service in kernel)
                service.GetType().GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // Put back the settings other tests read from tests/App.config.
            Start(null, changed.SelectMany(c => new[] { c.Key, c.Value }).ToArray());
            // Removes the run folder and everything the fixture put in it.
            Directory.Delete(Run, true);
        }
    }

    /// <summary>
    /// All tests in this class share one FrontEndFixture, and the route tests rely on its John and
    /// Anna tickets.
    /// </summary>
    public class FrontEndTests : IClassFixture<FrontEndFixture>
    {
        readonly FrontEndFixture f;
        public FrontEndTests(FrontEndFixture fixture) { f = fixture; }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Fails unless the status matches, with the status and body in the message; returns the
        /// body for further checks.
        /// </summary>
        string Call(string method, string path, string authorization, string json, HttpStatusCode expected = HttpStatusCode.OK)
        {
            HttpStatusCode status;
            var reply = f.Call(method, path, authorization, json, out status);
            Assert.True(expected == status, status + " " + reply);
            return reply;
        }

        // Polls a route until its reply shows what an asynchronous step on the chat server did.
        string Until(string path, string authorization, string expected)
        {
            // Starting from "" guarantees at least one request. The loop makes up to 40 POSTs 250
            // ms apart (about 10 s), and each must return OK.
            var reply = "";
            for (var i = 0; i < 40 && !reply.Contains(expected); i++, Thread.Sleep(250))
                reply = Call("POST", path, authorization, null);
            Assert.Contains(expected, reply);
            return reply;
        }

        [Fact]
        public void ProfileRoutesCheckThePasswordAgainstTheDirectory()
        {
            // The service profile needs no Authorization header.
            Assert.Contains("\"AllowDeviceCredentialsPersistence\":true", Call("GET", "profile/serviceprofile", null, null));
            // UriTemplate "" answers with and without the trailing slash.
            foreach (var path in new[] { "profile/", "profile" })
            {
                // Both paths check the password: the right one gives the profile, and a wrong one
                // gives 401 with the message as a JSON string.
                Assert.Contains("\"DeviceCapabilities\":[1,2,3,4]", Call("POST", path, Base64("contoso:jdoe:Doe-pass1"), null));
                Assert.Equal("\"jdoe is not authorized against Active Directory. Please check your credentials\"",
                    Call("POST", path, Base64("contoso:jdoe:Smith-pass1"), null, HttpStatusCode.Unauthorized));
            }
            // Valid credentials give an empty body; a bad password's reply contains the message
            // right after a '>' character.
            Assert.Equal("", Call("GET", "profile/clientcredentials", Base64("contoso:asmith:Smith-pass1"), null));
            Assert.Contains(">asmith is not authorized against Active Directory",
                Call("GET", "profile/clientcredentials", Base64("contoso:asmith:x"), null, HttpStatusCode.Unauthorized));
        }

        [Fact]
        public void SignInRejectsAnUnsupportedDeviceAndSignOutEndsTheTicket()
        {
            // An unknown device name in the credentials gives 400 before any sign-in.
            Assert.Equal("\"Device BlackBerry is not supported\"",
                Call("POST", "authentication/signin", Base64("contoso:jdoe:Doe-pass1:BlackBerry:device-1"), "\"Online\"", HttpStatusCode.BadRequest));
            // A third user, so signing out does not end the shared John or Anna tickets.
            var ticket = f.SignIn("contoso:ajones:Jones-pass1:IPhone:dev-n");
            Assert.Contains("sip:anne.jones@contoso.local", Call("POST", "user/getselfpresence", ticket, null));
            Assert.Equal("", Call("POST", "authentication/signout", ticket, null));
            // After sign-out the same ticket gives 400 "TicketId is invalid".
            Assert.Equal("\"TicketId is invalid\"", Call("POST", "user/getselfpresence", ticket, null, HttpStatusCode.BadRequest));
        }

        [Fact]
        public void SearchContactsGivesDirectoryMatchesWithTheirPresence()
        {
            // Searching by name returns Anna's SIP URI and a Presence field of 0.
            var reply = Call("POST", "search/searchcontacts", f.John, "\"Anna\"");
            Assert.Contains("\"SipUri\":\"sip:anna.smith@contoso.local\"", reply);
            Assert.Contains("\"Presence\":0", reply);
            // No directory match: an empty list, without asking the chat server.
            Assert.Equal("[]", Call("POST", "search/searchcontacts", "no-such-ticket", "\"zzz\""));
        }

        [Fact]
        public void GetCalendarGivesTheSignedInUsersAppointments()
        {
            // The calendar routes take Base64 credentials, not a ticket. DaysAhead 3 covers the
            // appointment the fixture put two hours ahead.
            var query = "{\"UserEmail\":\"john.doe@contoso.local\",\"DaysAhead\":3}";
            var reply = Call("POST", "calendar/getcalendar", Base64("contoso:jdoe:Doe-pass1"), query);
            Assert.Contains("\"Subject\":\"Planning\"", reply);
            Assert.Contains("\"Location\":\"Room 2\"", reply);
            // A wrong password gives 401 on both calendar routes.
            Call("POST", "calendar/getcalendar", Base64("contoso:jdoe:wrong"), query, HttpStatusCode.Unauthorized);
            Call("POST", "calendar/getmeetingtimeswithindays", Base64("contoso:jdoe:wrong"), query, HttpStatusCode.Unauthorized);
        }

        [Fact]
        public void GetImageGivesThePhotoOrThePlaceholder()
        {
            // A fresh SIP URI, so photos from earlier runs cannot match.
            var sip = "sip:" + Guid.NewGuid().ToString("N") + "@test.local";
            // Writes go straight to LiveData's picture endpoint on 9226, the port the fixture's
            // rewrite produced.
            var factory = new ChannelFactory<IPictureService>(new NetTcpBinding(), "net.tcp://localhost:9226/livedatapicture");
            var pictures = factory.CreateChannel();
            pictures.SetUserPhoto(sip, new byte[] { 1, 2, 3 });
            pictures.SetLargeUserPhoto(sip, new byte[] { 4, 5, 6, 7 });
            // The placeholder row is the started back end's too (same database): put it back afterwards.
            var placeholder = pictures.GetUserPhoto("sip:nopic@domain.com");
            pictures.SetUserPhoto("sip:nopic@domain.com", new byte[] { 9 });
            // The channels are no longer needed; Abort closes the factory without a graceful
            // close.
            factory.Abort();
            try
            {
                using (var web = new WebClient())
                {
                    // The image route takes the Base64 SIP URI in the path and answers with the
                    // raw bytes as image/jpeg.
                    Assert.Equal(new byte[] { 1, 2, 3 }, web.DownloadData("http://127.0.0.1:9280/image/getimage/" + Base64(sip)));
                    Assert.Equal("image/jpeg", web.ResponseHeaders[HttpResponseHeader.ContentType]);
                    Assert.Equal(new byte[] { 4, 5, 6, 7 }, web.DownloadData("http://127.0.0.1:9280/image/getlargeimage/" + Base64(sip)));
                    Assert.Equal(new byte[] { 9 }, web.DownloadData("http://127.0.0.1:9280/image/getimage/" + Base64("sip:nobody@test.local")));
                }
            }
            finally
            {
                // Restores the placeholder through LINQ to SQL: the row is deleted if it did not
                // exist before, otherwise its old picture is written back. Single throws if the
                // row is missing.
                using (var ctx = new DRANOTRA.Kernel.LiveData.DAL.DBDataContext())
                {
                    var row = ctx.UserPhotos.Single(p => p.SipUri == "sip:nopic@domain.com");
                    if (placeholder == null) ctx.UserPhotos.DeleteOnSubmit(row);
                    else row.Picture = placeholder;
                    ctx.SubmitChanges();
                }
            }
        }

        [Fact]
        public void ContactGroupsAreAddedListedAndDeleted()
        {
            // A random six-character suffix keeps group names distinct across runs.
            var name = "Group " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Call("POST", "contact/addgroup", f.John, "\"" + name + "\"");
            var groups = Call("POST", "contact/groups", f.John, null);
            // Takes the text before this group's Name and keeps the part after its last colon. For
            // [{"Id":5,"Name":"Group 1a2b3c"}] that gives "5". This relies on Id directly
            // preceding Name; a missing name makes IndexOf -1 and Substring throw.
            var id = groups.Substring(0, groups.IndexOf(",\"Name\":\"" + name + "\"")).Split(':').Last();
            Call("POST", "contact/deletegroup", f.John, "\"" + id + "\"");
            Assert.DoesNotContain(name, Call("POST", "contact/groups", f.John, null));
        }

        [Fact]
        public void PublishedPresenceComesBackAsSelfPresence()
        {
            // Publishing is asynchronous on the chat server, so self presence is polled until it
            // shows "Presence":3.
            Call("POST", "user/publishpresence", f.Anna, "\"busy\"");
            Assert.Contains("\"SipUri\":\"sip:anna.smith@contoso.local\"", Until("user/getselfpresence", f.Anna, "\"Presence\":3"));
        }

        [Fact]
        public void InviteReachesTheOtherSideAsAnIncomingCall()
        {
            // John invites Anna; her Update route is polled until the incoming call names John as
            // caller.
            Call("POST", "conversation/invite", f.John, "{\"SipURI\":\"sip:anna.smith@contoso.local\",\"Content\":\"Hi Anna\"}");
            Assert.Contains("\"IncomingCalls\":[{\"CallId\":\"", Until("conversation/Update", f.Anna, "\"Caller\":\"sip:john.doe@contoso.local\""));
        }

        [Fact]
        public void CallForwardingModesShowInTheSettings()
        {
            // Forwarding to voicemail shows as CFType 1 with Current "VoiceMail"; disabling shows
            // CFType 0.
            Call("POST", "cf/setcfforwardtovoicemail", f.John, "{\"IsWorkHours\":false}");
            Assert.Contains("\"CFType\":1,\"Current\":\"VoiceMail\"", Call("POST", "user/getcallforwarding", f.John, null));
            Call("POST", "cf/setcfdisable", f.John, "{\"IsWorkHours\":false}");
            Assert.Contains("\"CFType\":0", Call("POST", "user/getcallforwarding", f.John, null));
        }

        [Fact]
        public void ChannelUriIsTakenForASignedInTicket()
        {
            // A signed-in ticket takes the channel URI with an empty reply; an unknown ticket
            // gives 400.
            Assert.Equal("", Call("POST", "mpn/channeluri", f.John, "\"http://localhost:9228/device-j\""));
            Call("POST", "mpn/channeluri", "no-such-ticket", "\"http://localhost:9228/device-x\"", HttpStatusCode.BadRequest);
        }

        [Fact]
        public void DecodeSplitsEachCredentialForm()
        {
            // Decode's overload is chosen by its out parameters: three parts, four with a ticket,
            // or six with device, device id and optional version.
            string domain, user, password, ticket, deviceId, version;
            DeviceType device;
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pa ss"), out domain, out user, out password);
            Assert.Equal(new[] { "contoso", "jdoe", "pa ss" }, new[] { domain, user, password });
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:T-1"), out domain, out user, out password, out ticket);
            Assert.Equal(new[] { "contoso", "jdoe", "pw", "T-1" }, new[] { domain, user, password, ticket });
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Android:dev-9"), out domain, out user, out password, out device, out deviceId, out version);
            // Without a trailing version, version comes back as "old version".
            Assert.Equal(new[] { "contoso", "jdoe", "pw", "dev-9", "old version" }, new[] { domain, user, password, deviceId, version });
            Assert.Equal(DeviceType.Android, device);
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:IPhone:dev-9:2.1"), out domain, out user, out password, out device, out deviceId, out version);
            Assert.Equal(DeviceType.IPhone, device);
            Assert.Equal("2.1", version);
            // A password keeps its colons.
            AuthenticationHelper.Decode(Base64("contoso:jdoe:p:w"), out domain, out user, out password);
            Assert.Equal("p:w", password);
            // Trailing fields are split off from the end, so "p:w:T-1" gives password "p:w" and
            // ticket "T-1".
            AuthenticationHelper.Decode(Base64("contoso:jdoe:p:w:T-1"), out domain, out user, out password, out ticket);
            Assert.Equal(new[] { "p:w", "T-1" }, new[] { password, ticket });
            AuthenticationHelper.Decode(Base64("contoso:jdoe:p:w:Android:dev-9"), out domain, out user, out password, out device, out deviceId, out version);
            Assert.Equal(new[] { "p:w", "dev-9", "old version" }, new[] { password, deviceId, version });
        }

        [Fact]
        public void DecodeRejectsAWrongPartCountOrBadBase64()
        {
            string domain, user, password, ticket, deviceId, version;
            DeviceType device;
            // Too few parts, an unknown device name ("Nokia") and non-Base64 input each throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe"), out domain, out user, out password));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw"), out domain, out user, out password, out ticket));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Android"), out domain, out user, out password, out device, out deviceId, out version));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Nokia:dev-9"), out domain, out user, out password, out device, out deviceId, out version));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode("not*base64", out domain, out user, out password));
        }

        [Fact]
        public void PresenceAndAvailabilityMapBothWays()
        {
            // Each pair is checked in both directions.
            var pairs = new Dictionary<Presence, PresenceStateAvailability>
            {
                { Presence.Online, PresenceStateAvailability.Online }, { Presence.Away, PresenceStateAvailability.Away },
                { Presence.Be_Right_Back, PresenceStateAvailability.BeRightBack }, { Presence.Busy, PresenceStateAvailability.Busy },
                { Presence.Do_Not_Disturb, PresenceStateAvailability.DoNotDisturb }, { Presence.Offline_By_Request, PresenceStateAvailability.Offline },
                { Presence.Unknown, PresenceStateAvailability.Unknown }, { Presence.On_The_Phone, PresenceStateAvailability.On_The_Phone },
            };
            foreach (var pair in pairs)
            {
                Assert.Equal(pair.Value, pair.Key.GetAvailabilityFromPresence());
                Assert.Equal(pair.Key, pair.Value.GetPresenceFromState());
            }
            // These two map only one way: NoChange becomes Offline_By_Request, and OffWork becomes
            // Offline.
            Assert.Equal(Presence.Offline_By_Request, PresenceStateAvailability.NoChange.GetPresenceFromState());
            Assert.Equal(PresenceStateAvailability.Offline, Presence.OffWork.GetAvailabilityFromPresence());
        }

        [Fact]
        public void AvailabilityParsesPresenceNamesIgnoringCase()
        {
            // Names match regardless of case but must keep their underscores; an unknown name
            // throws ArgumentException.
            Assert.Equal(PresenceStateAvailability.Away, "away".GetAvailabilityFromState());
            Assert.Equal(PresenceStateAvailability.BeRightBack, "BE_RIGHT_BACK".GetAvailabilityFromState());
            Assert.Equal(PresenceStateAvailability.DoNotDisturb, "Do_Not_Disturb".GetAvailabilityFromState());
            Assert.Throws<ArgumentException>(() => "asleep".GetAvailabilityFromState());
        }

        [Fact]
        public void DecodeFromBase64GivesEmptyForBadInput()
        {
            // Non-ASCII text round-trips through UTF-8. Bad Base64 and null both give "" rather
            // than throwing.
            Assert.Equal("sip:jörg@contoso.local", Base64("sip:jörg@contoso.local").DecodeFromBase64());
            Assert.Equal("", "not*base64".DecodeFromBase64());
            Assert.Equal("", ((string)null).DecodeFromBase64());
        }
    }
}
