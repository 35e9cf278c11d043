/*
 * Turns commands sent from any thread into notifications delivered one at a time, in order, to
 * subscribed observers. Send puts commands on a blocking queue, and a long-running consumer task
 * started by Start takes them off and calls Notify, which delivers each one to a snapshot of the
 * observer list. Stop cancels and awaits the consumer, drops the cancellation source so the next
 * Start gets a new one, then completes and removes all observers. Send blocks until the source is
 * started, and commands still queued at Stop remain for the next Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace OBDALIA.MetaTrader
{
    public class ObservableCommandSource<TCommand> : MarshalByRefObject, IObservable<TCommand>, ICommandSource<TCommand>
    {
        /// <summary>
        /// Subscription handle that removes its observer from the shared list when disposed; a
        /// second Dispose does nothing.
        /// </summary>
        private class Unsubscriber : IDisposable
        {
            private List<IObserver<TCommand>> _observers;
            private IObserver<TCommand> _observer;
            
            public Unsubscriber(List<IObserver<TCommand>> observers, IObserver<TCommand> observer)
            {
                _observers = observers;
                _observer = observer;
            }

            #region IDispose
            
            bool disposedValue = false; 

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing && _observer != null)
                    {
                        lock (_observers)
                        {
                            if (_observers.Contains(_observer))
                                _observers.Remove(_observer);
                        }
                    }

                    disposedValue = true;
                }
            }
 
            public void Dispose()
            {
                Dispose(true);
            }
 
            #endregion
        }

        /// <summary>
        /// Also used as the lock object for every read and change of the list.
        /// </summary>
        private readonly List<IObserver<TCommand>> _observers = new List<IObserver<TCommand>>();

        private Task _consumerTask;
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Unbounded queue; adding is never completed, so it keeps accepting commands across Stop
        /// and Start.
        /// </summary>
        private readonly BlockingCollection<TCommand> _commandQueue = new BlockingCollection<TCommand>();
    
        private Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly object _lock = new object();
        private readonly object _cancellationLock = new object();
        /// <summary>
        /// Set while started; Send waits on it, so senders block until Start and again after Stop.
        /// </summary>
        private readonly ManualResetEventSlim _startedEvent = new ManualResetEventSlim();
        private bool _started;

        /// <summary>
        /// Creates the cancellation source lazily under its own lock; after Stop nulls the source,
        /// the next read creates a fresh one.
        /// </summary>
        protected CancellationToken CancellationToken
        {
            get
            {
                lock (_cancellationLock)
                {
                    if (_cancellationTokenSource == null)
                    {
                        _cancellationTokenSource = new CancellationTokenSource();
                        _cancellationToken = _cancellationTokenSource.Token;
                    }

                    return _cancellationToken;
                }
            }
        }

        /// <summary>
        /// Adding the same observer twice has no effect, but each call returns its own handle, and
        /// disposing any of them removes the observer.
        /// </summary>
        public IDisposable Subscribe(IObserver<TCommand> observer)
        {
            lock (_observers)
            {
                if (!_observers.Contains(observer))
                {
                    _observers.Add(observer);
                }
            }

            return new Unsubscriber(_observers, observer);
        }

        public virtual void Send(TCommand command)
        {
            try {
                // Blocks until Start has run; a sender still waiting when Stop cancels the token
                // gets OperationCanceledException, which the last catch logs, and the command is
                // dropped.
                _startedEvent.Wait(CancellationToken);

                // A timeout of -1 waits without limit; with an unbounded queue the add only ends
                // early through cancellation, which throws rather than returning false.
                if (!_commandQueue.TryAdd(command, -1, CancellationToken)) {
                    _logger.Error("Failed to add command " + command.GetType().Name + " to command queue");
                }
            }
            catch (ObjectDisposedException ex) {
                _logger.Error(ex, "Failed to received command " + command.GetType().Name + ". The command queue has already been disposed.");
            }
            catch (InvalidOperationException ex) {
                _logger.Error(ex, "Failed to received command " + command.GetType().Name + ". The command queue is done receiving commands.");
            }
            catch (Exception ex) {
                _logger.Error(ex, "Failed to received command " + command.GetType().Name + ". Unexpected exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the consumer task, so observers are called one after another and a slow one
        /// delays every later command. An exception from an observer stops delivery of that command
        /// to the rest and is logged by the consumer loop.
        /// </summary>
        protected virtual void Notify(TCommand command)
        {
            IObserver<TCommand>[] observers;
            lock (_observers)
            {
                // Copying lets observers subscribe or unsubscribe during delivery without changing
                // the list being walked.
                observers = _observers.ToArray();
            }

            foreach (IObserver<TCommand> observer in observers)
            {
                // If cancellation was requested, stop notifying observers
                if (CancellationToken.IsCancellationRequested) {
                    return;
                }

                // A null command is reported to each observer as an InvalidCommandException error,
                // and the source keeps running.
                if (command == null) observer.OnError(new InvalidCommandException());
                else observer.OnNext(command);
            }
        }

        /// <summary>
        /// Does nothing unless started. The order matters: it marks the source stopped and closes
        /// the gate to senders, cancels, waits for the consumer to exit, and only then disposes the
        /// source the consumer was watching.
        /// </summary>
        public virtual void Stop()
        {
            lock (_lock)
            {
                if (!_started) {
                    return;
                }

                try
                {
                    _started = false;
                    _startedEvent.Reset();
                    _cancellationTokenSource.Cancel();

                    // Waits without a timeout, so Stop blocks until any observer call in progress
                    // returns.
                    _consumerTask.Wait();
                    lock (_cancellationLock)
                    {
                        // Nulling the source makes the CancellationToken property create a new one
                        // for the next Start.
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;
                    }

                    lock (_observers)
                    {
                        // OnCompleted is called while the list lock is held, iterating a copy; the
                        // Contains check skips an observer that unsubscribed inside an earlier
                        // OnCompleted on this thread.
                        foreach (var observer in _observers.ToArray())
                        {
                            if (_observers.Contains(observer))
                            {
                                observer.OnCompleted();
                            }
                        }

                        // All subscriptions end here, so observers must subscribe again after a
                        // restart.
                        _observers.Clear();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unexpected exception while stopping command source " + GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing if already started; otherwise it starts the consumer loop and then opens
        /// the gate for Send.
        /// </summary>
        public virtual void Start()
        {
            lock (_lock)
            {
                if (_started) {
                    return;
                }

                try
                {
                    var cancellationToken = CancellationToken; // made before the consumer runs, so Stop always has it to cancel
                    _consumerTask = Task.Factory.StartNew(() => 
                    {
                        TCommand command;

                        while (!cancellationToken.IsCancellationRequested) {
                            try {
                                // Waits without limit for a command; cancellation ends the wait by
                                // throwing OperationCanceledException, and the loop condition then
                                // ends the task.
                                if (_commandQueue.TryTake(out command, -1, cancellationToken)) {
                                    Notify(command);
                                }
                            }
                            catch (OperationCanceledException) {
                                // Ignore
                            }
                            catch (Exception ex) {
                                _logger.Error(ex, "Unexpected exception while retrieving command from command queue");
                            }
                        }
                    }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default); // not cancelled before it runs: Stop waits for it
                   
                    // Set only after the consumer task exists, so a Stop that sees the source as
                    // started always has a task to wait on.
                    _started = true;
                    _startedEvent.Set();
                }
                catch (Exception ex)
                {
                    _logger.Fatal(ex, "Unexpected exception while starting command source " + GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Read without the lock, so the value can be stale while Start or Stop runs.
        /// </summary>
        public virtual bool IsStarted() {
            return _started;
        }
    }
}
