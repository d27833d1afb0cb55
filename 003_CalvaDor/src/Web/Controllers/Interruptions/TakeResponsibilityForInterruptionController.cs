/*
 * Lets the caller take responsibility for an interruption via PUT interruptions/{id}/responsible.
 * The command is dispatched through the mediator's Do, and the UserResource in its response is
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
    public class TakeResponsibilityForInterruptionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public TakeResponsibilityForInterruptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This route is shared with the GET in GetInterruptionResponsibleUserController, and only
        /// the HTTP verb tells the two actions apart.
        /// </summary>
        [HttpPut("interruptions/{id}/responsible")]
        public async Task<UserResource> TakeResponsibilityForInterruption(TakeResponsibilityForInterruptionCommand command, CancellationToken cancellationToken) =>
            (await mediator.Do(command, cancellationToken)).Resource;
    }
}
