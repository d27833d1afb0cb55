/*
 * Serves a process template's icon as a file. The mediator returns the image data and its content
 * type, and File wraps them into the HTTP response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff
{
    public class GetProcessTemplateIconBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetProcessTemplateIconBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("processtemplates/{id}/icon")]
        public async Task<FileStreamResult> GetProcessTemplateIconBff(GetProcessTemplateIconBffRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // The FileStreamResult return type means Image is a Stream here. ASP.NET Core writes
            // the stream to the response under the given content type and disposes it afterwards.
            return File(response.Image, response.ContentType);
        }
    }
}
