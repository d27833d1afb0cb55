/*
 * Works straight against one OctopusDbContext through DbContext.Set<TDocument>(), with no access
 * checks or query context in this type. Loads go through the FindAggregate and FindMany helpers
 * and their Required variants. Queries apply UseQuerySplittingBehaviorForAggregate. Inserts,
 * updates and deletes only stage changes in EF Core's change tracker until Commit or CommitAsync
 * calls the context's commit. Disposing the transaction disposes the context.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

public class RawRelationalTransaction : IRawRelationalTransaction
{
    public OctopusDbContext DbContext { get; }

    public RawRelationalTransaction(OctopusDbContext dbContext) => DbContext = dbContext!;

    public TDocument? Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindAggregate(id);

    public async Task<TDocument?> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        => await DbContext.Set<TDocument>().FindAggregateAsync(id, cancellationToken);

    public List<TDocument> LoadMany<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindMany(ids);

    /// <summary>
    /// The id sequence is turned into a read-only collection before FindMany, while the params
    /// overload above passes its array directly.
    /// </summary>
    public List<TDocument> LoadMany<TDocument, TKey>(IEnumerable<TKey> enumerableIds) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindMany(enumerableIds.AsReadOnly());

    public async Task<List<TDocument>> LoadManyAsync<TDocument, TKey>(IEnumerable<TKey> enumerableIds, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        => await DbContext.Set<TDocument>().FindManyAsync(enumerableIds.AsReadOnly(), cancellationToken);

    /// <summary>
    /// Unlike Load, the result is declared non-nullable, and the lookup goes through
    /// FindAggregateRequired.
    /// </summary>
    public TDocument LoadRequired<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindAggregateRequired(id);

    public async Task<TDocument> LoadRequiredAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        => await DbContext.Set<TDocument>().FindAggregateRequiredAsync(id, cancellationToken);

    public List<TDocument> LoadManyRequired<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindManyRequired(ids.AsReadOnly());

    public List<TDocument> LoadManyRequired<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey> => DbContext.Set<TDocument>().FindManyRequired(ids);

    public async Task<List<TDocument>> LoadManyRequiredAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        => await DbContext.Set<TDocument>().FindManyRequiredAsync(ids.AsReadOnly(), cancellationToken);

    /// <summary>
    /// Nothing is sent to the database here; the query runs when it is enumerated, with split-query
    /// behaviour already applied.
    /// </summary>
    public IQueryable<TDocument> Query<TDocument>() where TDocument : class, ICanBePersisted
        => DbContext.Set<TDocument>().AsQueryable().UseQuerySplittingBehaviorForAggregate();

    /// <summary>
    /// FromSql takes a FormattableString, so EF Core turns interpolated values into parameters
    /// instead of pasting them into the SQL text.
    /// </summary>
    public IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted
        => DbContext.Set<TDocument>().FromSql(sql).UseQuerySplittingBehaviorForAggregate();

    public void Dispose() => DbContext.Dispose();

    public ValueTask DisposeAsync() => DbContext.DisposeAsync();

    /// <summary>
    /// Add only marks the document Added in the change tracker; no row is written until Commit.
    /// </summary>
    public void Insert<TDocument>(TDocument document) where TDocument : class, ICanBePersisted => DbContext.Set<TDocument>().Add(document);

    public async Task InsertAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
        => await DbContext.Set<TDocument>().AddAsync(document, cancellationToken);

    public void InsertMany<TDocument>(IReadOnlyCollection<TDocument> documents) where TDocument : class, ICanBePersisted => DbContext.Set<TDocument>().AddRange(documents);

    public async Task InsertManyAsync<TDocument>(IReadOnlyCollection<TDocument> documents, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
        => await DbContext.Set<TDocument>().AddRangeAsync(documents, cancellationToken);

    /// <summary>
    /// EF Core's Update marks the document Modified, so its columns are written on commit whether
    /// or not they changed.
    /// </summary>
    public void Update<TDocument>(TDocument document) where TDocument : class, ICanBePersisted => DbContext.Set<TDocument>().Update(document);

    public void Delete<TDocument>(TDocument document) where TDocument : class, ICanBePersisted => DbContext.Set<TDocument>().Remove(document);

    /// <summary>
    /// Deleting by id first loads the document through LoadRequired, one database round trip, and
    /// only then marks it Deleted.
    /// </summary>
    public void Delete<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
    {
        var document = this.LoadRequired<TDocument, TKey>(id);
        DbContext.Set<TDocument>().Remove(document);
    }

    public async Task DeleteAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        var document = await this.LoadRequiredAsync<TDocument, TKey>(id, cancellationToken);
        DbContext.Set<TDocument>().Remove(document);
    }

    public async Task<TDocument?> GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(TDocument document, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        // The lookup below is synchronous; this await only satisfies the async signature.
        await Task.CompletedTask;
        // The original is read from this context's ChangeTracker, so the result depends on what
        // this context is tracking for the document.
        return DbContext.ChangeTracker.GetOriginalUnmodifiedObject<TDocument>(document);
    }

    public TDocument? GetUnmodifiedOriginalDocument<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        => DbContext.ChangeTracker.GetOriginalUnmodifiedObject<TDocument>(document);

    /// <summary>
    /// Until this or CommitAsync runs, every Insert, Update and Delete above exists only in the
    /// change tracker.
    /// </summary>
    public void Commit() => DbContext.Commit();

    public async Task CommitAsync(CancellationToken cancellationToken) => await DbContext.CommitAsync(cancellationToken);
}
