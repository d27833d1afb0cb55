/*
 * Returns the cached rows of a cacheable model type through a query executor. The result can
 * optionally be narrowed by a predicate on the model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage
{
    public interface IFullTableCache
    {
        Task<IReadOnlyList<TModel>> Get<TModel, TKey>(IOctopusQueryExecutor queryExecutor,
            CancellationToken cancellationToken,
            Func<TModel, bool>? filter = null)
            where TModel : class, ICanBeFullTableCached<TKey>;
    }
}
