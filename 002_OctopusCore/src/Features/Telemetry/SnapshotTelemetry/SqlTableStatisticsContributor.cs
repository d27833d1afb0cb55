/*
 * Reports each user table's row count, plus byte-length statistics of its JSON column where one
 * exists, as "sqlTableStatistics" snapshot telemetry, only when the
 * OCTOPUS__Telemetry__EnableSqlTableStatistics environment variable turns it on. Contribute first
 * reads the table list from the SQL Server catalog views, then runs one aggregate query per table.
 * ShouldCollectJsonStats picks both the select list and the record that reads the result, which
 * keeps the column order of the two aligned.
 */
using System.Data;
using System.Text;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public class SqlTableStatisticsContributor : ISnapshotTelemetryContributor
{
    private readonly IRawSqlQueryExecutor rawSqlQueryExecutor;
    private readonly IClock clock;
    private readonly ILogger logger;
    /// <summary>
    /// Lists user tables (type 'U') with their schema; the left join on a column named JSON gives
    /// has_json 1 when such a column exists, else 0.
    /// </summary>
    private const string GetTablesQuery = @"SELECT     o.[name], s.[name], CASE WHEN c.[object_id] IS NULL THEN 0 ELSE 1 END AS [has_json]
FROM       sys.objects AS o
INNER JOIN sys.schemas AS s ON o.[schema_id] = s.[schema_id]
LEFT JOIN  sys.columns AS c ON o.[object_id] = c.[object_id] AND c.[name] = 'JSON'
WHERE      o.[type] = 'U'";

    public SqlTableStatisticsContributor(IRawSqlQueryExecutor rawSqlQueryExecutor, IClock clock, ILogger logger)
    {
        this.rawSqlQueryExecutor = rawSqlQueryExecutor;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
    {
        // The variable defaults to false when absent, and the empty array then contributes
        // nothing.
        if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableSqlTableStatistics", false))
        {
            logger.Verbose("SQL table statistics contributor is disabled");
            return [];
        }
        
        // Add a warning if this takes >10s as it probably shouldn't be.
        using var op = logger.BeginTimedOperation("Collecting SQL Table Telemetry")
            .WithWarningDuration(TimeSpan.FromSeconds(10));
        
        var tables = new List<Table>();
        await rawSqlQueryExecutor.ExecuteReaderAsync(GetTablesQuery, cancellationToken, reader =>
        {
            while (reader.Read())
            {
                var name = reader.GetString(0);
                var schema = reader.GetString(1);
                var hasJsonColumn = reader.GetInt32(2) == 1;

                tables.Add(new Table(name, schema, hasJsonColumn));
            }
        });

        var telemetry = new List<SnapshotTelemetryInstance>();
        foreach (var table in tables)
        {
            // Column positions must match TableTelemetryWithJson.Load: 0 count, 1 min, 2 max, 3
            // average, 4 standard deviation of the JSON byte length.
            var query = ShouldCollectJsonStats(table) ? "COUNT_BIG(*), MIN(DATALENGTH([JSON])), MAX(DATALENGTH([JSON])), AVG(DATALENGTH([JSON])), STDEV(DATALENGTH([JSON]))" : "COUNT_BIG(*)";
            
            // Doubling any ] keeps the names valid inside bracketed identifiers, e.g. a table
            // named a]b becomes [a]]b].
            await rawSqlQueryExecutor.ExecuteReaderAsync($"SELECT {query} FROM [{table.Schema.Replace("]", "]]")}].[{table.Name.Replace("]", "]]")}]", cancellationToken, reader =>
            {
                while (reader.Read())
                {
                    // An aggregate without GROUP BY returns one row, so each table normally yields
                    // one instance, timestamped in UTC when read.
                    telemetry.Add(new SnapshotTelemetryInstance(
                        "sqlTableStatistics",
                        CreateTelemetryData(table, reader),
                        clock.GetUtcTime().ToUnixTimeMilliseconds()
                    ));
                }
            });
        }

        op.Complete();
        return telemetry.ToArray();
    }

    // The Event table have very high JSON statistics and telemetry isn't informative when its recorded, so skip that table as a one-off.
    private static bool ShouldCollectJsonStats(Table table) => table is { HasJson: true } and not { Name: "Event", Schema: "dbo" };

    private static object CreateTelemetryData(Table table, IDataReader reader)
    {
        return !ShouldCollectJsonStats(table) ? TableTelemetry.Load(table, reader) : TableTelemetryWithJson.Load(table, reader);
    }
    
    private record Table(string Name, string Schema, bool HasJson);

    private record TableTelemetry(string Name, string Schema, long RowCount)
    {
        public static TableTelemetry Load(Table table, IDataReader reader)
        {
            var rowCount = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
            return new TableTelemetry(table.Name, table.Schema, rowCount);
        }
    }

    private record TableTelemetryWithJson(
        string Name,
        string Schema,
        long RowCount,
        long MinJsonLength,
        long MaxJsonLength,
        long AvgJsonLength,
        double JsonStdDev)
    {
        public static TableTelemetryWithJson Load(Table table, IDataReader reader)
        {
            var rowCount = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
            // On an empty table MIN, MAX, AVG and STDEV are null, and these nulls become 0.
            var min = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
            var max = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
            var avg = reader.IsDBNull(3) ? 0 : reader.GetInt64(3);
            var stdDev = reader.IsDBNull(4) ? 0 : reader.GetDouble(4);

            return new TableTelemetryWithJson(table.Name, table.Schema, rowCount, min, max, avg, stdDev);
        }
    }
}
