/*
 * Command asking for a service state change; the state is fixed at construction and defaults to
 * ServiceState.Stopped when only parameters are given.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public class SetStateCommand : Command
    {
        private readonly ServiceState _state;

        public SetStateCommand(IndicatorInitializationParameters initParams) : this(ServiceState.Stopped, initParams) { }

        public SetStateCommand(ServiceState state, IndicatorInitializationParameters initParams) : base(DefaultCommandNames.SetState, initParams)
        {  
            _state = state;
        }

        public ServiceState State {
            get { return _state; }
        }
    }
}
