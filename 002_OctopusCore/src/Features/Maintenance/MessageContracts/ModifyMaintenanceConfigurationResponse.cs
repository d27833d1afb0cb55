/*
 * Message contract for the response to the maintenance mode command, carrying the configuration
 * resource as it stands after the update.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Maintenance.MessageContracts;

[MessageContract]
public class ModifyMaintenanceConfigurationResponse
{
    protected ModifyMaintenanceConfigurationResponse() { }

    public ModifyMaintenanceConfigurationResponse(MaintenanceConfigurationResource resource)
    {
        Resource = resource;
    }

    [Required]
    public MaintenanceConfigurationResource Resource { get; set; }
}
