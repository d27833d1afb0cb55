/*
 * Deletes a runbook snapshot by handing the command bound from the request to the mediator;
 * nothing from the handler's response reaches the client.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class DeleteRunbookSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public DeleteRunbookSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Two routes lead here, one nested under a project and one not, so callers can address a
        /// snapshot by id alone.
        /// </summary>
        [NoBody]
        [HttpDelete("runbooksnapshots/{id}")]
        [HttpDelete("projects/{projectId}/runbooksnapshots/{id}")]
        public async Task DeleteRunbookSnapshot(DeleteRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            // Because the action returns a bare Task, ASP.NET Core sends an empty success response
            // once the handler finishes; an exception from the handler means that response is
            // never sent.
            await mediator.Do<DeleteRunbookSnapshotCommand, DeleteRunbookSnapshotResponse>(command, cancellationToken);
        }
    }
}
