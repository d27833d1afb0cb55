/*
 * Registers a new Argo CD gateway on POST argocdgateways, with no id in the route. The command is
 * sent through the mediator's Do and its response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class RegisterArgoCDGatewayController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public RegisterArgoCDGatewayController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Update also uses POST but adds an {id} segment, which keeps the two routes distinct.
    /// </summary>
    [HttpPost("argocdgateways")]
    public async Task<RegisterArgoCDGatewayResponse> RegisterArgoCDGateway(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
