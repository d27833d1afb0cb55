/*
 * Serves GET dashboardconfiguration by binding query values into a
 * GetDashboardConfigurationRequest, sending it through mediator.Request and returning only the
 * DashboardConfiguration property of the response. Unlike the dashboard endpoints, it carries no
 * DataVersionCacheEnabled attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Resources;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DashboardConfiguration
{

    [ApiController]
    public class GetDashboardConfigurationController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetDashboardConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [HttpGet("dashboardconfiguration")]
        [SwaggerResponse(200, Type = typeof(DashboardConfigurationResource), Description = "Successful response")]
        public async Task<DashboardConfigurationResource> GetDashboardConfiguration([FromQuery] GetDashboardConfigurationRequest request, [FromQuery] CancellationToken cancellationToken)
            => (await mediator.Request(request, cancellationToken)).DashboardConfiguration;
    }
}
