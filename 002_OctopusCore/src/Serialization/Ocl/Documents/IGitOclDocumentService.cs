/*
 * Declares the Git-backed document contracts. A generic service reads all documents, or one by id,
 * at a GitRef, and writes or removes a document. Alongside it are per-type OCL file handlers and a
 * lookup that finds the handler for a document type. Update and remove take no GitRef and act on
 * the read-write virtual file system they are given. Handler reads take a read-only file system
 * instead.
 */
using Octopus.Core.Git;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public interface IGitOclDocumentService
    {
        Task<IReadOnlyList<TDocument>> GetAllDocuments<TDocument, TKey>(GitDocumentContext context, GitRef gitRef, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Task<TDocument?> GetDocument<TDocument, TKey>(TKey id, GitDocumentContext context, GitRef gitRef, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Task UpdateDocument<TDocument, TKey>(TDocument document, GitDocumentContext context, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Task RemoveDocument<TDocument, TKey>(TDocument document, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    }

    public interface IOclFileHandler<TDocument, TKey> where TDocument : class, IId<TKey>
    {
        Task<IEnumerable<TDocument>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, Octopus.Git.Repositories.IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken);
        /// <summary>
        /// The result is nullable, so a document with the given id may be absent at that ref.
        /// </summary>
        Task<TDocument?> ReadOclDocument(TKey id, GitDocumentContext context, GitRef gitRef, Octopus.Git.Repositories.IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken);

        Task WriteOclDocument(TDocument document, GitDocumentContext context, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken);

        Task RemoveOclDocument(TDocument document, Git.Transactions.IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken);
    }

    public interface IOclFileHandlers
    {
        /// <summary>
        /// The result is nullable, so a document type may have no handler; check for null before
        /// use.
        /// </summary>
        IOclFileHandler<TDocument, TKey>? GetForType<TDocument, TKey>() where TDocument : class, IId<TKey>;
    }
}
