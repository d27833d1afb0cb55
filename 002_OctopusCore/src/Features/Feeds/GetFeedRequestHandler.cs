/*
 * Returns a single feed. The feed document is loaded by the request's id and mapped to a feed
 * resource. That resource is then remapped for the calling client's version using the space
 * partitions definition, so clients on different versions can receive differently shaped feed
 * resources.
 */
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

public class GetFeedRequestHandler : IHandleRequest<GetFeedRequest, GetFeedResponse>
{
    readonly IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore;
    readonly SpacePartitionsDefinition spacePartitionsDefinition;

    public GetFeedRequestHandler(IReadOnlyDocumentStore<Model.Feeds.Feed, string> documentStore,
        SpacePartitionsDefinition spacePartitionsDefinition)
    {
        this.documentStore = documentStore;
        this.spacePartitionsDefinition = spacePartitionsDefinition;
    }

    public async Task<GetFeedResponse> Handle(GetFeedRequest request, CancellationToken cancellationToken)
    {
        // This lookup uses the id's ToString form, while the other feed handlers pass Id.Value.
        var feedDocument = await documentStore.GetAsync(request.Id.ToString(), cancellationToken);
        var feedResource = FeedReMapperExtensionMethods.Remap(feedDocument.ToFeedResource(), request.ClientVersion, spacePartitionsDefinition);

        return new GetFeedResponse(feedResource);
    }
}
