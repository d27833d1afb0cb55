/*
 * Handles a missing-tenant-variables request. It loads missing variables through one of two loader
 * methods, then compiles them into resources for the request's space.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants;

internal class GetTenantMissingVariablesRequestHandler : IHandleRequest<GetTenantMissingVariablesRequest, GetTenantMissingVariablesResponse>
{
    readonly IMissingTenantVariableLoader missingTenantVariableLoader;
    readonly ITenantMissingVariableCompiler tenantMissingVariableCompiler;

    public GetTenantMissingVariablesRequestHandler(IMissingTenantVariableLoader missingTenantVariableLoader, ITenantMissingVariableCompiler tenantMissingVariableCompiler)
    {
        this.missingTenantVariableLoader = missingTenantVariableLoader;
        this.tenantMissingVariableCompiler = tenantMissingVariableCompiler;
    }
    
    public async Task<GetTenantMissingVariablesResponse> Handle(GetTenantMissingVariablesRequest request,
        CancellationToken cancellationToken)
    {
        // LoadAny is used only when a tenant id is given and details are not requested. Every
        // other case, including a null tenant id, uses Load. Both receive the same tenant, project
        // and environment filters.
        var missingVariables = request.TenantId is not null
            && !request.IncludeDetails
            ? await missingTenantVariableLoader.LoadAny(request.TenantId, request.ProjectId, request.EnvironmentId, cancellationToken)
            : await missingTenantVariableLoader.Load(request.TenantId, request.ProjectId, request.EnvironmentId, cancellationToken);

        // IncludeDetails is passed on as well, so the compiler knows which level of detail was
        // asked for.
        return new GetTenantMissingVariablesResponse(tenantMissingVariableCompiler.CompileToResources(request.SpaceId, missingVariables, request.IncludeDetails));
    }
}
