/*
 * Streams an archived event file to the caller. The mediator resolves the requested file name to a
 * path on disk, and the action wraps that path in a physical file result.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EventRetention.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Versioning.Semver;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace CalvaDor.Web.Controllers.EventRetention
{
    public class DownloadArchivedEventFileController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DownloadArchivedEventFileController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("events/archives/{fileName}")]
        public async Task<FileResult> DownloadArchivedEventFile(DownloadArchivedEventFileRequest request, CancellationToken cancellationToken)
        {
            var response = await this.mediator.Request(request, cancellationToken);
            var fileType = MediaTypeHeaderValue.Parse("application/octet-stream");
            // The download name strips directories, so a path like C:\archive\events.json is
            // offered as events.json. Range processing lets clients request parts of the file and
            // resume downloads.
            return new PhysicalFileResult(response.FilePath, fileType)
            {
                FileDownloadName = Path.GetFileName(response.FilePath),
                EnableRangeProcessing = true,
            };
        }
    }
}
