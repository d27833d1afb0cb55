namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// The state of a server task as the messages report it. A task not yet started is reported as
/// Queued.
/// </summary>
public enum TaskState
{
    Queued,
    Executing,
    Failed,
    Cancelled,
    TimedOut,
    Success,
    Cancelling
}
