/*
 * Fetches a single machine policy over HTTP GET by passing the bound request to the mediator and
 * returning only the response's MachinePolicyResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetMachinePolicyByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachinePolicyByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Literal routes in this folder, such as machinepolicies/all and machinepolicies/template,
        /// outrank this {id} template, so those words never reach this action as ids.
        /// </summary>
        [HttpGet("machinepolicies/{id}")]
        public async Task<MachinePolicyResource> GetMachinePolicyById(GetMachinePolicyByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetMachinePolicyByIdRequest, GetMachinePolicyByIdResponse>(request, cancellationToken);
            return response.MachinePolicyResource;
        }
    }
}
