/*
 * Pairs a request for one server task with the response that wraps the task's resource; the
 * request's interface ties the two types together.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Fetches one server task by its id.
/// </summary>
[MessageContract]
public class GetServerTaskRequest : IRequest<GetServerTaskRequest, GetServerTaskResponse>
{
    /// <summary>
    /// Neither type here has a parameterless constructor, so every instance must be built with its
    /// value.
    /// </summary>
    public GetServerTaskRequest(ServerTaskId id)
    {
        Id = id;
    }

    [Required]
    public ServerTaskId Id { get; set; }
}

[MessageContract]
public class GetServerTaskResponse
{
    public GetServerTaskResponse(TaskResource task)
    {
        Task = task;
    }

    [Required]
    public TaskResource Task { get; set; }
}
