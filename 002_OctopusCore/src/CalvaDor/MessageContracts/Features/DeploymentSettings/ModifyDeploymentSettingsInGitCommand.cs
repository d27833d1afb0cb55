/*
 * Space-scoped command naming a project and a Git reference and carrying the full set of settings
 * to commit, answered by ModifyDeploymentSettingsInGitResponse. It has the same settings as the
 * database command plus GitRef and ChangeDescription, and also implements ICommitCommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// Replaces the deployment settings of a version-controlled project at a Git reference, in one commit.
/// </summary>
[MessageContract]
public class ModifyDeploymentSettingsInGitCommand : ICommand<ModifyDeploymentSettingsInGitCommand, ModifyDeploymentSettingsInGitResponse>, ISpaceScoped, IModifyDeploymentSettingsCommand, ICommitCommand
{
    protected ModifyDeploymentSettingsInGitCommand()
    {
    }

    /// <summary>
    /// Sets only the ids and the reference; every setting keeps its default until assigned.
    /// </summary>
    public ModifyDeploymentSettingsInGitCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;

    [Optional]
    public string? ChangeDescription { get; set; }

    [Optional]
    public VersioningStrategyResource? VersioningStrategy { get; set; }

    /// <summary>
    /// Starts as a new policy, not null.
    /// </summary>
    [Optional]
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new();

    [Optional]
    public string? DeploymentChangesTemplate { get; set; }

    [Optional]
    public string? ReleaseNotesTemplate { get; set; }

    /// <summary>
    /// An omitted value stays at the enum's zero value; omitted flags below stay false.
    /// </summary>
    [Optional]
    public GuidedFailureMode DefaultGuidedFailureMode { get; set; }

    [Optional]
    public bool DefaultToSkipIfAlreadyInstalled { get; set; }

    [Optional]
    public bool ForcePackageDownload { get; set; }

    [Optional]
    public bool FailTargetDiscovery { get; set; }
}
