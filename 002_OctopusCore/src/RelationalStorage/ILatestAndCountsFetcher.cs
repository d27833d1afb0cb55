/*
 * Fetches a LatestAndCountsForPartitions result for one or more document types that can be cached
 * as a full table. The overloads take from one to seven type arguments and return one result per
 * type, in a tuple in the same order as the type arguments. For example, GetLatestAndCounts<A,
 * B>(executor) returns (result for A, result for B). Every type argument must be a class
 * implementing ICanBeFullTableCached. The caller supplies the IOctopusQueryExecutor, so the
 * queries run on whatever executor it passes in.
 */
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// The arity of each overload is the only difference between them. Callers needing more than
    /// seven types must combine several calls.
    /// </summary>
    public interface ILatestAndCountsFetcher
    {
        /// <summary>
        /// The single-type form returns its result directly, not inside a tuple. Each larger
        /// overload adds one more type parameter with the same constraints.
        /// </summary>
        LatestAndCountsForPartitions<T> GetLatestAndCounts<T>(IOctopusQueryExecutor queryExecutor) where T : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>) GetLatestAndCounts<T1, T2>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>, LatestAndCountsForPartitions<T3>) GetLatestAndCounts<T1, T2, T3>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>, LatestAndCountsForPartitions<T3>, LatestAndCountsForPartitions<T4>) GetLatestAndCounts<T1, T2, T3, T4>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>, LatestAndCountsForPartitions<T3>, LatestAndCountsForPartitions<T4>, LatestAndCountsForPartitions<T5>) GetLatestAndCounts<T1, T2, T3, T4, T5>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>, LatestAndCountsForPartitions<T3>, LatestAndCountsForPartitions<T4>, LatestAndCountsForPartitions<T5>, LatestAndCountsForPartitions<T6>) GetLatestAndCounts<T1, T2, T3, T4, T5, T6>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached;
        (LatestAndCountsForPartitions<T1>, LatestAndCountsForPartitions<T2>, LatestAndCountsForPartitions<T3>, LatestAndCountsForPartitions<T4>, LatestAndCountsForPartitions<T5>, LatestAndCountsForPartitions<T6>, LatestAndCountsForPartitions<T7>) GetLatestAndCounts<T1, T2, T3, T4, T5, T6, T7>(IOctopusQueryExecutor queryExecutor) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached where T7 : class, ICanBeFullTableCached;
    }
}
