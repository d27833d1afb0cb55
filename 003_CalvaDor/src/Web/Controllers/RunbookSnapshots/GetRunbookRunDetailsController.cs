/*
 * Serves run details for one runbook run under a project, forwarding the bound request through the
 * mediator and returning the handler's response object unchanged as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    /// <summary>
    /// Derives from SpaceScopedApiController rather than the default-space variant the snapshot
    /// controllers use, and exposes only the project-nested route.
    /// </summary>
    public class GetRunbookRunDetailsController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetRunbookRunDetailsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The trailing "v1" is a literal route segment, so another version would need a route of
        /// its own.
        /// </summary>
        [HttpGet("projects/{projectId}/runbookRuns/{id}/details/v1")]
        public async Task<GetRunbookRunDetailsResponse> GetRunbookRunDetails(GetRunbookRunDetailsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookRunDetailsRequest, GetRunbookRunDetailsResponse>(
                request,
                cancellationToken);

            return response;
        }
    }
}
