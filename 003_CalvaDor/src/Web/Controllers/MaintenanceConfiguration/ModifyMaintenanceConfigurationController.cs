/*
 * Offers two PUT routes that send the same modify command through the mediator and differ only in
 * the shape of what they return.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Maintenance.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceConfiguration
{
    public class ModifyMaintenanceConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifyMaintenanceConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Modify maintenance configuration
        /// </summary>
        [HttpPut("maintenanceconfiguration")]
        public async Task<MaintenanceConfigurationResource> ModifyMaintenanceConfiguration_Legacy(ModifyMaintenanceConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do<ModifyMaintenanceConfigurationCommand, ModifyMaintenanceConfigurationResponse>(command, cancellationToken)).Resource;

        /// <summary>
        /// Modify maintenance configuration
        /// </summary>
        [HttpPut("maintenanceconfiguration/v1")]
        public Task<ModifyMaintenanceConfigurationResponse> ModifyMaintenanceConfiguration(
            ModifyMaintenanceConfigurationCommand command,
            CancellationToken cancellationToken)
            => mediator.Do<ModifyMaintenanceConfigurationCommand, ModifyMaintenanceConfigurationResponse>(command, cancellationToken);
    }
}
