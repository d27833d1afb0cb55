/*
 * Adapts the raw full-table cache for callers holding a query executor: Get takes the database
 * context and space partitions definition from the executor and forwards them, with the
 * cancellation token and optional filter, unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage.Caching;

class FullTableCache : IFullTableCache
{
    readonly IRawFullTableCache rawFullTableCache;

    public FullTableCache(IRawFullTableCache rawFullTableCache)
    {
        this.rawFullTableCache = rawFullTableCache;
    }

    public async Task<IReadOnlyList<TModel>> Get<TModel, TKey>(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken, Func<TModel, bool>? filter = null)
        where TModel : class, ICanBeFullTableCached<TKey>
    {
        return await rawFullTableCache.Get<TModel, TKey>(queryExecutor.DbContext, queryExecutor.QueryContext.SpacePartitionsDefinition, cancellationToken, filter);
    }
}
