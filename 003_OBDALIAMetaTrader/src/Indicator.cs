/*
 * Static facade the terminal calls for each indicator instance, identified by a unique id.
 * Initialize must come first: it registers the parameters with ListenerTaskManager.Current and may
 * schedule a technical-analysis check. SetState, Authorize and TrackUsage then fetch those
 * parameters by id and send commands through the manager's CommandSource. GetResponse polls for
 * the latest result as a string, and Shutdown releases the id.
 */
using System.IO;
using OBDALIA.MetaTrader.Commands;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader
{
    public static class Indicator
    {
        /// <summary>
        /// Directory of this assembly, so files shipped beside it are found regardless of the
        /// process's working directory.
        /// </summary>
        public static string GetExecutingAssemblyPath()
        {
            return Path.GetDirectoryName(typeof(Indicator).Assembly.Location);
        }

        public static void Initialize(string indicatorUniqueId, string broker, string accountNumber, int isDemo, int platformId, string culture, string ticker, int termId, string indicatorType)
        {
            // indicatorType is not stored in the parameters; it only decides below whether the
            // check command applies.
            var parameters = new IndicatorInitializationParameters()
            {
                IndicatorUniqueId = indicatorUniqueId,
                Broker = broker,
                AccountNumber = accountNumber,
                IsDemo = isDemo,
                PlatformId = platformId,
                Culture = culture,
                Ticker = ticker,
                TermId = termId
            };

            // Registered before any command is scheduled; the other methods fetch these parameters
            // by id through GetInitializationParameters.
            ListenerTaskManager.Current.Initialize(parameters);

            var technicalAnalysisCheckCommand = new TechnicalAnalysisCheckCommand(parameters);
            // Scheduled only for indicator types the command accepts; other types get no
            // technical-analysis check.
            if (technicalAnalysisCheckCommand.CanHandle(indicatorType))
            {
                ListenerTaskManager.Current.ScheduleIndicatorCommand(technicalAnalysisCheckCommand);
            }
        }

        public static void SetState(string indicatorUniqueId, bool running)
        {
            var parameters = ListenerTaskManager.Current.GetInitializationParameters(indicatorUniqueId);
            ListenerTaskManager.Current.CommandSource.Send(new SetStateCommand(running ? ServiceState.Running : ServiceState.Stopped, parameters));
        }

        public static void Authorize(string indicatorUniqueId, int applicationId, int platformId, string accountBalance, string currency, string indicatorType)
        {
            var parameters = ListenerTaskManager.Current.GetInitializationParameters(indicatorUniqueId);
            ListenerTaskManager.Current.CommandSource.Send(new AuthorizationCheckCommand(parameters)
            {
                ApplicationId = applicationId,
                PlatformId = platformId,
                AccountBalance = accountBalance,
                Currency = currency,
                IndicatorType = indicatorType
            });
        }

        public static void TrackUsage(string indicatorUniqueId, string broker, string platform, string application)
        {
            var parameters = ListenerTaskManager.Current.GetInitializationParameters(indicatorUniqueId);
            ListenerTaskManager.Current.CommandSource.Send(new TrackUsageCommand(parameters)
            {
                Broker = broker,
                Platform = platform,
                Application = application
            });
        }

        public static string GetResponse(string indicatorUniqueId)
        {
            var response = ListenerTaskManager.Current.GetResponse(indicatorUniqueId);
            // Never returns null: with no pending response it returns the fixed no-response text,
            // which callers compare against to spot real responses.
            return response != null ? response.Serialize() : CommandResponse.SerializeNoResponse();
        }

        public static void Shutdown(string indicatorUniqueId)
        {
            ListenerTaskManager.Current.Shutdown(indicatorUniqueId);
        }
    }
}
