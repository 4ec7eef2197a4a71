using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.FrontEnd.Service;
using DRANOTRA.FrontEnd.Service.Helpers;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using Xunit;

namespace Backend.Tests
{
    // The front end (007) hosted as scripts/start.sh hosts it: the site assembled from 007's build
    // output under fastcgi-mono-server4 (FastCGI on 9229) behind nginx on 9280, its Web.config
    // pointing at kernel hosts opened in process as mono-service opens them (OnStart): AD
    // authentication (004) on 9221, AD search (001) on 9222, calendar (011) on 9223.
    public class FrontEndFixture : IDisposable
    {
        public readonly string Run = Path.Combine(Path.GetTempPath(), "frontend-tests-" + Guid.NewGuid().ToString("N"));
        readonly List<ServiceBase> kernel = new List<ServiceBase>();
        readonly Process fastcgi;

        public FrontEndFixture()
        {
            var mailbox = Directory.CreateDirectory(Path.Combine(Run, "mailboxes", "john.doe@contoso.local")).FullName;
            File.WriteAllText(Path.Combine(mailbox, "calendar.txt"), DateTime.Now.AddHours(2).ToString("s") + " | 30 | Planning | Room 2 | false | 0");
            Start(new DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService.ADAuthService(), "Port", "9221");
            Start(new DRANOTRA.Kernel.AD.Search.ADSearchService.ADSearchService(), "Port", "9222");
            Start(new DRANOTRA.Kernel.Calendar.CalService.CalendarService(), "Port", "9223", "ExchangeVersion", "2010sp1",
                "UseAutoDiscover", "false", "EWSUrl", new Uri(Path.Combine(Run, "mailboxes")).AbsoluteUri);

            var testOutput = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            var root = Path.GetDirectoryName(testOutput);
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root);
            var output = Path.Combine(root, "007_DRANOTRAFrontEndService", "bin", Path.GetFileName(Path.GetDirectoryName(testOutput)), "net48");
            var site = Directory.CreateDirectory(Path.Combine(Run, "frontend", "bin")).Parent.FullName;
            foreach (var dll in Directory.GetFiles(output, "*.dll"))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
            foreach (var file in new[] { "Global.asax", "log4net.config" })
                File.Copy(Path.Combine(output, file), Path.Combine(site, file));
            // The kernel addresses localhost:8101-8106 become the test hosts' 9221-9226.
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(output, "Web.config")).Replace("localhost:810", "localhost:922"));
            File.WriteAllText(Path.Combine(Run, "nginx.conf"), File.ReadAllText(Path.Combine(output, "nginx.conf"))
                .Replace("127.0.0.1:8080", "127.0.0.1:9280").Replace("127.0.0.1:8090", "127.0.0.1:9229"));

            fastcgi = Process.Start(new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + site + " /socket=tcp:127.0.0.1:9229") { UseShellExecute = false });
            Nginx("");
            // The first request compiles Global.asax and registers the routes.
            HttpStatusCode status = 0;
            for (var i = 0; i < 120 && status != HttpStatusCode.OK; i++, Thread.Sleep(500))
                Call("GET", "profile/serviceprofile", null, null, out status);
        }

        void Nginx(string signal)
        {
            Process.Start(new ProcessStartInfo("nginx", "-p " + Run + "/ -c " + Run + "/nginx.conf -e " + Run + "/nginx-error.log " + signal) { UseShellExecute = false }).WaitForExit();
        }

        void Start(ServiceBase service, params string[] settings)
        {
            // Mono builds a new read-only AppSettings collection on each read: set the values in
            // the configuration it reads them from.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var appSettings = ((Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
            for (var i = 0; i < settings.Length; i += 2)
            {
                appSettings.Remove(settings[i]);
                appSettings.Add(settings[i], settings[i + 1]);
            }
            service.GetType().GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            kernel.Add(service);
        }

        public string Call(string method, string path, string authorization, string json, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9280/" + path);
            request.Method = method;
            request.Timeout = 60000;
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
            Nginx("-s stop");
            fastcgi.Kill();
            fastcgi.WaitForExit();
            foreach (var service in kernel)
                service.GetType().GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            Directory.Delete(Run, true);
        }
    }

    public class FrontEndTests : IClassFixture<FrontEndFixture>
    {
        readonly FrontEndFixture f;
        public FrontEndTests(FrontEndFixture fixture) { f = fixture; }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ProfileRoutesCheckThePasswordAgainstTheDirectory()
        {
            HttpStatusCode status;
            Assert.Contains("\"AllowDeviceCredentialsPersistence\":true", f.Call("GET", "profile/serviceprofile", null, null, out status));
            Assert.Equal(HttpStatusCode.OK, status);
            // UriTemplate "" answers with and without the trailing slash.
            foreach (var path in new[] { "profile/", "profile" })
            {
                Assert.Contains("\"DeviceCapabilities\":[1,2,3,4]", f.Call("POST", path, Base64("contoso:jdoe:Doe-pass1"), null, out status));
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("\"jdoe is not authorized against Active Directory. Please check your credentials\"",
                    f.Call("POST", path, Base64("contoso:jdoe:Smith-pass1"), null, out status));
                Assert.Equal(HttpStatusCode.Unauthorized, status);
            }
            Assert.Equal("", f.Call("GET", "profile/clientcredentials", Base64("contoso:asmith:Smith-pass1"), null, out status));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(">asmith is not authorized against Active Directory", f.Call("GET", "profile/clientcredentials", Base64("contoso:asmith:x"), null, out status));
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public void SignInRejectsAnUnsupportedDeviceBeforeAnyKernelCall()
        {
            HttpStatusCode status;
            Assert.Equal("\"Device BlackBerry is not supported\"",
                f.Call("POST", "authentication/signin", Base64("contoso:jdoe:Doe-pass1:BlackBerry:device-1"), "\"Online\"", out status));
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public void SearchContactsWithNoDirectoryMatchGivesAnEmptyList()
        {
            HttpStatusCode status;
            Assert.Equal("[]", f.Call("POST", "search/searchcontacts", "ticket", "\"zzz\"", out status));
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public void GetCalendarGivesTheSignedInUsersAppointments()
        {
            HttpStatusCode status;
            var query = "{\"UserEmail\":\"john.doe@contoso.local\",\"DaysAhead\":3}";
            var reply = f.Call("POST", "calendar/getcalendar", Base64("contoso:jdoe:Doe-pass1"), query, out status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"Subject\":\"Planning\"", reply);
            Assert.Contains("\"Location\":\"Room 2\"", reply);
            f.Call("POST", "calendar/getcalendar", Base64("contoso:jdoe:wrong"), query, out status);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public void DecodeSplitsEachCredentialForm()
        {
            string domain, user, password, ticket, deviceId, version;
            DeviceType device;
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pa ss"), out domain, out user, out password);
            Assert.Equal(new[] { "contoso", "jdoe", "pa ss" }, new[] { domain, user, password });
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:T-1"), out domain, out user, out password, out ticket);
            Assert.Equal(new[] { "contoso", "jdoe", "pw", "T-1" }, new[] { domain, user, password, ticket });
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Android:dev-9"), out domain, out user, out password, out device, out deviceId, out version);
            Assert.Equal(new[] { "contoso", "jdoe", "pw", "dev-9", "old version" }, new[] { domain, user, password, deviceId, version });
            Assert.Equal(DeviceType.Android, device);
            AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:IPhone:dev-9:2.1"), out domain, out user, out password, out device, out deviceId, out version);
            Assert.Equal(DeviceType.IPhone, device);
            Assert.Equal("2.1", version);
        }

        [Fact]
        public void DecodeRejectsAWrongPartCountOrBadBase64()
        {
            string domain, user, password, ticket, deviceId, version;
            DeviceType device;
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:T-1"), out domain, out user, out password));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe"), out domain, out user, out password));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw"), out domain, out user, out password, out ticket));
            Assert.Throws<IndexOutOfRangeException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Android"), out domain, out user, out password, out device, out deviceId, out version));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode(Base64("contoso:jdoe:pw:Nokia:dev-9"), out domain, out user, out password, out device, out deviceId, out version));
            Assert.Throws<ArgumentException>(() => AuthenticationHelper.Decode("not*base64", out domain, out user, out password));
        }

        [Fact]
        public void PresenceAndAvailabilityMapBothWays()
        {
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
            Assert.Equal(Presence.Offline_By_Request, PresenceStateAvailability.NoChange.GetPresenceFromState());
            Assert.Equal(PresenceStateAvailability.Offline, Presence.OffWork.GetAvailabilityFromPresence());
        }

        [Fact]
        public void AvailabilityParsesPresenceNamesIgnoringCase()
        {
            Assert.Equal(PresenceStateAvailability.Away, "away".GetAvailabilityFromState());
            Assert.Equal(PresenceStateAvailability.BeRightBack, "BE_RIGHT_BACK".GetAvailabilityFromState());
            Assert.Equal(PresenceStateAvailability.DoNotDisturb, "Do_Not_Disturb".GetAvailabilityFromState());
            Assert.Throws<ArgumentException>(() => "asleep".GetAvailabilityFromState());
        }

        [Fact]
        public void DecodeFromBase64GivesEmptyForBadInput()
        {
            Assert.Equal("sip:jörg@contoso.local", Base64("sip:jörg@contoso.local").DecodeFromBase64());
            Assert.Equal("", "not*base64".DecodeFromBase64());
            Assert.Equal("", ((string)null).DecodeFromBase64());
        }
    }
}
