/*
 * Reports the reserved storage of each database table in kilobytes, as metric measurements tagged
 * with table and schema. Reserved page counts come from SQL Server partition statistics through a
 * read-uncommitted raw query. The result list is cached for one minute, so collections within that
 * minute reuse the same numbers.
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

public class DatabaseTableSizeMetricRecorder : IDatabaseTableSizeMetricRecorder
{
    private readonly IRawRelationalStore store;
    private readonly IMemoryCache cache;

    /// <summary>
    /// Unlike the row count query, this sums every index partition that has reserved pages, so a
    /// table's figure includes its nonclustered indexes.
    /// </summary>
    private const string GetDatabaseTableSizeQuery =
        @"select obj.name as tableName,
        schema_name(schema_id) as schemaName,
        sum(reserved_page_count) as metricValue
from sys.dm_db_partition_stats part,
        sys.objects obj
where part.object_id = obj.object_id
and reserved_page_count > 0
GROUP BY obj.name, obj.schema_id
having sum(reserved_page_count) > 625 or (schema_name(obj.schema_id) = 'Executions' and SUM(row_count) > 0)";
    private const string CacheKey = "DatabaseTableSizeMetrics";

    private static readonly TimeSpan TableSizeCacheExpiry = TimeSpan.FromMinutes(1);
    
    public DatabaseTableSizeMetricRecorder(IRawRelationalStore store, IMemoryCache cache)
    {
        this.store = store;
        this.cache = cache;
    }

    public IEnumerable<Measurement<long>>? GetTableSize()
    {
        return GetCurrentTableSizeMetrics()?.Select(metric =>
            new Measurement<long>(metric.MetricValue * 8,
            [
                new KeyValuePair<string, object?>("table", metric.TableName),
                new KeyValuePair<string, object?>("schema", metric.SchemaName)
            ])) ?? Array.Empty<Measurement<long>>();
    }

    private IEnumerable<TableMetric> GetDatabaseTableSizeMetrics()
    {
        using var transaction = store.BeginTransaction("GetDatabaseTableSizeMetrics", IsolationLevel.ReadUncommitted);
        // ToList materialises the rows while the transaction is still open.
        return transaction.DbContext.Database.SqlQueryRaw<TableMetric>(GetDatabaseTableSizeQuery).ToList();
    }

    private List<TableMetric>? GetCurrentTableSizeMetrics()
    {
        return cache.GetOrCreate(CacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TableSizeCacheExpiry;
            return GetDatabaseTableSizeMetrics().ToList();
        });
    }
}
