/*
 * Looks up the newest package versions that a batch of feed triggers care about. Triggers are
 * first grouped by feed, and each referenced feed document is loaded once and turned into a
 * batched package feed, or null when it is missing or unsuitable. Each package reference's
 * distinct search options are then merged, and all references are queried concurrently, each call
 * bounded by a configured timeout. Failures are written to the logs of every trigger on that feed
 * and yield an empty result instead of an exception, so one bad feed does not stop the others. The
 * results are wrapped in a PackageVersionLookup keyed by reference and search options.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Configuration;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    class PackageVersionFetcher
    {
        readonly IExternalFeedTriggersConfiguration configuration;
        readonly IReadOnlyDocumentStore<Core.Model.Feeds.Feed, string> feedStore;
        readonly IPackageFeedFactory packageRepositoryFactory;
        readonly PortalLogLinks portalLogLinks;

        public PackageVersionFetcher(
            IReadOnlyDocumentStore<Core.Model.Feeds.Feed, string> feedStore,
            IPackageFeedFactory packageRepositoryFactory,
            IExternalFeedTriggersConfiguration configuration,
            SpacePartitionsDefinition spacePartition)
        {
            this.configuration = configuration;
            this.feedStore = feedStore;
            this.packageRepositoryFactory = packageRepositoryFactory;
            // Links are built for the first space id of the partition only; First throws if the
            // partition lists no space ids.
            portalLogLinks = new(spacePartition.SpecificSpaceIds.First());
        }

        public async Task<PackageVersionLookup> FetchLatestVersionsForTriggerPackages(FeedTrigger[] feedTriggers, ITriggerLogs logs, CancellationToken cancellationToken)
        {
            // Built once and shared by feed loading and every search, so each log message reaches
            // every trigger that uses the feed.
            var triggersByFeed = GetTriggersByFeed(feedTriggers);

            // Must run before the searches: every feed id referenced by the triggers gets an entry
            // here, possibly null, and the indexer in GetLatestVersionForEachSearchCriteria relies
            // on that.
            var packageFeedsByFeedId = await GetPackageFeedsByFeedId(feedTriggers, triggersByFeed, logs, cancellationToken);

            // All package references are searched concurrently through Task.WhenAll, and each
            // search catches its own exceptions. ToDictionary needs each reference once, which the
            // GroupBy in SearchOptionsByPackageReference ensures.
            return new PackageVersionLookup(
                (await Task.WhenAll(SearchOptionsByPackageReference(feedTriggers)
                    .Select(async item =>
                    {
                        var latestPackageVersions = await GetLatestVersionForEachSearchCriteria(item.Item1,
                            item.Item2,
                            triggersByFeed,
                            packageFeedsByFeedId,
                            logs,
                            cancellationToken);

                        return (item.Item1, latestPackageVersions);
                    })
                    .ToArray()))
                .ToDictionary(d => d.Item1, d => d.Item2)
            );
        }

        async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionForEachSearchCriteria(
            EvaluatedPackageReference packageToFind,
            IEnumerable<PackageVersionSearchOptions> searchOptions,
            ILookup<FeedIdOrName, FeedTrigger> triggersByFeed,
            IReadOnlyDictionary<FeedIdOrName, IPackageFeedWithBatchedOperations?> packageFeedsByFeedId,
            ITriggerLogs logs,
            CancellationToken cancellationToken)
        {
            // The indexer is used instead of TryGetValue because references and feed ids both come
            // from the same triggers, so the key is always present.
            var packageFeed = packageFeedsByFeedId[packageToFind.FeedIdOrName];

            // Null marks a feed that was already reported as missing or unsuitable, so the
            // reference gets an empty result with no further logging.
            if (packageFeed is null)
                return new Dictionary<PackageVersionSearchOptions, PackageVersion?>();

            var timeout = configuration.PackageVersionFetcherTimeout;

            try
            {
                logs.WriteToLogsForTriggers(triggersByFeed[packageToFind.FeedIdOrName], (l, feedTrigger) =>
                {
                    l.Verbose($"Fetching version information for {packageToFind.PackageId.Value} " +
                              $"from {portalLogLinks.Feed(feedTrigger, packageToFind, packageFeed.GetConfiguration().Name)} " +
                              $"with a timeout of {timeout.TotalSeconds} seconds.");
                });

                // WaitAsync stops waiting after the timeout and throws TimeoutException. It does
                // not cancel the underlying request, which only the token can do.
                var packageVersions = await packageFeed.GetLatestVersionPerVersionRule(
                    packageToFind.PackageId.Value,
                    searchOptions,
                    cancellationToken).WaitAsync(timeout, cancellationToken);

                logs.WriteToLogsForTriggers(triggersByFeed[packageToFind.FeedIdOrName], (l, feedTrigger) =>
                {
                    LogFoundPackageVersions(l, feedTrigger, packageToFind, packageVersions, packageFeed);
                });

                return packageVersions;
            }
            catch (TimeoutException)
            {
                // A timeout is logged as a warning to each trigger on this feed, and the method
                // then falls through to the empty result.
                logs.WriteToLogsForTriggers(triggersByFeed[packageToFind.FeedIdOrName], (l, feedTrigger) =>
                {
                    l.Warn($"Failed to fetch version information for {packageToFind.PackageId.Value} " +
                           $"from {portalLogLinks.Feed(feedTrigger, packageToFind, packageFeed.GetConfiguration().Name)} " +
                           $"due to request timeout of {timeout.TotalSeconds} seconds.");
                });
            }
            catch (Exception e)
            {
                // Any other failure, cancellation through the token included, is logged as an
                // error with the exception message and also yields an empty result.
                logs.WriteToLogsForTriggers(triggersByFeed[packageToFind.FeedIdOrName], (l, feedTrigger) =>
                {
                    l.Error(
                        $"Failed to fetch version information from feed {portalLogLinks.Feed(feedTrigger, packageToFind, packageFeed.GetConfiguration().Name)} " +
                        $"for package id '{packageToFind.PackageId.Value}': {e.Message}");
                });
            }

            // With an empty dictionary, PackageVersionLookup returns null for every search option
            // of this reference.
            return new Dictionary<PackageVersionSearchOptions, PackageVersion?>();
        }

        /// <summary>
        /// Maps each feed to the triggers that use it. Distinct within a trigger stops a trigger
        /// with two packages on feed F1 from being listed, and logged to, twice under F1. A trigger
        /// using F1 and F2 appears under both keys.
        /// </summary>
        ILookup<FeedIdOrName, FeedTrigger> GetTriggersByFeed(IEnumerable<FeedTrigger> feedTriggers)
        {
            return feedTriggers
                .SelectMany(feedTrigger =>
                    feedTrigger.PackageDetails
                        .Select(p => p.EvaluatedPackageReference.FeedIdOrName)
                        .Distinct()
                        .Select(p => (p, feedTrigger)))
                .ToLookup(tf => tf.Item1, tf => tf.Item2);
        }

        async Task<Dictionary<FeedIdOrName, IPackageFeedWithBatchedOperations?>> GetPackageFeedsByFeedId(
            FeedTrigger[] feedTriggers,
            ILookup<FeedIdOrName, FeedTrigger> triggersByFeed,
            ITriggerLogs logs,
            CancellationToken cancellationToken)
        {
            // Distinct so that each feed document is requested once even when many triggers share
            // it.
            var allFeedIds = feedTriggers
                .SelectMany(f => f.PackageDetails.Select(p => p.EvaluatedPackageReference.FeedIdOrName))
                .Distinct()
                .AsReadOnly();
            // Ids that the store does not return are handled as missing feeds in GetPackageFeed.
            var feeds = await feedStore.TryGetManyAsync(allFeedIds.Select(id => id.Value).ToList(), cancellationToken);
            // Keyed in the same FeedIdOrName form as the triggers so that the lookups below match.
            var feedsLookup = feeds.ToDictionary(f => f.Id.ToFeedIdOrName());

            // Every id gets an entry, null included, so the later indexer lookups never miss.
            return allFeedIds.ToDictionary(
                feedId => feedId,
                feedId => GetPackageFeed(feedId, feedsLookup, triggersByFeed[feedId], logs)
            );
        }

        IPackageFeedWithBatchedOperations? GetPackageFeed(FeedIdOrName feedId, Dictionary<FeedIdOrName, Core.Model.Feeds.Feed> feedsLookup, IEnumerable<FeedTrigger> triggers, ITriggerLogs logs)
        {
            // A feed absent from the store is warned about to each trigger that uses it and gets
            // no package feed.
            if (!feedsLookup.TryGetValue(feedId, out var feed))
            {
                logs.WriteToLogsForTriggers(triggers, l =>
                {
                    l.Warn($"Cannot poll for new packages from feed {feedId}, because the feed was not found. Has it been deleted?");
                });

                return null;
            }

            // Only a created feed that supports batched operations can serve triggers. Any other
            // feed is warned about per trigger and skipped.
            if (packageRepositoryFactory.CreatePackageFeed(feed) is not IPackageFeedWithBatchedOperations packageRepository)
            {
                logs.WriteToLogsForTriggers(triggers, (l, feedTrigger) =>
                {
                    l.Warn("Feed " + portalLogLinks.Feed(feedTrigger, feed) + " is not suitable for use with project triggers.");
                });

                return null;
            }

            return packageRepository;
        }

        /// <summary>
        /// The input may look like:
        /// Feed 1, Package A, PackageVersionSearchOption[Prerelease]
        /// Feed 1, Package A, PackageVersionSearchOption[Prerelease, Metadata]
        /// Feed 1, Package B, PackageVersionSearchOption[Prerelease, Metadata]
        ///
        /// The output would be:
        /// Feed 1, Package A, [PackageVersionSearchOption.Prerelease, PackageVersionSearchOption.Metadata]
        /// Feed 1, Package B, [PackageVersionSearchOption.Prerelease, PackageVersionSearchOption.Metadata]
        /// </summary>
        static ImmutableList<(EvaluatedPackageReference, List<PackageVersionSearchOptions>)> SearchOptionsByPackageReference(FeedTrigger[] feedTriggers)
        {
            // Groups by equality of EvaluatedPackageReference. Distinct drops option sets shared
            // by several triggers, so each reference is queried once with each unique set.
            return feedTriggers.SelectMany(feedTrigger => feedTrigger.PackageDetails)
                .GroupBy(packageDetail => packageDetail.EvaluatedPackageReference, packageDetail => packageDetail.PackageVersionSearchOptions)
                .Select(g => (g.Key, g.Distinct().ToList()))
                .ToImmutableList();
        }

        void LogFoundPackageVersions(
            ILog logger,
            FeedTrigger feedTrigger,
            EvaluatedPackageReference packageToFind,
            IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?> packageVersions,
            IPackageFeed packageFeed)
        {
            // Takes the first search options that this trigger lists for the reference. If the
            // trigger lists the reference under several option sets, only the first set is
            // reported.
            var packageVersionSearchOption = feedTrigger.PackageDetails.Where(details => details.EvaluatedPackageReference == packageToFind)
                .Select(details => details.PackageVersionSearchOptions)
                .FirstOrDefault();

            // A missing key and a null version both lead to the not-found message.
            if (packageVersionSearchOption is not null &&
                packageVersions.TryGetValue(packageVersionSearchOption, out var packageVersion) &&
                packageVersion is not null)
            {
                logger.Verbose($"Found version '{packageVersion.Version.OriginalString}' of {packageToFind.PackageId.Value} " +
                               $"from {portalLogLinks.Feed(feedTrigger, packageToFind, packageFeed.GetConfiguration().Name)} " +
                               $"that matches the package rules of channel {portalLogLinks.Channel(feedTrigger)}");
            }
            else
            {
                logger.Verbose($"Could not find a version of {packageToFind.PackageId.Value} from {portalLogLinks.Feed(feedTrigger, packageToFind, packageFeed.GetConfiguration().Name)} " +
                               $"matching the package rules of channel {portalLogLinks.Channel(feedTrigger)}");
            }
        }
    }

    /// <summary>
    /// Formats Markdown-style links, as [text](url), into the web portal for one space, filling
    /// route templates with ids taken from the trigger, feed, release or trigger model.
    /// </summary>
    public readonly struct PortalLogLinks
    {
        readonly SpaceScopedWebRoutes spaceWebRoutes;

        public PortalLogLinks(SpaceId spaceId)
        {
            spaceWebRoutes = Route.Web.ForSpace(spaceId);
        }

        public string Feed(FeedTrigger feedTrigger, EvaluatedPackageReference packageReference, string feedName)
        {
            // The link text is the feed's configured name, while the route takes the reference's
            // FeedIdOrName along with the project slug.
            return $"[{feedName}]({UrlTemplate.Resolve(spaceWebRoutes.Feeds.Edit, new { projectSlug = feedTrigger.Project.Slug, feedId = packageReference.FeedIdOrName }, false)})";
        }

        public string Feed(FeedTrigger feedTrigger, Core.Model.Feeds.Feed feed)
        {
            // The link text here is the feed id and not its name.
            return $"[{feed.Id}]({UrlTemplate.Resolve(spaceWebRoutes.Feeds.Edit, new { projectSlug = feedTrigger.Project.Slug, feedId = feed.Id }, false)})";
        }

        public string Channel(FeedTrigger feedTrigger)
        {
            return $"[{feedTrigger.Channel.Name}]({UrlTemplate.Resolve(spaceWebRoutes.Channels.Edit, new { projectSlug = feedTrigger.Project.Slug, channelId = feedTrigger.Channel.Id }, false)})";
        }

        public string Release(Core.Model.Projects.Release release)
        {
            return $"[Release {release.Version}]({UrlTemplate.Resolve(spaceWebRoutes.Releases.Show, new { releaseId = release.Id }, false)})";
        }

        public string Trigger(Core.Model.Projects.ProjectTrigger.ProjectTrigger trigger)
        {
            return $"[{trigger.Name}]({UrlTemplate.Resolve(spaceWebRoutes.ProjectTriggers.Edit, new { triggerId = trigger.Id, projectId = trigger.ProjectId }, false)})";
        }
    }
}
