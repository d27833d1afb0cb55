/*
 * Builds a Git repository handle for a URL by first loading a credential for that URL. It then
 * passes the URL and credential to a repository factory that gets an existing repository or
 * creates one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public class AllowListCredentialedGitRepositoryFactory : IAllowListCredentialedGitRepositoryFactory
{
    private readonly GitRepositoryCredentialLoader credentialLoader;
    private readonly IGitRepositoryFactory gitRepositoryFactory;

    public AllowListCredentialedGitRepositoryFactory(GitRepositoryCredentialLoader credentialLoader, IGitRepositoryFactory gitRepositoryFactory)
    {
        this.credentialLoader = credentialLoader;
        this.gitRepositoryFactory = gitRepositoryFactory;
    }

    public async Task<IGitRepository> GetCredentialedRepository(Uri repositoryUrl, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var credential = await credentialLoader.GetCredentialedRepository(repositoryUrl, taskLog, cancellationToken);
        // The URL is passed as its AbsoluteUri string, so the access settings see the Uri's
        // canonical absolute form. The loaded credential is passed along exactly as returned.
        return await gitRepositoryFactory.GetOrCreate(new GitRepositoryAccessSettings(repositoryUrl.AbsoluteUri, credential), cancellationToken);
    }
}
