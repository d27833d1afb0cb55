/*
 * Serves container logs for a resource under an ArgoCD application. Both GET templates route to
 * one action and differ only in the untenanted segment versus tenants/{tenantId}, so only the
 * second supplies a tenant from the path. The bound request goes to the mediator's Request, and
 * its response is returned as-is.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
public class GetArgoCDContainerLogsController : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetArgoCDContainerLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/logs")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/logs")]
    public async Task<GetArgoCDContainerLogsResponse> GetArgoCDContainerLogs(GetArgoCDContainerLogsRequest request,
        CancellationToken cancellationToken)
    {
        return await mediator.Request<GetArgoCDContainerLogsRequest, GetArgoCDContainerLogsResponse>(request,
            cancellationToken);
    }
}
