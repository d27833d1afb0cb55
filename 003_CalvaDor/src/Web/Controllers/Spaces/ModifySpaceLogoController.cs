/*
 * Replaces a space's logo from a multipart form upload, reached by PUT or POST on the same route
 * with identical behavior. The command goes to the mediator, and the action returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Spaces;

public class ModifySpaceLogoController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifySpaceLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Consumes limits this action to requests whose Content-Type is multipart/form-data; ASP.NET
    /// Core rejects other content types with 415.
    /// </summary>
    [Consumes("multipart/form-data")]
    [HttpPut("spaces/{id}/logo")]
    [HttpPost("spaces/{id}/logo")]
    public async Task ModifySpaceLogo(ModifySpaceLogoCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }
}
