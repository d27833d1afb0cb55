/*
 * Serializes runbooks and their processes into OCL files, one per runbook, and writes them into a
 * Git transaction for a project and Git ref. WriteDraftRunbooks gets the transaction and its raw
 * file system operation once and passes each runbook/process pair to WriteDraftRunbook. That
 * method builds the path from the runbook slug, splices both OCL outputs into one file's content
 * and writes it, and it accepts only projects with Git persistence settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.Documents;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks
{
    public class DraftRunbookWriter : IDraftRunbookWriter
    {
        /// <summary>
        /// Folder given to every OclFileInfo built here, so each draft is placed under it and named
        /// by the runbook slug.
        /// </summary>
        public static string MigratedDraftPath = "runbooks/migrated-drafts";

        private readonly IGitTransactionFactory gitTransactionFactory;
        private readonly IOclHandler handler;

        public DraftRunbookWriter(IGitTransactionFactory gitTransactionFactory, IOclHandler handler)
        {
            this.gitTransactionFactory = gitTransactionFactory;
            this.handler = handler;
        }

        OclFileInfo GetOclFileInfo(string slug)
        {
            return new OclFileInfo(slug, MigratedDraftPath);
        }

        public async Task WriteDraftRunbooks(Project project, GitRef gitRef, IReadOnlyList<RunbookWithProcess> runbooks, CancellationToken cancellationToken)
        {
            // An empty list returns before any Git transaction is begun or adopted.
            if (!runbooks.Any())
                return;

            var gitTransaction = gitTransactionFactory.BeginOrAdoptExisting(new ProjectPathWithGitRef(project.Id.ToProjectId(), gitRef));
            var fileSystem = gitTransaction.GetRawFileSystemOperation();

            // Pairs are written one after another in list order through the same file system
            // operation, and two runbooks that share a slug map to the same path.
            foreach (var (runbook, process) in runbooks)
            {
                await WriteDraftRunbook(project, runbook, process, fileSystem, cancellationToken);
            }
        }

        private async Task WriteDraftRunbook(Project project, Runbook runbook, RunbookProcess process, IVirtualFileSystemOperation operation, CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(runbook.Slug);

            var persistenceSettings = project.PersistenceSettings as GitPersistenceSettings;
            // This check runs for each runbook, but in the first iteration it comes before any
            // write, so a project without Git persistence settings throws before a file is
            // written.
            if (persistenceSettings is null)
            {
                throw new InvalidOperationException($"Project {project.Name} is not version controlled");
            }

            var documentContext = new ProjectGitDocumentContext(project.Id.ToProjectId(), project.SpaceId, persistenceSettings);

            var runbookOcl = await handler.ToOcl(runbook, documentContext, fileInfo, cancellationToken);
            var runbookProcessOcl = await handler.ToOcl(process, documentContext, fileInfo, cancellationToken);
            // The runbook OCL is sliced in first and the process OCL is then sliced into that
            // result, giving one file that holds both portions.
            var slicedContent = RunbookFileSlicer.ReplaceRunbookProcessPortion(runbookProcessOcl, RunbookFileSlicer.ReplaceRunbookPortion(runbookOcl, string.Empty));
            await operation.WriteFile(fileInfo.FullPath, slicedContent, cancellationToken);
        }
    }
}
