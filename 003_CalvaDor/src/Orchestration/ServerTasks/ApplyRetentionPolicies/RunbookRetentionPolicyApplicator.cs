/*
 * Applies retention to one runbook: expired runbook runs are deleted first, then expired
 * snapshots, each pass inside its own unit of work. Apply builds a log prefix from the project and
 * runbook names and passes it to both passes. The run pass works out the effective policy,
 * replacing an inherited default with the space default or a 100-item count policy. It gathers the
 * expired run ids by a git or non-git query, then walks every run of the runbook, keeping
 * dashboard and unexpired runs. The snapshot pass compares all snapshots against the
 * expired-unpublished ids, and both passes record a deletion event per removed item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    public partial class RunbookRetentionPolicyApplicator
    {
        /// <summary>
        /// Resolved lazily; its Value is read only when a deletion event is built or the space
        /// default policy is looked up.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IRawEventStore eventStore;
        readonly RetentionConfig runbookRetentionConfig;
        /// <summary>
        /// Fixed once from the clock's UTC time in the constructor, so it stays the same across
        /// every call to Apply on this instance.
        /// </summary>
        readonly DateTimeOffset startingPoint;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public RunbookRetentionPolicyApplicator(Lazy<ISpecificSpacePartition> spacePartition, IRawEventStore eventStore, RetentionConfig runbookRetentionConfig, IClock clock, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.spacePartition = spacePartition;
            this.eventStore = eventStore;
            this.runbookRetentionConfig = runbookRetentionConfig;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            startingPoint = clock.GetUtcTime();
        }

        /// <summary>
        /// Runs are processed before snapshots, each in a separate unit of work. Errors thrown
        /// while removing runs are caught and logged inside DeleteRun, so they do not stop the
        /// snapshot pass. Errors thrown by the queries themselves still propagate.
        /// </summary>
        public async Task Apply(CleanupScope policy, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Prefix added to every log line, e.g. project "Ops" and runbook "Backup" give
            // "Ops/[Backup] - ".
            var logGrouping = $"{policy.ProjectName}/[{policy.RunbookName}] - ";
            await DeleteRuns(policy, logGrouping, taskLog, cancellationToken);
            await DeleteSnapshots(policy, logGrouping, taskLog, cancellationToken);
        }

        async Task DeleteSnapshots(CleanupScope cleanupScope, string logGrouping, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The executor supplies the query executor and snapshot store to the lambda together
            // with its own token. The name is passed as the operation label.
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<RunbookSnapshot, string>>(async (queryExecutor, runbookSnapshotDocumentStore, ct) =>
                {
                    var expiredSnapshotIds = await GetExpiredUnpublishedSnapshotIds(queryExecutor, cleanupScope.ProjectId, cleanupScope.RunbookId, ct);

                    // Returning early here skips loading the full snapshot list when nothing has
                    // expired.
                    if (expiredSnapshotIds.None())
                    {
                        taskLog.Info(logGrouping + "No runbook snapshots were deleted");
                        return;
                    }

                    // The list holds every snapshot of this runbook, newest assembled first, so
                    // the log lines come out in that order.
                    var runbookSnapshots = GetSnapshots(queryExecutor, cleanupScope.ProjectId, cleanupScope.RunbookId);
                    var runbookSnapshotsToDelete = new List<SnapshotToDelete>();

                    foreach (var runbookSnapshot in runbookSnapshots)
                    {
                        ct.ThrowIfCancellationRequested();

                        // Any snapshot whose id is not in the expired set is kept and only logged.
                        if (!expiredSnapshotIds.Contains(runbookSnapshot.Id))
                        {
                            taskLog.Info(logGrouping + $"Runbook snapshot {runbookSnapshot.Name} hasn't expired yet, is currently published or is associated with runbook runs, so it will be kept");
                        }
                        else
                        {
                            // The reason text quotes the configured day count, e.g. the default 7
                            // gives "only the last 7 days of snapshots are kept." The same text
                            // goes to the task log and into the audit event.
                            var reason = $"Runbook snapshot {runbookSnapshot.Name} will be deleted. Reason: only the last {runbookRetentionConfig.SnapshotDaysRetained} days of snapshots are kept.";
                            taskLog.Info(logGrouping + reason);
                            // The event is only built here. It is stored after the snapshot is
                            // removed, inside the deleting overload.
                            var deleteEvent = Event.Build(EventCategory.RunbookSnapshotDeletedByRetention, spacePartition.Value.GetSpaceId())
                                .Append("Runbook snapshot ")
                                .Append(runbookSnapshot.Name)
                                .Append(" from runbook ")
                                .AppendRunbook(cleanupScope.RunbookName, cleanupScope.RunbookId)
                                .Append(" in project ")
                                .AppendReference(cleanupScope.ProjectName, cleanupScope.ProjectId)
                                .Append(" was deleted by retention policy. Reason: ")
                                .Append(reason);

                            runbookSnapshotsToDelete.Add(new SnapshotToDelete(runbookSnapshot, deleteEvent));
                        }
                    }

                    if (runbookSnapshotsToDelete.Count > 0)
                    {
                        await DeleteSnapshots(queryExecutor, runbookSnapshotDocumentStore, runbookSnapshotsToDelete, logGrouping, taskLog, ct);
                    }
                },
                cancellationToken,
                nameof(DeleteSnapshots));
        }

        IEnumerable<RunbookSnapshotPartial> GetSnapshots(IOctopusQueryExecutor queryExecutor, ProjectId projectId, RunbookIdentifier runbookId)
        {
            // The stored RunbookId is compared against the legacy string form of the identifier.
            // Only Id and Name are projected, and ToList materialises the rows before the caller
            // iterates.
            var snapshots = queryExecutor.Query<RunbookSnapshot>().Where(r => r.ProjectId == projectId && r.RunbookId == runbookId.ToLegacyStringId()).OrderByDescending(r => r.Assembled)
                .Select(r => new RunbookSnapshotPartial(r.Id, r.Name))
                .ToList();
            return snapshots;
        }

        async Task DeleteRuns(CleanupScope cleanupScope, string logGrouping, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<RunbookRun, string>>(async (queryExecutor, runbookRunDocumentStore, ct) =>
                {
                    // A DefaultRunbookRetentionPolicy is replaced by the space or system default
                    // before this check. Any resolved policy that is not count-based is treated as
                    // keep-forever and nothing is deleted.
                    var policy = await ApplyPolicyInheritance(cleanupScope.RunRetentionPolicy, queryExecutor, logGrouping, taskLog, ct);
                    if (policy is not CountBasedRunbookRetentionPolicy countPolicy)
                    {
                        taskLog.Info(logGrouping + "Retention policy set to keep forever - no runbook runs were deleted");
                        return;
                    }

                    // Git runbooks are queried by their git id and the project's default branch.
                    // IsGitRunbook throws if a git runbook has no default branch.
                    var expiredRunIds = cleanupScope.IsGitRunbook(out var runbookGitId)
                        ? GetExpiredGitRunIds(queryExecutor, cleanupScope.ProjectId, runbookGitId, cleanupScope.DefaultBranch, countPolicy)
                        : GetExpiredRunIds(queryExecutor, cleanupScope.ProjectId, cleanupScope.RunbookId, countPolicy);

                    if (expiredRunIds.None())
                    {
                        taskLog.Info(logGrouping + "No runbook runs were deleted");
                        return;
                    }

                    var dashboardRunbookRuns = GetRunbookRunsOnDashboard(queryExecutor);

                    // Runs are fetched in full for this runbook, not only the expired ones, so
                    // every run gets a keep or delete log line.
                    var runbookRuns = await GetRuns(queryExecutor, cleanupScope.ProjectId, cleanupScope.RunbookId, ct);

                    taskLog.Info(logGrouping + "Runbook runs currently on the dashboard: " +
                                 string.Join(", ", dashboardRunbookRuns.OrderBy(x => x.Created).Select(s => s.Name)));
                    var expiredRunbookRuns = new List<RunToDelete>();
                    // A hash set makes each lookup constant time. The dashboard check comes first,
                    // so a run that is both expired and on the dashboard is kept.
                    var dashboardRunsIds = dashboardRunbookRuns.Select(r => r.Id).ToHashSet();
                    foreach (var runbookRun in runbookRuns)
                    {
                        ct.ThrowIfCancellationRequested();

                        if (dashboardRunsIds.Contains(runbookRun.Id))
                        {
                            taskLog.Info(logGrouping + $"Runbook run {runbookRun.Name} is on the dashboard, so it will be kept");
                            continue;
                        }

                        if (!expiredRunIds.Contains(runbookRun.Id))
                        {
                            taskLog.Info(logGrouping + $"Runbook run {runbookRun.Name} hasn't expired yet, so it will be kept");
                        }
                        else
                        {
                            // Items means a count per environment and anything else means days,
                            // e.g. QuantityToKeep 3 with Items gives "only the last 3 runbook runs
                            // per environment are kept."
                            var retentionDescription = countPolicy.Unit == RunbookRetentionUnit.Items
                                ? $"Runbook run {runbookRun.Name} will be deleted. Reason: only the last {countPolicy.QuantityToKeep} runbook runs per environment are kept."
                                : $"Runbook run {runbookRun.Name} will be deleted. Reason: only the last {countPolicy.QuantityToKeep} days of runbook runs are kept.";

                            taskLog.Info(logGrouping + retentionDescription);

                            var deleteEvent = Event.Build(EventCategory.RunbookRunDeletedByRetention, spacePartition.Value.GetSpaceId())
                                .Append("Runbook run ")
                                .Append(runbookRun.Name)
                                .Append(" from runbook ")
                                .AppendRunbook(cleanupScope.RunbookName, cleanupScope.RunbookId)
                                .Append(" in project ")
                                .AppendReference(cleanupScope.ProjectName, cleanupScope.ProjectId)
                                .Append(" was deleted by retention policy. Reason: ")
                                .Append(retentionDescription);
                            expiredRunbookRuns.Add(new RunToDelete(runbookRun, deleteEvent));
                        }
                    }

                    if (expiredRunbookRuns.Count > 0)
                    {
                        await DeleteRun(queryExecutor, runbookRunDocumentStore, expiredRunbookRuns, logGrouping, taskLog, ct);
                    }
                },
                cancellationToken,
                nameof(DeleteRuns));
        }

    /// <summary>
    /// Only a DefaultRunbookRetentionPolicy triggers a lookup; any other policy is returned
    /// unchanged. The space default is found by the partition's SpaceId. If it is missing, a
    /// warning is logged and a count policy keeping 100 items is used.
    /// </summary>
    async Task<RunbookRetentionPolicy> ApplyPolicyInheritance(RunbookRetentionPolicy policy, IOctopusQueryExecutor queryExecutor, string logGrouping, ITaskLog taskLog, CancellationToken ct)
    {
        if (policy is not DefaultRunbookRetentionPolicy)
            // No override - go with the provided policy
            return policy;

        taskLog.Info($"{logGrouping}Retention policy set to inherit space level default.");

        var spaceDefault = await queryExecutor.Query<SpaceDefaultRunbookRetentionPolicy>()
            .FirstOrDefaultAsync(p => p.SpaceId == spacePartition.Value.SpaceId, ct);
        if (spaceDefault == null)
        {
            taskLog.Warn($"{logGrouping}Could not find space default policy, using system default.");
        }

        // The null-coalescing covers both a missing space default and a space default whose
        // conversion yields null, so both fall back to the 100-item policy.
        return spaceDefault?.ToRetentionPolicy() ?? new CountBasedRunbookRetentionPolicy(100, RunbookRetentionUnit.Items);
    }

        async Task<List<RunbookRunPartial>> GetRuns(IOctopusQueryExecutor queryExecutor, ProjectId projectId, RunbookIdentifier runbookId, CancellationToken cancellationToken)
        {
            // Runs are ordered by environment, then tenant, then newest first, so the keep and
            // delete log lines are grouped per environment and tenant.
            var runbookRuns = await queryExecutor.Query<RunbookRun>()
                .Where(r => r.ProjectId == projectId
                            && r.RunbookId == runbookId.ToLegacyStringId())
                .OrderBy(r => r.EnvironmentId)
                .ThenBy(r => r.TenantId)
                .ThenByDescending(r => r.Created)
                .Select(r => new RunbookRunPartial(r.Id, r.Created, r.Name))
                .ToListAsync(cancellationToken);
            return runbookRuns;
        }

        /// <summary>
        /// Each run is loaded by id, removed through the store acting with all permissions, then
        /// deleted by id through the query executor, and only then is its audit event stored. The
        /// first exception, including a cancellation raised in the loop, is caught and logged, and
        /// the remaining runs are skipped.
        /// </summary>
        async Task DeleteRun(IOctopusQueryExecutor queryExecutor, IDocumentStore<RunbookRun, string> runbookRunDocumentStore, IEnumerable<RunToDelete> expiredRuns, string logGrouping, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                foreach (var expiredRun in expiredRuns)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    taskLog.Verbose("Delete runbook run " + expiredRun.Run.Name);

                    var runbookRun = await runbookRunDocumentStore.GetAsync(expiredRun.Run.Id, cancellationToken);

                    await runbookRunDocumentStore.AsUserWithAllPermissions()
                        .Remove(runbookRun, cancellationToken: cancellationToken);

                    await queryExecutor.DeleteAsync<RunbookRun, string>(expiredRun.Run.Id, cancellationToken);

                    await eventStore.StoreAsync(queryExecutor, expiredRun.DeletedEvent, cancellationToken);
                }
            }
            catch (Exception e)
            {
                taskLog.Error(e, logGrouping + "Error while deleting expired runbook runs");
            }
        }

        /// <summary>
        /// Snapshots are removed through the store without the all-permissions wrapper, and no
        /// second delete by id is issued. The event is stored only when one is present, matching
        /// the record's nullable field. As with runs, the first exception ends the loop and is
        /// logged.
        /// </summary>
        async Task DeleteSnapshots(IOctopusQueryExecutor queryExecutor, IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore, IEnumerable<SnapshotToDelete> expiredSnapshots, string logGrouping, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                foreach (var expiredSnapshot in expiredSnapshots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    taskLog.Verbose("Delete snapshot " + expiredSnapshot.Snapshot.Name);
                    var snapshot = await runbookSnapshotDocumentStore.GetAsync(expiredSnapshot.Snapshot.Id, cancellationToken);
                    await runbookSnapshotDocumentStore.Remove(snapshot, cancellationToken: cancellationToken);

                    if (expiredSnapshot.DeletedEvent != null)
                    {
                        await eventStore.StoreAsync(queryExecutor, expiredSnapshot.DeletedEvent, cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                taskLog.Error(e, logGrouping + "Error while deleting expired runbook snapshots");
            }
        }

        /// <summary>
        /// Bundles what one retention pass needs: project id and name, the runbook's identifier,
        /// name and run policy, and the project's default branch for git runbooks.
        /// </summary>
        public class CleanupScope
        {
            /// <summary>
            /// Takes the id, name and run policy straight from a stored runbook object.
            /// </summary>
            public CleanupScope(Project project, GitRef? defaultBranch, Runbook? runbook)
            {
                ProjectId = project.Id.ToProjectId();
                ProjectName = project.Name;
                DefaultBranch = defaultBranch;
                RunbookId = runbook.Id;
                RunbookName = runbook.Name;
                RunRetentionPolicy = runbook.RunRetentionPolicy;
            }

            /// <summary>
            /// Used when the runbook is identified by a git id and its name and policy are supplied
            /// separately.
            /// </summary>
            public CleanupScope(Project project, GitRef? defaultBranch, RunbookGitId runbookId, string runbookName, RunbookRetentionPolicy runRetentionPolicy)
            {
                ProjectId = project.Id.ToProjectId();
                ProjectName = project.Name;
                DefaultBranch = defaultBranch;
                RunbookId = runbookId;
                RunbookName = runbookName;
                RunRetentionPolicy = runRetentionPolicy;
            }

            public GitRef? DefaultBranch { get; private set; }
            public ProjectId ProjectId { get; private set; }
            public string ProjectName { get; private set; }
            public RunbookIdentifier RunbookId { get; private set; }
            public string RunbookName { get; private set; }
            public RunbookRetentionPolicy RunRetentionPolicy { get; private set; }

            /// <summary>
            /// Returns true only when RunbookId is a RunbookGitId, and then guarantees both the out
            /// value and DefaultBranch are non-null. A git id without a default branch throws
            /// InvalidOperationException instead of returning.
            /// </summary>
            [MemberNotNullWhen(true, nameof(DefaultBranch))]
            public bool IsGitRunbook([NotNullWhen(true)] out RunbookGitId? runbookGitId)
            {
                if (RunbookId is RunbookGitId g)
                {
                    if (DefaultBranch is null)
                    {
                        throw new InvalidOperationException("Default branch is null for a git runbook");
                    }

                    runbookGitId = g;
                    return true;
                }

                runbookGitId = null;
                return false;
            }
        }

        /// <summary>
        /// Lightweight projection holding just what the snapshot pass logs and deletes by.
        /// </summary>
        record RunbookSnapshotPartial(string Id, string Name);

        /// <summary>
        /// Projection of a run; Created is kept alongside Id and Name.
        /// </summary>
        record RunbookRunPartial(string Id, DateTimeOffset Created, string Name);

        /// <summary>
        /// Pairs a snapshot with the audit event to store once its removal succeeds.
        /// </summary>
        record SnapshotToDelete(RunbookSnapshotPartial Snapshot, EventBuilder? DeletedEvent);

        /// <summary>
        /// Pairs a run with the audit event to store after both of its delete calls succeed.
        /// </summary>
        record RunToDelete(RunbookRunPartial Run, EventBuilder? DeletedEvent);

        /// <summary>
        /// Row shape with an id and an assembly time. Id is initialised with null! so it satisfies
        /// nullable analysis until it is set.
        /// </summary>
        private class RunbookRetentionQueryResult
        {
            public string Id { get; set; } = null!;
            public DateTimeOffset Assembled { get; set; }
        }

        /// <summary>
        /// Holds the snapshot retention window in days, which defaults to 7. It is read here to
        /// build the snapshot deletion reason text.
        /// </summary>
        public class RetentionConfig
        {
            public int SnapshotDaysRetained = 7;
        }
    }
}
