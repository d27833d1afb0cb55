/*
 * Translates a Git pull request status into the stored interruption pull request status, one
 * member for one member.
 */
using Octopus.Core.Features.Git.PullRequests;

namespace Octopus.Core.Model.ServerTasks;

public static class InterruptionPullRequestStatusExtensionMethods
{
    public static InterruptionPullRequestStatus ToInterruptionPullRequestStatus(
        this PullRequestStatus status)
    {
        // Any value outside the four listed members, such as an integer cast to PullRequestStatus,
        // throws ArgumentOutOfRangeException rather than mapping to Unknown.
        return status switch
        {
            PullRequestStatus.Unknown => InterruptionPullRequestStatus.Unknown,
            PullRequestStatus.Open => InterruptionPullRequestStatus.Open,
            PullRequestStatus.Merged => InterruptionPullRequestStatus.Merged,
            PullRequestStatus.Closed => InterruptionPullRequestStatus.Closed,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
    }
}
