/*
 * Serves summaries of Argo CD instances at GET argocdinstances/summaries, forwarding the bound
 * request to the mediator and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class GetArgoCDInstanceSummariesController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetArgoCDInstanceSummariesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The prefix here is argocdinstances, not the argocdgateways prefix used by the neighbouring
    /// Argo CD controllers.
    /// </summary>
    [HttpGet("argocdinstances/summaries")]
    public async Task<GetArgoCDInstanceSummariesResponse> GetArgoCDInstanceSummaries(
        GetArgoCDInstanceSummariesRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
