/*
 * Two service states; Stopped comes first, so it is the default value.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public enum ServiceState
    {
        Stopped,
        Running
    }
}
