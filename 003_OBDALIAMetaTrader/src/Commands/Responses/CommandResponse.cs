/*
 * Base response carrying a command type and an indicator id, able to turn itself into JSON with
 * the data contract JSON serializer. As a MarshalByRefObject it is passed by reference across
 * application domain boundaries.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OBDALIA.MetaTrader.Commands.Responses
{
    [DataContract]
    public class CommandResponse : MarshalByRefObject
    {
        /// <summary>
        /// Ready-made JSON for the NoResponse type with an empty indicator id.
        /// </summary>
        public static string SerializeNoResponse()
        {
            var noResponse = new CommandResponse(DefaultCommandNames.NoResponse, string.Empty);
            return noResponse.Serialize();
        }

        public CommandResponse(string commandType, string indicatorId)
        {
            CommandType = commandType;
            IndicatorId = indicatorId;
        }

        [DataMember]
        public string CommandType { get; set; }

        [DataMember]
        public string IndicatorId { get; set; }

        public string Serialize()
        {
            var stream = new MemoryStream();
            // Built for the runtime type, so a derived response is serialized as itself rather
            // than as the base class.
            var serializer = new DataContractJsonSerializer(GetType());
            serializer.WriteObject(stream, this);
            // Rewinds after writing; otherwise the reader would start at the end and return an
            // empty string.
            stream.Position = 0;
            var reader = new StreamReader(stream); 
            return reader.ReadToEnd();
        }
    }
}
