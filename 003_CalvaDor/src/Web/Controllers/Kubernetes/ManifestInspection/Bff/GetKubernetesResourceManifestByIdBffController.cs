/*
 * Returns one Kubernetes resource manifest by id for the BFF at GET kubernetesmanifests/{id},
 * forwarding the bound request to the mediator and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Kubernetes.ManifestInspection.Bff;

public class GetKubernetesResourceManifestByIdBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetKubernetesResourceManifestByIdBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The diff endpoint shares the kubernetesmanifests prefix, but its literal diff segment and
    /// two ids keep it from matching this single-segment template.
    /// </summary>
    [HttpGet("kubernetesmanifests/{id}")]
    public async Task<GetKubernetesResourceManifestByIdBffResponse> GetKubernetesResourceManifestByIdBff(
        GetKubernetesResourceManifestByIdBffRequest request,
        CancellationToken cancellationToken) =>
        await mediator.Request(request, cancellationToken);
}
