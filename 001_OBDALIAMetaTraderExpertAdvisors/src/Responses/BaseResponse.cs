/*
 * Abstract base for responses that holds the command name passed to its constructor; subclasses
 * may override CommandName.
 */
namespace OBDALIA.MetaTrader.ExpertAdvisors.Responses
{
    public abstract class BaseResponse
    {
        private readonly string _commandName;

        public virtual string CommandName => _commandName;

        public BaseResponse(string commandName) =>  _commandName = commandName;
    }
}
