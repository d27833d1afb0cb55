/*
 * Runs the runbooks that a scheduled project trigger points at, queuing one runbook run per
 * environment, and one per tenant when tenants are given. Execute goes through Process, which
 * takes a Git path when the project's runbooks live in Git and a database path otherwise. Each
 * path resolves either one runbook by id or slug, or every runbook of the project that matches the
 * trigger's tags. The database path needs an already published snapshot, while the Git path reads
 * the runbook and its process from the default branch and creates a fresh snapshot in its own unit
 * of work. RunRunbook then drops disabled tenants, builds runs per environment, hands each run to
 * a run factory in a unit of work, pulses the task queue, and finally sends one telemetry event
 * per runbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.Telemetry;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    /// <summary>
    /// Holds only injected services set once in the constructor and keeps no per-call state, so
    /// everything about a trigger travels through method parameters.
    /// </summary>
    public class ScheduledRunbookRunAction : IScheduledRunbookRunAction
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        readonly IRunbookDependencySelector runbookDependencySelector;
        readonly IRunbookTelemetryService runbooksTelemetryService;
        readonly IIdAllocator idAllocator;
        readonly IClock clock;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ScheduledRunbookRunAction(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IRunbookDependencySelector runbookDependencySelector,
            IRunbookTelemetryService runbooksTelemetryService,
            IIdAllocator idAllocator,
            IClock clock,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.runbookStore = runbookStore;
            this.runbookGitDocumentQuery = runbookGitDocumentQuery;
            this.runbookProcessStore = runbookProcessStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.projectStore = projectStore;
            this.environmentStore = environmentStore;
            this.tenantStore = tenantStore;
            this.runbookDependencySelector = runbookDependencySelector;
            this.runbooksTelemetryService = runbooksTelemetryService;
            this.idAllocator = idAllocator;
            this.clock = clock;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        /// <summary>
        /// Logs any exception that escapes processing and rethrows it, so the caller still sees the
        /// failure. Expected skips, such as a wrong action type, no matching runbooks or an
        /// unpublished runbook, are logged further down and return normally.
        /// </summary>
        public async Task Execute(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                await Process(trigger, taskLog, cancellationToken);
            }
            catch (Exception ex)
            {
                taskLog.Error(ex, "A scheduled runbook failed while attempting to run a runbook");
                throw;
            }
        }

        async Task Process(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Only RunRunbookAction triggers are handled; any other action type logs an error and
            // ends without throwing.
            if (trigger.Action is not RunRunbookAction runRunbookAction)
            {
                taskLog.Error($"Trigger action not found for Trigger - {trigger.Name} ({trigger.Id})");
                return;
            }

            var project = await projectStore.GetAsync(trigger.ProjectId.Value, cancellationToken);
            // The Git path is taken only when the project uses Git persistence and its conversion
            // state says runbooks are in Git. A Git project whose runbooks are not marked as
            // converted still goes through the database path.
            if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
            {
                await ProcessGitRunbookTrigger(trigger, runRunbookAction, gitPersistenceSettings, taskLog, cancellationToken);
            }
            else
            {
                await ProcessDatabaseRunbookTrigger(trigger, runRunbookAction, taskLog, cancellationToken);
            }
        }

        async Task<List<Runbook>> GetDatabaseRunbooksMatchingTags(
            ProjectId projectId,
            ReferenceCollection<TagCanonicalId> tags,
            CancellationToken cancellationToken)
        {
            // Every runbook of the project is loaded first, and the tag filter then runs in memory
            // on the materialized list.
            return (await runbookStore.Query()
                .Where(r => r.ProjectId == projectId)
                .ToListAsync(cancellationToken))
                .FilterByRunbookTags(tags)
                .ToList();
        }

        async Task<List<Runbook>> GetGitRunbooksMatchingTags(
            ProjectId projectId,
            GitRef gitRef,
            ReferenceCollection<TagCanonicalId> tags,
            CancellationToken cancellationToken)
        {
            // Git runbooks are read at the given ref, which callers set to the default branch, and
            // are filtered by tags the same way as database runbooks.
            return (await runbookGitDocumentQuery.QueryAsync(projectId, gitRef, cancellationToken))
                .FilterByRunbookTags(tags)
                .ToList();
        }

        /// <summary>
        /// Checks whether the runbook list is empty and logs a warning if so.
        /// </summary>
        /// <returns>True if no runbooks matched (caller should skip further processing).</returns>
        bool LogWarningIfNoRunbooksFound(
            List<Runbook> runbooks,
            ReferenceCollection<TagCanonicalId> tags,
            string triggerName,
            ITaskLog taskLog)
        {
            // A non-empty list returns false at once, and the caller goes on to run the runbooks.
            if (runbooks.Any())
                return false;

            // Builds one readable label per tag. A tag id the mapper cannot resolve gets its own
            // warning and falls back to the raw id, so the summary message still lists every tag.
            var tagLabels = tags.Select(tag =>
            {
                var canonicalName = canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tag.Value);
                if (canonicalName is null)
                {
                    taskLog.Warn($"Could not resolve canonical name for tag ID '{tag.Value}'.");
                    return tag.Value;
                }

                return canonicalName;
            }).ToList();
            taskLog.Warn($"No runbooks matched tags [{string.Join(", ", tagLabels)}] for trigger '{triggerName}'. Skipping execution.");
            return true;
        }

        /// <summary>
        /// Only RunbookRunCreationFailedException is absorbed and logged here, so a tag-based loop
        /// moves on to its next runbook. Any other exception propagates up to Execute, which logs
        /// it and rethrows.
        /// </summary>
        async Task RunRunbookWithErrorHandling(
            Project project,
            Runbook runbook,
            ProjectTrigger trigger,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection<TenantId> tenantIds,
            RunbookSnapshot snapshot,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            try
            {
                await RunRunbook(project, runbook, trigger, environmentIds, tenantIds, snapshot, taskLog, cancellationToken);
            }
            catch (RunbookRunCreationFailedException ex)
            {
                taskLog.Error(ex, "Runbook run creation failed");
            }
        }

        async Task ProcessDatabaseRunbookTrigger(
            ProjectTrigger trigger,
            RunRunbookAction runRunbookAction,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(trigger.ProjectId.Value, cancellationToken);
            // A tag-based action runs every matching runbook in turn. Otherwise RunbookId names a
            // single runbook.
            if (runRunbookAction.IsTagBased())
            {
                var databaseRunbooks = await GetDatabaseRunbooksMatchingTags(trigger.ProjectId, runRunbookAction.RunbookTags, cancellationToken);
                if (LogWarningIfNoRunbooksFound(databaseRunbooks, runRunbookAction.RunbookTags, trigger.Name, taskLog))
                    return;
                // Runbooks are processed one at a time, each awaited before the next starts.
                foreach (var runbook in databaseRunbooks)
                    await ProcessSingleDatabaseRunbook(trigger, runRunbookAction, runbook, project, taskLog, cancellationToken);
            }
            else
            {
                // On the database path RunbookId is wrapped as a database id, while the Git path
                // treats the same field as a slug.
                var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runRunbookAction.RunbookId), cancellationToken);
                await ProcessSingleDatabaseRunbook(trigger, runRunbookAction, runbook, project, taskLog, cancellationToken);
            }
        }

        async Task ProcessSingleDatabaseRunbook(
            ProjectTrigger trigger,
            RunRunbookAction runRunbookAction,
            Runbook runbook,
            Project project,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Guards against a runbook that belongs to another project. It logs an error and skips
            // only this runbook.
            if (trigger.ProjectId != runbook.ProjectId)
            {
                taskLog.Error($"Project Id ({trigger.ProjectId}) of trigger ({trigger.Name}) does not match project Id ({runbook.ProjectId}) of the Runbook {GenerateRunbookName(runbook)}");
                return;
            }

            // validate runbook process and published snapshot
            await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);

            // Database runbooks run only from their published snapshot, so an empty
            // PublishedRunbookSnapshotId stops here with an instruction to publish.
            if (string.IsNullOrEmpty(runbook.PublishedRunbookSnapshotId))
            {
                taskLog.Error($"You will need to publish the Runbook - {GenerateRunbookName(runbook)} in project - {project.Name} ({project.Id}), in order to run this Runbook using a scheduled trigger");
                return;
            }

            // FirstOrDefaultAsync returns null when the published id points at no snapshot, and
            // the check below reports that case with its own message.
            var databaseSnapshot = await runbookSnapshotStore.Query()
                .Where(x => x.Id == runbook.PublishedRunbookSnapshotId)
                .FirstOrDefaultAsync(cancellationToken);

            if (databaseSnapshot is null)
            {
                taskLog.Error($"No published version of Runbook - {GenerateRunbookName(runbook)} found for {project.Name}({project.Id})");
                return;
            }

            await RunRunbookWithErrorHandling(project, runbook, trigger, runRunbookAction.EnvironmentIds, runRunbookAction.TenantIds, databaseSnapshot, taskLog, cancellationToken);
        }

        async Task ProcessGitRunbookTrigger(
            ProjectTrigger trigger,
            RunRunbookAction runRunbookAction,
            GitPersistenceSettings gitPersistenceSettings,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // All Git lookups below use the default branch, so runbooks that exist only on other
            // branches are never run by a trigger.
            var defaultBranch = gitPersistenceSettings.DefaultBranch;
            var project = await projectStore.GetAsync(trigger.ProjectId.Value, cancellationToken);
            if (runRunbookAction.IsTagBased())
            {
                var gitRunbooks = await GetGitRunbooksMatchingTags(trigger.ProjectId, defaultBranch, runRunbookAction.RunbookTags, cancellationToken);
                if (LogWarningIfNoRunbooksFound(gitRunbooks, runRunbookAction.RunbookTags, trigger.Name, taskLog))
                    return;
                foreach (var runbook in gitRunbooks)
                    await ProcessSingleGitRunbook(trigger, runRunbookAction, runbook, project, defaultBranch, taskLog, cancellationToken);
            }
            else
            {
                // For Git projects RunbookId holds a slug, which is combined with the project and
                // the default branch into a RunbookGitId.
                var slug = runRunbookAction.RunbookId;
                var runbook = await runbookStore.GetOrNullAsync(new RunbookGitId(project.Id.ToProjectId(), defaultBranch, slug), cancellationToken);
                // A slug missing on the default branch gives null instead of an exception, and it
                // is reported as an error without throwing.
                if (runbook is null)
                {
                    taskLog.Error($"No Runbook with slug '{runRunbookAction.RunbookId}' is available on the default branch '{defaultBranch}'. In order to run a Runbook using a scheduled trigger, it must be available on the default branch.");
                    return;
                }
                await ProcessSingleGitRunbook(trigger, runRunbookAction, runbook, project, defaultBranch, taskLog, cancellationToken);
            }
        }

        async Task ProcessSingleGitRunbook(
            ProjectTrigger trigger,
            RunRunbookAction runRunbookAction,
            Runbook runbook,
            Project project,
            GitBranch defaultBranch,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // The cast expects the runbook to carry a Git id, which holds for runbooks found
            // through the Git query or a RunbookGitId lookup. Any other id type throws
            // InvalidCastException.
            var gitId = (RunbookGitId)runbook.Id;
            // The process is looked up with the same project, default branch and slug as its
            // runbook.
            var runbookProcess = await runbookProcessStore.GetOrNullAsync(new RunbookProcessGitId(project.Id.ToProjectId(), defaultBranch, gitId.Slug), cancellationToken);

            if (runbookProcess is null)
            {
                taskLog.Error($"No Runbook with slug '{gitId.Slug}' is available on the default branch '{defaultBranch}'. In order to run a Runbook using a scheduled trigger, it must be available on the default branch.");
                return;
            }

            // A process with no resolved actions is rejected before any snapshot is created.
            if (runbookProcess.GetAllResolvedActions().Count() == 0)
            {
                taskLog.Error($"The Runbook - {GenerateRunbookName(runbook)} in project - {project.Name} ({project.Id}), needs at least one step defined before it can be run by a scheduled trigger.");
                return;
            }

            // validation is complete, proceed with creating a snapshot
            var gitReference = new GitProjectReference(project, defaultBranch);
            // The dependency selector picks default packages and Git references for the process.
            // Both are listed once here so they can be passed into snapshot creation.
            var defaultPackages = await runbookDependencySelector.GetDefaultPackages(gitReference, runbook, runbookProcess, cancellationToken);
            var packages = defaultPackages.ToList();
            var gitDependencies = runbookDependencySelector.GetDefaultGitReferences(runbookProcess).ToList();

            // A new snapshot is created for every scheduled Git run, in its own unit of work
            // labelled with this method's name. Its name is "Snapshot " followed by 20 random
            // characters, so repeated runs get distinct names.
            var snapshot = await unitOfWorkExecutor.Execute<Octopus.Core.Features.RunbookSnapshots.ICreateRunbookSnapshotService, RunbookSnapshot>(async (service, ct) =>
                await service.CreateSnapshot(runbook.Id, runbookProcess.Id, project.Id.ToProjectId(), "Snapshot " + RandomStringGenerator.Generate(20), null, packages, gitDependencies, null, true, ct),
                cancellationToken,
                nameof(ProcessSingleGitRunbook));
            await RunRunbookWithErrorHandling(project, runbook, trigger, runRunbookAction.EnvironmentIds, runRunbookAction.TenantIds, snapshot, taskLog, cancellationToken);
        }

        async Task RunRunbook(
            Project project,
            Runbook runbook,
            ProjectTrigger trigger,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection<TenantId> tenantIds,
            RunbookSnapshot snapshot,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Collects every run that was attempted, including failed ones, for the single
            // telemetry event at the end.
            var allRuns = new List<RunbookRun>();

            // Disabled tenants are read from the whole tenant store and removed from the trigger's
            // list. For example, with trigger tenants T1, T2 and T3 where T2 is disabled, runs are
            // made for T1 and T3. If every listed tenant is disabled, the list becomes empty and
            // CreateRunbookRuns builds one untenanted run per environment.
            var disabledTenantIds = (await tenantStore.Query().Where(t => t.IsDisabled).Select(t => t.Id).ToListAsync(cancellationToken)).Select(t => t.ToTenantId()).ToList();
            tenantIds = tenantIds.Where(t => !disabledTenantIds.Contains(t)).ToReferenceCollection();

            // Each environment has its own try block, so a failure while loading it or creating
            // its runs is logged and the next environment is still tried.
            foreach (var environmentId in environmentIds)
            {
                try
                {
                    var environment = await environmentStore.GetAsync(environmentId.Value, cancellationToken);

                    var runbookRuns = await CreateRunbookRuns(project, runbook, snapshot, environment, tenantIds, cancellationToken);
                    foreach (var runbookRun in runbookRuns)
                    {
                        try
                        {
                            // Each run is queued at the current UTC time, as the system user,
                            // flagged as a scheduled run and given the default provider for
                            // prompted variables.
                            await ProcessRunbookRun(
                                runbookRun,
                                runbook.Id,
                                clock.GetUtcTime(),
                                isScheduledRunbookRun: true,
                                User.SystemUser,
                                new DefaultPromptedVariableValueProvider(),
                                cancellationToken);
                            // The snapshot is read back by the run's snapshot id only to put its
                            // name in the log line.
                            var runSnapshot = await runbookSnapshotStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
                            taskLog.Info($"Run {GenerateRunbookName(runbook)} ({runSnapshot.Name}) on {environment.Name} ({environmentId}) environment");
                        }
                        catch (Exception exception)
                        {
                            // A failure of one run is logged with its environment and tenant, and
                            // the loop continues with the next run.
                            await LogRunbookRunException(exception, runbookRun, runbook, environment, taskLog, cancellationToken);
                        }
                        // Added after the try/catch, so runs that failed are counted in telemetry
                        // as well.
                        allRuns.Add(runbookRun);
                    }
                }
                catch (Exception exception)
                {
                    taskLog.Error(exception, $"A scheduled Runbook run failed for {environmentId} environment");
                }
            }

            // Telemetry is sent once per runbook after all environments are done, even when no run
            // was created.
            await runbooksTelemetryService.SendRunbookRunFromTriggerEvent(project, runbook, trigger, allRuns, cancellationToken);
        }
        async Task LogRunbookRunException(Exception exception, RunbookRun runbookRun, Runbook failedRunbook, DeploymentEnvironmentBase environment, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Only tenanted runs get a tenant suffix; untenanted runs log an empty one.
            var tenantMessage = runbookRun.TenantId != null ? await GetTenantMessage(runbookRun.TenantId, cancellationToken) : string.Empty;
            taskLog.Error(exception, $"A scheduled Runbook {GenerateRunbookName(failedRunbook)} failed to run on {environment.Name} ({environment.Id}) environment {tenantMessage}");
        }
        async Task<string> GetTenantMessage(TenantId tenantId, CancellationToken cancellationToken)
        {
            // Any failure to load the tenant falls back to the bare id, so building the error
            // message does not throw in turn.
            try
            {
                var tenant = await tenantStore.GetAsync(tenantId.Value, cancellationToken);
                return $"for {tenant.Name} ({tenantId})";
            }
            catch (Exception)
            {
                return $"for {tenantId}";
            }
        }

        /// <summary>
        /// Makes one run per tenant, or a single untenanted run when the list is empty. For
        /// example, two tenants in one environment give two runs, each with its own allocated id.
        /// Every run is attributed to the system user.
        /// </summary>
        async Task<List<RunbookRun>> CreateRunbookRuns(
            Project project,
            Runbook runbook,
            RunbookSnapshot snapshot,
            StaticDeploymentEnvironment environment,
            ReferenceCollection<TenantId> tenantIds,
            CancellationToken cancellationToken)
        {
            var runbookRuns = new List<RunbookRun>();
            if (tenantIds.Any())
            {
                foreach (var tenantId in tenantIds)
                {
                    // An id is allocated for each run, one awaited call at a time.
                    var runbookRunId = await idAllocator.AllocateIdAsync<RunbookRun, string>(cancellationToken);
                    runbookRuns.Add(new RunbookRun(runbookRunId, project, runbook, snapshot, environment)
                    {
                        DeployedBy = User.SystemUser.Id.Value,
                        TenantId = tenantId
                    });
                }
            }
            else
            {
                var runbookRunId = await idAllocator.AllocateIdAsync<RunbookRun, string>(cancellationToken);
                runbookRuns.Add(new RunbookRun(runbookRunId, project, runbook, snapshot, environment)
                {
                    DeployedBy = User.SystemUser.Id.Value
                });
            }

            return runbookRuns;
        }

        /// <summary>
        /// The run factory gets the run inside a unit of work together with a query executor. This
        /// class never passes additionalVariables, so it stays null.
        /// </summary>
        async Task ProcessRunbookRun(
            RunbookRun runbookRun,
            RunbookIdentifier runbookId,
            DateTimeOffset queueTime,
            bool isScheduledRunbookRun,
            User user,
            IPromptedVariableValueProvider promptedVariableValueProvider,
            CancellationToken cancellationToken,
            IEnumerable<VariableDeclaration>? additionalVariables = null)
        {
            await unitOfWorkExecutor.Execute<IRunbookRunFactory, Core.RelationalStorage.IOctopusQueryExecutor>(async (runbookRunFactory, queryExecutor, ct) =>
            {
                await runbookRunFactory.CreateRunbookRun(
                    queryExecutor,
                    runbookRun,
                    runbookId,
                    user,
                    queueTime,
                    queueTimeExpiry: null,
                    additionalVariables: additionalVariables,
                    promptedVariableValueProvider: promptedVariableValueProvider,
                    isScheduledRunbookRun: isScheduledRunbookRun,
                    cancellationToken: ct);
            }, cancellationToken, nameof(ProcessRunbookRun));

            // The pulse comes after the unit of work returns, so it signals the ServerTaskQueue
            // only once creation has completed. If creation throws, no pulse is sent.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        /// <summary>
        /// Produces a link in the form "[Name (Id)](url)", for example "[Nightly (Runbooks-1)](…)",
        /// and is used in every error and info message about a runbook.
        /// </summary>
        string GenerateRunbookName(Runbook runbook)
        {
            return $"[{runbook.Name} ({runbook.Id})]({ResolveRunbookWebUrl(runbook)})";
        }

        string ResolveRunbookWebUrl(Runbook runbook)
        {
            // The web route is resolved within the runbook's space from its project id and its
            // legacy string id.
            return Route.Web.ForSpace(runbook.SpaceId).Runbooks.Show.Resolve(new { projectId = runbook.ProjectId.Value, runbookId = runbook.Id.ToLegacyStringId() }, false);
        }
    }
}
