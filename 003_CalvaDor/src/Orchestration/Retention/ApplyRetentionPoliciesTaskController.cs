/*
 * Runs a retention task as four passes in a fixed order: release retention per channel, then
 * package repository, event store and deployment manifest cleanup. Execute first plans four log
 * blocks and stores their contexts in fields, and each pass then opens its own block, so the
 * passes depend on Execute having run first. Release retention loads every channel with its
 * project and effective lifecycle and reads the dashboard's current and previous releases once. It
 * then runs one applicator per channel in parallel, all sharing that snapshot and one thread-safe
 * deletion counter. The other three passes hand their work to injected cleaners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Core;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events.EventStoreCleaner;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DeploymentManifestCleaner;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.Retention
{
    [TaskController("Retention", typeof(ApplyRetentionPoliciesTaskArguments))]
    public class ApplyRetentionPoliciesTaskController : ITaskController
    {
        readonly ILogWithContext log = Log.Octopus();
        readonly IRelationalStore store;
        /// <summary>
        /// The factory is invoked once per policy inside the parallel loop rather than once per
        /// task.
        /// </summary>
        readonly Func<RetentionPolicyApplicator> retentionPolicyApplicatorFactory;
        readonly IBuiltInPackageRepositoryCleaner repositoryCleaner;
        readonly IDeploymentManifestCleaner deploymentManifestCleaner;
        readonly ITaskContext taskContext;
        readonly IEventStoreCleaner eventStoreCleaner;

        /// <summary>
        /// These stay null until Execute assigns them from PlanFutureBlock; the pass methods open
        /// their log blocks with them.
        /// </summary>
        LogContext lifecycleLogCorrelator;
        LogContext packagesLogCorrelator;
        LogContext eventsLogCorrelator;
        LogContext deploymentManifestsLogCorrelator;

        public ApplyRetentionPoliciesTaskController(
            IRelationalStore store,
            Func<RetentionPolicyApplicator> retentionPolicyApplicatorFactory,
            IBuiltInPackageRepositoryCleaner repositoryCleaner,
            IEventStoreCleaner eventStoreCleaner,
            IDeploymentManifestCleaner deploymentManifestCleaner,
            ITaskContext taskContext)
        {
            this.store = store;
            this.retentionPolicyApplicatorFactory = retentionPolicyApplicatorFactory;
            this.repositoryCleaner = repositoryCleaner;
            this.eventStoreCleaner = eventStoreCleaner;
            this.deploymentManifestCleaner = deploymentManifestCleaner;
            this.taskContext = taskContext;
        }

        void CleanDeploymentManifests()
        {
            using (log.WithinBlock(deploymentManifestsLogCorrelator))
            {
                deploymentManifestCleaner.Execute();
                log.Finish();
            }
        }

        void CleanEventStore()
        {
            using (log.WithinBlock(eventsLogCorrelator))
            {
                eventStoreCleaner.Execute();
                log.Finish();
            }
        }

        public void Execute()
        {
            log.Info("Note that this task only applies Calvador-side retention policies for releases, events and package retention policies for the built-in package repository. Files on Tentacles will only be deleted when the retention policy is applied at the end of a deployment.");

            // All four blocks are planned before any work starts; the returned contexts are what
            // each pass later passes to WithinBlock.
            lifecycleLogCorrelator = log.PlanFutureBlock("Apply lifecycle retention policies");
            packagesLogCorrelator = log.PlanFutureBlock("Apply built-in package repository retention policy");
            eventsLogCorrelator = log.PlanFutureBlock("Apply built-in events retention policy");
            deploymentManifestsLogCorrelator = log.PlanFutureBlock("Apply built-in deployment manifest retention policy");
            
            // Nothing here catches exceptions, so an exception thrown by one pass stops every
            // later pass from running.
            ApplyReleasePolicies();
            CleanPackageRepository();
            CleanEventStore();
            CleanDeploymentManifests();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        /// <summary>
        /// Removes releases created prior to the "retention period" (calculated per-phase)
        /// </summary>
        void ApplyReleasePolicies()
        {
            using (log.WithinBlock(lifecycleLogCorrelator))
            {
                // Each scope is paired with a display name built from lifecycle, project and
                // channel, such as "Apply policy for Default to Web Main".
                var policies = LoadRetentionPolicies()
                    .Select(policy => new
                    {
                        policy,
                        name = $"Apply policy for {policy.Lifecycle.Name} to {policy.Project.Name} {policy.Channel.Name}"
                    })
                    .Select(a => Planned.Create(a.policy, a.name))
                    .ToList();

                // With no channels at all, the dashboard query and the parallel loop are both
                // skipped.
                if (policies.Count == 0)
                {
                    log.Info("There are no release retention policies to apply");
                    return;
                }

                // The dashboard snapshot is read once before any applicator runs and is only
                // queried with Contains afterwards, so every channel judges against the same
                // state.
                DashboardReleases releasesOnDashboard = GetReleasesOnDashboard();
                // Shared by all parallel applicators; each queued release deletion increments it
                // atomically.
                var deletedReleasesCount = new ConcurrentCounter();

                // One applicator per channel scope runs concurrently, bounded by the
                // intensive-task parallelism limit.
                OctoParallel.ForEach(policies, MaxParallelism.DefaultForIntensiveTasks, policy =>
                {
                    retentionPolicyApplicatorFactory().Apply(policy, releasesOnDashboard, deletedReleasesCount);
                }, taskContext);

                log.Finish();
            }
        }

        void CleanPackageRepository()
        {
            using (log.WithinBlock(packagesLogCorrelator))
            {
                repositoryCleaner.Execute(taskContext.CancellationToken);
                log.Finish();
            }
        }

        /// <summary>
        /// Builds one scope per channel, using the channel's LifecycleId when it is set and
        /// otherwise the project's. For example, a channel with a null LifecycleId in a project on
        /// Lifecycles-1 resolves to Lifecycles-1. If the channel names a lifecycle that is not in
        /// the list, FirstOrDefault yields null and the project's lifecycle is used instead; Single
        /// throws when that lifecycle is absent or duplicated.
        /// </summary>
        IEnumerable<RetentionPolicyApplicator.LifecycleScope> LoadRetentionPolicies()
        {
            // All three queries are materialized with ToList inside the transaction, and the
            // matching afterwards is an in-memory linear scan per channel.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(LoadRetentionPolicies)}"))
            {
                var lifecycles = transaction.Query<Lifecycle>().ToList();
                var projects = transaction.Query<Project>().ToList();

                return transaction.Query<Channel>().ToList()
                    .Select(channel => new { channel, project = projects.FirstOrDefault(p => p.Id == channel.ProjectId) })
                    .Select(a => new { a.channel, a.project, lifecycle = lifecycles.FirstOrDefault(l => l.Id == (a.channel.LifecycleId ?? a.project.LifecycleId)) ?? lifecycles.Single(l => l.Id == a.project.LifecycleId) })
                    .Select(a => new RetentionPolicyApplicator.LifecycleScope(a.project, a.channel, a.lifecycle))
                    .ToList();
            }
        }

        /// <summary>
        /// Splits the Dashboard view's rows into two id sets: rows flagged IsCurrent and rows
        /// flagged IsPrevious.
        /// </summary>
        DashboardReleases GetReleasesOnDashboard()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ApplyRetentionPoliciesTaskController)}.{nameof(GetReleasesOnDashboard)}"))
            {
                var dashboardItems = transaction.Query<DashboardItem>().View("Dashboard").OrderBy("Id").ToList();

                if (dashboardItems == null)
                {
                    return new DashboardReleases();
                }

                var releasesOnDashboard = dashboardItems
                                          .Where(d => d.IsCurrent);
                var previousReleases = dashboardItems
                                       .Where(d => d.IsPrevious);

                return new DashboardReleases
                {
                    ReleasesOnDashboard = new ReferenceCollection(releasesOnDashboard.Select(d => d.ReleaseId)),
                    PreviousReleases = new ReferenceCollection(previousReleases.Select(d => d.ReleaseId))
                };
            }
        }
    }
}
