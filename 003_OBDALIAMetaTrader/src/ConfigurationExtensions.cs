/*
 * Fills an existing Configuration from the appSettings of the .config file beside this assembly.
 * It returns the same instance, so the call can be chained after new Configuration().
 */
using System.Configuration;

namespace OBDALIA.MetaTrader
{
    public static class ConfigurationExtensions
    {
        public static Configuration LoadFromAppConfigFile(this Configuration configuration)
        {
            var settings = ConfigurationManager.OpenExeConfiguration(typeof(Configuration).Assembly.Location).AppSettings.Settings;
            int pollMinutes;

            configuration.Server = settings["Server"]?.Value;
            configuration.Api = settings["Api"]?.Value;
            configuration.Version = settings["Version"]?.Value;
            // A missing or non-numeric value such as "ten" falls back to
            // ListenerTaskManager.DefaultPollingIntervalInMinutes; "15" yields 15.
            configuration.PollMinutes = int.TryParse(settings["PollMinutes"]?.Value, out pollMinutes) ? pollMinutes : ListenerTaskManager.DefaultPollingIntervalInMinutes;
            configuration.GoogleAnalyticsTrackingId = settings["GoogleAnalyticsTrackingId"]?.Value;
            configuration.GoogleAnalyticsUrl = settings["GoogleAnalyticsUrl"]?.Value;

            return configuration;
        }
    }
}
