/*
 * Handles POST requests that create a server task, then dispatches the command through the
 * mediator. Before dispatch, the command's space scope is normalised: a built-in space task that
 * users may queue must end up with a space id, and every other task has its space id cleared. The
 * reply is a 201 Created result. Its location is the new task's Self link, resolved with
 * Url.Content, and its body is the task resource.
 */
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.TinyTypes;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class CreateServerTaskController : MixedScopedApiController
{
    readonly IMediator mediator;
    /// <summary>
    /// Lazy, so the space partitions are only resolved when a user-queueable space task is being
    /// created.
    /// </summary>
    readonly Lazy<IAllSpacePartitions> allSpacePartitions;

    public CreateServerTaskController(IMediator mediator, Lazy<IAllSpacePartitions> allSpacePartitions)
    {
        this.mediator = mediator;
        this.allSpacePartitions = allSpacePartitions;
    }
    
    [HttpPost("tasks")]
    public async Task<CreatedResult<TaskResource>> CreateServerTask(CreateServerTaskCommand command, CancellationToken cancellationToken)
    {
        SetSpaceIdFromPathIfRequired(command);

        var response = await mediator.Do<CreateServerTaskCommand, CreateServerTaskResponse>(command, cancellationToken);
        return Created<TaskResource>(Url.Content(response.ServerTask.Links["Self"].ToString()), response.ServerTask);
    }
    
    /// <summary>
    /// Mutates the command in place, so it must run before the command reaches the mediator.
    /// </summary>
    void SetSpaceIdFromPathIfRequired(CreateServerTaskCommand source)
    {
        if (BuiltInTasks.SpaceTasksThatCanBeQueuedByUsers().Contains(source.Name))
        {
            var spaceIds = this.allSpacePartitions.Value.All().Select(partition => partition.GetSpaceIdOrNull()).ToArray();
            // With exactly one partition, its space id overrides whatever the caller sent. With
            // several, the caller's value is kept, so a request with two spaces and no SpaceId
            // fails the check below.
            if (spaceIds.Length == 1)
            {
                source.SpaceId = spaceIds[0];
            }

            // Also rejects the case where the single partition yields a null space id. The request
            // then fails with InvalidOperationException, naming the task.
            if (string.IsNullOrEmpty(source.SpaceId?.Value))
            {
                throw new InvalidOperationException($"Cannot create a {source.Name} task without specifying a space scope");
            }
        }
        else
        {
            source.SpaceId = null;
        }
    }
}
