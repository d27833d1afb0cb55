/*
 * Gives transactional access to OCL documents at one Git ref. Reads and writes go through an
 * in-memory VirtualFileSystemOperation layered over the repository files, and Commit turns the
 * pending layers into one commit on the branch. Before the first document operation in a project
 * context, MigrateBeforeExecute checks that the schema is initialised and runs the migrator. It
 * then freezes the migrated state and stacks a fresh layer on top, so migration and caller edits
 * become separate change sets. Commit needs an initialise or a modification and an unprotected
 * branch. After it succeeds, every further write or commit throws.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Schema;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Git;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Transactions;

public class GitDocumentTransaction : IGitDocumentTransaction, IGitSchemaInitializer
{
    readonly GitDocumentContext context;

    readonly GitRef validatedGitRef;
    readonly GitCommit gitCommit;

    readonly IGitSchemaVersionProvider gitSchemaVersionProvider;
    readonly IGitSchemaMigrator migrator;
    readonly IGitRepository repository;
    readonly IGitOclDocumentService oclDocumentService;

    /// <summary>
    /// This stays null until MigrateBeforeExecute has migrated. After that it holds the completed
    /// layer of migrated files, which is committed as its own change set.
    /// </summary>
    VirtualFileSystemOperation migrationOperation;

    /// <summary>
    /// Every read and write uses this layer. After migration it is replaced by a new layer stacked
    /// on the migrated one.
    /// </summary>
    VirtualFileSystemOperation currentOperation;
    string migrationDescription;
    /// <summary>
    /// Set only after a successful commit. From then on TransactionCompletionCheck rejects writes
    /// and further commits.
    /// </summary>
    bool hasCommitted;
    bool hasInitialized;
    bool hasModified;
    /// <summary>
    /// Keeps MigrateBeforeExecute from migrating more than once per transaction.
    /// </summary>
    bool hasCheckedMigration;

    public GitDocumentTransaction(
        GitDocumentContext context,
        GitRef gitRef,
        GitCommit gitCommit,
        IGitSchemaVersionProvider gitSchemaVersionProvider,
        IGitSchemaMigrator migrator,
        IReadOnlyFileSystem innerFileSystem,
        IGitRepository repository,
        IGitOclDocumentService oclDocumentService
    )
    {
        this.context = context;
        this.validatedGitRef = gitRef;
        this.gitCommit = gitCommit;
        this.gitSchemaVersionProvider = gitSchemaVersionProvider;
        this.migrator = migrator;
        this.repository = repository;
        this.oclDocumentService = oclDocumentService;
        //initialize the virtual file system for read only
        this.currentOperation = new VirtualFileSystemOperation(new ScopedReadOnlyVirtualFileSystem(context.PersistenceSettings.BasePath, innerFileSystem));
    }

    public async Task<IReadOnlyList<TDocument>> GetAllDocuments<TDocument, TKey>(CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        return await this.MigrateBeforeExecute(async () =>
        {
            try
            {
                return await this.oclDocumentService.GetAllDocuments<TDocument, TKey>(context, validatedGitRef, currentOperation, cancellationToken);
            }
            catch (OclFileException ex)
            {
                // The message names the full path, for example base path '.octopus' and file
                // 'deployment_process.ocl' give '.octopus/deployment_process.ocl', along with the
                // ref's short name and type.
                var oclFilePath = $"{context.PersistenceSettings.BasePath}/{ex.FileName}";
                throw new DomainException(
                    $"There was an error trying to parse the file '{oclFilePath}' on the '{validatedGitRef.ToShortName()}' {validatedGitRef.GetRefTypeName().ToLower()}. Please check that the OCL is valid. {ex.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// A missing file, reported by GetDocument as EntityNotFoundException, or a missing ref both
    /// become null. Other failures, such as invalid OCL, still throw.
    /// </summary>
    public async Task<TDocument> GetDocumentOrNull<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        try
        {
            return await this.GetDocument<TDocument, TKey>(id, cancellationToken);
        }
        catch (EntityNotFoundException)
        {
            return null;
        }
        catch (GitRefNotFoundException)
        {
            return null;
        }
    }

    public async Task<TDocument> GetDocument<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        return await this.MigrateBeforeExecute(async () =>
        {
            try
            {
                return await this.oclDocumentService.GetDocument<TDocument, TKey>(id, context, validatedGitRef, currentOperation, cancellationToken);
            }
            catch (FileNotFoundException ex)
            {
                // The missing file becomes an EntityNotFoundException tagged with the document
                // type and id, which GetDocumentOrNull maps to null.
                var fileName = ex.FileName;
                var filePath = $"{context.PersistenceSettings.BasePath}/{fileName}";

                throw new EntityNotFoundException($"The file '{filePath}' on the '{validatedGitRef.ToShortName()}' {validatedGitRef.GetRefTypeName().ToLower()} does not exist in the Git repository.")
                    .WithEntityType<TDocument>()
                    .WithData("Id", id);
            }
            catch (OclFileException ex)
            {
                var filePath = $"{context.PersistenceSettings.BasePath}/{ex.FileName}";

                throw new DomainException(
                    $"There was an error trying to parse the file '{filePath}' on the '{validatedGitRef.ToShortName()}' {validatedGitRef.GetRefTypeName().ToLower()}. Please check that the OCL is valid. {ex.Message}");
            }
        }, cancellationToken);
    }

    public async Task UpdateDocument<TDocument, TKey>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        // The completion check comes before the flag, so a committed transaction rejects the write
        // without changing state. Setting hasModified before the write lets CanCommit return true
        // even if the write adds no file change or fails.
        TransactionCompletionCheck();
        hasModified = true;

        await MigrateBeforeExecute(async () =>
        {
            await this.oclDocumentService.UpdateDocument<TDocument, TKey>(document, context, currentOperation, cancellationToken);
        }, cancellationToken);
    }

    public async Task RemoveDocument<TDocument, TKey>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        // This uses the same order as UpdateDocument: reject after commit, then mark modified
        // before migration and the removal run.
        TransactionCompletionCheck();
        hasModified = true;

        await MigrateBeforeExecute(async () =>
        {
            await this.oclDocumentService.RemoveDocument<TDocument, TKey>(document, currentOperation, cancellationToken);
        }, cancellationToken);
    }

    public async Task<GitCommit> Commit(string message, CancellationToken cancellationToken)
    {
        this.TransactionCompletionCheck();

        // Without an initialise or a modification there is nothing to commit, so null is returned
        // instead of a commit.
        if (!CanCommit())
        {
            return null;
        }

        return await this.MigrateBeforeExecute(async () =>
        {
            // This throws unless the ref is an unprotected branch, before any change set is built.
            var gitBranch = this.GetValidatedBranch();

            var fileChanges = new List<GitChangeSet>();
            // The migration change set goes first, under its own description, so the commit holds
            // the migrated files before the caller's edits made on top of them.
            if (migrationOperation != null)
            {
                fileChanges.Add(migrationOperation.ToGitChangeSet(this.context.PersistenceSettings.BasePath, migrationDescription, false));
            }

            fileChanges.Add(currentOperation.ToGitChangeSet(this.context.PersistenceSettings.BasePath, message, false));

            var commit = await repository.CommitChangeSets(this.gitCommit, gitBranch, fileChanges.ToArray(), cancellationToken);
            // Set only after CommitChangeSets returns. If that call throws, the transaction stays
            // open.
            hasCommitted = true;

            return commit;
        }, cancellationToken);
    }

    /// <summary>
    /// The persistence settings decide whether a branch is protected. A protected branch stops the
    /// commit with a GitException.
    /// </summary>
    protected void EnsureBranchIsNotProtected(GitBranch gitBranch)
    {
        if (context.PersistenceSettings.IsProtectedBranch(gitBranch))
        {
            throw new GitException(gitBranch.ToCanonicalName() +
                                   " is a protected branch. Cannot commit to protected branches. Please create a new branch before committing.");
        }
    }

    /// <summary>
    /// The flag is set before migrating, which lets Commit proceed and stops MigrateBeforeExecute
    /// from migrating again. For a project context the migrator gets the newProject flag. Other
    /// contexts only set the flag.
    /// </summary>
    public async Task Initialize(bool newProject, CancellationToken cancellationToken)
    {
        hasInitialized = true;
        if (context is ProjectGitDocumentContext projectContext)
        {
            await migrator.Migrate(projectContext.ProjectId, projectContext.SpaceId, projectContext.PersistenceSettings,
                validatedGitRef, currentOperation, newProject, cancellationToken);
        }
    }

    public async Task<IResult> IsInitialized(CancellationToken cancellationToken)
    {
        if (context is ProjectGitDocumentContext projectContext)
        {
            try
            {
                var schemaVersion = await gitSchemaVersionProvider.LoadSchemaVersionsWithFileCheck(projectContext.ProjectId, currentOperation, cancellationToken);
                // A branch schema version of 0 counts as uninitialised. The exception thrown here
                // is caught below, so its message ends up in the failure result.
                if (schemaVersion.BranchVersion == 0)
                {
                    throw new("Schema version is 0");
                }

                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failed($@"Octopus configuration not found in the ""{projectContext.PersistenceSettings.BasePath.Value}"" directory of reference {validatedGitRef}: {ex.Message}");
            }
        }

        // Contexts that are not project contexts have no schema to check and are always reported
        // as initialised.
        return true.AsSuccessResult();
    }

    /// <summary>
    /// Determines if you are able to commit the current transaction
    /// </summary>
    protected bool CanCommit()
    {
        // True after Initialize or after any write call, even if no file actually changed.
        return hasInitialized || hasModified;
    }

    /// <summary>
    /// Wraps an operation with no result as one returning null, so both overloads share the same
    /// migration path.
    /// </summary>
    protected async Task MigrateBeforeExecute(Func<Task> innerOperation, CancellationToken cancellationToken)
    {
        await this.MigrateBeforeExecute<object>(async () =>
        {
            await innerOperation();
            return null;
        }, cancellationToken);
    }

    protected async Task<T> MigrateBeforeExecute<T>(Func<Task<T>> innerOperation, CancellationToken cancellationToken)
    {
        // This runs once, only for project contexts not initialised in this transaction. A failed
        // schema check throws GitSchemaException before anything is migrated.
        if (!hasInitialized && !hasCheckedMigration && context is ProjectGitDocumentContext projectContext)
        {
            var schemaInitialisationResult = await IsInitialized(cancellationToken);
            if (schemaInitialisationResult is IFailureResult f)
            {
                throw new GitSchemaException(f.ErrorString);
            }

            await this.migrator.Migrate(projectContext.ProjectId, projectContext.SpaceId, projectContext.PersistenceSettings,
                validatedGitRef, currentOperation, false, cancellationToken);
            hasCheckedMigration = true;

            // The version read after migration names the migration change set. For example, a
            // branch version of 5 gives 'Octopus Schema Migration to v5'.
            var schemaVersions = await gitSchemaVersionProvider.LoadSchemaVersions(projectContext.ProjectId, currentOperation, cancellationToken);

            // We need this until the files get committed
            // If they are modified it will commit to the newly migrated files
            currentOperation.Complete();

            migrationDescription = $"Octopus Schema Migration to v{schemaVersions.BranchVersion}";
            // The completed layer now holds exactly the migrated files. Later edits land in a new
            // layer stacked on it, which reads through to the migrated content.
            migrationOperation = currentOperation;

            // Create a new file operation so the migration can be reverted if needs be
            currentOperation = new VirtualFileSystemOperation(migrationOperation);
        }

        // Runs the caller's operation against currentOperation, which after migration is the fresh
        // layer.
        return await innerOperation();
    }

    /// <summary>
    /// Tags and any other ref that is not a branch are rejected with a GitException.
    /// </summary>
    GitBranch GetValidatedBranch()
    {
        if (this.validatedGitRef is not GitBranch gitBranch)
            throw new GitException("You appear to be trying to commit to a " + validatedGitRef.GetRefTypeName().ToLower() +
                                   ". Only branches can be committed to. Please check out a valid branch and try again.");
        EnsureBranchIsNotProtected(gitBranch);
        return gitBranch;
    }

    /// <summary>
    /// Guards the write methods and Commit. Reads are still allowed after a commit.
    /// </summary>
    protected void TransactionCompletionCheck()
    {
        if (hasCommitted)
        {
            throw new GitException("This Git Transaction has already been completed or aborted. No further data modification operations can be performed");
        }
    }

    public IVirtualFileSystemOperation GetRawFileSystemOperation()
    {
       // Handing out the raw layer counts as a modification, since the caller may write to it
       // directly.
       hasModified = true;
       return this.currentOperation;
    }
}
