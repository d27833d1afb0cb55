/*
 * Accepts a runbook snapshot creation command over POST, with or without a project segment in the
 * route. It passes the command to the mediator and answers 201 Created with the new snapshot as
 * the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class CreateRunbookSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateRunbookSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/runbookSnapshots")]
        [HttpPost("runbookSnapshots")]
        public async Task<CreatedResult<RunbookSnapshotResource>> CreateRunbookSnapshot(CreateRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do<CreateRunbookSnapshotCommand, CreateRunbookSnapshotResponse>(command, cancellationToken);
            // Url.Content turns an app-relative "~/" link into one rooted at the application's
            // base path, so the Location header follows the created resource's "Self" link. The
            // same resource object is also sent as the response body.
            return Created(Url.Content(resource.Resource.Links["Self"].ToString()), resource.Resource);
        }
    }
}
