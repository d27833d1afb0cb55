using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Lists the tasks whose parent is the given task.
/// </summary>
[MessageContract]
public class GetChildServerTasksRequest : IRequest<GetChildServerTasksRequest, GetChildServerTasksResponse>
{
    public GetChildServerTasksRequest(ServerTaskId parentServerTaskId)
    {
        ParentServerTaskId = parentServerTaskId;
    }

    [Required]
    public ServerTaskId ParentServerTaskId { get; set; }
}

[MessageContract]
public class GetChildServerTasksResponse
{
    public GetChildServerTasksResponse(List<ChildServerTaskSummary> childServerTasks)
    {
        ChildServerTasks = childServerTasks;
    }

    [Required]
    public List<ChildServerTaskSummary> ChildServerTasks { get; set; }
}

/// <summary>
/// One child task: State is the name of its state, and ErrorMessage is null unless it failed.
/// </summary>
public class ChildServerTaskSummary
{
    public ChildServerTaskSummary(string id, string description, string state, bool hasWarningsOrErrors)
    {
        Id = id;
        Description = description;
        State = state;
        HasWarningsOrErrors = hasWarningsOrErrors;
    }

    public string Id { get; set; }
    public string Description { get; set; }
    public string State { get; set; }
    public bool HasWarningsOrErrors { get; set; }
    public string? ErrorMessage { get; set; }
}
