/*
 * Builds a GitHub pull request creator for a repository URL, with a task log passed in.
 */
using Octopus.Core.Git.Repositories.GitHub;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public interface IPullRequestCreatorFactory
{
    Task<GitHubPullRequestCreator> CreatePullRequestCreator(Uri repositoryUrl, ITaskLog taskLog, CancellationToken cancellationToken);
}
