/*
 * Reports which tenant variables are missing. The loader evaluates tenant variables for the
 * requested tenant, project and environment ids and returns them indexed by tenant id. The
 * compiler turns that index into response resources for the request's space. The IncludeDetails
 * flag goes only to the compiler, so the loader does the same work whether or not details are
 * requested.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetTenantsMissingVariablesBffRequestHandler : IHandleRequest<GetTenantsMissingVariablesBffRequest, GetTenantsMissingVariablesBffResponse>
{
    readonly ITenantMissingVariableCompiler tenantMissingVariableCompiler;
    readonly IMissingTenantVariableLoader missingTenantVariableLoader;

    public GetTenantsMissingVariablesBffRequestHandler(
        ITenantMissingVariableCompiler tenantMissingVariableCompiler,
        IMissingTenantVariableLoader missingTenantVariableLoader)
    {
        this.tenantMissingVariableCompiler = tenantMissingVariableCompiler;
        this.missingTenantVariableLoader = missingTenantVariableLoader;
    }

    public async Task<GetTenantsMissingVariablesBffResponse> Handle(GetTenantsMissingVariablesBffRequest request, CancellationToken cancellationToken)
    {
        var evaluatedTenantVariablesIndexedByTenantId = await missingTenantVariableLoader.Load(request.TenantIds, request.ProjectIds, request.EnvironmentIds, cancellationToken);
        return new GetTenantsMissingVariablesBffResponse(tenantMissingVariableCompiler.CompileToResources(request.SpaceId, evaluatedTenantVariablesIndexedByTenantId, request.IncludeDetails));
    }
}
