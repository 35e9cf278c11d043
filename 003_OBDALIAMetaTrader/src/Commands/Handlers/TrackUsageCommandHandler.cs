/*
 * Reports that an indicator was used by calling the Google Analytics tracking helper with broker,
 * account number, platform and application, retrying when an attempt does not succeed. The handler
 * never produces a response: each path returns null and the outcome is only logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public class TrackUsageCommandHandler : CommandHandler
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken)
        {
            if(cancellationToken.IsCancellationRequested) return null;

            var trackUsageCommand = command as TrackUsageCommand;

            _logger.Trace("Tracking usage for indicator " + trackUsageCommand.Target
                  + ", GA Tracking ID: " + configuration.GoogleAnalyticsTrackingId
                  + ", Broker: " + trackUsageCommand.Broker
                  + ", Account Number: " + trackUsageCommand.Parameters.AccountNumber
                  + ", Platform: " + trackUsageCommand.Platform
                  + ", Application: " + trackUsageCommand.Application);

            // The counter runs from 5 down to 0, giving up to six attempts; i is the number of
            // retries left after the current one, as the log messages show.
            for (var i = 5; i >= 0; i--) {
                try {
                    // The call runs inside Task.Run with its own try block, so an exception it
                    // throws synchronously is logged there.
                    var waitTask = Task.Run(() => {
                        try {                            
                            Tracking.GoogleAnalyticsTrackingAsync(trackUsageCommand.Broker + " - " + trackUsageCommand.Parameters.AccountNumber, 
                                                                    trackUsageCommand.Broker, 
                                                                    trackUsageCommand.Platform,
                                                                    trackUsageCommand.Application,
                                                                    cancellationToken);
                        }
                        catch(Exception ex) {
                            _logger.Error(ex, "Unexpected exception caught while calling google tracking API.");
                        }
                    });

                    // Wait throws OperationCanceledException if the token is cancelled first; the
                    // outer catch logs it and the cancellation check below then ends the loop.
                    waitTask.Wait(cancellationToken);
                    
                    // Any wait that ends without a faulted task counts as success and stops the
                    // retries.
                    if (!waitTask.IsFaulted) {
                        _logger.Trace("Google tracking API call for indicator " + trackUsageCommand.Target + " was successfull.");
                        return null;
                    }
                }
                catch(Exception ex) {
                    _logger.Error(ex, $"Unexpected exception caught while calling google tracking API. Retrying for {i} more time(s)"); 
                }

                // Checked after each unsuccessful attempt so that a cancelled token ends the
                // retries without the final error log.
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }

                _logger.Warn($"Google tracking API did not succeed. Retrying for {i} more time(s)");
            }

            _logger.Error("Unable to track usage for indicator " + trackUsageCommand.Target);
            return null;
        }
    }
}
