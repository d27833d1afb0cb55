/*
 * Deletes task log files whose task id has no matching row in the ServerTask table. Execute first
 * checks the installation history against fixed version ranges. If no recorded version falls
 * inside any range, it finishes at once. Otherwise it lists the log files, reads every task id
 * from the database, groups the files by the task id at the start of their names, and deletes the
 * files of ids that are not in the database. The work is done in one pass, and the state object is
 * never read or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Versioning;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Versioning.Semver;
using Serilog;

namespace Octopus.Core.Features.DataMigrations;

public class OrphanedTaskLogsDataMigration : ILongRunningDataMigration<OrphanedTaskLogsDataMigrationState>
{
    /// <summary>
    /// Both endpoints of each range are included (the true flags). A recorded version counts when
    /// any one range is satisfied using release comparison.
    /// </summary>
    private static readonly List<SemanticVersionRange> AffectedVersionRanges = new()
    {
        new SemanticVersionRange(SemVerFactory.Parse("2021.3.12372"), true, SemVerFactory.Parse("2021.3.12579"), true),
        new SemanticVersionRange(SemVerFactory.Parse("2022.1.1942"), true, SemVerFactory.Parse("2022.1.2231"), true),
        new SemanticVersionRange(SemVerFactory.Parse("2022.2.693"), true, SemVerFactory.Parse("2022.2.2334"), true),
    };

    readonly ILogger logger;
    readonly IServerLogService serverLogService;
    readonly IServerLogDeleter serverLogDeleter;
    readonly IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryStore;
    readonly IDocumentStore<ServerTask, string> serverTaskStore;

    public OrphanedTaskLogsDataMigration(
        ILogger logger,
        IServerLogService serverLogService,
        IServerLogDeleter serverLogDeleter,
        IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryStore,
        IDocumentStore<ServerTask, string> serverTaskStore)
    {
        this.logger = logger;
        this.serverLogService = serverLogService;
        this.serverLogDeleter = serverLogDeleter;
        this.installationHistoryStore = installationHistoryStore;
        this.serverTaskStore = serverTaskStore;
    }

    public async Task<DataMigrationResult> Execute(OrphanedTaskLogsDataMigrationState state, CancellationToken cancellationToken)
    {
        // The whole installation history is loaded into memory before the check.
        var installationHistories = installationHistoryStore.Query().ToList();
        if (!OrphanedTaskLogsAffectedVersionChecker.HasCalvaDorBeenUpgradedToAnAffectedVersion(AffectedVersionRanges, installationHistories))
        {
            logger.Information("Skipping {DataMigration} as this instance was never upgraded to an affected version", nameof(OrphanedTaskLogsDataMigration));
            return DataMigrationResult.MigrationCompleted();
        }

        var taskLogFiles = GetTaskLogFiles();
        var serverTaskIdsInDatabase = new List<string>();

        // A raw query reads only the Id column, so whole task documents are never loaded.
        using (var dataReader = serverTaskStore.AsReadOnly().GetQueryExecutor().DbContext.Database.ExecuteReader("SELECT [Id] FROM [ServerTask]", null, null))
        {
            while (await dataReader.ReadAsync(cancellationToken))
            {
                // A value that isn't a string, such as a database null, is added as null.
                serverTaskIdsInDatabase.Add((dataReader[0] as string)!);
            }
        }

        var orphanedTasksDictionary = new Dictionary<string, List<CorrelationId>>();
        foreach (var taskLogFile in taskLogFiles)
        {
            var file = Path.GetFileNameWithoutExtension(taskLogFile);
            // For "ServerTasks-123_abc.txt", file is "ServerTasks-123_abc" and taskId is
            // "ServerTasks-123". A name with no underscore uses the whole name as the task id. The
            // correlation id is always the full name without its extension.
            var taskId = file.Split('_')[0];
            if (orphanedTasksDictionary.TryGetValue(taskId, out var value))
            {
                value.Add(new CorrelationId(file));
            }
            else
            {
                orphanedTasksDictionary.Add(taskId, new List<CorrelationId> { new(file) });
            }
        }

        // Case is ignored, so a key "servertasks-123" matches a database id "ServerTasks-123" and
        // is not deleted.
        var orphanedTasks = orphanedTasksDictionary.Keys.Except(serverTaskIdsInDatabase, StringComparer.OrdinalIgnoreCase);

        foreach (var orphanedTask in orphanedTasks)
        {
            foreach (var taskLogFile in orphanedTasksDictionary[orphanedTask])
            {
                logger.Information("Deleting {TaskLogFile}", taskLogFile);

                // The deleter gets the correlation id made from the file name, not the file path.
                serverLogDeleter.DeleteLog(taskLogFile);
            }
        }

        return DataMigrationResult.MigrationCompleted();
    }

    /// <summary>
    /// Only files directly in the logs root are listed, not files in subfolders. A file is kept
    /// when its full path contains "servertasks" in any case.
    /// </summary>
    List<string> GetTaskLogFiles()
    {
        return Directory.GetFiles(serverLogService.LogsRoot)
            .Where(f => f.Contains("servertasks", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
