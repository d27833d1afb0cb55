/*
 * Streams an artifact's stored file for GET artifacts/{id}/content. The mediator returns a file
 * name and a content stream. The file name sets the MIME type and decides whether the browser is
 * told to download the file or may show it inline under a sandboxing policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Features.Artifacts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Artifacts
{
    public class GetArtifactContentController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetArtifactContentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("artifacts/{id}/content")]
        public async Task<FileStreamResult> GetArtifactContent(GetArtifactContentRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // The type comes from the file extension alone; an unknown extension such as .xyz
            // falls back to application/octet-stream.
            var contentTypeProvider = new FileExtensionContentTypeProvider();
            if (!contentTypeProvider.TryGetContentType(response.FileName, out var contentType))
            {
                contentType = "application/octet-stream";
            }

            // Non-HTML files get Content-Disposition: attachment with their name, so report.txt is
            // downloaded as report.txt rather than opened in the page.
            if (!IsHtmlFile(response.FileName))
            {
                var contentDisposition = new ContentDispositionHeaderValue("attachment");
                contentDisposition.SetHttpFileName(response.FileName);
                HttpContext.Response.Headers["Content-Disposition"] = contentDisposition.ToString();
            }
            else
            {
                // HTML is served inline, but the sandbox CSP makes the browser treat the page as a
                // separate, scriptless origin, and nosniff keeps the declared content type.
                HttpContext.Response.Headers["Content-Security-Policy"] = "sandbox";
                HttpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
            }

            // The FileStreamResult writes the handler's stream to the response and disposes it
            // afterwards.
            return File(response.ArtifactContentStream, contentType);
        }

        bool IsHtmlFile(string fileName)
        {
            // The suffix test is case-sensitive, so PAGE.HTML does not match and goes down the
            // attachment branch.
            return fileName.EndsWith(".html") || fileName.EndsWith(".htm");
        }
    }
}
