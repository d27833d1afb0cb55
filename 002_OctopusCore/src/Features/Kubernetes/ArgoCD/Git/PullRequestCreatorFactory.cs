/*
 * Creates a GitHub pull request creator for a repository URL. It loads the credential for the URL
 * through the credential loader and converts it with the unrestricted converter. It then passes
 * the result, together with the client factory, to a new GitHubPullRequestCreator. Each call
 * builds a new creator and keeps nothing between calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Repositories.GitHub;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public class PullRequestCreatorFactory : IPullRequestCreatorFactory
{
    readonly GitRepositoryCredentialLoader credentialLoader;
    readonly IUnrestrictedGitRepositoryCredentialConverter gitRepositoryCredentialConverter;
    readonly IGitHubClientFactory gitHubClientFactory;

    public PullRequestCreatorFactory(
        GitRepositoryCredentialLoader credentialLoader,
        IUnrestrictedGitRepositoryCredentialConverter gitRepositoryCredentialConverter,
        IGitHubClientFactory gitHubClientFactory)
    {
        this.credentialLoader = credentialLoader;
        this.gitRepositoryCredentialConverter = gitRepositoryCredentialConverter;
        this.gitHubClientFactory = gitHubClientFactory;
    }

    /// <summary>
    /// Loading and conversion run in that order on every call; an exception from either propagates
    /// and no creator is built.
    /// </summary>
    public async Task<GitHubPullRequestCreator> CreatePullRequestCreator(Uri repositoryUrl, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var credential = await credentialLoader.GetCredentialedRepository(repositoryUrl, taskLog, cancellationToken);
        var gitRepositoryWithCredentials = gitRepositoryCredentialConverter.Convert(credential);
        return new GitHubPullRequestCreator(gitHubClientFactory, gitRepositoryWithCredentials);
    }
}
