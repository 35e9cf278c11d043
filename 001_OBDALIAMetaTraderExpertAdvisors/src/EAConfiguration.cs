/*
 * Expert-advisor settings filled by ProductsBrowser from appSettings; a missing key leaves its
 * property null.
 */
namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    public class EAConfiguration
    {
        public string BrokerConfigProvider { get; set; }
        public string FeedUrl { get; set; }
        public string Api { get; set; }
        public string Version { get; set; }
    }
}
