/*
 * Provides a hidden GET at /errors/divide-by-zero that dispatches its bound command to the
 * mediator. The action itself neither computes nor catches anything, so the outcome depends
 * entirely on the handler.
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
    public class ThrowAnUnhandledExceptionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ThrowAnUnhandledExceptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("/errors/divide-by-zero")]
        public async Task<ThrowAnUnhandledExceptionResponse> ThrowAnUnhandledException(ThrowAnUnhandledExceptionCommand command, CancellationToken cancellationToken)
        {
            // Any exception raised by the handler leaves this action uncaught.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
