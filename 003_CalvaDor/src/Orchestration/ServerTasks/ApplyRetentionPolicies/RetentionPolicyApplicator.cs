/*
 * Applies release retention to one project channel and its lifecycle, then deletes the releases
 * that have expired and records an audit event for each. The public Apply resolves the effective
 * retention policy and skips the whole scope when the lifecycle and its phases all keep releases
 * forever. Otherwise it loads the channel's releases, newest first, and passes them to the private
 * Apply. That method keeps dashboard releases, previous dashboard releases, releases used as
 * packages and releases with unfinished deployments, and asks the garbage collector for a verdict
 * on the rest. Expired releases are collected and removed together at the end, and the caller's
 * counter is incremented for each deletion.
 */
using System.Text;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Packages.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    /// <summary>
    /// Every field is an injected service set once in the constructor. Each Apply call works on its
    /// own scope, so the only running total across calls is the counter the caller passes in.
    /// </summary>
    public class RetentionPolicyApplicator
    {
        private readonly IReleaseGarbageCollector releaseGarbageCollector;
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        /// <summary>
        /// Lazy, so the space partition is resolved only when a deletion event is built, which
        /// happens only for a release judged expired.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly IRawEventStore eventStore;
        readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentDocumentStore;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IOctopusDbContextProvider dbContextProvider;
        readonly ITaskLogStackFactory taskLogStackFactory;
        /// <summary>
        /// Read only when the centralized retention toggle is on and the policy being resolved is a
        /// DefaultReleaseRetentionPolicy.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceDefaultLifecycleReleaseRetentionPolicy, string> spaceDefaultReleaseRetentionPolicyDocumentStore;
        /// <summary>
        /// Checked on every ResolveReleaseRetentionPolicy call rather than once per Apply.
        /// </summary>
        readonly CentralizedRetentionLifecycleFeatureToggle centralizedRetentionLifecycleFeatureToggle;

        public RetentionPolicyApplicator(
            IReleaseGarbageCollector releaseGarbageCollector,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
            IDeploymentSummaryService deploymentSummaryService,
            Lazy<ISpecificSpacePartition> spacePartition,
            IRawEventStore eventStore,
            IDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
            IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentDocumentStore,
            IOctopusQueryExecutor queryExecutor,
            IOctopusDbContextProvider dbContextProvider,
            ITaskLogStackFactory taskLogStackFactory,
            IReadOnlyDocumentStore<SpaceDefaultLifecycleReleaseRetentionPolicy, string>
                spaceDefaultReleaseRetentionPolicyDocumentStore,
            CentralizedRetentionLifecycleFeatureToggle centralizedRetentionLifecycleFeatureToggle)
        {
            this.releaseGarbageCollector = releaseGarbageCollector;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.deploymentSummaryService = deploymentSummaryService;
            this.spacePartition = spacePartition;
            this.eventStore = eventStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.ephemeralEnvironmentDocumentStore = ephemeralEnvironmentDocumentStore;
            this.queryExecutor = queryExecutor;
            this.dbContextProvider = dbContextProvider;
            this.taskLogStackFactory = taskLogStackFactory;
            this.spaceDefaultReleaseRetentionPolicyDocumentStore = spaceDefaultReleaseRetentionPolicyDocumentStore;
            this.centralizedRetentionLifecycleFeatureToggle = centralizedRetentionLifecycleFeatureToggle;
        }

        /// <summary>
        /// Entry point for one project, channel and lifecycle scope. dashboardReleases supplies the
        /// IDs that must be kept, packagesUsedByReleases supplies releases referenced as packages,
        /// and deletedReleasesCount is incremented by DeleteReleases for each release removed.
        /// </summary>
        public async Task Apply(LifecycleScope policy,
            DashboardReleases dashboardReleases,
            IReadOnlyCollection<ReleasePackageReference> packagesUsedByReleases, ConcurrentCounter deletedReleasesCount,
            CancellationToken cancellationToken)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();

            var lifecycleScope = policy;
            var lifecycle = lifecycleScope.Lifecycle;
            // Prefix on every log line for this scope, for example "Web/[Default] - " for project
            // Web and channel Default.
            var logGrouping = $"{lifecycleScope.Project.Name}/[{lifecycleScope.Channel.Name}] - ";
            LogInformationAboutPolicy(policy, logGrouping);

            // Only a standard Lifecycle gets this early skip check. An
            // EphemeralEnvironmentLifecycle always goes on to evaluation release by release.
            if (lifecycle is Lifecycle standardLifecycle)
            {
                var retentionPolicy = await this.ResolveReleaseRetentionPolicy(standardLifecycle.ReleaseRetentionPolicy, lifecycleScope.Project.SpaceId.Value, cancellationToken);
                // If the lifecycle-level policy resolves to forever, the phases are scanned in
                // order and the scan stops at the first phase whose own policy resolves to
                // something else. Phases with no policy of their own are ignored, so the scope is
                // skipped only when the lifecycle policy and every set phase policy resolve to
                // forever.
                if (retentionPolicy.ShouldKeepForever)
                    foreach (var phase in standardLifecycle.Phases)
                        if (phase.ReleaseRetentionPolicy != null)
                        {
                            retentionPolicy = await this.ResolveReleaseRetentionPolicy(phase.ReleaseRetentionPolicy, lifecycleScope.Project.SpaceId.Value, cancellationToken);
                            if (!retentionPolicy.ShouldKeepForever)
                                break;
                        }

                if (retentionPolicy.ShouldKeepForever)
                {
                    taskLog.Info(logGrouping + "As this lifecycle keeps all deployed and undeployed releases, it will be skipped.");
                    return;
                }
            }

            // Ordered by Assembled, newest first, so releases are evaluated, logged and later
            // deleted in that order.
            var releases = await releaseDocumentStore.Query()
                .Where(r => r.ProjectId == lifecycleScope.Project.Id.ToProjectId())
                .Where(r => r.ChannelId == lifecycleScope.Channel.Id.ToChannelId())
                .OrderByDescending(r => r.Assembled)
                .ToListAsync(cancellationToken);

            // There is nothing to evaluate. The number logged is the counter's running total,
            // which includes deletions counted in earlier calls that shared the same counter.
            if (releases.Count == 0)
            {
                taskLog.Info($"{logGrouping} {deletedReleasesCount.Value:n0} releases were deleted");
                return;
            }

            // Lists only the versions of this channel's releases whose IDs appear in the current
            // dashboard set.
            taskLog.Info(
                logGrouping +
                "Releases currently on the dashboard: " +
                string.Join(", ", releases
                    .Where(r => dashboardReleases.ReleasesOnDashboard.Contains(r.Id))
                    .Select(r => r.Version)));

            await Apply(
                lifecycleScope,
                releases,
                logGrouping,
                dashboardReleases,
                packagesUsedByReleases,
                deletedReleasesCount,
                cancellationToken
            );
        }

        /// <summary>
        /// The first matching check keeps a release and moves to the next one: current dashboard
        /// release, previous dashboard release, package usage, then an unfinished deployment. Only
        /// a release that passes all four gets a policy verdict, and releases judged expired are
        /// deleted after the loop.
        /// </summary>
        async Task Apply(
            LifecycleScope lifecycleScope,
            IList<Release> releases,
            string logGrouping,
            DashboardReleases releasesOnDashboard,
            IReadOnlyCollection<ReleasePackageReference> packagesUsedByReleases,
            ConcurrentCounter deletedReleasesCount,
            CancellationToken cancellationToken)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();

            // Both environment lists come through the full table cache, once per scope. They map
            // the environment IDs in deployment summaries to names and sort orders.
            var environments = await environmentDocumentStore.WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            var ephemeralEnvironments = await ephemeralEnvironmentDocumentStore.WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            var expiredReleases = new List<ExpiredRelease>();

            foreach (var release in releases)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For ephemeral lifecycles only the log wording changes; the keep decision is the
                // same.
                if (releasesOnDashboard.ReleasesOnDashboard.Contains(release.Id))
                {
                    if (lifecycleScope.Lifecycle is EphemeralEnvironmentLifecycle)
                    {
                        taskLog.Info(logGrouping + "Release " + release.Version + " is the latest deployed release, so it will be kept");
                    }
                    else
                    {
                        taskLog.Info(logGrouping + "Release " + release.Version + " is a current release on the dashboard, so it will be kept");
                    }

                    continue;
                }

                if (releasesOnDashboard.PreviousReleases.Contains(release.Id))
                {
                    if (lifecycleScope.Lifecycle is EphemeralEnvironmentLifecycle)
                    {
                        taskLog.Info(logGrouping + "Release " + release.Version + " is second latest deployed release, so it will be kept to allow rollback");
                    }
                    else
                    {
                        taskLog.Info(logGrouping + "Release " + release.Version + " is a previous release on the dashboard, so it will be kept to allow rollback");
                    }

                    continue;
                }

                // A usage matches when its package ID equals this release's project ID and its
                // package version text equals the release version. The comparison is an exact,
                // case-sensitive string comparison.
                var usage = packagesUsedByReleases.FirstOrDefault(x =>
                            x.PackageId == release.ProjectId.Value &&
                            x.PackageVersion.ToString() == release.Version);
                if (usage is not null)
                {
                    taskLog.Info($"{logGrouping}Release {release.Version} is used by release {usage.ProjectName} {usage.ReleaseVersion}, so it will be kept");
                    continue;
                }

                // Deployment summaries are fetched separately for each release that reaches this
                // point.
                var deploymentSummaries = await deploymentSummaryService.GetDeploymentSummaries(queryExecutor, release, cancellationToken);

                // A deployment whose task is Queued, Executing or Cancelling counts as unfinished,
                // and the release is kept whatever its retention policy says.
                if (deploymentSummaries.UnrestrictedSummaries.Any(deploymentSummary =>
                        deploymentSummary.TaskState is ServerTaskState.Queued or ServerTaskState.Executing or ServerTaskState.Cancelling))
                {
                    taskLog.Info(logGrouping + "Release " + release.Version + " has at least one deployment that has not completed, so it will be kept");
                    continue;
                }

                // The defect flag is used only by the progression evaluator below.
                var hasUnresolvedDefect = release.HasUnresolvedDefect();

                if (lifecycleScope.Lifecycle is Lifecycle lifecycle)
                {
                    var environmentsDeployedTo = EnvironmentNamesInSortOrder(deploymentSummaries, environments);
                    // The result gives the phase the release is currently in, the phase whose
                    // retention period applies and that period.
                    var progress = lifecycleProgressionEvaluator.Evaluate(hasUnresolvedDefect, deploymentSummaries, environments,
                        lifecycle);

                    // The period from the evaluator still passes through resolution, so a default
                    // policy becomes the space default or forever.
                    var retentionPolicy = await this.ResolveReleaseRetentionPolicy(progress.ReleaseRetentionPeriod, lifecycleScope.Project.SpaceId.Value, cancellationToken);
                    // Phase names are compared case-insensitively. The result only chooses the
                    // wording of the log and event text; the verdict itself does not depend on it.
                    var isInThePhaseThatSetsTheRetentionPeriod =
                        progress.CurrentPhase.Equals(progress.ReleaseRetentionPhase, StringComparison.OrdinalIgnoreCase);

                    // The reason text set by the garbage collector appears in both the log line
                    // and the deletion event.
                    if (releaseGarbageCollector.Next(release, environmentsDeployedTo, retentionPolicy, out var reason) == ReleaseRetentionVerdict.Delete)
                    {
                        string eventText;

                        if (isInThePhaseThatSetsTheRetentionPeriod)
                        {
                            eventText =
                                $"Release {release.Version} is in phase {progress.CurrentPhase}, with a policy of {progress.ReleaseRetentionPeriod}; it will be deleted. Reason: {reason}";
                            taskLog.Info(logGrouping + eventText);
                            // The event is built now but is only stored in DeleteReleases, after
                            // the release has been removed.
                            var ev = Event.Build(EventCategory.ReleaseDeletedByRetention, spacePartition.Value.GetSpaceId())
                                .Append("Release ")
                                .Append(release.Version)
                                .Append(" in project ")
                                .AppendReference(lifecycleScope.Project.Name, lifecycleScope.Project.Id)
                                .Append(" was deleted by retention policy. Reason: ")
                                .Append(eventText);
                            expiredReleases.Add(new ExpiredRelease(release, ev));
                        }
                        else
                        {
                            eventText =
                                $"Release {release.Version} has progressed through phase {progress.ReleaseRetentionPhase}, with a policy of {progress.ReleaseRetentionPeriod}, but has not yet been deployed to phase {progress.CurrentPhase}; it will be deleted. Reason: {reason}";
                            taskLog.Info(logGrouping + eventText);

                            var ev = Event.Build(EventCategory.ReleaseDeletedByRetention, spacePartition.Value.GetSpaceId())
                                .Append("Release ")
                                .Append(release.Version)
                                .Append(" in project ")
                                .AppendReference(lifecycleScope.Project.Name, lifecycleScope.Project.Id)
                                .Append(" was deleted by retention policy. Reason: ")
                                .Append(eventText);

                            expiredReleases.Add(new ExpiredRelease(release, ev));
                        }
                    }
                    else
                    {
                        if (isInThePhaseThatSetsTheRetentionPeriod)
                        {
                            taskLog.Info(
                                logGrouping +
                                $"Release {release.Version} is in phase {progress.CurrentPhase}, with a policy of {progress.ReleaseRetentionPeriod}; it will be kept. Reason: {reason}");
                        }
                        else
                        {
                            taskLog.Info(
                                logGrouping +
                                $"Release {release.Version} has progressed through phase {progress.ReleaseRetentionPhase}, with a policy of {progress.ReleaseRetentionPeriod}, but has not yet been deployed to phase {progress.CurrentPhase}; it will be kept. Reason: {reason}");
                        }
                    }
                }
                else
                {
                    // A lifecycle that is neither a Lifecycle nor an EphemeralEnvironmentLifecycle
                    // reaches no verdict, so its releases are kept without a log line.
                    if (lifecycleScope.Lifecycle is EphemeralEnvironmentLifecycle ephemeralEnvLifeCycle)
                    {
                        var environmentsDeployedTo = EnvironmentNamesInSortOrder(deploymentSummaries, ephemeralEnvironments);

                        // Ephemeral lifecycles have no phase progression; only the lifecycle-level
                        // policy is resolved.
                        var retentionPolicy = await this.ResolveReleaseRetentionPolicy(ephemeralEnvLifeCycle.
                            ReleaseRetentionPolicy, lifecycleScope.Project.SpaceId.Value, cancellationToken);
                        if (releaseGarbageCollector.Next(release, environmentsDeployedTo, retentionPolicy, out var reason) == ReleaseRetentionVerdict.Delete)
                        {
                            string eventText = $"Release {release.Version} will be deleted. Reason: {reason}";
                            taskLog.Info(logGrouping + eventText);

                            var ev = Event.Build(EventCategory.ReleaseDeletedByRetention, spacePartition.Value.GetSpaceId())
                                .Append("Release ")
                                .Append(release.Version)
                                .Append(" in project ")
                                .AppendReference(lifecycleScope.Project.Name, lifecycleScope.Project.Id)
                                .Append(" was deleted by retention policy. Reason: ")
                                .Append(eventText);
                            expiredReleases.Add(new ExpiredRelease(release, ev));
                        }
                        else
                        {
                            taskLog.Info(logGrouping + $"Release {release.Version} will be kept. Reason: {reason}");
                        }
                    }
                }
            }

            // Deletion runs once per scope, only when at least one release expired.
            if (expiredReleases.Count > 0)
            {
                await DeleteReleases(queryExecutor, expiredReleases, logGrouping, deletedReleasesCount, taskLog, cancellationToken);
            }
        }

        /// <summary>
        /// Returns one name per deployment summary, so an environment with several summaries
        /// appears several times. An ID with no matching environment uses the raw ID as its name
        /// and has a null sort order. Null sorts first, and ties are broken by name. Example:
        /// summaries for Prod (sort 2), Test (sort 1) and an unknown ID X give ["X", "Test",
        /// "Prod"].
        /// </summary>
        static List<string> EnvironmentNamesInSortOrder(IUnrestrictedDeploymentSummaries deploymentSummaries,
            IReadOnlyList<DeploymentEnvironmentBase> environments)
        {
            return deploymentSummaries.UnrestrictedSummaries
                .Select(d => (d, env: environments.FirstOrDefault(e => e.Id.ToDeploymentEnvironmentId() == d.EnvironmentId)))
                .Select(a => (match: a, environmentName: a.env == null ? a.d.EnvironmentId.Value : a.env.Name))
                .OrderBy(a => a.match.env?.SortOrder)
                .ThenBy(a => a.environmentName)
                .Select(a => a.environmentName)
                .ToList();
        }

        /// <summary>
        /// Turns a policy into the one actually applied. With the toggle off, a default policy
        /// becomes forever and any other policy is returned as it is. With the toggle on, a
        /// non-default policy is returned as it is, and a default policy is replaced by the space's
        /// own default record.
        /// </summary>
        private async Task<ReleaseRetentionPolicy> ResolveReleaseRetentionPolicy(ReleaseRetentionPolicy policy, string spaceId, CancellationToken cancellationToken)
        {
            var foreverReleaseRetentionPolicy = new ForeverReleaseRetentionPolicy();
            // Queried on every call, so a single Apply may query the toggle many times: once for
            // the lifecycle, once for each phase scanned and once for each release evaluated.
            var isCentralizedRetentionLifecycleFeatureToggleEnabled = await centralizedRetentionLifecycleFeatureToggle.IsEnabled(cancellationToken);

            if (!isCentralizedRetentionLifecycleFeatureToggleEnabled)
                return policy is DefaultReleaseRetentionPolicy ? foreverReleaseRetentionPolicy : policy;

            if (policy is not DefaultReleaseRetentionPolicy)
                return policy;

            // All rows for the space are loaded and the first is taken. If several rows match, the
            // query's order decides which one wins.
            var spaceDefaultReleaseRetentionPolicy = (await spaceDefaultReleaseRetentionPolicyDocumentStore.Query().Where(p => p.SpaceId.Value == spaceId).ToListAsync(cancellationToken)).FirstOrDefault();
            // A space with no default record falls back to keeping releases forever.
            if (spaceDefaultReleaseRetentionPolicy == null)
                return foreverReleaseRetentionPolicy;

            // A Count strategy becomes count-based only when both QuantityToKeep and RetentionUnit
            // are set. Count with either missing, and any other strategy, falls back to forever.
            return spaceDefaultReleaseRetentionPolicy.Strategy switch
            {
                ReleaseRetentionPolicyType.Forever => foreverReleaseRetentionPolicy,
                ReleaseRetentionPolicyType.Count when spaceDefaultReleaseRetentionPolicy is
                { QuantityToKeep: not null, RetentionUnit: not null } => new CountBasedReleaseRetentionPolicy(
                    spaceDefaultReleaseRetentionPolicy.QuantityToKeep.Value, spaceDefaultReleaseRetentionPolicy.RetentionUnit.Value),
                _ => foreverReleaseRetentionPolicy
            };
        }

        /// <summary>
        /// Removes each expired release and stores its prebuilt event. Each failure is caught here,
        /// so the caller's work on other scopes continues.
        /// </summary>
        private async Task DeleteReleases(IOctopusQueryExecutor queryExecutor, IEnumerable<ExpiredRelease> expiredReleases, string logGrouping, ConcurrentCounter deletedReleasesCount, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                var dbContext = await dbContextProvider.GetAsync(cancellationToken);

                // Ensure that any pending changes are saved before attempting to delete the releases
                await dbContext.SaveChangesAsync(cancellationToken);

                // Changes are saved after each release, and the change tracker is cleared so
                // tracked entities do not build up across iterations.
                foreach (var expired in expiredReleases)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    taskLog.Verbose("Delete release " + expired.Release.Version);

                    // The release is removed before its deletion event is stored. Both are
                    // committed by the save that follows.
                    await releaseDocumentStore.Remove(expired.Release, cancellationToken, true);
                    await eventStore.StoreAsync(queryExecutor, expired.DeletedEvent, cancellationToken);
                    deletedReleasesCount.Increment();
                    await dbContext.SaveChangesAsync(cancellationToken);
                    dbContext.ChangeTracker.Clear();
                }
            }
            catch (Exception ex)
            {
                taskLog.Error(ex, logGrouping + "Error while deleting expired releases");
            }
        }

        /// <summary>
        /// Writes one multi-line log entry listing the project, channel, lifecycle policy and, for
        /// a standard Lifecycle, each phase's retention.
        /// </summary>
        private void LogInformationAboutPolicy(LifecycleScope lifecycleScope, string logGrouping)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();

            var why = new StringBuilder();
            why.AppendLine(logGrouping + "Project name: " + lifecycleScope.Project.Name);
            why.AppendLine(logGrouping + "Channel name: " + lifecycleScope.Channel.Name);
            // A null lifecycle policy prints as an empty value after "Policy: ".
            why.AppendLine(logGrouping + "Policy: " + lifecycleScope.Lifecycle.ReleaseRetentionPolicy?.ToString());
            // Phase numbers shown in the log start at 1.
            var i = 1;
            var lifecycle = lifecycleScope.Lifecycle as Lifecycle;

            // Called only inside the null check below, so the null-forgiving lifecycle is set
            // whenever it runs. "(inherited)" marks a phase with no policy of its own, whose shown
            // value comes from GetReleaseRetentionForPhase.
            string RetentionPolicy(Phase phase)
                => lifecycle!.GetReleaseRetentionForPhase(phase)?.ToString() +
                   (phase.ReleaseRetentionPolicy == null ? " (inherited)" : "");

            if (lifecycle != null)
            {
                foreach (var phase in lifecycle.Phases)
                {
                    why.AppendLine(logGrouping + "Phase " + i++ + ". " + phase.Name + ": " + RetentionPolicy(phase));
                }
            }

            taskLog.Info(why.ToString());
        }

        /// <summary>
        /// Groups the project, channel and lifecycle that one Apply call evaluates. Its name and
        /// lifecycle drive the log prefix and the choice of retention path.
        /// </summary>
        public class LifecycleScope
        {
            public LifecycleScope(Project project, Channel channel, LifecycleBase lifecycle)
            {
                Project = project;
                Channel = channel;
                Lifecycle = lifecycle;
            }

            public Project Project { get; set; }
            public Channel Channel { get; set; }
            public LifecycleBase Lifecycle { get; set; }
        }

        /// <summary>
        /// Pairs a release with its deletion event, built while evaluating, so DeleteReleases can
        /// store the event right after removing the release.
        /// </summary>
        public class ExpiredRelease
        {
            public ExpiredRelease(Release release, EventBuilder deletedEvent)
            {
                Release = release;
                DeletedEvent = deletedEvent;
            }

            public Release Release { get; set; }
            public EventBuilder DeletedEvent { get; set; }
        }
    }
}
