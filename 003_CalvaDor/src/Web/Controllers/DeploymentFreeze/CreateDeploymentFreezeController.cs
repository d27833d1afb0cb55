/*
 * Handles POST deploymentfreezes by binding a CreateDeploymentFreezeCommand from the body and
 * executing it through mediator.Do. The response is returned wrapped in a created result that
 * points at the new freeze.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Extensibility.Web.TypeBinders;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DeploymentFreeze
{
    public class CreateDeploymentFreezeController(IMediator mediator) : SystemScopedApiController
    {
        [SwaggerResponse(200, Type = typeof(GetDeploymentFreezeByIdResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [HttpPost("deploymentfreezes")]
        public async Task<CreatedResult<CreateDeploymentFreezeResponse>> CreateDeploymentFreeze(
            [FromBody] CreateDeploymentFreezeCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);

            // The location embeds response.Id, so an Id of X gives ~/api/deploymentfreezes/X. That
            // path has the same shape as the deploymentfreezes/{id} route served by
            // GetDeploymentFreezeById.
            return Created($"~/api/deploymentfreezes/{response.Id}", response);
        }
    }
}
