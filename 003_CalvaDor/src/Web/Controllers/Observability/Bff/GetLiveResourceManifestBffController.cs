/*
 * Serves the manifest of one live Kubernetes resource to the web frontend. The resource is
 * identified by project, environment, optional tenant, machine and resource id. The request is
 * bound from the route and handed to the mediator as a query, and the handler's response is
 * returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Controllers.Observability.Bff;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetLiveResourceManifestBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetLiveResourceManifestBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both templates bind to one request type. On the "untenanted" path no tenantId segment
    /// exists, so the request's tenant value keeps its default. The handler must therefore treat a
    /// missing tenant as untenanted.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    public async Task<GetLiveResourceManifestBffResponse> GetLiveResourceManifestBff(GetLiveResourceManifestBffRequest request, CancellationToken cancellationToken)
    {
        // Request is used rather than Do because this is a read-only query with no side effects at
        // this layer.
        var response = await mediator.Request<GetLiveResourceManifestBffRequest, GetLiveResourceManifestBffResponse>(request, cancellationToken);
        return response;
    }
}
