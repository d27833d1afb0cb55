/*
 * Wraps a document store so that documents it adds, loads, queries or removes are registered with
 * a shared IGitChangeTracker, while writes, id allocation and query executors still go to the
 * inner store. Reads by id pass loaded documents through the tracker, and callers get the instance
 * the tracker returns. Queries are wrapped in GitChangeTrackingQueryable so their results are
 * tracked when executed. Update expects the instance to be tracked already, normally from an
 * earlier load through this decorator, and only logs when it is not.
 */
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public class GitChangeTrackingDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>, IReadOnlyDocumentStore<TDocument,TKey>
    where TDocument : class, IId<TKey>
{
    readonly IDocumentStore<TDocument,TKey> inner;
    readonly IGitChangeTracker tracker;

    public GitChangeTrackingDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner, IGitChangeTracker tracker)
    {
        this.inner = inner;
        this.tracker = tracker;
    }

    /// <summary>
    /// The inner store is written first, so a document is tracked as added only after the inner Add
    /// completes without throwing.
    /// </summary>
    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        await inner.Add(document, cancellationToken);
        tracker.TrackAdded<TDocument, TKey>(document);
    }

    /// <summary>
    /// The tracker is handed the inner loader and decides the returned instance, so callers receive
    /// the tracker's copy rather than necessarily a freshly loaded one.
    /// </summary>
    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        => await tracker.GetOrTrackAsync(id, inner.GetAsync, cancellationToken);

    public TDocument Get(TKey id)
        => tracker.GetOrTrack(id, inner.Get);

    /// <summary>
    /// A null result is returned as is; a found document is replaced by whatever TrackOrReplace
    /// returns, so callers work on the tracker's instance.
    /// </summary>
    public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
    {
        var result = await inner.GetOrNullAsync(id, cancellationToken);

        if (result is not null)
        {
            result = tracker.TrackOrReplace<TDocument, TKey>(result);
        }

        return result;
    }

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
    {
        var results = await inner.TryGetManyAsync(ids, cancellationToken);

        // The whole result list goes through the tracker, and its list is returned in place of the
        // inner results.
        return tracker.TrackOrReplace<TDocument, TKey>(results);
    }

    /// <summary>
    /// Same flow as GetOrNullAsync: only a non-null document reaches the tracker.
    /// </summary>
    public TDocument? GetOrNull(TKey id)
    {
        var result = inner.GetOrNull(id);

        if (result is not null)
        {
            result = tracker.TrackOrReplace<TDocument, TKey>(result);
        }

        return result;
    }

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
    {
        var results = inner.TryGetMany(ids);

        return tracker.TrackOrReplace<TDocument, TKey>(results);
    }

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        // Membership is checked by reference, so an equal but separately loaded copy counts as
        // untracked; either way the update still reaches the inner store below.
        if (!tracker.GetTrackedDocuments().Contains(document, ReferenceEqualityComparer.Instance))
        {
            // Given our code base a lot of the time we expect something to be tracked already
            // When we call GetAsync it should be tracked
            // However we don't enfore this and a lot of places we can just call Update directly
            // Rather than having a race condition lets log here for now and see what is accessed this way
            // This will point to some degree of optimizing we could maked in future
            Core.ShouldNeverHappen.ThisShouldNeverHappen.Since("2022-10-27").But("attempted to update a document instance that is not being tracked");
        }

        await inner.Update(document, cancellationToken);
    }

    /// <summary>
    /// Deleted is raised on aggregates and the deletion recorded in the tracker before the inner
    /// store removes the document, so both have already happened if the inner removal then throws.
    /// </summary>
    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
    {
        if (document is IAggregate audited)
            audited.RaiseDeleted();

        tracker.TrackDeletion<TDocument, TKey>(document);

        await inner.Remove(document, cancellationToken, enforceVetoRules);
    }

    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
        => await inner.AllocateId(cancellationToken);

    /// <summary>
    /// Queries are wrapped so documents they materialise go through the same tracker.
    /// </summary>
    public IQueryable<TDocument> Query()
        => new GitChangeTrackingQueryable<TDocument, TKey>(inner.Query(), tracker);

    public IOctopusQueryExecutor GetQueryExecutor()
        => inner.GetQueryExecutor();

    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        => await inner.GetQueryExecutorAsync(cancellationToken);

    /// <summary>
    /// Each scoped variant wraps the inner store's variant with this same tracker, so tracking
    /// carries across scopes.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null) 
        => new GitChangeTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation, predicate), tracker);

    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
        => new GitChangeTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation), tracker);

    public IOctopusQueryContext GetQueryContext()
        => inner.GetQueryContext();

    public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null)
        => new GitChangeTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation), tracker);

    public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
        => new GitChangeTrackingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation), tracker);

    /// <summary>
    /// The read-only store is not given this tracker, so documents read through it are not
    /// registered.
    /// </summary>
    public IDocumentStore<TDocument, TKey> AsReadOnly() 
        => new NonTrackingDocumentStoreDecorator<TDocument, TKey>(inner.AsReadOnly());
}
