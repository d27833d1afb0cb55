/*
 * Opens a pull request on GitHub for a repository URL. The owner and repository name are parsed
 * from the URL. The write credential for that URL is fetched and becomes the credentials of a new
 * GitHub client. The pull request is created from the two branches' short names. Its number and
 * web address are written to the task log and returned to the caller.
 */
using Octokit;
using Octopus.Core.Features.Git.PullRequests.Vendors.GitHub;
using Octopus.Core.Features.GitHub;
using Octopus.Git;
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories.GitHub;

/// <summary>
/// Opens a GitHub pull request on a repository with the write credential of that repository.
/// </summary>
public class GitHubPullRequestCreator : IGitHubPullRequestCreator
{
    readonly IGitHubClientFactory gitHubClientFactory;
    readonly IRepositoryGitCredential credential;

    public GitHubPullRequestCreator(IGitHubClientFactory gitHubClientFactory, IRepositoryGitCredential credential)
    {
        this.gitHubClientFactory = gitHubClientFactory;
        this.credential = credential;
    }

    public async Task<(int Id, string Url)> CreatePullRequest(
        ITaskLog taskLog,
        Uri repoUrl,
        string prTitle,
        string body,
        GitBranch sourceBranch,
        GitBranch destinationBranch,
        CancellationToken cancellationToken)
    {
        var (owner, repository) = GitHubRepositoryUriParser.ParseOwnerAndRepository(repoUrl);
        var writeCredential = await credential.GetWriteCredential(repoUrl, cancellationToken);
        // When no write credential comes back, null is passed on to the client factory in place of
        // GitHub credentials.
        var client = await gitHubClientFactory.CreateGitHubClient(writeCredential?.ToGitHubCredentials(), cancellationToken);

        // NewPullRequest takes the title, then the head branch, then the base branch, so the
        // source is the head and the destination the base.
        var newPullRequest = new NewPullRequest(prTitle, sourceBranch.ToShortName(), destinationBranch.ToShortName())
        {
            Body = body
        };
        var pullRequest = await client.PullRequest.Create(owner, repository, newPullRequest);
        taskLog.Info($"Created pull request #{pullRequest.Number}: {pullRequest.HtmlUrl}");
        // The GitHub pull request number is what the caller gets as Id.
        return (pullRequest.Number, pullRequest.HtmlUrl);
    }
}
