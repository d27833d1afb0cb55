/*
 * Persisted aggregate recording a pull request raised for an interruption: its space, interruption
 * id, URL, title, number, repository URL and status. The constructor sets every value, and all
 * setters are private. Only Status can change afterwards, through ChangeStatus.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ServerTasks;

public class InterruptionPullRequest: Aggregate,
    IId<InterruptionPullRequestId>,
    ICanBePersisted,
    IMayHaveSpace,
    IAmExcludedFromAuditFilterDocumentTypes
{
    public InterruptionPullRequest(
        SpaceId spaceId,
        InterruptionPullRequestId id,
        string interruptionId,
        string url,
        string title,
        long number,
        InterruptionPullRequestStatus status,
        string repositoryUrl)
    {
        SpaceId = spaceId;
        Id = id;
        InterruptionId = interruptionId;
        Url = url;
        Title = title;
        Number = number;
        Status = status;
        RepositoryUrl = repositoryUrl;
    }

    public SpaceId SpaceId { get; private set; }
    public InterruptionPullRequestId Id { get; private set; }
    public string InterruptionId { get; private set; }
    public string Url { get; private set; }
    public string Title { get; private set; }
    public long Number { get; private set; }

    public InterruptionPullRequestStatus Status { get; private set; }
    
    public string RepositoryUrl { get; private set; }
    
    /// <summary>
    /// Overwrites the status with whatever is passed, with no check on the transition, so moving
    /// from Merged back to Open is accepted.
    /// </summary>
    public void ChangeStatus(InterruptionPullRequestStatus status)
    {
        Status = status;
    }
}
