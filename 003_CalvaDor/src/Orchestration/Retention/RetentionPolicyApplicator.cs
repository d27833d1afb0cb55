/*
 * Decides which of one channel's releases to delete under its lifecycle's retention policy and
 * queues a deletion task for each one. The public Apply logs the effective policy per phase and
 * skips lifecycles where the lifecycle and every phase keep forever. It then loads the channel's
 * versioned releases and hands them to the private Apply. That overload keeps dashboard and
 * previous releases, evaluates each remaining release's lifecycle progression from its deployment
 * summaries, and lets the garbage collector decide. Deletion tasks are inserted in that same
 * transaction, committed together, and counted on the shared counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nevermore;
using CalvaDor.Communications.Lifecycles;
using Octopus.Shared.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events.EventStoreCleaner;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DeploymentManifestCleaner;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.Deletion;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Retention
{
    public class RetentionPolicyApplicator
    {
        readonly ILog log = Log.Octopus();
        readonly IRelationalStore store;
        readonly IReleaseGarbageCollector releaseGarbageCollector;
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly ITaskContext taskContext;

        public RetentionPolicyApplicator(
            IRelationalStore store, 
            IReleaseGarbageCollector releaseGarbageCollector, 
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, 
            IDeploymentSummaryService deploymentSummaryService,
            ITaskContext taskContext)
        {
            this.store = store;
            this.releaseGarbageCollector = releaseGarbageCollector;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.deploymentSummaryService = deploymentSummaryService;
            this.taskContext = taskContext;
        }

        public void Apply(LifecycleScope policy, DashboardReleases releasesOnDashboard, ConcurrentCounter deletedReleasesCount)
        {
            var lifecycle = policy.Lifecycle;
            var lifecycleScope = policy;
            // Prefix for every log line of this channel, for example "Web/[Default] - ".
            var logGrouping = $"{policy.Project.Name}/[{policy.Channel.Name}] - ";

            LogInformationAboutPolicy(policy, logGrouping);

            if (lifecycle.ReleaseRetentionPolicy.ShouldKeepForever)
            {
                // A phase with a null policy inherits from the lifecycle, so here it counts as
                // keep forever. For example, a keep-forever lifecycle with phases [null, 30 days]
                // is still processed.
                if (lifecycle.Phases.All(p => p.ReleaseRetentionPolicy == null || p.ReleaseRetentionPolicy.ShouldKeepForever))
                {
                    log.Info(logGrouping + "As this lifecycle keeps all deployed and undeployed releases, it will be skipped.");
                    return;
                }
            }

            List<Release> releases;

            using (var lifecycleReleaseTransaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(RetentionPolicyApplicator)}.{nameof(Apply)}"))
            {
                // Only releases of this channel with a non-null Version are loaded, ordered by
                // ProjectId and then newest Assembled first.
                releases = lifecycleReleaseTransaction
                           .Query<Release>()
                           .Where("ChannelId = @channel and Version is not null").Parameter("channel", lifecycleScope.Channel.Id)
                           .OrderBy("ProjectId")
                           .ThenByDescending("Assembled")
                           .ToList();

                // The count logged here is the shared counter, so it reflects deletions queued by
                // all channels processed so far, not by this channel.
                if (releases.Count == 0)
                {
                    log.Info(string.Format("{0} {1:n0} releases were deleted", logGrouping, deletedReleasesCount.Value));
                    return;
                }
            }
            
            log.Info(logGrouping + "Releases currently on the dashboard: " + string.Join(", ", releases
                .Where(r => releasesOnDashboard.ReleasesOnDashboard.Contains(r.Id))
                .Select(r => r.Version)));

            // Releases are loaded in the first transaction and evaluated in a second one that also
            // receives the deletion inserts.
            Apply(lifecycleScope, releases, logGrouping, releasesOnDashboard, deletedReleasesCount);
        }

        void Apply(LifecycleScope lifecycleScope, IList<Release> releases, string logGrouping, DashboardReleases releasesOnDashboard, ConcurrentCounter deletedReleasesCount)
        {
            // This transaction is committed only when something expired; otherwise it is disposed
            // without writing anything.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(RetentionPolicyApplicator)}.{nameof(Apply)} 2"))
            {
                var environments = transaction.Query<DeploymentEnvironment>().ToList();
                var expiredReleases = new List<Release>();

                foreach (var release in releases)
                {
                    // Summaries are fetched for every release, including ones kept below because
                    // of the dashboard.
                    var deploymentSummaries = deploymentSummaryService.GetDeploymentSummaries(transaction, release);

                    // Checked once per release; if it throws, the transaction is never committed,
                    // so none of this channel's deletions are queued.
                    taskContext.EnsureNotCanceled();
                    
                    // The dashboard checks come before the garbage collector, so these releases
                    // are kept whatever their age or phase.
                    if (releasesOnDashboard.ReleasesOnDashboard.Contains(release.Id))
                    {
                        log.Info($"{logGrouping}Release {release.Version} is on the dashboard, so it will be kept");
                        continue;
                    }
                    if (releasesOnDashboard.PreviousReleases.Contains(release.Id))
                    {
                        log.Info($"{logGrouping}Release {release.Version} is the previous release for a release on the dashboard, so it will be kept to allow rollback");
                        continue;
                    }

                    var hasUnresolvedDefect = release.HasUnresolvedDefect();

                    // The result supplies the current phase, the phase whose retention policy
                    // applies, and that policy's period.
                    var lifecycleProgression = lifecycleProgressionEvaluator.Evaluate(
                        hasUnresolvedDefect,
                        deploymentSummaries,
                        environments,
                        lifecycleScope.Lifecycle);
                    
                    // Each summary maps to its environment's name, or to the raw environment id
                    // when no environment with that id exists.
                    var deploymentSummaryEnvironmentNames = deploymentSummaries.Select(d => new { d, env = environments.FirstOrDefault(e => e.Id == d.EnvironmentId) })
                        .Select(a => a.env == null ? a.d.EnvironmentId : a.env.Name);
                    
                    // Phase names are compared case-insensitively, and the result only chooses
                    // between the two log wordings below.
                    var releaseIsInReleaseRetentionPhase = lifecycleProgression.CurrentPhase.Equals(lifecycleProgression.ReleaseRetentionPhase, StringComparison.InvariantCultureIgnoreCase);
                    
                    // The delete-or-keep decision comes only from the garbage collector, given the
                    // release, its environment names and the applicable retention period.
                    if (releaseGarbageCollector.Next(release, deploymentSummaryEnvironmentNames.ToList(), lifecycleProgression.ReleaseRetentionPeriod, out var reason) == GarbageCollectionAction.Delete)
                    {
                        if (releaseIsInReleaseRetentionPhase)
                        {
                            log.Info(logGrouping + $"Release {release.Version} is in phase {lifecycleProgression.CurrentPhase}, with a policy of {lifecycleProgression.ReleaseRetentionPeriod}; it will be deleted. Reason: {reason}");
                        }
                        else
                        {
                            log.Info(logGrouping + $"Release {release.Version} has progressed through phase {lifecycleProgression.ReleaseRetentionPhase}, with a policy of {lifecycleProgression.ReleaseRetentionPeriod}, but has not yet been deployed to phase {lifecycleProgression.CurrentPhase}; it will be deleted. Reason: {reason}");
                        }

                        // Only collected here; the deletion tasks are inserted after the loop, in
                        // one batch.
                        expiredReleases.Add(release);
                    }
                    else if (releaseIsInReleaseRetentionPhase)
                    {
                        log.Info(logGrouping + $"Release {release.Version} is in phase {lifecycleProgression.CurrentPhase}, with a policy of {lifecycleProgression.ReleaseRetentionPeriod}; it will be kept. Reason: {reason}");
                    }
                    else
                    {
                        log.Info(logGrouping + $"Release {release.Version} has progressed through phase {lifecycleProgression.ReleaseRetentionPhase}, with a policy of {lifecycleProgression.ReleaseRetentionPeriod}, but has not yet been deployed to phase {lifecycleProgression.CurrentPhase}; it will be kept. Reason: {reason}");
                    }
                }


                if (expiredReleases.Count > 0)
                {
                    DeleteReleases(transaction, expiredReleases, logGrouping, deletedReleasesCount);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes nothing directly: it inserts one "Delete" ServerTask per release, naming the
        /// release id and the Release type, and counts each insert. An exception is logged and
        /// swallowed, so the caller still commits the tasks inserted before the failure, and the
        /// counter keeps their increments.
        /// </summary>
        void DeleteReleases(IRelationalTransaction transaction, IEnumerable<Release> expiredReleases, string logGrouping, ConcurrentCounter deletedReleasesCount)
        {
            try
            {
                foreach (var release in expiredReleases)
                {
                    var deletionTask = new ServerTask("Delete", "Delete release " + release.Version, DateTimeOffset.UtcNow, null);
                    deletionTask.SetArguments(new DocumentDeletionTaskArguments
                    {
                        DocumentId = release.Id,
                        DocumentType = typeof(Release).AssemblyQualifiedName
                    });
                    transaction.Insert(deletionTask);
                    deletedReleasesCount.Increment();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, logGrouping + "Error while deleting expired releases");
            }
        }

        /// <summary>
        /// Phases without their own policy show the most recent policy before them, starting from
        /// the lifecycle's. For example, a lifecycle with 30 days and phases Dev(null), Test(7
        /// days), Prod(null) logs Dev 30 (inherited), Test 7, Prod 7 (inherited).
        /// </summary>
        void LogInformationAboutPolicy(LifecycleScope lifecycleScope, string logGrouping)
        {
            var logText = new StringBuilder();

            logText.AppendLine(logGrouping + "Project name: " + lifecycleScope.Project.Name);
            logText.AppendLine(logGrouping + "Channel name: " + lifecycleScope.Channel.Name);
            logText.AppendLine(logGrouping + "Policy: " + lifecycleScope.Lifecycle.ReleaseRetentionPolicy);

            var phasePolicy = lifecycleScope.Lifecycle.ReleaseRetentionPolicy;
            var phaseCounter = 1;

            foreach (var phase in lifecycleScope.Lifecycle.Phases)
            {
                if (phase.ReleaseRetentionPolicy != null)
                {
                    phasePolicy = phase.ReleaseRetentionPolicy;
                }

                // Phases are numbered from 1, and "(inherited)" appears whenever the phase's own
                // policy is not the one being shown.
                logText.AppendLine(logGrouping + "Phase " + phaseCounter++ + ". " + phase.Name + ": " + phasePolicy + (phase.ReleaseRetentionPolicy != phasePolicy ? " (inherited)" : ""));
            }

            log.Info(logText.ToString());
        }

        /// <summary>
        /// Pairs a channel with its project and the lifecycle resolved for it; one instance drives
        /// one Apply call.
        /// </summary>
        public class LifecycleScope
        {
            public LifecycleScope(Project project, Channel channel, Lifecycle lifecycle)
            {
                Project = project;
                Channel = channel;
                Lifecycle = lifecycle;
            }

            public Project Project { get; set; }
            public Channel Channel { get; set; }
            public Lifecycle Lifecycle { get; set; }
        }
    }
}
