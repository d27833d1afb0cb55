/*
 * Picks the Git credential to use for a repository address. GetCredentialedRepository loads every
 * stored credential and hands them to a selector built by the injected factory. It then either
 * logs and returns the chosen credential or throws GitCredentialNotFoundException when none
 * matches.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

/// <summary>
/// Finds the stored Git credential whose repository allow list matches a repository address most
/// closely; an address no credential allows cannot be reached.
/// </summary>
public class GitRepositoryCredentialLoader
{
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;
    readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;

    public GitRepositoryCredentialLoader(IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore, SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory)
    {
        this.gitCredentialStore = gitCredentialStore;
        this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
    }

    public async Task<GitRepositoryAccessCredential> GetCredentialedRepository(Uri repositoryUrl, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // The whole store is read on every call; matching happens in memory in the selector, so
        // stored credentials added since the last call are always seen.
        var gitCredentials = await gitCredentialStore.Query().ToListAsync(cancellationToken);
        var (credential, credentialName) = gitCredentialSelectorFactory(gitCredentials).GetMostSelectiveMatchingCredential(repositoryUrl);
        // Throwing rather than returning null means callers never receive a missing credential.
        if (credential is null)
            throw new GitCredentialNotFoundException($"No Git credential allows access to the repository '{repositoryUrl}'.");

        // Logs only the credential's name, at verbose level, to the task log passed in.
        taskLog.Verbose($"Git credential '{credentialName}' will be used to access '{repositoryUrl}'");
        return credential;
    }
}
