/*
 * Provides v2 versions of the runbook environment endpoints, which return the mediator's whole
 * response object instead of unwrapping a collection. The controller derives from
 * SpaceScopedApiController rather than the default-space base used by the v1 controller, and both
 * of its routes require a projectId.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookEnvironmentsV2Controller : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetRunbookEnvironmentsV2Controller(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The trailing literal v2 gives this route one segment more than
        /// projects/{projectId}/runbooks/{id}/environments, so the v1 and v2 routes never match the
        /// same path.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}/environments/v2")]
        public async Task<GetRunbookEnvironmentsInDatabaseResponseV2> GetRunbookEnvironmentsInDatabase(GetRunbookEnvironmentsInDatabaseRequestV2 request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetRunbookEnvironmentsInDatabaseRequestV2, GetRunbookEnvironmentsInDatabaseResponseV2>(request, cancellationToken);
        }

        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}/environments/v2")]
        public async Task<GetRunbookEnvironmentsInGitResponseV2> GetRunbookEnvironmentsInGit(GetRunbookEnvironmentsInGitRequestV2 request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetRunbookEnvironmentsInGitRequestV2, GetRunbookEnvironmentsInGitResponseV2>(request, cancellationToken);
        }
    }
}
