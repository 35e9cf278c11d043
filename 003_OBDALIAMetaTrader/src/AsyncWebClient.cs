/*
 * Blocking HTTP GET helper: each instance carries one cancellation token, while all instances
 * share one static HttpClient.
 */
using System.Net.Http;
using System.Threading;

namespace OBDALIA.MetaTrader
{
    public class AsyncWebClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly CancellationToken _cancellationToken;

        public AsyncWebClient(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public string GetString(string url)
        {
            using (var response = _httpClient.GetAsync(url, _cancellationToken).GetAwaiter().GetResult())
            {
                // A non-success status throws HttpRequestException here, so only bodies of
                // successful responses are returned; the token does not cover reading the body.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
