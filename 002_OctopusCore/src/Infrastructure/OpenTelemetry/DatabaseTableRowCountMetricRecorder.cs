/*
 * Reports an approximate row count for each database table as metric measurements tagged with
 * table and schema. The counts come from a raw query over SQL Server partition statistics, run in
 * a read-uncommitted transaction. The result list is cached in memory for 30 minutes, so repeated
 * metric collections reuse one query result until it expires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Infrastructure.OpenTelemetry;

public class DatabaseTableRowCountMetricRecorder : IDatabaseTableRowCountRecorder
{
    private readonly IRawRelationalStore store;
    private readonly IMemoryCache cache;

    /// <summary>
    /// Only partitions of index 0 (heap) or 1 (clustered index) are summed, so each row is counted
    /// once rather than once per nonclustered index. A table is kept when it reserves more than 625
    /// pages, or when it is in the Executions schema and has any rows.
    /// </summary>
    private const string GetDatabaseTableRowCountQuery = @"select obj.name as tableName,
	schema_name(obj.schema_id) as schemaName,
	sum(part.row_count) as metricValue
from sys.dm_db_partition_stats part,
	sys.objects obj
	join sys.schemas s on s.schema_id = obj.schema_id
where part.object_id = obj.object_id
  and part.index_id in (0, 1)
GROUP BY obj.name, obj.schema_id
having sum(reserved_page_count) > 625 or (schema_name(obj.schema_id) = 'Executions' and SUM(row_count) > 0)";
    private const string CacheKey = "DatabaseTableRowCountMetrics";

    private static readonly TimeSpan TableRowCountCacheExpiry = TimeSpan.FromMinutes(30);

    public DatabaseTableRowCountMetricRecorder(IRawRelationalStore store, IMemoryCache cache)
    {
        this.store = store;
        this.cache = cache;
    }

    public IEnumerable<Measurement<long>>? GetTableRowCount()
    {
        return GetCurrentTableRowCountMetrics()?.Select(metric =>
            new Measurement<long>(metric.MetricValue,
            [
                new KeyValuePair<string, object?>("table", metric.TableName),
                new KeyValuePair<string, object?>("schema", metric.SchemaName)
            ])) ?? Array.Empty<Measurement<long>>();
    }

    private IEnumerable<TableMetric> GetDatabaseTableRowsMetrics()
    {
        using var transaction = store.BeginTransaction("GetDatabaseTableRowsMetrics", IsolationLevel.ReadUncommitted);
        // ToList runs the query before the using block disposes the transaction; returning the
        // deferred query would run it after disposal.
        return transaction.DbContext.Database.SqlQueryRaw<TableMetric>(GetDatabaseTableRowCountQuery).ToList();
    }

    private List<TableMetric>? GetCurrentTableRowCountMetrics()
    {
        return cache.GetOrCreate(CacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TableRowCountCacheExpiry;
            return GetDatabaseTableRowsMetrics().ToList();
        });
    }
}
