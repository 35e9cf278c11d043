/*
 * String constants for command type names, which commands and responses carry as their type, and
 * for indicator types, which commands such as the technical analysis check match against.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public class DefaultCommandNames
    {
        public const string NoResponse = "NoResponse";
        public const string Authorize = "Authorize";
        public const string SetState = "SetState";
        public const string NewVersionCheck = "NewVersionCheck";
        public const string NewTACheck = "NewTACheck";
        public const string Log = "Log";
        public const string TrackUsage = "TrackUsage";
    }

    public class DefaultIndicatorTypes
    {
        public const string AnalystViews = "AnalystViews";
        public const string Candlesticks = "Candlesticks";
        /// <summary>
        /// The constant's value is spelled Oscillators, and comparisons use the value, not the
        /// field name.
        /// </summary>
        public const string Oscilators = "Oscillators";
        public const string ChartPriceMarks = "ChartPriceMarks";
        public const string Lines = "Lines";
    }
}
