/*
 * Updates an existing Argo CD gateway through POST argocdgateways/{id}, dispatching the command
 * with the mediator's Do and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class UpdateArgoCDGatewayController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public UpdateArgoCDGatewayController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The verb here is POST, not PUT, so clients must send POST with the id in the path; POST
    /// without the id reaches registration instead.
    /// </summary>
    [HttpPost("argocdgateways/{id}")]
    public async Task<UpdateArgoCDGatewayResponse> UpdateArgoCDGateway(UpdateArgoCDGatewayCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
