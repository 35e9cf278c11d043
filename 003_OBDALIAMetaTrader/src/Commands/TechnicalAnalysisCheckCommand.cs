/*
 * Scheduled technical analysis check command that applies only to certain indicator types.
 */
using System.Linq;

namespace OBDALIA.MetaTrader.Commands
{
    public class TechnicalAnalysisCheckCommand : Command, IScheduledCommand
    {
        private string[] _indicatorTypes = new string[] { DefaultIndicatorTypes.AnalystViews };

        public TechnicalAnalysisCheckCommand(IndicatorInitializationParameters initParams) : base(DefaultCommandNames.NewTACheck, initParams) { }

        /// <summary>
        /// Ordinal, case-sensitive match against the list: "AnalystViews" gives true, while
        /// "analystviews" or "Lines" give false.
        /// </summary>
        public bool CanHandle(string indicatorType) {
            return _indicatorTypes.Contains(indicatorType);
        }
    }
}
