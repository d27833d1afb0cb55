/*
 * Handles POST deployments/override. The body binds into a CreateDeploymentFreezeOverrideCommand,
 * mediator.Do runs it, and the response is returned inside a created result.
 */
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Extensibility.Web.TypeBinders;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DeploymentFreeze
{
    [ApiController]
    public class CreateDeploymentFreezeOverrideController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// The mediator is set once in the constructor. The freeze controllers use a primary
        /// constructor for this instead of an explicit field.
        /// </summary>
        readonly IMediator mediator;

        public CreateDeploymentFreezeOverrideController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [SwaggerResponse(200, Type = typeof(CreateDeploymentFreezeOverrideResponse), Description = "Successful response")]
        [BindValuesFromBody]
        [HttpPost("deployments/override")]
        public async Task<CreatedResult<CreateDeploymentFreezeOverrideResponse>> CreateDeploymentFreezeOverride(
            [FromBody] CreateDeploymentFreezeOverrideCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);

            // An empty string is passed as the location, so unlike the freeze create endpoint, the
            // result carries no URL for the created override.
            return Created(string.Empty, response);
        }
    }
}
