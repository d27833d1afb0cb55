/*
 * Accepts a POST asking for deployment targets to be upgraded. The bound command goes to the
 * mediator unchanged and its response is returned as is, and the route is hidden from generated
 * API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Machines
{
    public class UpgradeTargetsController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public UpgradeTargetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("deploymenttargets/upgrade")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public Task<UpgradeTargetsResponse> UpgradeTargets(UpgradeTargetsCommand command, CancellationToken cancellationToken)
            => mediator.Do<UpgradeTargetsCommand, UpgradeTargetsResponse>(command, cancellationToken);
    }
}
