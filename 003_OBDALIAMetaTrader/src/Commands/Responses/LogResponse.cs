/*
 * Response of the Log type whose Message carries log text; the parameterless form uses an empty
 * indicator id.
 */
namespace OBDALIA.MetaTrader.Commands.Responses
{
    public class LogResponse : CommandResponse
    {
        public LogResponse() : this(string.Empty) { }

        public LogResponse(string indicatorId) : base(DefaultCommandNames.Log, indicatorId) { }

        public string Message { get; set; }
    }
}
