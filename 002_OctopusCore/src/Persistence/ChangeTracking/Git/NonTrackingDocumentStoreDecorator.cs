/*
 * Wraps a document store so it can only be read: gets, queries, query contexts and query executors
 * go to the inner store, while every add, update, remove and id allocation throws
 * NotSupportedException. The With methods, WithoutAuditing and AsReadOnly all rewrap the inner
 * store's derived view, so any store obtained from this one also refuses writes.
 */
using Octopus.Core.Persistence.ChangeTracking.Git;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

internal class NonTrackingDocumentStoreDecorator<TDocument, TKey>(IDocumentStore<TDocument, TKey> inner) : IDocumentStore<TDocument, TKey>, IReadOnlyDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    const string NotSupportedMessage = "A non-tracking query does not support this operation.";

    public TDocument Get(TKey id) => inner.Get(id);

    public TDocument GetOrNull(TKey id) => inner.GetOrNull(id);

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids) => inner.TryGetMany(ids);

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken) => await inner.GetAsync(id, cancellationToken);

    public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken) => await inner.GetOrNullAsync(id, cancellationToken);

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken) => await inner.TryGetManyAsync(ids, cancellationToken);
    
    public IQueryable<TDocument> Query() => inner.Query();
    
    /// <summary>
    /// This synchronous overload throws directly at the call, unlike the async writers below.
    /// </summary>
    public TKey AllocateId() => throw new NotSupportedException(NotSupportedMessage);

    /// <summary>
    /// Because the method is async, the exception is stored in the returned task and surfaces when
    /// the caller awaits it, not when Add is called; Update and Remove behave the same.
    /// </summary>
    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException(NotSupportedMessage);
    }

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException(NotSupportedMessage);
    }

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
    {
        await Task.CompletedTask;
        throw new NotSupportedException(NotSupportedMessage);
    }

    /// <summary>
    /// The exception is likewise carried by the returned ValueTask and raised when it is awaited.
    /// </summary>
    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException(NotSupportedMessage);
    }

    public IOctopusQueryExecutor GetQueryExecutor() => inner.GetQueryExecutor();
    
    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken) => await inner.GetQueryExecutorAsync(cancellationToken);

    public IDocumentStore<TDocument, TKey> WithFullTableCache(string explanation = null, System.Func<TDocument, bool> predicate = null)
    {
        return new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation, predicate));
    }

    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string explanation = null)
    {
        return new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation));
    }

    public IOctopusQueryContext GetQueryContext() => inner.GetQueryContext();

    public IDocumentStore<TDocument, TKey> WithoutScoping(string explanation = null)
    {
        return new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation));
    }

    /// <summary>
    /// Unlike the auditing decorator, which drops itself here, this keeps wrapping the non-audited
    /// view so writes through it are still refused.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithoutAuditing(string explanation = null)
    {
        return new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation));
    }
    
    public IDocumentStore<TDocument, TKey> AsReadOnly()
    {
        // The read-only view is rewrapped too, so writes stay refused whatever the inner read-only
        // store allows.
        return new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.AsReadOnly());
    }
}
