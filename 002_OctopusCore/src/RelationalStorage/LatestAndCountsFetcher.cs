/*
 * Reports, for each requested model type and each space partition it lives in, the highest
 * DataVersion and the row count, fetching all of them in one combined query.
 * GetLatestAndCountQuery builds one aggregate query per partition and tags each row with its table
 * name and partition id. UnionQueries joins the queries with Union, streams the rows and groups
 * them by table name, then turns each name back into a type through tableNamesMap.
 * LatestAndCountsForPartitions then indexes one type's rows by partition. tableNamesMap must hold
 * every table name before grouping, and argument evaluation order guarantees this.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Core.Model.Environments;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public class LatestAndCountsFetcher : ILatestAndCountsFetcher
    {
        readonly IRawRelationalStore store;
        /// <summary>
        /// Maps each table name to its model type. GetTableName fills it and grouping reads it; it
        /// lives for the whole instance, and as a concurrent dictionary it can be written by
        /// concurrent calls.
        /// </summary>
        readonly ConcurrentDictionary<string, Type> tableNamesMap = new ConcurrentDictionary<string, Type>();

        public LatestAndCountsFetcher(IRawRelationalStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Sends one type's partition queries through UnionQueries, so the single-type path matches
        /// the tuple overloads and runs as one unioned query.
        /// </summary>
        public LatestAndCountsForPartitions<T> GetLatestAndCounts<T>(IOctopusQueryExecutor queryExecutor) where T : class, ICanBeFullTableCached
        {
            return new LatestAndCountsForPartitions<T>(UnionQueries(GetLatestAndCountQuery<T>(queryExecutor)));
        }

        /// <summary>
        /// Each tuple overload evaluates every GetLatestAndCountQuery argument first, which
        /// registers each table name, then runs a single unioned query. Every tuple element wraps
        /// the same result dictionary and picks out its own type.
        /// </summary>
        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts) GetLatestAndCounts<T1, T2>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor)
            );

            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults));
        }

        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts) GetLatestAndCounts<T1, T2, T3>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor),
                GetLatestAndCountQuery<T3>(queryExecutor)
            );
            
            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults), new LatestAndCountsForPartitions<T3>(queryResults));
        }

        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts) GetLatestAndCounts<T1, T2, T3, T4>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor),
                GetLatestAndCountQuery<T3>(queryExecutor),
                GetLatestAndCountQuery<T4>(queryExecutor)
            );
            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults), new LatestAndCountsForPartitions<T3>(queryResults), new LatestAndCountsForPartitions<T4>(queryResults));
        }

        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts)
            GetLatestAndCounts<T1, T2, T3, T4, T5>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor),
                GetLatestAndCountQuery<T3>(queryExecutor),
                GetLatestAndCountQuery<T4>(queryExecutor),
                GetLatestAndCountQuery<T5>(queryExecutor)
            );
            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults), new LatestAndCountsForPartitions<T3>(queryResults), new LatestAndCountsForPartitions<T4>(queryResults), new LatestAndCountsForPartitions<T5>(queryResults));
        }

        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts, LatestAndCountsForPartitions<T6> T6LatestAndCounts)
            GetLatestAndCounts<T1, T2, T3, T4, T5, T6>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
            where T6 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor),
                GetLatestAndCountQuery<T3>(queryExecutor),
                GetLatestAndCountQuery<T4>(queryExecutor),
                GetLatestAndCountQuery<T5>(queryExecutor),
                GetLatestAndCountQuery<T6>(queryExecutor)
            );
            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults), new LatestAndCountsForPartitions<T3>(queryResults), new LatestAndCountsForPartitions<T4>(queryResults), new LatestAndCountsForPartitions<T5>(queryResults), new LatestAndCountsForPartitions<T6>(queryResults));
        }

        public (LatestAndCountsForPartitions<T1> T1LatestAndCounts, LatestAndCountsForPartitions<T2> T2LatestAndCounts, LatestAndCountsForPartitions<T3> T3LatestAndCounts, LatestAndCountsForPartitions<T4> T4LatestAndCounts, LatestAndCountsForPartitions<T5> T5LatestAndCounts, LatestAndCountsForPartitions<T6> T6LatestAndCounts, LatestAndCountsForPartitions<T7> T7LatestAndCounts)
            GetLatestAndCounts<T1, T2, T3, T4, T5, T6, T7>(IOctopusQueryExecutor queryExecutor)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
            where T6 : class, ICanBeFullTableCached
            where T7 : class, ICanBeFullTableCached
        {
            var queryResults = UnionQueries(
                GetLatestAndCountQuery<T1>(queryExecutor),
                GetLatestAndCountQuery<T2>(queryExecutor),
                GetLatestAndCountQuery<T3>(queryExecutor),
                GetLatestAndCountQuery<T4>(queryExecutor),
                GetLatestAndCountQuery<T5>(queryExecutor),
                GetLatestAndCountQuery<T6>(queryExecutor),
                GetLatestAndCountQuery<T7>(queryExecutor)
            );
            return (new LatestAndCountsForPartitions<T1>(queryResults), new LatestAndCountsForPartitions<T2>(queryResults), new LatestAndCountsForPartitions<T3>(queryResults), new LatestAndCountsForPartitions<T4>(queryResults), new LatestAndCountsForPartitions<T5>(queryResults), new LatestAndCountsForPartitions<T6>(queryResults), new LatestAndCountsForPartitions<T7>(queryResults));
        }

        /// <summary>
        /// Builds one query per space partition that ModelSpacePartitions assigns to TModel, each
        /// shaped as LatestAndCountForTablePartition. The Select is deferred, so builders are
        /// created only when UnionQueries enumerates them.
        /// </summary>
        IEnumerable<IQueryBuilder<LatestAndCountForTablePartition>> GetLatestAndCountQuery<TModel>(IOctopusQueryExecutor trn) where TModel : class, ICanBeFullTableCached
        {
            // Resolved eagerly, outside the deferred Select, so the table-to-type entry exists
            // before UnionQueries groups rows. It also throws at this point for an unmapped type.
            var tableName = GetTableName(typeof(TModel));

            return new ModelSpacePartitions(trn.QueryContext.AllSpacePartitions).AllFor(typeof(TModel))
                .Select(partition =>
                    {
                        // Each query is limited to one partition and computes the four columns
                        // LatestAndCountForTableMap reads. Latest is MAX([DataVersion]), which is
                        // NULL when no rows match. Count is COUNT(*). TableName is the table name
                        // as a quoted literal. PartitionId is the quoted space id for a space
                        // partition or SQL null for the system partition. For example, a partition
                        // for Spaces-1 yields PartitionId 'Spaces-1', the key
                        // LatestAndCountsForPartitions later looks up.
                        var query = trn.AsUserWithAllPermissions()
                            .ForSpacePartitions(partition)
                            .TableQuery<TModel>()
                            .CalculatedColumn("MAX([DataVersion])", "Latest")
                            .CalculatedColumn("COUNT(*)", "Count")
                            .CalculatedColumn("'" + tableName + "'", "TableName")
                            .CalculatedColumn(
                                partition.Visit(
                                    s => "'" + s.Space.Id + "'",
                                    _ => "null"
                                ),
                                "PartitionId"
                            )
                            .AsType<LatestAndCountForTablePartition>();
                        return query;
                    }
                );
        }

        /// <summary>
        /// Looks up the store's mapping for the type and throws when none exists. It records the
        /// mapping's table name against the type, overwriting any earlier entry for that name.
        /// </summary>
        string GetTableName(Type t)
        {
            var mappings = store.GetMappingFor(t);
            if (mappings == null)
            {
                throw new System.Exception("Could not find database mapping for type " + t.Name);
            }

            tableNamesMap[mappings.TableName] = t;
            return mappings.TableName;
        }

        /// <summary>
        /// Flattens the per-type partition queries and folds them pairwise with Union into one
        /// query. Aggregate without a seed throws InvalidOperationException when there are no
        /// partition queries at all. Rows are ordered by Count, streamed, grouped by the TableName
        /// column and keyed by the type registered for that name.
        /// </summary>
        Dictionary<Type, IEnumerable<LatestAndCountForTablePartition>> UnionQueries(params IEnumerable<IQueryBuilder<LatestAndCountForTablePartition>>[] latestAndCountQueries)
        {
            return latestAndCountQueries.SelectMany(q => q)
                .Aggregate((c, n) => c.Union(n)).OrderBy(lac => lac.Count).Stream()
                .GroupBy(r => r.TableName)
                .ToDictionary(g => tableNamesMap[g.Key], g => g.AsEnumerable());
        }
    }
}
