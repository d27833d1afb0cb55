/*
 * Gives the Kubernetes resource status for a task at GET kubernetestaskresourcestatus/{taskId}/v1
 * as a BFF endpoint, returning the mediator's V1 response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Attributes;

namespace CalvaDor.Web.Controllers.Kubernetes
{
    [Experimental]
    public class GetKubernetesTaskResourceStatusController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetKubernetesTaskResourceStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The v1 suffix in the path matches the V1 request and response types that this action
        /// binds and returns.
        /// </summary>
        [HttpGet("kubernetestaskresourcestatus/{taskId}/v1")]
        public async Task<GetKubernetesTaskResourceStatusResponseV1> GetKubernetesTaskResourceStatus(
            GetKubernetesTaskResourceStatusRequestV1 request, CancellationToken cancellationToken)
            => await mediator.Request(request, cancellationToken);
    }
}
