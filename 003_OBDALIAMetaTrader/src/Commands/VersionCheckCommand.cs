/*
 * Version check command not tied to any indicator; it uses parameters built for the "[global]" id.
 */
namespace OBDALIA.MetaTrader.Commands
{
    public class VersionCheckCommand : Command
    {
        public VersionCheckCommand() : base(DefaultCommandNames.NewVersionCheck, IndicatorInitializationParametersBuilder.Current.For("[global]")) { }
    }
}
