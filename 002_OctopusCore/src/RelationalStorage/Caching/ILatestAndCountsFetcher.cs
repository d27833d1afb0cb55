/*
 * Declares an internal fetcher that reads latest-and-count data for one, two or three cacheable
 * model types in the given space partitions, through a single database context. The overloads
 * differ only in how many model types they cover. Each model type is paired with its key type, and
 * the multi-type forms return a named tuple in the same order as the type arguments.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage.Caching
{
    internal interface ILatestAndCountsFetcher
    {
        /// <summary>
        /// Single-type form. TModel must be a class that can be full-table cached under key type
        /// TKey.
        /// </summary>
        Task<LatestAndCountsForPartitions<TModel>> GetLatestAndCounts<TModel, TKey>(OctopusDbContext dbContext,
            SpacePartitionsDefinition partitions,
            CancellationToken cancellationToken)
            where TModel : class, ICanBeFullTableCached<TKey>;

        /// <summary>
        /// The two-type form takes four type arguments. FirstQueryLatestAndCounts is for T1Model
        /// and SecondQueryLatestAndCounts is for T2Model.
        /// </summary>
        Task<(LatestAndCountsForPartitions<T1Model> FirstQueryLatestAndCounts, LatestAndCountsForPartitions<T2Model> SecondQueryLatestAndCounts)>
            GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key>(OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken)
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>;

        /// <summary>
        /// The three-type form adds ThirdQueryLatestAndCounts for T3Model.
        /// </summary>
        Task<(LatestAndCountsForPartitions<T1Model> FirstQueryLatestAndCounts,
            LatestAndCountsForPartitions<T2Model> SecondQueryLatestAndCounts,
            LatestAndCountsForPartitions<T3Model> ThirdQueryLatestAndCounts)>
            GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key, T3Model, T3Key>(OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken)
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>
            where T3Model : class, ICanBeFullTableCached<T3Key>;
    }
}
