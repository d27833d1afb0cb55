/*
 * Keeps link tables in step with the entities being saved, running inside Entity Framework's save
 * pipeline just before changes are written. Both save paths run the same four steps in order.
 * Three typed steps compare the stored Event, Deployment and RunbookRun link rows with the ids
 * each changed entity now holds, delete stale rows at once and queue new rows on the change
 * tracker. A final generic pass gathers the links of every changed IRelatedDocuments entity,
 * deletes rows for deleted or emptied entities, and merges the rest into the RelatedDocument table
 * with one MERGE fed by a table-valued parameter. Each step reports whether it did work, which
 * decides whether the trace activity stays recorded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RelatedDocuments;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Persistence.Database.Interceptors
{
    /// <summary>
    /// Hooks in before the context writes; it has no instance fields, so each call works only from
    /// the DbContext in the event data, and every synchronous method has an async twin with the
    /// same logic that must be changed alongside it.
    /// </summary>
    public class RelatedDocumentsInterceptor : SaveChangesInterceptor
    {
        /// <summary>
        /// The four constants name the columns of the table-valued parameter; they feed both the
        /// SqlMetaData in CreateRelatedDocumentTableValuedParameter and the column references in
        /// GetMergeCommand, and must match the columns of the
        /// dbo.RelatedDocumentTableValuedParameter table type in the database.
        /// </summary>
        const string RelatedDocumentTableValuedParameterIdColumn = "DocumentId";

        /// <summary>
        /// Column carrying the table name of the owning entity, compared with RelatedDocument.Table
        /// in the MERGE.
        /// </summary>
        const string RelatedDocumentTableValuedParameterTableColumn = "DocumentTable";

        /// <summary>
        /// Column carrying the id of the referenced document, compared with
        /// RelatedDocument.RelatedDocumentId.
        /// </summary>
        const string RelatedDocumentTableValuedParameterRelatedDocumentIdColumn = "ReferenceId";

        /// <summary>
        /// Column carrying the referenced document's table as produced by TableName.For, compared
        /// with RelatedDocument.RelatedDocumentTable.
        /// </summary>
        const string RelatedDocumentTableValuedParameterRelatedDocumentTableColumn = "ReferenceTable";

        /// <summary>
        /// Called by SaveChanges before anything is written; it returns result unchanged, so the
        /// save always goes ahead and this method only adds work in front of it.
        /// </summary>
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData,
            InterceptionResult<int> result)
        {
            using var traceActivity =
                ActivitySources.DataAccess.StartActivity($"{nameof(RelatedDocumentsInterceptor)}.{nameof(SavingChanges)}", ActivityKind.Internal);

            var dbContext = eventData.Context;

            // Non-relational providers are skipped, because the steps below use ExecuteDelete and
            // raw SQL, which need a relational provider.
            if (!dbContext.Database.IsRelational())
            {
                return result;
            }

            // The compound | evaluates its right side every time, so all four steps run even after
            // one has returned true; replacing it with || would skip the later steps.
            var anySaved = false;

            anySaved |= TryPopulateEventRelatedDocuments(dbContext);
            anySaved |= TryPopulateDeploymentRelatedMachine(dbContext);
            anySaved |= TryPopulateRunbookRunRelatedMachine(dbContext);
            // Runs last, after the typed steps have queued their new link entities on the change
            // tracker, and scans every tracked entry rather than one entity type.
            anySaved |= PopulateRelatedDocumentsTable(dbContext);

            if (traceActivity != null && !anySaved)
            {
                // Remove the recorded flag as this activity had nothing interesting to report
                traceActivity.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
            }

            return result;
        }

        /// <summary>
        /// Called by SaveChangesAsync; same four steps as SavingChanges, except the trace activity
        /// is only started once the provider is known to be relational.
        /// </summary>
        public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
            InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            var dbContext = eventData.Context;

            if (!dbContext.Database.IsRelational())
            {
                return result;
            }

            using var traceActivity =
                ActivitySources.DataAccess.StartActivity($"{nameof(RelatedDocumentsInterceptor)}.{nameof(SavingChangesAsync)}", ActivityKind.Internal);

            var anySaved = false;

            // Each step is awaited before the next starts because they all share one DbContext,
            // which does not support concurrent operations.
            anySaved |= await TryPopulateEventRelatedDocumentsAsync(dbContext, cancellationToken);
            anySaved |= await TryPopulateDeploymentRelatedMachineAsync(dbContext, cancellationToken);
            anySaved |= await TryPopulateRunbookRunRelatedMachineAsync(dbContext, cancellationToken);
            anySaved |= await PopulateRelatedDocumentsTableAsync(dbContext, cancellationToken);

            if (traceActivity != null && !anySaved)
            {
                // Remove the recorded flag as this activity had nothing interesting to report
                traceActivity.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
            }

            return result;
        }

        /// <summary>
        /// Makes the stored EventRelatedDocument rows of each added or modified Event match its
        /// RelatedDocumentIds. Returns false without any query when no Event is changing, and true
        /// otherwise even if nothing differed.
        /// </summary>
        public bool TryPopulateEventRelatedDocuments(DbContext dbContext)
        {
            var allEvents = GetAddedOrModifiedDocuments<Event>(dbContext);

            if (allEvents.Length == 0)
            {
                // There aren't any changes to event entities
                return false;
            }

            var dbSet = dbContext.Set<EventRelatedDocument>();

            using var traceActivity = ActivitySources.DataAccess.StartActivity(nameof(TryPopulateEventRelatedDocuments),
                ActivityKind.Internal);

            foreach (var @event in allEvents)
            {
                // Reads the ids already stored for this event, issuing one query per changed
                // event.
                var relatedDocuments = dbSet.Where(r => r.EventId == @event.Id)
                    .Select(r => r.RelatedDocumentId).Distinct().ToList();
                // Example: stored {A, B} and the event now lists {B, C}, so idsToInsert is {C},
                // idsToDelete is {A}, and B is left untouched. Except has set semantics, so an id
                // repeated in the event's list is inserted only once.
                var idsToInsert = @event.RelatedDocumentIds.Except(relatedDocuments).ToList();
                var idsToDelete = relatedDocuments.Except(@event.RelatedDocumentIds).ToList();

                // ExecuteDelete sends its DELETE straight to the database, outside the change
                // tracker, instead of waiting for the save now in progress; it is scoped by event
                // id so other events' rows are untouched.
                if (idsToDelete.Any())
                {
                    dbSet.Where(r => r.EventId == @event.Id).Where(r => idsToDelete.Contains(r.RelatedDocumentId))
                        .ExecuteDelete();
                }

                foreach (var relatedDocumentId in idsToInsert)
                {
                    // New rows are only added to the change tracker as Added; the save that
                    // triggered this interceptor inserts them afterwards.
                    dbSet.Add(new EventRelatedDocument(0)
                    {
                        RelatedDocumentId = relatedDocumentId,
                        EventId = @event.Id
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Async twin of TryPopulateEventRelatedDocuments with the same read, diff, delete and add
        /// sequence, passing the caller's token to every database call.
        /// </summary>
        public async Task<bool> TryPopulateEventRelatedDocumentsAsync(DbContext dbContext,
            CancellationToken cancellationToken)
        {
            var allEvents = GetAddedOrModifiedDocuments<Event>(dbContext);

            if (allEvents.Length == 0)
            {
                // There aren't any changes to event entities
                return false;
            }

            var dbSet = dbContext.Set<EventRelatedDocument>();

            using var traceActivity = ActivitySources.DataAccess.StartActivity(
                nameof(TryPopulateEventRelatedDocumentsAsync), ActivityKind.Internal);

            foreach (var @event in allEvents)
            {
                var relatedDocuments = await dbSet.Where(r => r.EventId == @event.Id)
                    .Select(r => r.RelatedDocumentId).Distinct()
                    .ToListAsync(cancellationToken);
                var idsToInsert = @event.RelatedDocumentIds.Except(relatedDocuments).ToList();
                var idsToDelete = relatedDocuments.Except(@event.RelatedDocumentIds).ToList();

                if (idsToDelete.Any())
                {
                    await dbSet.Where(r => r.EventId == @event.Id).Where(r => idsToDelete.Contains(r.RelatedDocumentId))
                        .ExecuteDeleteAsync(cancellationToken);
                }

                foreach (var relatedDocumentId in idsToInsert)
                {
                    dbSet.Add(new EventRelatedDocument(0)
                    {
                        RelatedDocumentId = relatedDocumentId,
                        EventId = @event.Id
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Makes the DeploymentRelatedMachine rows of each added or modified Deployment match its
        /// DeployedToMachineIds, with the same read, diff, delete and add pattern as the event
        /// step; returns false only when no Deployment is changing.
        /// </summary>
        public bool TryPopulateDeploymentRelatedMachine(DbContext dbContext)
        {
            var deployments = GetAddedOrModifiedDocuments<Deployment>(dbContext);

            if (deployments.Length == 0)
            {
                // There aren't any changes to deployment entities
                return false;
            }

            using var traceActivity = ActivitySources.DataAccess.StartActivity(
                nameof(TryPopulateDeploymentRelatedMachine), ActivityKind.Internal);

            foreach (var deployment in deployments)
            {
                var dbSet = dbContext.Set<DeploymentRelatedMachine>();

                // One query per deployment fetches the machine ids already linked to it.
                var relatedMachineIds = dbSet.Where(x => x.DeploymentId == deployment.Id).Select(x => x.MachineId)
                    .Distinct().ToList();

                var actualMachineIds = deployment.DeployedToMachineIds.ToList();

                // Nulls are filtered from inserts only, so a null in DeployedToMachineIds never
                // creates a row. Example: stored {M1, M2} and the deployment holds {M2, M3, null},
                // giving inserts {M3} and deletes {M1}.
                var machineIdsToInsert =
                    actualMachineIds.Except(relatedMachineIds).Where(machineId => machineId != null).ToList();

                var machineIdsToDelete = relatedMachineIds.Except(actualMachineIds).ToList();

                if (machineIdsToDelete.Any())
                {
                    var dbSetToDelete = dbContext.Set<DeploymentRelatedMachine>();
                    // The delete runs immediately and is limited to this deployment's id, so rows
                    // linking the same machines to other deployments stay.
                    dbSetToDelete.Where(x => x.DeploymentId == deployment.Id)
                        .Where(x => machineIdsToDelete.Contains(x.MachineId)).ExecuteDelete();
                }

                if (machineIdsToInsert.Any())
                {
                    var deploymentRelatedMachines =
                        machineIdsToInsert.Select(machineId => new DeploymentRelatedMachine(deployment.Id, machineId));

                    // The new rows join the change tracker and are inserted by the save in
                    // progress.
                    dbContext.Set<DeploymentRelatedMachine>().AddRange(deploymentRelatedMachines.ToArray());
                }
            }

            return true;
        }

        /// <summary>
        /// Async twin of TryPopulateDeploymentRelatedMachine; same diff, with the query and delete
        /// awaited using the caller's token.
        /// </summary>
        public async Task<bool> TryPopulateDeploymentRelatedMachineAsync(DbContext dbContext,
            CancellationToken cancellationToken)
        {
            var deployments = GetAddedOrModifiedDocuments<Deployment>(dbContext);

            if (deployments.Length == 0)
            {
                // There aren't any changes to deployment entities
                return false;
            }

            using var traceActivity = ActivitySources.DataAccess.StartActivity(
                nameof(TryPopulateDeploymentRelatedMachineAsync), ActivityKind.Internal);

            foreach (var deployment in deployments)
            {
                var dbSet = dbContext.Set<DeploymentRelatedMachine>();

                var relatedMachineIds = (await dbSet.Where(x => x.DeploymentId == deployment.Id)
                    .Select(x => x.MachineId).Distinct()
                    .ToListAsync(cancellationToken));

                var actualMachineIds = deployment.DeployedToMachineIds.ToList();

                var machineIdsToInsert =
                    actualMachineIds.Except(relatedMachineIds).Where(machineId => machineId != null).ToList();

                var machineIdsToDelete = relatedMachineIds.Except(actualMachineIds).ToList();

                if (machineIdsToDelete.Any())
                {
                    var dbSetToDelete = dbContext.Set<DeploymentRelatedMachine>();
                    await dbSetToDelete.Where(x => x.DeploymentId == deployment.Id)
                        .Where(x => machineIdsToDelete.Contains(x.MachineId))
                        .ExecuteDeleteAsync(cancellationToken);
                }

                if (machineIdsToInsert.Any())
                {
                    var deploymentRelatedMachines =
                        machineIdsToInsert.Select(machineId => new DeploymentRelatedMachine(deployment.Id, machineId));

                    await dbContext.Set<DeploymentRelatedMachine>()
                        .AddRangeAsync(deploymentRelatedMachines.ToArray(), cancellationToken);
                }
            }

            return true;
        }

        /// <summary>
        /// Makes the RunbookRunRelatedMachine rows of each added or modified RunbookRun match its
        /// DeployedToMachineIds. The run's Id is passed through ToRunbookRunId wherever it is
        /// compared with the stored RunbookRunId or used to build a row.
        /// </summary>
        public bool TryPopulateRunbookRunRelatedMachine(DbContext dbContext)
        {
            var runbookRuns = GetAddedOrModifiedDocuments<RunbookRun>(dbContext);

            if (runbookRuns.Length == 0)
            {
                // There aren't any changes to runbookrun entities
                return false;
            }

            using var traceActivity = ActivitySources.DataAccess.StartActivity(
                nameof(TryPopulateRunbookRunRelatedMachine), ActivityKind.Internal);

            foreach (var runbookRun in runbookRuns)
            {
                var dbSet = dbContext.Set<RunbookRunRelatedMachine>();

                // Reads the machine ids already linked to this run, one query per changed run.
                var relatedMachineIds = dbSet.Where(x => x.RunbookRunId == runbookRun.Id.ToRunbookRunId())
                    .Select(x => x.MachineId)
                    .Distinct().ToList();

                var actualMachineIds = runbookRun.DeployedToMachineIds.ToList();

                // Example: stored {M1} and the run holds {M1, M2}, so M2 is queued for insert and
                // nothing is deleted; null ids are never inserted.
                var machineIdsToInsert =
                    actualMachineIds.Except(relatedMachineIds).Where(machineId => machineId != null).ToList();

                var machineIdsToDelete = relatedMachineIds.Except(actualMachineIds).ToList();

                if (machineIdsToDelete.Any())
                {
                    var dbSetToDelete = dbContext.Set<RunbookRunRelatedMachine>();
                    // Immediate delete, limited to this run so other runs' links to the same
                    // machines survive.
                    dbSetToDelete.Where(x => x.RunbookRunId == runbookRun.Id.ToRunbookRunId())
                        .Where(x => machineIdsToDelete.Contains(x.MachineId))
                        .ExecuteDelete();
                }

                if (machineIdsToInsert.Any())
                {
                    var runbookRunRelatedMachines =
                        machineIdsToInsert.Select(machineId =>
                            new RunbookRunRelatedMachine(runbookRun.Id.ToRunbookRunId(), machineId));

                    dbContext.Set<RunbookRunRelatedMachine>().AddRange(runbookRunRelatedMachines.ToArray());
                }
            }

            return true;
        }

        /// <summary>
        /// Async twin of TryPopulateRunbookRunRelatedMachine with the same diff, awaiting each
        /// database call with the caller's token.
        /// </summary>
        public async Task<bool> TryPopulateRunbookRunRelatedMachineAsync(DbContext dbContext,
            CancellationToken cancellationToken)
        {
            var runbookRuns = GetAddedOrModifiedDocuments<RunbookRun>(dbContext);

            if (runbookRuns.Length == 0)
            {
                // There aren't any changes to runbookrun entities
                return false;
            }

            using var traceActivity = ActivitySources.DataAccess.StartActivity(
                nameof(TryPopulateRunbookRunRelatedMachineAsync), ActivityKind.Internal);

            foreach (var runbookRun in runbookRuns)
            {
                var dbSet = dbContext.Set<RunbookRunRelatedMachine>();

                var relatedMachineIds = (await dbSet.Where(x => x.RunbookRunId == runbookRun.Id.ToRunbookRunId())
                    .Select(x => x.MachineId).Distinct()
                    .ToListAsync(cancellationToken));

                var actualMachineIds = runbookRun.DeployedToMachineIds.ToList();

                var machineIdsToInsert =
                    actualMachineIds.Except(relatedMachineIds).Where(machineId => machineId != null).ToList();

                var machineIdsToDelete = relatedMachineIds.Except(actualMachineIds).ToList();

                if (machineIdsToDelete.Any())
                {
                    var dbSetToDelete = dbContext.Set<RunbookRunRelatedMachine>();
                    await dbSetToDelete.Where(x => x.RunbookRunId == runbookRun.Id.ToRunbookRunId())
                        .Where(x => machineIdsToDelete.Contains(x.MachineId))
                        .ExecuteDeleteAsync(cancellationToken);
                }

                if (machineIdsToInsert.Any())
                {
                    var runbookRunRelatedMachines =
                        machineIdsToInsert.Select(machineId =>
                            new RunbookRunRelatedMachine(runbookRun.Id.ToRunbookRunId(), machineId));

                    await dbContext.Set<RunbookRunRelatedMachine>()
                        .AddRangeAsync(runbookRunRelatedMachines.ToArray(), cancellationToken);
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes first, then merges, and returns true if either list had entries. Each tracked
        /// entry lands in at most one of the two lists, so the delete and the merge work on
        /// different entities.
        /// </summary>
        static bool PopulateRelatedDocumentsTable(DbContext dbContext)
        {
            var (allRelatedDocuments, relatedDocumentsToDelete) = GetRelatedDocumentsForTrackedEntities(dbContext);

            if (relatedDocumentsToDelete.Count > 0)
            {
                DeleteRelatedDocuments(dbContext, relatedDocumentsToDelete);
            }

            if (allRelatedDocuments.Count > 0)
            {
                MergeRelatedDocuments(dbContext, allRelatedDocuments);
            }

            return relatedDocumentsToDelete.Count + allRelatedDocuments.Count > 0;
        }

        /// <summary>
        /// Async twin of PopulateRelatedDocumentsTable with the same order of delete then merge.
        /// </summary>
        static async Task<bool> PopulateRelatedDocumentsTableAsync(DbContext dbContext,
            CancellationToken cancellationToken)
        {
            var (allRelatedDocuments, relatedDocumentsToDelete) = GetRelatedDocumentsForTrackedEntities(dbContext);

            if (relatedDocumentsToDelete.Count > 0)
            {
                await DeleteRelatedDocumentsAsync(dbContext, relatedDocumentsToDelete, cancellationToken);
            }

            if (allRelatedDocuments.Count > 0)
            {
                await MergeRelatedDocumentsAsync(dbContext, allRelatedDocuments, cancellationToken);
            }

            return relatedDocumentsToDelete.Count + allRelatedDocuments.Count > 0;
        }

        /// <summary>
        /// Returns the entities of type T whose entries are Added or Modified; Deleted and
        /// Unchanged entries are left out, so the typed steps never act on an entity being deleted.
        /// </summary>
        T[] GetAddedOrModifiedDocuments<T>(DbContext dbContext) where T : class
        {
            return dbContext.ChangeTracker.Entries<T>().Where(e =>
                    e.State == EntityState.Added ||
                    e.State == EntityState.Modified)
                .Select(e => e.Entity)
                .ToArray();
        }

        /// <summary>
        /// Sorts every changed IRelatedDocuments entity into rows to merge or an id whose rows must
        /// all go. An added entity with no related documents lands in neither list, since nothing
        /// can be stored for it yet.
        /// </summary>
        static (List<RelatedDocument> allRelatedDocuments, List<string> entityIdsWithoutAnyRelatedDocuments)
            GetRelatedDocumentsForTrackedEntities(DbContext dbContext)
        {
            var relatedDocuments = new List<RelatedDocument>();
            var entityIdsWithoutAnyRelatedDocuments = new List<string>();

            // Take a snapshot of the tracked entities before we begin enumerating them
            var entries = dbContext.ChangeTracker.Entries().ToArray();
            foreach (var entry in entries)
            {
                // The property pattern admits only Added, Modified or Deleted entries whose entity
                // implements IRelatedDocuments; Unchanged and Detached entries are skipped.
                if (entry is { State: EntityState.Added or EntityState.Modified or EntityState.Deleted, Entity: IRelatedDocuments entity })
                {
                    // Each IRelatedDocuments entity must expose a property named Id; its current
                    // value becomes the string stored in RelatedDocument.Id.
                    var id = entry.CurrentValues["Id"].ToString()!;

                    if (entry.State == EntityState.Deleted)
                    {
                        // If an entity is deleted, we can just remove all related documents for that entity
                        entityIdsWithoutAnyRelatedDocuments.Add(id);
                    }
                    else
                    {
                        // The owning table comes from the entity's EF mapping and the referenced
                        // table from TableName.For on each pair's type; an entity with id E1
                        // mapped to table T holding one pair (R1, some type) yields one
                        // RelatedDocument (E1, T, R1, that type's table).
                        var table = entry.Metadata.GetTableName()!;
                        var documentRelatedDocuments = entity.RelatedDocuments
                            .Select(r => new RelatedDocument(id, table, r.relatedDocumentId, TableName.For(r.type)))
                            .ToArray();

                        // A modified entity with no related documents must be deleted explicitly
                        // because the MERGE only sees entities present in its parameter, so an
                        // empty entity would never reach the MERGE's delete branch.
                        if (documentRelatedDocuments.Any())
                        {
                            // This entity has related documents that need to be created or replaced
                            relatedDocuments.AddRange(documentRelatedDocuments);
                        }
                        else if (entry.State == EntityState.Modified)
                        {
                            // A modified entity that no longer has any related documents needs its existing ones removed
                            entityIdsWithoutAnyRelatedDocuments.Add(id);
                        }
                    }
                }
            }

            // Get rid of any duplicates
            relatedDocuments = relatedDocuments
                .DistinctBy(x => (x.Id, x.Table, x.RelatedDocumentId, x.RelatedDocumentTable)).ToList();

            // Duplicates were removed above because two identical source rows missing from the
            // table would both hit the MERGE's insert branch. Callers name the second list
            // relatedDocumentsToDelete.
            return (relatedDocuments, entityIdsWithoutAnyRelatedDocuments);
        }

        /// <summary>
        /// Removes every RelatedDocument row whose Id equals one of the given ids, whatever its
        /// Table, sending one DELETE per id straight to the database.
        /// </summary>
        static void DeleteRelatedDocuments(DbContext dbContext, List<string> entityIdsWithoutAnyRelatedDocuments)
        {
            using var traceActivity =
                ActivitySources.DataAccess.StartActivity(nameof(DeleteRelatedDocuments), ActivityKind.Internal);

            var relatedDocuments = dbContext.Set<RelatedDocument>();
            foreach (var id in entityIdsWithoutAnyRelatedDocuments)
            {
                relatedDocuments.Where(r => r.Id == id).ExecuteDelete();
            }
        }

        /// <summary>
        /// Async twin of DeleteRelatedDocuments, awaiting one DELETE per id in turn on the shared
        /// context.
        /// </summary>
        static async Task DeleteRelatedDocumentsAsync(DbContext dbContext, List<string> entityIdsWithoutAnyRelatedDocuments, CancellationToken cancellationToken)
        {
            using var traceActivity =
                ActivitySources.DataAccess.StartActivity(nameof(DeleteRelatedDocumentsAsync), ActivityKind.Internal);

            var relatedDocuments = dbContext.Set<RelatedDocument>();
            foreach (var id in entityIdsWithoutAnyRelatedDocuments)
            {
                await relatedDocuments.Where(r => r.Id == id).ExecuteDeleteAsync(cancellationToken);
            }
        }

        /// <summary>
        /// The CTE narrows the MERGE target to rows whose Id and Table appear in the parameter, so
        /// the NOT MATCHED BY SOURCE delete removes only stale links of entities in this save.
        /// Example: stored (E1,T,A) and (E1,T,B) with parameter rows (E1,T,B) and (E1,T,C): C is
        /// inserted, A deleted, B kept. Only the parameter name is put into the text; all values
        /// travel in the parameter.
        /// </summary>
        static string GetMergeCommand(IDataParameter relatedDocumentTableValuedParameter)
        {
            // This query matches the RelatedDocument entities by Id/Table with the RelatedDocument objects provided as a TVP parameter
            return $@"-- Merge the RelatedDocuments from this transaction with the existing RelatedDocuments
WITH [RelatedDocumentsSlice]
AS
(
    SELECT [Id], [Table], [RelatedDocumentId], [RelatedDocumentTable]
    FROM [RelatedDocument]
    INNER JOIN @{relatedDocumentTableValuedParameter.ParameterName}
    ON ([Id] = [{RelatedDocumentTableValuedParameterIdColumn}] AND [Table] = [{RelatedDocumentTableValuedParameterTableColumn}])
)
MERGE [RelatedDocumentsSlice] AS [Target]
USING @{relatedDocumentTableValuedParameter.ParameterName} AS [Source]
ON [Source].[{RelatedDocumentTableValuedParameterIdColumn}] = [Target].[Id]
    AND [Source].[{RelatedDocumentTableValuedParameterTableColumn}] = [Target].[Table]
    AND [Source].[{RelatedDocumentTableValuedParameterRelatedDocumentIdColumn}] = [Target].[RelatedDocumentId]
    AND [Source].[{RelatedDocumentTableValuedParameterRelatedDocumentTableColumn}] = [Target].[RelatedDocumentTable]

-- If the RelatedDocument exists in this transaction but not in the database, insert it
WHEN NOT MATCHED BY TARGET THEN
INSERT ([Id], [Table], [RelatedDocumentId], [RelatedDocumentTable])
VALUES ([Source].[{RelatedDocumentTableValuedParameterIdColumn}], [Source].[{RelatedDocumentTableValuedParameterTableColumn}], [Source].[{RelatedDocumentTableValuedParameterRelatedDocumentIdColumn}], [Source].[{RelatedDocumentTableValuedParameterRelatedDocumentTableColumn}])

-- If the RelatedDocument exists in the database but not in the transaction, delete it
WHEN NOT MATCHED BY SOURCE THEN DELETE;";
        }

        /// <summary>
        /// Sends every related document of the save in one statement; ExecuteSqlRaw runs at once,
        /// before the entity changes themselves are written.
        /// </summary>
        static void MergeRelatedDocuments(DbContext dbContext, IEnumerable<RelatedDocument> allRelatedDocuments)
        {
            using var traceActivity =
                ActivitySources.DataAccess.StartActivity(nameof(MergeRelatedDocuments), ActivityKind.Internal);

            var relatedDocumentTableValuedParameter = CreateRelatedDocumentTableValuedParameter(allRelatedDocuments);

            // The SqlParameter goes in as a positional argument, and the SQL text refers to it by
            // its @ParameterName.
            dbContext.Database.ExecuteSqlRaw(GetMergeCommand(relatedDocumentTableValuedParameter), relatedDocumentTableValuedParameter);
        }

        /// <summary>
        /// Async twin of MergeRelatedDocuments, running the same MERGE text with the caller's
        /// token.
        /// </summary>
        static async Task MergeRelatedDocumentsAsync(DbContext dbContext, IEnumerable<RelatedDocument> allRelatedDocuments, CancellationToken cancellationToken)
        {
            using var traceActivity =
                ActivitySources.DataAccess.StartActivity(nameof(MergeRelatedDocumentsAsync), ActivityKind.Internal);

            var relatedDocumentTableValuedParameter = CreateRelatedDocumentTableValuedParameter(allRelatedDocuments);

            await dbContext.Database.ExecuteSqlRawAsync(GetMergeCommand(relatedDocumentTableValuedParameter),
                new[] { relatedDocumentTableValuedParameter }, cancellationToken);
        }

        /// <summary>
        /// Wraps the documents in a structured SqlParameter; the records' ordinals 0 to 3 follow
        /// the order of the SqlMetaData columns passed to each SqlDataRecord, which must match the
        /// column order of the table type.
        /// </summary>
        static SqlParameter CreateRelatedDocumentTableValuedParameter(
            IEnumerable<RelatedDocument> relatedDocuments)
        {
            // To pass the related documents into SQL Server as a table-valued parameter, the column names and types
            // are described explicitly and the values are supplied as a list of SqlDataRecords.
            // See https://learn.microsoft.com/en-us/sql/connect/ado-net/sql/table-valued-parameters
            var idColumn = new SqlMetaData(RelatedDocumentTableValuedParameterIdColumn, SqlDbType.NVarChar, 400);
            var tableColumn = new SqlMetaData(RelatedDocumentTableValuedParameterTableColumn, SqlDbType.NVarChar, 400);
            var relatedDocumentIdColumn =
                new SqlMetaData(RelatedDocumentTableValuedParameterRelatedDocumentIdColumn, SqlDbType.NVarChar, 400);
            var relatedDocumentTableColumn =
                new SqlMetaData(RelatedDocumentTableValuedParameterRelatedDocumentTableColumn, SqlDbType.NVarChar, 400);
            // One record per RelatedDocument; the enumerable is read once, here.
            var records = new List<SqlDataRecord>();
            foreach (var relatedDocument in relatedDocuments)
            {
                var sqlRecord = new SqlDataRecord(idColumn, tableColumn, relatedDocumentIdColumn, relatedDocumentTableColumn);
                sqlRecord.SetValue(0, relatedDocument.Id);
                sqlRecord.SetString(1, relatedDocument.Table);
                sqlRecord.SetString(2, relatedDocument.RelatedDocumentId);
                sqlRecord.SetString(3, relatedDocument.RelatedDocumentTable);
                records.Add(sqlRecord);
            }

            // ParameterName is the name GetMergeCommand puts after @, and TypeName must name the
            // table type in the database. An empty record list is sent as null because ADO.NET
            // rejects an empty SqlDataRecord enumeration for a table-valued parameter; the callers
            // here only reach this with at least one document.
            var relatedDocumentTableValuedParameter = new SqlParameter
            {
                ParameterName = "RelatedDocumentTableValuedParameter",
                SqlDbType = SqlDbType.Structured,
                TypeName = "dbo.RelatedDocumentTableValuedParameter",
                Value = records.Any() ? records : null
            };
            return relatedDocumentTableValuedParameter;
        }
    }
}
