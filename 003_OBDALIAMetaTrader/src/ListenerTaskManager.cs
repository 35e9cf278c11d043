/*
 * Runs one background listener loop that, about once a second, launches due scheduled commands for
 * running indicators and for the whole process. Commands pushed by a command source are handed to
 * per-indicator worker tasks as they arrive. Handlers come from CommandHandlerFactory, and their
 * results go to a per-indicator queue or a shared global queue. Indicators drain these queues one
 * response at a time through GetResponse. Initialize registers an indicator and starts the
 * listener on the first call, counting registrations. When that count reaches zero, Shutdown
 * cancels and waits for the listener and resets it, so a later Initialize starts a fresh one.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Diagnostics;
using System.Configuration;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using OBDALIA.MetaTrader.Commands;
using OBDALIA.MetaTrader.Commands.Handlers;
using OBDALIA.MetaTrader.Commands.Responses;
using OBDALIA.MetaTrader.Extensions;




namespace OBDALIA.MetaTrader
{
    /// <summary>
    /// Derives from MarshalByRefObject so the instance can be used by reference across
    /// application-domain boundaries.
    /// </summary>
    public class ListenerTaskManager : MarshalByRefObject, IObserver<Command>, IMessageLogger, IIndicatorParametersProvider, IDisposable
    {
        public const int DefaultPollingIntervalInMinutes = 15;

        /// <summary>
        /// Guards the static global schedule table for all callers of ScheduleCommand.
        /// </summary>
        private static volatile object _sharedStaticLock = new object();

        /// <summary>
        /// Serializes indicator registration, unregistration and per-indicator scheduling on this
        /// instance.
        /// </summary>
        private volatile object _sharedLock = new object();
        /// <summary>
        /// Serializes SetState handling, so an indicator's running flag and the overall state
        /// change together.
        /// </summary>
        private volatile object _serviceStateLock = new object();
        private volatile Task _listener;
        /// <summary>
        /// The token is cached from this source. ResetListenerState replaces both, so a restarted
        /// listener gets a token that is not cancelled.
        /// </summary>
        private volatile CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Registered indicators keyed by their unique id, which is also the Target of commands
        /// sent to them.
        /// </summary>
        private volatile ConcurrentDictionary<string, IndicatorTaskInfo> _indicators = new ConcurrentDictionary<string, IndicatorTaskInfo>();
        /// <summary>
        /// In-flight global scheduled tasks keyed by Task.Id. ShutdownListener waits on them, and
        /// their continuations remove and dispose them.
        /// </summary>
        private volatile ConcurrentDictionary<int, Task<CommandResponse>> _scheduledTaskWorkers = new ConcurrentDictionary<int, Task<CommandResponse>>();
        /// <summary>
        /// Created with a count of 1 by the first Initialize and raised by each later one. Each
        /// Shutdown signals it once, and reaching zero triggers listener shutdown.
        /// </summary>
        private volatile CountdownEvent _initializationCountdownEvent;
        /// <summary>
        /// Holds responses from global scheduled commands and from LogMessage. Any registered
        /// indicator may dequeue them, so each one goes to whichever indicator polls first.
        /// </summary>
        private volatile ConcurrentQueue<CommandResponse> _scheduleTaskResponses = new ConcurrentQueue<CommandResponse>();
        private ICommandSource<Command> _commandSource;
        private IDisposable _commandSourceSubscription;
        private string _uniqueSessionId;
        /// <summary>
        /// Set only by HandleSetStateCommand. The listener launches scheduled work only while this
        /// is Running.
        /// </summary>
        private volatile ServiceState _serviceState;


        /// <summary>
        /// Process-wide scheduled commands, one entry per command type, shared by every instance.
        /// </summary>
        private static volatile ConcurrentDictionary<Type, ScheduledCommandInfo> _scheduledCommands = new ConcurrentDictionary<Type, ScheduledCommandInfo>();
        private static volatile Configuration _configuration;
        private static volatile Logger _logger;
        private static volatile ListenerTaskManager _instance;

        /// <summary>
        /// Order matters here: configuration loads first because ScheduleCommand reads PollMinutes,
        /// and handlers are registered before any lookup. The logger must exist before the final
        /// ScheduleCommand call, because that call logs.
        /// </summary>
        static ListenerTaskManager()
        {
            _configuration = ConfigurationExtensions.LoadFromAppConfigFile(new Configuration());

            CommandHandlerFactory.Use<AuthorizationCheckCommand>(new AuthorizeCommandHandler());
            CommandHandlerFactory.Use<VersionCheckCommand>(new VersionCheckCommandHandler());
            CommandHandlerFactory.Use<TechnicalAnalysisCheckCommand>(new TACheckCommandHandler());
            CommandHandlerFactory.Use<TrackUsageCommand>(new TrackUsageCommandHandler());

            // The shared instance is created before logging is configured. Its constructor does
            // not log.
            _instance = new ListenerTaskManager(new ObservableCommandSource<Command>());

            LogManager.LoadConfiguration(Path.Combine(Indicator.GetExecutingAssemblyPath(), "NLog.config"));
            LogManager.Configuration.Variables["basedir"] = Indicator.GetExecutingAssemblyPath().TrimEnd('\\', '/');
            NLog.Config.ConfigurationItemFactory.Default.Targets.RegisterDefinition("MetatraderLog", typeof(MetatraderTarget));
            LogManager.ReconfigExistingLoggers();
            _logger = LogManager.GetCurrentClassLogger();

            // An interval of 0 marks a run-once command. LaunchGlobalScheduledTask starts it on
            // the first Running pass and then removes it from the table.
            ScheduleCommand(new VersionCheckCommand(), 0);
        }

        public static void ScheduleCommand<TCommand>(TCommand command) where TCommand : ICommand
        {
            ScheduleCommand(command, _configuration.PollMinutes);
        }


        /// <summary>
        /// Re-scheduling a type that is already present swaps only the command and interval,
        /// keeping its handler, status and last run time. A new type is added only if the factory
        /// has a handler for it; otherwise an error is logged and nothing is scheduled.
        /// </summary>
        public static void ScheduleCommand<TCommand>(TCommand command, int pollingIntervalInMinutes) where TCommand : ICommand
        {
            lock (_sharedStaticLock)
            {
                if (_scheduledCommands.ContainsKey(typeof(TCommand)))
                {
                    _scheduledCommands[typeof(TCommand)].PollingIntervalInMinutes = pollingIntervalInMinutes;
                    _scheduledCommands[typeof(TCommand)].Command = command;
                    _logger.Trace("Registration for scheduled command type " + command.GetType().Name + " was modified.");
                }
                else
                {
                    var handler = CommandHandlerFactory.Create<TCommand>();
                    if (handler != null)
                    {
                        _scheduledCommands.TryAdd(typeof(TCommand), new ScheduledCommandInfo()
                        {
                            PollingIntervalInMinutes = pollingIntervalInMinutes,
                            Handler = handler,
                            IsGlobal = true,
                            Command = command
                        });
                        _logger.Trace(String.Format("Scheduled command of type {0} was registered to run every {1} minutes", command.GetType().Name, pollingIntervalInMinutes));
                    }
                    else
                    {
                        _logger.Error("An attempt to schedule a commad of type " + command.GetType().Name + " was made, but no commad handler has been registered with the command handler factory to process that command");
                    }
                }

            }
        }

        public static ListenerTaskManager Current
        {
            get
            {
                return _instance;
            }
        }
        public static Logger Logger
        {
            get
            {
                return _logger;
            }
        }
        public static Configuration Configuration
        {
            get
            {
                return _configuration;
            }
        }


        /// <summary>
        /// Acts only when the command's Target is a registered indicator; for any other target the
        /// call silently does nothing. Indicator commands always use the configured PollMinutes.
        /// They carry the indicator's own cancellation token, so ShutdownIndicator can stop them.
        /// </summary>
        public void ScheduleIndicatorCommand(Type commandType, ICommand command)
        {
            lock (_sharedLock)
            {
                IndicatorTaskInfo taskInfo;
                if (_indicators.TryGetValue(command.Target, out taskInfo))
                {
                    if (taskInfo.ScheduledCommands.ContainsKey(commandType))
                    {
                        // An existing registration keeps its status and last successful run, so
                        // the new command first runs at the already-scheduled due time.
                        taskInfo.ScheduledCommands[commandType].PollingIntervalInMinutes = _configuration.PollMinutes;
                        taskInfo.ScheduledCommands[commandType].Command = command;
                        _logger.Trace("Registration for indicator " + command.Target + " scheduled command type " + command.GetType().Name + " was modified.");
                    }
                    else
                    {
                        var handler = CommandHandlerFactory.Create(commandType);
                        if (handler != null)
                        {
                            taskInfo.ScheduledCommands.TryAdd(commandType, new ScheduledCommandInfo()
                            {
                                Indicator = taskInfo,
                                PollingIntervalInMinutes = _configuration.PollMinutes,
                                Handler = handler,
                                IsGlobal = false,
                                Command = command,
                                CancellationToken = taskInfo.CancellationTokenSource.Token
                            });
                            _logger.Trace(String.Format("Indicator {0} scheduled command of type {1} was registered to run every {2} minutes", command.Target, command.GetType().Name, _configuration.PollMinutes));
                        }
                        else
                        {
                            _logger.Error("An attempt to schedule a commad of type " + command.GetType().Name + " for indicator " + command.Target + " was made, but no commad handler has been registered with the command handler factory to process that command");
                        }
                    }
                }
            }
        }

        public void ScheduleIndicatorCommand<TCommand>(TCommand command) where TCommand : ICommand
        {
            ScheduleIndicatorCommand(typeof(TCommand), command);
        }

        public ICommandSource<Command> CommandSource
        {
            get
            {
                return _commandSource;
            }
        }

        public ServiceState Status
        {
            get
            {
                return _serviceState;
            }
        }


        /// <summary>
        /// Constructing the object starts nothing; the listener starts on the first Initialize. The
        /// token is read here because a field initializer cannot refer to another instance field.
        /// </summary>
        public ListenerTaskManager(ICommandSource<Command> commandSource)
        {
            _commandSource = commandSource;
            _uniqueSessionId = Guid.NewGuid().ToString("N");
            _cancellationToken = _cancellationTokenSource.Token;
        }

        /// <summary>
        /// Body of the long-running listener task. It starts the command source if needed, loops
        /// about once a second until the manager token is cancelled, and stops the command source
        /// on the way out. A failed start is only logged, and the loop still runs.
        /// </summary>
        private void ExecuteListener()
        {
            _logger.Trace("Listener task has started executing");

            if (!_commandSource.IsStarted())
            {
                _logger.Trace("Starting the command source associated with this listener");
                _commandSource.Start();
                if (!_commandSource.IsStarted())
                {
                    _logger.Error("The command source associated with with this listener failed to start. Command source type: " + _commandSource.GetType().Name);
                }
                else
                {
                    _logger.Trace("The command source associated with with this listener has been started. Command source type: " + _commandSource.GetType().Name);
                }
            }
           

            while (!_cancellationToken.IsCancellationRequested)
            {


                // While the state is not Running, scheduled work is skipped but the loop keeps
                // ticking. Work resumes as soon as a SetState Running arrives.
                if (_serviceState == ServiceState.Running)
                {
                    // Takes a snapshot so indicators added or removed during the pass do not
                    // disturb the iteration. Only indicators marked running by SetState get their
                    // commands launched.
                    var runningTaskInfoItems = _indicators.Values.Where(i => i.IsRunning).ToArray();
                    foreach (var taskInfo in runningTaskInfoItems)
                    {
                        if (_cancellationToken.IsCancellationRequested)
                            break;

                        foreach (var scheduleCommandInfo in taskInfo.ScheduledCommands.Values)
                        {
                            if (_cancellationToken.IsCancellationRequested)
                                break;
                            // A cancelled indicator is being shut down, so none of its remaining
                            // commands are launched.
                            if (taskInfo.CancellationTokenSource.IsCancellationRequested)
                                break;

                            LaunchIndicatorScheduledTask(scheduleCommandInfo);
                        }
                    }

                    // Global commands depend only on the overall state, not on which indicators
                    // are running. Enumerating the ConcurrentDictionary does not throw while
                    // run-once entries are removed from it during the pass.
                    foreach (var keyValuePair in _scheduledCommands)
                    {
                        if (_cancellationToken.IsCancellationRequested)
                            break;

                        LaunchGlobalScheduledTask(keyValuePair.Value);
                    }
                }

                try
                {
                    // Waits about a second between passes. Cancellation ends the wait early; an
                    // OperationCanceledException from it is ignored, and the loop condition then
                    // exits.
                    Task.Delay(1000, _cancellationToken).Wait(_cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }

            _logger.Trace("Stopping the command source associated with this listener");
            _commandSource.Stop();
            _logger.Trace("Listener task has terminated");
        }

        /// <summary>
        /// Skips a command still in progress. A positive interval reruns once the last success is
        /// older than the interval, or right away after a failure. Example: last success at 10:00
        /// with 15 minutes is due on the first pass after 10:15. A zero or negative interval is
        /// started once and removed immediately, so it does not repeat even if it fails.
        /// </summary>
        private void LaunchGlobalScheduledTask(ScheduledCommandInfo commandInfo)
        {
            if (commandInfo.Status == OperationStatus.InProgress)
                return;

            if (commandInfo.PollingIntervalInMinutes > 0)
            {
                if ((commandInfo.LastSuccessfullRun.AddMinutes(commandInfo.PollingIntervalInMinutes)) < DateTime.Now || commandInfo.Status == OperationStatus.Failed)
                {
                    StartScheduledTask(commandInfo);
                }
            }
            else
            {
                StartScheduledTask(commandInfo);
                ScheduledCommandInfo removedInfo;
                // The entry is removed by the command's runtime type. If removal fails, this is
                // only logged and the entry stays in the table.
                if (!_scheduledCommands.TryRemove(commandInfo.Command.GetType(), out removedInfo))
                {
                    _logger.Error("Run-once command of type " + commandInfo.Command.GetType().Name + " could not be removed from the global scheduled command queue");
                }
            }
        }

        /// <summary>
        /// Uses the same due-time rule as global commands, but never removes the entry. Nothing is
        /// launched once either the manager token or the indicator's token is cancelled.
        /// </summary>
        private void LaunchIndicatorScheduledTask(ScheduledCommandInfo commandInfo)
        {
            if ( commandInfo.Status == OperationStatus.InProgress || _cancellationToken.IsCancellationRequested || commandInfo.CancellationToken.IsCancellationRequested)
                return;

            if ((commandInfo.LastSuccessfullRun.AddMinutes(commandInfo.PollingIntervalInMinutes)) < DateTime.Now || commandInfo.Status == OperationStatus.Failed)
            {
                StartScheduledTask(commandInfo);
            }
        }

        /// <summary>
        /// Creates the task unstarted so it can be tracked and given a continuation before it runs.
        /// Marking it InProgress first keeps the next listener pass from launching a duplicate.
        /// Global commands use the manager token; indicator commands use their indicator's token.
        /// </summary>
        private void StartScheduledTask(ScheduledCommandInfo commandInfo)
        {
            var cancellationToken = commandInfo.IsGlobal ? _cancellationToken : commandInfo.CancellationToken;

            commandInfo.Status = OperationStatus.InProgress;
            Task<CommandResponse> task = new Task<CommandResponse>(() =>
            {
                _logger.Trace("Scheduled work task of type " + commandInfo.Command.GetType().Name + " has started executing");

                // The manager token is checked as well, because an indicator's token alone does
                // not reflect listener shutdown.
                if (_cancellationToken.IsCancellationRequested || cancellationToken.IsCancellationRequested)
                    return null;

                return commandInfo.Handler.Handle(commandInfo.Command, _configuration, cancellationToken);
            }, cancellationToken);


            // The task is tracked in the collection its shutdown path waits on: the global one for
            // ShutdownListener, the indicator's for ShutdownIndicator. If cancellation has already
            // been requested, the command is marked Completed and returns without tracking or
            // starting the task.
            if (commandInfo.IsGlobal)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    commandInfo.Status = OperationStatus.Completed;
                    _logger.Trace("Scheduled work task of type " + commandInfo.Command.GetType().Name + " has completed due to a cancellation request");
                    return;
                }
                _scheduledTaskWorkers.TryAdd(task.Id, task);
            }
            else
            {
                if (_cancellationToken.IsCancellationRequested || cancellationToken.IsCancellationRequested)
                {
                    commandInfo.Status = OperationStatus.Completed;
                    _logger.Trace("Scheduled work task of type " + commandInfo.Command.GetType().Name + " has completed due to a cancellation request");
                    return;
                }
                commandInfo.Indicator.ScheduledTaskWorkers.TryAdd(task.Id, task);
            }



            // Publishes the result to the global or indicator queue, untracks and disposes the
            // task, and records success or failure for the scheduler. It shares the work task's
            // token, so a cancellation before the task ends skips this continuation, and the
            // status update is skipped with it.
            task.ContinueWith((Task<CommandResponse> t) =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    _logger.Trace(String.Format("Command handler {0} has finished executing. Indicator Id = {1}, Status = {2}", commandInfo.Handler.GetType().Name, commandInfo.Command.Target, t.Status));

                    // Stamps the response with the command type so consumers can tell which
                    // command produced it.
                    t.Result.CommandType = commandInfo.Command.CommandType;

                    if (commandInfo.IsGlobal)
                    {
                        _scheduleTaskResponses.Enqueue(t.Result);
                        _logger.Trace("Command " + commandInfo.Command.GetType().Name + " response sent to the global response queue");
                    }
                    else
                    {
                        // Indicator responses also carry the indicator id, and go to that
                        // indicator's own queue rather than the global one.
                        t.Result.IndicatorId = commandInfo.Indicator.Parameters.IndicatorUniqueId;
                        commandInfo.Indicator.CommandResponses.Enqueue(t.Result);
                        _logger.Trace("Command " + commandInfo.Command.GetType().Name + " response sent to indicator " + commandInfo.Indicator.Parameters.IndicatorUniqueId + " response queue");
                    }
                }
                else if (t.Status == TaskStatus.Faulted)
                {
                    var ex = t.Exception.GetBaseException();
                    _logger.Error(ex, "Command of type " + commandInfo.Command.GetType().Name + " completed with errors");
                }
                else
                {
                    // A cancelled work task lands here and is then marked Failed below, which
                    // makes it due again on the next pass.
                    _logger.Error(String.Format("Continuation for command {0} completed in an invalid state [{1}]. Expected statuses are {2} and {3}",
                        commandInfo.Command.GetType().Name, t.Status, TaskStatus.RanToCompletion, TaskStatus.Faulted));
                }

                if (commandInfo.IsGlobal)
                {
                    Task<CommandResponse> removedTask;
                    if (_scheduledTaskWorkers.TryRemove(t.Id, out removedTask))
                    {
                        removedTask.Dispose();
                    }
                }
                else
                {
                    Task<CommandResponse> removedTask;
                    if (commandInfo.Indicator.ScheduledTaskWorkers.TryRemove(t.Id, out removedTask))
                    {
                        removedTask.Dispose();
                    }
                }

                // Only a successful run moves LastSuccessfullRun forward. After a failure the old
                // time is kept, and the Failed status makes the command due on the next pass,
                // about a second later.
                commandInfo.Status = t.Status == TaskStatus.RanToCompletion ? OperationStatus.Completed : OperationStatus.Failed;
                commandInfo.LastSuccessfullRun = t.Status == TaskStatus.RanToCompletion ? DateTime.Now : commandInfo.LastSuccessfullRun;
                _logger.Trace("Continuation for command of type " + commandInfo.Command.GetType().Name + " has completed successfully");


            }, cancellationToken);

            // Covers a cancellation that arrives after the checks above. The task is then never
            // started: it is untracked, disposed and marked Completed instead.
            if (!cancellationToken.IsCancellationRequested)
            {
                _logger.Trace("Scheduled work task of type " + commandInfo.Command.GetType().Name + " is starting");
                task.Start();
            }
            else
            {
                if (commandInfo.IsGlobal)
                {
                    Task<CommandResponse> removedTask;
                    if (_scheduledTaskWorkers.TryRemove(task.Id, out removedTask))
                    {
                        removedTask.Dispose();
                    }
                }
                else
                {
                    Task<CommandResponse> removedTask;
                    if (commandInfo.Indicator.ScheduledTaskWorkers.TryRemove(task.Id, out removedTask))
                    {
                        removedTask.Dispose();
                    }
                }
                commandInfo.Status = OperationStatus.Completed;
            }
        }

        /// <summary>
        /// Registers an indicator under its unique id. A duplicate id only logs a warning and
        /// changes nothing, including the count. The first registration subscribes to the command
        /// source, creates the countdown at 1 and starts the listener; each later one adds 1.
        /// Example: three Initialize calls leave the count at 3, so the third Shutdown stops the
        /// listener.
        /// </summary>
        public void Initialize(IndicatorInitializationParameters initParams)
        {
            lock (_sharedLock)
            {
                _logger.Trace("Initializing indicator " + initParams.IndicatorUniqueId);

               
                var taskInfo = new IndicatorTaskInfo(initParams);
                if (!_indicators.TryAdd(initParams.IndicatorUniqueId, taskInfo))
                {
                    _logger.Warn(initParams.IndicatorUniqueId + " has already been registered.");
                    return;
                }


                if (_listener == null)
                {
                    _logger.Trace("Starting listener thread");
                    try
                    {
                        _commandSourceSubscription = _commandSource.Subscribe(this);
                        _logger.Trace("Listener is now subscribed to command source of type " + _commandSource.GetType().Name);

                        _initializationCountdownEvent = new CountdownEvent(1);
                        // LongRunning asks for a dedicated thread, since the loop runs for the
                        // listener's whole life. The manager token is passed so a token cancelled
                        // beforehand keeps the task from running.
                        _listener = Task.Factory.StartNew(ExecuteListener, _cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        _logger.Trace("Listener task was created and is now starting.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.Fatal(ex, "An unexpected exception was caught while starting the listener task.");
                    }
                }
                else
                {
                    _initializationCountdownEvent.AddCount();
                }
            }
        }

        /// <summary>
        /// Returns one response per call, preferring the indicator's own queue over the shared
        /// global queue. It returns null when both are empty or the indicator is not registered.
        /// Global responses, including LogMessage entries, go to whichever registered indicator
        /// asks first.
        /// </summary>
        public CommandResponse GetResponse(string indicatorUniqueId)
        {
            IndicatorTaskInfo taskInfo;
            if (_indicators.TryGetValue(indicatorUniqueId, out taskInfo))
            {
                CommandResponse response;
                if (taskInfo.CommandResponses.TryDequeue(out response))
                {
                    _logger.Trace("Response type " + response.GetType().Name + " was retrieved by indicator " + indicatorUniqueId + " from local response queue");
                    return response;
                }
                else if (_scheduleTaskResponses.TryDequeue(out response))
                {
                    if (!(response is LogResponse))
                        _logger.Trace("Response type " + response.GetType().Name + " was retrieved by indicator " + indicatorUniqueId + " from global response queue");
                    return response;
                }
            }
            else
            {
                _logger.Warn("A response request was made by unregistered indicator " + indicatorUniqueId);
            }

            return null;
        }

        /// <summary>
        /// Unregisters the indicator and waits for its tasks, then signals the countdown. When the
        /// count reaches zero, the listener is stopped and reset. An unknown id still counts down.
        /// Signalling a count already at zero throws InvalidOperationException, which is caught and
        /// logged here.
        /// </summary>
        public void Shutdown(string indicatorUniqueId)
        {
            lock (_sharedLock)
            {
                _logger.Trace("Unregistering indicator " + indicatorUniqueId);

                try
                {
                    ShutdownIndicator(indicatorUniqueId);

                    bool signaled = _initializationCountdownEvent.Signal();
                    if (signaled)
                    {
                        ShutdownListener(indicatorUniqueId);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    _logger.Error(ex, "Shutdown method has been called out-of-sequence");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unexpected exception during shutdown for indicator id " + indicatorUniqueId);
                }
            }
        }

        /// <summary>
        /// Cancelling the manager token ends the listener loop and blocks new global launches. The
        /// method then waits for in-flight global tasks and the listener before disposing the
        /// command source subscription. Exceptions are logged, and ResetListenerState runs
        /// afterwards in every case.
        /// </summary>
        private void ShutdownListener(string indicatorUniqueId)
        {
            _logger.Trace("Last indicator is being unregistered. Indicator id = " + indicatorUniqueId);

            try
            {
                _cancellationTokenSource.Cancel(throwOnFirstException: false);

                //Wait for the scheduled command worker tasks to finish
                _logger.Trace(String.Format("Waiting for global tasks and listener task to finish. Task Count = {0}",  _scheduledTaskWorkers.Count));
                var tasks = _scheduledTaskWorkers.Values.ToArray();
                // Task.WaitAll throws AggregateException if any task faulted or was cancelled.
                // That skips the listener wait and the subscription disposal that follow.
                Task.WaitAll(tasks);

                _listener.Wait();
                _commandSourceSubscription.Dispose();

            }
            catch (AggregateException ex)
            {
                _logger.Trace("Exceptions were thrown by global tasks and/or listener task.");

                foreach (var exex in ex.InnerExceptions)
                    _logger.Error(exex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception while shutting down listener");
            }
            finally
            {
                _logger.Trace("All global tasks and the listener task has finished executing");
            }

            ResetListenerState();
        }

        /// <summary>
        /// Prepares for a later Initialize to start over. It disposes and clears the tracked tasks
        /// and the listener, replaces the cancellation source and token so the next listener does
        /// not start out cancelled, and drops the countdown so it is recreated.
        /// </summary>
        private void ResetListenerState()
        {
            try
            {
                foreach (var task in _scheduledTaskWorkers.Values)
                {
                    task.Dispose();
                }

                _scheduledTaskWorkers.Clear();

                _listener.Dispose();
                // Initialize tests this field for null to decide whether to start a new listener.
                _listener = null;

                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                _cancellationToken = _cancellationTokenSource.Token;

                _initializationCountdownEvent.Dispose();
                _initializationCountdownEvent = null;

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception while reseting listener state");
            }

        }

        /// <summary>
        /// Removes the indicator first, so OnNext, GetResponse and scheduling stop finding it. It
        /// then cancels the indicator's token and waits for both its pushed-command workers and its
        /// scheduled tasks. Task exceptions are logged rather than rethrown, so Shutdown still goes
        /// on to signal the countdown.
        /// </summary>
        private void ShutdownIndicator(string indicatorUniqueId)
        {
            IndicatorTaskInfo indicatorInfo;
            if (!_indicators.TryRemove(indicatorUniqueId, out indicatorInfo))
            {
                _logger.Error("Invalid request. Cannot unregister an indicator that hasn't been registered. Indicator " + indicatorUniqueId);
                return;
            }

            //Cancel the indicator task
            indicatorInfo.CancellationTokenSource.Cancel();

            try
            {
                _logger.Trace(String.Format("Waiting for indicator {0} tasks to finish. Task Count = {1}", indicatorUniqueId, indicatorInfo.Workers.Count + indicatorInfo.ScheduledTaskWorkers.Count));
                var tasks = indicatorInfo.Workers.Values.Concat(indicatorInfo.ScheduledTaskWorkers.Values).ToArray();
                Task.WaitAll(tasks);
                _logger.Trace("All tasks for inidicator " + indicatorUniqueId + " have finished");
            }
            catch (AggregateException ex)
            {
                _logger.Error("Tasks for indicator " + indicatorUniqueId + " terminated with exceptions.");

                foreach (var exex in ex.InnerExceptions)
                    _logger.Error(exex);
            }
        }

        /// <summary>
        /// Queues the message as a LogResponse in the global response queue. It reaches whichever
        /// indicator next calls GetResponse with its own queue empty.
        /// </summary>
        public void LogMessage(string message)
        {
            LogResponse response = new LogResponse() { Message = message };
            _scheduleTaskResponses.Enqueue(response);
        }




        public void OnCompleted()
        {
            _logger.Trace("Command source has finished broadcasting commands to observers");
        }

        /// <summary>
        /// Errors reported by the source are only logged; nothing here unsubscribes or stops the
        /// listener.
        /// </summary>
        public void OnError(Exception error)
        {
            _logger.Error(error, "Command source reported error");
        }

        /// <summary>
        /// Called by the command source for each pushed command. Commands for unregistered
        /// indicators are dropped, and SetState is applied inline. Any other command runs its
        /// handler on a new task tied to the indicator's token, and a non-null result is queued to
        /// that indicator.
        /// </summary>
        public void OnNext(Command command)
        {
            IndicatorTaskInfo taskInfo;

            _logger.Trace("Received " + command.GetType().Name + " command from command source");

            if (!_indicators.TryGetValue(command.Target, out taskInfo))
            {
                _logger.Warn("A " + command.GetType().Name + " command was sent to an un-registered indicator " + command.Target);
                return;
            }

            if (command is SetStateCommand)
            {
                HandleSetStateCommand(command as SetStateCommand, taskInfo);
                return;
            }

        
            var cancellationToken = taskInfo.CancellationTokenSource.Token;
           
            Task<CommandResponse> task = new Task<CommandResponse>(() =>
            {
                // The handler is resolved inside the task, so a missing handler yields a null
                // result and a warning rather than a fault.
                var handler = CommandHandlerFactory.Create(command.GetType());
                if (handler == null)
                {
                    _logger.Warn("A command handler for command type " + command.GetType().Name + " could not be found.");
                    return null;
                }

                if (cancellationToken.IsCancellationRequested)
                    return null;

                _logger.Trace("Executing command handler " + handler.GetType().Name + ". Indicator Id = " + command.Target);
                return handler.Handle(command, _configuration, cancellationToken);
            }, cancellationToken);

            // A task created under an already-cancelled token is dropped before tracking, so
            // ShutdownIndicator never waits on it.
            if (cancellationToken.IsCancellationRequested)
                return;

            taskInfo.Workers.TryAdd(task.Id, task);

            // Unlike the scheduled-command continuation, this one accepts a null result and just
            // traces it. It always untracks and disposes the worker.
            task.ContinueWith((Task<CommandResponse> t) =>
            {
                _logger.Trace(String.Format("Command handler for command {0} has finished executing. Indicator Id = {1}, Status = {2}", command.GetType().Name, command.Target, t.Status));

                if (t.Status == TaskStatus.RanToCompletion)
                {
                    if (t.Result != null)
                    {
                        t.Result.CommandType = command.CommandType;
                        t.Result.IndicatorId = command.Target;

                        taskInfo.CommandResponses.Enqueue(t.Result);
                        _logger.Trace(t.Result.GetType().Name + " response sent to indicator " + command.Target + " response queue");
                    }
                    else
                    {
                        _logger.Trace(command.GetType().Name + " returned no result.");
                    }
                }
                else if (t.Status == TaskStatus.Faulted)
                {
                    var ex = t.Exception.GetBaseException();
                    _logger.Error(ex, "Command handler for command " + command.GetType().Name + " exited with exception. Indicator Id = " + command.Target);
                }

                Task<CommandResponse> removedTask;
                if (taskInfo.Workers.TryRemove(t.Id, out removedTask))
                {
                    removedTask.Dispose();
                }
            }, cancellationToken);

            if (!cancellationToken.IsCancellationRequested)
            {
                _logger.Trace("Starting worker task for " + command.GetType().Name + ". Indicator Id = " + command.Target);
                task.Start();
            }
            else
            {
                _logger.Trace("Worker task for " + command.GetType().Name + ", Indicator Id = " + command.Target + " was not started because of a pending cancellation request");
                Task<CommandResponse> removedTask;
                if (taskInfo.Workers.TryRemove(task.Id, out removedTask))
                {
                    removedTask.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets this indicator's running flag, then the overall state. Any state other than Stopped
        /// takes effect immediately; Stopped takes effect only once no indicator is still running.
        /// Example: with A and B running, stopping A leaves the service Running, and stopping B
        /// then sets it Stopped.
        /// </summary>
        private void HandleSetStateCommand(SetStateCommand setStateCommand, IndicatorTaskInfo taskInfo)
        {
            lock (_serviceStateLock)
            {
                _logger.Trace(String.Format("Service state changed to {0}, Indicator Id = {1}", setStateCommand.State, taskInfo.Parameters.IndicatorUniqueId));
                
                taskInfo.IsRunning = setStateCommand.State == ServiceState.Running;

                if (setStateCommand.State == ServiceState.Stopped)
                {
                    if (!_indicators.Values.Any(i => i.IsRunning))
                    {
                        _serviceState = setStateCommand.State;
                    }
                }
                else
                {
                    _serviceState = setStateCommand.State;
                }
            }
        }

        /// <summary>
        /// Returns null for an id that is not registered.
        /// </summary>
        public IndicatorInitializationParameters GetInitializationParameters(string indicatorUniqueId)
        {
            IndicatorTaskInfo taskInfo;
            if (_indicators.TryGetValue(indicatorUniqueId, out taskInfo))
            {
                return taskInfo.Parameters;
            }

            return null;
        }

        #region Disposable Members

        private bool disposedValue;

        /// <summary>
        /// Releases only the subscription and the cancellation source, and repeated calls do
        /// nothing. Cancelling and waiting for the listener and workers happen only through
        /// Shutdown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_commandSourceSubscription != null)
                    {
                        _commandSourceSubscription.Dispose();
                    }

                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                    }
                }

                _cancellationTokenSource = null;
                _commandSourceSubscription = null;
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
