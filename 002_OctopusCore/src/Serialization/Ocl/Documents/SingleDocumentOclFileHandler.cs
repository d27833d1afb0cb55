/*
 * Base handler for document types that are stored as exactly one OCL file, whose location each
 * subclass supplies through GetOclFileInfo. Both read methods share ReadSingleOclDocument, so the
 * requested key plays no part in which file is read. Writes replace the file's whole contents with
 * the handler's rendering, and removal deletes that file.
 */
using Halibut.Diagnostics;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Serialization.Ocl;
using Octopus.Data.Model;
using Octopus.Git.Repositories;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;
using OclException = Octopus.Ocl.OclException;

namespace Octopus.Core.Serialization.Ocl.Documents;

public abstract class SingleDocumentOclFileHandler<TDocument, TKey> : IOclFileHandler<TDocument, TKey>
    where TDocument : class, IId<TKey>
{
    readonly IOclHandler handler;

    protected SingleDocumentOclFileHandler(IOclHandler handler)
    {
        this.handler = handler;
    }

    /// <summary>
    /// Called afresh by every read, write and delete, so all of them act on the same path only
    /// while this returns the same file info.
    /// </summary>
    protected abstract OclFileInfo GetOclFileInfo();

    public async Task<IEnumerable<TDocument>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var document = await ReadSingleOclDocument(context, gitRef, fileSystem, cancellationToken);
        // The single stored document is returned as a one-element collection.
        return [document];
    }

    public async Task<TDocument> ReadOclDocument(TKey id, GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // The id is ignored; any key yields the one document in the file.
        return await ReadSingleOclDocument(context, gitRef, fileSystem, cancellationToken);
    }

    async Task<TDocument> ReadSingleOclDocument(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = GetOclFileInfo();
        var documentContents = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);

        try
        {
            return await handler.FromOcl<TDocument>(documentContents, context, gitRef, fileInfo, cancellationToken);
        }
        catch (OclException ocl)
        {
            // Rewraps OCL parse errors with the file path and keeps the original as the inner
            // exception.
            throw new OclFileException(ocl.Message, fileInfo.FullPath, ocl);
        }
    }

    public async Task WriteOclDocument(TDocument document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = GetOclFileInfo();
        var contents = await handler.ToOcl(document, context, fileInfo, cancellationToken);
        await fileSystem.WriteFile(fileInfo.FullPath, contents, cancellationToken);
    }

    public async Task RemoveOclDocument(TDocument document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = GetOclFileInfo();
        await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
    }
}
