/*
 * Reads a merge request's state through an NGitLab client and maps GitLab's state strings onto the
 * shared pull request status.
 */
using NGitLab;
using NGitLab.Models;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests.Vendors.GitLab;

public class GitLabPullRequestClient : IGitVendorPullRequestClient
{
    /// <summary>
    /// Matching ignores case. A locked merge request is reported as Closed, and any state not
    /// listed yields Unknown.
    /// </summary>
    static readonly Dictionary<string, PullRequestStatus> GitLabStateToStatusLookup = new(StringComparer.OrdinalIgnoreCase)
    {
        ["opened"] = PullRequestStatus.Open,
        ["closed"] = PullRequestStatus.Closed,
        ["merged"] = PullRequestStatus.Merged,
        ["locked"] = PullRequestStatus.Closed
    };

    readonly IGitLabClient gitLabClient;
    readonly ITaskLog taskLog;

    public GitLabPullRequestClient(IGitLabClient gitLabClient, ITaskLog taskLog)
    {
        this.gitLabClient = gitLabClient;
        this.taskLog = taskLog;
    }

    public async Task<PullRequestStatus> GetPullRequestStatus(Uri repoUrl, long pullRequestNumber, CancellationToken cancellationToken)
    {
        taskLog.Verbose("Authenticating with GitLab");

        try
        {
            // The lookup uses the number as the merge request's iid through the client's
            // MergeRequests accessor.
            var mergeRequest = await gitLabClient.MergeRequests.GetByIidAsync(pullRequestNumber, new SingleMergeRequestQuery(), cancellationToken);
            return GitLabStateToStatusLookup.GetValueOrDefault(mergeRequest.State, PullRequestStatus.Unknown);
        }
        catch (GitLabException ex)
        {
            taskLog.Error(ex, $"Failed to get status of GitLab merge request {pullRequestNumber}.");
            return PullRequestStatus.Unknown;
        }
    }
}
