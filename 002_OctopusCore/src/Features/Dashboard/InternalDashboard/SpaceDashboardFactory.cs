/*
 * Keeps an in-memory list of the latest dashboard deployments for one space and refreshes it
 * incrementally from SQL Server. Get hands the work to a request batcher built around GetInternal,
 * which calls GetUpdates and merges the result into the cached items. GetUpdates runs one
 * multi-result query from CreateQuery. It returns the current MIN_ACTIVE_ROWVERSION, the ids of
 * projects whose rows changed since the stored version, and fresh rows read with
 * ReadDashboardItem. The stored row version is the state carried between calls; while it is null,
 * the query skips change detection and loads every project in the space.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Threading;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Dashboard.InternalDashboard;

internal class SpaceDashboardFactory
{
    /// <summary>
    /// Passed to ExecuteReader as the command timeout for the whole multi-statement dashboard
    /// query.
    /// </summary>
    private static readonly TimeSpan DashboardQueryTimeout = TimeSpan.FromMinutes(3);
    private readonly IRawRelationalStore store;
    private readonly SpaceId spaceId;
    private readonly OperationRequestBatcher<IReadOnlyList<DashboardItem>> requestBatcher;
    /// <summary>
    /// Cached rows from earlier runs; each refresh replaces the array as a whole rather than
    /// changing it in place.
    /// </summary>
    private IReadOnlyList<DashboardItem> items = Array.Empty<DashboardItem>();
    /// <summary>
    /// Null until a query completes, which marks the first run. After that it holds the
    /// MIN_ACTIVE_ROWVERSION from the latest successful query, used as the lower bound for change
    /// detection.
    /// </summary>
    private byte[]? lastMinActiveRowVersion;

    public SpaceDashboardFactory(IRawRelationalStore store, SpaceId spaceId)
    {
        this.store = store;
        this.spaceId = spaceId;
        // GetInternal is private and is reached only through this batcher.
        this.requestBatcher = new OperationRequestBatcher<IReadOnlyList<DashboardItem>>(GetInternal);
    }

    public IReadOnlyList<DashboardItem> Get()
    {
        return this.requestBatcher.Get();
    }

    IReadOnlyList<DashboardItem> GetInternal()
    {
        var (updates, projectsThatChanged) = GetUpdates();
        // Every cached row of a changed project is dropped and replaced by the fresh rows, so a
        // project whose deployments were deleted loses its stale rows even when updates holds none
        // for it. Union also drops duplicates by DashboardItem's default equality. For example,
        // with cached rows for projects A and B and a change reported for B, A's rows stay and B's
        // come only from updates.
        this.items = this.items
            .Where(i => !projectsThatChanged.Contains(i.ProjectId.Value))
            .Union(updates)
            .ToArray();

        // Hands out a copy so callers cannot alter the cached array.
        return this.items.ToArray();
    }

    private (List<DashboardItem> updates, ReferenceCollection projectsThatChaneged) GetUpdates()
    {
        // All statements of the query run inside this one transaction, which is disposed when the
        // method returns.
        using var tx = this.store.BeginTransaction("DashboardFactory", IsolationLevel.ReadCommitted);

        var projectsThatChanged = new ReferenceCollection();
        var updates = new List<DashboardItem>();

        var values = new CommandParameterValues();
        var isFirstRun = this.lastMinActiveRowVersion == null;
        // Only later runs bind the stored version, because on the first run the statements that
        // compare DataVersion with it are commented out.
        if (!isFirstRun)
        {
            values.Add("@dataVersion", this.lastMinActiveRowVersion);
        }

        values.Add("@spaceId", this.spaceId);
        
        var sql = CreateQuery(isFirstRun);
        tx.DbContext.Database.ExecuteReader(sql, values, reader =>
        {
            // First result set: one row holding MIN_ACTIVE_ROWVERSION, read first because result
            // sets arrive in order.
            reader.Read();
            var minActiveRowVersion = (byte[])reader[0];

            // Second result set: changed project ids, possibly repeated since three tables feed
            // it; empty on the first run.
            reader.NextResult();
            while (reader.Read())
            {
                var projectId = reader[0] as string;
                projectsThatChanged.Add(projectId);
            }

            // On later runs the SQL returns early when no project changed, so this third result
            // set can be absent and updates stays empty, leaving the cache as it was.
            if (reader.NextResult())
            {
                while (reader.Read())
                {
                    updates.Add(ReadDashboardItem(reader));
                }
            }

            // Stored only after every row was read, so if reading throws, the old version stays
            // and the next call scans from it again. The filter uses >=, so rows at exactly this
            // version, which may belong to a transaction open right now, are picked up next time.
            this.lastMinActiveRowVersion = minActiveRowVersion;
        }, DashboardQueryTimeout);

        return (updates, projectsThatChanged);
    }

    internal static DashboardItem ReadDashboardItem(IDataReader reader)
    {
        // A DBNull column yields a null CSV, which becomes an empty list below. A value like "X,Y"
        // splits into two names, each parsed to InterruptionType ignoring case; Enum.Parse throws
        // on a name the enum lacks.
        var pendingInterruptionTypesCsv = reader["PendingInterruptionTypesCsv"] is DBNull ? null : (string)reader["PendingInterruptionTypesCsv"];
        var pendingInterruptionTypes = pendingInterruptionTypesCsv?.Split(",", StringSplitOptions.RemoveEmptyEntries)
            .Select(str => Enum.Parse<InterruptionType>(str, true)).ToList();

        return new DashboardItem
        {
            CurrentOrPrevious = (string)reader["CurrentOrPrevious"],
            Id = ((string)reader["DeploymentId"]).ToDeploymentId(),
            Created = (DateTimeOffset)reader["Created"],
            ProjectId = ((string)reader["ProjectId"]).ToProjectId(),
            EnvironmentId = ((string)reader["EnvironmentId"]).ToDeploymentEnvironmentId(),
            ReleaseId = ((string)reader["ReleaseId"]).ToReleaseId(),
            TenantId = (reader["TenantId"] as string).ToTenantId(),
            TaskId = (string)reader["TaskId"],
            ChannelId = ((string)reader["ChannelId"]).ToChannelId(),
            State = ((string)reader["State"]).ToEnum<ServerTaskState>(),
            HasWarningsOrErrors = (bool)reader["HasWarningsOrErrors"],
            ErrorMessage = reader["ErrorMessage"] as string,
            QueueTime = (DateTimeOffset)reader["QueueTime"],
            StartTime = ToNullableDateTimeOffset(reader["StartTime"]),
            CompletedTime = ToNullableDateTimeOffset(reader["CompletedTime"]),
            Version = (string)reader["Version"],
            SpaceId = ((string)reader["SpaceId"]).ToSpaceId(),
            PendingInterruptionTypes = pendingInterruptionTypes ?? new List<InterruptionType>()
        };
    }

    /// <summary>
    /// Maps a database null to null and otherwise unboxes the value as DateTimeOffset, throwing if
    /// it holds another type.
    /// </summary>
    internal static DateTimeOffset? ToNullableDateTimeOffset(object value)
    {
        return value != DBNull.Value ? (DateTimeOffset)value : null;
    }

    string CreateQuery(bool firstRun)
    {
        // On the first run every line prefixed with this marker becomes a SQL comment. That covers
        // the three change-detection inserts, the early RETURN and both ProjectId filters, so the
        // query loads all deployments in the space. Otherwise the marker is empty and those lines
        // run.
        var comment = firstRun ? "--" : "";
        // 'C' rows are the newest deployment per environment, project, tenant and release, leaving
        // out tasks canceled before they started. 'P' rows are the newest successful deployment in
        // the same grouping that is not already a 'C' row. The index on #Latest serves that NOT IN
        // lookup.
        return $@"-- Variable setup for when you want to run this query manually
-- DECLARE @dataVersion timestamp
-- SELECT @dataVersion = DataVersion FROM ServerTask WHERE Id =
-- DROP TABLE #Latest

-- This value is equal to the lowest DataVersion that is used by an uncommitted insert/update
-- It is guaranteed no record can be inserted/update and have a DataVersion lower than this value
-- When there are no open transactions, this value will be larger than the largest DataVersion in the DB
SELECT MIN_ACTIVE_ROWVERSION()

DECLARE @ProjectIds as TABLE (ProjectId nvarchar(400))

-- Narrowing this criteria any further makes it hard to invalidate the cache
{comment}INSERT INTO @ProjectIds	
{comment}SELECT DISTINCT ProjectId
{comment}FROM ServerTask t
{comment}WHERE t.SpaceId = @spaceId
{comment}    AND t.ProjectId is not null
{comment}	   AND t.DataVersion >= @dataVersion

-- Detect changes to the Release (in case the version number changes)
{comment}INSERT INTO @ProjectIds
{comment}SELECT DISTINCT ProjectId
{comment}FROM Release t
{comment}WHERE t.SpaceId = @spaceId
{comment}    AND t.DataVersion >= @dataVersion

-- Detect the deletion of Projects, Releases and Deployments
{comment}INSERT INTO @ProjectIds
{comment}SELECT DISTINCT ProjectId
{comment}FROM Event t
{comment}WHERE t.SpaceId = @spaceId
{comment}    AND t.Category = 'Deleted'
{comment}    AND t.ProjectId is not null
{comment}	   AND t.DataVersion >= @dataVersion

SELECT ProjectId FROM @ProjectIds

{comment}DECLARE @cnt int
{comment}SELECT @cnt = count(*) FROM  @ProjectIds
{comment}IF @cnt = 0
{comment}	   RETURN

SELECT *
INTO #Latest
FROM (
    SELECT
	    'C' AS CurrentOrPrevious,
	    d.Id as DeploymentId,
	    d.Created,
	    d.ProjectId,
	    d.EnvironmentId,
	    d.ReleaseId,
	    d.TaskId,
	    d.TenantId,
	    d.ChannelId,
		d.SpaceId,
	    t.[State],
	    (SELECT STUFF((SELECT ',' + i.[Type] FROM [Interruption] i WHERE i.TaskId = t.Id AND i.Status = 'Pending' FOR XML PATH('')),1,1,'')) AS PendingInterruptionTypesCsv,
	    t.HasWarningsOrErrors,
	    t.ErrorMessage,
	    t.QueueTime,
	    t.StartTime,
	    t.CompletedTime,
	    r.[Version],
	    ROW_NUMBER() OVER (PARTITION BY d.EnvironmentId, d.ProjectId, d.TenantId, d.ReleaseId ORDER BY Created DESC) as [Rank]
    FROM Deployment d
	    INNER JOIN ServerTask t ON t.Id = d .TaskId
	    INNER JOIN [Release] r on r.Id = d.ReleaseId
    WHERE t.SpaceId = @spaceId
        AND NOT ((t.State = 'Canceled' OR t.State = 'Cancelling') AND t.StartTime IS NULL)
	    {comment}AND d.ProjectId in (SELECT ProjectId FROM @ProjectIds)
) s
WHERE s.Rank = 1

CREATE INDEX IX_Latest_DeploymentId ON #Latest(DeploymentId)

SELECT *
FROM #Latest
UNION ALL
    SELECT *
    FROM (
	    SELECT
		    'P' AS CurrentOrPrevious,
		    d.Id as DeploymentId,
		    d.Created,
		    d.ProjectId,
		    d.EnvironmentId,
		    d.ReleaseId,
		    d.TaskId,
		    d.TenantId,
		    d.ChannelId,
			d.SpaceId,
		    t.[State],
		    (SELECT STUFF((SELECT ',' + i.[Type] FROM [Interruption] i WHERE i.TaskId = t.Id AND i.Status = 'Pending' FOR XML PATH('')),1,1,'')) AS PendingInterruptionTypesCsv,
		    t.HasWarningsOrErrors,
		    t.ErrorMessage,
		    t.QueueTime,
		    t.StartTime,
		    t.CompletedTime,
		    r.[Version],
		    ROW_NUMBER() OVER (PARTITION BY d.EnvironmentId, d.ProjectId, d.TenantId, d.ReleaseId ORDER BY Created DESC) as [Rank]
	    FROM [Deployment] d
		    INNER JOIN [ServerTask] t on t.Id = d.TaskId
		    INNER JOIN [Release] r on r.Id = d.ReleaseId
        WHERE t.SpaceId = @spaceId
		    AND d.Id NOT IN (SELECT DeploymentId FROM #Latest)
		    AND t.State = 'Success'
		    {comment}AND d.ProjectId in (SELECT ProjectId FROM @ProjectIds)
    ) s
    WHERE s.[Rank] = 1";
    }
}
