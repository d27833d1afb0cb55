/*
 * Accepts a POST asking for workers to be upgraded. It hands the bound command to the mediator and
 * returns that response directly, and ApiExplorerSettings leaves the route out of generated API
 * descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Machines
{
    public class UpgradeWorkersController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public UpgradeWorkersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("workers/upgrade")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public Task<UpgradeWorkersResponse> UpgradeWorkers(UpgradeWorkersCommand command, CancellationToken cancellationToken)
            => mediator.Do<UpgradeWorkersCommand, UpgradeWorkersResponse>(command, cancellationToken);
    }
}
