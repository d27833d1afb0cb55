/*
 * Handles DELETE deploymentfreezes/{id} by sending a DeleteDeploymentFreezeCommand through
 * mediator.Do. Whatever the mediator returns is discarded, because the action returns a plain
 * Task.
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
    public class DeleteDeploymentFreezeController(IMediator mediator) : SystemScopedApiController
    {
        [SwaggerResponse(200, Type = typeof(DeleteDeploymentFreezeResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [BindValuesFromRoute]
        [HttpDelete("deploymentfreezes/{id}")]
        public async Task DeleteDeploymentFreeze(
            DeleteDeploymentFreezeCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do(command, cancellationToken);
    }
}
