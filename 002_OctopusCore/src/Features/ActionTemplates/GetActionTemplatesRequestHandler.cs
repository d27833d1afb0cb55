/*
 * Returns one page of action templates, optionally filtered by ids, partial name and community
 * flag, and sorted by name. The page comes back with the total match count, wrapped in a paginated
 * collection linked to the space's action templates route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.ActionTemplates;

class GetActionTemplatesRequestHandler : IHandleRequest<GetActionTemplatesRequest, GetActionTemplatesResponse>
{
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplates;

    public GetActionTemplatesRequestHandler(IReadOnlyDocumentStore<ActionTemplate, string> actionTemplates)
    {
        this.actionTemplates = actionTemplates;
    }

    public async Task<GetActionTemplatesResponse> Handle(GetActionTemplatesRequest request, CancellationToken cancellationToken)
    {
        // 0 and 30 are passed as the fallback skip and take, e.g. a request giving neither gets
        // the first 30 templates.
        var (skip, take) = request.GetPaginationValues(0, 30);

        var query = actionTemplates
            .Query()
            .FilterByIds(request.Ids?.ToArray())
            .FilterByPartialName(request.PartialName)
            .FilterByIsCommunityActionTemplate(request.IsCommunityActionTemplate)
            .OrderBy(x => x.Name);

        // totalResults counts every filtered match, not just this page; e.g. 95 matches with skip
        // 30 and take 30 give 30 items and a total of 95.
        var (paginatedList, totalResults) = await query.ToListWithCountAsync(skip, take, cancellationToken);

        var paginatedResourceCollection = paginatedList
            .Select(t => t.ToActionTemplateResource())
            .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).ActionTemplates.Index, skip, take, totalResults, request);

        return new GetActionTemplatesResponse(paginatedResourceCollection);
    }
}
