/*
 * Reads a project's variables from one of two sources. One action queries the database copy, and
 * the other queries a named Git ref. Each sends its own request type through the mediator and
 * returns the Variables from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class GetProjectVariableSetController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public GetProjectVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet]
        [Route("projects/{projectId}/variables")]
        public async Task<ProjectVariablesResource> GetProjectVariableSetInDatabase(GetProjectVariableSetInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var variables = (await mediator.Request<GetProjectVariableSetInDatabaseRequest, GetProjectVariableSetInDatabaseResponse>(request, cancellationToken)).Variables;
            return variables;
        }

        /// <summary>
        /// The routes differ in segment count: three segments reach the database action and four
        /// reach this one. Any value placed between the project id and "variables" is therefore
        /// bound as gitRef.
        /// </summary>
        [HttpGet]
        [Route("projects/{projectId}/{gitRef}/variables")]
        public async Task<ProjectVariablesResource> GetProjectVariableSetInGit(GetProjectVariableSetInGitRequest request, CancellationToken cancellationToken)
        {
            // This action has the same result type as the database action, so clients handle both
            // sources alike.
            var variables = (await mediator.Request<GetProjectVariableSetInGitRequest, GetProjectVariableSetInGitResponse>(request, cancellationToken)).Variables;
            return variables;
        }
    }
}
