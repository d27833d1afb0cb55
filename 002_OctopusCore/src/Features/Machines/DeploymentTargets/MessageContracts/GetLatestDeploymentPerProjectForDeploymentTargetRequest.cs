/*
 * Asks for the latest deployment of each project on one machine in a space, as a paginated list.
 * The list may be narrowed by a partial name, and Skip and Take are optional paging values. The
 * answer is a PaginatedCollection of LatestProjectDeployment.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetLatestDeploymentPerProjectForDeploymentTargetRequest : IRequest<GetLatestDeploymentPerProjectForDeploymentTargetRequest, GetLatestDeploymentPerProjectForDeploymentTargetResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    public GetLatestDeploymentPerProjectForDeploymentTargetRequest(SpaceId spaceId, MachineId id)
    {
        Id = id;
        SpaceId = spaceId;
    }

    protected GetLatestDeploymentPerProjectForDeploymentTargetRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public MachineId Id { get; set; } = null!;

    /// <summary>
    /// Null means no name filter is applied.
    /// </summary>
    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Both paging values are nullable and go through the shared pagination validators.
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
