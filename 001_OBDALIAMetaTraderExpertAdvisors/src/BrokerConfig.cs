/*
 * Get-only holder for a broker's handshake token, handshake path and applications keyed by
 * integer, as returned by ProductsBrowser.GetBrokerConfig.
 */
using System.Collections.Generic;

namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    public class BrokerConfig
    {
        public string HandshakeToken { get; }
        public string HandshakePath { get; }
        public Dictionary<int, SupportedApplication> Applications { get; }

        public BrokerConfig(string handshakeToken, string handshakePath, Dictionary<int, SupportedApplication> applications)
        {
            HandshakeToken = handshakeToken;
            HandshakePath = handshakePath;
            // The dictionary is stored as passed, so later changes to the caller's dictionary show
            // through here.
            Applications = applications;
        }
    }
}
