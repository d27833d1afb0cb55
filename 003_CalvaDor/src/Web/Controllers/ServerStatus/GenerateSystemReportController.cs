/*
 * Builds a system report on GET serverstatus/system-report. The command runs through the mediator,
 * which yields a blob id, and that blob is sent back as a zip file download.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GenerateSystemReportController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GenerateSystemReportController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/system-report")]
        public async Task<BlobResult> GenerateSystemReport(GenerateSystemReportCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<GenerateSystemReportCommand, GenerateSystemReportResponse>(command, cancellationToken);
            // The handler's blob id goes to BlobResult with a generic binary content type. The
            // download name embeds the local clock's Ticks, so each call gets its own numbered
            // file name.
            return new BlobResult(response.ResultBlobId, "application/octet-stream")
            {
                FileDownloadName = $"OctopusDeploy-{DateTime.Now.Ticks}.zip"
            };
        }
    }
}
