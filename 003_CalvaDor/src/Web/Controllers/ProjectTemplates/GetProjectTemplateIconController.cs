/*
 * Serves a project template's icon for a git ref and slug. The mediator returns an image stream
 * and a content type, which File wraps in a FileStreamResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

/// <summary>
/// Marked experimental and built on SystemScopedApiController rather than a Bff base, unlike the
/// other controllers in this document.
/// </summary>
[ExperimentalApi]
public class GetProjectTemplateIconController: SystemScopedApiController
{
    readonly IMediator mediator;
    
    public GetProjectTemplateIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("platformhub/{gitRef}/projecttemplates/{slug}/icon")]
    public async Task<FileStreamResult> GetProjectTemplateIcon(GetProjectTemplateIconRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return File(response.Image, response.ContentType);
    }
}
