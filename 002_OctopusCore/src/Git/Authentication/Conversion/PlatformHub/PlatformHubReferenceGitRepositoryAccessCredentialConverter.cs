/*
 * Converts a Platform Hub reference credential into a PlatformHubReferenceRepositoryGitCredential
 * that looks up the referenced stored credential only when first asked. Both paths pass the same
 * reference and the shared lock. They differ only in which document store the resulting credential
 * reads from.
 */
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion.PlatformHub;

public class PlatformHubReferenceGitRepositoryAccessCredentialConverter : GitCredentialConverter<PlatformHubReferenceGitRepositoryAccessCredential>
{
    readonly IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly IPersistenceConcurrencyLock persistenceLock;

    public PlatformHubReferenceGitRepositoryAccessCredentialConverter(
        IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
        IPersistenceConcurrencyLock persistenceLock)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.persistenceLock = persistenceLock;
    }

    /// <summary>
    /// Passes the injected store unchanged. Nothing is read from it until a read or write
    /// credential is requested.
    /// </summary>
    protected override IRepositoryGitCredential ConvertInternal(PlatformHubReferenceGitRepositoryAccessCredential credential) =>
        new PlatformHubReferenceRepositoryGitCredential(credential, platformHubGitCredentialDocumentStore, persistenceLock);

    /// <summary>
    /// Passes the store through AsSystemRunner() first, which is the only difference from
    /// ConvertInternal.
    /// </summary>
    protected override IRepositoryGitCredential ConvertUnrestrictedInternal(PlatformHubReferenceGitRepositoryAccessCredential credential) =>
        new PlatformHubReferenceRepositoryGitCredential(credential, platformHubGitCredentialDocumentStore.AsSystemRunner(), persistenceLock);
}
