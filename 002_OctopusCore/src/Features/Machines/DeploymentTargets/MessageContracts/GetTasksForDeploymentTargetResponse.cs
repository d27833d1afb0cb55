/*
 * Wraps the ResourceCollection of TaskResource answering GetTasksForDeploymentTargetRequest.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetTasksForDeploymentTargetResponse
{
    public GetTasksForDeploymentTargetResponse(ResourceCollection<TaskResource> resourceCollection)
    {
        ResourceCollection = resourceCollection;
    }

    /// <summary>
    /// The empty constructor leaves ResourceCollection null until it is set.
    /// </summary>
    protected GetTasksForDeploymentTargetResponse()
    {
    }

    [Required]
    public ResourceCollection<TaskResource> ResourceCollection { get; set; } = null!;
}
