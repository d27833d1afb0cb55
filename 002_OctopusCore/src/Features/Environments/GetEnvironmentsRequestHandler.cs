/*
 * Returns one page of static environments, ordered by sort order. The page can be narrowed to
 * given ids or a name fragment, and it comes with a total count and API links for paging.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments
{
    internal class GetEnvironmentsRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper)
        : IHandleRequest<GetEnvironmentsRequest, GetEnvironmentsResponse>
    {
        private const int PaginationDefaultTake = 10;

        public async Task<GetEnvironmentsResponse> Handle(GetEnvironmentsRequest request,
            CancellationToken cancellationToken)
        {
            // Skip and take come from the request, with 10 passed as the default take.
            var (skip, take) = request.GetPaginationValues(defaultTake: PaginationDefaultTake);

            // PartialName wins over Name when both are set, and Name is used as the fragment only
            // when PartialName is null. The page and the total are fetched together, so the total
            // counts every match and not just this page.
            var (environments, totalResults) = await environmentDocumentStore
                .Query()
                .FilterByIds(request.Ids?.Select(i => i.Value).ToArray())
                .FilterByPartialName(request.PartialName ?? request.Name)
                .OrderBy(environment => environment.SortOrder)
                .ToListWithCountAsync(skip, take, cancellationToken);

            var resources = environments.Select(e => e.ToEnvironmentResource(canonicalTagNameMapper));
            // Paging links point at the index route of the space's environments.
            var links = Route.Api.ForSpace(request.SpaceId).Environments;

            return new GetEnvironmentsResponse(
                resources.ToPaginatedCollection(links.Index, skip, take, totalResults, request));
        }
    }
}
