/*
 * Handles PUT dashboardconfiguration. The body binds into a ModifyDashboardConfigurationCommand,
 * mediator.Do executes it, and the DashboardConfiguration from the result is returned. That is the
 * same resource type the GET on this route yields.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.TypeBinders;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using Octopus.Core.Resources;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DashboardConfiguration
{

    [ApiController]
    public class ModifyDashboardConfigurationController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyDashboardConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [BindValuesFromBody]
        [HttpPut("dashboardconfiguration")]
        [SwaggerResponse(200, Type = typeof(DashboardConfigurationResource), Description = "Successful response")]
        public async Task<DashboardConfigurationResource> ModifyDashboardConfiguration([FromBody] ModifyDashboardConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do(command, cancellationToken)).DashboardConfiguration;
    }
}
