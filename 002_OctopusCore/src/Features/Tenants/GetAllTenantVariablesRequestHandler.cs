/*
 * Answers a tenant-variables request by getting resources for the request's project from
 * TenantVariableProvider and returning them as an array.
 */
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants;

public class GetAllTenantVariablesRequestHandler(TenantVariableProvider tenantVariableProvider)
    : IHandleRequest<GetAllTenantVariablesRequest, GetAllTenantVariablesResponse>
{
    public async Task<GetAllTenantVariablesResponse> Handle(GetAllTenantVariablesRequest request, CancellationToken cancellationToken)
    {
        return new GetAllTenantVariablesResponse((await tenantVariableProvider.GetResources(request.ProjectId, cancellationToken)).ToArray());
    }
}
