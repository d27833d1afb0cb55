/*
 * Fetches one tenant by the request's id and hands it to the tenant variable provider, whose
 * resource becomes the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants;

public class GetVariablesByTenantIdRequestHandler :
    IHandleRequest<GetVariablesByTenantIdRequest, GetVariablesByTenantIdResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly TenantVariableProvider tenantVariableProvider;

    public GetVariablesByTenantIdRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, TenantVariableProvider tenantVariableProvider)
    {
        this.tenantVariableProvider = tenantVariableProvider;
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public async Task<GetVariablesByTenantIdResponse> Handle(GetVariablesByTenantIdRequest request, CancellationToken cancellationToken)
    {
        // GetAsync's result is passed on as is. Nothing here checks it, so the store decides what
        // an unknown id produces.
        var tenant = await tenantDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        // The same cancellation token flows into both the store read and the provider call.
        return new GetVariablesByTenantIdResponse(await tenantVariableProvider.GetResource(tenant, cancellationToken));
    }
}
