/*
 * Exposes only the read side of a full document store. Every document read first calls AsReadOnly
 * on the wrapped store and forwards to the result, so loads, queries and derived stores all come
 * from its read-only form. The query executor and query context are taken from the wrapped store
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

/// <summary>
/// Holds no state besides the wrapped store; AsReadOnly is called anew on each read rather than
/// once.
/// </summary>
public class ReadOnlyDocumentStore<TDocument, TKey> : IReadOnlyDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    private readonly IDocumentStore<TDocument, TKey> documentStore;
    public ReadOnlyDocumentStore(IDocumentStore<TDocument, TKey> documentStore)
    {
        this.documentStore = documentStore;
    }

    /// <summary>
    /// The query executor and the query context below skip AsReadOnly and come from the full store.
    /// </summary>
    public IOctopusQueryExecutor GetQueryExecutor() => documentStore.GetQueryExecutor();
    public TDocument Get(TKey id) => documentStore.AsReadOnly().Get(id);
    public TDocument? GetOrNull(TKey id) => documentStore.AsReadOnly().GetOrNull(id);

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids) =>
        documentStore.AsReadOnly().TryGetMany(ids);

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken) =>
        await documentStore.AsReadOnly().GetAsync(id, cancellationToken);

    public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken) =>
        await documentStore.AsReadOnly().GetOrNullAsync(id, cancellationToken);

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids,
        CancellationToken cancellationToken) =>
        await documentStore.AsReadOnly().TryGetManyAsync(ids, cancellationToken);

    public IQueryable<TDocument> Query() => documentStore.AsReadOnly().Query();

    public IReadOnlyDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context,
        string? explanation = null) => documentStore.AsReadOnly().WithQueryContext(context, explanation);

    public IOctopusQueryContext GetQueryContext() => documentStore.GetQueryContext();

    public IReadOnlyDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null) =>
        documentStore.AsReadOnly().WithoutScoping(explanation);

    /// <summary>
    /// Derived stores are built from the read-only form of the wrapped store, so they keep its
    /// read-only behaviour along with the requested cache, context, scoping or auditing change.
    /// </summary>
    public IReadOnlyDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null) =>
        documentStore.AsReadOnly().WithFullTableCache(explanation, predicate);

    public IReadOnlyDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null) =>
        documentStore.AsReadOnly().WithoutAuditing(explanation);
}
