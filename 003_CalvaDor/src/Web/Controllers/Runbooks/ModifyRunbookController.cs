/*
 * Updates a runbook through PUT, using a database command or a git command depending on the route.
 * Each command is sent with the mediator's Do rather than Request, and each action returns the
 * Resource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class ModifyRunbookController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyRunbookController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The first template omits the project, so a command bound from runbooks/{id} gets no
        /// projectId route value.
        /// </summary>
        [HttpPut("runbooks/{id}"), HttpPut("projects/{projectId}/runbooks/{id}")]
        public async Task<RunbookResource> ModifyRunbookInDatabase(ModifyRunbookInDatabaseCommand command, CancellationToken cancellationToken) 
            => (await mediator.Do<ModifyRunbookInDatabaseCommand, ModifyRunbookInDatabaseResponse>(command, cancellationToken)).Resource;

        /// <summary>
        /// This route requires both projectId and gitRef, and it is the only way to reach the git
        /// command.
        /// </summary>
        [HttpPut("projects/{projectId}/{gitRef}/runbooks/{id}")]
        public async Task<RunbookResource> ModifyRunbookInGit(ModifyRunbookInGitCommand command, CancellationToken cancellationToken) 
            => (await mediator.Do<ModifyRunbookInGitCommand, ModifyRunbookInGitResponse>(command, cancellationToken)).Resource;
    }
}
