/*
 * Describes a filtered, paged query over one space's deployments, answered by a
 * GetDeploymentsResponse. Each filter array defaults to empty and each scalar filter to null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Lists the space's deployments, filtered by ids, projects, environments, channels, tenants, part of the name and task state, a page at a time.
/// </summary>
[MessageContract]
public class GetDeploymentsRequest : IRequest<GetDeploymentsRequest, GetDeploymentsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetDeploymentsRequest()
    {
    }

    /// <summary>
    /// Only the space is required here; filters and paging are set through the properties after
    /// construction.
    /// </summary>
    public GetDeploymentsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Empty arrays rather than null when a filter is left out, so handlers can enumerate them
    /// directly.
    /// </summary>
    [Optional]
    public DeploymentId[] Ids { get; set; } = [];

    [Optional]
    public ProjectId[] Projects { get; set; } = [];

    [Optional]
    public DeploymentEnvironmentId[] Environments { get; set; } = [];

    [Optional]
    public ChannelId[] Channels { get; set; } = [];

    [Optional]
    public TenantId[] Tenants { get; set; } = [];

    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    public TaskState? TaskState { get; set; }

    /// <summary>
    /// Null when the caller gives no offset or page size; the attributes attach paging validation
    /// and description.
    /// </summary>
    [PaginationSkipValidator, PaginationSkipDescription, Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator, PaginationTakeDescription, Optional]
    public int? Take { get; set; }
}
