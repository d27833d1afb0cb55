/*
 * Read-only document store that fetches by id, fetches or returns null, fetches many, or builds a
 * LINQ query. The With methods return another view of the store, each with an optional
 * explanation. One view uses a different query context, one drops scoping, and one uses a full
 * table cache with an optional predicate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence
{
    public interface IReadOnlyDocumentStore<TDocument, in TKey> where TDocument : class, IId<TKey>
    {
        [Obsolete("Use GetAsync instead")]
        TDocument Get(TKey id);
        [Obsolete("Use GetOrNullAsync instead")]
        TDocument GetOrNull(TKey id);
        [Obsolete("Use TryGetManyAsync instead")]
        IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids);
        
        Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken);
        /// <summary>
        /// The synchronous Get, GetOrNull and TryGetMany above are marked obsolete in favor of
        /// these async forms.
        /// </summary>
        Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken);
        Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken);
        
        IQueryable<TDocument> Query();
        IReadOnlyDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext queryContext, string? explanation = null);
        /// <summary>
        /// Returns the query context in use, which can be handed to WithQueryContext on another
        /// store.
        /// </summary>
        IOctopusQueryContext GetQueryContext();
        IReadOnlyDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null);
        IReadOnlyDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null);
    }
}
