namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// Value 7 is skipped, so Cancelling is 8; keep these numbers fixed.
/// </summary>
public enum ServerTaskState
{
    New,
    Queued,
    Executing,
    Failed,
    Canceled,
    TimedOut,
    Success,
    /// <summary>
    /// Set explicitly so that it stays 8.
    /// </summary>
    Cancelling = 8,
    /// <summary>
    /// Owned by a node that restarted; the task queue resumes it on that node.
    /// </summary>
    Resuming
}
