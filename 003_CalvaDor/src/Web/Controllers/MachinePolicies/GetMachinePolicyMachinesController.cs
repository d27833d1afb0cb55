/*
 * Lists the machines for one machine policy over HTTP GET: the bound request goes to the mediator,
 * and its MachineResources are returned as a ResourceCollection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetMachinePolicyMachinesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachinePolicyMachinesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The /machines suffix after {id} keeps this route apart from machinepolicies/{id} and
        /// from the sibling /workers route.
        /// </summary>
        [HttpGet("machinepolicies/{id}/machines")]
        public async Task<ResourceCollection<MachineResource>> GetMachinePolicyMachines(GetMachinePolicyMachinesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetMachinePolicyMachinesRequest, GetMachinePolicyMachinesResponse>(request, cancellationToken);
            return response.MachineResources;
        }
    }
}
