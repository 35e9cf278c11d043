/*
 * Exception for a disallowed command source operation, carrying only a message.
 */
using System;
namespace OBDALIA.MetaTrader
{
    public class InvalidCommandSourceOperation : Exception
    {
        public InvalidCommandSourceOperation(string message) : base(message) { }
    }
}
