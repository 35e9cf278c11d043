/*
 * Exception passed to observers through OnError when a null command is delivered.
 */
using System;

namespace OBDALIA.MetaTrader
{
    public class InvalidCommandException : Exception
    {
        public InvalidCommandException() { }
    }
}
