using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

/// <summary>
/// A task log that drops everything written to it, for helpers (such as an output filter used only
/// for parsing) whose own logging is not wanted.
/// </summary>
public class NoOpTaskLog : Log, IChildContextTaskLog
{
    public NoOpTaskLog() : base(null)
    {
    }

    /// <summary>
    /// The child writes nowhere either, so it is this same log.
    /// </summary>
    public IChildContextTaskLog ChildContext(TaskLogStateId childTaskLogStateId, string[] sensitiveValues) => this;

    public void Abandon()
    {
    }

    public void Reinstate()
    {
    }

    protected override void WriteEvent(LogEvent logEvent)
    {
    }

    void ITaskLog.UpdateProgress(int progressPercentage, string messageText)
    {
    }
}
