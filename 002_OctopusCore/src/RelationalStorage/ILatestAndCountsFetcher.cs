using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Overloads take one to seven type arguments. Every type argument must be a class that can be
    /// fully table cached.
    /// </summary>
    public interface ILatestAndCountsFetcher
    {
        /// <summary>
        /// In the tuple overloads, result elements follow the order of the type arguments. For
        /// example, the second element holds the result for T2.
        /// </summary>
        LatestAndCountsForPartitions<T> GetLatestAndCounts<T>(IOctopusQueryExecutor queryExecutor) where T : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts) GetLatestAndCounts<T1, T2>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts) GetLatestAndCounts<T1, T2, T3>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts) GetLatestAndCounts<T1, T2, T3, T4>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts) GetLatestAndCounts<T1, T2, T3, T4, T5>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts, LatestAndCountsForPartitions<T6> T6LatestAndCounts) GetLatestAndCounts<T1, T2, T3, T4, T5, T6>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts, LatestAndCountsForPartitions<T6> T6LatestAndCounts, LatestAndCountsForPartitions<T7> T7LatestAndCounts) GetLatestAndCounts<T1, T2, T3, T4, T5, T6, T7>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached where T7 : class, ICanBeFullTableCached;
    }
}
