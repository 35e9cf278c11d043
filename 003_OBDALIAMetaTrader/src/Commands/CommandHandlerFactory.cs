/*
 * Keeps a process-wide map from command type to one shared handler instance: callers register with
 * Use, look up with Create, and drop entries with Remove. Every lookup for a type returns the same
 * handler object, so a handler is shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using OBDALIA.MetaTrader.Commands.Handlers;


namespace OBDALIA.MetaTrader.Commands
{
    public class CommandHandlerFactory
    {
        private static volatile ConcurrentDictionary<Type, ICommandHandler> _handlers = new ConcurrentDictionary<Type, ICommandHandler>();
        private static volatile object _sharedLock = new object();

        /// <summary>
        /// Replaces any handler already registered for the type, so the last registration wins.
        /// </summary>
        public static void Use<TCommand>(ICommandHandler handler) where TCommand : ICommand
        {
            lock (_sharedLock)
            {
                if (_handlers.ContainsKey(typeof(TCommand)))
                {
                    _handlers[typeof(TCommand)] = handler;
                }
                else
                {
                    _handlers.TryAdd(typeof(TCommand), handler);
                }
            }
        }

        public static ICommandHandler Remove<TCommand>() where TCommand : ICommand
        {
            ICommandHandler removed;
            if (_handlers.ContainsKey(typeof(TCommand)) && _handlers.TryRemove(typeof(TCommand), out removed))
            {
                return removed;
            }
            return null;
        }


        /// <summary>
        /// Returns null instead of throwing when no handler is registered, and does the lookup
        /// without taking the lock.
        /// </summary>
        public static ICommandHandler Create(Type commandType)
        {
            if (_handlers.ContainsKey(commandType))
            {
                return _handlers[commandType];
            }

            return null;
        }

        public static ICommandHandler Create<TCommand>() where TCommand : ICommand
        {
            return Create(typeof(TCommand));
        }

        public static Type[] CommandTypes
        {
            get
            {
                lock (_sharedLock)
                {
                    return _handlers.Select(kvp => kvp.Key).ToArray();
                }
            }
        }
    }
}
