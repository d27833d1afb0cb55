/*
 * Wraps a document store so that, when the caller opts in, reads by id, batch reads and LINQ
 * queries are served from a shared full-table cache. Writes, id allocation and executor access
 * always go straight to the inner store. Each instance also memoizes cache results in its own
 * dictionary under a key derived from the filter delegate. The With and As methods build new
 * decorators around the inner store's variants, keeping the opt-in flag, so each new decorator
 * starts with an empty memo.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Persistence.Database
{
    internal class FullTableCacheDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>,
        IReadOnlyDocumentStore<TDocument, TKey>
        where TDocument : class, ICanBeFullTableCached<TKey>
    {
        private readonly IDocumentStore<TDocument, TKey> inner;
        private readonly IFullTableCache fullTableCache;
        /// <summary>
        /// A filter applied to every cache lookup. With no filter given it is AllPredicate, which
        /// accepts every document.
        /// </summary>
        private readonly Func<TDocument, bool> predicate;
        private readonly bool optInToCache;

        // Cache the responses for the lifetime of the scope
        private readonly ConcurrentDictionary<string, TDocument[]> decoratorCache;

        /// <summary>
        /// optInToCache is false by default, so a plain decorator passes every read through to the
        /// inner store.
        /// </summary>
        public FullTableCacheDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner, IFullTableCache fullTableCache, bool optInToCache = false, Func<TDocument, bool>? predicate = null)
        {
            this.inner = inner;
            this.fullTableCache = fullTableCache;
            this.predicate = predicate ?? AllPredicate;
            this.optInToCache = optInToCache;
            decoratorCache = new ConcurrentDictionary<string, TDocument[]>();
        }

        public async Task Add(TDocument document, CancellationToken cancellationToken)
        {
            await inner.Add(document, cancellationToken);
        }

        public async Task<TDocument?> GetAsync(TKey id, CancellationToken cancellationToken)
        {
            // If the cache holds no match, for example because the filter rejects the document,
            // the lookup falls through to the inner store. SingleOrDefault expects at most one
            // cached document per id.
            if (optInToCache && (await TryGetFromCache(cancellationToken, id))?.SingleOrDefault() is { } cached)
                return cached;

            return await inner.GetAsync(id, cancellationToken);
        }

        public TDocument? Get(TKey id)
        {
            // The synchronous read blocks on the same cache lookup the async method uses.
            if (optInToCache && TryGetFromCache(CancellationToken.None, id).AsSync()?.SingleOrDefault() is { } cached)
                return cached;

            return inner.Get(id);
        }

        public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        {
            if (optInToCache && (await TryGetFromCache(cancellationToken, id))?.SingleOrDefault() is { } cached)
                return cached;

            return await inner.GetOrNullAsync(id, cancellationToken);
        }

        public TDocument? GetOrNull(TKey id)
        {

            if (optInToCache && TryGetFromCache(CancellationToken.None, id).AsSync()?.SingleOrDefault() is { } cached)
                return cached;

            return inner.GetOrNull(id);
        }

        /// <summary>
        /// Documents found in the cache come first, followed by the ones fetched from the inner
        /// store, so the result order does not follow the order of the requested ids.
        /// </summary>
        public async Task<IReadOnlyList<TDocument?>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
        {
            if(!optInToCache)
                return await inner.TryGetManyAsync(ids, cancellationToken);

            var allIds = ids.ToArray();

            var cached = await TryGetFromCache(cancellationToken, allIds);
            var cachedIds = cached is not null ? cached.Select(x => x.Id).ToArray() : [];

            // Except also collapses duplicate ids. For example, ids [1, 2, 2] with 1 cached means
            // only [2] is fetched from the inner store.
            var nonCachedIds = allIds.Except(cachedIds).ToArray();
            // When every id was served from the cache, the inner store is not queried at all.
            var nonCachedDocs = nonCachedIds.Any() ? await inner.TryGetManyAsync(nonCachedIds, cancellationToken) : [];

            return (cached ?? []).Concat(nonCachedDocs).ToArray();
        }

        public IReadOnlyList<TDocument?> TryGetMany(IReadOnlyCollection<TKey> ids)
        {
            return TryGetManyAsync(ids, CancellationToken.None).AsSync();
        }

        public async Task Update(TDocument document, CancellationToken cancellationToken)
        {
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
            // Only opted in stores should attempt to cache queries.
            if (optInToCache)
            {
                // The queryable evaluates against this decorator's cache lookup instead of the
                // database.
                return new FullTableCacheQueryable<TDocument, TKey, TDocument>(new FullTableCacheQueryProvider<TDocument, TKey>(TryGetFromCache));
            }
            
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

        public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null)
        {
            // Wraps the inner store rather than this decorator, so decorators never stack. The new
            // one is opted in with the given filter and an empty memo.
            return new FullTableCacheDocumentStoreDecorator<TDocument, TKey>(inner, fullTableCache, true, predicate);
        }

        public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
        {
            // It's very important we drop the predicate here. Services need to control which items are queried (so they can enforce ApplyQueryFilters)
            return new FullTableCacheDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation), fullTableCache, optInToCache, null);
        }

        public IOctopusQueryContext GetQueryContext()
        {
            return inner.GetQueryContext();
        }

        public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null)
        {
            // Like WithQueryContext and AsReadOnly, this drops the filter and keeps the current
            // opt-in flag.
            return new FullTableCacheDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation), fullTableCache, optInToCache, null);
        }

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
        {
            return new FullTableCacheDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation), fullTableCache, optInToCache, null);
        }

        public IDocumentStore<TDocument, TKey> AsReadOnly()
        {
            // It's very important we drop the predicate here. Services need to control which items are queried (so they can enforce ApplyQueryFilters)
            return new FullTableCacheDocumentStoreDecorator<TDocument, TKey>(inner.AsReadOnly(), fullTableCache, optInToCache, null);
        }

        private async Task<IReadOnlyList<TDocument>?> TryGetFromCache(CancellationToken cancellationToken)
        {
            return await TryGetFromCache(predicate, cancellationToken);
        }

        private async Task<IReadOnlyList<TDocument>?> TryGetFromCache(CancellationToken cancellationToken, params TKey[] ids)
        {
            // A document must match one of the requested ids and also pass the store's filter.
            Func<TDocument, bool> combinedPred = x => ids.Any(id => x.Id.Equals(id)) && predicate(x);
            return await TryGetFromCache(combinedPred, cancellationToken);
        }

        private async Task<IReadOnlyList<TDocument>?> TryGetFromCache(Func<TDocument, bool> predicate,
            CancellationToken cancellationToken)
        {
            // An empty key means the delegate yields no key, so the result is neither read from
            // nor written to the memo.
            var cacheKey = GetCacheKeyForPredicate(predicate);
            if (!string.IsNullOrEmpty(cacheKey) &&
                decoratorCache.TryGetValue(cacheKey, out var cached))
                return cached!;

            var result = await GetResultFromFullTableCache(predicate, fullTableCache, cancellationToken);
            if (!string.IsNullOrEmpty(cacheKey))
                decoratorCache.TryAdd(cacheKey, result.ToArray());
            return result;
        }

        private async Task<IReadOnlyList<TCacheableDocument>> GetResultFromFullTableCache<TCacheableDocument>(Func<TCacheableDocument, bool> predicate, IFullTableCache tableCache, CancellationToken cancellationToken) where TCacheableDocument : class, TDocument, ICanBeFullTableCached<TKey>
        {
            // Loads the cache through the inner store's query executor, so the load runs in the
            // inner store's query context.
            var executor = await inner.GetQueryExecutorAsync(cancellationToken);
            return await tableCache.Get<TCacheableDocument, TKey>(executor, cancellationToken, predicate);
        }

        /// <summary>
        /// Builds the key from the first public field of the delegate's closure object, but only
        /// when that field holds a string array. The strings are sorted and joined with "/", so
        /// ["b", "a"] becomes "a/b".
        /// </summary>
        private static string GetCacheKeyForPredicate(Func<TDocument, bool> predicate)
        {
            // A delegate over a static method, such as AllPredicate, has no target, so it gets no
            // key.
            if (predicate.Target is not { } target)
                return string.Empty;

            if (target.GetType().GetFields().FirstOrDefault()?.GetValue(target)
                    is not string[] comparisons)
                return string.Empty;

            return string.Join("/", comparisons.OrderBy(x => x));
        }

        /// <summary>
        /// The default filter. Because it is static it produces no memo key.
        /// </summary>
        static bool AllPredicate<T>(T x) => true;
    }
}
