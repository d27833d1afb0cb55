/*
 * Resolves a Platform Hub reference to a username and password by loading the referenced
 * PlatformHubGitCredential from the document store on first use. The load runs while holding the
 * persistence lock and checks the stored repository restrictions against the requested URI. The
 * converted pair is then cached on the instance. Read and write requests share that one cached
 * value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion.PlatformHub;

public class PlatformHubReferenceRepositoryGitCredential : IRepositoryGitCredential
{
    readonly PlatformHubReferenceGitRepositoryAccessCredential credential;
    readonly IDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore;
    readonly IPersistenceConcurrencyLock persistenceLock;
    /// <summary>
    /// Stays null until the first successful fetch. If the load or the restriction check throws, it
    /// stays null and the next call tries again.
    /// </summary>
    RepositoryUsernameAndPassword? cachedUsernameAndPassword;

    public GitRepositoryConnectionType ConnectionType => GitRepositoryConnectionType.UsernameAndPassword;

    public PlatformHubReferenceRepositoryGitCredential(PlatformHubReferenceGitRepositoryAccessCredential credential,
        IDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore,
        IPersistenceConcurrencyLock persistenceLock)
    {
        this.credential = credential;
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
        this.persistenceLock = persistenceLock;
    }

    /// <summary>
    /// Read and write both go through GetCredential, so they return the same pair.
    /// </summary>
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
            // The using block releases the lock even when GetAsync or the restriction check
            // throws.
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                var storeCredential = await gitCredentialDocumentStore.GetAsync(credential.GitCredentialId.Value, cancellationToken);
                // Runs before caching, so a refused URI never leaves a value behind. Once a value
                // is cached, later calls with another URI return it without this check.
                AssertCredentialCanBeUsedForUri(uri, storeCredential);
                cachedUsernameAndPassword = storeCredential.Details.AsRepositoryUsernameAndPassword();
            }
        }

        return cachedUsernameAndPassword;
    }

    /// <summary>
    /// Throws InvalidGitCredentialException, naming the stored credential and the URI's original
    /// string, when RepositoryRestrictions rejects the URI.
    /// </summary>
    void AssertCredentialCanBeUsedForUri(Uri uri, PlatformHubGitCredential storeCredential)
    {
        if (!storeCredential.RepositoryRestrictions.CanUseForRepository(uri))
        {
            throw new InvalidGitCredentialException($"The Git credential '{storeCredential.Name}' can't be used for the Uri '{uri.OriginalString}' (see https://help.example/GitCredentialRepositoryRestrictions for more details)");
        }
    }
}
