/*
 * Serves the server's activity log on GET serverstatus/logs: the request goes through the
 * mediator, and the Logs array from the reply becomes the response body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerLogsController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerLogsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/logs")]
        public async Task<ActivityLogElement[]> GetServerLogs(GetServerLogsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerLogsRequest, GetServerLogsResponse>(request, cancellationToken);
            // The array is returned as the handler built it. This action neither trims nor
            // reorders the entries.
            return response.Logs;
        }
    }
}
