/*
 * Serves resource events for a resource under an ArgoCD application or instance. Four GET
 * templates share one action: the application and instance forms each come untenanted or with
 * tenants/{tenantId}. The path alone therefore decides the source kind and whether a tenant
 * applies. Every form binds into the same request type, which goes through the mediator's Request.
 * The reply uses the general events response type, the same one the session-based events endpoint
 * returns.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
public class GetArgoCDResourceEventsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetArgoCDResourceEventsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Gets the resource events (e.g. Kubernetes events) for an ArgoCD application or instance resource.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/events")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/events")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/events")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/events")]
    public async Task<GetResourceEventsResponse> GetArgoCDResourceEvents(GetArgoCDResourceEventsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetArgoCDResourceEventsRequest, GetResourceEventsResponse>(request, cancellationToken);
    }
}
