/*
 * Wraps another document store of the same type and forwards every read, query, remove and id
 * allocation straight to it. Before Add and Update, it fills in a missing slug using a setter that
 * the factory builds for the inner store. Methods that return a reconfigured store wrap the inner
 * result in a new decorator, so slug filling carries over to cached, query-context, unscoped and
 * unaudited views. AsReadOnly is the exception and returns the inner view unwrapped.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Git;

public class SlugDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    readonly IDocumentStore<TDocument, TKey> inner;
    readonly IDocumentSlugSetterFactory slugSetterFactory;

    public SlugDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner, IDocumentSlugSetterFactory slugSetterFactory)
    {
        this.inner = inner;
        this.slugSetterFactory = slugSetterFactory;
    }

    async Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        // Only documents implementing ICanChangeSlug with a null or empty slug are touched. An
        // existing slug is never replaced, and other document types pass through unchanged.
        if (document is ICanChangeSlug slugDocument && string.IsNullOrEmpty(slugDocument.Slug))
        {
            // The setter is obtained for the inner store rather than for this decorator.
            await slugSetterFactory.GetProvidingDocumentStoreParameter(inner).SetSlug(document, cancellationToken);
            ThisShouldNeverHappen.Since("2024-08-13").But("A slug has been assigned from a decorator");
        }
    }

    #region IDocumentStore Impl

    public TDocument Get(TKey id)
    {
        return inner.Get(id);
    }

    public TDocument GetOrNull(TKey id)
    {
        return inner.GetOrNull(id);
    }

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
    {
        return inner.TryGetMany(ids);
    }

    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        // The slug is filled in before the inner Add runs, so the stored document already carries
        // it.
        await SetSlug(document, cancellationToken);
        await inner.Add(document, cancellationToken);
    }

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
    {
        return await inner.GetAsync(id, cancellationToken);
    }

    public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
    {
        return await inner.GetOrNullAsync(id, cancellationToken);
    }

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
    {
        return await inner.TryGetManyAsync(ids, cancellationToken);
    }

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        // Update applies the same rule as Add, so a document whose slug was cleared gets a new one
        // on save.
        await SetSlug(document, cancellationToken);
        await inner.Update(document, cancellationToken);
    }

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
    {
        await inner.Remove(document, cancellationToken, enforceVetoRules);
    }

    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
    {
        return await inner.AllocateId(cancellationToken);
    }

    public IQueryable<TDocument> Query()
    {
        return inner.Query();
    }

    public IOctopusQueryExecutor GetQueryExecutor()
    {
        return inner.GetQueryExecutor();
    }

    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
    {
        return await inner.GetQueryExecutorAsync(cancellationToken);
    }

    /// <summary>
    /// The cached inner store is wrapped again; returning it bare would let writes through the
    /// cached view skip slug assignment.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null)
    {
        return new SlugDocumentStoreDecorator<TDocument, TKey>(
            inner.WithFullTableCache(explanation, predicate),
            slugSetterFactory
        );
    }

    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
    {
        return new SlugDocumentStoreDecorator<TDocument, TKey>(
            inner.WithQueryContext(context, explanation),
            slugSetterFactory
        );
    }

    public IOctopusQueryContext GetQueryContext()
    {
        return inner.GetQueryContext();
    }

    public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null)
    {
        return new SlugDocumentStoreDecorator<TDocument, TKey>(
            inner.WithoutScoping(explanation),
            slugSetterFactory
        );
    }

    public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
    {
        return new SlugDocumentStoreDecorator<TDocument, TKey>(
            inner.WithoutAuditing(explanation),
            slugSetterFactory
        );
    }

    /// <summary>
    /// This view is not wrapped, so any writes made through it bypass SetSlug.
    /// </summary>
    public IDocumentStore<TDocument, TKey> AsReadOnly()
    {
        return inner.AsReadOnly();
    }

    #endregion
}
