/*
 * Record for one scheduled command: the indicator it belongs to, its handler, command, polling
 * interval, token and global flag, plus its status and last successful run time.
 */
using System;
using System.Threading;
using OBDALIA.MetaTrader.Commands;
using OBDALIA.MetaTrader.Commands.Handlers;

namespace OBDALIA.MetaTrader
{
    public class ScheduledCommandInfo
    {
        public IndicatorTaskInfo Indicator { get; set; }

        public int PollingIntervalInMinutes { get; set; }

        public OperationStatus Status { get; set; }

        public DateTime LastSuccessfullRun { get; set; }

        public ICommandHandler Handler { get; set; }
        
        public bool IsGlobal { get; set; }
        
        public CancellationToken CancellationToken { get; set; }

        public ICommand Command { get; set; }

        /// <summary>
        /// New records start with Unknown status and DateTime.MinValue as the last success, which
        /// is earlier than any real run time.
        /// </summary>
        public ScheduledCommandInfo()
        {
            Status = OperationStatus.Unknown;
            LastSuccessfullRun = DateTime.MinValue;
        }
    }
}
