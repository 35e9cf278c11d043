/*
 * Picks the broker configuration provider named in an EAConfiguration. Each factory creates two
 * provider instances once and keeps them in a dictionary under lowercase names. Create lowercases
 * the configured name and returns the matching shared instance. CurrentInstance is built from
 * ProductsBrowser.Configuration when the type is first initialized.
 */
using System.Collections.Generic;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public class BrokerConfigProviderFactory : IBrokerConfigProviderFactory
    {
        public static readonly string TCBrokerConfigProviderName = "tc";
        public static readonly string GalrelinBrokerConfigProviderName = "galrelin";

        private static readonly BrokerConfigProviderFactory _currentInstance = new BrokerConfigProviderFactory(ProductsBrowser.Configuration);

        public static IBrokerConfigProviderFactory CurrentInstance { get; } = _currentInstance;


        private EAConfiguration _configuration;
        private Dictionary<string, IBrokerConfigProvider> _providers =
            new Dictionary<string, IBrokerConfigProvider>()
            {
                { TCBrokerConfigProviderName.ToLower(), new TCBrokerConfigProvider() },
                { GalrelinBrokerConfigProviderName.ToLower(), new GalrelinBrokerConfigProvider() },
            };

        public BrokerConfigProviderFactory(EAConfiguration configuration) =>
            _configuration = configuration;

        /// <summary>
        /// Returns null when there is no configuration, the name is empty, or the name matches
        /// neither key. Matching ignores case, so "TC" and "tc" both return the same
        /// TCBrokerConfigProvider instance.
        /// </summary>
        public IBrokerConfigProvider Create()
        {
            if (_configuration == null || string.IsNullOrEmpty(_configuration.BrokerConfigProvider))
            {
                return null;
            }

            if (_providers.ContainsKey(_configuration.BrokerConfigProvider.ToLower()))
            {
                return _providers[_configuration.BrokerConfigProvider.ToLower()];
            }

            return null;
        }
    }
}
