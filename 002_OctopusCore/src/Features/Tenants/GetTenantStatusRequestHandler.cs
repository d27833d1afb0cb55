/*
 * Answers a tenant status request by building a multi-tenancy status resource. The Enabled flag
 * comes from the injected provider, and a self link points at the tenant status route of the
 * request's space.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants;

class GetTenantStatusRequestHandler :
    IHandleRequest<GetTenantStatusRequest, GetTenantStatusResponse>
{
    readonly IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider;

    public GetTenantStatusRequestHandler(IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider)
    {
        this.isMultiTenancyEnabledProvider = isMultiTenancyEnabledProvider;
    }

    public async Task<GetTenantStatusResponse> Handle(GetTenantStatusRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The cancellation token goes only to the provider call. The self link is built from
        // request.SpaceId whether Enabled turns out true or false.
        return new GetTenantStatusResponse(new MultiTenancyStatusResource
        {
            Enabled = await this.isMultiTenancyEnabledProvider.IsMultiTenancyEnabled(cancellationToken),
            Links = LinkCollection.Self(Route.Api.ForSpace(request.SpaceId).Tenants.Status)
        });
    }
}
