/*
 * Document-level transaction over a Git repository. Typed documents keyed by TKey are listed,
 * fetched, updated and removed. Commit then records the changes under a message and returns the
 * resulting GitCommit. Schema initialization is inherited, and GetRawFileSystemOperation exposes
 * the underlying virtual file system for direct file access.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;
using Octopus.Core.Git.Schema;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Transactions
{
    public interface IGitDocumentTransaction : IGitSchemaInitializer
    {
        Task<IReadOnlyList<TDocument>> GetAllDocuments<TDocument, TKey>(CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
        /// <summary>
        /// GetDocumentOrNull has a nullable result for a missing id, whereas GetDocument's result
        /// is non-nullable.
        /// </summary>
        Task<TDocument?> GetDocumentOrNull<TDocument, TKey>(TKey id, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
        Task<TDocument> GetDocument<TDocument, TKey>(TKey id, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
        Task UpdateDocument<TDocument, TKey>(TDocument document, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
        Task RemoveDocument<TDocument, TKey>(TDocument document, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
        Task<GitCommit> Commit(string message, CancellationToken cancellationToken);
        IVirtualFileSystemOperation GetRawFileSystemOperation();
    }
}
