/*
 * Command with the broker, platform and application labels that TrackUsageCommandHandler passes to
 * the tracking call along with the account number.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public class TrackUsageCommand : Command
    {
        public string UserToken {get;set;}

        public string Broker {get;set;}

        public string Platform { get; set; }

        public string Application { get; set; }

        public TrackUsageCommand(IndicatorInitializationParameters initParams) : base(DefaultCommandNames.TrackUsage, initParams) { }
    }
}
