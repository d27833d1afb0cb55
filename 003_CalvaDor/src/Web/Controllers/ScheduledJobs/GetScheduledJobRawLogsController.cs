/*
 * Fetches a scheduled job's log text through the mediator and returns it as a downloadable UTF-8
 * text file named after the job.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;
using System.Text;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ScheduledJobs
{
    public class GetScheduledJobRawLogsController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetScheduledJobRawLogsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("scheduler/{name}/logs/raw")]
        [OpenApiResponseFile(typeof(CsvFileResult), 200, "Success", "string", new[] { "text/plain; charset=UTF-8", "application/json" })]
        public async Task<FileContentResult> GetScheduledJobRawLogs(GetScheduledJobRawLogsRequest request, CancellationToken cancellationToken)
        {
            var rawLogsResponse = await mediator.Request<GetScheduledJobRawLogsRequest, GetScheduledJobRawLogsResponse>(request, cancellationToken);
            // Encoding.UTF8.GetBytes writes no byte order mark, so the file starts directly with
            // the log text; the charset in the content type tells the client how to decode it.
            var contents = Encoding.UTF8.GetBytes(rawLogsResponse.Log);
            // Setting FileDownloadName adds a Content-Disposition attachment header; a request
            // whose Name is Cleanup, for example, downloads as Cleanup.log.txt.
            var file = new FileContentResult(contents, "text/plain; charset=UTF-8")
            {
                FileDownloadName = $"{request.Name}.log.txt"
            };

            return file;
        }
    }
}
