/*
 * Serves the live manifest of a resource on a machine, in two versions. Each action has an
 * untenanted and a tenants/{tenantId} template. The second action adds a /v2 segment and uses the
 * V2 request and response types. The two actions can share a name as C# overloads because their
 * parameter types differ, and routing picks between them by path alone.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class GetLiveKubernetesResourceManifestController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveKubernetesResourceManifestController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
     public async Task<GetResourceManifestResponse> GetLiveKubernetesResourceManifest(GetLiveKubernetesResourceManifestRequest request, CancellationToken cancellationToken)
     {
         return await mediator.Request<GetLiveKubernetesResourceManifestRequest, GetResourceManifestResponse>(request, cancellationToken);
     }
     
     /// <summary>
     /// The /v2 segment keeps these routes apart from the first action's. Without it, two actions
     /// would match the same paths and requests would fail as ambiguous.
     /// </summary>
     [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest/v2")]
     [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest/v2")]
     public async Task<GetResourceManifestResponseV2> GetLiveKubernetesResourceManifest(GetLiveKubernetesResourceManifestRequestV2 request, CancellationToken cancellationToken)
     {
         return await mediator.Request<GetLiveKubernetesResourceManifestRequestV2, GetResourceManifestResponseV2>(request, cancellationToken);
     }
}
