/*
 * Wraps another document store and forwards every call to it, adding a view check only to the two
 * single-document reads, Get and GetAsync. Those reads fetch the document from the inner store,
 * then ask the inner store's query executor to assert that the current user can view it, and
 * return it only after the assertion passes. Methods that derive a new store (full-table cache,
 * query context, no scoping, no auditing, read-only) wrap the inner store's result in a new
 * decorator, so the derived store keeps the same check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database;

/// <summary>
/// Prevents reading of a document if the current user is not allowed to view it.
/// </summary>
public class AccessCheckingDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    /// <summary>
    /// The store every call is forwarded to; the decorator holds no other state.
    /// </summary>
    readonly IDocumentStore<TDocument, TKey> inner;

    public AccessCheckingDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner)
    {
        this.inner = inner;
    }

    public async Task Add(TDocument document, CancellationToken cancellationToken) => await inner.Add(document, cancellationToken);

    /// <summary>
    /// The document is loaded first, and then a query executor is taken from the same inner store
    /// to check it; if the assertion throws, the caller never receives the document.
    /// </summary>
    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
    {
        var document = await inner.GetAsync(id, cancellationToken);
        (await inner.GetQueryExecutorAsync(cancellationToken)).AssertCanViewDocument(document);
        return document;
    }

    public TDocument Get(TKey id)
    {
        var document = inner.Get(id);
        // Synchronous form of GetAsync, using GetQueryExecutor instead of its async counterpart.
        inner.GetQueryExecutor().AssertCanViewDocument(document);
        return document;
    }

    public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken) => await inner.GetOrNullAsync(id, cancellationToken);
    public TDocument? GetOrNull(TKey id) => inner.GetOrNull(id);
    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken) => await inner.TryGetManyAsync(ids, cancellationToken);
    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids) => inner.TryGetMany(ids);
    public async Task Update(TDocument document, CancellationToken cancellationToken) => await inner.Update(document, cancellationToken);

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true) =>
        await inner.Remove(document, cancellationToken, enforceVetoRules);

    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken) => await inner.AllocateId(cancellationToken);
    public IQueryable<TDocument> Query() => inner.Query();
    public IOctopusQueryExecutor GetQueryExecutor() => inner.GetQueryExecutor();
    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken) => await inner.GetQueryExecutorAsync(cancellationToken);

    /// <summary>
    /// The cached store returned by the inner store is wrapped again, so reads through the cache
    /// still go through the view check on Get.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null) => new AccessCheckingDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation, predicate));
    
    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null) => new AccessCheckingDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation));
    public IOctopusQueryContext GetQueryContext() => inner.GetQueryContext();

    /// <summary>
    /// Dropping scoping or auditing on the inner store does not drop the view check, because the
    /// result is rewrapped here.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null) => new AccessCheckingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation));
    public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null) => new AccessCheckingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation));
    /// <summary>
    /// Wrapped again, so the read-only view returned here keeps the view check.
    /// </summary>
    public IDocumentStore<TDocument, TKey> AsReadOnly() => new AccessCheckingDocumentStoreDecorator<TDocument, TKey>(inner.AsReadOnly());
}
