/*
 * Reads, writes and removes a runbook process that lives inside a runbook's OCL file rather than
 * in a file of its own. Every operation derives the file path from the process identifier through
 * RunbookOclFileInfo. Reads cut the process portion out with RunbookFileSlicer before the injected
 * IOclHandler parses it. Writes render the process to OCL and splice it into the file's current
 * text, so the rest of the file survives.
 */
using Halibut.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Projects;
using Octopus.Git.Repositories;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;
using OclException = Octopus.Ocl.OclException;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class RunbookProcessOclFileHandler : IOclFileHandler<RunbookProcess, RunbookProcessIdentifier>
{
    readonly IOclHandler handler;

    public RunbookProcessOclFileHandler(IOclHandler handler)
    {
        this.handler = handler;
    }

    public async Task<IEnumerable<RunbookProcess>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // Awaiting a completed task keeps the method truly async, so the NotSupportedException is
        // carried by the returned task instead of being thrown when the method is called.
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    // The RunbookProcess and Runbook are inseparable. They are defined in the same file, and the Runbook gets the key from it
    public async Task<RunbookProcess> ReadOclDocument(RunbookProcessIdentifier id, GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = RunbookOclFileInfo.FromRunbookProcessIdentifier(id);
        var documentContents = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
        try
        {
            // Only the process portion is handed to the OCL parser; the rest of the runbook file
            // is not part of this document.
            var portionToRead = RunbookFileSlicer.ExtractRunbookProcessPortion(documentContents);

            return await handler.FromOcl<RunbookProcess>(portionToRead, context, gitRef, fileInfo, cancellationToken);
        }
        catch (OclException ocl)
        {
            // Parse errors are rewrapped with the file path, keeping the original as the inner
            // exception; failures from reading the file text happen before the try and are not
            // wrapped.
            throw new OclFileException(ocl.Message, fileInfo.FullPath, ocl);
        }
    }

    public async Task WriteOclDocument(RunbookProcess document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = RunbookOclFileInfo.FromRunbookProcessIdentifier(document.Id);
        var updatedRunbookProcessPortion = await handler.ToOcl(document, context, fileInfo, cancellationToken);
        // A runbook file that does not exist yet counts as having no text, so the new process
        // portion is spliced into empty contents instead of failing on the read.
        var existingDocumentContents = await fileSystem.FileExists(fileInfo.FullPath, cancellationToken)
            ? await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken)
            : string.Empty;
        var updateDocumentContents = RunbookFileSlicer.ReplaceRunbookProcessPortion(updatedRunbookProcessPortion, existingDocumentContents);
        await fileSystem.WriteFile(fileInfo.FullPath, updateDocumentContents, cancellationToken);
    }

    public async Task RemoveOclDocument(RunbookProcess document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = RunbookOclFileInfo.FromRunbookProcessIdentifier(document.Id);
        // The whole runbook file is deleted, not just the process portion, so the runbook stored
        // alongside it goes too.
        await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
    }
}
