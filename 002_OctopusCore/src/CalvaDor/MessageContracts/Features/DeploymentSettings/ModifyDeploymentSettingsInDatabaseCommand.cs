/*
 * Space-scoped command naming a project and carrying the full set of settings to store, answered
 * by ModifyDeploymentSettingsInDatabaseResponse; it shares IModifyDeploymentSettingsCommand with
 * the Git variant.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// Replaces the deployment settings of a project kept in the database; every field is written, omitted ones included.
/// </summary>
[MessageContract]
public class ModifyDeploymentSettingsInDatabaseCommand : ICommand<ModifyDeploymentSettingsInDatabaseCommand, ModifyDeploymentSettingsInDatabaseResponse>, ISpaceScoped, IModifyDeploymentSettingsCommand
{
    protected ModifyDeploymentSettingsInDatabaseCommand()
    {
    }

    /// <summary>
    /// Sets only the two ids; every setting keeps its default until assigned.
    /// </summary>
    public ModifyDeploymentSettingsInDatabaseCommand(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public VersioningStrategyResource? VersioningStrategy { get; set; }

    /// <summary>
    /// Starts as a new policy, so it is not null unless a caller sets it to null.
    /// </summary>
    [Optional]
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new();

    [Optional]
    public string? DeploymentChangesTemplate { get; set; }

    [Optional]
    public string? ReleaseNotesTemplate { get; set; }

    /// <summary>
    /// An omitted value stays at the enum's zero value and is written as such.
    /// </summary>
    [Optional]
    public GuidedFailureMode DefaultGuidedFailureMode { get; set; }

    /// <summary>
    /// Omitted flags are written as false.
    /// </summary>
    [Optional]
    public bool DefaultToSkipIfAlreadyInstalled { get; set; }

    [Optional]
    public bool ForcePackageDownload { get; set; }

    [Optional]
    public bool FailTargetDiscovery { get; set; }
}
