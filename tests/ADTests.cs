/*
 * Starts the AD authentication and AD search services in this process by invoking their protected
 * OnStart through reflection, setting the Port app setting just before each start. The tests then
 * call the services through net.tcp channel proxies. xUnit builds a new instance of this class for
 * every test, so each test's constructor binds 9201 and 9202 again. That only works if the
 * previous test's Dispose has aborted its proxies and called OnStop on both services.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService;
using DRANOTRA.Kernel.AD.Search.ADSearchService;
using DRANOTRA.Kernel.Common.AD.Contracts;
using Xunit;

namespace Backend.Tests
{
    // 004 (AD authentication) and 001 (AD search) opened as mono-service does (OnStart, Port from
    // appSettings) on 9201 and 9202, called over net.tcp; the directory is stubs/' directory.xml.
    public class ADTests : IDisposable
    {
        readonly ServiceBase auth = new ADAuthService(), search = new ADSearchService();
        readonly IAuthenticationService authProxy;
        readonly ISearchService searchProxy;

        public ADTests()
        {
            Start(auth, "9201");
            Start(search, "9202");
            authProxy = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), "net.tcp://localhost:9201/authentication").CreateChannel();
            searchProxy = new ChannelFactory<ISearchService>(new NetTcpBinding(), "net.tcp://localhost:9202/search").CreateChannel();
        }

        /// <summary>
        /// Setting Port and then starting must happen as a pair, one service at a time, because the
        /// service reads the setting during OnStart; setting both ports first would leave both
        /// services on the last value.
        /// </summary>
        static void Start(ServiceBase service, string port)
        {
            AppSettings.Set("Port", port);
            // The array holds one null element, so OnStart receives a null args array. Any
            // exception it throws arrives wrapped in TargetInvocationException.
            service.GetType().GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });
        }

        /// <summary>
        /// Abort rather than Close, so that teardown does not wait on, or fail on, a channel in a
        /// faulted state.
        /// </summary>
        public void Dispose()
        {
            ((ICommunicationObject)authProxy).Abort();
            ((ICommunicationObject)searchProxy).Abort();
            foreach (var service in new[] { auth, search })
                service.GetType().GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }

        string Search(string query)
        {
            // A null Contacts list counts as no hits and gives "". Each hit becomes "DisplayName
            // Uri", and the hits are sorted and joined with "; ", so the expected strings do not
            // depend on the order the service returns them in.
            return string.Join("; ", (searchProxy.SearchUser(query).Contacts ?? Enumerable.Empty<DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.LIContact>())
                .Select(c => c.DisplayName + " " + c.Uri).OrderBy(s => s));
        }

        [Fact]
        public void AuthenticateAgainstADAcceptsOnlyTheRightPassword()
        {
            // Only the matching account, domain and password are accepted; a wrong password, an
            // unknown account or another domain each give false rather than a fault.
            Assert.True(authProxy.AuthenticateAgainstAD("jdoe", "contoso", "Doe-pass1"));
            Assert.False(authProxy.AuthenticateAgainstAD("jdoe", "contoso", "Smith-pass1"));
            Assert.False(authProxy.AuthenticateAgainstAD("nobody", "contoso", "Doe-pass1"));
            Assert.False(authProxy.AuthenticateAgainstAD("jdoe", "fabrikam", "Doe-pass1"));
        }

        [Fact]
        public void GetUserSIPUriGivesAddressOrNull()
        {
            Assert.Equal("sip:john.doe@contoso.local", authProxy.GetUserSIPUri("jdoe"));
            // An account that exists but has no SIP address gives null.
            Assert.Null(authProxy.GetUserSIPUri("abrown"));
        }

        [Fact]
        public void GetUserSIPUriEscapesFilterCharacters()
        {
            // Unescaped, "*" and "j*" would match jdoe and "jdoe)(" would break the filter.
            Assert.Null(authProxy.GetUserSIPUri("*"));
            Assert.Null(authProxy.GetUserSIPUri("j*"));
            Assert.Null(authProxy.GetUserSIPUri("jdoe)("));
        }

        [Fact]
        public void SearchUserFindsByAccountNameOrNamePrefix()
        {
            Assert.Equal("John Doe sip:john.doe@contoso.local", Search("jdoe"));
            // Andrew Green (disabled) and Andy Brown (no SIP address) are left out.
            Assert.Equal("Anna Smith sip:anna.smith@contoso.local; Anne Jones sip:anne.jones@contoso.local", Search("An"));
            // An empty query gives no contacts rather than every entry in the directory.
            Assert.Equal("", Search(""));
        }

        [Fact]
        public void WildcardSearchMapsFirstWordToGivenNameAndLastToSurname()
        {
            Assert.Equal("Anna Smith sip:anna.smith@contoso.local", Search("An Sm"));
            // The middle word "Marie" plays no part: "Anne" is matched as the given name and "Jo"
            // as the surname.
            Assert.Equal("Anne Jones sip:anne.jones@contoso.local", Search("Anne Marie Jo"));
            // A single word is not matched against the surname, so a surname on its own finds
            // nothing.
            Assert.Equal("", Search("Jones"));
        }
    }
}
