/*
 * Serves GET telemetry/download by asking the mediator for GetTelemetryDownloadRequest and
 * returning the referenced blob as a file.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Controllers.Telemetry
{
    public class GetTelemetryDownloadController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetTelemetryDownloadController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("telemetry/download")]
        public async Task<BlobResult> GetTelemetryDownload(GetTelemetryDownloadRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The response carries only a blob id. BlobResult gets that id with the generic binary
            // content type, and FileDownloadName sets a fixed zip name for the download.
            return new BlobResult(response.ResultBlobId, "application/octet-stream")
            {
                FileDownloadName = "OctopusDeploy-LatestTelemetry.zip"
            };
        }
    }
}
