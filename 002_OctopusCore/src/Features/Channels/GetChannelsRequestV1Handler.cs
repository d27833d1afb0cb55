/*
 * Serves one page of channels, filtered by optional ids and a partial name and sorted by name.
 * Skip and take come from the request. One page is loaded together with a count, the channels are
 * mapped to resources, and the result is wrapped in a paginated collection whose links use the
 * space's v1 channels route template.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.Channels.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Channels
{
    class GetChannelsRequestV1Handler : IHandleRequest<GetChannelsRequestV1, GetChannelsResponseV1>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        readonly ICreateChannelResourceFromChannel channelResourceCreator;
        
        public GetChannelsRequestV1Handler(IReadOnlyDocumentStore<Model.Projects.Channel,string> channelDocumentStore, ICreateChannelResourceFromChannel channelResourceCreator)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
        }
        
        public async Task<GetChannelsResponseV1> Handle(GetChannelsRequestV1 request,
            CancellationToken cancellationToken)
        {
            // The same skip and take are used both for the load and for building the paginated
            // collection, so the page links describe the rows actually returned.
            var (skip, take) = request.GetPaginationValues();

            // Both filters and the name ordering are chained onto the query before the single load
            // call below.
            var list = channelDocumentStore.Query()
                .FilterByIds(request.Ids?.Select(i=>i.Value).ToArray())
                .FilterByPartialName(request.PartialName)
                .OrderBy(x=>x.Name);

            // The count returned here goes into ToPaginatedCollection along with skip and take.
            var (channels, count) =
                await list.ToListWithCountAsync(skip, take, cancellationToken);
            var channelResources = await channelResourceCreator.CreateMany(channels, cancellationToken);

            return new GetChannelsResponseV1(channelResources.ToPaginatedCollection(
                Route.Api.ForSpace(request.SpaceId).Channels.Template_v1,
                skip, take, count, request));
        }
    }
}
