/*
 * Sends one Google Analytics Measurement Protocol event per call as a form-encoded POST; the
 * tracking id and endpoint come from ListenerTaskManager.Configuration.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OBDALIA.MetaTrader
{
    public static class Tracking
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static Task GoogleAnalyticsTrackingAsync(string userId, string broker, string platform, string application, CancellationToken cancellationToken)
        {
            // An event hit with broker as category, platform as action and application as label;
            // uid ties the hit to the given user id.
            var hit = new FormUrlEncodedContent(new Dictionary<string, string>()
            {
                { "v", "1" },
                { "tid", ListenerTaskManager.Configuration.GoogleAnalyticsTrackingId },
                { "uid", userId },
                { "t", "event" },
                { "ec", broker },
                { "ea", platform },
                { "el", application }
            });

            return _httpClient.PostAsync(ListenerTaskManager.Configuration.GoogleAnalyticsUrl, hit, cancellationToken);
        }
    }
}
