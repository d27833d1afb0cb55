/*
 * Returns every feed in the requested space as API resources.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

public class GetAllFeedsRequestHandler : IHandleRequest<GetAllFeedsRequest, GetAllFeedsResponse>
{
    /// <summary>
    /// Feeds are read through this store, scoped per request to the request's space.
    /// </summary>
    readonly IReadOnlyDocumentStore<Feed, string> documentStore;
    /// <summary>
    /// Passed to Remap, which checks it when the request carries no client version.
    /// </summary>
    readonly SpacePartitionsDefinition spacePartitionsDefinition;

    public GetAllFeedsRequestHandler(IReadOnlyDocumentStore<Feed, string> documentStore,
        SpacePartitionsDefinition spacePartitionsDefinition)
    {
        this.documentStore = documentStore;
        this.spacePartitionsDefinition = spacePartitionsDefinition;
    }

    public async Task<GetAllFeedsResponse> Handle(GetAllFeedsRequest request, CancellationToken cancellationToken)
    {
        // Each feed is loaded through the full-table cache and mapped to a FeedResource. Remap
        // then applies to every resource, but it can only change the built-in feed, into its
        // legacy NuGet form.
        return new GetAllFeedsResponse((await documentStore.ForSpace(request.SpaceId).WithFullTableCache().Query().ToListAsync(cancellationToken))
            .Select(feed => feed.ToFeedResource())
            .Select(r => r.Remap(request.ClientVersion, spacePartitionsDefinition)).ToArray());
    }
}
