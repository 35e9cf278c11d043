/*
 * Listener settings filled by LoadFromAppConfigFile; PollMinutes is the only non-string value and
 * gets a default when absent.
 */
namespace OBDALIA.MetaTrader
{
    public class Configuration
    {
        public string Server { get; set; }

        public string Api { get; set; }

        public string Version { get; set; }

        public int PollMinutes { get; set; }

        public string GoogleAnalyticsTrackingId { get; set; }

        public string GoogleAnalyticsUrl { get; set; }
    }
}
