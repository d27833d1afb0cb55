/*
 * Permanently purges a space that is already marked deleted: it deletes package directories from
 * disk, then every database row belonging to the space, along with the attachments, activity logs
 * and logos those rows point to, and finally the DeletedSpace record itself. DeleteSpace drives
 * the sequence, checking for cancellation between steps. Each table is cleared in batches of
 * BatchSize: the matching rows are counted once, and each pass loads the first batch that remains,
 * removes it and saves. Batches yields the passes and UpdateProgress turns them into percentages
 * on the task log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Spaces
{
    public class CleanupDeletedSpace : ICleanupDeletedSpace
    {
        /// <summary>
        /// Used as the row limit for each delete pass, the block size for package batches, and the
        /// divisor in Batches.
        /// </summary>
        const int BatchSize = 100;

        /// <summary>
        /// Resolved once so that RunDeleteQuery&lt;T&gt; can be built for document types known only
        /// at runtime; a failed lookup makes the type initializer throw.
        /// </summary>
        static readonly MethodInfo RunDeleteQueryMethod =
            typeof(CleanupDeletedSpace).GetMethod(nameof(RunDeleteQuery), BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new Exception("Could not find method RunDeleteQuery");

        /// <summary>
        /// Every Entity Framework document type that carries a space id, except Event, so event
        /// rows are left behind by the generic delete loop.
        /// </summary>
        static readonly Type[] AllDocumentTypesWithSpaceId = DocumentTypeExtensionMethods.EntityFrameworkDocumentTypes
                                                                                         .Where(t => typeof(IMayHaveSpace).IsAssignableFrom(t))
                                                                                         .Where(t => t != typeof(Octopus.Core.Model.Events.Event))
                                                                                         .ToArray();
        readonly Octopus.Core.BuiltInFeed.IBuiltInPackageRepository builtInPackageRepository;
        readonly Octopus.Shared.Util.IOctopusFileSystem fileSystem;
        readonly Octopus.Core.Model.Artifacts.IAttachmentStore attachmentStore;
        readonly Octopus.Core.Model.Logging.IServerLogDeleter logDeleter;

        public CleanupDeletedSpace(IBuiltInPackageRepository builtInPackageRepository, IOctopusFileSystem fileSystem, IAttachmentStore attachmentStore, IServerLogDeleter logDeleter)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.fileSystem = fileSystem;
            this.attachmentStore = attachmentStore;
            this.logDeleter = logDeleter;
        }

        /// <summary>
        /// Throws InvalidOperationException if no DeletedSpace row exists for the id. The
        /// join-based deletes run before the generic loop because they find their rows through
        /// Deployment and Project SpaceIds; once those parent rows are gone, the joins would match
        /// nothing.
        /// </summary>
        public async Task DeleteSpace(SpaceId spaceId, OctopusDbContext dbContext, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Sagas.StartActivity("DeleteSpace", ActivityKind.Internal);
            activity?.SetTag("octopus.space_id", spaceId);

            cancellationToken.ThrowIfCancellationRequested();

            var deletedSpace = await dbContext.Set<DeletedSpace>().FindAsync(new object[] { spaceId.Value }, cancellationToken);

            if (deletedSpace == null)
                throw new InvalidOperationException($"Deleted space with id {spaceId.Value} was not found");
            
            await DeletePackages(dbContext, spaceId, taskLog, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            await DeleteDeploymentRelatedMachine(dbContext, spaceId, taskLog, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            await DeleteProjectLibraryVariableSet(dbContext, spaceId, taskLog, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            
            await DeleteArgoCDApplicationSourceGitStates(dbContext, spaceId, taskLog, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var documentType in AllDocumentTypesWithSpaceId)
            {
                // Builds and invokes RunDeleteQuery<T> for this document type, then awaits the
                // returned Task so the types are cleared one after another on the same context.
                await (Task)RunDeleteQueryMethod.MakeGenericMethod(documentType)
                                                .Invoke(this, [dbContext, spaceId, attachmentStore, logDeleter, taskLog, cancellationToken])!;
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (deletedSpace.LogoAttachmentKey != null)
            {
                await attachmentStore.DeleteAsync(deletedSpace.LogoAttachmentKey.Value, cancellationToken);
            }

            // The DeletedSpace row is removed last, after all dependent data, so it remains
            // available if an earlier step throws or is cancelled.
            dbContext.Set<DeletedSpace>().Remove(deletedSpace);
            await dbContext.SaveChangesAsync(cancellationToken);
            // BatchSize is 100, so this reports 100 percent.
            UpdateProgress(BatchSize, "Deleting the space document.", taskLog);
        }

        /// <summary>
        /// These rows carry no space id of their own, so they are selected by joining to Deployment
        /// and filtering on the deployment's space.
        /// </summary>
        static async Task DeleteDeploymentRelatedMachine(OctopusDbContext dbContext, SpaceId spaceId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var query = dbContext.Set<DeploymentRelatedMachine>()
                                 .UseQuerySplittingBehaviorForAggregate()
                                 .Join(dbContext.Set<Deployment>().UseQuerySplittingBehaviorForAggregate(),
                                       drm => drm.DeploymentId, d => d.Id, (drm, d) => new { drm, d })
                                 .Where(x => x.d.SpaceId == spaceId)
                                 .Select(x => x.drm);

            var recordToDeleteCount = await query.CountAsync(cancellationToken);

            // The pass count is fixed by the count taken above. For 250 rows, Batches yields
            // (1,3), (2,3) and (3,3), which report 33, 66 and 100 percent.
            foreach (var (current, total) in Batches(recordToDeleteCount))
            {
                UpdateProgress(current,
                               total,
                               $"Deleting {recordToDeleteCount} '{nameof(DeploymentRelatedMachine)}' {"document".Plural(recordToDeleteCount)}.",
                               taskLog);

                // There is no Skip, because the previous pass's rows were removed and saved, so
                // the same query returns the next rows still present.
                await foreach (var machine in query.OrderBy(drm => drm.Id).Take(BatchSize).AsAsyncEnumerable(cancellationToken))
                {
                    dbContext.Remove(machine);
                }

                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Selected through a join to Project, since the link rows are found by the owning
        /// project's space.
        /// </summary>
        static async Task DeleteProjectLibraryVariableSet(OctopusDbContext dbContext, SpaceId spaceId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var query = dbContext.Set<ProjectLibraryVariableSet>()
                                 .UseQuerySplittingBehaviorForAggregate()
                                 .Join(dbContext.Set<Project>().UseQuerySplittingBehaviorForAggregate(),
                                       plvs => plvs.ProjectId, p => p.Id, (plvs, p) => new { plvs, p })
                                 .Where(x => x.p.SpaceId == spaceId)
                                 .Select(x => x.plvs);

            var recordToDeleteCount = await query.CountAsync(cancellationToken);

            foreach (var (current, total) in Batches(recordToDeleteCount))
            {
                UpdateProgress(current,
                               total,
                               $"Deleting {recordToDeleteCount} '{nameof(ProjectLibraryVariableSet)}' {"document".Plural(recordToDeleteCount)}.",
                               taskLog);

                // Ordered by ProjectId, and each pass takes whatever first BatchSize rows remain
                // after the last save.
                await foreach (var machine in query.OrderBy(plvs => plvs.ProjectId).Take(BatchSize).AsAsyncEnumerable(cancellationToken))
                {
                    dbContext.Remove(machine);
                }

                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Only removes package directories from the file system; this method removes no
        /// IndexedPackage rows.
        /// </summary>
        async Task DeletePackages(OctopusDbContext dbContext, SpaceId spaceId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Trace("Retrieving packages to delete.");
            // Streams the space's packages and groups them into blocks of BatchSize, then
            // materializes the blocks into a list paired with a zero-based index used for
            // progress.
            var packagesQuery = (await dbContext.Set<IndexedPackage>()
                                                .Where(p => p.SpaceId == spaceId)
                                                .AsAsyncEnumerable(cancellationToken)
                                                .BatchWithBlockSize(BatchSize)
                                                .ToListAsync(cancellationToken))
                                .Select((p, i) => (p, i));

            var packageCount = 0;
            foreach (var (packages, i) in packagesQuery)
            {
                // The index starts at 0, so with 3 blocks the reported progress is 0, 33 and 66
                // percent.
                UpdateProgress(i, packagesQuery.Count(), "Deleting packages.", taskLog);

                await foreach (var package in packages.WithCancellation(cancellationToken))
                {
                    // Each package directory is the package id under the space's packages
                    // directory. Deletion is tried up to three times and failures are ignored, so
                    // the count below includes packages whose directory may still exist.
                    await fileSystem.DeleteDirectoryAsync(Path.Combine(builtInPackageRepository.GetPackagesDirectory(spaceId), package.PackageId),
                                                          cancellationToken,
                                                          DeletionOptions.TryThreeTimesIgnoreFailure);
                    packageCount++;
                }
            }

            taskLog.Trace($"Deleted {packageCount} {"package".Plural(packageCount)}.");
        }


        /// <summary>
        /// These rows carry their own SpaceId, so no join is needed.
        /// </summary>
        async Task DeleteArgoCDApplicationSourceGitStates(OctopusDbContext dbContext, SpaceId spaceId, ITaskLog taskLog,
                                                          CancellationToken cancellationToken)
        {
            var query = dbContext
                        .Set<ArgoCDApplicationSourceGitState>()
                        .Where(s => s.SpaceId == spaceId);

            var recordToDeleteCount = await query.CountAsync(cancellationToken);

            foreach (var (current, total) in Batches(recordToDeleteCount))
            {
                UpdateProgress(current,
                               total,
                               $"Deleting {recordToDeleteCount} '{nameof(ArgoCDApplicationSourceGitState)}' {"document".Plural(recordToDeleteCount)}.",
                               taskLog);

                // Ordered by CommitSha. As elsewhere, each pass removes the first BatchSize rows
                // still remaining.
                await foreach (var gitState in query.OrderBy(s => s.CommitSha).Take(BatchSize).AsAsyncEnumerable(cancellationToken))
                {
                    dbContext.Remove(gitState);
                }

                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Generic body invoked by reflection for each type in AllDocumentTypesWithSpaceId. Before
        /// removing each row, it cleans up the row's external data: attachments, activity logs and
        /// logo.
        /// </summary>
        static async Task RunDeleteQuery<T>(OctopusDbContext dbContext, SpaceId spaceId, IAttachmentStore attachmentStore, IServerLogDeleter logDeleter, ITaskLog taskLog, CancellationToken cancellationToken) where T : class, IMayHaveSpace
        {
            var query = dbContext.Set<T>()
                                 .UseQuerySplittingBehaviorForAggregate()
                                 .Where(e => e.SpaceId == spaceId);

            var recordToDeleteCount = await query.CountAsync(cancellationToken);

            foreach (var (current, total) in Batches(recordToDeleteCount))
            {
                UpdateProgress(current, total, $"Deleting {recordToDeleteCount} '{typeof(T).Name}' {"document".Plural(recordToDeleteCount)}.", taskLog);

                // This is a deferred query; each enumeration of batch runs it against the database
                // again.
                var batch = query.OrderBy(e => e.SpaceId).Take(BatchSize).AsAsyncEnumerable(cancellationToken);

                // Tenants are first disconnected from all their projects and those changes are
                // saved, before the same batch is loaded again below and removed.
                if (typeof(T) == typeof(Tenant))
                {
                    await foreach (var tenant in batch.Cast<Tenant>())
                    {
                        tenant.DisconnectAllProjects();
                        dbContext.Entry(tenant).DetectAggregateChanges();
                    }

                    await dbContext.SaveChangesAsync(cancellationToken);
                }

                // External data is deleted before the row is marked for removal, and all rows in
                // the pass are committed by one SaveChangesAsync.
                await foreach (var entity in batch)
                {
                    await TryDeleteAttachments(entity, attachmentStore, taskLog, cancellationToken);
                    TryDeleteActivityLogs(entity, logDeleter, taskLog, cancellationToken);
                    await TryDeleteLogo(entity, attachmentStore, taskLog, cancellationToken);

                    dbContext.Remove(entity);
                }

                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Does nothing for entities that do not implement IHaveAttachments; otherwise deletes
        /// every referenced attachment key from the store.
        /// </summary>
        static async Task TryDeleteAttachments<T>(T entity, IAttachmentStore attachmentStore, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (entity is not IHaveAttachments entityThatHasAttachments)
            {
                return;
            }

            taskLog.Trace($"Deleting Attachments related to '{typeof(T).Name}'.");

            foreach (var key in entityThatHasAttachments.AttachmentReferences.Select(a => a.Key))
            {
                // Checked per key, so a long attachment list can be interrupted partway. Keys
                // deleted before cancellation stay deleted while the row remains.
                cancellationToken.ThrowIfCancellationRequested();
                await attachmentStore.DeleteAsync(key, cancellationToken);
            }
        }

        /// <summary>
        /// Synchronous: each correlation id's log is deleted through the log deleter, with null
        /// passed as the second argument.
        /// </summary>
        static void TryDeleteActivityLogs<T>(T entity, IServerLogDeleter logDeleter, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (entity is not IHaveActivityLogs entityThatHasLogs)
            {
                return;
            }

            taskLog.Trace($"Deleting Activity Logs related to '{typeof(T).Name}'.");

            foreach (var correlationId in entityThatHasLogs.CorrelationIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                logDeleter.DeleteLog(correlationId, null);
            }
        }

        /// <summary>
        /// Skips entities without the IHaveLogo interface, and entities whose logo key is null.
        /// </summary>
        static async Task TryDeleteLogo<T>(T entity, IAttachmentStore attachmentStore, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (entity is not IHaveLogo hasLogo)
            {
                return;
            }

            var logo = hasLogo.LogoAttachmentKey;

            if (logo == null)
            {
                return;
            }

            taskLog.Trace($"Deleting Logo related to '{typeof(T).Name}'.");
            
            await attachmentStore.DeleteAsync(logo.Value, cancellationToken);
        }

        /// <summary>
        /// Converts a 1-based pass number into a truncated percentage: pass 2 of 3 gives 2/3*100,
        /// which is 66. A total of 0 never reaches here, because Batches yields nothing for zero
        /// rows.
        /// </summary>
        static void UpdateProgress(int count, int total, string messageText, ITaskLog taskLog)
            => UpdateProgress((int)((double)count / total * 100), messageText, taskLog);

        static void UpdateProgress(int progressPercentage, string messageText, ITaskLog taskLog)
        {
            taskLog.UpdateProgress(progressPercentage, messageText);
        }

        /// <summary>
        /// Takes a decimal so the division is not integer division and Math.Ceiling rounds a
        /// partial batch up. For example, 101 rows gives 2 passes, and 0 rows gives none.
        /// </summary>
        static IEnumerable<(int current, int total)> Batches(decimal total)
        {
            var batchCount = (int)Math.Ceiling(total / BatchSize);
            for (var i = 1; i <= batchCount; i++)
            {
                yield return (i, batchCount);
            }
        }
    }
}
