using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The export runs as a server task: this names it.
/// </summary>
[MessageContract]
public class ExportProjectResponse
{
    public ExportProjectResponse(ServerTaskId taskId)
    {
        TaskId = taskId;
    }

    public ServerTaskId TaskId { get; }
}
