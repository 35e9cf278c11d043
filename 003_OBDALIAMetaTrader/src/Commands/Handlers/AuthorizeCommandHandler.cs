/*
 * Asks the remote web service whether the account may use the indicator and turns the XML reply
 * into an AuthorizeCommandResponse. Broker with account number, and balance with currency, are
 * each joined with "##" and encrypted before going into the query string. ApplicationId picks the
 * endpoint. Failures inside the try block, exceptions included, come back as an unauthorized
 * response rather than as thrown errors.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using NLog;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public class AuthorizeCommandHandler : CommandHandler
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public override CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken)
        {
            // A cancelled token yields null instead of a response object.
            if(cancellationToken.IsCancellationRequested) return null;
            var authCommand = (AuthorizationCheckCommand) command;
            var result = new AuthorizeCommandResponse { Authorized = false, ErrorMessage = ""};

            try
            {
                var token = Encryption.Encrypt(authCommand.Parameters.Broker + "##" +
                                                authCommand.Parameters.AccountNumber);
                
                var encryptedAccountBalanc = Encryption.Encrypt(authCommand.AccountBalance + "##" + authCommand.Currency);

                // Ticker and indicator type are URL-escaped; the other values are appended
                // unchanged.
                var webServiceURL = configuration.Server + "ws_Indicators.asmx/CheckAccessWithIndicator?"
                                    + "accountBalance=" + encryptedAccountBalanc
                                    + "&langue=" + authCommand.Parameters.Culture
                                    + "&isDemo=" + authCommand.Parameters.IsDemo
                                    + "&format=1"
                                    + "&platform=" + authCommand.PlatformId
                                    + "&application=" + authCommand.ApplicationId
                                    + "&ticker=" + Uri.EscapeDataString(authCommand.Parameters.Ticker)
                                    + "&indicator=" + Uri.EscapeDataString(authCommand.IndicatorType)
                                    + "&token=" + token;
            
                // ApplicationId zero replaces the URL with the platform endpoint, which takes
                // platformID and indicator but no ticker, application or format; for example
                // ApplicationId 0 with PlatformId 4 sends platformID=4.
                if (authCommand.ApplicationId == 0)
                {
                    webServiceURL = configuration.Server + "ws_Metatrader.asmx/AccessWithPlatformAndIndicator?"
                                       + "accountBalance=" + encryptedAccountBalanc
                                       + "&langue=" + authCommand.Parameters.Culture
                                       + "&isDemo=" + authCommand.Parameters.IsDemo
                                       + "&token=" + token
                                       + "&platformID=" + authCommand.PlatformId
                                       + "&indicator=" + Uri.EscapeDataString(authCommand.IndicatorType);
                }
                
                _logger.Trace("AuthorizeCommandHandler request URL: " + webServiceURL);
                var webClient = new AsyncWebClient(cancellationToken);
                var xml = webClient.GetString(webServiceURL);
                _logger.Trace("Authorization endpoint response: " + xml);

                // An empty reply or a cancellation leaves Authorized false, ErrorMessage empty and
                // XmlResponse unset.
                if (string.IsNullOrEmpty(xml) || cancellationToken.IsCancellationRequested) {
                    return result;
                }

                // Only the root's direct child named error_message is read; a reply without it is
                // treated like an empty reply.
                var xe = XDocument.Parse(xml).Root.Element("error_message");
                if (xe == null){
                    return result;
                }

                var errorMessage = xe.Value;
                // XmlResponse is filled only once an error_message element has been found.
                result.XmlResponse = xml;

                // A present but blank error_message means access was granted; any text in it is
                // passed back as the denial reason.
                if (string.IsNullOrWhiteSpace(errorMessage))
                {
                    result.Authorized = true;
                    return result;
                }

                result.ErrorMessage = errorMessage;
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, becomes the error message so the
                // caller still gets a response.
                result.Authorized = false;
                result.ErrorMessage = ex.ToString();
            }

            return result;
        }
    }
}
