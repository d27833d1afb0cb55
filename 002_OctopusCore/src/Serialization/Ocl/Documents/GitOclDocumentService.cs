/*
 * Gives callers one generic entry point for reading and changing OCL documents in a Git virtual
 * file system. Each method looks up the handler for the document type through IOclFileHandlers and
 * forwards its arguments unchanged, so paths and parsing stay in the type-specific handlers. With
 * OclFileHandlers, an unregistered type throws NotSupportedException before any file is touched.
 */
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class GitOclDocumentService(IOclFileHandlers fileHandlers) : IGitOclDocumentService
{
    public async Task<IReadOnlyList<TDocument>> GetAllDocuments<TDocument, TKey>(GitDocumentContext context, GitRef gitRef, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        var result = await fileHandlers.GetForType<TDocument, TKey>()
            .ReadAllOclDocuments(context, gitRef, fileSystem, cancellationToken);
        // The result is copied into a list to satisfy the IReadOnlyList return type; handler
        // exceptions, such as the compliance policy one, pass through unchanged.
        return result.ToList();
    }

    public async Task<TDocument> GetDocument<TDocument, TKey>(TKey id, GitDocumentContext context, GitRef gitRef, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        return await fileHandlers.GetForType<TDocument, TKey>()
            .ReadOclDocument(id, context, gitRef, fileSystem, cancellationToken);
    }

    public async Task UpdateDocument<TDocument, TKey>(TDocument document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        await fileHandlers.GetForType<TDocument, TKey>()
            .WriteOclDocument(document, context, fileSystem, cancellationToken);
    }

    /// <summary>
    /// Takes no Git context or ref, because the handler's removal only needs the file system.
    /// </summary>
    public async Task RemoveDocument<TDocument, TKey>(TDocument document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        await fileHandlers.GetForType<TDocument, TKey>()
            .RemoveOclDocument(document, fileSystem, cancellationToken);
    }
}
