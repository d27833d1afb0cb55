/*
 * Lists the runbook snapshots of one project: a GET on the project path becomes a mediator
 * request, and the RunbookSnapshots collection from the reply becomes the response body.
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
    public class GetRunbookSnapshotsForProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotsForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Of the snapshot list routes in this folder, this is the one keyed only by projectId,
        /// while per-runbook lists use runbooks/{id}/runbookSnapshots.
        /// </summary>
        [HttpGet("projects/{projectId}/runbookSnapshots")]
        public async Task<ResourceCollection<RunbookSnapshotResource>> GetRunbookSnapshotsForProject(GetRunbookSnapshotsForProjectRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookSnapshotsForProjectRequest, GetRunbookSnapshotsForProjectResponse>(request, cancellationToken)).RunbookSnapshots;
        }
    }
}
