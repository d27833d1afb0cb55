/*
 * Searches a space's feeds and returns one page of them. QueryDocumentStore narrows the feeds
 * through the store's full-table cache by partial name, exact name, ids and feed types. Each
 * filter is applied only when its value is present, and the filters combine as AND. The results
 * are ordered by id and paged. Handle maps each feed to a resource and remaps it for the client
 * version, and both methods use the same 0/30 paging defaults so the links match the page that was
 * queried.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

internal partial class GetFeedsRequestHandler : IHandleRequest<GetFeedsRequest, GetFeedsResponse>
{
    readonly IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore;
    readonly SpacePartitionsDefinition spacePartitionsDefinition;

    public GetFeedsRequestHandler(IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore,
        SpacePartitionsDefinition spacePartitionsDefinition)
    {
        this.documentStore = documentStore;
        this.spacePartitionsDefinition = spacePartitionsDefinition;
    }

    public async Task<GetFeedsResponse> Handle(GetFeedsRequest request, CancellationToken cancellationToken)
    {
        var (list, count) = await QueryDocumentStore(request, cancellationToken);
        var resources = list.Select(f => f.ToFeedResource()).Select(fr => FeedReMapperExtensionMethods.Remap(fr, request.ClientVersion, spacePartitionsDefinition));
        // The defaults here must stay equal to those in QueryDocumentStore, or the page links
        // would describe a different page than the one returned.
        var (skip, take) = request.GetPaginationValues(0, 30);
        return new GetFeedsResponse(resources.ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Feeds.Index, skip, take, count, new { request.Name, request.PartialName, request.FeedType }));
    }

    async Task<(List<Model.Feeds.Feed>, int)> QueryDocumentStore(GetFeedsRequest request, CancellationToken cancellationToken)
    {
        // The query starts with no filters, so a request with no criteria returns every feed in
        // the store.
        var query = documentStore.WithFullTableCache().Query();

        if (!string.IsNullOrEmpty(request.PartialName))
        {
            query = query.Where(PartialNameFilter(request.PartialName));
        }

        if (!string.IsNullOrEmpty(request.Name))
        {
            query = query.Where(ExactNameFilter(request.Name));
        }

        // An empty id array means no id filter, not "match nothing".
        if (request.Ids.Length > 0)
        {
            query = query.Where(FeedIdsFilter(request.Ids));
        }

        if (request.FeedType.Length > 0)
        {
            query = query.Where(FeedTypesFilter(request.FeedType));
        }

        var (skip, take) = request.GetPaginationValues(0, 30);
        // Ordering by Id gives a stable order, so consecutive skip/take pages neither repeat nor
        // skip feeds.
        return await query.OrderBy(f => f.Id).ToListWithCountAsync(skip, take, cancellationToken);
    }

    /// <summary>
    /// Case-insensitive substring match; for example, "nug" matches a feed named "NuGet Feed".
    /// </summary>
    System.Linq.Expressions.Expression<Func<Model.Feeds.Feed, bool>> PartialNameFilter(string partialName) => feed => feed.Name.Contains(partialName, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Matches the whole name ignoring case, so "docker hub" matches "Docker Hub" but not "Docker
    /// Hub Mirror".
    /// </summary>
    System.Linq.Expressions.Expression<Func<Model.Feeds.Feed, bool>> ExactNameFilter(string name) => feed => string.Equals(feed.Name, name, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Feeds whose id is one of those given.
    /// </summary>
    System.Linq.Expressions.Expression<Func<Model.Feeds.Feed, bool>> FeedIdsFilter(string[] ids) => feed => ids.Contains(feed.Id);
}
