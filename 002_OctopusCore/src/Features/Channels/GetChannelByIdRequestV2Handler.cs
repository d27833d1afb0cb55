/*
 * Returns a single channel as a resource. It loads the channel document by the request's id and
 * converts it with the resource creator, then wraps the result in the V2 response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Channel = Octopus.Core.Model.Projects.Channel;

namespace Octopus.Core.Features.Channels
{
    public class GetChannelByIdRequestV2Handler : IHandleRequest<GetChannelByIdRequestV2, GetChannelByIdResponseV2>
    {
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly ICreateChannelResourceFromChannel channelResourceCreator;

        public GetChannelByIdRequestV2Handler(IReadOnlyDocumentStore<Channel, string> channelDocumentStore, ICreateChannelResourceFromChannel channelResourceCreator)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
        }

        public async Task<GetChannelByIdResponseV2> Handle(GetChannelByIdRequestV2 request,
            CancellationToken cancellationToken)
        {
            // Id.Value is the underlying string key the store is indexed by, and it is the only
            // part of the request used for the lookup.
            var channel = await channelDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            // Create maps one channel, where the list handlers use CreateMany for many.
            var channelResource = await channelResourceCreator.Create(channel, cancellationToken);

            return new GetChannelByIdResponseV2(channelResource);
        }
    }
}
