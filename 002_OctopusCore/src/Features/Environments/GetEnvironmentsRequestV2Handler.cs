/*
 * Returns a page of environments of every kind from the base store, ordered by sort order. The
 * page can be limited to given types, ids or a name fragment.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments
{
    internal class GetEnvironmentsRequestV2Handler(IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore) : IHandleRequest<GetEnvironmentsRequestV2,
        PaginatedCollection<BaseEnvironmentV2Resource>>
    {
        public async Task<PaginatedCollection<BaseEnvironmentV2Resource>> Handle(GetEnvironmentsRequestV2 request,
            CancellationToken cancellationToken)
        {
            var query = baseEnvironmentStore.Query();

            // A null Type list skips type filtering. An empty one matches nothing, because
            // Contains never succeeds.
            if (request.Type is not null)
            {
                // Each type string must exactly match a DeploymentEnvironmentType member name.
                // Otherwise Enum.Parse throws ArgumentException and the request fails.
                var requestedTypes = request.Type.Select(t => Enum.Parse<DeploymentEnvironmentType>(t.Value)).ToList();
                query = query.Where(e => requestedTypes.Contains(e.Type));
            }

            // Skip and Take go to the store as given, with no defaults applied in this handler.
            var (environments, totalResults) = await query
                .FilterByIds(request.Ids?.Select(i => i.Value).ToArray())
                .FilterByPartialName(request.PartialName)
                .OrderBy(environment => environment.SortOrder)
                .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

            var resources = environments.Select(e => e.ToBaseEnvironmentV2Resource());

            // Only the take size and the total accompany the items, and no route is passed.
            return resources.ToPaginatedCollection(request.Take, totalResults);
        }
    }
}
