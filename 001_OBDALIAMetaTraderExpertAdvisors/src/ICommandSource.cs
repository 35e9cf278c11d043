/*
 * Generic contract for a command channel that can be started and stopped, accepts commands and has
 * observers.
 */
using System;

namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    public interface ICommandSource<TCommand>
    {
        void Start();
        void Stop();
        void Send(TCommand command);
        IDisposable Subscribe(IObserver<TCommand> observer);

        bool IsStarted();
    }
}
