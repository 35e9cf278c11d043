/*
 * Contracts for a startable, stoppable command source that observers subscribe to, and for
 * choosing the indicator whose parameters a builder will produce.
 */
using System;

namespace OBDALIA.MetaTrader
{
    public interface ICommandSource<TCommand>
    {
        void Start();

        void Stop();

        void Send(TCommand command);

        IDisposable Subscribe(IObserver<TCommand> observer);

        bool IsStarted();
    }

    public interface IIndicatorParamBuilderIdentifier
    {
        IndicatorInitializationParametersBuilder For(string indicatorUniqueId);
    }
}
