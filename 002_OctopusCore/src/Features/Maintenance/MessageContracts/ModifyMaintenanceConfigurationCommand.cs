/*
 * Message contract for a system-scoped command that sets maintenance mode. It carries one required
 * flag, which the handler writes into the singleton configuration.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Maintenance.MessageContracts;

[MessageContract]
public class ModifyMaintenanceConfigurationCommand : ICommand<ModifyMaintenanceConfigurationCommand, ModifyMaintenanceConfigurationResponse>, ISystemScoped
{
    public ModifyMaintenanceConfigurationCommand(bool isInMaintenanceMode)
    {
        IsInMaintenanceMode = isInMaintenanceMode;
    }

    /// <summary>
    /// Leaves the flag at its default of false until it is set through the property.
    /// </summary>
    protected ModifyMaintenanceConfigurationCommand() { }

    [Required]
    public bool IsInMaintenanceMode { get; set; }
}
