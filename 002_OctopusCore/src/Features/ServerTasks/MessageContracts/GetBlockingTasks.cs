/*
 * Request and response contracts, both marked experimental, for looking up the tasks blocking a
 * given task; unlike the other task requests, the Id here is a plain string rather than a typed
 * identifier.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts;

[Experimental]
[MessageContract]
public class GetBlockingTasksRequest : IRequest<GetBlockingTasksRequest, GetBlockingTasksResponse>
{
    public const string OperationDescription = "";

    [Optional]
    public SpaceId SpaceId { get; set; }

    [Required] public string Id { get; set; }
}

[Experimental]
[MessageContract]
public class GetBlockingTasksResponse
{
    /// <summary>
    /// Both arrays start empty, so a response built without setting them holds empty arrays rather
    /// than null.
    /// </summary>
    [Required] public TaskResource[] TasksInQueue { get; set; } = Array.Empty<TaskResource>();

    [Required] public TaskResource[] TasksAtLimit { get; set; } = Array.Empty<TaskResource>();
}
