/*
 * Lists the workers for one machine policy over HTTP GET: the bound request goes to the mediator,
 * and its WorkerResources are returned as a ResourceCollection of WorkerResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetMachinePolicyWorkersController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachinePolicyWorkersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This route and the /machines route share the machinepolicies/{id} prefix but use
        /// separate request and response types.
        /// </summary>
        [HttpGet("machinepolicies/{id}/workers")]
        public async Task<ResourceCollection<WorkerResource>> GetMachinePolicyWorkers(GetMachinePolicyWorkersRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetMachinePolicyWorkersRequest, GetMachinePolicyWorkersResponse>(request, cancellationToken);
            return response.WorkerResources;
        }
    }
}
