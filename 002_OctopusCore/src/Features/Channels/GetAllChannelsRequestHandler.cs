/*
 * Answers a request for every channel, optionally limited to a set of ids. It queries the
 * read-only store, sorts by name, loads the whole result without paging and maps each channel to a
 * resource through the resource creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Channels
{
    public class GetAllChannelsRequestHandler : IHandleRequest<GetAllChannelsRequest, GetAllChannelsResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        readonly ICreateChannelResourceFromChannel channelResourceCreator;
        
        public GetAllChannelsRequestHandler(IReadOnlyDocumentStore<Model.Projects.Channel,string> channelDocumentStore, ICreateChannelResourceFromChannel channelResourceCreator)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
        }
        
        public async Task<GetAllChannelsResponse> Handle(GetAllChannelsRequest request,
            CancellationToken cancellationToken)
        {
            // When Ids is null, the null-conditional chain passes null to FilterByIds rather than
            // an empty array. The sort by Name is applied before the results are loaded.
            var channels = await channelDocumentStore.Query()
                .FilterByIds(request.Ids?.Select(i=>i.Value).ToArray())
                .OrderBy(x=>x.Name)
                .ToListAsync(cancellationToken);

            // All loaded channels are mapped in a single CreateMany call, and the result is copied
            // into an array for the response.
            var channelResources = await channelResourceCreator.CreateMany(channels, cancellationToken);

            return new GetAllChannelsResponse(channelResources.ToArray());
        }
    }
}
