/*
 * Exposes two POST validation endpoints for a project's deployment process. One sits at
 * projects/{projectId}/deploymentprocesses/validate, and the other adds a {gitRef} segment after
 * the project id. Each binds its command from the body, executes it with mediator.Do and returns
 * the mediator's response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.TypeBinders;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DeploymentProcesses
{
    [ApiController]
    public class ValidateDeploymentProcessController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// The mediator is shared by both actions and assigned once in the constructor.
        /// </summary>
        readonly IMediator mediator;

        public ValidateDeploymentProcessController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [SwaggerResponse(200, Type = typeof(ValidateDeploymentProcessInDatabaseResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [HttpPost("projects/{projectId}/deploymentprocesses/validate")]
        public async Task<ValidateDeploymentProcessInDatabaseResponse> ValidateDeploymentProcessInDatabase([FromBody] ValidateDeploymentProcessInDatabaseCommand command,
                                                                                                            CancellationToken cancellationToken)
            => await mediator.Do(command, cancellationToken);

        [SwaggerResponse(200, Type = typeof(ValidateDeploymentProcessInGitResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [HttpPost("projects/{projectId}/{gitRef}/deploymentprocesses/validate")]
        public async Task<ValidateDeploymentProcessInGitResponse> ValidateDeploymentProcessInGit([FromBody] ValidateDeploymentProcessInGitCommand command,
                                                                                                 CancellationToken cancellationToken)
            => await mediator.Do(command, cancellationToken);
    }
}
