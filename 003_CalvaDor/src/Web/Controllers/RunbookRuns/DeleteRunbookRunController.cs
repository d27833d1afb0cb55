/*
 * Deletes a runbook run by id alone at DELETE runbookruns/{id}. The mediator's reply is awaited
 * and dropped, so the client gets no body back.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    public class DeleteRunbookRunController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpDelete("runbookruns/{id}")]
        public async Task DeleteRunbookRun(DeleteRunbookRunCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteRunbookRunCommand, DeleteRunbookRunResponse>(command, cancellationToken);
        }
    }
}
