/*
 * Fetches broker settings from an XML web service endpoint. Retrieve passes name##account and
 * balance##currency through Encryption.Encrypt and builds a GET query from them plus IsDemo and
 * PlatformId, then blocks on the response. ExtractBrokerConfig rejects any response with a
 * non-empty error_message and reads two handshake values from root children. It then builds the
 * application dictionary from permissions: only registered ids are kept, demo access is honoured,
 * and a basic application is hidden when its premium counterpart is also granted. Parse failures
 * and non-success statuses return null, while transport errors from the blocking send propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using NLog;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public class TCBrokerConfigProvider : IBrokerConfigProvider
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public BrokerConfig Retrieve(BrokerIdentity brokerIdentity, HttpClient httpClient, EAConfiguration configuration)
        {
            // Checked before the log line below, which reads Name and AccountNumber.
            if (brokerIdentity == null)
            {
                return null;
            }
            _logger.Info("Retrieving configuration for broker " + brokerIdentity.Name + ", account # " +
                         brokerIdentity.AccountNumber);

            XDocument document = new XDocument();
            string plaintext = Encryption.Encrypt(brokerIdentity.Name + "##" + brokerIdentity.AccountNumber);
            string platformInfo = Encryption.Encrypt(brokerIdentity.Balance + "##" + brokerIdentity.Currency);

            // IsDemo is inserted as its integer value, e.g. isDemo=1, and PlatformId as the claim
            // string.
            Uri uriPath = new Uri(configuration.FeedUrl +
                                  "/ws_Metatrader.asmx/GetApplicationsByPlatform?isDemo=" + brokerIdentity.IsDemo + "&token=" + plaintext +
                                  "&platformId=" + brokerIdentity.PlatformId + "&accountBalance=" + platformInfo);

            _logger.Info($"Authorization URL: {uriPath}");
            var request = new HttpRequestMessage(HttpMethod.Get, uriPath);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"));

            HttpResponseMessage response = httpClient.SendAsync(request).Result;
            if (response.IsSuccessStatusCode)
            {
                string content = response.Content.ReadAsStringAsync().Result;
                // XML syntax errors are logged apart from any other extraction failure, such as a
                // missing or non-numeric ApplicationID attribute, and both give null.
                try
                {
                    document = XDocument.Parse(content);
                    return ExtractBrokerConfig(document, brokerIdentity);
                }
                catch (XmlException ex)
                {
                    _logger.Error(ex, "Invalid xml response received from authorization endpoint");
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unexpected exception while parsing configuration from authorization endpoint");
                    return null;
                }
            }

            _logger.Info($"Response status: ({response.StatusCode}) {response.ReasonPhrase}");
            return null;
        }

        /// <summary>
        /// Looks only at direct children of the root; a missing element gives null, which
        /// BrokerConfig receives as is.
        /// </summary>
        private string getXmlNodeValue(XDocument document, string nodeName)
        {
            if (document == null || document.Root == null)
            {
                return null;
            }

            var element = document.Root.Element(nodeName);
            return element?.Value;
        }

        private BrokerConfig ExtractBrokerConfig(XDocument document, BrokerIdentity identity)
        {
            if (document.Root == null)
            {
                _logger.Info("Response document is null");
                return null;
            }

            var errorMessage = document.Root.Element("error_message");
            if (errorMessage != null && !string.IsNullOrEmpty(errorMessage.Value))
            {
                _logger.Info("Error message returned: " + errorMessage.Value);
                return null;
            }

            var handshakeToken = getXmlNodeValue(document, "handshake_url_token_key");
            var handshakePath = getXmlNodeValue(document, "handshake_url_path");
            // Any descendant of permissions counts, even one that is not an application element.
            // When there is none, an empty dictionary is returned instead of null, so the caller
            // still gets a config, just with no applications.
            var hasApplications = document.Root.Element("permissions") != null &&
                                  document.Root.Element("permissions").Descendants().Any();
            if (hasApplications)
            {
                // An application passes when its ApplicationID is a registry key and, for demo
                // identities (IsDemo non-zero), DemoAccountsCanAccess converts to true. For
                // non-demo identities that attribute is never read. Example: IsDemo 1 with
                // DemoAccountsCanAccess="false" drops the application.
                IEnumerable<XElement> authApps = document.Root.Element("permissions").Descendants("application")
                    .Where(a => SupportedApplicationRegistry.SupportedApplications.Select(app => app.Key)
                        .Contains(Convert.ToInt32(a.Attribute("ApplicationID").Value))
                                && (!Convert.ToBoolean(identity.IsDemo) ||
                                    Convert.ToBoolean(a.Attribute("DemoAccountsCanAccess").Value)));

                // A repeated ApplicationID makes Add throw, which Retrieve turns into null.
                Dictionary<int,SupportedApplication> applications = new Dictionary<int, SupportedApplication>();
                foreach (XElement element in authApps)
                {
                    int id = Convert.ToInt32(element.Attribute("ApplicationID").Value);

                    SupportedApplication appInfo = SupportedApplicationRegistry.GetById(id);
                    if (appInfo != null)
                    {
                        // The premium lookup scans every application element under permissions,
                        // not the filtered list. So the basic entry is hidden even when its
                        // premium id fails the registry or demo filter. Example: basic 5 with
                        // PremiumApplicationId 9, with both listed, gives only 9, and only if 9
                        // passes.
                        if (appInfo.PremiumApplicationId != null)
                        {
                            // has a premium version
                            if (appInfo.PremiumApplicationId != null  &&
                                document.Root.Element("permissions").Descendants("application").Any(a => Convert.ToInt32(a.Attribute("ApplicationID").Value) == appInfo.PremiumApplicationId.Value))
                            {
                                // if premium version is there, dont' show the basic version
                                continue;
                            }
                        }
                        applications.Add(id,appInfo);
                    }
                }

                return new BrokerConfig(handshakeToken, handshakePath, applications);
            }
            
            return new BrokerConfig(handshakeToken, handshakePath, new Dictionary<int, SupportedApplication>());
        }
    }
}
