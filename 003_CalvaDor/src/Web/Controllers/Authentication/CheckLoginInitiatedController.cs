/*
 * Handles POST authentication/checklogininitiated by dispatching CheckLoginInitiatedCommand
 * through the mediator and returning the LoginInitiatedResource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Authentication.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Authentication
{
    public class CheckLoginInitiatedController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CheckLoginInitiatedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// AllowAnonymous lets callers with no authenticated session reach this action, so any
        /// checks fall to the handler.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("authentication/checklogininitiated")]
        public async Task<LoginInitiatedResource> CheckLoginInitiated(CheckLoginInitiatedCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);

            return response.Resource;
        }
    }
}
