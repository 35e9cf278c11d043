/*
 * These tests drive the products-browser expert advisor through the static ProductsBrowser.
 * StartServer overwrites the shared static Configuration (provider name, feed URL, API URL) so
 * that it points at a TestServer. That server gives one fixed status and body to every request,
 * whatever its path. The TC cases send permission XML and the Galrelin cases send product JSON,
 * and both check which registered applications end up in the BrokerConfig. Failing or malformed
 * answers must give null. The factory and registry cases start no server and check name lookups on
 * their own.
 */
using System;
using System.Linq;
using System.Threading;
using OBDALIA.MetaTrader.ExpertAdvisors;
using OBDALIA.MetaTrader.ExpertAdvisors.Authentication;
using Xunit;

namespace OBDALIA.Tests
{
    // The products-browser expert advisor as the terminal drives it: through ProductsBrowser, with its
    // configuration pointed at a server that the test starts.
    public class ExpertAdvisorTests
    {
        /// <summary>
        /// The assertions below expect demo accounts to keep only 14 and 16, and live accounts to
        /// keep 14, 16 and 17. So 15 and 99 are dropped even though they are listed, and 17 is
        /// dropped only where DemoAccountsCanAccess is false.
        /// </summary>
        private const string TCPermissions = "<config><error_message /><handshake_url_token_key>key</handshake_url_token_key><handshake_url_path>/handshake</handshake_url_path><permissions>"
            + "<application ApplicationID=\"14\" DemoAccountsCanAccess=\"true\" />"
            + "<application ApplicationID=\"15\" DemoAccountsCanAccess=\"true\" />"
            + "<application ApplicationID=\"16\" DemoAccountsCanAccess=\"true\" />"
            + "<application ApplicationID=\"17\" DemoAccountsCanAccess=\"false\" />"
            + "<application ApplicationID=\"99\" DemoAccountsCanAccess=\"true\" />"
            + "</permissions></config>";

        /// <summary>
        /// The answer function ignores the request, so every call the advisor makes gets the same
        /// status and body. FeedUrl has its trailing slash removed, which is why the Galrelin
        /// request is recorded as "GET /?tkn=".
        /// </summary>
        private static TestServer StartServer(string provider, int statusCode, string body)
        {
            var server = new TestServer(request => Tuple.Create(statusCode, body));
            ProductsBrowser.Configuration.BrokerConfigProvider = provider;
            ProductsBrowser.Configuration.FeedUrl = server.Url.TrimEnd('/');
            ProductsBrowser.Configuration.Api = server.Url + "api/";
            return server;
        }

        /// <summary>
        /// Only the demo flag varies between calls; it appears as isDemo in the TC request query.
        /// </summary>
        private static BrokerConfig GetBrokerConfig(int isDemo)
        {
            return ProductsBrowser.GetBrokerConfig("Broker", "42", isDemo, 4, "en-US", "1000", "USD");
        }

        [Fact]
        public void TCProvider_KeepsTheApplicationsTheAccountMayUse()
        {
            using (var server = StartServer("tc", 200, TCPermissions))
            {
                var demo = GetBrokerConfig(1);
                Assert.Equal("key", demo.HandshakeToken);
                Assert.Equal("/handshake", demo.HandshakePath);
                Assert.Equal(new[] { 14, 16 }, demo.Applications.Keys.OrderBy(id => id));
                Assert.Equal(new[] { 14, 16, 17 }, GetBrokerConfig(0).Applications.Keys.OrderBy(id => id));
                // Received matches a prefix, so the token value after "token=" is not checked.
                Assert.True(server.Received("GET /ws_Metatrader.asmx/GetApplicationsByPlatform?isDemo=1&token="));
            }
        }

        /// <summary>
        /// The three refusals are a non-empty error message, a truncated document, and a non-200
        /// status whose body would otherwise be valid. Each must give null and must not throw.
        /// </summary>
        [Theory]
        [InlineData(200, "<config><error_message>Unknown broker</error_message></config>")]
        [InlineData(200, "<config>")]
        [InlineData(500, TCPermissions)]
        public void TCProvider_GivesNoConfigurationWhenTheServiceRefuses(int statusCode, string body)
        {
            using (StartServer("tc", statusCode, body))
            {
                Assert.Null(GetBrokerConfig(0));
            }
        }

        [Fact]
        public void GalrelinProvider_MapsEnabledProductsToRegisteredApplications()
        {
            // "buzz" is enabled and maps to the Market Buzz application. "featured_forex" is
            // disabled, and "unknown" matches no registered application. Single() therefore proves
            // that exactly one of the three survives.
            using (var server = StartServer("galrelin", 200, "{\"brand\":\"/brand\",\"encryptKey\":\"key\",\"products\":[{\"buzz\":true,\"featured_forex\":false,\"unknown\":true}]}"))
            {
                var config = GetBrokerConfig(0);
                Assert.Equal("/brand", config.HandshakePath);
                Assert.Equal("key", config.HandshakeToken);
                Assert.Equal("OBDALIA Market Buzz", config.Applications.Values.Single().Title);
                Assert.True(server.Received("GET /?tkn="));
            }
        }

        /// <summary>
        /// One case is unparsable JSON with status 200; the other is well-formed JSON with status
        /// 403. Neither may produce a configuration.
        /// </summary>
        [Theory]
        [InlineData(200, "{not json")]
        [InlineData(403, "{\"brand\":\"/brand\",\"products\":[]}")]
        public void GalrelinProvider_GivesNoConfigurationWhenTheFeedRefuses(int statusCode, string body)
        {
            using (StartServer("galrelin", statusCode, body))
            {
                Assert.Null(GetBrokerConfig(0));
            }
        }

        [Fact]
        public void ProviderFactory_ChoosesTheProviderByNameRegardlessOfCase()
        {
            // "TC" and "Galrelin" are matched here although StartServer passes "tc" and
            // "galrelin". Names that match no provider, including the empty name, give null and do
            // not throw.
            Assert.IsType<TCBrokerConfigProvider>(new BrokerConfigProviderFactory(new EAConfiguration { BrokerConfigProvider = "TC" }).Create());
            Assert.IsType<GalrelinBrokerConfigProvider>(new BrokerConfigProviderFactory(new EAConfiguration { BrokerConfigProvider = "Galrelin" }).Create());
            Assert.Null(new BrokerConfigProviderFactory(new EAConfiguration { BrokerConfigProvider = "other" }).Create());
            Assert.Null(new BrokerConfigProviderFactory(new EAConfiguration { BrokerConfigProvider = "" }).Create());
        }

        [Fact]
        public void Registry_LooksUpRegistersAndUnregistersApplications()
        {
            // The registry is static and shared with the other tests. Id 50 is registered and then
            // removed within this test so that later lookups see the built-in set again.
            Assert.Equal("Forex Featured Ideas", SupportedApplicationRegistry.GetById(14).Title);
            Assert.Equal(17, SupportedApplicationRegistry.GetByPageId("MarketBuzz_Ranking").Id);
            Assert.Null(SupportedApplicationRegistry.GetById(50));

            SupportedApplicationRegistry.RegisterApplication(50, "new_page", "New", SupportedApplicationRegistry.DEFAULT_USER_TYPE);
            Assert.Equal(50, SupportedApplicationRegistry.GetByPageId("new_page").Id);
            // The page id is registered as "new_page" but unregistered as "NEW_PAGE". The call
            // returns the removed application, and a second removal by id gives null.
            Assert.Equal(50, SupportedApplicationRegistry.UnregisterApplication("NEW_PAGE").Id);
            Assert.Null(SupportedApplicationRegistry.GetById(50));
            Assert.Null(SupportedApplicationRegistry.UnregisterApplication(50));
        }

        [Theory]
        [InlineData(200)]
        [InlineData(500)]
        public void CheckForUpdates_DownloadsNothingWithoutANewVersion(int statusCode)
        {
            // The server answers with the installed version as a JSON string. With 200 it reports
            // no newer version; with 500 the check fails. In neither case may the download
            // endpoint be called.
            using (var server = StartServer("tc", statusCode, "\"" + ProductsBrowser.Configuration.Version + "\""))
            {
                ProductsBrowser.CheckForUpdates(CancellationToken.None);

                // The installed version is sent as the bare query string, with no parameter name.
                Assert.True(server.Received("GET /api/version?" + ProductsBrowser.Configuration.Version));
                Assert.False(server.Received("GET /api/download"));
            }
        }
    }
}
