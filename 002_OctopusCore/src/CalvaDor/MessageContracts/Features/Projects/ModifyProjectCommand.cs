/*
 * Carries the full desired state of a project for the modify command: five required values go
 * through the constructor, and everything else is set afterwards through setters. Collections
 * start empty and PersistenceSettings starts as database persistence, so a sender that omits them
 * sends empty lists and database persistence, not null. Plain booleans arrive as false when
 * omitted, while the nullable values can stay null to mean not given. The generic arguments pair
 * the command with ModifyProjectResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Replaces a project's settings: names, group and lifecycle, release creation, tenanting, templates, tags, where its configuration is kept, and (for a project kept in the database) its deployment settings, which are left alone when not given.
/// </summary>
[MessageContract]
public class ModifyProjectCommand : ICommand<ModifyProjectCommand, ModifyProjectResponse>, ISpaceScoped
{
    protected ModifyProjectCommand()
    {
    }

    public ModifyProjectCommand(SpaceId spaceId, ProjectId projectId, string name, ProjectGroupId projectGroupId, LifecycleId lifecycleId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        ProjectGroupId = projectGroupId;
        LifecycleId = lifecycleId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    /// <summary>
    /// [Required] on a string rejects null and, by default, empty text too.
    /// </summary>
    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public ProjectGroupId ProjectGroupId { get; set; } = default!;

    [Required]
    public LifecycleId LifecycleId { get; set; } = default!;

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public string? Slug { get; set; }

    /// <summary>
    /// Plain bools cannot say "not given": an omitted IsDisabled, AutoCreateRelease,
    /// DiscreteChannelRelease or ExecuteDeploymentsOnResilientPipeline arrives as false.
    /// </summary>
    [Optional]
    public bool IsDisabled { get; set; }

    [Optional]
    public ProjectId? ClonedFromProjectId { get; set; }

    [Optional]
    public bool AutoCreateRelease { get; set; }

    [Optional]
    public bool DiscreteChannelRelease { get; set; }

    [Optional]
    public bool ExecuteDeploymentsOnResilientPipeline { get; set; }

    /// <summary>
    /// Ids held as plain strings, unlike the typed ids above; the list starts empty rather than
    /// null.
    /// </summary>
    [Optional]
    public List<string> IncludedLibraryVariableSetIds { get; set; } = new();

    [Optional]
    public TenantedDeploymentMode? TenantedDeploymentMode { get; set; }

    /// <summary>
    /// Nullable, so null here is distinct from false, unlike the plain booleans above.
    /// </summary>
    [Optional]
    public bool? AllowIgnoreChannelRules { get; set; }

    [Optional]
    public bool? CombineHealthAndSyncStatusInDashboardLiveStatus { get; set; }

    [Optional]
    public string? DefaultPowerShellEdition { get; set; }

    /// <summary>
    /// Starts as an empty list, so a sender that never sets it sends no templates rather than null;
    /// the override, extension setting and tag lists below work the same way.
    /// </summary>
    [Optional]
    public List<ActionTemplateParameterResource> Templates { get; set; } = new();

    [Optional]
    public List<AutoDeployReleaseOverrideResource> AutoDeployReleaseOverrides { get; set; } = new();

    [Optional]
    public List<ExtensionSettingsValues> ExtensionSettings { get; set; } = new();

    [Optional]
    public RunbookId? ProvisioningRunbookId { get; set; }

    [Optional]
    public RunbookId? DeprovisioningRunbookId { get; set; }

    [Optional]
    public ResolvedProjectTemplateDetailsResource? ProjectTemplateDetails { get; set; }

    [Optional]
    public List<TagCanonicalIdOrName> ProjectTags { get; set; } = new();

    /// <summary>
    /// Defaults to database persistence, so an instance that never sets it describes a project kept
    /// in the database.
    /// </summary>
    [Optional]
    public PersistenceSettingsResource PersistenceSettings { get; set; } = new DatabasePersistenceSettingsResource();

    /// <summary>
    /// From here down every value is nullable, so each can be left as null.
    /// </summary>
    [Optional]
    public ReleaseCreationStrategyResource? ReleaseCreationStrategy { get; set; }

    [Optional]
    public VersioningStrategyResource? VersioningStrategy { get; set; }

    [Optional]
    public DeploymentConnectivityPolicy? ProjectConnectivityPolicy { get; set; }

    [Optional]
    public string? ReleaseNotesTemplate { get; set; }

    [Optional]
    public string? DeploymentChangesTemplate { get; set; }

    [Optional]
    public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }

    [Optional]
    public bool? DefaultToSkipIfAlreadyInstalled { get; set; }

    [Optional]
    public bool? ForcePackageDownload { get; set; }
}
