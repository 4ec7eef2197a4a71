/*
 * Tests the LiveData service's WCF endpoints and its DataAccess layer against the database.
 * LiveDataFixture starts the host once for the class through its protected OnStart and stops it in
 * Dispose. Tests reach the endpoints through Call, which opens a fresh channel for each use. Each
 * test uses a new SIP URI, so rows left by earlier tests or runs do not match.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.DAL;
using Xunit;

namespace Backend.Tests
{
    // Opens 020's three hosts as mono-service does (OnStart; AuthPort, PicturePort, StatsPort are
    // 9205-9207 in tests/App.config), over the MariaDB scripts/test.sh starts and fills with 019's schema.
    public class LiveDataFixture : IDisposable
    {
        /// <summary>
        /// The one host instance shared by every test in the class.
        /// </summary>
        readonly DRANOTRA.Kernel.LiveData.LiveDataService.LiveDataService host = new DRANOTRA.Kernel.LiveData.LiveDataService.LiveDataService();

        public LiveDataFixture()
        {
            Invoke("OnStart", new object[] { new string[0] });
        }

        void Invoke(string method, object[] args)
        {
            host.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, args);
        }

        /// <summary>
        /// A new factory for each call, aborted in finally whether the call returns or throws.
        /// Results must therefore be fully read inside call (hence ToList) before the channel goes
        /// away.
        /// </summary>
        public T Call<TService, T>(int port, string path, Func<TService, T> call)
        {
            var factory = new ChannelFactory<TService>(new NetTcpBinding(), "net.tcp://localhost:" + port + "/" + path);
            try { return call(factory.CreateChannel()); }
            finally { factory.Abort(); }
        }

        public void Dispose()
        {
            Invoke("OnStop", new object[0]);
        }
    }

    public class LiveDataTests : IClassFixture<LiveDataFixture>
    {
        readonly LiveDataFixture f;
        public LiveDataTests(LiveDataFixture fixture) { f = fixture; }

        static string NewSip() { return "sip:" + Guid.NewGuid().ToString("N") + "@test.local"; }

        /// <summary>
        /// A seeded Random gives the same bytes for the same seed and length.
        /// </summary>
        static byte[] Bytes(int length, int seed)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// The WCF calls need a result, so void operations are wrapped in lambdas that return 0.
        /// </summary>
        T Auth<T>(Func<IAuthenticationService, T> call) { return f.Call(9205, "livedataauth", call); }
        T Pictures<T>(Func<IPictureService, T> call) { return f.Call(9206, "livedatapicture", call); }

        [Fact]
        public void SignInRecordLivesFromSignInToSignOut()
        {
            var sip = NewSip();
            var ticket = Guid.NewGuid().ToString();
            Auth(s => { s.SignInUser(sip, "dev1", DeviceType.IPhone, ticket, "http://localhost/cb1", "1.0"); return 0; });
            var info = Auth(s => s.GetUserSignInInfo(sip).ToList()).Single();
            Assert.Equal(new object[] { sip, "dev1", DeviceType.IPhone, "http://localhost/cb1", "1.0" },
                new object[] { info.SipUri, info.DeviceId, info.DeviceType, info.CallbackUri, info.DeviceVersion });

            Auth(s => { s.UpdateSignInInfo(ticket, "http://localhost/cb2"); return 0; });
            Assert.Equal("http://localhost/cb2", Auth(s => s.GetChannelUri(ticket)));

            Auth(s => { s.SignOutUser(ticket); return 0; });
            Assert.Empty(Auth(s => s.GetUserSignInInfo(sip).ToList()));
            // Checks the database too, so the row is gone and not just hidden from the service.
            using (var ctx = new DBDataContext())
                Assert.False(ctx.SignInInfos.Any(i => i.Ticket == ticket));
        }

        [Fact]
        public void PhotosComeBackByteForByte()
        {
            var sip = NewSip();
            byte[] small = Bytes(300, 1), large = Bytes(3000, 2);
            Pictures(s => { s.SetUserPhoto(sip, small); s.SetLargeUserPhoto(sip, large); return 0; });
            Assert.Equal(small, Pictures(s => s.GetUserPhoto(sip)));
            Assert.Equal(large, Pictures(s => s.GetLargeUserPhoto(sip)));
            // An unknown SIP URI gives null for either photo.
            Assert.Null(Pictures(s => s.GetUserPhoto(NewSip())));
            Assert.Null(Pictures(s => s.GetLargeUserPhoto(NewSip())));
        }

        [Fact]
        public void StartFailsAndReleasesOpenedHostsWhenALaterPortIsTaken()
        {
            // The fixture holds 9205-9207: a second start opens the auth host on a free port, fails on
            // the picture port, and must fail as a whole with nothing left listening.
            AppSettings.Set("AuthPort", "9295");
            try
            {
                var second = new DRANOTRA.Kernel.LiveData.LiveDataService.LiveDataService();
                var start = second.GetType().GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
                // The fixture already holds the picture port, so OnStart fails; reflection reports
                // this as TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => start.Invoke(second, new object[] { new string[0] }));
                // A refused connection on 9295 shows the auth host opened on the free port was
                // closed again.
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("localhost", 9295));
            }
            finally { AppSettings.Set("AuthPort", "9205"); }
        }

        [Fact]
        public void StatsAreAppendedAsRows()
        {
            // The rows must be newer than one minute before the call.
            var start = DateTime.UtcNow.AddMinutes(-1);
            f.Call<IStatsService, int>(9207, "stats", s => { s.UpdateUserStats(11, 12, 13, 14); s.UpdateMessagesStats(21, 22, 23); return 0; });
            using (var ctx = new DBDataContext())
            {
                // The newest row by Id is taken as the one just appended.
                var user = ctx.UserStats.OrderByDescending(r => r.Id).First();
                Assert.Equal(new[] { 11, 12, 13, 14 }, new[] { user.WP7, user.IPhone, user.Ipad, user.Android });
                Assert.True(user.TimeStamp > start, user.TimeStamp.ToString("o"));
                var messages = ctx.MessageStats.OrderByDescending(r => r.Id).First();
                Assert.Equal(new[] { 21, 22, 23 }, new[] { messages.MessagesSent, messages.MessagesReceived, messages.NumberOfCallViaWork });
                Assert.True(messages.Timestamp > start, messages.Timestamp.ToString("o"));
            }
        }

        [Fact]
        public void SignInAgainOnTheSameDeviceTakesTheNewTicketSoItsChannelIsFound()
        {
            var sip = NewSip();
            // The same device signs in twice. The second ticket replaces the first, so only it
            // finds the channel, and a single row remains with version "2".
            DataAccess.SignInUser(sip, "dev1", DeviceType.Android, "first-" + sip, "http://localhost/a", "1");
            DataAccess.SignInUser(sip, "dev1", DeviceType.Android, "second-" + sip, "http://localhost/b", "2");
            DataAccess.UpdateSignInInfo("second-" + sip, "http://localhost/channel");
            Assert.Equal("http://localhost/channel", DataAccess.GetChannelUri("second-" + sip));
            Assert.Null(DataAccess.GetChannelUri("first-" + sip));
            Assert.Equal("2", DataAccess.GetUserSignInInfo(sip).Single().DeviceVersion);
            DataAccess.SignOutUser("second-" + sip);
            Assert.Empty(DataAccess.GetUserSignInInfo(sip));
        }

        [Fact]
        public void SetUserImageKeepsTheLargePictureAndPhotosOver8000BytesComeBackWhole()
        {
            var sip = NewSip();
            // Both photos exceed 8000 bytes (20000 and 9000). Setting the small image after the
            // large one must leave the large one intact.
            byte[] large = Bytes(20000, 3), small = Bytes(9000, 4);
            DataAccess.SetUserImage(sip, Bytes(100, 5));
            DataAccess.SetLargeImage(sip, large);
            DataAccess.SetUserImage(sip, small);
            Assert.Equal(small, DataAccess.GetUserImage(sip));
            Assert.Equal(large, DataAccess.GetLargeUserImage(sip));
        }
    }
}
