/*
 * Returns the manifest of one resource for a project, environment and machine to
 * SpaceScopedApiController callers. The controller carries the FeatureToggle attribute for
 * KubernetesLiveObjectStatusFeatureToggle. The bound GetResourceManifestRequest goes to the
 * mediator's Request, and the GetResourceManifestResponse is returned as is.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes;
using Octopus.FeatureToggles;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetResourceManifestController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetResourceManifestController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// These are GetResourceController's two routes with /manifest added. The untenanted form has
    /// no tenantId value, while tenants/{tenantId} supplies one. The trailing literal keeps these
    /// paths separate from the plain resource routes.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    public async Task<GetResourceManifestResponse> GetResourceManifest(GetResourceManifestRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetResourceManifestRequest, GetResourceManifestResponse>(request, cancellationToken);
    }
}
