/*
 * Returns the cached rows of one, two or three cacheable model types for the given space
 * partitions. Rows are read through the database context that is passed in, not through a query
 * executor. Only the single-type form accepts a filter. The two-type and three-type forms return a
 * tuple whose items t1, t2 and t3 follow the order of the type arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public interface IRawFullTableCache
    {
        /// <summary>
        /// The filter defaults to null, so callers can leave it out.
        /// </summary>
        Task<IReadOnlyList<TModel>> Get<TModel, TKey>(
            OctopusDbContext dbContext,
            SpacePartitionsDefinition partitions,
            CancellationToken cancellationToken,
            Func<TModel, bool>? filter = null)
            where TModel : class, ICanBeFullTableCached<TKey>;

        /// <summary>
        /// Each model type is paired with its key type, so this form takes four type arguments.
        /// </summary>
        Task<(IReadOnlyList<T1Model> t1,
                IReadOnlyList<T2Model> t2)>
            Get<T1Model, T1Key, T2Model, T2Key>(OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken)
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>;

        /// <summary>
        /// The three-type form takes six type arguments and has no filter parameter.
        /// </summary>
        Task<(IReadOnlyList<T1Model> t1,
                IReadOnlyList<T2Model> t2,
                IReadOnlyList<T3Model> t3)>
            Get<T1Model, T1Key, T2Model, T2Key, T3Model, T3Key>(OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken)
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>
            where T3Model : class, ICanBeFullTableCached<T3Key>;
    }
}
