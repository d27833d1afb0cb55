/*
 * Updates a runbook process via PUT and chooses the store by route. The two routes without a
 * gitRef segment, one of them project-scoped, share the InDatabase command, while the route with
 * {gitRef} uses the InGit command. Both actions send their command with the mediator's Do call and
 * return the reply's Resource, which may be null.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class ModifyRunbookProcessController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Update a runbook process
        /// Modifies a runbook process
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPut("runbookProcesses/{id}")]
        [HttpPut("projects/{projectId}/runbookProcesses/{id}")]
        public async Task<RunbookProcessResource?> ModifyRunbookProcessInDatabase(ModifyRunbookProcessInDatabaseCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyRunbookProcessInDatabaseCommand, ModifyRunbookProcessInDatabaseResponse>(command, cancellationToken);
            return response.Resource;
        }

        /// <summary>
        /// A gitRef segment before runbookProcesses is what separates this route from the
        /// project-scoped database route above.
        /// </summary>
        [HttpPut("projects/{projectId}/{gitRef}/runbookProcesses/{id}")]
        public async Task<RunbookProcessResource?> ModifyRunbookProcessInGit(ModifyRunbookProcessInGitCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyRunbookProcessInGitCommand, ModifyRunbookProcessInGitResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
