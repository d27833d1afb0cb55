/*
 * Serves one page of a single project's channels. Pagination values are taken from the request,
 * and the query keeps only channels whose ProjectId matches, narrowed further by partial name and
 * sorted by name. One page plus a count is loaded and mapped to resources. The result is wrapped
 * in a paginated collection linked to that project's channels index route within the space.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Channels
{
    class GetChannelsRequestV2Handler : IHandleRequest<GetChannelsRequestV2, GetChannelsResponseV2>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        readonly ICreateChannelResourceFromChannel channelResourceCreator;
        
        public GetChannelsRequestV2Handler(IReadOnlyDocumentStore<Model.Projects.Channel,string> channelDocumentStore, ICreateChannelResourceFromChannel channelResourceCreator)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
        }
        
        public async Task<GetChannelsResponseV2> Handle(GetChannelsRequestV2 request,
            CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            var list = channelDocumentStore.Query()
                .Where(c=> c.ProjectId == request.ProjectId)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x=>x.Name);

            var (channels, count) =
                await list.ToListWithCountAsync(skip, take, cancellationToken);
            var channelResources = await channelResourceCreator.CreateMany(channels, cancellationToken);
            // Links are built from the project id converted with ToProjectPath inside the space's
            // route, so paging links stay under that project.
            var projectRoutes = Route.Api.ForSpace(request.SpaceId).ForProject(request.ProjectId.ToProjectPath());

            var response = channelResources.ToPaginatedCollection(
                projectRoutes.Channels.Index,
                skip, take, count, request);
            return new GetChannelsResponseV2(response);
        }
    }
}
