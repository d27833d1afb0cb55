/*
 * Produces lightweight process template summaries from the same process-templates folder the full
 * handler uses. Each file's steps and parameters are cut out of its text before the text is
 * deserialized as ProcessTemplateSummary. Writes and removals are refused, so changes to the files
 * go through ProcessTemplateOclFileHandler instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents;

// Reads process templates from the process-templates folder, removing steps and parameters for the purpose of returning a summary.
public class ProcessTemplateSummaryOclFileHandler : IOclFileHandler<ProcessTemplateSummary, ProcessTemplateIdentifier>
{
    /// <summary>
    /// Summaries are parsed with the same OCL handler as full templates, just from trimmed text.
    /// </summary>
    readonly IOclHandler handler;

    public ProcessTemplateSummaryOclFileHandler(IOclHandler handler)
    {
        this.handler = handler;
    }

    public async Task<IEnumerable<ProcessTemplateSummary>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var files = await fileSystem.GetFilesTextForPath(ProcessTemplateOclFileInfo.FolderName, cancellationToken);
        var processTemplateSummaries = new List<ProcessTemplateSummary>();
        var exceptions = new List<ProcessTemplateExceptionWithFileInfo>();

        foreach (var (fileName, fileText) in files)
        {
            OclFileInfo fileInfo = ProcessTemplateOclFileInfo.FromFileName(fileName);
            try
            {
                // The slicing runs inside the try. A file whose text can't be sliced is reported
                // per file, like a parse failure, instead of aborting the whole read.
                var oclSummaryText = ProcessTemplateFileSlicer.RemoveStepsAndParameters(fileText);
                // The summary type is deserialized from text that no longer holds steps or
                // parameters.
                var retProcessTemplate = await handler.FromOcl<ProcessTemplateSummary>(oclSummaryText, context, gitRef, fileInfo, cancellationToken);
                processTemplateSummaries.Add(retProcessTemplate);
            }
            catch (Exception e)
            {
                exceptions.Add(new ProcessTemplateExceptionWithFileInfo(e, fileInfo));
            }
        }

        // As with full templates, the summaries that did parse travel inside the exception
        // alongside each failed file's error.
        if (exceptions.Count > 0)
        {
            throw new ProcessTemplateOclFileException<ProcessTemplateSummary>(exceptions, processTemplateSummaries);
        }

        return processTemplateSummaries;
    }

    public async Task<ProcessTemplateSummary> ReadOclDocument(ProcessTemplateIdentifier id, GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotImplementedException("Individual reads of ProcessTemplateSummary are currently not supported; No current use case.");
    }

    public async Task WriteOclDocument(ProcessTemplateSummary document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // Because the method is async, the exception comes back as a faulted Task rather than
        // being thrown at the call. It surfaces when the caller awaits the result.
        await Task.CompletedTask;
        throw new NotSupportedException(
            "ProcessTemplateSummary is read-only. Use ProcessTemplateOclFileHandler to write process templates.");
    }

    public async Task RemoveOclDocument(ProcessTemplateSummary document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException(
            "ProcessTemplateSummary is read-only. Use ProcessTemplateOclFileHandler to remove process templates.");
    }
}
