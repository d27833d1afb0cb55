/*
 * Adds a ServerTaskId column to the Artifact table and fills it from each artifact's
 * pipe-delimited RelatedDocumentIds, then tightens the column rules. The new column is created
 * nullable, and the rows are counted only for progress messages. Every Id/RelatedDocumentIds pair
 * is streamed and reduced to the one reference that starts with the ServerTask table name, and
 * these results are collected in memory keyed by artifact Id. Each row is then updated from that
 * map. RelatedDocumentIds becomes nullable and ServerTaskId becomes NOT NULL, which requires every
 * row to have been filled by the earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;

namespace Octopus.Core.UpgradeScripts;

public class Script0134MigrateArtifactRelatedDocumentsToColumn : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        CreateServerTaskIdColumn(commandExecutor);

        // The count only feeds log text and the large-table warning. It does not bound any loop,
        // so rows added after this point are still processed.
        var total = commandExecutor.ExecuteScalar<int>("SELECT COUNT(*) FROM [dbo].[Artifact]");
        log.LogInformation("Converting artifacts to a new format to increase the performance of your Calvador.");

        if (total > 10000)
        {
            log.LogInformation($"You have {total} artifacts.  This conversion may take a while, grab a cup of coffee.");
        }

        // Every row is read and parsed before the first UPDATE runs. One artifact without exactly
        // one ServerTask reference therefore throws before any ServerTaskId is written.
        var artifactServerTasks = GetServerTaskIdForArtifacts(GetArtifacts(commandExecutor), log, total);

        UpdateArtifacts(commandExecutor, log, total, artifactServerTasks);

        RelatedDocumentIdsIsNullable(commandExecutor);
        // This must run after UpdateArtifacts. Any row still holding NULL in ServerTaskId would
        // make this ALTER fail.
        ServerTaskIdIsNoLongerNullable(commandExecutor);
    }

    static void CreateServerTaskIdColumn(IDbCommandExecutor commandExecutor)
    {
        const string sql = "ALTER TABLE [dbo].[Artifact] ADD [ServerTaskId] NVARCHAR(50);";
        commandExecutor.ExecuteNonQuery(sql);
    }

    static IEnumerable<ArtifactRecord> GetArtifacts(IDbCommandExecutor commandExecutor)
    {
        const string sql = "SELECT [Id], [RelatedDocumentIds] FROM [dbo].[Artifact];";
        return commandExecutor.Stream(sql, record => new ArtifactRecord((string)record["Id"], (string)record["RelatedDocumentIds"]));
    }

    internal class ArtifactRecord
    {
        internal string Id;
        internal string RelatedDocumentIds;

        public ArtifactRecord(string id, string relatedDocumentIds)
        {
            Id = id;
            RelatedDocumentIds = relatedDocumentIds;
        }
    }

    /// <summary>
    /// Single throws InvalidOperationException on zero or several matching references. The catch
    /// logs the artifact Id and its raw RelatedDocumentIds, then rethrows to halt the upgrade. A
    /// duplicate artifact Id would make Add throw ArgumentException, which this catch does not
    /// handle.
    /// </summary>
    internal static Dictionary<string, string> GetServerTaskIdForArtifacts(IEnumerable<ArtifactRecord> artifacts, IUpgradeLog log, int total)
    {
        var index = 0;
        var artifactServerTasks = new Dictionary<string, string>();

        log.LogInformation($"Processing {total} artifacts...");

        foreach (var artifact in artifacts)
        {
            try
            {
                // For "Projects-1||X-9", where only "X-9" starts with the ServerTask table name,
                // the empty item is dropped and "X-9" is stored.
                var serverTaskId = ParseReferenceCollectionColumn(artifact.RelatedDocumentIds).Single(r => r.StartsWith(TableName.For<ServerTask>()));

                artifactServerTasks.Add(artifact.Id, serverTaskId);
            }
            catch (InvalidOperationException)
            {
                log.LogError("The upgrade script is unable to process the artifact with id " + artifact.Id + ", the upgrade has been halted.");
                log.LogError("See the issue at https://issues.vendor.example/5226 for more information about why this error was encountered and common workarounds.");
                log.LogError("Please re-install the version of Octopus Deploy that you are upgrading from and get in touch with support@vendor.example providing the following information:");
                log.LogError("Unable to migrate artifact with id " + artifact.Id + ". Expected to find one ServerTask in RelatedDocumentIds. RelatedDocumentIds are " + artifact.RelatedDocumentIds);

                throw;
            }


            // The index is checked before it is incremented. Messages therefore appear for 0, 100,
            // 200 and so on, and the first one reads "Processed 0".
            if (index % 100 == 0)
            {
                log.LogInformation($"Processed {index} of {total}");
            }
            index++;
        }

        return artifactServerTasks;
    }


    static void UpdateArtifacts(IDbCommandExecutor commandExecutor, IUpgradeLog log, int total, Dictionary<string, string> artifactServerTasks)
    {
        var index = 0;
        log.LogInformation($"Updating {total} artifacts...");

        // Each UPDATE is a separate parameterised statement, one per dictionary entry, with no
        // batching.
        foreach (var serverTask in artifactServerTasks)
        {
            const string sql = "UPDATE [dbo].[Artifact] SET [ServerTaskId] = @ServerTaskId WHERE [Id] = @Id;";
            var args = new Dictionary<string, object>
            {
                ["ServerTaskId"] = serverTask.Value,
                ["Id"] = serverTask.Key
            };
            commandExecutor.ExecuteNonQuery(sql, args);

            if (index % 100 == 0)
            {
                log.LogInformation($"Updated {index} of {total}");
            }
            index++;
        }
    }

    static void RelatedDocumentIdsIsNullable(IDbCommandExecutor commandExecutor)
    {
        const string sql = "ALTER TABLE [dbo].[Artifact] ALTER COLUMN [RelatedDocumentIds] NVARCHAR(MAX) NULL;";
        commandExecutor.ExecuteNonQuery(sql);
    }

    static void ServerTaskIdIsNoLongerNullable(IDbCommandExecutor commandExecutor)
    {
        const string sql = "ALTER TABLE [dbo].[Artifact] ALTER COLUMN [ServerTaskId] NVARCHAR(50) NOT NULL;";
        commandExecutor.ExecuteNonQuery(sql);
    }

    static ReferenceCollection ParseReferenceCollectionColumn(string? value)
    {
        // A null value is treated as empty. The text is split on '|' and blank items are
        // discarded, so "a||b|" yields "a" and "b".
        return (value ?? string.Empty).Split('|').Where(item => !string.IsNullOrWhiteSpace(item)).ToReferenceCollection();
    }
}
