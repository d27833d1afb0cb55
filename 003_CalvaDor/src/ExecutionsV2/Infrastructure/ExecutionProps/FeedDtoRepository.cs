/*
 * Supplies feed data in the FeedDto shape for execution. GetFeedArguments loads every stored feed
 * through a full-table cache and maps each one. GetBuiltInFeed fetches the built-in feed from the
 * package repository instead. Both routes share the same mapping method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
/// Repository providing Domain level Feed entities that are populated with the necessary information for the Calamari runtime.
/// </summary>
public class FeedDtoRepository : IFeedDtoRepository
{
    readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
    readonly IBuiltInPackageRepository builtInPackageRepository;

    public FeedDtoRepository(IReadOnlyDocumentStore<Feed, string> feedDocumentStore, IBuiltInPackageRepository builtInPackageRepository)
    {
        this.feedDocumentStore = feedDocumentStore;
        this.builtInPackageRepository = builtInPackageRepository;
    }

    public async Task<IReadOnlyCollection<FeedDto>> GetFeedArguments(CancellationToken cancellationToken)
    {
        IReadOnlyList<Feed> allFeeds;
        // Querying and mapping are traced as separate activities so their durations can be told
        // apart.
        using (ExecutionsActivitySources.ExecutionsV2.StartActivity("GetFeedArguments,GetFeeds"))
        {
            // WithFullTableCache reads through the store's cached copy of the feed table rather
            // than querying per call.
            allFeeds = await feedDocumentStore
                             .WithFullTableCache()
                             .Query()
                             .ToListAsync(cancellationToken);
        }

        using (ExecutionsActivitySources.ExecutionsV2.StartActivity("GetFeedArguments,CreateFeedArguments"))
        {
            // Mapping is synchronous and runs once per feed; an empty feed table yields an empty
            // collection.
            var feedArguments = allFeeds
                                .Select(CreateFeedArguments)
                                .ToList();
            return feedArguments;
        }
    }

    public async Task<FeedDto> GetBuiltInFeed(CancellationToken cancellationToken)
    {
        var builtInFeed = await builtInPackageRepository.GetFeed(cancellationToken);
        return CreateFeedArguments(builtInFeed);
    }

    /// <summary>
    /// Single mapping point, so stored and built-in feeds produce FeedDto values shaped the same
    /// way.
    /// </summary>
    FeedDto CreateFeedArguments(Feed feed)
        => MapFromFeedToFeedDto.Map(feed);
}
