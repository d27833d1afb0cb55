/*
 * Streams a trace export file to the caller. The mediator's Request path supplies a content
 * stream, a content type and a file name, and the action writes them straight to the HTTP response
 * instead of returning a serialised object. A null stream becomes a 404 with a short message.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using System.Net.Http.Headers;

namespace CalvaDor.Web.Controllers.Configuration.OpenTelemetry
{
    [FeatureToggle(typeof(OpenTelemetryTraceFileExportFeatureToggle))]
    public class GetOpenTelemetryTraceFileExportDownloadBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetOpenTelemetryTraceFileExportDownloadBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("open-telemetry-trace-file-export/download")]
        public async Task<IActionResult> GetOpenTelemetryTraceFileExportDownloadBff(GetOpenTelemetryTraceFileExportDownloadBffRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request<GetOpenTelemetryTraceFileExportDownloadBffRequest, GetOpenTelemetryTraceFileExportDownloadBffResponse>(request, cancellationToken);
            
            // Only a null stream counts as not found, so a stream of zero length would still be
            // sent as an empty attachment.
            if (result.ContentStream == null)
            {
                return NotFound("No files available for download");
            }
            
            // The content type and disposition must be set before the body copy starts, because
            // once bytes are written the headers are sent and can no longer change.
            Response.ContentType = result.ContentType;
            
            // Set the Content-Disposition header
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.FileName = result.FileName;
            Response.Headers.Append("Content-Disposition", disposition.ToString());
            
            // Copy the content stream to the response body
            await result.ContentStream.CopyToAsync(Response.Body, cancellationToken);
            
            // EmptyResult tells MVC the body is already written, so it adds nothing further to the
            // response.
            return new EmptyResult();
        }
    }
}
