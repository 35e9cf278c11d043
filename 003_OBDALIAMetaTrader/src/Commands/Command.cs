/*
 * Base for the command classes here. It pairs a command type name with the indicator
 * initialization parameters and exposes the indicator's unique id as the command's target. As a
 * MarshalByRefObject, instances are passed by reference across application domain boundaries.
 */
using System;

namespace OBDALIA.MetaTrader.Commands
{
    public class Command : MarshalByRefObject, ICommand
    {
        private readonly string _commandType;
        private readonly IndicatorInitializationParameters _params;

        /// <summary>
        /// Both arguments are required: an empty type or null parameters throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Command(string commandType, IndicatorInitializationParameters initParams)
        {
            if (string.IsNullOrEmpty(commandType)) throw new ArgumentOutOfRangeException("commandType");
            if (initParams == null) throw new ArgumentOutOfRangeException("initParams");
            
            _commandType = commandType;            
            _params = initParams;
        }

        public string CommandType
        {
            get { return _commandType; }
        }

        public string Target
        {
            get { return _params.IndicatorUniqueId; }
        }

        public IndicatorInitializationParameters Parameters  {
            get { return _params; }
        }
    }
}
