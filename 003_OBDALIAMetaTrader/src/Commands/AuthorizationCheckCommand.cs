/*
 * Carries the extra fields the authorization handler needs beyond the shared indicator parameters,
 * under the Authorize command type.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public class AuthorizationCheckCommand : Command
    {
        /// <summary>
        /// Zero makes AuthorizeCommandHandler call the platform endpoint instead of the indicator
        /// endpoint.
        /// </summary>
        public int ApplicationId { get; set; }

        public string AccountBalance { get; set; }

        public string Currency { get; set; }

        public int PlatformId { get; set; }

        public string Platform { get; set; }

        public string Application { get; set; }

        public string IndicatorType { get; set; }

        public AuthorizationCheckCommand(IndicatorInitializationParameters initParams) : base(DefaultCommandNames.Authorize, initParams) { }
    }
}
