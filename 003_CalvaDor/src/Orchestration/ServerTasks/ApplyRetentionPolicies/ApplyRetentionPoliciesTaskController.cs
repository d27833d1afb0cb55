/*
 * Runs the retention server task. Execute first plans every log block, then gathers the package
 * references used by releases and by runbooks, loads the lifecycle scopes and works out which
 * releases are on the dashboard. With that data it applies the release policies, the runbook
 * policies, package and build-information cleanup, the event store cleaner and the deployment
 * manifest cleaner, in that order. Each data step goes through unitOfWorkExecutor, and release
 * policies get one unit of work per scope. The correlator fields are set only in Execute, so the
 * private steps rely on Execute having run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuildInformation;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Progression;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events.EventStoreCleaner;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DeploymentManifestCleaner;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Packages.Retention;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    /// <summary>
    /// Registers this controller for the "Retention" task, whose arguments are typed as
    /// ApplyRetentionPoliciesTaskArguments.
    /// </summary>
    [TaskController("Retention", typeof(ApplyRetentionPoliciesTaskArguments))]
    public class ApplyRetentionPoliciesTaskController : ITaskController
    {
        readonly IDashboard dashboard;
        readonly IDeploymentsForReleaseLoader deploymentsForReleaseLoader;
        readonly ITaskLogStack taskLogStack;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLog taskLog;
        internal int MaxParallelism = Core.Tasks.MaxParallelism.DefaultForIntensiveTasks;

        /// <summary>
        /// Log blocks shared between Execute and the step methods. They stay null until Execute
        /// plans them, so calling a step on its own would fail.
        /// </summary>
        ITaskLog lifecycleLogCorrelator;
        ITaskLog runbookLogCorrelator;
        ITaskLog packagesLogCorrelator;
        ITaskLog packageMetadataLogCorrelator;
        ITaskLog eventsLogCorrelator;
        ITaskLog deploymentManifestsLogCorrelator;
        ITaskLog dashboardReleasesLogCorrelator;

        public ApplyRetentionPoliciesTaskController(IDashboard dashboard,
            IDeploymentsForReleaseLoader deploymentsForReleaseLoader,
            ITaskLogStack taskLogStack,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog)
        {
            this.dashboard = dashboard;
            this.deploymentsForReleaseLoader = deploymentsForReleaseLoader;
            this.taskLogStack = taskLogStack;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            taskLog.Info("Note that this task only applies Calvador-side retention policies for releases, runbooks, events and package retention policies for the built-in package repository. Files on Tentacles will only be deleted when the retention policy is applied at the end of a deployment.");

            // All blocks are planned before any work starts, so the task log lists every stage up
            // front in this order. The two "find package" blocks are locals because only their own
            // lookup methods need them.
            var packageUsedByReleasesLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Find package versions used by releases");
            var packageUsedByRunbooksLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Find package versions used by runbooks");
            dashboardReleasesLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Find releases used by the dashboard");
            lifecycleLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply lifecycle retention policies");
            runbookLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply runbook retention policies");
            packagesLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply built-in package repository retention policy");
            packageMetadataLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply package metadata retention policy");
            eventsLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply built-in events retention policy");
            deploymentManifestsLogCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Apply built-in deployment manifest retention policy");

            // These release package references are taken before any release is deleted. The same
            // collection is then handed to both the release policies and package retention.
            var packagesUsedByReleases = await GetPackagesUsedByReleases(packageUsedByReleasesLogCorrelator, cancellationToken);
            var packagesUsedByRunbooks = await GetPackagesUsedByRunbooks(packageUsedByRunbooksLogCorrelator, cancellationToken);

            // The scopes are loaded before the dashboard releases because GetDashboardReleases
            // takes its project list from them.
            var scope = await GetLifecycleScopes(cancellationToken);
            var dashboardReleases = await GetDashboardReleases(scope, cancellationToken);

            // The order matters here. Release and runbook policies run before package retention,
            // which uses the dashboard releases and package snapshots gathered above.
            await ApplyReleasePolicies(scope, dashboardReleases, packagesUsedByReleases, cancellationToken);
            await ApplyRunbookPolicies(cancellationToken);
            await ApplyPackageRetention(dashboardReleases, packagesUsedByReleases, packagesUsedByRunbooks, cancellationToken);
            await CleanEventStore(cancellationToken);
            await CleanDeploymentManifests(cancellationToken);
        }

        async Task<IReadOnlyCollection<ReleasePackageReference>> GetPackagesUsedByReleases(ITaskLog packageUsedByReleasesLogCorrelator, CancellationToken cancellationToken)
        {
            // The lookup runs in its own unit of work. The block is finished inside it, so it
            // closes only once the references have been determined.
            return await unitOfWorkExecutor.Execute<IApplyRetentionPoliciesService, IReadOnlyCollection<ReleasePackageReference>>(async (service, _) =>
            {
                // Only makes the lambda awaitable. The service call below is synchronous.
                await Task.CompletedTask;
                var packagesUsedByReleases = service.DeterminePackagesUsedByReleases(packageUsedByReleasesLogCorrelator);
                taskLogFactory.Finish(packageUsedByReleasesLogCorrelator);
                return packagesUsedByReleases;
            }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetPackagesUsedByReleases)}");
        }

        async Task<IReadOnlyCollection<RunbookSnapshotPackageReference>> GetPackagesUsedByRunbooks(ITaskLog packageUsedByRunbooksLogCorrelator, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IApplyRetentionPoliciesService, IReadOnlyCollection<RunbookSnapshotPackageReference>>(async (service, _) =>
            {
                // Only makes the lambda awaitable. The runbook lookup below is synchronous.
                await Task.CompletedTask;
                var packagesUsedByRunbooks = service.DeterminePackagesUsedByRunbooks(packageUsedByRunbooksLogCorrelator);
                taskLogFactory.Finish(packageUsedByRunbooksLogCorrelator);
                return packagesUsedByRunbooks;
            }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetPackagesUsedByRunbooks)}");
        }

        /// <summary>
        /// Applies each lifecycle scope in turn, in a separate unit of work, and logs each scope
        /// under a child block of the lifecycle block. All scopes share one deleted-release
        /// counter.
        /// </summary>
        async Task ApplyReleasePolicies(
            IReadOnlyList<RetentionPolicyApplicator.LifecycleScope> scopes,
            DashboardReleases dashboardReleases,
            IReadOnlyCollection<ReleasePackageReference> packagesUsedByReleases,
            CancellationToken cancellationToken)
        {
            lifecycleLogCorrelator.Info("Loading the policies to apply");

            // Sorting by lifecycle, project and channel name before planning the child blocks
            // makes the log list the policies alphabetically.
            var policiesWithLogCorrelators = scopes
                .OrderBy(policy => policy.Lifecycle.Name)
                .ThenBy(policy => policy.Project.Name)
                .ThenBy(policy => policy.Channel.Name)
                .Select(policy => (policy: policy, policyLogCorrelator: taskLogFactory.PlanFutureBlock(lifecycleLogCorrelator, PlanPolicyTaskLogMessage(policy))))
                .Select(a => (policy: a.policy, policyLogCorrelator: a.policyLogCorrelator))
                .ToList();

            // With no scopes, the lifecycle block is finished here, because the normal end of the
            // method is never reached.
            if (policiesWithLogCorrelators.Count == 0)
            {
                lifecycleLogCorrelator.Info("There are no release retention policies to apply");
                taskLogFactory.Finish(lifecycleLogCorrelator);
                return;
            }

            // One counter is passed to every Apply call, so it adds up deletions across all
            // policies.
            var deletedReleasesCount = new ConcurrentCounter();

            lifecycleLogCorrelator.Info($"Applying {policiesWithLogCorrelators.Count:n0} policies");
            // Policies run one after another. A failing policy is logged on its own block and the
            // loop moves on to the next one.
            foreach (var (policy, policyLogCorrelator) in policiesWithLogCorrelators)
            {
                // Pauses 100 ms before each policy; for example, 50 policies add at least 5
                // seconds. The token is checked here as well, and a cancellation thrown at this
                // point leaves the loop before the try block.
                await Task.Delay(100, cancellationToken);

                try
                {
                    // The scope routes log output written inside the applicator to this policy's
                    // block.
                    using (taskLogStack.BeginScope(policyLogCorrelator.CorrelationId.ToCorrelationId()))
                    {
                        await unitOfWorkExecutor.Execute<RetentionPolicyApplicator>(async (retentionPolicyApplicator, ct) =>
                        {
                            await retentionPolicyApplicator.Apply(policy, dashboardReleases, packagesUsedByReleases, deletedReleasesCount, ct);
                        }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(ApplyReleasePolicies)}/{policyLogCorrelator.CorrelationId}");
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation is logged and rethrown so the whole task stops. Any other
                    // exception is only logged, at the catch below.
                    policyLogCorrelator.Error("The task has been cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    policyLogCorrelator.Error(ex, ex.Message);
                }
                finally
                {
                    // Finishes the policy block whether the policy succeeded, failed or was
                    // cancelled.
                    taskLogFactory.Finish(policyLogCorrelator);
                }
            }

            lifecycleLogCorrelator.Info("Completed applying policies");
            taskLogFactory.Finish(lifecycleLogCorrelator);
        }

        /// <summary>
        /// All runbook scopes are handled inside a single unit of work. The factory gives a fresh
        /// applicator for each runbook.
        /// </summary>
        async Task ApplyRunbookPolicies(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IApplyRetentionPoliciesService, Func<RunbookRetentionPolicyApplicator>>(async (service, runbookRetentionPolicyApplicatorFactory, ct) =>
            {
                var cleanupScopes = await service.LoadRunbooks(cancellationToken);

                // Sorting by project and then runbook name keeps the planned child blocks in
                // alphabetical order.
                var enqueuePolicies = cleanupScopes.OrderBy(cleanupScope => cleanupScope.ProjectName).ThenBy(cleanupScope => cleanupScope.RunbookName)
                    .Select(cleanupScope => (cleanupScope: cleanupScope, policyLogCorrelator: taskLogFactory.PlanFutureBlock(runbookLogCorrelator, $"Apply policy for {cleanupScope.RunbookName} in {cleanupScope.ProjectName}")))
                    .Select(a => (cleanupScope: a.cleanupScope, policyLogCorrelator: a.policyLogCorrelator))
                    .ToList();

                // With nothing to apply, the parent runbook block is finished early because the
                // final Finish below would be skipped.
                if (enqueuePolicies.Count == 0)
                {
                    runbookLogCorrelator.Info("There are no runbook retention policies to apply");
                    taskLogFactory.Finish(runbookLogCorrelator);
                    return;
                }

                foreach (var (cleanupScope, policyLogCorrelator) in enqueuePolicies)
                {
                    try
                    {
                        // Any exception here, cancellation included, is caught and logged on that
                        // runbook's block, and the loop carries on.
                        await runbookRetentionPolicyApplicatorFactory().Apply(cleanupScope, policyLogCorrelator, ct);
                    }
                    catch (Exception ex)
                    {
                        policyLogCorrelator.Error(ex, ex.Message);
                    }

                    // The catch swallows every exception, so this line runs for each runbook.
                    taskLogFactory.Finish(policyLogCorrelator);
                }

                taskLogFactory.Finish(runbookLogCorrelator);
            }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(ApplyRunbookPolicies)}");
        }

        /// <summary>
        /// Runs the event store cleaner synchronously inside its own unit of work, then closes the
        /// events block.
        /// </summary>
        async Task CleanEventStore(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IEventStoreCleaner>(async (eventStoreCleaner, _) =>
            {
                await Task.CompletedTask;
                eventStoreCleaner.Execute(eventsLogCorrelator);
                taskLogFactory.Finish(eventsLogCorrelator);
            }, cancellationToken, $"{nameof(CleanEventStore)}");
        }

        /// <summary>
        /// Awaits the deployment manifest cleaner in its own unit of work, then closes its block.
        /// </summary>
        async Task CleanDeploymentManifests(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IDeploymentManifestCleaner>(async (deploymentManifestCleaner, ct) =>
            {
                await deploymentManifestCleaner.Execute(deploymentManifestsLogCorrelator, ct);
                taskLogFactory.Finish(deploymentManifestsLogCorrelator);
            }, cancellationToken, $"{nameof(CleanDeploymentManifests)}");
        }

        /// <summary>
        /// Builds two sets for the built-in repository cleaner. One holds the packages to keep
        /// because a dashboard release or a latest runbook snapshot uses them. The other holds
        /// every package still referenced by a release or a runbook snapshot.
        /// </summary>
        async Task ApplyPackageRetention(
            DashboardReleases dashboardReleases,
            IReadOnlyCollection<ReleasePackageReference> packagesUsedByReleases,
            IReadOnlyCollection<RunbookSnapshotPackageReference> packagesUsedByRunbooks,
            CancellationToken cancellationToken)
        {
            // All dashboard releases and their packages must be retained.
            var packagesOnDashboard = GetPackagesOnDashboard(dashboardReleases, packagesUsedByReleases);

            // Only packages whose runbook snapshot is currently shown on a runbook dashboard are
            // added to the dashboard set.
            var runbookDashboardPackages = await GetLatestRunbookRunPackages(packagesUsedByRunbooks, cancellationToken);

            var releaseAndRunbookDashboardPackages = packagesOnDashboard.Concat(runbookDashboardPackages).ToList();

            // These packages need to be retained for any releases in their lifecycle.
            var packagesBeingUsed = new Collection<RetainPackageReference>(
                ((IEnumerable<RetainPackageReference>)packagesUsedByReleases).Concat(packagesUsedByRunbooks).ToList()
            );

            // Both cleaners share one unit of work. The package repository is cleaned first, then
            // build information, and the build-information cleaner is given only release
            // references, not runbook ones.
            await unitOfWorkExecutor.Execute<IBuiltInPackageRepositoryCleaner, IBuildInformationCleaner>(async (repositoryCleaner, buildInformationCleaner, ct) =>
            {
                await repositoryCleaner.Execute(releaseAndRunbookDashboardPackages, packagesBeingUsed, ct, packagesLogCorrelator);
                taskLogFactory.Finish(packagesLogCorrelator);
                await buildInformationCleaner.Execute(packagesUsedByReleases, ct, packageMetadataLogCorrelator);
                taskLogFactory.Finish(packageMetadataLogCorrelator);
            }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(ApplyPackageRetention)}");
        }

        /// <summary>
        /// Filters runbook package references down to those whose SnapshotId appears among the
        /// latest snapshots. For example, latest ids {S1, S2} against references to S1 and S3 keep
        /// only the S1 reference.
        /// </summary>
        async Task<IReadOnlyCollection<RetainPackageReference>> GetLatestRunbookRunPackages(IReadOnlyCollection<RunbookSnapshotPackageReference> packagesUsedByRunbooks, CancellationToken cancellationToken)
        {
            packagesLogCorrelator.Info("Determining the latest runbook runs on the dashboard");
            var latestRunbookRuns = await GetLatestRunbookSnapshotIds(cancellationToken);
            return new Collection<RetainPackageReference>(packagesUsedByRunbooks.Where(pkg => latestRunbookRuns.Contains(pkg.SnapshotId)).Cast<RetainPackageReference>().ToList());
        }

        /// <summary>
        /// Keeps the release package references whose ReleaseId is either on the dashboard now or
        /// among the previous releases. For example, current {R1}, previous {R1, R2} and references
        /// to R1, R2 and R3 keep the R1 and R2 references.
        /// </summary>
        IReadOnlyCollection<RetainPackageReference> GetPackagesOnDashboard(DashboardReleases dashboardReleases, IReadOnlyCollection<ReleasePackageReference> packagesUsedByReleases)
        {
            // Union drops duplicate ids, so a release that is both current and previous is checked
            // only once.
            var currentAndPreviousDashboardReleases = dashboardReleases.ReleasesOnDashboard.Union(dashboardReleases.PreviousReleases).ToList();
            return new Collection<RetainPackageReference>(packagesUsedByReleases.Where(pkg => currentAndPreviousDashboardReleases.Contains(pkg.ReleaseId)).Cast<RetainPackageReference>().ToList());
        }

        /// <summary>
        /// Reads the stored dashboard and converts its unrestricted items into DashboardReleases.
        /// It is called from inside GetDashboardReleases.
        /// </summary>
        internal DashboardReleases GetReleasesOnDashboard()
        {
            return dashboard
                .Get(true)
                .UnrestrictedItems
                .ToDashboardReleases();
        }

        /// <summary>
        /// Loads the lifecycle scopes in a dedicated unit of work and returns them as the loader
        /// produces them.
        /// </summary>
        async Task<IReadOnlyList<RetentionPolicyApplicator.LifecycleScope>> GetLifecycleScopes(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor
                .Execute<IRetentionPolicyLoader, IReadOnlyList<RetentionPolicyApplicator.LifecycleScope>>(async (retentionPolicyLoader, ct) => await retentionPolicyLoader.LoadRetentionPolicies(ct), cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetLifecycleScopes)}");
        }

        /// <summary>
        /// Combines two views of the dashboard. One is rebuilt from the deployments of every scoped
        /// project, and the other comes from the stored dashboard.
        /// </summary>
        async Task<DashboardReleases> GetDashboardReleases(IReadOnlyList<RetentionPolicyApplicator.LifecycleScope> scopes, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor
                .Execute<IOctopusQueryExecutor, DashboardReleases>(async (queryExecutor, ct) =>
                {
                    dashboardReleasesLogCorrelator.Info("Determining which releases are on the dashboard");
                    // Maps every release id to its version with scoping switched off. The
                    // deployments loader uses this map to rebuild the dashboard.
                    var unqueriedReleaseMap = await queryExecutor
                        .WithoutScoping()
                        .Query<Release>()
                        .Select(r => new ReleaseIdAndVersion(r.Id, r.Version))
                        .ToDictionaryAsync(r => r.Id, r => r.Version, ct);

                    // Projects are taken from all lifecycle scopes, so the rebuilt dashboard
                    // covers every project that has a retention scope.
                    var unrestrictedDashboard = await deploymentsForReleaseLoader.Get(queryExecutor, scopes.Select(s => s.Project).ToList(), unqueriedReleaseMap, cancellationToken);

                    var releasesOnDashboard = unrestrictedDashboard.UnrestrictedItems.ToDashboardReleases();

                    var releasesOnDashboardFromDashboardTable = GetReleasesOnDashboard();

                    taskLogFactory.Finish(dashboardReleasesLogCorrelator);
                    // The stored dashboard releases and the rebuilt ones are merged by
                    // DashboardReleases.Concat before the result is returned.
                    return releasesOnDashboardFromDashboardTable.Concat(releasesOnDashboard);
                }, cancellationToken, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetDashboardReleases)}");
        }

        /// <summary>
        /// Gathers the snapshot ids shown on the runbook dashboards. It makes one dashboard helper
        /// call per runbook id, so N runbooks cost N calls.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetLatestRunbookSnapshotIds(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor
                .Execute<IOctopusQueryExecutor, IReadOnlyList<string>>(async (queryExecutor, ct) =>
                {
                    var runbookIds = await queryExecutor.WithoutScoping()
                        .Query<Runbook>()
                        .Select(r => r.Id)
                        .ToListAsync(ct);
                    // SelectMany is deferred and only runs at the ToList below. That keeps every
                    // helper call inside this unit of work, which owns queryExecutor.
                    var allRunbooksDashboard = runbookIds.SelectMany(r => UnrestrictedRunbooksDashboardItemHelper.GetRunbooksDashboardItems(r.ToString(), queryExecutor).UnrestrictedItems);
                    return allRunbooksDashboard.Select(i => i.RunbookSnapshotId).ToList();
                },
                    cancellationToken,
                    $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetLatestRunbookSnapshotIds)}");
        }

        /// <summary>
        /// Builds the log title for a lifecycle scope. Ephemeral environment lifecycles leave out
        /// the lifecycle name, for example "Apply ephemeral environment policy to Web Main", while
        /// others read "Apply policy for Default to Web Main".
        /// </summary>
        internal static string PlanPolicyTaskLogMessage(RetentionPolicyApplicator.LifecycleScope policy)
        {
            return policy.Lifecycle is EphemeralEnvironmentLifecycle ? $"Apply ephemeral environment policy to {policy.Project.Name} {policy.Channel.Name}" : $"Apply policy for {policy.Lifecycle.Name} to {policy.Project.Name} {policy.Channel.Name}";
        }

        /// <summary>
        /// Row shape for the release query, which is then turned into the id-to-version dictionary.
        /// </summary>
        record ReleaseIdAndVersion(ReleaseId Id, string Version);
    }
}
