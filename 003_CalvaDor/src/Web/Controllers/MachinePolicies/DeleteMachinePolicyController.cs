/*
 * Deletes a machine policy through the mediator's Do path on two DELETE routes that send the same
 * command type and get the same response type: the legacy route discards the
 * DeleteMachinePolicyResponse and the /v1 route returns it as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class DeleteMachinePolicyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteMachinePolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("machinepolicies/{id}")] // the "legacy-ness" of this is because we're changing the return type, i.e. will be breaking if called by an old client.
        public async Task DeleteMachinePolicy_Legacy(DeleteMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteMachinePolicyCommand, DeleteMachinePolicyResponse>(command, cancellationToken);
        }

        /// <summary>
        /// This takes the same command as the legacy route; only the returned shape differs.
        /// </summary>
        [HttpDelete("machinepolicies/{id}/v1")]
        public async Task<DeleteMachinePolicyResponse> DeleteMachinePolicy(DeleteMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<DeleteMachinePolicyCommand, DeleteMachinePolicyResponse>(command, cancellationToken);
        }
    }
}
