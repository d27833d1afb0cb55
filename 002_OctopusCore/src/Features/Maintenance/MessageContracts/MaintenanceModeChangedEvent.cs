/*
 * Message contract for an event announcing the new maintenance mode flag; the flag is set only
 * through the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Maintenance.MessageContracts;

[MessageContract]
public class MaintenanceModeChangedEvent : IEvent
{
    public MaintenanceModeChangedEvent(
        bool isInMaintenanceMode)
    {
        IsInMaintenanceMode = isInMaintenanceMode;
    }

    [Required]
    public bool IsInMaintenanceMode { get; }
}
