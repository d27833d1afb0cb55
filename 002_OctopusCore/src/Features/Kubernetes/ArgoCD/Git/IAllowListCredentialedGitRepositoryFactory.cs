using Octopus.Core.Git.Repositories;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

/// <summary>
/// Creates Git repositories with credentials for URLs given directly rather than taken from a Git
/// reference.
/// </summary>
public interface IAllowListCredentialedGitRepositoryFactory
{
    /// <summary>
    /// To be used when the repository that the argoCD application manifests are stored in or the clone will go through a different
    /// Repository URL than set in the git reference
    /// This is the case with multi-source applications
    /// Or where the URL is resolved elsewhere, like Azure DevOps.
    /// </summary>
    /// <param name="repositoryUrl">The URL of the repository to clone</param>
    /// <param name="taskLog"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>Octopus.Core.Git.Repositories.IGitRepository</returns>
    Task<IGitRepository> GetCredentialedRepository(Uri repositoryUrl, ITaskLog taskLog, CancellationToken cancellationToken);
}
