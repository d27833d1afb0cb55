using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.Mapping;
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
        var canCreateRepository = packageRepositoryFactory.CanCreatePackageFeed(feed);

        if (!canCreateRepository.CanCreate)
        {
            // The default Paginated instance stands for an empty result, so callers see no items
            // instead of a failure.
            return new GetFeedPackageDescriptorsSearchResponse(new Paginated<PackageDescriptionResource>());
        }

        // The repository is created for the requesting space, so the package search runs in that
        // space's context.
        var repository = packageRepositoryFactory.CreatePackageFeed(feed, request.SpaceId);

        // Skip, Take and the search text are passed through unchanged. The PaginationDefaultTake
        // constant is not applied here.
        var result = await repository.SearchPackageDescriptions(request.Search, request.Skip, request.Take, cancellationToken);
        // Select is deferred, so the mapping runs once for Count in the log line and again when
        // the page is enumerated.
        var packageDescriptions = result.items.Select(pkg => pkg.ToPackageDescriptionResource(request.SpaceId, request.Id.ToString()));

        logger.Information($"Returning {packageDescriptions.Count()} package descriptions for feed: {request.Id.Value}. Search terms: {request.Search}. Take: {request.Take}, Skip: {request.Skip}");

        // totalCount comes from the repository and counts every match, not just this page. For
        // example, Skip 20 and Take 20 over 45 matches returns 20 items with a total of 45.
        return new GetFeedPackageDescriptorsSearchResponse(
            new Paginated<PackageDescriptionResource>(packageDescriptions, result.totalCount));
    }
}
