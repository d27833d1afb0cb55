/*
 * Provides a hidden GET at /errors/no-permission that forwards its bound command to the mediator.
 * The action adds no handling, so any exception from the handler propagates to the framework's
 * error handling.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Errors.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Errors
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ThrowAUserDoesNotHaveAccessExceptionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ThrowAUserDoesNotHaveAccessExceptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Using GET for a command lets the endpoint be triggered from a browser address bar.
        /// </summary>
        [HttpGet("/errors/no-permission")]
        public async Task<ThrowAUserDoesNotHaveAccessExceptionResponse> ThrowAUserDoesNotHaveAccessException(ThrowAUserDoesNotHaveAccessExceptionCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
