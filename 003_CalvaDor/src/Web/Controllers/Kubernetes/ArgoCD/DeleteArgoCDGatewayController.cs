/*
 * Deletes an Argo CD gateway for DELETE argocdgateways/{id}, sending the command through the
 * mediator's Do and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class DeleteArgoCDGatewayController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public DeleteArgoCDGatewayController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The get and update controllers also bind the argocdgateways/{id} template, to GET and POST,
    /// so the verb alone selects which action runs.
    /// </summary>
    [HttpDelete("argocdgateways/{id}")]
    public async Task<DeleteArgoCDGatewayResponse> DeleteArgoCDGateway(DeleteArgoCDGatewayCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
