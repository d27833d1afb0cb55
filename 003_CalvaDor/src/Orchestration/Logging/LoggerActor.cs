/*
 * Well-known actor that gathers activity log output: each LogMessageEvent and ProgressMessageEvent
 * it receives is passed as it is to the injected IActivityLogStorage through Append.
 */
using System.ComponentModel;
using Octopus.Platform.Deployment.Logging;
using Pipefish;

namespace CalvaDor.Orchestration.Logging
{
    [WellKnownActor("Octopus.Logger")]
    [Description("Activity Log Collector")]
    public class LoggerActor : Actor,
        IReceive<LogMessageEvent>, IReceive<ProgressMessageEvent>
    {
        /// <summary>
        /// Storage that receives every incoming event; the actor keeps no state of its own.
        /// </summary>
        private readonly IActivityLogStorage logStorage;

        public LoggerActor(IActivityLogStorage logStorage)
        {
            this.logStorage = logStorage;
        }

        public void Receive(LogMessageEvent messageEvent)
        {
            logStorage.Append(messageEvent);
        }

        public void Receive(ProgressMessageEvent messageEvent)
        {
            logStorage.Append(messageEvent);
        }
    }
}
