/*
 * Lists runbook snapshots through a route with no project or runbook segment, relaying the bound
 * request to the mediator and returning the RunbookSnapshots collection from its reply.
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
    public class GetRunbookSnapshotsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("runbookSnapshots")]
        public async Task<ResourceCollection<RunbookSnapshotResource>> GetRunbookSnapshots(GetRunbookSnapshotsRequest request, CancellationToken cancellationToken)
        {
            // The await sits inside the parentheses so that the property is read from the
            // completed response and not from the Task.
            return (await mediator.Request<GetRunbookSnapshotsRequest, GetRunbookSnapshotsResponse>(request, cancellationToken)).RunbookSnapshots;
        }
    }
}
