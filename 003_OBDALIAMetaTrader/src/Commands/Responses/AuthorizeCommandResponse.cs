/*
 * Authorization result: Authorized and ErrorMessage are data members, and XmlResponse keeps the
 * raw service reply. The indicator id is empty.
 */
using System.Runtime.Serialization;

namespace OBDALIA.MetaTrader.Commands.Responses
{
    public class AuthorizeCommandResponse : CommandResponse
    {
        public AuthorizeCommandResponse() : base(DefaultCommandNames.Authorize, string.Empty) { }

        [DataMember]
        public bool Authorized { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        public string XmlResponse { get; set; }
    }
}
