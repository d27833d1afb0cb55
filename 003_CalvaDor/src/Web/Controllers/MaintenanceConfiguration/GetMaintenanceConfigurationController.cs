/*
 * Returns the maintenance configuration for a GET. The bound request is forwarded to the mediator
 * and only the Resource property of its reply is sent back, so callers receive the configuration
 * resource rather than the response envelope.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Maintenance.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceConfiguration
{
    public class GetMaintenanceConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetMaintenanceConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("maintenanceconfiguration")]
        public async Task<MaintenanceConfigurationResource> GetMaintenanceConfiguration(GetMaintenanceConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetMaintenanceConfigurationRequest, GetMaintenanceConfigurationResponse>(request, cancellationToken)).Resource;
    }
}
