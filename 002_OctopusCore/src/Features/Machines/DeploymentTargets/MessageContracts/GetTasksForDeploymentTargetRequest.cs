/*
 * Asks for the server tasks of one machine in a space, optionally narrowed by a task type and
 * paged by Skip and Take. The answer is a ResourceCollection of TaskResource.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentTargets;
using CalvaDor.MessageContracts.Features.Machines;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetTasksForDeploymentTargetRequest : IRequest<GetTasksForDeploymentTargetRequest, GetTasksForDeploymentTargetResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    public GetTasksForDeploymentTargetRequest(
        SpaceId spaceId,
        MachineId id)
    {
        Id = id;
        SpaceId = spaceId;
    }

    protected GetTasksForDeploymentTargetRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public MachineId Id { get; set; } = null!;

    /// <summary>
    /// Nullable, so leaving it null gives no type filter, as opposed to a default enum value.
    /// </summary>
    [Optional]
    public DeploymentTargetTaskType? Type { get; set; }

    /// <summary>
    /// Both paging values are nullable and checked by the shared pagination validators.
    /// </summary>
    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }
}
