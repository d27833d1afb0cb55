/*
 * Reports SQL Server CPU figures and the configured connection pool maximum as one
 * ServerConfiguration.SqlServer instance. Unless its environment flag disables it, a failure while
 * querying does not stop it returning that instance. The failure is logged and any values added
 * before it are kept, so the data may be partial or empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SqlServerContributor : ISnapshotTelemetryContributor
    {
        readonly IRawSqlQueryExecutor rawSqlQueryExecutor;
        readonly ISqlConnectionMaxPoolSizeProvider maxPoolSizeProvider;
        readonly ILogger logger;
        readonly IClock clock;

        /// <summary>
        /// Returns one row of four integer columns. The reader below reads them by position, so
        /// reordering the SELECT changes which value lands under which key. Physical_Core_Count is
        /// cpu_count divided by hyperthread_ratio, for example 16 / 2 = 8.
        /// </summary>
        const string GetSqlCoresQuery = @"SELECT
    cpu_count AS [Logical_CPU_Count],
    hyperthread_ratio AS [Hyperthread_Ratio],
    cpu_count / hyperthread_ratio AS [Physical_Core_Count],
    scheduler_count AS [Visible_Schedulers]
FROM sys.dm_os_sys_info;";

        public SqlServerContributor(IRawSqlQueryExecutor rawSqlQueryExecutor, ISqlConnectionMaxPoolSizeProvider maxPoolSizeProvider, IClock clock, ILogger logger)
        {
            this.rawSqlQueryExecutor = rawSqlQueryExecutor;
            this.maxPoolSizeProvider = maxPoolSizeProvider;
            this.logger = logger;
            this.clock = clock;
        }


        public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
        {
            if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableSqlServerCoreTelemetry", true))
            {
                logger.Verbose("SQL Server core count contributor is disabled");
                // Task.FromResult is awaited only to return the empty array from the async method.
                return await Task.FromResult(Array.Empty<SnapshotTelemetryInstance>());
            }

            using var op = logger.BeginTimedOperation("Collecting SQL server core count snapshot telemetry").WithWarningDuration(TimeSpan.FromSeconds(10));

            var vals = new List<KeyValuePair<string, int>>();
            try
            {
                await rawSqlQueryExecutor.ExecuteReaderAsync(GetSqlCoresQuery, cancellationToken, reader =>
                    {
                        // Only the first row is read; this view yields a single row.
                        reader.Read();
                        vals.Add(new KeyValuePair<string, int>("SQLServerLogicalCpuCount", reader.GetInt32(0)));
                        vals.Add(new KeyValuePair<string, int>("SQLServerHyperthreadRatio", reader.GetInt32(1)));
                        vals.Add(new KeyValuePair<string, int>("SQLServerSchedulerCount", reader.GetInt32(3)));
                    }
                );
                // The pool size is added only after the query succeeds, so a query failure drops
                // it too.
                vals.Add(new KeyValuePair<string, int>("SQLServerConnectionPoolSize", maxPoolSizeProvider.GetMaxPoolSize()));
            }
            catch (Exception ex)
            {
                logger.Information(ex, "Could not get SQL Server snapshot telemetry");
            }

            var telemetryInstance = new SnapshotTelemetryInstance("ServerConfiguration.SqlServer", vals, clock.GetUtcTime().ToUnixTimeMilliseconds());

            return new[] { telemetryInstance };
        }
    }
}
