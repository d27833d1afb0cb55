/*
 * Resolves a space reference credential to a username and password by loading the referenced
 * SpaceGitCredential on first use. The load happens while holding the persistence lock, and the
 * stored repository restrictions are checked against the requested URI before the converted pair
 * is cached. GetReadCredential and GetWriteCredential both delegate to one shared method, so they
 * return the same cached value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication;

public class ReferenceRepositoryGitCredential : IRepositoryGitCredential
{
    readonly ReferenceGitRepositoryAccessCredential credential;
    readonly IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;
    readonly IPersistenceConcurrencyLock persistenceLock;
    /// <summary>
    /// Stays null until the first call succeeds. A failed load or a refused URI leaves it null, so
    /// the next call retries.
    /// </summary>
    RepositoryUsernameAndPassword? cachedUsernameAndPassword;

    public GitRepositoryConnectionType ConnectionType => GitRepositoryConnectionType.UsernameAndPassword;

    public ReferenceRepositoryGitCredential(ReferenceGitRepositoryAccessCredential credential,
        IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
        IPersistenceConcurrencyLock persistenceLock)
    {
        this.credential = credential;
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
        this.persistenceLock = persistenceLock;
    }

    public async Task<RepositoryUsernameAndPassword> GetReadCredential(Uri uri,
        CancellationToken cancellationToken) =>
        await GetCredential(uri, cancellationToken);

    public async Task<RepositoryUsernameAndPassword> GetWriteCredential(Uri uri,
        CancellationToken cancellationToken) =>
        await GetCredential(uri, cancellationToken);

    async Task<RepositoryUsernameAndPassword> GetCredential(Uri uri, CancellationToken cancellationToken)
    {
        if (cachedUsernameAndPassword is null)
        {
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                // GitCredentialId.Value is the store key. If this throws, the using block still
                // releases the lock.
                var storeCredential = await gitCredentialDocumentStore.GetAsync(credential.GitCredentialId.Value, cancellationToken);
                // Checked before caching. After a value is cached, calls with a different URI skip
                // this check.
                AssertCredentialCanBeUsedForUri(uri, storeCredential);
                cachedUsernameAndPassword = storeCredential.Details.AsRepositoryUsernameAndPassword();
            }
        }

        return cachedUsernameAndPassword;
    }

    void AssertCredentialCanBeUsedForUri(Uri uri, SpaceGitCredential storeCredential)
    {
        // Example: restrictions that reject the given URI raise InvalidGitCredentialException,
        // naming the stored credential and the URI's original string.
        if (!storeCredential.RepositoryRestrictions.CanUseForRepository(uri))
        {
            throw new InvalidGitCredentialException($"The Git credential '{storeCredential.Name}' can't be used for the Uri '{uri.OriginalString}' (see https://help.example/GitCredentialRepositoryRestrictions for more details)");
        }
    }
}
