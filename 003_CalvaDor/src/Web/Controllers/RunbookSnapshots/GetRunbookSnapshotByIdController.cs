/*
 * Returns a single runbook snapshot by id: the bound request goes to the mediator, and only the
 * RunbookSnapshot from the reply is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookSnapshotByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("runbookSnapshots/{id}")]
        public async Task<RunbookSnapshotResource> GetRunbookSnapshotById(GetRunbookSnapshotByIdRequest request, CancellationToken cancellationToken)
        {
            // The cancellation token is passed on so a handler can stop work when the HTTP request
            // is aborted.
            return (await mediator.Request<GetRunbookSnapshotByIdRequest, GetRunbookSnapshotByIdResponse>(request, cancellationToken)).RunbookSnapshot;
        }
    }
}
