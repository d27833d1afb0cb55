/*
 * Serves BFF summaries of Kubernetes resource manifests at GET kubernetesmanifestsummaries,
 * passing the bound request to the mediator and returning its response as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Kubernetes.ManifestInspection.Bff;

public class GetKubernetesResourceManifestSummariesBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetKubernetesResourceManifestSummariesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unlike the manifest-by-id and diff endpoints, this template has no parameters of its own.
    /// </summary>
    [HttpGet("kubernetesmanifestsummaries")]
    public async Task<GetKubernetesResourceManifestSummariesBffResponse> GetKubernetesResourceManifestSummariesBff(
        GetKubernetesResourceManifestSummariesBffRequest request,
        CancellationToken cancellationToken) => await mediator.Request(request, cancellationToken);
}
