/*
 * Looks up one runbook snapshot inside a project using a route value named idOrName, hands the
 * lookup to the mediator and returns the snapshot from its reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookSnapshotForProjectByNameController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotForProjectByNameController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only a project-scoped route is declared here, whereas the lookup by id uses
        /// runbookSnapshots/{id} with no project segment.
        /// </summary>
        [HttpGet("projects/{projectId}/runbookSnapshots/{idOrName}")]
        public async Task<RunbookSnapshotResource> GetRunbookSnapshotForProjectByName(GetRunbookSnapshotForProjectByNameRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookSnapshotForProjectByNameRequest, GetRunbookSnapshotForProjectByNameResponse>(request, cancellationToken)).RunbookSnapshot;
        }
    }
}
