/*
 * Declares document writes against the database context that the executor exposes: insert, bulk
 * insert, update and delete. Most of these also have async forms that take a cancellation token.
 * It also reads back the unmodified original of a document. Because it extends the read marker and
 * the query factory, a write executor can be used wherever either of those is expected.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;
using Octopus.Data.Storage;

namespace Octopus.Core.RelationalStorage
{
    public interface IWriteQueryExecutor: IReadQueryExecutor, IQueryFactory
    {
        /// <summary>
        /// The database context is exposed so callers can work on the same context that these
        /// writes use.
        /// </summary>
        OctopusDbContext DbContext { get; }

        void Insert<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;
        Task InsertAsync<TDocument>(TDocument document, CancellationToken cancellationToken) 
            where TDocument : class, ICanBePersisted;

        void InsertMany<TDocument>(IReadOnlyCollection<TDocument> documents) where TDocument : class, ICanBePersisted;
        Task InsertManyAsync<TDocument>(IReadOnlyCollection<TDocument> documents, CancellationToken cancellationToken) 
            where TDocument : class, ICanBePersisted;

        void Update<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;
        Task UpdateAsync<TDocument>(TDocument document, CancellationToken cancellationToken)
            where TDocument : class, ICanBePersisted;

        /// <summary>
        /// Deleting by instance needs only ICanBePersisted, and this overload has no async form.
        /// </summary>
        void Delete<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;

        /// <summary>
        /// Deleting by id needs IId of TKey so that the key type is known.
        /// </summary>
        void Delete<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;

        Task DeleteAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) 
            where TDocument : class, IId<TKey>;

        /// <summary>
        /// Takes the current document and returns its unmodified original, keyed by TKey. An async
        /// form with cancellation follows.
        /// </summary>
        TDocument GetUnmodifiedOriginalDocument<TDocument, TKey>(TDocument document)
            where TDocument : class, IId<TKey>;

        Task<TDocument> GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(TDocument document,
            CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>;
    }
}
