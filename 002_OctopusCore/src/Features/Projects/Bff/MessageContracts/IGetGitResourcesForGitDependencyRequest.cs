/*
 * Describes a search request for the git resources of a named git dependency on a project action;
 * pagination members come from IOptionalPaginationRequest.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public interface IGetGitResourcesForGitDependencyRequest : IOptionalPaginationRequest
{
    public SpaceId SpaceId { get; }
    public ProjectId ProjectId { get; }
    /// <summary>
    /// Release, runbook, runbook snapshot and channel ids are nullable, unlike SpaceId and
    /// ProjectId.
    /// </summary>
    public ReleaseId? ReleaseId { get; }
    public RunbookId? RunbookId { get; }
    public RunbookSnapshotId? RunbookSnapshotId { get; }
    public ChannelId? ChannelId { get; }
    string ActionName { get; }
    string GitDependencyName { get; }
    string SearchByName { get; }
}
