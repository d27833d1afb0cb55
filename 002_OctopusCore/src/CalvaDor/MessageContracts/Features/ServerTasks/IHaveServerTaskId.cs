namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// A message that names the server task it belongs to; the service bus reads it to run the
/// handlers in that task's context.
/// </summary>
public interface IHaveServerTaskId
{
    ServerTaskId ServerTaskId { get; }
}
