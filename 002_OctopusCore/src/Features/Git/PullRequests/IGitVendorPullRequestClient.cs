/*
 * Queries a pull request's status by repository URL and number, and returns one of four
 * PullRequestStatus values.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Git.PullRequests
{
    public interface IGitVendorPullRequestClient
    {
        Task<PullRequestStatus> GetPullRequestStatus(System.Uri repoUrl, long pullRequestNumber, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Unknown is the first member, so it is the enum's default (zero) value.
    /// </summary>
    public enum PullRequestStatus
    {
        Unknown,
        Open,
        Merged,
        Closed
    }
}
