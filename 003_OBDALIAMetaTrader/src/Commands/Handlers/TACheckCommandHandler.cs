/*
 * Fetches the latest technical analysis for the command's ticker from the web service and returns
 * the raw XML inside a TACheckCommandResponse. The request carries an encrypted broker and account
 * token plus term, culture, demo flag and platform id. The reply is not parsed here.
 */
using System;
using System.Threading;
using NLog;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public class TACheckCommandHandler : CommandHandler
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the two-letter language of the specific culture built from the name, so "fr-FR"
        /// gives "fr"; any failure falls back to upper-case "EN", unlike the lower-case ISO codes.
        /// </summary>
        private string GetCultureLanguage(string cultureName) {
            try {
                return System.Globalization.CultureInfo.CreateSpecificCulture(cultureName).TwoLetterISOLanguageName;
            }
            catch {
                return "EN";
            }
        }

        public override CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return null;

            var taCommand = (TechnicalAnalysisCheckCommand) command;
            var result = new TACheckCommandResponse();
            var token = Encryption.Encrypt(taCommand.Parameters.Broker + "##" + taCommand.Parameters.AccountNumber);
            var webServiceURL = configuration.Server + "ws_Metatrader.asmx/GetLastATWithPlatform?ticker="
                                 + Uri.EscapeDataString(taCommand.Parameters.Ticker) + "&langue=" + taCommand.Parameters.Culture
                                 + "&termID=" + taCommand.Parameters.TermId + "&format=1&isDemo=" + taCommand.Parameters.IsDemo
                                 + "&token=" + token + "&platformId=" + taCommand.Parameters.PlatformId;
            _logger.Trace("TACheckCommadHandler request URL: " + webServiceURL);
            var webClient = new AsyncWebClient(cancellationToken);
            // There is no try block here, so exceptions from the request reach the caller;
            // whatever string the client returns is stored unchanged.
            result.XmlResponse = webClient.GetString(webServiceURL);
            _logger.Trace("Technical analysis service endpoint response: " + result.XmlResponse);
            return result;
        }
    }
}
