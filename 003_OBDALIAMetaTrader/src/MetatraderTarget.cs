/*
 * NLog target registered as MetatraderLog. It renders each event with its layout and forwards the
 * text to an IMessageLogger, by default ListenerTaskManager.Current.
 */
using NLog;
using NLog.Targets;

namespace OBDALIA.MetaTrader
{
    [Target("MetatraderLog")]
    public class MetatraderTarget : TargetWithLayout
    {
        private volatile IMessageLogger _logger;

        public MetatraderTarget() : this(ListenerTaskManager.Current) { }

        public MetatraderTarget(IMessageLogger logger)
        {
            _logger = logger;
        }

        protected override void Write(LogEventInfo logEvent) {       
            string logMessage = this.Layout.Render(logEvent);
            _logger.LogMessage(logMessage);
        }
    }
}
