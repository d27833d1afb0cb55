/*
 * Base class for migration steps that move one project's TDocument out of the database into its
 * OCL file in the branch. Execute refuses to run unless the project version was 0 at the start,
 * consults the ShouldExecute hook and then picks a path. With branch version 0 it loads the
 * database data, lets subclasses transform it, deletes the database copy and writes the OCL. When
 * the branch is already ahead it keeps the branch's OCL and clears the database only for a new
 * project.
 */
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Git.Schema.Steps
{
    public abstract class ImportStep<TDocument, TKey> : IImportStep
        where TDocument : class, IDocument<TKey>, IHaveProject
    {
        private readonly IGitOclDocumentService gitOclDocumentService;

        public readonly string StepName;
        public readonly int StepVersion;
        protected readonly ILogger Logger;

        /// <summary>
        /// The target file name is derived from the document type; it is used for the existence
        /// check and for matching steps on the same file.
        /// </summary>
        public string FileName => typeof(TDocument).OclFilename();

        protected ImportStep(IGitOclDocumentService gitOclDocumentService, ILogger logger)
        {
            var type = typeof(TDocument);

            // Rejects document types that cannot be version controlled when the step is
            // constructed, before any step runs.
            if (!type.CanBeVersionControlled())
                throw new InvalidOperationException(
                    $"Tried to migrate {type.Name}. Unable to migrate entities that are not version controlled.");

            this.StepName = this.GetType().Name;
            // The version comes from the concrete subclass's name, so a subclass not named
            // Migration followed by digits throws here.
            this.StepVersion = this.GetVersion();
            this.Logger = logger;
            this.gitOclDocumentService = gitOclDocumentService;
        }

        public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
        {
            if (!context.InitializingProject)
                throw new GitSchemaMigrationException($"Unexpected migration step: {GetType().Name}. Import steps should only run during repository initialisation");

            if (!await ShouldExecute(cancellationToken))
            {
                Logger.Verbose("{StepName}: Step will not run. Call to {MethodName} returned false", StepName, nameof(ShouldExecute));
                return;
            }

            // Branch version 0 means there is no OCL to reuse, so the database is the source.
            if (context.InitializingRepository)
            {
                Logger.Verbose("{StepName}: Sourcing data from database", StepName);
                await ExecuteUsingDatabaseData(context, cancellationToken);
                return;
            }

            Logger.Information(
                "{StepName}: Branch ({BranchVersion}) is ahead of project ({ProjectVersion}), using existing OCL",
                StepName, context.OriginalVersion.BranchVersion, context.OriginalVersion.ProjectVersion);
            await ExecuteUsingExistingOcl(context, cancellationToken);
        }

        async Task ExecuteUsingExistingOcl(MigrationContext context, CancellationToken cancellationToken)
        {
            var documents = await LoadFromDatabase(context.ProjectId, cancellationToken);
            // Reusing the branch's OCL is only accepted for a new project; an existing project
            // whose branch is newer is a conflict.
            if (context.NewProject)
                await RemoveFromDatabase(documents, cancellationToken);
            else
                throw new GitSchemaConflictException(context.PersistenceSettings);

            await OnExecuteWithExistingOcl(context, cancellationToken);
        }

        private async Task ExecuteUsingDatabaseData(MigrationContext context, CancellationToken cancellationToken)
        {
            await EnsureFileDoesNotExist(context, cancellationToken);

            var documents = await LoadFromDatabase(context.ProjectId, cancellationToken);
            var documentsToImport = await Execute(context, documents, cancellationToken);
            // The loaded documents, not the value returned by Execute, are passed to removal, and
            // removal happens before the OCL is written.
            await RemoveFromDatabase(documents, cancellationToken);
            await gitOclDocumentService.UpdateDocument<TDocument, TKey>(documentsToImport, ProjectGitDocumentContext.From(context),
                context.FileSystemOperation, cancellationToken);
        }

        private async Task EnsureFileDoesNotExist(MigrationContext context, CancellationToken cancellationToken)
        {
            // File may exist if installing over an existing schema version
            var foundFile = await context.FileSystemOperation.FileExists(FileName, cancellationToken);
            // A file that exists but has empty text is treated as absent, so only non-empty
            // content raises the conflict.
            if (foundFile)
                foundFile = !string.IsNullOrEmpty(
                    await context.FileSystemOperation.GetFileText(FileName, cancellationToken));
            if (foundFile)
                throw new GitSchemaConflictException(FileName, context.PersistenceSettings);
        }

        protected abstract Task<TDocument> LoadFromDatabase(ProjectId projectId, CancellationToken cancellationToken);

        /// <summary>
        /// By default the loaded documents pass through unchanged; override this to reshape them
        /// before they are written.
        /// </summary>
        protected virtual async Task<TDocument> Execute(MigrationContext context, TDocument documents,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return documents;
        }

        protected virtual async Task OnExecuteWithExistingOcl(MigrationContext context,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        protected abstract Task RemoveFromDatabase(TDocument documents, CancellationToken cancellationToken);

        /// <summary>
        /// By default the step always runs; returning false makes Execute log and return without
        /// touching the database or the files.
        /// </summary>
        protected virtual async Task<bool> ShouldExecute(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
