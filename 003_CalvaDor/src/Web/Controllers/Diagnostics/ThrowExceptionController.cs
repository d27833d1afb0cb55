/*
 * Exposes GET api/diagnostics/throw, which passes the bound command to the mediator's Do call and
 * returns the handler's response as is. The route is written in full, including the api/ prefix.
 * ApiExplorerSettings leaves it out of the generated API description.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Diagnostics.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Diagnostics;

[ApiController]
[ApiExplorerSettings(IgnoreApi = true)]
public class ThrowExceptionController : ControllerBase
{
    private readonly IMediator mediator;

    public ThrowExceptionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("api/diagnostics/throw")]
    public async Task<ThrowExceptionResponse> ThrowException(ThrowExceptionCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<ThrowExceptionCommand, ThrowExceptionResponse>(command, cancellationToken);
    }
}
