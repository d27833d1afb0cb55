/*
 * Reads the newest run of a runbook in each environment and tenant combination straight from the
 * database with raw SQL, joined to its server task and snapshot. GetRunbooksDashboardItems binds
 * the runbook id as a query parameter, maps each row into a RunbooksDashboardItem and wraps the
 * list. GetQuery supplies the SQL text, and ConvertNullableDateTimeOffset handles the optional
 * task times.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Progression
{
    public static class UnrestrictedRunbooksDashboardItemHelper
    {
        public static IUnrestrictedRunbooksDashboardItems GetRunbooksDashboardItems(string runbookId, IOctopusQueryExecutor queryExecutor)
        {
            var results = new List<RunbooksDashboardItem>();
            queryExecutor.DbContext.Database.ExecuteReader(
                GetQuery(runbookId),
                new CommandParameterValues
                {
                    { "runbookId", runbookId },
                }, (reader) =>
                {
                    // Each row is one run. Columns read with a plain cast, such as Id, Created and
                    // ProjectId, must not be NULL, while those read with as string or
                    // ConvertNullableDateTimeOffset may be.
                    while (reader.Read())
                    {
                        var pendingInterruptionTypesValue = reader["PendingInterruptionTypesCsv"];
                        var pendingInterruptionTypesCsv = pendingInterruptionTypesValue is DBNull ? null : (string)pendingInterruptionTypesValue;
                        // The CSV is NULL when the task has no pending interruptions, which gives
                        // an empty list below. Otherwise "A,B" splits into two names, each parsed
                        // case-insensitively, and Enum.Parse throws if a name matches no
                        // InterruptionType member.
                        var pendingInterruptionTypes = pendingInterruptionTypesCsv?
                            .Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(str => Enum.Parse<InterruptionType>(str, ignoreCase: true))
                            .ToList();

                        results.Add(new RunbooksDashboardItem
                        {
                            Id = (string)reader["Id"],
                            Created = (DateTimeOffset)reader["Created"],
                            ProjectId = ((string)reader["ProjectId"]).ToProjectId(),
                            RunbookId = (string)reader["RunbookId"],
                            EnvironmentId = ((string)reader["EnvironmentId"]).ToDeploymentEnvironmentId(),
                            RunbookSnapshotId = (string)reader["RunbookSnapshotId"],
                            RunbookSnapshotName = (string)reader["RunbookSnapshotName"],
                            RunbookSnapshotNotes = reader["RunbookSnapshotNotes"] as string,
                            RunBy = (string)reader["RunBy"],
                            TaskId = (string)reader["TaskId"],
                            TenantId = (reader["TenantId"] as string).ToTenantId(),
                            State = EnumExtensionMethods.ToEnum<ServerTaskState>((string)reader["State"]).ToTaskState(),
                            HasWarningsOrErrors = (bool)reader["HasWarningsOrErrors"],
                            ErrorMessage = reader["ErrorMessage"] as string,
                            QueueTime = (DateTimeOffset)reader["QueueTime"],
                            StartTime = ConvertNullableDateTimeOffset(reader["StartTime"]),
                            CompletedTime = ConvertNullableDateTimeOffset(reader["CompletedTime"]),
                            SpaceId = ((string)reader["SpaceId"]).ToSpaceId(),
                            PendingInterruptionTypes = pendingInterruptionTypes ?? new List<InterruptionType>(),
                        });
                    }
                });
            return new UnrestrictedRunbooksDashboardItems(results);
        }

        /// <summary>
        /// Returns null for a null or DBNull value and otherwise casts. StartTime and CompletedTime
        /// go through it because those columns may be NULL, where a plain cast would throw.
        /// </summary>
        private static DateTimeOffset? ConvertNullableDateTimeOffset(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            return (DateTimeOffset)value;
        }

        static string GetQuery(string runbookId)
        {
            // The innermost query numbers the runbook's runs within each EnvironmentId and
            // TenantId pair, newest Created first, and keeps row 1, so three runs in one
            // environment for the same tenant reduce to the latest. The inner joins then drop any
            // run whose task or snapshot row is missing. The FOR XML PATH subquery concatenates
            // the Type of each Pending interruption as ",X,Y", and STUFF removes the first
            // character to give "X,Y", or NULL when there are none. The final order is StartTime
            // ascending, then QueueTime descending.
            return @"SELECT
	RunbookRun.[Id] as Id,
	RunbookRun.[Created] as Created,
	RunbookRun.[ProjectId] as ProjectId,
	RunbookRun.[RunbookId] as RunbookId,
	RunbookRun.[EnvironmentId] as EnvironmentId,
	RunbookRun.[RunbookSnapshotId] as RunbookSnapshotId,
	RunbookRun.[DeployedBy] as RunBy,
	RunbookRun.[TaskId] as TaskId,
	RunbookRun.[TenantId] as TenantId,
	RunbookRun.[SpaceId] as SpaceId,
	RunbookSnapshot.[Name] as RunbookSnapshotName,
	RunbookSnapshot.[Notes] as RunbookSnapshotNotes,
	ServerTask.[State] as [State],
	(SELECT STUFF((SELECT ',' + i.[Type] FROM [Interruption] i WHERE i.TaskId = ServerTask.Id AND i.Status = 'Pending' FOR XML PATH('')),1,1,'')) AS PendingInterruptionTypesCsv,
	ServerTask.[HasWarningsOrErrors] as HasWarningsOrErrors,
	ServerTask.[ErrorMessage] as ErrorMessage,
	ServerTask.[QueueTime] as QueueTime,
	ServerTask.[StartTime] as StartTime,
	ServerTask.[CompletedTime] as CompletedTime
FROM
(
    SELECT * FROM
    (
        SELECT *, ROW_NUMBER() OVER (PARTITION BY EnvironmentId, TenantId ORDER BY Created DESC) as RowNum
        FROM dbo.[RunbookRun]
        WHERE [RunbookId] = @runbookId
    ) [INNERQUERY]
    WHERE RowNum = 1
) RunbookRun
INNER JOIN dbo.[ServerTask] ServerTask ON ServerTask.[Id] = RunbookRun.[TaskId]
INNER JOIN dbo.[RunbookSnapshot] RunbookSnapshot on RunbookRun.[RunbookSnapshotId] = RunbookSnapshot.[Id]
ORDER BY ServerTask.[StartTime], ServerTask.[QueueTime] DESC";
        }
    }
}
