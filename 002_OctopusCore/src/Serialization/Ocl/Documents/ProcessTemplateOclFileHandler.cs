/*
 * Maps process templates to OCL files in the process-templates folder of a Git-backed file system,
 * in both directions, through the shared IOclHandler. ProcessTemplateOclFileInfo works out where
 * each file lives: from the file name when the whole folder is listed, and from the identifier's
 * slug when one template is read, written or removed. So a template's Id slug decides which file
 * it is stored in.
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

// Reads and writes Process Templates to the process-templates folder
public class ProcessTemplateOclFileHandler : IOclFileHandler<ProcessTemplate, ProcessTemplateIdentifier>
{
    readonly IOclHandler handler;

    public ProcessTemplateOclFileHandler(IOclHandler handler)
    {
        this.handler = handler;
    }

    public async Task<IEnumerable<ProcessTemplate>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var files = await fileSystem.GetFilesTextForPath(ProcessTemplateOclFileInfo.FolderName, cancellationToken);
        var processTemplates = new List<ProcessTemplate>();
        var exceptions = new List<ProcessTemplateExceptionWithFileInfo>();

        // Each file is parsed on its own. A failure is recorded with its file info and the loop
        // goes on, so one bad file doesn't stop the others from loading.
        foreach (var (fileName, fileText) in files)
        {
            OclFileInfo fileInfo = ProcessTemplateOclFileInfo.FromFileName(fileName);
            try
            {
                var retProcessTemplate = await handler.FromOcl<ProcessTemplate>(fileText, context, gitRef, fileInfo, cancellationToken);
                processTemplates.Add(retProcessTemplate);
            }
            catch (Exception e)
            {
                exceptions.Add(new ProcessTemplateExceptionWithFileInfo(e, fileInfo));
            }
        }

        // If any file failed, the exception carries both the per-file errors and the templates
        // that did parse. For example, three files with one broken give an exception holding two
        // templates and one error.
        if (exceptions.Count > 0)
        {
            throw new ProcessTemplateOclFileException<ProcessTemplate>(exceptions, processTemplates);
        }

        return processTemplates;
    }

    public async Task<ProcessTemplate> ReadOclDocument(ProcessTemplateIdentifier id, GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        OclFileInfo fileInfo = ProcessTemplateOclFileInfo.FromProcessTemplateIdentifier(id);
        var fileText = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
        var processTemplate = await handler.FromOcl<ProcessTemplate>(fileText, context, gitRef, fileInfo, cancellationToken);
        return processTemplate;
    }

    public async Task WriteOclDocument(ProcessTemplate document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // The path comes from the Id slug, so a changed slug writes a new file. This method does
        // not delete a file stored under an earlier slug.
        OclFileInfo fileInfo = ProcessTemplateOclFileInfo.FromProcessTemplateIdentifier(document.Id);
        var fileText = await handler.ToOcl(document, context, fileInfo, cancellationToken);
        await fileSystem.WriteFile(fileInfo.FullPath, fileText, cancellationToken);
    }

    public async Task RemoveOclDocument(ProcessTemplate document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // Only the Id slug is used to find the file to delete; the rest of the template's contents
        // play no part.
        OclFileInfo fileInfo = ProcessTemplateOclFileInfo.FromProcessTemplateIdentifier(document.Id);
        await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
    }
}
