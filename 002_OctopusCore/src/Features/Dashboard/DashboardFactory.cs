/*
 * Builds each space's deployment dashboard and keeps it current incrementally. DashboardFactory
 * holds one SpaceDashboardFactory per space id, created on the first request and dropped when a
 * SpaceDeletedEvent arrives. Each space factory routes calls through an OperationRequestBatcher
 * into GetInternal, which runs one multi-result SQL script in a transaction. The first run loads
 * every current and previous deployment. Later runs pass the MIN_ACTIVE_ROWVERSION saved from the
 * run before, learn which projects changed since then, and replace only those projects' cached
 * rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using CalvaDor.MessageContracts;
using Nevermore.Mapping;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Features.Dashboard
{
    public class DashboardFactory : IObserveDomainEvents
    {
        readonly IRawRelationalStore store;
        /// <summary>
        /// Keyed by space id. Each entry holds its own cached rows and row version, so each space
        /// is refreshed on its own.
        /// </summary>
        readonly ConcurrentDictionary<string, SpaceDashboardFactory> factories = new ConcurrentDictionary<string, SpaceDashboardFactory>();

        public DashboardFactory(IRawRelationalStore store)
        {
            this.store = store;
        }

        public IReadOnlyList<DashboardItem> Get(ISpecificSpacePartition partition)
        {
            // Under contention GetOrAdd may call the factory delegate more than once, but only one
            // SpaceDashboardFactory is kept per id. That instance keeps the partition from the
            // call that stored it.
            return factories.GetOrAdd(partition.Space.Id, _ => new SpaceDashboardFactory(store, partition)).Get();
        }

        public void Raise(DomainEvent domainEvent)
        {
            if (!(domainEvent is SpaceDeletedEvent spaceDeletedEvent)) return;
            // Removing the entry throws away that space's cache. A later Get for the same id
            // starts again with a full first run.
            factories.TryRemove(spaceDeletedEvent.SpaceId, out _);
        }

        class SpaceDashboardFactory
        {
            /// <summary>
            /// Both queries come from one template. The flag only decides whether the
            /// change-detection lines are commented out with --.
            /// </summary>
            static readonly System.Func<string, string> FirstRunQuery = (spaceCondition) => CreateQuery(true, spaceCondition);
            static readonly System.Func<string, string> SubsequentRunQuery = (spaceCondition) => CreateQuery(false, spaceCondition);

            readonly IRawRelationalStore store;
            readonly SpacePartitionFilter<Model.ServerTasks.ServerTask> spacePartitionFilter;
            readonly OperationRequestBatcher<IReadOnlyList<DashboardItem>> requestBatcher;
            byte[] lastMinActiveRowVersion;
            /// <summary>
            /// Holds the cached dashboard rows for this space and starts empty, so the first merge
            /// is simply the full result.
            /// </summary>
            IReadOnlyList<DashboardItem> items = new DashboardItem[0];

            public SpaceDashboardFactory(IRawRelationalStore store, ISpecificSpacePartition partition)
            {
                this.store = store;
                spacePartitionFilter =
                    new SpacePartitionFilter<Model.ServerTasks.ServerTask>(new ModelSpacePartitions(new LoadedAllSpacePartitions(new[] { partition })));
                requestBatcher = new OperationRequestBatcher<IReadOnlyList<DashboardItem>>(GetInternal);
            }

            public IReadOnlyList<DashboardItem> Get()
            {
                return requestBatcher.Get();
            }

            IReadOnlyList<DashboardItem> GetInternal()
            {
                var (updates, projectsThatChanged) = GetUpdates();

                // Removes every cached row of a changed project and adds that project's new rows,
                // so a project whose deployments were deleted ends up with none. Union also drops
                // duplicates by DashboardItem equality. Example: the cache holds rows for P1 and
                // P2, P1 changed, and one new P1 row comes back; the result is the old P2 rows
                // plus the new P1 row.
                items = items.Where(i => !projectsThatChanged.Contains(i.ProjectId)).Union(updates).ToArray();
                // Hands callers a new array instead of the cached one.
                return items.ToArray();
            }

            (List<DashboardItem> updates, ReferenceCollection projectsThatChanged) GetUpdates()
            {
                // The retry policy names Insert and Select because the script both fills a table
                // variable and a temp table and reads result sets.
                using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "DashboardFactory"))
                {
                    var projectsThatChanged = new ReferenceCollection();
                    var updates = new List<DashboardItem>();
                    var commandParameterValues = new CommandParameterValues();
                    // Copies the partition filter's parameters so the space condition spliced into
                    // the SQL can be bound.
                    spacePartitionFilter.Parameters.ForEach(p => commandParameterValues.Add(p.Name, p.Value));

                    // The condition is written against alias t. Each statement in the script gives
                    // the filtered table that alias: ServerTask, Release, Event, or ServerTask in
                    // the deployment joins.
                    var spaceCondition = spacePartitionFilter.FilterConditionString(null, "t");

                    // Reads the result sets in the order the script emits them: the row version
                    // first, then the changed project ids, then the deployment rows.
                    void QueryResultHandler(IDataReader reader)
                    {
                        // Get the current dataversion, of we the next query will be executed at
                        reader.Read();
                        // This is read before the change queries run. Any row written after this
                        // point carries a DataVersion at least this large, so the next run's >=
                        // comparison picks it up.
                        var currentDataVersion = (byte[]) reader[0];

                        // Now read theresult of the first query, which contains all the changes here.
                        reader.NextResult();
                        while (reader.Read())
                        {
                            // On a first run the INSERT lines are commented out, so this set stays
                            // empty and nothing is removed from the empty cache.
                            projectsThatChanged.Add(reader[0] as string);
                        }

                        // read the data
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                // TenantId and ErrorMessage are read with as so that DBNull
                                // becomes null. Nullable times, flags and state go through
                                // AmazingConverter; the other columns are cast directly.
                                updates.Add(new DashboardItem
                                {
                                    CurrentOrPrevious = (string) reader["CurrentOrPrevious"],
                                    Id = (string) reader["DeploymentId"],
                                    Created = (DateTimeOffset) reader["Created"],
                                    ProjectId = (string) reader["ProjectId"],
                                    EnvironmentId = (string) reader["EnvironmentId"],
                                    ReleaseId = (string) reader["ReleaseId"],
                                    TenantId = reader["TenantId"] as string,
                                    TaskId = (string) reader["TaskId"],
                                    ChannelId = (string) reader["ChannelId"],
                                    State = (TaskState) AmazingConverter.Convert(reader["State"], typeof(TaskState)),
                                    HasPendingInterruptions = (bool) AmazingConverter.Convert(reader["HasPendingInterruptions"], typeof(bool)),
                                    HasWarningsOrErrors = (bool) AmazingConverter.Convert(reader["HasWarningsOrErrors"], typeof(bool)),
                                    ErrorMessage = reader["ErrorMessage"] as string,
                                    QueueTime = (DateTimeOffset) reader["QueueTime"],
                                    StartTime = (DateTimeOffset?) AmazingConverter.Convert(reader["StartTime"], typeof(DateTimeOffset?)),
                                    CompletedTime = (DateTimeOffset?) AmazingConverter.Convert(reader["CompletedTime"], typeof(DateTimeOffset?)),
                                    Version = (string) reader["Version"]
                                });
                            }
                        }

                        // Saved only once the whole result has been read. If reading throws, both
                        // the old version and the cache stay as they were, and the same changes
                        // are fetched again on the next call.
                        lastMinActiveRowVersion = currentDataVersion;
                    }

                    if (lastMinActiveRowVersion == null)
                    {
                        transaction.ExecuteReader(FirstRunQuery(spaceCondition), commandParameterValues, QueryResultHandler);
                    }
                    else
                    {
                        // The incremental script compares each table's DataVersion against this
                        // value with >=.
                        commandParameterValues.Add("@dataVersion", lastMinActiveRowVersion);
                        transaction.ExecuteReader(SubsequentRunQuery(spaceCondition), commandParameterValues, QueryResultHandler);
                    }

                    return (updates, projectsThatChanged);
                }
            }

            /// <summary>
            /// Returns one T-SQL batch. When firstRun is true, every line prefixed with
            /// commentFirstRun becomes a comment. That removes the change detection, the early
            /// RETURN and the per-project filter, so all deployments in the space load, and the
            /// second result set is just an empty SELECT from the table variable.
            /// </summary>
            static string CreateQuery(bool firstRun, string spaceCondition)
            {
                var commentFirstRun = firstRun ? "--" : "";
                // For each environment, project, tenant and release, the script picks the newest
                // deployment that was not cancelled before it started and marks it C. It then
                // picks the newest other successful deployment and marks it P.
                return @"
			    -- Variable setup for when you want to run this query manually
			    -- DECLARE @dataVersion timestamp
			    -- SELECT @dataVersion = DataVersion FROM ServerTask WHERE Id = 
			    -- DROP TABLE #Latest

			    -- This value is equal to the lowest DataVersion that is used by an uncommitted insert/update
			    -- It is guaranteed no record can be inserted/update and have a DataVersion lower than this value
			    -- When there are no open transactions, this value will be larger than the largest DataVersion in the DB
			    SELECT MIN_ACTIVE_ROWVERSION() 

			    DECLARE @ProjectIds as TABLE (ProjectId nvarchar(400))
			    
			    -- Narrowing this criteria any further makes it hard to invalidate the cache
			    " + commentFirstRun + @"INSERT INTO @ProjectIds
			    " + commentFirstRun + @"SELECT DISTINCT ProjectId
			    " + commentFirstRun + @"FROM ServerTask t
                " + commentFirstRun + @"WHERE " + spaceCondition + @"
			    " + commentFirstRun + @"    AND t.ProjectId is not null
			    " + commentFirstRun + @"	   AND t.DataVersion >= @dataVersion

			    -- Detect changes to the Release (in case the version number changes)
			    " + commentFirstRun + @"INSERT INTO @ProjectIds
			    " + commentFirstRun + @"SELECT DISTINCT ProjectId
			    " + commentFirstRun + @"FROM Release t
                " + commentFirstRun + @"WHERE " + spaceCondition + @"
			    " + commentFirstRun + @"    AND t.DataVersion >= @dataVersion

			    -- Detect the deletion of Projects, Releases and Deployments 
			    " + commentFirstRun + @"INSERT INTO @ProjectIds
			    " + commentFirstRun + @"SELECT DISTINCT ProjectId
			    " + commentFirstRun + @"FROM Event t
                " + commentFirstRun + @"WHERE " + spaceCondition + @"
			    " + commentFirstRun + @"    AND t.Category = 'Deleted' 
			    " + commentFirstRun + @"    AND t.ProjectId is not null
			    " + commentFirstRun + @"	   AND t.DataVersion >= @dataVersion

			    SELECT ProjectId FROM @ProjectIds

			    " + commentFirstRun + @"DECLARE @cnt int
			    " + commentFirstRun + @"SELECT @cnt = count(*) FROM  @ProjectIds
			    " + commentFirstRun + @"IF @cnt = 0
			    " + commentFirstRun + @"	   RETURN			
			    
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
					    t.[State],
					    t.HasPendingInterruptions,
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
                    WHERE " + spaceCondition + @"
				        AND NOT ((t.State = 'Canceled' OR t.State = 'Cancelling') AND t.StartTime IS NULL)
					    " + commentFirstRun + @"AND d.ProjectId in (SELECT ProjectId FROM @ProjectIds)
			    ) s
			    WHERE s.Rank = 1
			    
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
						    t.[State],
						    t.HasPendingInterruptions,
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
					    WHERE " + spaceCondition + @"
						    AND d.Id NOT IN (SELECT DeploymentId FROM #Latest)
						    AND t.State = 'Success'
						    " + commentFirstRun + @"AND d.ProjectId in (SELECT ProjectId FROM @ProjectIds)
				    ) s
				    WHERE s.[Rank] = 1
			    ";
            }
        }
    }
}
