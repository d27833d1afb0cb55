/*
 * Reads a pull request's state through Octokit, using the owner and repository taken from the
 * repository URL. It maps that state onto the shared status enum.
 */
using Octokit;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests.Vendors.GitHub;

public class GitHubPullRequestClient : IGitVendorPullRequestClient
{
    IGitHubClient client;
    readonly ITaskLog taskLog;

    public GitHubPullRequestClient(IGitHubClient client, ITaskLog taskLog)
    {
        this.client = client;
        this.taskLog = taskLog;
    }

    public async Task<PullRequestStatus> GetPullRequestStatus(Uri repoUrl, long pullRequestNumber, CancellationToken cancellationToken)
    {
        var (owner, repository) = GitHubRepositoryUriParser.ParseOwnerAndRepository(repoUrl);

        try
        {
            // Octokit takes the pull request number as an int, so the long is cast here.
            var pullRequest = await client.PullRequest.Get(owner, repository, (int)pullRequestNumber);
            // GitHub has no separate merged state. A closed pull request counts as Merged only
            // when its Merged flag is set, and every other non-open state counts as Closed.
            return pullRequest.State.Value switch
            {
                ItemState.Open => PullRequestStatus.Open,
                ItemState.Closed when pullRequest.Merged => PullRequestStatus.Merged,
                _ => PullRequestStatus.Closed
            };
        }
        catch (ApiException ex)
        {
            taskLog.Error(ex, $"Failed to get status of GitHub pull request {pullRequestNumber}.");
            return PullRequestStatus.Unknown;
        }
    }
}
