/*
 * Creates GitHub pull request clients for URLs the GitHub parser recognises. It fetches the
 * repository's write credential and converts it for the GitHub client factory.
 */
using Octopus.Core.Features.GitHub;
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests.Vendors.GitHub;

public class GitHubPullRequestClientFactory : IGitVendorPullRequestClientFactory
{
    readonly IGitHubClientFactory clientFactory;

    public GitHubPullRequestClientFactory(IGitHubClientFactory clientFactory)
    {
        this.clientFactory = clientFactory;
    }

    public string Name => "GitHub";

    public bool CanHandle(Uri repositoryUri)
    {
        return GitHubRepositoryUriParser.IsGitHub(repositoryUri);
    }

    public async Task<IGitVendorPullRequestClient> Create(Uri repositoryUri, IRepositoryGitCredential credential, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var githubCredential = await credential.GetWriteCredential(repositoryUri, cancellationToken);
        // When no credential is returned, null is passed to the client factory in place of GitHub
        // credentials.
        return new GitHubPullRequestClient(await clientFactory.CreateGitHubClient(githubCredential?.ToGitHubCredentials(), cancellationToken), taskLog);
    }
}
