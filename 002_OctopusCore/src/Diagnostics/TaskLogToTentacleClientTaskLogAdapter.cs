/*
 * Implements the client log interface by passing each of its five calls to the wrapped task log at
 * the same level. Exceptions and messages are forwarded unchanged.
 */
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Contracts.Logging;

namespace Octopus.Core.Diagnostics;

public class TaskLogToTentacleClientTaskLogAdapter : ITentacleClientTaskLog
{
    private readonly ITaskLog taskLog;

    public TaskLogToTentacleClientTaskLogAdapter(ITaskLog taskLog)
    {
        this.taskLog = taskLog;
    }

    public void Info(string message)
    {
        taskLog.Info(message);
    }

    public void Verbose(string message)
    {
        taskLog.Verbose(message);
    }

    public void Verbose(Exception exception)
    {
        taskLog.Verbose(exception);
    }

    public void Warn(string message)
    {
        taskLog.Warn(message);
    }

    public void Warn(Exception exception, string message)
    {
        taskLog.Warn(exception, message);
    }
}
