/*
 * Creates a machine policy from a POST by running the bound command through the mediator's Do path
 * and returning the created MachinePolicyResource with a location taken from its "Self" link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class CreateMachinePolicyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateMachinePolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("machinepolicies")]
        public async Task<CreatedResult<Octopus.Core.Resources.MachinePolicyResource>> CreateMachinePolicy(CreateMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateMachinePolicyCommand, CreateMachinePolicyResponse>(command, cancellationToken);
            // Url.Content resolves an app-relative "~/" link into a path under the application
            // base before it becomes the location.
            return this.Created<Octopus.Core.Resources.MachinePolicyResource>(Url.Content(response.Resource.Links["Self"].ToString()), response.Resource);
        }
    }
}
