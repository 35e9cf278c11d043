/*
 * Minimal logging contract that takes one message string per call.
 */
namespace OBDALIA.MetaTrader
{
    public interface IMessageLogger
    {
        void LogMessage(string message);
    }
}
