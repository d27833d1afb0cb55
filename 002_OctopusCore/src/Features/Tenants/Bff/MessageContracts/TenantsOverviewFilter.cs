/*
 * Shared base for the tenants overview and CSV export requests. It holds the space and optional
 * include and exclude filters for name, project, environment and tags. It also holds a
 * disabled-state filter, the missing-variables switch and a sort direction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;


namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

public abstract class TenantsOverviewFilter
{
    /// <summary>
    /// The null! only silences the nullability check, so on this path the required SpaceId stays
    /// null until it is assigned.
    /// </summary>
    protected TenantsOverviewFilter()
    {
        SpaceId = null!;
    }

    protected TenantsOverviewFilter(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Optional] public string? FilterByName { get; set; }

    [Optional] public string? FilterByExcludedName { get; set; }

    [Optional] public ProjectId? FilterByProject { get; set; }

    [Optional] public ProjectId? FilterByExcludedProject { get; set; }

    [Optional] public DeploymentEnvironmentId? FilterByEnvironment { get; set; }

    [Optional] public DeploymentEnvironmentId? FilterByExcludedEnvironment { get; set; }

    /// <summary>
    /// This defaults to an empty array, not null.
    /// </summary>
    [Optional] public TagCanonicalId[] FilterByTags { get; set; } = [];

    // We don't make a distinction between null and empty array here.
    // Nothing is excluded meaning everything will be matched.
    [Optional] public TagCanonicalId[] FilterByExcludedTags { get; set; } = [];

    /// <summary>
    /// Nullable, so null stays distinct from an explicit false.
    /// </summary>
    [Optional] public bool? FilterByDisabled { get; set; }
    
    [Optional] public bool IncludeMissingVariablesStatus { get; set; }

    /// <summary>
    /// A free string with no allowed values checked here.
    /// </summary>
    [Optional] public string? SortDirection { get; set; }
}
