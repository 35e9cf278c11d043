/*
 * Static entry point for the expert advisor. On first use it reads EAConfiguration from the
 * .config file beside this assembly and creates one shared HttpClient. GetBrokerConfig wraps the
 * terminal's values in a BrokerIdentity and hands it, the client and the configuration to the
 * provider that BrokerConfigProviderFactory.CurrentInstance creates. CheckForUpdates runs a
 * VersionCheckPipeline with the configured version and API URL.
 */
using System.Configuration;
using System.Net.Http;
using System.Threading;
using OBDALIA.MetaTrader.ExpertAdvisors.Authentication;

namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    public static class ProductsBrowser
    {
        /// <summary>
        /// Set once per process, when the class is first used, so edits to the config file are not
        /// seen until restart.
        /// </summary>
        public static EAConfiguration Configuration { get; } = LoadConfiguration();

        public static HttpClient HttpClient { get; } = new HttpClient();

        public static BrokerConfig GetBrokerConfig(string name, string accountNumber, int isDemo, int platformId, string culture, string balance, string currency)
        {
            var identity = new BrokerIdentity(name, accountNumber, isDemo, platformId, culture, balance, currency);
            var provider = BrokerConfigProviderFactory.CurrentInstance.Create();

            // Yields null when the factory creates no provider, so callers must test the result,
            // as the terminal example does.
            return provider?.Retrieve(identity, HttpClient, Configuration);
        }

        public static void CheckForUpdates(CancellationToken cancellationToken)
        {
            new VersionCheckPipeline(cancellationToken).Run(new VersionCheckMessage
            {
                CurrentVersion = Configuration.Version,
                APIBaseUrl = Configuration.Api
            });
        }

        private static EAConfiguration LoadConfiguration()
        {
            // Passing the assembly location opens that assembly's own .config file rather than the
            // host process's.
            var settings = ConfigurationManager.OpenExeConfiguration(typeof(ProductsBrowser).Assembly.Location).AppSettings.Settings;

            return new EAConfiguration
            {
                BrokerConfigProvider = settings["BrokerConfigProvider"]?.Value,
                FeedUrl = settings["FeedUrl"]?.Value,
                Api = settings["Api"]?.Value,
                Version = settings["Version"]?.Value
            };
        }
    }
}
