/*
 * Deletes one runbook run addressed by project and run id by sending the bound command through the
 * mediator's Do call. The reply is awaited but discarded, so the action answers with no body.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    public class DeleteRunbookRunByProjectController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpDelete("projects/{projectId}/runbookruns/{id}")]
        public async Task DeleteRunbookRunByProject(DeleteRunbookRunByProjectCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteRunbookRunByProjectCommand, DeleteRunbookRunByProjectResponse>(command, cancellationToken);
        }
    }
}
