/*
 * Runs one pass of the external feed triggers. It loads every feed-filter project trigger, saves
 * any that the polyfill updates, keeps the enabled ones and opens a log block for each. It then
 * evaluates package references, loads the latest releases for the triggers' projects and the feeds
 * they reference, and fetches the latest package versions. Each trigger then goes to the release
 * creation coordinator one at a time, and the counts and results are added to the supplied stats.
 * Each trigger's log is finished only after its own release attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Logging;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    internal class FeedTriggerExecutor
    {
        readonly IDocumentStore<Core.Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore;
        readonly FeedTriggerDetailsLoader triggerDataLoader;
        readonly PackageVersionFetcher versionFetcher;
        readonly FeedTriggerReleaseCreationCoordinator releaseCreationCoordinator;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IReadOnlyDocumentStore<Core.Model.Projects.Release, MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore;
        readonly TriggerTaskLogFactory triggerTaskLogFactory;
        readonly IReadOnlyDocumentStore<Core.Model.Feeds.Feed, string> feedStore;
        readonly IFeedFilterPolyfill feedFilterPolyfill;
        /// <summary>
        /// Used only to report a polyfilled trigger that could not be saved.
        /// </summary>
        readonly ILogger loggerForMigration;
        readonly PortalLogLinks portalLogLinks;

        public FeedTriggerExecutor(
            IReadOnlyDocumentStore<Core.Model.Projects.Release, MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore,
            IOctopusQueryExecutor queryExecutor,
            FeedTriggerReleaseCreationCoordinator releaseCreationCoordinator,
            FeedTriggerDetailsLoader triggerDataLoader,
            PackageVersionFetcher versionFetcher,
            IDocumentStore<Core.Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore,
            TriggerTaskLogFactory triggerTaskLogFactory,
            IReadOnlyDocumentStore<Core.Model.Feeds.Feed, string> feedStore,
            IFeedFilterPolyfill feedFilterPolyfill,
            ILogger loggerForMigration,
            SpacePartitionsDefinition spacePartition)
        {
            this.projectTriggerStore = projectTriggerStore;
            this.triggerDataLoader = triggerDataLoader;
            this.versionFetcher = versionFetcher;
            this.releaseCreationCoordinator = releaseCreationCoordinator;
            this.queryExecutor = queryExecutor;
            this.releaseStore = releaseStore;
            this.triggerTaskLogFactory = triggerTaskLogFactory;
            this.feedStore = feedStore;
            this.feedFilterPolyfill = feedFilterPolyfill;
            this.loggerForMigration = loggerForMigration;
            // Links point into the first specific space of the partition, and First throws if the
            // partition lists no space ids.
            portalLogLinks = new PortalLogLinks(spacePartition.SpecificSpaceIds.First());
        }

        public async Task Execute(FeedTriggerExecutionStats executionStats, CancellationToken cancellationToken)
        {
            // The total counts every feed-filter trigger, including disabled ones, while the list
            // holds only enabled triggers.
            var triggerDataLoaderStats = await GetEnabledProjectFeedTriggers(cancellationToken);
            var projectTriggers = triggerDataLoaderStats.projectTriggers;
            var totalFeedTriggers = triggerDataLoaderStats.totalFeedTriggers;

            // For example, 10 feed-filter triggers with 3 disabled records the counts 10 and 7.
            executionStats.AddProjectTriggerCounts(totalFeedTriggers, projectTriggers.Count);

            // The using declaration disposes the log blocks when Execute ends, whether it returns
            // or throws.
            using var triggerLogs = await triggerTaskLogFactory.CreateLogBlocks(projectTriggers, cancellationToken);
            triggerLogs.WriteToLogsForTriggers(projectTriggers, (l, trigger) => l.Info($"Processing {portalLogLinks.Trigger(trigger)}"));

            // Produces the FeedTrigger records whose PackageDetails drive the release, feed and
            // version lookups that follow.
            var feedTriggers = await triggerDataLoader.GetFeedTriggersWithEvaluatedPackageReferences(projectTriggers, triggerLogs, cancellationToken);

            // The two lookups are awaited one after the other, and each is built from the same
            // evaluated trigger array.
            var latestReleases = await LoadRelatedReleasesTask(feedTriggers, cancellationToken);
            var feedLookup = await GetFeedLookupTask(feedTriggers, cancellationToken);

            var packageVersionLookup = await versionFetcher.FetchLatestVersionsForTriggerPackages(feedTriggers, triggerLogs, cancellationToken);

            // Releases are created one trigger at a time, so every trigger gets this note before
            // the loop starts.
            triggerLogs.WriteToLogsForTriggers(projectTriggers, l => l.Info("Waiting while releases are created for other triggers..."));

            var releaseCreationResults = await CreateReleases(feedTriggers, packageVersionLookup, latestReleases, feedLookup, triggerLogs, cancellationToken);
            executionStats.AddReleaseCreationResults(releaseCreationResults);
        }

        /// <summary>
        /// Returns one result per feed trigger, in the order of the array, and finishes each
        /// trigger's log as soon as its release attempt completes.
        /// </summary>
        async Task<List<ReleaseCreationResult>> CreateReleases(
            FeedTrigger[] feedTriggers,
            PackageVersionLookup packageVersionLookup,
            IReadOnlyList<Core.Model.Projects.Release> latestReleases,
            IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup,
            ITriggerLogs triggerLogs,
            CancellationToken cancellationToken)
        {
            var results = new List<ReleaseCreationResult>();

            foreach (var trigger in feedTriggers)
            {
                var log = triggerLogs.GetLogForTrigger(trigger);

                // Maps each deployment action package to the version lookup result for its
                // evaluated reference and search options; ToDictionary throws if two details share
                // the same DeploymentActionPackage.
                var releaseVersionsByResourceLockup = trigger.PackageDetails.ToDictionary(
                    d => d.DeploymentActionPackage,
                    d => packageVersionLookup.TryGetPackageVersion(d.EvaluatedPackageReference, d.PackageVersionSearchOptions)
                );

                // The latest releases are matched by both project and channel; when no release
                // exists for that pair, latestRelease is null and is passed on as such.
                var latestRelease = latestReleases.FirstOrDefault(r => r.ProjectId == trigger.Project.Id.ToProjectId() && r.ChannelId == trigger.Channel.Id.ToChannelId());
                var result = await releaseCreationCoordinator.CreateRelease(trigger, releaseVersionsByResourceLockup, latestRelease, feedLookup, log, cancellationToken);
                results.Add(result);

                // Finish is not reached for this or later triggers if CreateRelease throws,
                // because the exception leaves the loop.
                triggerLogs.Finish(trigger);
            }

            return results;
        }

        /// <summary>
        /// Writes back only the triggers that the polyfill reports as updated, and it does so one
        /// at a time.
        /// </summary>
        async Task PolyfillAndUpdateProjectTriggers(IEnumerable<Core.Model.Projects.ProjectTrigger.ProjectTrigger> projectTriggers, CancellationToken cancellationToken)
        {
            var polyfilled = await feedFilterPolyfill.TryToPolyfill(projectTriggers, cancellationToken);

            var polyfilledTriggers = polyfilled.Where(r => r.wasUpdated).Select(r => r.trigger);

            foreach (var trigger in polyfilledTriggers)
            {
                try
                {
                    // A failed update is logged and skipped, so the remaining updated triggers are
                    // still saved and the pass continues.
                    await projectTriggerStore.Update(trigger, cancellationToken);
                }
                catch (Exception e)
                {
                    loggerForMigration.Error(e, "Failed to update project trigger '{ProjectTriggerName}' (ID {ProjectTriggerId}) after the polyfill.", trigger.Name, trigger.Id);
                }
            }
        }

        async Task<(IReadOnlyList<Core.Model.Projects.ProjectTrigger.ProjectTrigger> projectTriggers, int totalFeedTriggers)> GetEnabledProjectFeedTriggers(CancellationToken cancellationToken)
        {
            // Disabled triggers are included here so that the polyfill and the total count both
            // cover them.
            var allFeedFilterProjectTriggers = await projectTriggerStore.Query()
                .FilterModelsByTriggerFilterType(TriggerFilterType.FeedFilter)
                .ToListAsync(cancellationToken);

            // The polyfill runs before the disabled filter, so disabled triggers are also checked
            // and saved.
            await PolyfillAndUpdateProjectTriggers(allFeedFilterProjectTriggers, cancellationToken);

            // Taken before the filter, so with 10 stored triggers of which 3 are disabled this is
            // 10 and the returned list holds 7.
            var totalFeedTriggers = allFeedFilterProjectTriggers.Count;

            var filteredTriggers = allFeedFilterProjectTriggers
                .Where(t => !t.IsDisabled)
                .ToList();

            return (filteredTriggers, totalFeedTriggers);
        }

        /// <summary>
        /// Each project id is included once, even when several triggers share a project, and the
        /// query is run through the executor's query context.
        /// </summary>
        Task<List<Core.Model.Projects.Release>> LoadRelatedReleasesTask(FeedTrigger[] feedTriggers, CancellationToken cancellationToken)
        {
            var projectIds = feedTriggers.Select(t => t.Project.Id.ToProjectId()).Distinct();

            return releaseStore
                .WithQueryContext(queryExecutor.QueryContext)
                .GetLatestByProjectChannelQuery(projectIds.Select(p => p.Value).ToArray())
                .ToListAsync(cancellationToken);
        }

        async Task<IReadOnlyDictionary<FeedIdOrName, Core.Model.Feeds.Feed>> GetFeedLookupTask(FeedTrigger[] feedTriggers, CancellationToken cancellationToken)
        {
            // Collects each referenced feed id or name once across all package details of all
            // triggers.
            var feedIds = feedTriggers
                .SelectMany(x => x.PackageDetails.Select(p => p.EvaluatedPackageReference.FeedIdOrName.Value))
                .Distinct()
                .AsReadOnly();

            var feeds = await feedStore.TryGetManyAsync(feedIds, cancellationToken);

            // Keys come from each loaded feed's Id, and ToDictionary throws if two loaded feeds
            // have the same Id.
            return feeds.ToDictionary(feed => feed.Id.ToFeedIdOrName());
        }
    }

    // ReSharper disable ClassNeverInstantiated.Global
    public record FeedTrigger(
        ProjectTriggerId ProjectTriggerId,
        Core.Model.Projects.ProjectTrigger.ProjectTrigger ProjectTrigger,
        Core.Model.Projects.Project Project,
        Core.Model.Projects.DeploymentProcess DeploymentProcess,
        Core.Model.Projects.Channel Channel,
        List<FeedTriggerPackageDetails> PackageDetails) : IHaveProjectTriggerId;

    /// <summary>
    /// Holds one package of a deployment action, together with the search options and evaluated
    /// reference used to look up its latest version.
    /// </summary>
    public record FeedTriggerPackageDetails(
        Core.Model.Projects.DeploymentActionPackage DeploymentActionPackage,
        Core.Packages.PackageVersionSearchOptions PackageVersionSearchOptions,
        EvaluatedPackageReference EvaluatedPackageReference);
    // ReSharper restore ClassNeverInstantiated.Global
}
