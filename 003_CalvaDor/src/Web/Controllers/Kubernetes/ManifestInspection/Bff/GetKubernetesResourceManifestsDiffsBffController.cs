/*
 * Compares the Kubernetes manifests of two deployments for the BFF. Both deployment ids come from
 * GET kubernetesmanifests/diff/{fromDeploymentId}/{toDeploymentId}, and the mediator's response is
 * returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Kubernetes.ManifestInspection.Bff;

public class GetKubernetesResourceManifestsDiffsBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetKubernetesResourceManifestsDiffsBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The order of the segments fixes which id binds as fromDeploymentId and which as
    /// toDeploymentId, so clients must send the from deployment first.
    /// </summary>
    [HttpGet("kubernetesmanifests/diff/{fromDeploymentId}/{toDeploymentId}")]
    public async Task<GetKubernetesResourceManifestsDiffsBffResponse> GetKubernetesResourceManifestsDiffsBff(GetKubernetesResourceManifestsDiffsBffRequest request,
        CancellationToken cancellationToken) =>
        await mediator.Request(request, cancellationToken);
}
