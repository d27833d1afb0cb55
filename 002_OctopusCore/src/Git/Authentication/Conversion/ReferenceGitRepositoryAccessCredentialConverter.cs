/*
 * Converts a space reference credential into a ReferenceRepositoryGitCredential, which loads the
 * referenced SpaceGitCredential under the shared persistence lock only when first asked.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public class ReferenceGitRepositoryAccessCredentialConverter : GitCredentialConverter<ReferenceGitRepositoryAccessCredential>
{
    readonly IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;
    readonly IPersistenceConcurrencyLock persistenceLock;

    public ReferenceGitRepositoryAccessCredentialConverter(
        IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
        IPersistenceConcurrencyLock persistenceLock)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
        this.persistenceLock = persistenceLock;
    }

    /// <summary>
    /// Passes the injected store unchanged. Nothing is read until a credential is requested.
    /// </summary>
    protected override IRepositoryGitCredential ConvertInternal(ReferenceGitRepositoryAccessCredential credential) =>
        new ReferenceRepositoryGitCredential(credential, gitCredentialDocumentStore, persistenceLock);

    /// <summary>
    /// Passes the store through AsSystemRunner() first, so the unrestricted credential reads
    /// through that wrapper. Everything else matches ConvertInternal.
    /// </summary>
    protected override IRepositoryGitCredential ConvertUnrestrictedInternal(ReferenceGitRepositoryAccessCredential credential) =>
        new ReferenceRepositoryGitCredential(credential, gitCredentialDocumentStore.AsSystemRunner(), persistenceLock);
}
