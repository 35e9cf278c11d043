/*
 * Lets a scheduled command say, for a given indicator type string, whether it applies.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public interface IScheduledCommand
    {
        bool CanHandle(string indicatorType);
    }
}
