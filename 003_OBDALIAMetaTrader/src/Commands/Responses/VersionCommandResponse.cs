/*
 * Version check result: whether a new version was found, which version applies, whether an
 * installer ran and its exit code, all as data members.
 */
using System.Runtime.Serialization;

namespace OBDALIA.MetaTrader.Commands.Responses
{
    public class VersionCommandResponse : CommandResponse
    {
        public VersionCommandResponse() : base(DefaultCommandNames.NewVersionCheck, string.Empty) { }

        [DataMember]
        public bool IsNewVersion { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public int ExitCode { get; set; }
    }
}
