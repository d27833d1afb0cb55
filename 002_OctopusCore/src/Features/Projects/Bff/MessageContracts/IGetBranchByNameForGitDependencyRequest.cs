/*
 * Describes a request that carries a project action name, a git dependency name and a GitBranch,
 * plus the space and project context.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public interface IGetBranchByNameForGitDependencyRequest
{
    public SpaceId SpaceId { get; }
    public ProjectId ProjectId { get; }
    /// <summary>
    /// Release, channel, runbook and snapshot ids are nullable, while SpaceId and ProjectId are
    /// declared non-nullable.
    /// </summary>
    public ReleaseId? ReleaseId { get; }
    public ChannelId? ChannelId { get; }
    public RunbookId? RunbookId { get; }
    public RunbookSnapshotId? RunbookSnapshotId { get; }
    string ActionName { get; }
    string GitDependencyName { get; }
    GitBranch BranchName { get; }
}
