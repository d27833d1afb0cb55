/*
 * Fetches one tenant by id and converts it to its resource form with the injected tenant resource
 * creator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Mapping;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class GetTenantByIdRequestHandler : IHandleRequest<GetTenantByIdRequest, GetTenantByIdResponse>
{
    private readonly IReadOnlyDocumentStore<Tenant, string> tenants;
    private readonly ICreateTenantResourceFromTenant tenantResourceCreator;

    public GetTenantByIdRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenants,
        ICreateTenantResourceFromTenant tenantResourceCreator
    )
    {
        this.tenants = tenants;
        this.tenantResourceCreator = tenantResourceCreator;
    }

    public async Task<GetTenantByIdResponse> Handle(GetTenantByIdRequest request, CancellationToken cancellationToken)
    {
        // The lookup uses the raw value of the typed id. What happens for an unknown id depends on
        // GetAsync.
        var tenant = await tenants.GetAsync(request.Id.Value, cancellationToken);
        // All mapping from stored model to resource is left to the resource creator.
        return new GetTenantByIdResponse(tenantResourceCreator.Create(tenant));
    }
}
