using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// The reads and staged writes of a raw transaction, without its commit and disposal: helpers that
/// take part in a caller's transaction take this, and the caller commits.
/// </summary>
public interface IRawWriteQueryExecutor : IRawReadQueryExecutor
{
    void Insert<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;
    Task InsertAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted;
    void InsertMany<TDocument>(IReadOnlyCollection<TDocument> documents) where TDocument : class, ICanBePersisted;
    Task InsertManyAsync<TDocument>(IReadOnlyCollection<TDocument> documents, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted;
    void Update<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;
    void Delete<TDocument>(TDocument document) where TDocument : class, ICanBePersisted;
    void Delete<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
    Task DeleteAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    Task<TDocument?> GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    TDocument? GetUnmodifiedOriginalDocument<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>;
}
