/*
 * Sits between a LINQ query and its inner provider so that documents produced by executing the
 * query reach the Git change tracker. Queries over TDocument are rewrapped in
 * GitChangeTrackingQueryable, every execution passes its result through TrackIfNecessary, and
 * async execution and streaming use the inner provider's async path when it has one and fall back
 * to synchronous execution otherwise.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public class GitChangeTrackingQueryProvider<TDocument, TKey>: IAsyncQueryProvider
    where TDocument : class, IId<TKey>
{
    readonly IQueryProvider innerQueryProvider;
    readonly IGitChangeTracker gitChangeTracker;

    public GitChangeTrackingQueryProvider(IQueryProvider innerQueryProvider, IGitChangeTracker gitChangeTracker)
    {
        this.innerQueryProvider = innerQueryProvider;
        this.gitChangeTracker = gitChangeTracker;
    }

    /// <summary>
    /// The untyped overload returns the inner provider's queryable unwrapped, so results of such
    /// queries bypass this provider.
    /// </summary>
    public IQueryable CreateQuery(Expression expression)
    {
        return innerQueryProvider.CreateQuery(expression);
    }

    public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
    {
        // Queries over TDocument are wrapped so their results are tracked; a projection to another
        // element type is built by the inner provider and returned unwrapped.
        if (typeof(TElement) != typeof(TDocument))
            return innerQueryProvider.CreateQuery<TElement>(expression);
        return (IQueryable<TElement>) new GitChangeTrackingQueryable<TDocument, TKey>(innerQueryProvider.CreateQuery<TDocument>(expression), gitChangeTracker);
    }

    /// <summary>
    /// Scalar results such as counts or projected values pass through unchanged; only a document or
    /// a sequence of documents is tracked.
    /// </summary>
    public object? Execute(Expression expression)
    {
        var result = innerQueryProvider.Execute(expression);
        
        return TrackIfNecessary(result);
    }

    public TResult Execute<TResult>(Expression expression)
    {
        var result = innerQueryProvider.Execute<TResult>(expression);

        return (TResult)TrackIfNecessary(result)!;
    }

    public async Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken)
    {
        // When the inner provider has no async support the query runs synchronously through
        // Execute, which still tracks the result.
        if (innerQueryProvider is IAsyncQueryProvider asyncQueryProvider)
        {
            var result = await asyncQueryProvider.ExecuteAsync<TResult>(expression, cancellationToken);

            return (TResult)TrackIfNecessary(result)!;
        }

        return Execute<TResult>(expression);
    }

    private object? TrackIfNecessary(object? input)
    {
        // A single document is matched before the sequence case; anything else, including null, is
        // returned exactly as it came in.
        object? result = input switch
        {
            TDocument doc => Track(doc),
            IEnumerable<TDocument> docs => Track(docs),
            _ => input
        };

        return result;
    }

    private TDocument Track(TDocument entity)
    {
        return gitChangeTracker.TrackOrReplace<TDocument,TKey>(entity);
    }
    private IEnumerable<TDocument> Track(IEnumerable<TDocument> entities)
    {
        return gitChangeTracker.TrackOrReplace<TDocument,TKey>(entities);
    }

    /// <summary>
    /// Each streamed element is given to the tracker as it arrives, and the element from the inner
    /// stream is then yielded.
    /// </summary>
    public async IAsyncEnumerable<TResult> StreamAsync<TResult>(Expression expression, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (innerQueryProvider is IAsyncQueryProvider asyncQueryProvider)
        {
            await foreach (var d in asyncQueryProvider.StreamAsync<TResult>(expression, cancellationToken).WithCancellation(cancellationToken))
            {
                TrackIfNecessary(d);
                yield return d;
            }
        }
        else
        {
            // Without an async inner provider the whole sequence is loaded at once through
            // ExecuteAsync, which tracks it, and is then yielded item by item.
            var result = await ExecuteAsync<IEnumerable<TResult>>(expression, cancellationToken);
            
            foreach (var d in result)
            {
                yield return d;
            }
        }
    }
}
