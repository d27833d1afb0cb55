/*
 * Adds two helpers on any task log: one wraps it in the client log adapter, and one writes a
 * cancellation request at Info level, naming the reason only when it is non-empty.
 */
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Contracts.Logging;

namespace Octopus.Core.Diagnostics;

public static class TaskLogExtensionMethods
{
    public static ITentacleClientTaskLog AsTentacleClientTaskLog(this ITaskLog taskLog)
    {
        return new TaskLogToTentacleClientTaskLogAdapter(taskLog);
    }

    public static void LogTaskCancellation(this ITaskLog taskLog, string? reason = null)
    {
        taskLog.Info(string.IsNullOrEmpty(reason) ? "Requesting cancellation..." : $"Requesting cancellation due to {reason}...");
    }
}
