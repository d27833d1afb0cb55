/*
 * Moves a project's runbook history from one runbook identifier to another: it re-points
 * snapshots, runs and server tasks from each migration's DatabaseId to its GitId. MigrateRunbooks
 * goes through the runbooks one at a time and opens a task-log block around each. For each
 * runbook, MigrateRunbook repeats batched passes over the three record types until none of them
 * fills a batch. Each batch runs in its own system-scoped unit of work, wrapped in a retry policy
 * for SQL deadlocks, and reports progress to the task log.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using Polly;
using Polly.Retry;
using Serilog;

namespace Octopus.Core.Features.Runbooks
{
    public class MigrateGitRunbookHistoryService : IMigrateGitRunbookHistoryService
    {
        readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        readonly IMigrateGitRunbooksTaskLogService migrateGitRunbooksTaskLogService;
        readonly ILogger logger;

        public MigrateGitRunbookHistoryService(ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
            IMigrateGitRunbooksTaskLogService migrateGitRunbooksTaskLogService,
            ILogger logger)
        {
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            this.migrateGitRunbooksTaskLogService = migrateGitRunbooksTaskLogService;
            this.logger = logger;
        }

        public async Task MigrateRunbooks(
            ProjectId projectId,
            RunbookMigration[] runbooksToMigrate,
            int batchSize,
            CancellationToken cancellationToken)
        {
            // The timed operation covers every runbook in the array; runbooks are migrated one
            // after another, never in parallel.
            using var op = logger.BeginTimedOperation("Migrate Git runbooks");

            foreach (var runbookMigration in runbooksToMigrate)
            {
                // The log block is opened before the runbook's batches so their progress messages
                // land inside it; if MigrateRunbook throws, FinishRunbookBlock is not reached.
                migrateGitRunbooksTaskLogService.AddRunbookBlock(runbookMigration.RunbookName);
                await MigrateRunbook(projectId, runbookMigration, batchSize, cancellationToken);
                migrateGitRunbooksTaskLogService.FinishRunbookBlock();
            }
        }

        async Task MigrateRunbook(ProjectId projectId, RunbookMigration runbookMigration, int batchSize, CancellationToken cancellationToken)
        {
            // Each pass migrates one batch of each type, and all three calls run on every pass
            // because `|=` does not short-circuit. Another pass follows if any type filled its
            // batch, so the loop ends only when every type returned fewer than batchSize records.
            // When a type's count is an exact multiple of batchSize, one extra pass finds nothing
            // for it.
            var processMore = true;
            var runNumber = 0;
            while (processMore)
            {
                processMore = await MigrateSnapshots(projectId, runbookMigration, runNumber, batchSize, cancellationToken);
                processMore |= await MigrateRunbookRuns(projectId, runbookMigration, runNumber, batchSize, cancellationToken);
                processMore |= await MigrateServerTasks(projectId, runbookMigration, runNumber, batchSize, cancellationToken);
                // runNumber only numbers the records in progress messages; which records a pass
                // picks comes from the query filter alone.
                runNumber++;
            }
        }

        /// <summary>
        /// Run the migration for the specified type
        /// </summary>
        /// <returns>true if there are still records to be migrated, false otherwise </returns>
        async Task<bool> RunMigration<TDocument, TKey>(RunbookMigration runbookMigration,
            string typeName,
            int batchSize,
            int runNumber,
            Func<RunbookMigration, IDocumentStore<TDocument, TKey>, CancellationToken, Task<int>> migrateFunc,
            CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            using var op = logger.BeginTimedOperation("Processing Git Runbook {TypeName} Migrations", typeName);
            var systemScopedUnitOfWorkExecutor = systemScopedUnitOfWorkExecutorProvider.GetExecutor();
            // Each retry attempt gets a new unit of work from the same executor, so a batch rolled
            // back by a deadlock is read and updated again from the start.
            var result = await CreateRetryPolicy(typeName).ExecuteAsync(async () =>
            {
                return await systemScopedUnitOfWorkExecutor.Execute(async (IDocumentStore<TDocument, TKey> documentStore, CancellationToken unitOfWorkCancellationToken) =>
                {
                    return await migrateFunc(runbookMigration, documentStore, unitOfWorkCancellationToken);
                }, cancellationToken, $"RunMigration");
            });
            op.Complete();
            logger.Information("Finished Git Runbook {TypeName} Migration", typeName);
            // A full batch means there may be more records left. For example, 100 of 100 returns
            // true, and 37 of 100 returns false.
            return result == batchSize;
        }

        void LogMigrationProgress(int runNumber, int currentCount, int batchSize, string typeName)
        {
            // An empty batch logs nothing. Otherwise, with runNumber 2, batchSize 100 and 40
            // records, the message reads "records 201 to 240"; with a single record it reads
            // "record 201".
            if (currentCount <= 0) return;
            var firstRecordNumber = (runNumber * batchSize) + 1;
            var lastRecordNumber = (runNumber * batchSize) + currentCount;
            if (lastRecordNumber > firstRecordNumber)
            {
                migrateGitRunbooksTaskLogService.AddLogMessage($"Migrating Git Runbook {typeName}: records {firstRecordNumber} to {lastRecordNumber} ");
            }
            else
            {
                migrateGitRunbooksTaskLogService.AddLogMessage($"Migrating Git Runbook {typeName}: record {firstRecordNumber} ");
            }
        }

        async Task<bool> MigrateSnapshots(ProjectId projectId, RunbookMigration runbookMigration, int runNumber, int batchSize, CancellationToken cancellationToken)
        {
            const string typeName = "Snapshots";
            return await RunMigration<RunbookSnapshot, string>(runbookMigration, typeName, batchSize, runNumber, async (r, d, c) =>
            {
                // No Skip is needed: updated snapshots carry GitId and no longer match the
                // DatabaseId filter, so each pass's query returns the next newest unmigrated batch
                // by Assembled time.
                var items = await d.Query()
                    .Where(s => s.ProjectId == projectId && s.RunbookId == runbookMigration.DatabaseId)
                    .OrderByDescending(s => s.Assembled)
                    .Take(batchSize)
                    .ToListAsync(c);

                LogMigrationProgress(runNumber, items.Count, batchSize, typeName);
                foreach (var item in items)
                {
                    // Snapshots change their runbook through ChangeRunbookId, while runs and
                    // server tasks below assign RunbookId directly.
                    item.ChangeRunbookId(runbookMigration.GitId);
                    await d.Update(item, c);
                }

                return items.Count;
            }, cancellationToken);
        }

        async Task<bool> MigrateRunbookRuns(ProjectId projectId, RunbookMigration runbookMigration, int runNumber, int batchSize, CancellationToken cancellationToken)
        {
            const string typeName = "Runs";
            return await RunMigration<RunbookRun, string>(runbookMigration, typeName, batchSize, runNumber, async (r, d, c) =>
            {
                // As with snapshots, runs already moved to GitId drop out of the filter, so each
                // pass takes the newest remaining runs by Created time.
                var items = await d.Query()
                    .Where(s => s.ProjectId == projectId && s.RunbookId == runbookMigration.DatabaseId)
                    .OrderByDescending(s => s.Created)
                    .Take(batchSize)
                    .ToListAsync(c);

                LogMigrationProgress(runNumber, items.Count, batchSize, typeName);
                foreach (var item in items)
                {
                    item.RunbookId = runbookMigration.GitId;
                    await d.Update(item, c);
                }

                return items.Count;
            }, cancellationToken);
        }

        async Task<bool> MigrateServerTasks(ProjectId projectId, RunbookMigration runbookMigration, int runNumber, int batchSize, CancellationToken cancellationToken)
        {
            const string typeName = "Server Tasks";
            return await RunMigration<ServerTask, string>(runbookMigration, typeName, batchSize, runNumber, async (r, d, c) =>
            {
                // The RowLock and UpdLock hints make SQL Server take row-level update locks on the
                // server task rows as they are read. Those locks are held while the same unit of
                // work updates them, and the newest tasks by QueueTime are taken first.
                var items = await d.Query()
                    .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                    .Where(s => s.ProjectId == projectId && s.RunbookId == runbookMigration.DatabaseId)
                    .OrderByDescending(s => s.QueueTime)
                    .Take(batchSize)
                    .ToListAsync(c);

                LogMigrationProgress(runNumber, items.Count, batchSize, typeName);
                foreach (var item in items)
                {
                    item.RunbookId = runbookMigration.GitId;
                    await d.Update(item, c);
                }

                return items.Count;
            }, cancellationToken);
        }

        AsyncRetryPolicy CreateRetryPolicy(string migrationTypeName)
        {
            // Only SqlException number 1205 is retried; any other exception, or a sixth deadlock,
            // propagates to the caller.
            return Policy.Handle<Exception>(e =>
                    (e as SqlException)?.Number == 1205) // Deadlock
                .WaitAndRetryAsync(5, retries => TimeSpan.FromSeconds(1) * retries, (ex, retryTimeSpan, retryCount, _) =>
                {
                    logger.Warning(ex, "An error occurred migrating Git Runbook {MigrationTypeName}. Trying again in {RetryTimeSpan}. Retry attempt {RetryCount}.", migrationTypeName, retryTimeSpan, retryCount);
                });
        }
    }
}
