using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Model.SqlMaintenance;
using Octopus.Core.RelationalStorage;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Infrastructure.SqlMaintenance
{
    /// <summary>
    /// Runs the raw SQL used to find fragmented indexes and rebuild them.
    /// </summary>
    public class SqlMaintenanceQueries : ISqlMaintenanceQueries
    {
        private readonly IRawSqlQueryExecutor rawSqlQueryExecutor;
        private readonly ILogger logger;

        // Online reindexing is a feature that was introduced in SQL Server 2012 (11.x) and is available in Enterprise, Developer, and Evaluation editions.
        /* Versions and Editions:
            Supports online reindexing: 
                SQL Server 2012 (11.x) in Enterprise, Developer, and Evaluation editions.
                SQL Server 2014 (12.x) in Enterprise, Developer, and Evaluation editions.
                SQL Server 2016 (13.x) in Enterprise, Developer, and Evaluation editions.
                SQL Server 2017 (14.x) in Enterprise, Developer, and Evaluation editions.
                SQL Server 2019 (15.x) in Enterprise, Developer, and Evaluation editions.
                SQL Server 2022 (16.x) in Enterprise, Developer, and Evaluation editions.
            Supports resumable reindexing (SQL Server 2017 14.x or later)
            
            Some editions of SQL Server do not support online reindexing. It is not supported in Standard, Web, Express, and Compact editions.
            
          This means we cannot support online reindexing for SQL Server LocalDB or any SQL Server version older than 2012.

         References:
            https://learn.microsoft.com/en-us/sql/get-started/editions-and-components-of-sql-server-version-15?view=sql-server-ver15#installing-different-editions
            https://learn.microsoft.com/en-us/sql/relational-databases/indexes/guidelines-for-online-index-operations?view=sql-server-ver15
            https://learn.microsoft.com/en-us/sql/relational-databases/indexes/perform-index-operations-online?view=sql-server-ver15
            https://learn.microsoft.com/en-us/sql/relational-databases/indexes/guidelines-for-performing-resumable-online-index-operations?view=sql-server-ver15
         */

        // LIMITED is the fastest mode, but doesn't scan child pages, so errors on the underlying page might not be detected.
        // https://learn.microsoft.com/en-us/sql/relational-databases/system-dynamic-management-views/sys-dm-db-index-physical-stats-transact-sql?view=sql-server-ver15
        private const string IndexPhysicalStatsMode = "LIMITED";

        // We are only interested in the main/in-row data. Anything else can be corrected automatically by the system recovery methods. 
        // Lob checks can be relatively expensive.
        private const string IndexPhysicalStatsAllocUnitTypeDesc = "IN_ROW_DATA";

        public SqlMaintenanceQueries(IRawSqlQueryExecutor rawSqlQueryExecutor, ILogger logger)
        {
            this.rawSqlQueryExecutor = rawSqlQueryExecutor;
            this.logger = logger;
        }

        /// <summary>
        /// Builds and runs ALTER INDEX ... REBUILD; the resumable flag is accepted but adds nothing
        /// to the statement.
        /// </summary>
        public async Task RebuildIndex(IndexDefinition indexDefinition, CancellationToken cancellationToken, bool resumable, bool online)
        {
            var onlineParams = string.Empty;

            if (online)
            {
                // With ONLINE, the rebuild waits at low priority for up to 10 minutes for its
                // locks and then cancels itself rather than killing blocking sessions.
                onlineParams += ", ONLINE = ON (WAIT_AT_LOW_PRIORITY (MAX_DURATION = 10 MINUTES, ABORT_AFTER_WAIT = SELF))";

                // RESUMABLE could be a valid option in future improvements, but we would need to:
                // Resume the process periodically, and or,
                // Abort/fail the process after a certain amount of time.
                // Not doing this would just leave hanging indexes that wouldn't get defragmented or rebuilt by the system later.
            }

            // Used only to quote the index name as a bracketed identifier; the table name is
            // inserted as its own text.
            var sqlCommandChecker = new SqlCommandBuilder();

            // DEADLOCK_PRIORITY LOW makes this session the deadlock victim instead of application
            // work. FILLFACTOR 100 packs pages full.
            var indexRebuildSql = $@"
            SET DEADLOCK_PRIORITY LOW
            ALTER INDEX {sqlCommandChecker.QuoteIdentifier(indexDefinition.IndexName)} ON {indexDefinition.Table} 
            REBUILD WITH (FILLFACTOR = 100, STATISTICS_NORECOMPUTE = OFF{onlineParams})";

            // Rebuilds on large tables can run long, hence the four-hour timeout.
            await rawSqlQueryExecutor.ExecuteNonQueryAsync(
                indexRebuildSql,
                cancellationToken,
                commandTimeout: TimeSpan.FromHours(4)
            );
        }

        /// <summary>
        /// Returns 0 when no index matches the name in that schema, since indexId keeps its initial
        /// value.
        /// </summary>
        public async Task<int> GetIndexId(string indexName, string schemaName, CancellationToken cancellationToken)
        {
            var indexId = 0;

            // Checking the schema as well as the index name, and passing both as parameters, prevents injection on indexName.
            var sql = @"SELECT idx.index_id FROM sys.indexes idx
                                        INNER JOIN sys.tables as tbl ON idx.object_id = tbl.object_id
                                        WHERE idx.Name = @indexName AND SCHEMA_NAME (tbl.schema_id) = @schemaName";

            await rawSqlQueryExecutor.ExecuteReaderAsync(
                sql,
                cancellationToken,
                reader =>
                {
                    // Only the first row is read; name plus schema is expected to match at most
                    // one index.
                    if (reader.Read())
                        indexId = reader.GetInt32(0);
                },
                new Dictionary<string, object>
                {
                    {"schemaName", schemaName},
                    {"indexName", indexName}
                },
                commandTimeout: TimeSpan.FromMinutes(1)
            );

            return indexId;
        }

        /// <summary>
        /// Returns ("", 0, 0) when no index matches, because the tuple keeps its initial values.
        /// </summary>
        async Task<(string IndexName, int ObjectId, int IndexId)> GetIndex(string indexName, string schemaName, CancellationToken cancellationToken)
        {
            var index = ("", 0, 0);

            var sql = @"SELECT idx.Name, idx.object_id as ObjectId, idx.index_id as IndexId FROM sys.indexes idx
                                        INNER JOIN sys.tables as tbl ON idx.object_id = tbl.object_id
                                        WHERE idx.Name = @indexName AND SCHEMA_NAME (tbl.schema_id) = @schemaName";

            await rawSqlQueryExecutor.ExecuteReaderAsync(
                sql,
                cancellationToken,
                reader =>
                {
                    if (reader.Read())
                    {
                        index.Item1 = reader.GetString(0);
                        index.Item2 = reader.GetInt32(1);
                        index.Item3 = reader.GetInt32(2);
                    }
                },
                new Dictionary<string, object>
                {
                    {"schemaName", schemaName},
                    {"indexName", indexName}
                },
                commandTimeout: TimeSpan.FromMinutes(1)
            );

            return index;
        }

        /// <summary>
        /// Reports fragmentation of the in-row data only, using the LIMITED scan mode.
        /// </summary>
        public async Task<double> GetIndexFragmentationLevel(string indexName, string schemaName, CancellationToken cancellationToken)
        {
            using var timedOperation = logger.BeginTimedOperation("Getting index fragmentation level for {SchemaName}.{IndexName}", schemaName, indexName).WithLogEventLevel(LogEventLevel.Verbose);

            // If the index is not found, object id and index id are 0 and the result stays 0.0.
            var result = await GetIndex(indexName, schemaName, cancellationToken);
            var internalFragmentationLevel = 0.0;
            var sql = @"SELECT ps.avg_fragmentation_in_percent
                    FROM sys.dm_db_index_physical_stats(DB_ID(), @objectId, @indexId, NULL, @mode) as ps
                    WHERE ps.alloc_unit_type_desc=@typeDesc";

            await rawSqlQueryExecutor.ExecuteReaderAsync(
                sql,
                cancellationToken,
                reader =>
                {
                    // Only the first row is read; a partitioned index can yield one row per
                    // partition.
                    if (reader.Read())
                        internalFragmentationLevel = reader.GetDouble(0);
                },
                new Dictionary<string, object>
                {
                    {"objectId", result.ObjectId},
                    {"indexId", result.IndexId},
                    {"mode", IndexPhysicalStatsMode},
                    {"typeDesc", IndexPhysicalStatsAllocUnitTypeDesc}
                },
                commandTimeout: TimeSpan.FromMinutes(5)
            );

            // Complete is reached only on success, so a failed query is not logged as a completed
            // timed operation.
            timedOperation.Complete(null);
            return internalFragmentationLevel;
        }

        /// <summary>
        /// Lists every index on user tables with its in-row fragmentation and used page count, with
        /// no threshold applied here; filtering is left to the caller.
        /// </summary>
        public async Task<ICollection<IndexToRebuild>> GetAllRebuildableIndexes(CancellationToken cancellationToken)
        {
            var rebuildableIndexes = new List<IndexToRebuild>();

            // The SQL queries the system tables and catalogs of sql server for stats and index information related to the problem.
            // - We join SchemaName because you can have tables with the same name in different schemas, and we need to be able to target the correct one.
            // example inner join: INNER JOIN sys.schemas as sc ON sc.schema_id = tbl.schema_id
            //
            // We also currently only consider the indexes based on the amoung of fragmentation caused by the actual index pages inside the clustered index leaf node.
            // Other LOB (Large object) or overflow pages are typically smaller and are automatically corrected by the system periodically.
            //
            // Based on https://learn.microsoft.com/en-us/sql/relational-databases/indexes/reorganize-and-rebuild-indexes
            // Indexes are highly fragmented if their avg_fragmentation_in_percent value is >30%.
            // Indexes are generally fragmented if their avg_fragmentation_in_percent value is >5% and <=30%.
            var sql = @"SELECT 
	                ix.[name] as [IndexName],
	                tbl.[name] as [TableName],
	                sc.[name] as [SchemaName],
	                pst.[avg_fragmentation_in_percent],
	                ps.[used_page_count]
                FROM sys.indexes as ix
                INNER JOIN sys.tables as tbl ON tbl.object_id=ix.object_id
                INNER JOIN sys.schemas as sc ON sc.schema_id = tbl.schema_id
                INNER JOIN sys.dm_db_partition_stats as ps ON ps.object_id=tbl.object_id AND ps.index_id=ix.index_id
                INNER JOIN sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL , @mode) as pst ON pst.object_id=tbl.object_id AND pst.index_id = ix.index_id AND pst.alloc_unit_type_desc = @typeDesc
                WHERE tbl.[type] = 'U'
                AND ix.index_id > 0";

            // Scanning physical stats for the whole database can be slow, hence the four-hour
            // timeout.
            await rawSqlQueryExecutor.ExecuteReaderAsync(
                sql,
                cancellationToken,
                reader =>
                {
                    while (reader.Read())
                    {
                        // Columns are read by position, so this order must match the SELECT list.
                        var cols = 0;
                        // [IndexName], [TableName], [SchemaName],
                        var indexName = reader.GetString(cols++);
                        var tableName = reader.GetString(cols++);
                        var schemaName = reader.GetString(cols++);
                        // [avg_fragmentation_in_percent], [used_page_count]
                        var avgFragmentationInPercent = reader.GetDouble(cols++);
                        // used_page_count is bigint in SQL Server, so it is read as Int64.
                        var usedPageCount = reader.GetInt64(cols);

                        var indexToRebuild = new IndexToRebuild(new IndexDefinition(new DatabaseTable(schemaName, tableName), indexName), avgFragmentationInPercent, usedPageCount);
                        rebuildableIndexes.Add(indexToRebuild);
                    }
                },
                new Dictionary<string, object>
                {
                    {"mode", IndexPhysicalStatsMode},
                    {"typeDesc", IndexPhysicalStatsAllocUnitTypeDesc}
                },
                commandTimeout: TimeSpan.FromHours(4)
            );

            return rebuildableIndexes;
        }
    }
}
