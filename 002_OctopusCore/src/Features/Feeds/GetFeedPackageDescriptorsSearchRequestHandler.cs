using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using Serilog;
using Octopus.Core.Resources.Feeds;

namespace Octopus.Core.Features.Feeds;

internal class GetFeedPackageDescriptorsSearchRequestHandler : IHandleRequest<GetFeedPackageDescriptorsSearchRequest, GetFeedPackageDescriptorsSearchResponse>
{
    readonly IReadOnlyDocumentStore<Feed, string> documentStore;
    readonly IPackageFeedFactory packageRepositoryFactory;
    readonly ILogger logger;
    const int PaginationDefaultTake = 20;

    public GetFeedPackageDescriptorsSearchRequestHandler(
        IPackageFeedFactory packageRepositoryFactory,
        ILogger logger,
        IReadOnlyDocumentStore<Feed, string> documentStore)
    {
        this.packageRepositoryFactory = packageRepositoryFactory;
        this.logger = logger;
        this.documentStore = documentStore;
    }

    /// <summary>
    /// Searches the packages of one feed. A feed the factory cannot build a package feed for
    /// returns an empty page rather than an error.
    /// </summary>
    public async Task<GetFeedPackageDescriptorsSearchResponse> Handle(GetFeedPackageDescriptorsSearchRequest request, CancellationToken cancellationToken)
    {
        var feed = await documentStore.GetAsync(request.Id.Value, cancellationToken);
        IPackageFeed repository;
        try
        {
            repository = packageRepositoryFactory.CreatePackageFeed(feed);
        }
        catch (NotSupportedException)
        {
            // A feed the factory cannot build a package feed for gives an empty page, so callers
            // see no items instead of a failure.
            return new GetFeedPackageDescriptorsSearchResponse(Array.Empty<PackageDescriptionResource>().ToPaginatedCollectionWithEmptyLinks(0, 0));
        }

        // Skip, Take and the search text are passed through; without them the feed's own paging
        // defaults apply (skip 0, take 30). The PaginationDefaultTake constant is not applied here.
        var result = await repository.SearchPackages(request.Term, logger, cancellationToken, request.Skip ?? 0, request.Take ?? 30);
        // Select is deferred, so the mapping runs once for Count in the log line and again when
        // the page is enumerated.
        var packageDescriptions = result.packageDescriptions.Select(pkg => pkg.ToPackageDescriptionResource(request.SpaceId ?? feed.SpaceId, request.Id.ToString()));

        logger.Information($"Returning {packageDescriptions.Count()} package descriptions for feed: {request.Id.Value}. Search terms: {request.Term}. Take: {request.Take}, Skip: {request.Skip}");

        // totalResults comes from the feed and counts every match, not just this page. For
        // example, Skip 20 and Take 20 over 45 matches returns 20 items with a total of 45.
        return new GetFeedPackageDescriptorsSearchResponse(
            packageDescriptions.ToPaginatedCollectionWithEmptyLinks(request.Take ?? 30, result.totalResults));
    }
}
