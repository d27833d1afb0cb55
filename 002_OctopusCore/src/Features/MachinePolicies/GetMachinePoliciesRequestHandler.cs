/*
 * Serves a filtered, paged list of machine policies. Skip and take come from the request. The
 * query narrows by the requested ids and by a partial name, orders by name, and fetches one page
 * together with a total count. The page is then mapped to resources and wrapped in a paginated
 * collection that links back to the space's machine policy index.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies
{
    internal class GetMachinePoliciesRequestHandler : IHandleRequest<GetMachinePoliciesRequest, GetMachinePoliciesResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore;

        public GetMachinePoliciesRequestHandler(IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore)
        {
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
        }

        public async Task<GetMachinePoliciesResponse> Handle(GetMachinePoliciesRequest request, CancellationToken cancellationToken)
        {
            // Pagination values come from the request's own helper, so defaults for a missing skip
            // or take are decided there rather than here.
            var (skip, take) = request.GetPaginationValues();
            // Ordering by Name before the page is taken keeps page boundaries consistent between
            // calls with the same filters.
            var (machinePolicies, totalCount) = await machinePolicyDocumentStore.Query()
                                                                                .FilterByIds(request.Ids)
                                                                                .FilterByPartialName(request.PartialName)
                                                                                .OrderBy(x => x.Name)
                                                                                .ToListWithCountAsync(skip, take, cancellationToken);

            // The request itself is passed to the collection builder alongside skip, take and the
            // total count used to build the collection's paging data.
            return new GetMachinePoliciesResponse(machinePolicies
                                                  .Select(m => m.ToMachinePolicyResource())
                                                  .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).MachinePolicies.Index, skip, take, totalCount, request));
        }
    }
}
