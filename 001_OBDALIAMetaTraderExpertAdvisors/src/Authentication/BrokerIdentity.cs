/*
 * Holds a broker account's details as claims on a ClaimsIdentity. The constructor adds one claim
 * per value, all from one fixed issuer. The properties read each claim back by type and return the
 * first match, or null if there is none. The base authentication type is a fixed non-empty string,
 * so IsAuthenticated reports true.
 */
using System.Linq;
using System.Security.Claims;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public class BrokerIdentity : ClaimsIdentity
    {
        public string AccountNumber => GetClaimValueOrDefault(BrokerClaimTypes.AccountNumber);
        public string PlatformId => GetClaimValueOrDefault(BrokerClaimTypes.PlatformId);

        /// <summary>
        /// Returns 0 when the claim is missing or is not an integer; an identity built with isDemo
        /// 1 stores "1", which parses back to 1.
        /// </summary>
        public int IsDemo =>
            int.TryParse(GetClaimValueOrDefault(BrokerClaimTypes.IsDemo), out var isDemo) ? isDemo : 0;

        public string Balance => GetClaimValueOrDefault(BrokerClaimTypes.Balance);
        public string Currency => GetClaimValueOrDefault(BrokerClaimTypes.Currency);

        public BrokerIdentity(string name, string accountNumber, int isDemo, int platformId, string culture,
            string balance, string currency) : base(TCMetatraderIndicatorAuthenticationType)
        {
            // The name is stored under DefaultNameClaimType so the inherited Name property returns
            // it. Claim rejects a null value, so a null name, account number, culture, balance or
            // currency throws here.
            AddClaim(new Claim(DefaultNameClaimType, name, ClaimValueTypes.String, TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.AccountNumber, accountNumber, ClaimValueTypes.String,
                TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.IsDemo, isDemo.ToString(), ClaimValueTypes.Integer,
                TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.PlatformId, platformId.ToString(), ClaimValueTypes.Integer,
                TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.Culture, culture, ClaimValueTypes.String,
                TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.Balance, balance, ClaimValueTypes.String,
                TCMetatraderIdentityClaimsIssuer));
            AddClaim(new Claim(BrokerClaimTypes.Currency, currency, ClaimValueTypes.String,
                TCMetatraderIdentityClaimsIssuer));
        }

        protected string GetClaimValueOrDefault(string claimType) => Claims.Where(claim => claim.Type == claimType)
            .FirstOrDefault()?.Value;


        public static readonly string TCMetatraderIdentityClaimsIssuer =
            "http://schemas.jalrerel.com/identity/issuers/metatrader";

        public static readonly string TCMetatraderIndicatorAuthenticationType = "TCMetatraderIndicatorAuthenticationType";
    }
}
