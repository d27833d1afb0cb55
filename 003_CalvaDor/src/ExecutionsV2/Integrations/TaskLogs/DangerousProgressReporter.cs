using System.Collections.Generic;
using Octopus.Core.Diagnostics;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

/// <summary>
/// Turns progress updates into progress-category log events and sends them to every appender under
/// one correlation ID.
/// </summary>
public class DangerousProgressReporter(
    IEnumerable<ITaskLogAppender> appenders,
    CorrelationId correlationId)
    : IProgressReporter
{
    public void UpdateProgress(int progress, string message)
    {
        var log = new LogEvent(
            correlationId.Value,
            LogCategory.Progress,
            message,
            null,
            progress);

        // Even though this returns an async Task, we're going to ignore the resulting
        // values from the appenders intentionally in this case.
        foreach (var appender in appenders)
        {
            // Appenders are called in turn and none is awaited, so a slow or failing appender does
            // not hold up the caller.
            appender.WriteEvent(log);
        }
    }
}
