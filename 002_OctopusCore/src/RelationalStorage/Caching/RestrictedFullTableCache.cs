/*
 * Wraps another full-table cache and narrows its output by the query executor's view rules. Get
 * fetches the table, with any filter applied by the inner cache, then passes the rows to
 * AssertCanViewAndRestrict and returns that method's result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage.Caching;

internal class RestrictedFullTableCache : IFullTableCache
{
    private readonly IFullTableCache innerCache;

    public RestrictedFullTableCache(IFullTableCache innerCache)
    {
        this.innerCache = innerCache;
    }

    private IReadOnlyList<TModel> Restrict<TModel, TKey>(IEnumerable<TModel> table, IOctopusQueryExecutor queryExecutor) where TModel : class, ICanBeFullTableCached<TKey>
    {
        // The returned list is whatever the executor produces from the full rows.
        return queryExecutor.AssertCanViewAndRestrict(table);
    }

    public async Task<IReadOnlyList<TModel>> Get<TModel, TKey>(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken, Func<TModel, bool>? filter = null) where TModel : class, ICanBeFullTableCached<TKey>
    {
        // The caller's filter is applied by the inner cache before restriction, so restriction
        // only sees rows that passed it.
        var fullTable = await innerCache.Get<TModel, TKey>(queryExecutor, cancellationToken, filter);
        return Restrict<TModel, TKey>(fullTable, queryExecutor);
    }
}
