/*
 * Looks up tenants by name with a single store query, then requires the number of matches to equal
 * the number of requested names. Too many or too few results raise a DomainException; otherwise
 * each tenant is mapped to a resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class GetTenantsByNamesRequestHandler :
    IHandleRequest<GetTenantsByNamesRequest, GetTenantsByNamesResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly ICreateTenantResourceFromTenant tenantResourceCreator;

    public GetTenantsByNamesRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, ICreateTenantResourceFromTenant tenantResourceCreator)
    {
        this.tenantDocumentStore = tenantDocumentStore;
        this.tenantResourceCreator = tenantResourceCreator;
    }

    public async Task<GetTenantsByNamesResponse> Handle(GetTenantsByNamesRequest request, CancellationToken cancellationToken)
    {
        var namesValues = request.Names.Select(i => i.Value).ToList();

        var unorderedTenants = await tenantDocumentStore
            .Query()
            .Where(p => namesValues.Contains(p.Name))
            .ToListAsync(cancellationToken);

        var tenants = unorderedTenants;

        // More results than names means the names did not identify tenants one to one, for example
        // two tenants returned for one requested name. The message lists both the requested and
        // the returned names.
        if (tenants.Count > request.Names.Length)
        {
            throw new DomainException($"Something went wrong, the search for tenants named '{string.Join(",", request.Names.Select(x => x.Value))}' returned '{string.Join(",", tenants.Select(x => x.Name))}', which is more results than expected");
        }

        // Missing names are found by a case-insensitive comparison against the returned names. For
        // a request of Alpha and Beta that found only alpha, the message reports Beta.
        if (tenants.Count < request.Names.Length)
        {
            throw new DomainException($"Unable to locate tenant(s) named '" + string.Join(",", request.Names.Where(x => !tenants.Any(t => string.Equals(t.Name, x.Value, System.StringComparison.OrdinalIgnoreCase)))) + "'");
        }

        // Resources come back in store order rather than request order.
        return new GetTenantsByNamesResponse(tenants.Select(t => tenantResourceCreator.Create(t)!)
            .ToArray());
    }
}
