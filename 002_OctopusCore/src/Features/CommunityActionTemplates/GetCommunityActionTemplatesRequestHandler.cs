/*
 * Returns one page of all community action templates as a paginated collection. The request's
 * paging values are read with 0 and 30 passed to GetPaginationValues as skip and take. The page
 * and the total count come back from one call, and both feed ToPaginatedCollection, whose links
 * point at the system CommunityActionTemplates index route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.CommunityActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    class GetCommunityActionTemplatesRequestHandler : IHandleRequest<GetCommunityActionTemplatesRequest, GetCommunityActionTemplatesResponse>
    {
        readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore;

        public GetCommunityActionTemplatesRequestHandler(IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore)
        {
            this.communityActionTemplateStore = communityActionTemplateStore;
        }

        public async Task<GetCommunityActionTemplatesResponse> Handle(GetCommunityActionTemplatesRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues(0, 30);
            // Ordering by Id keeps the item order the same between requests, so consecutive pages
            // neither repeat nor skip items; for example skip 30 and take 30 return the 31st to
            // 60th templates by Id.
            var (items, count) = await communityActionTemplateStore.Query().OrderBy(x => x.Id).ToListWithCountAsync(skip, take, cancellationToken);
            var resources = items.Select(t => t.ToCommunityActionTemplateResource()).ToPaginatedCollection(Route.Api.ForSystem().CommunityActionTemplates.Index, skip, take, count, request);

            return new GetCommunityActionTemplatesResponse(resources);
        }
    }
}
