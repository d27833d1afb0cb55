/*
 * Lists the versions of one package in a stored feed, one page at a time. The handler loads the
 * feed document by id and asks the package feed factory for a client that fits that feed. It
 * passes the request's filters and paging to that client's ListVersions. The returned page and
 * total count are turned into version resources and a paginated collection routed under the
 * request's space.
 */
using System.Text.RegularExpressions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Feeds;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Feeds;

internal class GetFeedPackageVersionsRequestHandler : IHandleRequest<GetFeedPackageVersionsRequest, GetFeedPackageVersionsResponse>
{
    readonly IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore;
    readonly IPackageFeedFactory packageRepositoryFactory;
    readonly ILogger logger;

    public GetFeedPackageVersionsRequestHandler(
        IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore,
        IPackageFeedFactory packageRepositoryFactory,
        ILogger logger)
    {
        this.documentStore = documentStore;
        this.packageRepositoryFactory = packageRepositoryFactory;
        this.logger = logger;
    }

    public async Task<GetFeedPackageVersionsResponse> Handle(GetFeedPackageVersionsRequest request, CancellationToken cancellationToken)
    {
        // With no paging values given, the first 20 versions are returned (skip 0, take 20).
        var skip = request.Skip ?? 0;
        var take = request.Take ?? 20;

        // The pre-release tag is read as a regular expression pattern, not a literal tag. A
        // malformed pattern makes the Regex constructor throw before any feed is loaded. The
        // one-second timeout bounds each match attempt against version strings.
        Regex? preReleaseTagPattern = null;
        if (!string.IsNullOrWhiteSpace(request.PreReleaseTag))
        {
            preReleaseTagPattern = new Regex(request.PreReleaseTag, RegexOptions.None, TimeSpan.FromSeconds(1));
        }

        var feed = await documentStore.GetAsync(request.Id.Value, cancellationToken);

        var packageRepository = packageRepositoryFactory.CreatePackageFeed(feed);

        var packageSearchOptions = new PackageVersionSearchOptions
        {
            Filter = request.Filter,
            AllowPreReleases = request.IncludePreRelease,
            PreReleaseTag = preReleaseTagPattern,
            VersionRange = request.VersionRange
        };

        // The tuple gives the versions for the requested page and the total number of matches,
        // which pagination needs.
        var (pkgVersions, count) = await packageRepository.ListVersions(request.PackageId.Value, logger, packageSearchOptions, cancellationToken, skip, take, request.IncludeReleaseNotes);

        // The anonymous object holds the request's query values, passed with skip, take and count
        // to build the collection.
        return new GetFeedPackageVersionsResponse(pkgVersions.Select(pkgVersion => pkgVersion.ToPackageVersionResource(feed)).ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Feeds.SearchPackageVersionsWithPackageId, skip, take, count, new
        {
            request.PackageId,
            request.Id,
            request.Filter,
            request.VersionRange,
            request.IncludePreRelease,
            request.IncludeReleaseNotes,
            request.PreReleaseTag
        }));
    }
}
