/*
 * Returns one page of project groups from the store, sorted by name and optionally narrowed to
 * given ids and a partial name. Paging values come from the request. The filtered query yields
 * both the page and the total count. The page is then mapped to resources and wrapped in a
 * paginated collection for the space's project-group index route, and the request itself is passed
 * along for extra parameters.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectGroups
{
    class GetProjectGroupsRequestHandler : IHandleRequest<GetProjectGroupsRequest, GetProjectGroupsResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

        public GetProjectGroupsRequestHandler(IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
        }

        public async Task<GetProjectGroupsResponse> Handle(GetProjectGroupsRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            var (projectGroups, totalCount) = await projectGroupDocumentStore.Query()
                .FilterByIds(request.Ids?.Select(i => i.Value).ToArray())
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetProjectGroupsResponse(
                projectGroups
                    .Select(p => p.ToProjectGroupResource())
                    .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).ProjectGroups.Index, skip, take, totalCount, objectToInspectForAdditionalParameters: request));
        }
    }
}
