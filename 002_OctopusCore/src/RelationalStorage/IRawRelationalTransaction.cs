using System.Linq;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// A transaction with no permission filtering, over one database context: loads and queries see
/// every row, and writes are staged until Commit.
/// </summary>
public interface IRawRelationalTransaction : IRawReadQueryExecutor, IDisposable
{
    OctopusDbContext DbContext { get; }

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

    void Commit();
    Task CommitAsync(CancellationToken cancellationToken);
}
