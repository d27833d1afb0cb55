/*
 * Presents an inner queryable as a TDocument query whose execution is routed through
 * GitChangeTrackingQueryProvider, so enumerating it, synchronously or asynchronously, tracks the
 * documents it returns. Expression and element type come straight from the inner queryable.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public class GitChangeTrackingQueryable<TDocument, TKey> : IOrderedQueryable<TDocument>, IAsyncEnumerable<TDocument>
    where TDocument : class, IId<TKey>
{
    readonly IQueryable<TDocument> innerQueryable;
    readonly IGitChangeTracker gitChangeTracker;

    public GitChangeTrackingQueryable(IQueryable<TDocument> innerQueryable, IGitChangeTracker gitChangeTracker)
    {
        this.innerQueryable = innerQueryable;
        this.gitChangeTracker = gitChangeTracker;
    }
    public IEnumerator<TDocument> GetEnumerator()
    {
        // Executes through the tracking provider rather than the inner queryable, so each result
        // is tracked.
        return Provider.Execute<IEnumerable<TDocument>>(Expression).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public Type ElementType => innerQueryable.ElementType;
    public Expression Expression => innerQueryable.Expression;

    /// <summary>
    /// A new tracking provider is built on each access around the inner provider and the shared
    /// tracker.
    /// </summary>
    public IQueryProvider Provider => new GitChangeTrackingQueryProvider<TDocument, TKey>(innerQueryable.Provider, gitChangeTracker);

    public IAsyncEnumerator<TDocument> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        // The cast holds because Provider is always a GitChangeTrackingQueryProvider, which
        // streams even when the inner provider lacks async support.
        return ((IAsyncQueryProvider) Provider).StreamAsync<TDocument>(Expression, cancellationToken).GetAsyncEnumerator(cancellationToken);
    }
}
