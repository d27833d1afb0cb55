/*
 * Accepts a POST asking for machines to be upgraded. It passes the bound command to the mediator
 * as a command and returns the response whole, and ApiExplorerSettings keeps the route out of
 * generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Machines
{
    public class UpgradeMachinesController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public UpgradeMachinesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("machines/upgrade")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public Task<UpgradeMachinesResponse> UpgradeMachines(UpgradeMachinesCommand command, CancellationToken cancellationToken)
            => mediator.Do<UpgradeMachinesCommand, UpgradeMachinesResponse>(command, cancellationToken);
    }
}
