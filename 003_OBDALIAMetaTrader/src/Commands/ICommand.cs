/*
 * Describes a command by just two read-only strings: its type and its target.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public interface ICommand
    {
        string CommandType { get; }

        string Target { get; }
    }
}
