/*
 * Handles PUT deploymentfreezes/{id}. A ModifyDeploymentFreezeCommand is filled through the body
 * and route binder attributes, executed by mediator.Do, and its ModifyDeploymentFreezeResponse is
 * returned unchanged.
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
    public class ModifyDeploymentFreezeController(IMediator mediator) : SystemScopedApiController
    {
        [SwaggerResponse(200, Type = typeof(GetDeploymentFreezeByIdResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [BindValuesFromRoute]
        [HttpPut("deploymentfreezes/{id}")]
        public async Task<ModifyDeploymentFreezeResponse> ModifyDeploymentFreeze(
            ModifyDeploymentFreezeCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do(command, cancellationToken);
    }
}
