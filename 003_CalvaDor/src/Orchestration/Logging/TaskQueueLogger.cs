/*
 * Wraps a Serilog logger scoped to the task queue context. When an environment variable switches
 * promotion on, Verbose and Debug events are rewritten at Information level; otherwise every event
 * passes through unchanged.
 */
using System.Linq;
using Octopus.Core.Properties;
using CalvaDor.Orchestration.TaskQueue;
using Serilog;
using Serilog.Events;

namespace CalvaDor.Orchestration.Logging
{
    public partial class TaskQueueLogger : ILogger
    {
        public TaskQueueLogger(ILogger innerLogger)
        {
            this.innerLogger = innerLogger.ForTaskQueueContext();

            // When TryGet yields null the flag is false, so promotion is off by default.
            isEnabled = EnvironmentVariables.TryGet<bool>(TaskQueueLogLevelEnvironmentVariable) ?? false;
        }

        public void Write(LogEvent logEvent)
        {
            if (isEnabled && logEvent.Level < LogEventLevel.Information)
            {
                // A LogEvent's level is fixed when it is built, so a copy is made with the same
                // timestamp, exception, template and properties but at Information level.
                var loggableEvent = new LogEvent(logEvent.Timestamp, LogEventLevel.Information, logEvent.Exception, logEvent.MessageTemplate,
                    logEvent.Properties.Select(p => new LogEventProperty(p.Key, p.Value)));

                innerLogger.Write(loggableEvent);
            }
            else
            {
                innerLogger.Write(logEvent);
            }
        }
    }
}
