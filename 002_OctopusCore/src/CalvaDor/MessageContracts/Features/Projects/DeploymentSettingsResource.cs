/*
 * Plain data resource holding one project's deployment settings, keyed by its space and project
 * ids; every property is publicly settable and no value carries a validation attribute.
 */
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A project's deployment settings: release versioning, target connectivity, note templates and deployment defaults.
/// </summary>
public class DeploymentSettingsResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public VersioningStrategyResource VersioningStrategy { get; set; } = default!;

    /// <summary>
    /// Reference-typed settings start null through default!, while the enum starts at its zero
    /// value and the booleans start false.
    /// </summary>
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = default!;

    public string? DeploymentChangesTemplate { get; set; }

    public string? ReleaseNotesTemplate { get; set; }

    public GuidedFailureMode DefaultGuidedFailureMode { get; set; }

    public bool DefaultToSkipIfAlreadyInstalled { get; set; }

    public bool ForcePackageDownload { get; set; }

    public bool FailTargetDiscovery { get; set; }

    /// <summary>
    /// Both audit fields are nullable, so an instance may carry no modification record.
    /// </summary>
    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
