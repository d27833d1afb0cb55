/*
 * Fetches, for one to three cached model types, the latest data version, row count and a data
 * version sum per table and space, in one database round trip. Each model contributes at most one
 * raw SQL aggregate query, filtered to the requested space partitions. The queries are combined
 * with Union and executed, and the rows are mapped back to model types through
 * tableNameTypeMapper. That mapper is shared state: GenerateSql registers each table as its query
 * is built, and UnionQueries reads it once the rows come back. Every returned
 * LatestAndCountsForPartitions receives the same dictionary keyed by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.RelationalStorage.Caching
{
    internal class LatestAndCountsFetcher : ILatestAndCountsFetcher
    {
        /// <summary>
        /// Collects schema-and-table to type registrations across every call on this instance; one
        /// table can map to several types.
        /// </summary>
        private readonly TableNameTypeMapper tableNameTypeMapper = new TableNameTypeMapper();

        public async Task<LatestAndCountsForPartitions<TModel>> GetLatestAndCounts<TModel, TKey>(
            OctopusDbContext dbContext,
            SpacePartitionsDefinition partitions,
            CancellationToken cancellationToken)
            where TModel : class, ICanBeFullTableCached<TKey>
        {
            var latestAndCounts = await UnionQueries(
                cancellationToken,
                GetLatestAndCountQuery<TModel, TKey>(dbContext, partitions)
            );

            return new LatestAndCountsForPartitions<TModel>(latestAndCounts);
        }

        public async Task<(
            LatestAndCountsForPartitions<T1Model> FirstQueryLatestAndCounts,
            LatestAndCountsForPartitions<T2Model> SecondQueryLatestAndCounts
            )>
            GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key>(
                OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken
            )
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>
        {
            var latestAndCounts = await UnionQueries(
                cancellationToken,
                GetLatestAndCountQuery<T1Model, T1Key>(dbContext, partitions),
                GetLatestAndCountQuery<T2Model, T2Key>(dbContext, partitions)
            );

            // Both wrappers get the one shared dictionary built from the single union query.
            return
            (
                new LatestAndCountsForPartitions<T1Model>(latestAndCounts),
                new LatestAndCountsForPartitions<T2Model>(latestAndCounts)
            );
        }

        public async Task<(
            LatestAndCountsForPartitions<T1Model> FirstQueryLatestAndCounts,
            LatestAndCountsForPartitions<T2Model> SecondQueryLatestAndCounts,
            LatestAndCountsForPartitions<T3Model> ThirdQueryLatestAndCounts
            )>
            GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key, T3Model, T3Key>(
                OctopusDbContext dbContext,
                SpacePartitionsDefinition partitions,
                CancellationToken cancellationToken
            )
            where T1Model : class, ICanBeFullTableCached<T1Key>
            where T2Model : class, ICanBeFullTableCached<T2Key>
            where T3Model : class, ICanBeFullTableCached<T3Key>
        {
            var latestAndCounts = await UnionQueries(
                cancellationToken,
                GetLatestAndCountQuery<T1Model, T1Key>(dbContext, partitions),
                GetLatestAndCountQuery<T2Model, T2Key>(dbContext, partitions),
                GetLatestAndCountQuery<T3Model, T3Key>(dbContext, partitions)
            );

            return
            (
                new LatestAndCountsForPartitions<T1Model>(latestAndCounts),
                new LatestAndCountsForPartitions<T2Model>(latestAndCounts),
                new LatestAndCountsForPartitions<T3Model>(latestAndCounts)
            );
        }

        // We query a model's max data version and count for the requested space partitions.
        // The partition filter is applied directly to the FromSql expression.
        private IEnumerable<IQueryable<LatestAndCountForTablePartition>> GetLatestAndCountQuery<TModel, TKey>(
            OctopusDbContext dbContext,
            SpacePartitionsDefinition partitions
        ) where TModel : class, ICanBeFullTableCached<TKey>
        {
            // Yields nothing when no requested partition can hold rows of this model, so the model
            // adds no query to the union. For example, a space model under SpecificSpaces with an
            // empty id list is skipped.
            if (!AnyPartitionsFor<TModel>(partitions))
            {
                yield break;
            }

            var type = typeof(TModel);

            var partitionFilter = new SpacePartitionFilter<TModel>(partitions);

            var partitionFilterExpression = partitionFilter.FilterConditionExpression<LatestAndCountForTablePartition>();

            // Building the SQL also registers the table in tableNameTypeMapper, which the row
            // mapping in UnionQueries relies on.
            var sql = GenerateSql(type);
            var query = dbContext
                .Set<LatestAndCountForTablePartition>().FromSql(FormattableStringFactory.Create(sql))
                .Where(partitionFilterExpression);

            yield return query;
        }

        private bool AnyPartitionsFor<TModel>(SpacePartitionsDefinition partitions) where TModel : class
        {
            var type = typeof(TModel);

            // Models without a SpaceId are only queried when the system partition is requested.
            if (!type.IsSpaceModel())
            {
                return partitions.IncludeSystemPartition;
            }

            // For mixed scope models, a requested system partition alone is enough to need a
            // query.
            if (type.IsMixedScopeModel() && partitions.IncludeSystemPartition)
            {
                return true;
            }

            // Any space selection other than the three handled values throws
            // ArgumentOutOfRangeException.
            return partitions.SpaceSelection switch
            {
                SpaceSelection.AllSpaces => true,
                SpaceSelection.DefaultSpace => true,
                SpaceSelection.SpecificSpaces => partitions.SpecificSpaceIds.Any(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private async Task<Dictionary<Type, IEnumerable<LatestAndCountForTablePartition>>> UnionQueries(
            CancellationToken cancellationToken,
            params IEnumerable<IQueryable<LatestAndCountForTablePartition>>[] latestAndCountQueries
        )
        {
            // This await completes immediately. The database query itself runs synchronously when
            // ToDictionary enumerates the AsEnumerable sequence.
            await Task.CompletedTask;

            // ToArray drives each iterator now, which runs AnyPartitionsFor and GenerateSql per
            // model. This fills the mapper before any row is mapped.
            var queries = latestAndCountQueries.SelectMany(q => q).ToArray();

            // With no queries an empty dictionary is returned, since Aggregate throws on an empty
            // sequence. With one query, Aggregate returns it unchanged; with three, it builds (q1
            // Union q2) Union q3 as one SQL statement. Union drops identical rows, and after
            // AsEnumerable the rows are sorted by ascending Count in memory. GroupBy keeps that
            // order within each type's sequence.
            return queries.None()
                ? new Dictionary<Type, IEnumerable<LatestAndCountForTablePartition>>()
                : queries
                    .Aggregate((q1, q2) => q1.Union(q2))
                    .AsEnumerable()
                    .OrderBy(lac => lac.Count)
                    //Multiple Entities can be backed by the same database table
                    //Eg Runbooks and GitRunbooks both lives in the runbook table
                    //To handle this scenario, we can map a table to all the types that can be stored in it.
                    //That gives us back tuples of Type -> Latest and Count
                    //By doing a SelectMany, we then create a tuple per type
                    //These tuples can then be grouped by the type and returned as a dictionary to allow easy lookups
                    .SelectMany(x => tableNameTypeMapper.GetTypes(x.Schema, x.TableName),
                        (x, t) => new { EntityType = t, Metadata = x })
                    .GroupBy(x => x.EntityType, x => x.Metadata)
                    .ToDictionary(g => g.Key, g => g.AsEnumerable());
        }

        // We want to avoid subqueries here, e.g. we want a result like
        // SELECT COUNT(*) AS [Count], MAX([DataVersion]) AS [Latest], ... FROM [schema].[Runbook] GROUP BY [SpaceId]
        // We have to wrap latest into MAX() since we want one value per group.
        private string GenerateSql(Type modelType)
        {
            var hasSpaceId = modelType.IsSpaceModel();

            var (schema, tableName) = TableName.ForWithSchema(modelType);

            // Registered under the same schema and table values that are emitted as literals
            // below, so each returned row can be traced back to this type.
            tableNameTypeMapper.Add(schema, tableName, modelType);

            var latestSql = "MAX([DataVersion]) AS [Latest]";
            var countSql = "COUNT(*) AS [Count]";
            // Each DataVersion is cast to bigint and reduced modulo 2147483647 before summing, so
            // 2147483650 adds 3. COALESCE turns the NULL that SUM gives over no rows into 0.
            var sumSql = "COALESCE(SUM(CAST(CAST([DataVersion] AS bigint) % 2147483647 AS bigint)), 0) AS [Sum]";
            // Schema and table name are emitted as string literals, so every row still names its
            // source table after the union.
            var schemaSql = $"'{schema}' AS [{nameof(LatestAndCountForTablePartition.Schema)}]";
            var tableNameSql = $"'{tableName}' AS [{nameof(LatestAndCountForTablePartition.TableName)}]";
            // Tables without a SpaceId still emit a SpaceId column, as NULL.
            var spaceIdSql = hasSpaceId ? "[SpaceId] AS [SpaceId]" : $"NULL AS [SpaceId]";

            // Every model's query uses this same column list in this order, which is what lets the
            // queries be combined with UNION.
            var sql = $"SELECT {countSql}, {latestSql}, {schemaSql}, {spaceIdSql}, {sumSql}, {tableNameSql}\n" +
                      $"FROM [{schema}].[{tableName}]";

            // Space tables give one row per SpaceId, and no rows when the table is empty. Without
            // GROUP BY, the aggregate returns exactly one row, with Count 0, Latest NULL and Sum 0
            // for an empty table.
            if (hasSpaceId)
            {
                sql += $" GROUP BY [SpaceId]";
            }

            return sql;
        }
    }
}
