/*
 * Serves the icon image of a process template version within a space. The mediator supplies an
 * image stream and a content type, and the base controller's File helper turns them into a
 * FileStreamResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateVersionIconBffController : SpaceScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplateVersionIconBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("processtemplates/{slug}/{versionMask}/icon")]
    public async Task<FileStreamResult> GetProcessTemplateVersionIconBff(GetProcessTemplateVersionIconBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        // ASP.NET Core writes this stream to the response body and then disposes it.
        return File(response.Image, response.ContentType);
    }
}
