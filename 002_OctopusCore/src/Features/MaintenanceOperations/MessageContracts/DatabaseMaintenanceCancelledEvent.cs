/*
 * Message contract for an event announcing that a database maintenance operation with a given id
 * was cancelled.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class DatabaseMaintenanceCancelledEvent : IEvent
{
    protected DatabaseMaintenanceCancelledEvent() { }

    public DatabaseMaintenanceCancelledEvent(DatabaseMaintenanceId databaseMaintenanceId)
    {
        DatabaseMaintenanceId = databaseMaintenanceId;
    }

    /// <summary>
    /// Getter-only, so the id can be set only through the public constructor.
    /// </summary>
    [Required]
    public DatabaseMaintenanceId DatabaseMaintenanceId { get; }
}
