/*
 * Lists deployment targets in one space, narrowed by optional filters and paged by optional Skip
 * and Take, and is answered by GetDeploymentTargetsResponse. Every array filter starts as an empty
 * array, so a handler can read it without a null check. Name, PartialName and IsDisabled are
 * nullable, so null marks them as not given.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetsRequest : IRequest<GetDeploymentTargetsRequest, GetDeploymentTargetsResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetDeploymentTargetsRequest()
    {
    }

    public GetDeploymentTargetsRequest(
        SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Machine ids to narrow the list to; empty unless the caller fills it.
    /// </summary>
    [Optional]
    public MachineId[] Ids { get; set; } = [];

    [Optional]
    public string? Name { get; set; }

    /// <summary>
    /// Held apart from Name, which takes the exact value.
    /// </summary>
    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    public DeploymentEnvironmentId[] EnvironmentIds { get; set; } = [];

    [Optional]
    public string[] Roles { get; set; } = [];

    [Optional]
    public string[] ShellNames { get; set; } = [];

    [Optional]
    public string[] OperatingSystemNames { get; set; } = [];

    [Optional]
    public string[] DeploymentTargetTypes { get; set; } = [];

    [Optional]
    public string[] HealthStatuses { get; set; } = [];

    [Optional]
    public string[] CommStyles { get; set; } = [];

    /// <summary>
    /// Nullable, so true, false and "not given" are three distinct inputs.
    /// </summary>
    [Optional]
    public bool? IsDisabled { get; set; }

    [Optional]
    public TenantId[] TenantIds { get; set; } = [];

    [Optional]
    public TagCanonicalId[] TenantTags { get; set; } = [];

    [Optional]
    public TagCanonicalId[] TargetTags { get; set; } = [];

    /// <summary>
    /// Skip and Take are nullable and checked by the pagination validators, so either may be left
    /// out when the request is not paged.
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
