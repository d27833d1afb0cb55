/*
 * Copies each artifact's project, environment and tenant ids from the server task it references
 * wherever the two disagree. Execute runs one query that finds the mismatched artifacts together
 * with the task's ids. It only acts when rows come back: it first copies the affected artifact
 * rows into a backup table, then updates each artifact in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0202EnsureArtifactScopesAreConsistent : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// Each EXISTS-EXCEPT pair is true when the two values differ, and it treats two NULLs as
        /// equal. So a NULL artifact ProjectId against a task value of Projects-1 matches, while
        /// both NULL does not. Because of the inner join, artifacts without a matching server task
        /// are never selected.
        /// </summary>
        private const string GetIdsAndScopesOfInconsistentArtifacts = @"SELECT
                a.[Id]
                ,s.[ProjectId] as ServerTaskProjectId
                ,s.[EnvironmentId] as ServerTaskEnvironmentId
                ,s.[TenantId] as ServerTaskTenantId
                FROM [dbo].[Artifact] a
                INNER JOIN [dbo].[ServerTask] s on a.[ServerTaskId] = s.Id
                WHERE exists (select a.[ProjectId] except select s.[ProjectId])
				or exists (select a.[EnvironmentId] except select s.[EnvironmentId])
				or exists (select a.[TenantId] except select s.[TenantId])";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList runs the query to completion, so the later update and backup commands start
            // only after all mismatched rows have been read.
            var artifactsWithIncorrectProperties = commandExecutor.Stream(
                GetIdsAndScopesOfInconsistentArtifacts,
                record =>
                {
                    string? GetStringOrNull(string columnName)
                    {
                        var value = record[columnName];
                        // A database NULL becomes a C# null; any other value is cast directly to
                        // string.
                        return value == DBNull.Value ? null : (string)value;
                    }

                    // The three scope values come from the ServerTask columns, so the object holds
                    // the target values, not the artifact's current ones.
                    return new ArtifactWithScopes(
                        GetStringOrNull("Id")!,
                        GetStringOrNull("ServerTaskProjectId"),
                        GetStringOrNull("ServerTaskEnvironmentId"),
                        GetStringOrNull("ServerTaskTenantId")
                    );
                }).ToList();

            // The backup table is created only when there is something to change. SELECT INTO
            // fails if that table already exists.
            if (artifactsWithIncorrectProperties.Any())
            {
                MakeArtifactScopesConsistent(commandExecutor, log, artifactsWithIncorrectProperties);
            }
        }

        static void MakeArtifactScopesConsistent(IDbCommandExecutor commandExecutor, IUpgradeLog log, List<ArtifactWithScopes> artifactsWithIncorrectProperties)
        {
            // Turns a null id back into DBNull so the update writes a SQL NULL.
            object ConvertToDbValue(string? id)
            {
                return (object?)id ?? DBNull.Value;
            }

            log.LogInformation($"{artifactsWithIncorrectProperties.Count} artifacts have scope properties (Project, Tenant and Environment Ids) inconsistent with the referenced ServerTask.");

            // The backup runs before any update, so it re-runs the mismatch query and captures the
            // rows in their unmodified state.
            BackupArtifacts(commandExecutor, log);
            log.LogInformation("Artifact properties will now be overridden using the values from the related ServerTask document.");

            foreach (var artifact in artifactsWithIncorrectProperties)
            {
                // All three scope columns are overwritten, even those that already matched, which
                // leaves those columns unchanged.
                const string updateArtifact = "UPDATE [dbo].[Artifact] SET [TenantId] = @TenantId, [ProjectId] = @ProjectId, [EnvironmentId] = @EnvironmentId WHERE [Id] = @Id";
                commandExecutor.ExecuteNonQuery(updateArtifact,
                    new Dictionary<string, object?>
                    {
                        { "TenantId", ConvertToDbValue(artifact.TenantId) },
                        { "ProjectId", ConvertToDbValue(artifact.ProjectId) },
                        { "EnvironmentId", ConvertToDbValue(artifact.EnvironmentId) },
                        { "Id", artifact.Id }
                    });
            }

            log.LogInformation("Successfully replaced all inconsistent properties on artifacts with correct values");
        }

        static void BackupArtifacts(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Artifacts that will be modified are being backed up into the Script0202EnsureArtifactScopesAreConsistent table");

            // Create table with inconsistent records data
            commandExecutor.ExecuteNonQuery(CopyDataQuery($"Script0202EnsureArtifactScopesAreConsistent"));
        }

        /// <summary>
        /// Builds a SELECT INTO that creates the named table from the Artifact rows whose Id
        /// appears in the mismatch query, reusing that query as a subquery.
        /// </summary>
        static string CopyDataQuery(string tableName)
        {
            return @$"SELECT *
INTO [dbo].[{tableName}]
FROM [dbo].[Artifact]
WHERE Id in (SELECT Id from ({GetIdsAndScopesOfInconsistentArtifacts}) a)";
        }

        class ArtifactWithScopes
        {
            public ArtifactWithScopes(string id, string? projectId, string? environmentId, string? tenantId)
            {
                Id = id;
                ProjectId = projectId;
                EnvironmentId = environmentId;
                TenantId = tenantId;
            }

            public string Id { get; }

            public string? ProjectId { get; }

            public string? EnvironmentId { get; }

            public string? TenantId { get; }
        }
    }
}
