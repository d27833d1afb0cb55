/*
 * Lists the snapshots of one runbook, reachable with or without a project prefix, by handing the
 * bound request to the mediator and returning the RunbookSnapshots collection from its reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookSnapshotsForRunbookController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotsForRunbookController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Here {id} identifies the runbook rather than a snapshot, and under the unprefixed route
        /// there is no projectId route value.
        /// </summary>
        [HttpGet("runbooks/{id}/runbookSnapshots")]
        [HttpGet("projects/{projectId}/runbooks/{id}/runbookSnapshots")]
        public async Task<ResourceCollection<RunbookSnapshotResource>> GetRunbookSnapshotsForRunbook(GetRunbookSnapshotsForRunbookRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookSnapshotsForRunbookRequest, GetRunbookSnapshotsForRunbookResponse>(request, cancellationToken)).RunbookSnapshots;
        }
    }
}
