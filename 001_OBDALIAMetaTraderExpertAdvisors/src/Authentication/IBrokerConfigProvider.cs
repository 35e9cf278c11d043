/*
 * Contract for building a broker's configuration from its identity, a caller-supplied HTTP client
 * and settings.
 */
using System.Net.Http;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public interface IBrokerConfigProvider
    {
        BrokerConfig Retrieve(BrokerIdentity brokerIdentity, HttpClient httpClient, EAConfiguration configuration);
    }
}
