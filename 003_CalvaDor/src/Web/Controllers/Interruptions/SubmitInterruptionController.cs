/*
 * Submits an interruption through POST interruptions/{id}/submit. The bound command goes to the
 * mediator's Do path rather than Request, and the InterruptionResource from its response is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Interruptions
{
    public class SubmitInterruptionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public SubmitInterruptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("interruptions/{id}/submit")]
        public async Task<InterruptionResource> SubmitInterruption(SubmitInterruptionCommand command, CancellationToken cancellationToken) =>
            (await mediator.Do(command, cancellationToken)).Resource;
    }
}
