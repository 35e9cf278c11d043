/*
 * Declares one synchronous contract that turns a command, a configuration and a cancellation token
 * into a response.
 */
using System.Threading;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public interface ICommandHandler
    {
        CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken);
    }
}
