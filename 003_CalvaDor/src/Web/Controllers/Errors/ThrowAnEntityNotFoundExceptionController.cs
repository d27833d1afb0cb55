/*
 * Provides a hidden GET at /errors/404-exception that sends its bound command to the mediator and
 * returns whatever the handler produces, with no catching in between.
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
    public class ThrowAnEntityNotFoundExceptionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ThrowAnEntityNotFoundExceptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route is absolute: the leading slash places it at the site root regardless of
        /// controller prefixes.
        /// </summary>
        [HttpGet("/errors/404-exception")]
        public async Task<ThrowAnEntityNotFoundExceptionResponse> ThrowAnEntityNotFoundException(ThrowAnEntityNotFoundExceptionCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
