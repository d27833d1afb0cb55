/*
 * Carries the same filters and paging fields as GetDeploymentTargetsRequest. It is answered by
 * GetDeploymentTargetsResponseV2, which adds per-health-status counts to a paginated collection.
 * Array filters start empty rather than null, and the nullable scalars mean "not given" when null.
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
public class GetDeploymentTargetsRequestV2 : IRequest<GetDeploymentTargetsRequestV2, GetDeploymentTargetsResponseV2>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetDeploymentTargetsRequestV2()
    {
    }

    public GetDeploymentTargetsRequestV2(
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
    /// Skip and Take are nullable and checked by the pagination validators, so a request may leave
    /// paging out entirely.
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
