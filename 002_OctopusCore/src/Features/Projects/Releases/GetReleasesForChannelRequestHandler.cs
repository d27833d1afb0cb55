/*
 * Returns one page of a channel's releases, newest assembled first, optionally narrowed by a
 * partial version search. The channel is loaded first, because its id filters the release query
 * and its space and project path build the paging routes. The same skip and take values drive both
 * the query and the links in the paginated collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases;

public class GetReleasesForChannelRequestHandler :
    IHandleRequest<GetReleasesForChannelRequest, GetReleasesForChannelResponse>
{
    private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;

    public GetReleasesForChannelRequestHandler(
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IReadOnlyDocumentStore<Release, ReleaseId> releaseStore)
    {
        this.channelDocumentStore = channelDocumentStore;
        this.releaseStore = releaseStore;
    }

    public async Task<GetReleasesForChannelResponse> Handle(GetReleasesForChannelRequest request, CancellationToken cancellationToken)
    {
        // The 0 and 30 passed here feed GetPaginationValues. The resulting skip and take are
        // reused unchanged for the query and for the collection's links.
        var (skip, take) = request.GetPaginationValues(0, 30);

        var channel = await channelDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        
        // One call returns both the requested page and the total count. The total lets clients
        // know how many pages exist beyond this slice.
        var (releases, totalResults) = await releaseStore
            .Query()
            .Where(x => x.ChannelId == channel.Id.ToChannelId())
            .SearchModelsByPartialVersion(request.SearchByVersion)
            .OrderByDescending(x => x.Assembled)
            .ToListWithCountAsync(skip, take, cancellationToken);

        var channelRoutes = Route.Api.ForSpace(channel.SpaceId).ForProject(channel.ProjectPath).Channels;

        // The link template gets the channel id and the search term, so the paging links keep the
        // same channel and version filter.
        var response = new GetReleasesForChannelResponse(
            releases.Select(r => r.ToReleaseResource()).ToPaginatedCollection(channelRoutes.GetReleases, skip, take, totalResults, new { channel.Id, request.SearchByVersion }));
        return response;
    }
}
