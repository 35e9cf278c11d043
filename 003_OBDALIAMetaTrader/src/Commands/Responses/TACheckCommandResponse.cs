/*
 * Response of the NewTACheck type holding the technical analysis service's raw XML reply.
 */
namespace OBDALIA.MetaTrader.Commands.Responses
{
    public class TACheckCommandResponse : CommandResponse
    {
        public TACheckCommandResponse() : base(DefaultCommandNames.NewTACheck, string.Empty) { }

        public string XmlResponse { get; set; }
    }
}
