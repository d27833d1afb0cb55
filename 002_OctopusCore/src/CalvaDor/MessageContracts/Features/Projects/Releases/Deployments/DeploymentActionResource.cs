using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// An action of a process step as the API carries it: what it runs and where, when it applies
/// (environments, channels, tenant tags, or variables naming them), its packages, Git
/// dependencies and properties, and, for an action from a step package, the package's version and
/// inputs.
/// </summary>
public class DeploymentActionResource : IMayBeFromAStepPackageResource
{
    public string Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public string ActionType { get; set; } = default!;

    public string? Notes { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsRequired { get; set; }

    public bool CanBeUsedForProjectVersioning { get; set; }

    public WorkerPoolIdOrName? WorkerPoolId { get; set; }

    public string? WorkerPoolVariable { get; set; }

    public DeploymentActionContainerResource Container { get; set; } = new();

    public ReferenceCollection<DeploymentEnvironmentIdOrName> Environments { get; } = new();

    public ReferenceCollection<DeploymentEnvironmentIdOrName> ExcludedEnvironments { get; } = new();

    public ReferenceCollection<ChannelIdOrName> Channels { get; } = new();

    public ReferenceCollection<TagCanonicalIdOrName> TenantTags { get; } = new();

    public string? EnvironmentsVariable { get; set; }

    public string? ExcludedEnvironmentsVariable { get; set; }

    public string? ChannelsVariable { get; set; }

    public string? TenantTagsVariable { get; set; }

    public DeploymentActionCondition Condition { get; set; }

    public IDictionary<string, PropertyValueResource> Properties { get; } = new Dictionary<string, PropertyValueResource>();

    public PackageReferenceCollectionResource Packages { get; set; } = new();

    public List<GitDependencyResource> GitDependencies { get; } = new();

    /// <summary>
    /// A step package action's package is its action type.
    /// </summary>
    public string? StepPackageId => ActionType;

    public string? StepPackageVersion { get; set; }

    /// <summary>
    /// The version as stored, which may lag the StepPackageVersion offered to the client.
    /// </summary>
    public string? LastSavedStepPackageVersion { get; set; }

    public string[]? AvailableStepPackageVersions { get; set; }

    public StepPackageInputsResource? Inputs { get; set; }

    public CommunityActionTemplateSnapshotResource? CommunityActionTemplateSnapshot { get; set; }
}
