/*
 * Gathers SQL Server CPU figures for snapshot telemetry by running one query against
 * sys.dm_os_sys_info. It turns the first row into named integer values and wraps them in a single
 * timestamped instance. An environment variable can switch collection off, and query failures are
 * logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public class SqlServerCoreContributor(IRawSqlQueryExecutor rawSqlQueryExecutor, IClock clock, ILogger logger) : ISnapshotTelemetryContributor
{
    const string GetSqlCoresQuery = "SELECT\n    cpu_count AS [Logical_CPU_Count],\n    hyperthread_ratio AS [Hyperthread_Ratio],\n    cpu_count / hyperthread_ratio AS [Physical_Core_Count],\n    scheduler_count AS [Visible_Schedulers]\nFROM sys.dm_os_sys_info;";

    public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
    {
        // When the variable is unset it defaults to true, so the contributor runs unless it is set
        // to false.
        if (!EnvironmentVariables.TryGetOrDefault<bool>("OCTOPUS__Telemetry__EnableSqlServerCoreTelemetry", true))
        {
            logger.Verbose("SQL Server core count contributor is disabled");
            return await Task.FromResult(Array.Empty<SnapshotTelemetryInstance>());
        }

        // The timed operation has a ten-second warning threshold, and the using declaration closes
        // the timing when the method returns.
        using var op = logger.BeginTimedOperation("Collecting SQL server core count snapshot telemetry").WithWarningDuration(TimeSpan.FromSeconds(10));

        var vals = new List<KeyValuePair<string, int>>();
        try
        {
            await rawSqlQueryExecutor.ExecuteReaderAsync(GetSqlCoresQuery, cancellationToken, dr =>
            {
                // Only the first row is read. Column ordinals follow the query's select list, so
                // index 3 is Visible_Schedulers and the Physical_Core_Count column at index 2 is
                // not collected.
                dr.Read();
                vals.Add(new KeyValuePair<string, int>("SQLServerLogicalCpuCount", dr.GetInt32(0)));
                vals.Add(new KeyValuePair<string, int>("SQLServerHyperthreadRatio", dr.GetInt32(1)));
                vals.Add(new KeyValuePair<string, int>("SQLServerSchedulerCount", dr.GetInt32(3)));
            });
        }
        catch (Exception ex)
        {
            // The exception is logged at Information level and swallowed, so the method still
            // returns a snapshot instance.
            logger.Information(ex, "Could not get SQL Server core counts telemetry");
        }

        // After a failure the instance holds only the values added before the exception, possibly
        // none. It is stamped with the clock's current UTC time in Unix milliseconds.
        var sqlServerInformationInstance = new SnapshotTelemetryInstance("ServerConfiguration.SqlServer", vals, clock.GetUtcTime().ToUnixTimeMilliseconds());

        return [sqlServerInformationInstance];
    }
}
