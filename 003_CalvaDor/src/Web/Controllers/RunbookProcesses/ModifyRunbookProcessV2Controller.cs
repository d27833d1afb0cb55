/*
 * Modifies a runbook process through two PUT endpoints: one for a process stored in the database
 * and one for a process under a git reference. Each sends its own command type through the
 * mediator's Do and returns the RunbookProcessV2Resource from its own response type.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    /// <summary>
    /// ExperimentalApi, from the Swagger namespace, sits on the class and so covers both actions.
    /// </summary>
    [ExperimentalApi]
    public class ModifyRunbookProcessV2Controller : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyRunbookProcessV2Controller(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Database variant: the route carries only projectId and id, and the command goes to the
        /// database-specific handler through Do.
        /// </summary>
        [HttpPut("projects/{projectId}/runbookProcesses/{id}/v2")]
        public async Task<RunbookProcessV2Resource> ModifyRunbookProcessInDatabase(ModifyRunbookProcessInDatabaseCommandV2 command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyRunbookProcessInDatabaseCommandV2, ModifyRunbookProcessInDatabaseResponseV2>(command, cancellationToken);
            return response.Resource;
        }

        /// <summary>
        /// The extra {gitRef} segment gives this template one more segment than the database route,
        /// so the two never match the same path. A reference containing an unescaped slash would
        /// not fit the single segment.
        /// </summary>
        [HttpPut("projects/{projectId}/{gitRef}/runbookProcesses/{id}/v2")]
        public async Task<RunbookProcessV2Resource> ModifyRunbookProcessInGit(ModifyRunbookProcessInGitCommandV2 command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyRunbookProcessInGitCommandV2, ModifyRunbookProcessInGitResponseV2>(command, cancellationToken);
            return response.Resource;
        }
    }
}
