using System.Linq;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// A transaction with no permission filtering, over one database context: loads and queries see
/// every row, and writes are staged until Commit.
/// </summary>
public interface IRawRelationalTransaction : IDisposable
{
    OctopusDbContext DbContext { get; }

    TDocument? Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
    Task<TDocument?> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    List<TDocument> LoadMany<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>;
    List<TDocument> LoadMany<TDocument, TKey>(IEnumerable<TKey> enumerableIds) where TDocument : class, IId<TKey>;
    Task<List<TDocument>> LoadManyAsync<TDocument, TKey>(IEnumerable<TKey> enumerableIds, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    TDocument LoadRequired<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
    Task<TDocument> LoadRequiredAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    List<TDocument> LoadManyRequired<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey>;
    List<TDocument> LoadManyRequired<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>;
    Task<List<TDocument>> LoadManyRequiredAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;

    // The string-key overloads forward with TKey set to string, as on IReadQueryExecutor.
    TDocument? Load<TDocument>(string id) where TDocument : class, IId<string> => Load<TDocument, string>(id);
    Task<TDocument?> LoadAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IId<string> => LoadAsync<TDocument, string>(id, cancellationToken);
    List<TDocument> LoadMany<TDocument>(params string[] ids) where TDocument : class, IId<string> => LoadMany<TDocument, string>(ids);
    List<TDocument> LoadMany<TDocument>(IEnumerable<string> ids) where TDocument : class, IId<string> => LoadMany<TDocument, string>(ids);
    TDocument LoadRequired<TDocument>(string id) where TDocument : class, IId<string> => LoadRequired<TDocument, string>(id);
    Task<TDocument> LoadRequiredAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IId<string> => LoadRequiredAsync<TDocument, string>(id, cancellationToken);

    IQueryable<TDocument> Query<TDocument>() where TDocument : class, ICanBePersisted;
    IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted;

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
