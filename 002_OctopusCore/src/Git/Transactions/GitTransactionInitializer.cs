/*
 * Opens a Git document transaction for a document context at a ref. It gets or creates the
 * repository for the context's persistence settings. It then resolves the requested ref to a
 * concrete ref, a commit and a read-only file system. These values, together with the repository,
 * go to the injected factory that builds the transaction.
 */
using Octopus.Core.Persistence.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Transactions;

public class GitTransactionInitializer : IGitTransactionInitializer
{
    readonly Func<GitDocumentContext, GitRef, GitCommit, IReadOnlyFileSystem, IGitRepository, GitDocumentTransaction> gitDocumentTransactionFactory;
    readonly IGitRepositoryFactory repositoryFactory;

    public GitTransactionInitializer(Func<GitDocumentContext, GitRef, GitCommit, IReadOnlyFileSystem, IGitRepository, GitDocumentTransaction> gitDocumentTransactionFactory,
                                     IGitRepositoryFactory repositoryFactory)
    {
        this.gitDocumentTransactionFactory = gitDocumentTransactionFactory;
        this.repositoryFactory             = repositoryFactory;
    }

    public async Task<IGitDocumentTransaction> CreateTransaction(GitDocumentContext gitDocumentContext,
                                                                 GitRef             gitRef,
                                                                 CancellationToken  cancellationToken)
    {
        var repository                                                   = await repositoryFactory.GetOrCreate(gitDocumentContext.PersistenceSettings, cancellationToken);
        // The resolved ref goes into the transaction instead of the requested one, so the
        // transaction is tied to the commit found here.
        var (resolvedGitRef, resolvedGitCommit, readOnlyFileSystemForGit) = await repository.GetCommitReader(gitRef, cancellationToken);
        return gitDocumentTransactionFactory(gitDocumentContext, resolvedGitRef, resolvedGitCommit, readOnlyFileSystemForGit, repository);
    }
}
