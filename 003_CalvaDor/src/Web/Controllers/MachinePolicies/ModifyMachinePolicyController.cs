/*
 * Updates a machine policy on HTTP PUT by sending the bound command through the mediator's Do path
 * and returning the response's Resource, the policy as the handler returns it.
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
    public class ModifyMachinePolicyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyMachinePolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This method does not check that the {id} segment matches the command's contents; any
        /// such check is left to binding or the handler.
        /// </summary>
        [HttpPut("machinepolicies/{id}")]
        public async Task<MachinePolicyResource> ModifyMachinePolicy(ModifyMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyMachinePolicyCommand, ModifyMachinePolicyResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
