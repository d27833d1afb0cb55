/*
 * Serves a single icon for the front end. It passes the request to the mediator and streams back
 * the returned image with the content type the response supplies.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Icons.Bff;

public class GetIconBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetIconBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("icons/{id}")]
    public async Task<FileStreamResult> GetIconBff(GetIconBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetIconBffRequest, GetIconBffResponse>(request, cancellationToken);
        // File wraps the response's image stream in a FileStreamResult, which ASP.NET Core
        // disposes after writing it.
        return File(response.Image, response.ContentType);
    }
}
