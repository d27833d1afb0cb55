/*
 * Reports the number of audit event rows by reading SQL Server partition metadata through a raw
 * scalar query, instead of counting the table itself.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class EventCountCollector : ISystemTelemetryCollector
    {
        private readonly IRawSqlQueryExecutor rawSqlQueryExecutor;

        public EventCountCollector(IRawSqlQueryExecutor rawSqlQueryExecutor)
        {
            this.rawSqlQueryExecutor = rawSqlQueryExecutor;
        }

        public string TelemetryKey => "totalauditevents";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            // Sums the row counts of the clustered index (index_id 1) partitions of dbo.Event. A
            // table spread over 3 partitions of 100 rows each reports 300, and no data pages are
            // scanned.
            var count = await rawSqlQueryExecutor.ExecuteScalarAsync<long>(@"SELECT 
                    SUM(p.rows) 
                    FROM sys.partitions AS p
                    INNER JOIN sys.tables AS t ON p.[object_id] = t.[object_id]
                    INNER JOIN sys.schemas AS s ON s.[schema_id] = t.[schema_id]
                    WHERE t.name = 'Event'
                    AND s.name = 'dbo'
                    AND p.index_id = 1", cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }
    }
}
