/*
 * Plain data resource describing a project as returned, with no validation attributes and every
 * property public. Most collections start empty and PersistenceSettings starts as database
 * persistence, so a fresh instance holds no null there. Group, lifecycle, variable set and process
 * are referenced by plain string ids, while the space and the clone source use typed ids.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A project as the API returns it: its group and lifecycle, its variable set and process, how it
/// creates and deploys releases, where its configuration is kept, its templates and its tags.
/// </summary>
public class ProjectResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public string Slug { get; set; } = default!;

    public bool IsDisabled { get; set; }

    public string VariableSetId { get; set; } = default!;

    public string DeploymentProcessId { get; set; } = default!;

    public ProjectId? ClonedFromProjectId { get; set; }

    public string ProjectGroupId { get; set; } = default!;

    public string LifecycleId { get; set; } = default!;

    public bool AutoCreateRelease { get; set; }

    public bool DiscreteChannelRelease { get; set; }

    /// <summary>
    /// Holds the included variable set ids, with the resolved resources in the next list; nothing
    /// here keeps the two in step.
    /// </summary>
    public List<string> IncludedLibraryVariableSetIds { get; set; } = new();

    public List<LibraryVariableSetResource> IncludedLibraryVariableSets { get; set; } = new();

    /// <summary>
    /// Value-typed, so it holds the enum's zero value unless set.
    /// </summary>
    public TenantedDeploymentMode TenantedDeploymentMode { get; set; }

    public IconResource? Icon { get; set; }

    public bool AllowIgnoreChannelRules { get; set; }

    public bool ExecuteDeploymentsOnResilientPipeline { get; set; }

    public RunbookId? ProvisioningRunbookId { get; set; }

    public RunbookId? DeprovisioningRunbookId { get; set; }

    public bool CombineHealthAndSyncStatusInDashboardLiveStatus { get; set; }

    public string? DefaultPowerShellEdition { get; set; }

    public List<TagCanonicalIdOrName> ProjectTags { get; set; } = new();

    /// <summary>
    /// Get-only, so callers add to this list instead of replacing it; AutoDeployReleaseOverrides
    /// below works the same way.
    /// </summary>
    public List<ExtensionSettingsValues> ExtensionSettings { get; } = new();

    /// <summary>
    /// Starts as a new strategy object rather than null.
    /// </summary>
    public ReleaseCreationStrategyResource ReleaseCreationStrategy { get; set; } = new();

    public List<ActionTemplateParameterResource> Templates { get; set; } = new();

    public List<AutoDeployReleaseOverrideResource> AutoDeployReleaseOverrides { get; } = new();

    /// <summary>
    /// A separate flag from PersistenceSettings; nothing in this type derives one from the other.
    /// </summary>
    public bool IsVersionControlled { get; set; }

    public PersistenceSettingsResource PersistenceSettings { get; set; } = new DatabasePersistenceSettingsResource();

    public ResolvedProjectTemplateDetailsResource? ProjectTemplateDetails { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    /// <summary>The deployment settings' fields, copied onto the project for older clients.</summary>
    public string? DeploymentChangesTemplate { get; set; }

    public string? ReleaseNotesTemplate { get; set; }

    public bool DefaultToSkipIfAlreadyInstalled { get; set; }

    /// <summary>
    /// Unlike in DeploymentSettingsResource, the connectivity policy and versioning strategy are
    /// nullable here, so a project can carry neither.
    /// </summary>
    public DeploymentConnectivityPolicy? ProjectConnectivityPolicy { get; set; }

    public GuidedFailureMode DefaultGuidedFailureMode { get; set; }

    public VersioningStrategyResource? VersioningStrategy { get; set; }

    public bool ForcePackageDownload { get; set; }
}
