/*
 * Fetches broker settings from a JSON endpoint. Retrieve Triple-DES encrypts "broker=" plus the
 * identity name, then Base64-encodes and URL-escapes the result as the tkn query value. It sends a
 * blocking GET and hands the body to CreateBrokerConfig. That method reads "brand" as the
 * handshake path and "encryptKey" as the handshake token, and turns each true flag in the products
 * objects into a registered SupportedApplication. A non-success status or any parse failure yields
 * null.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Collections.Generic;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public class GalrelinBrokerConfigProvider : IBrokerConfigProvider
    {
        private readonly string defaultKey = "PLACEHOLDER_24_CHAR_KEY!";
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public BrokerConfig Retrieve(BrokerIdentity brokerIdentity, HttpClient httpClient, EAConfiguration configuration)
        {
            // Escaping is needed because Base64 output can contain '+', '/' and '='.
            var plaintext = Uri.EscapeDataString(Encrypt("broker=" + brokerIdentity.Name, defaultKey));
            var url = configuration.FeedUrl + "?tkn=" + plaintext;
            _logger.Info("Authorization endpoint url: " + url);

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Because this blocks on Result, transport failures leave this method as an
            // AggregateException; only the status code is checked here.
            HttpResponseMessage response = httpClient.SendAsync(request).Result;
            if (response.IsSuccessStatusCode)
            {
                string content = response.Content.ReadAsStringAsync().Result;
                return CreateBrokerConfig(content);
            }

            return null;
        }

        private BrokerConfig CreateBrokerConfig(string content)
        {
            try
            {
                var jsonObj = JObject.Parse(content);
                string handshakePath = (string)jsonObj["brand"];
                string handshakeToken = (string)jsonObj["encryptKey"];
                var authorizedApps = GetAuthorizedApplications(jsonObj);

                return new BrokerConfig(handshakeToken, handshakePath, authorizedApps);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to parse JSON response");
                return null;
            }
        }

        /// <summary>
        /// A missing products array or a non-boolean flag throws, and CreateBrokerConfig turns that
        /// into null. Two flags resolving to the same registered Id also make Add throw. Example:
        /// {"buzz": true} looks up page id marketbuzz_ranking.
        /// </summary>
        private Dictionary<int, SupportedApplication> GetAuthorizedApplications(JObject responseObject)
        {
            Dictionary<int, SupportedApplication> supportedApps = new Dictionary<int, SupportedApplication>();
            foreach (var product in responseObject.Value<JArray>("products"))
            {
                foreach (var item in product.Value<JObject>().Properties())
                {
                    if (item.Value.Value<bool>())
                    {
                        var prodInfo = SupportedApplicationRegistry.GetByPageId(MapProductIdToPageId(item.Name));
                        if (prodInfo != null)
                        {
                            supportedApps.Add(prodInfo.Id, prodInfo);
                        }
                    }
                }
            }

            return supportedApps;
        }

        /// <summary>
        /// Unmapped ids pass through unchanged, so the product name itself is used as the page id.
        /// </summary>
        private string MapProductIdToPageId(string productId)
        {
            Dictionary<string, string> map = new Dictionary<string, string>()
            {
                {"buzz", "marketbuzz_ranking"}
            };

            if (map.ContainsKey(productId))
            {
                // This mapping can also be used to manage exclusions as in map productId => string.empty
                return map[productId];
            }

            return productId;
        }

        private string Encrypt(String inputString, String key)
        {
            byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(inputString);
            return Convert.ToBase64String(getTCSP(key).CreateEncryptor().TransformFinalBlock(stringBytes, 0, stringBytes.Length));
        }

        /// <summary>
        /// The key bytes come from ASCII, so the string length sets the key size, and Triple DES
        /// accepts only 16 or 24 bytes. ECB uses no IV, so the same input and key always give the
        /// same token.
        /// </summary>
        private TripleDESCryptoServiceProvider getTCSP(string key)
        {
            TripleDESCryptoServiceProvider tcsp = new TripleDESCryptoServiceProvider();
            tcsp.Key = System.Text.Encoding.ASCII.GetBytes(key);
            tcsp.Mode = CipherMode.ECB;

            return tcsp;
        }
    }
}
