/*
 * Declares the read operations of a raw relational transaction. There are loads by key, loads of
 * many keys and required loads, each in sync and async forms, plus LINQ and SQL queries. The
 * generic load methods take the key type explicitly. Default interface methods add string-key
 * overloads that forward to those, so an implementer supplies only the two-type-parameter
 * versions.
 */
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// The read side of a raw (unfiltered) relational transaction: loads and queries see every row.
/// </summary>
public interface IRawReadQueryExecutor
{
    /// <summary>
    /// Load and LoadAsync are declared with a nullable result, while the Required variants below
    /// are declared non-nullable.
    /// </summary>
    TDocument? Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
    Task<TDocument?> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    /// <summary>
    /// A params array and a sequence of keys are both accepted. A string[] argument binds to the
    /// params form in its normal shape.
    /// </summary>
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

    /// <summary>
    /// Query is constrained to ICanBePersisted rather than IId, so it also covers document types
    /// that are not loaded by key.
    /// </summary>
    IQueryable<TDocument> Query<TDocument>() where TDocument : class, ICanBePersisted;
    /// <summary>
    /// QueryFromSql takes a FormattableString, so the SQL format and its interpolated arguments
    /// stay separate instead of being joined into one plain string.
    /// </summary>
    IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted;
}
