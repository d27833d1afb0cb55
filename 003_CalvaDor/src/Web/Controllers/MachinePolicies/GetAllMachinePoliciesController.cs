/*
 * Returns the machine policy array from the mediator's response over HTTP GET, with the action
 * marked DataVersionCacheEnabled for the MachinePolicy model type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetAllMachinePoliciesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllMachinePoliciesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "all" takes precedence over machinepolicies/{id} in attribute routing, so
        /// this path is never matched as an id.
        /// </summary>
        [HttpGet("machinepolicies/all")]
        [DataVersionCacheEnabled(typeof(MachinePolicy))]
        public async Task<MachinePolicyResource[]> GetAllMachinePolicies(GetAllMachinePoliciesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllMachinePoliciesRequest, GetAllMachinePoliciesResponse>(request, cancellationToken);
            // Only the array is sent; the response wrapper is not.
            return response.MachinePolicyResources;
        }
    }
}
