/*
 * Claim type URIs shared by BrokerIdentity. Its constructor writes claims under these types, and
 * its properties read them back by exact string match, so changing a value here changes both sides
 * together.
 */
namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public static class BrokerClaimTypes
    {
        public static string AccountNumber { get; } =
            "http://schemas.jalrerel.com/2020/10/identity/claims/broker/account-number";

        /// <summary>
        /// Stored as an integer string; BrokerIdentity parses it back to an int.
        /// </summary>
        public static string IsDemo { get; } = "http://schemas.jalrerel.com/2020/10/identity/claims/broker/is-demo";
        public static string PlatformId { get; } = "http://schemas.jalrerel.com/2020/10/identity/claims/broker/platform-id";
        public static string Culture { get; } = "http://schemas.jalrerel.com/2020/10/identity/claims/broker/culture";
        public static string Balance { get; } = "http://schemas.jalrerel.com/2020/10/identity/claims/broker/balance";
        public static string Currency { get; } = "http://schemas.jalrerel.com/2020/10/identity/claims/broker/currency";
    }
}
