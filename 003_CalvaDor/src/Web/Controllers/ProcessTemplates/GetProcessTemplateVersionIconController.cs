/*
 * Serves the icon of a process template version as a file, found by slug and version mask within a
 * space.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class GetProcessTemplateVersionIconController : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateVersionIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("processtemplates/{slug}/{versionMask}/icon")]
    public async Task<FileStreamResult> GetProcessTemplateVersionIcon(GetProcessTemplateVersionIconRequest request, CancellationToken cancellationToken)
    {
        var icon = await mediator.Request<GetProcessTemplateVersionIconRequest, GetProcessTemplateVersionIconResponse>(request, cancellationToken);
        // File with a content type returns a FileStreamResult here, so Image is a stream and the
        // body is the raw image with the handler's content type, not JSON.
        return File(icon.Image, icon.ContentType);
    }
}
