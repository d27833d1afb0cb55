/*
 * Provides a hidden GET at /errors/400 that sends its bound command to the mediator and returns
 * the handler's response. Whatever the handler throws propagates out of the action unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Errors.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Errors
{
    /// <summary>
    /// IgnoreApi keeps this endpoint out of generated API descriptions such as Swagger documents.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ThrowADomainExceptionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ThrowADomainExceptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("/errors/400")]
        public async Task<ThrowADomainExceptionResponse> ThrowADomainException(ThrowADomainExceptionCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
