/*
 * Holds the run-time state of one indicator. That state is its initialization parameters, a queue
 * of responses waiting to be handed back, the worker tasks, the scheduled commands keyed by
 * command type and the cancellation source for its work. The collections are concurrent, so
 * several threads can add and remove entries. Dispose releases the cancellation source only when
 * this instance created it, and disposes only worker tasks that have already completed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using OBDALIA.MetaTrader.Commands.Responses;

namespace OBDALIA.MetaTrader
{
    public class IndicatorTaskInfo : IDisposable
    {
        /// <summary>
        /// True only when the constructor created the cancellation source itself.
        /// </summary>
        private readonly bool _isCancellationTokenSourceOwned;

        private readonly IndicatorInitializationParameters _initParams;

        private readonly ConcurrentQueue<CommandResponse> _commandResponses = new ConcurrentQueue<CommandResponse>();

        /// <summary>
        /// Worker tasks keyed by an int id; each produces a CommandResponse.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task<CommandResponse>> _workers = new ConcurrentDictionary<int, Task<CommandResponse>>();

        private readonly ConcurrentDictionary<int, Task<CommandResponse>> _scheduledWorkers = new ConcurrentDictionary<int, Task<CommandResponse>>();

        /// <summary>
        /// Holds at most one ScheduledCommandInfo per command type.
        /// </summary>
        private readonly ConcurrentDictionary<Type, ScheduledCommandInfo> _scheduledCommands = new ConcurrentDictionary<Type, ScheduledCommandInfo>();

        /// <summary>
        /// Passes null parameters and still creates and owns its own cancellation source.
        /// </summary>
        public IndicatorTaskInfo() : this(null) { }

        /// <summary>
        /// The chained constructor sets the flag to false, and this body then sets it to true.
        /// </summary>
        public IndicatorTaskInfo(IndicatorInitializationParameters initParams) : this(initParams, new CancellationTokenSource())
        {
            _isCancellationTokenSourceOwned = true;
        }
        /// <summary>
        /// The source is borrowed from the caller and is not disposed here.
        /// </summary>
        public IndicatorTaskInfo(IndicatorInitializationParameters initParams, CancellationTokenSource cancellationTokenSource)
        {
            _initParams = initParams;
            CancellationTokenSource = cancellationTokenSource;
            _isCancellationTokenSourceOwned = false;
            IsRunning = false;
        }

        public IndicatorInitializationParameters Parameters {
            get { return _initParams; }
        }

        public string AuthenticationToken { get; set; }

        public bool IsRunning { get; set; }

        public ConcurrentQueue<CommandResponse> CommandResponses {
            get { return _commandResponses; }
        }

        public ConcurrentDictionary<int, Task<CommandResponse>> Workers {
            get { return _workers; }
        }

        public ConcurrentDictionary<int, Task<CommandResponse>> ScheduledTaskWorkers
        {
            get { return _scheduledWorkers; }
        }

        public ConcurrentDictionary<Type, ScheduledCommandInfo> ScheduledCommands {
            get { return _scheduledCommands; }
        }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        #region IDisposable Support

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The owned source is disposed without being cancelled first.
                    if (CancellationTokenSource != null && _isCancellationTokenSourceOwned)
                    {
                        CancellationTokenSource.Dispose();
                    }

                    foreach (var worker in _workers.Values)
                    {
                        // Task.Dispose throws for tasks that have not finished, so running workers
                        // are skipped and left undisposed.
                        if (worker.IsCompleted) worker.Dispose();
                    }

                    foreach (var worker in _scheduledWorkers.Values)
                    {
                        if (worker.IsCompleted) worker.Dispose();
                    }
                }

                // Set even when disposing is false, so later calls do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
