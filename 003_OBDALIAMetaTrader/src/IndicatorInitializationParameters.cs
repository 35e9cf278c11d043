/*
 * Per-indicator identity and market context from the terminal; IsDemo, PlatformId and TermId are
 * kept as the integers passed in.
 */
namespace OBDALIA.MetaTrader
{
    public class IndicatorInitializationParameters
    {
        public string IndicatorUniqueId { get; set; }

        public string Broker { get; set; }

        public string AccountNumber { get; set; }

        public int IsDemo { get; set; }

        public int PlatformId { get; set; }

        public string Culture { get; set; }

        public string Ticker { get; set; }

        public int TermId { get; set; }
    }
}
