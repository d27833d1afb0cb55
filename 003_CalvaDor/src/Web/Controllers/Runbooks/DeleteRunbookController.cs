/*
 * Deletes a runbook either from the database or from a Git ref by sending the matching command
 * through mediator.Do. The reply is discarded, so neither action writes a response body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class DeleteRunbookController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteRunbookController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("runbooks/{id}")]
        [HttpDelete("projects/{projectId}/runbooks/{id}")]
        public async Task DeleteRunbookInDatabase(DeleteRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteRunbookInDatabaseCommand, DeleteRunbookInDatabaseResponse>(command, cancellationToken);
        }

        /// <summary>
        /// This route has five segments, against four for projects/{projectId}/runbooks/{id}, so
        /// the two project-scoped delete routes never match the same path.
        /// </summary>
        [HttpDelete("projects/{projectId}/{gitRef}/runbooks/{id}")]
        public async Task DeleteRunbookInGit(DeleteRunbookInGitCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteRunbookInGitCommand, DeleteRunbookInGitResponse>(command, cancellationToken);
        }
    }
}
