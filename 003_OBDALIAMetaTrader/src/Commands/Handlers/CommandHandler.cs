/*
 * Abstract base for the handlers; each implements Handle, which takes a command, the configuration
 * and a cancellation token and returns a response or null.
 */
using System.Threading;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public abstract class CommandHandler : ICommandHandler
    {
        public abstract CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken);
    }
}
