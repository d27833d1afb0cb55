/*
 * Reads and writes runbooks stored as one OCL file per runbook slug in the runbooks folder, where
 * each file also holds the runbook's process block. RunbookFileSlicer strips that block before
 * parsing. On write it attaches the existing block to the newly serialized runbook, so saving a
 * runbook leaves its process as it was. OCL errors are rewrapped with the file path.
 */
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Projects;
using Octopus.Git.Repositories;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class RunbookOclFileHandler(IOclHandler handler) : IOclFileHandler<Runbook, RunbookIdentifier>
    {
        private OclFileInfo GetOclFileInfo(RunbookIdentifier id)
        {
            // Throws ArgumentException for any id that is not a RunbookGitId, because the file
            // name is the id's slug.
            return RunbookOclFileInfo.FromRunbookIdentifier(id);
        }

        public async Task<IEnumerable<Runbook>> ReadAllOclDocuments(GitDocumentContext context,
            GitRef gitRef,
            IReadOnlyFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var runbooks = new List<Runbook>();

            var filesInRunbooksFolder = await fileSystem.GetFilesTextForPath(RunbookOclFileInfo.FolderName, cancellationToken);
            // Each entry pairs a file name with its raw text, process block included.
            foreach (var (name, unprocessedContent) in filesInRunbooksFolder)
            {
                var fileInfo = RunbookOclFileInfo.FromFileName(name);
                // Any OclException aborts the whole read with the file path attached. This
                // includes the slicer's exception for a file with more than one process block.
                try
                {
                    // Extract just the Runbook bit out of the git file
                    var runbookContent = RunbookFileSlicer.ExtractRunbookPortion(unprocessedContent);

                    runbooks.Add(await handler.FromOcl<Runbook>(runbookContent, context, gitRef, fileInfo, cancellationToken));
                }
                catch (OclException ex)
                {
                    throw new OclFileException(ex.Message, fileInfo.FullPath, ex);
                }
            }

            return runbooks;
        }

        public async Task<Runbook?> ReadOclDocument(RunbookIdentifier id, GitDocumentContext context, GitRef gitRef,
            IReadOnlyFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(id);
            try
            {
                var unprocessedContent = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
                // Extract just the Runbook bit out of the git file
                var runbookContent = RunbookFileSlicer.ExtractRunbookPortion(unprocessedContent);

                return await handler.FromOcl<Runbook>(runbookContent, context, gitRef, fileInfo, cancellationToken);
            }
            catch (OclException ex)
            {
                throw new OclFileException(ex.Message, fileInfo.FullPath, ex);
            }
        }

        public async Task WriteOclDocument(Runbook document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(document.Id);

            // Only the Runbook bit of the OCL should be written 
            var runbookContent = await handler.ToOcl(document, context, fileInfo, cancellationToken);

            string unprocessedContent;
            // A new runbook has no file, so empty text is used and no earlier process block is
            // carried over.
            if (await fileSystem.FileExists(fileInfo.FullPath, cancellationToken))
                unprocessedContent = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
            else
                unprocessedContent = string.Empty;

            // Example: if the file holds runbook settings plus a process block, the result is the
            // newly serialized settings followed by that same process block.
            var fileContent = RunbookFileSlicer.ReplaceRunbookPortion(runbookContent, unprocessedContent);

            // Replace just the Runbook bit of the Project OCL file with the new
            await fileSystem.WriteFile(fileInfo.FullPath, fileContent, cancellationToken);
        }

        public async Task RemoveOclDocument(Runbook document, IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(document.Id);
            // Deletes the whole file, so the runbook's process block goes with it.
            await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
        }
    }
}
