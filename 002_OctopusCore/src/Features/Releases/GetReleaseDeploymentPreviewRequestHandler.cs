/*
 * Produces one deployment preview for a release, environment and tenant from the request. It
 * forwards them, with the injected query executor and principal, to the deployment factory and
 * wraps the result unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Releases;

public class GetReleaseDeploymentPreviewRequestHandler : IHandleRequest<GetReleaseDeploymentPreviewRequest, GetReleaseDeploymentPreviewResponse>
{
    readonly IDeploymentFactory deploymentFactory;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IOctopusPrincipalInternal principal;

    public GetReleaseDeploymentPreviewRequestHandler(
        IDeploymentFactory deploymentFactory,
        IOctopusQueryExecutor queryExecutor,
        IOctopusPrincipalInternal principal)
    {
        this.deploymentFactory = deploymentFactory;
        this.queryExecutor = queryExecutor;
        this.principal = principal;
    }

    public async Task<GetReleaseDeploymentPreviewResponse> Handle(GetReleaseDeploymentPreviewRequest request, CancellationToken cancellationToken)
    {
        // Unlike CompilePreviewRequests, this handler makes no environment or tenant checks, so
        // any rules on those values are left to CreateDeploymentPreview.
        var preview = await deploymentFactory.CreateDeploymentPreview(
            queryExecutor,
            request.ReleaseId,
            request.EnvironmentId,
            request.TenantId,
            request.IncludeDisabledSteps,
            principal,
            cancellationToken);

        return new GetReleaseDeploymentPreviewResponse(preview);
    }
}
