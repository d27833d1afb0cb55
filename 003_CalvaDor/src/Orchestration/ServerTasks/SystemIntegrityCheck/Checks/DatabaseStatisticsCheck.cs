/*
 * Queries SQL Server statistics metadata for dbo tables over 1000 rows and picks statistics that
 * are stale by age or by the share of rows modified. Each result row becomes a StatisticsInfo
 * record. No rows gives plain success. Otherwise the check returns a success with warning, never a
 * failure. The warning lists each stale statistic and adds a generated UPDATE STATISTICS script
 * with one line per distinct table, plus commented-out FULLSCAN variants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Octopus.Core.Persistence.Database;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class DatabaseStatisticsCheck : ISystemIntegrityCheck
{
    // Statistics are considered outdated after 7 days by default.
    // Administrators can execute `exec sp_autostats 'table-name'` for individual tables if they want to change this
    private const int DefaultMaxDaysSinceUpdate = 7;

    /// <summary>
    /// Percent of rows modified since the last update. The query applies it only once at least two
    /// days have passed.
    /// </summary>
    private const double DefaultModificationThresholdPercent = 20.0;

    private readonly ILogger logger;

    /// <summary>
    /// A statistic is reported if it is over 7 days old, or if over 20% of its rows changed and it
    /// is over 1 day old. Example: 5000 rows, 1500 modifications (30%), updated 2 days ago is
    /// reported, while the same statistic updated today is not. The CASE avoids dividing by zero
    /// rows. The SELECT column order must stay in step with the ordinals read in
    /// MapOutdatedStatistics.
    /// </summary>
    private readonly string Query = $@"
WITH StatisticsInfo AS (
    SELECT 
        s.name AS SchemaName,
        t.name AS TableName,
        st.name AS StatisticsName,
        sp.last_updated,
        sp.rows AS TotalRows,
        sp.modification_counter AS ModificationCounter,
        CASE 
            WHEN sp.rows > 0 
            THEN (CAST(sp.modification_counter AS FLOAT) / CAST(sp.rows AS FLOAT)) * 100.0 
            ELSE 0 
        END AS ModificationPercent,
        DATEDIFF(DAY, sp.last_updated, GETDATE()) AS DaysSinceUpdate
    FROM sys.tables t
    INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
    INNER JOIN sys.stats st ON t.object_id = st.object_id
    CROSS APPLY sys.dm_db_stats_properties(st.object_id, st.stats_id) sp
    WHERE s.name = 'dbo'
        AND t.name NOT IN ('sysdiagrams')
        AND sp.rows > 1000
)
SELECT 
    SchemaName,
    TableName,
    StatisticsName,
    TotalRows,
    ModificationCounter,
    ModificationPercent,
    DaysSinceUpdate,
    last_updated
FROM StatisticsInfo
WHERE 
    (DaysSinceUpdate > {DefaultMaxDaysSinceUpdate})
    OR (ModificationPercent > {DefaultModificationThresholdPercent} AND DaysSinceUpdate > 1)
ORDER BY 
    ModificationPercent DESC,
    DaysSinceUpdate DESC";

    public DatabaseStatisticsCheck(ILogger logger)
    {
        this.logger = logger;
    }

    public string Description => "Database Statistics Check";

    public IResult Execute(OctopusDbContext dbContext)
    {
        var issues = new List<StatisticsInfo>();

        // The callback drains the reader into issues. There is one entry per statistics object, so
        // one table can appear several times.
        dbContext.Database.ExecuteReader(
            Query,
            (IDataReader dr) =>
            {
                while (dr.Read())
                {
                    var issue = MapOutdatedStatistics(dr);
                    issues.Add(issue);
                }
            });

        if (issues.None())
        {
            return Result.Success();
        }

        // Generate UPDATE STATISTICS script
        var script = GenerateUpdateStatisticsScript(issues);

        // The message opens with the count and the two thresholds, then lists each statistic, then
        // appends the script.
        var errorMessage = new List<string>
        {
            $"Found {issues.Count} table(s) with outdated statistics that may impact query performance.",
            "Statistics should be updated when:",
            $"• More than {DefaultMaxDaysSinceUpdate} days have passed since last update",
            $"• More than {DefaultModificationThresholdPercent}% of rows have been modified",
            string.Empty,
            "Affected statistics:"
        };

        foreach (var issue in issues)
        {
            errorMessage.Add(FormatStatistics(issue));
        }

        errorMessage.Add(string.Empty);
        errorMessage.Add("To resolve these issues, execute the following SQL script:");
        errorMessage.Add("-- UPDATE STATISTICS Script");
        errorMessage.AddRange(script);

        // Stale statistics are reported as a warning rather than a failure, so the integrity check
        // still succeeds.
        return Result.SuccessWithWarning(errorMessage.ToArray());
    }

    private static List<string> GenerateUpdateStatisticsScript(List<StatisticsInfo> issues)
    {
        var script = new List<string>
        {
            "-- Execute this script to update statistics on affected tables",
            "-- This will help improve query performance",
            string.Empty
        };

        // The HashSet collapses tables that have several stale statistics. For example, two
        // statistics on [dbo].[Release] produce a single UPDATE line. Sorting by name gives a
        // stable script order.
        var tablesToUpdate = issues
            .Select(i => $"[{i.SchemaName}].[{i.TableName}]")
            .ToHashSet();

        foreach (var table in tablesToUpdate.OrderBy(t => t))
        {
            script.Add($"UPDATE STATISTICS {table};");
        }

        script.Add(string.Empty);
        script.Add("-- Alternative: Update statistics with FULLSCAN for more accurate statistics");
        script.Add("-- (Takes longer but provides better statistics)");

        // The same ordered set is emitted again, but each line is prefixed with "--", so running
        // the script as is executes only the plain updates.
        foreach (var table in tablesToUpdate.OrderBy(t => t))
        {
            script.Add($"-- UPDATE STATISTICS {table} WITH FULLSCAN;");
        }

        return script;
    }

    /// <summary>
    /// Reads by ordinal in the query's column order: three names, the bigint row and modification
    /// counts, the float percent, the int DATEDIFF days, and the datetime last update.
    /// </summary>
    private static StatisticsInfo MapOutdatedStatistics(IDataReader dr)
    {
        return new StatisticsInfo(
            dr.GetString(0),
            dr.GetString(1),
            dr.GetString(2),
            dr.GetInt64(3),
            dr.GetInt64(4),
            dr.GetDouble(5),
            dr.GetInt32(6),
            dr.GetDateTime(7)
        );
    }

    private static string FormatStatistics(StatisticsInfo issue)
    {
        // N0 groups thousands and F1 keeps one decimal. For example, 12345 rows and 33.333% show
        // as 12,345 (with a comma in cultures that group with commas) and 33.3%.
        return $"  • {issue.QualifiedTableName} - Statistics '{issue.StatisticsName}': {issue.TotalRows:N0} rows, {issue.ModificationCounter:N0} modifications ({issue.ModificationPercent:F1}%), last updated {issue.DaysSinceUpdate} days ago ({issue.LastUpdated:yyyy-MM-dd HH:mm})";
    }

    private record StatisticsInfo(
        string SchemaName,
        string TableName,
        string StatisticsName,
        long TotalRows,
        long ModificationCounter,
        double ModificationPercent,
        int DaysSinceUpdate,
        DateTime LastUpdated)
    {
        /// <summary>
        /// Uses the same bracketed form as the generated UPDATE STATISTICS lines.
        /// </summary>
        public string QualifiedTableName => $"[{SchemaName}].[{TableName}]";
    }
}
