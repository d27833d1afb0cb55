/*
 * Updates a project's variables in one of two stores. One action writes the database copy and the
 * other writes a named Git ref. Each sends its own command through the mediator and returns the
 * handler's full response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class ModifyProjectVariableSetController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public ModifyProjectVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This route matches the GET in GetProjectVariableSetController, so the verb decides
        /// between reading and replacing.
        /// </summary>
        [HttpPut]
        [Route("projects/{projectId}/variables")]
        public async Task<ModifyProjectVariableSetInDatabaseResponse> ModifyProjectVariableSetInDatabase(ModifyProjectVariableSetInDatabaseCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<ModifyProjectVariableSetInDatabaseCommand, ModifyProjectVariableSetInDatabaseResponse>(command, cancellationToken);
        }

        /// <summary>
        /// The Git action has four segments against three for the database action. That extra
        /// {gitRef} segment is what selects this action, and it also sets the Git response type
        /// returned to the caller.
        /// </summary>
        [HttpPut]
        [Route("projects/{projectId}/{gitRef}/variables")]
        public async Task<ModifyProjectVariableSetInGitResponse> ModifyProjectVariableSetInGit(ModifyProjectVariableSetInGitCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<ModifyProjectVariableSetInGitCommand, ModifyProjectVariableSetInGitResponse>(command, cancellationToken);
        }
    }
}
