/*
 * Message contract for the response to starting database maintenance, returning the id of the new
 * operation.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class StartDatabaseMaintenanceResponse
{
    protected StartDatabaseMaintenanceResponse() { }
    public StartDatabaseMaintenanceResponse(DatabaseMaintenanceId databaseMaintenanceId)
    {
        DatabaseMaintenanceId = databaseMaintenanceId;
    }

    [Required]
    public DatabaseMaintenanceId DatabaseMaintenanceId { get; set; }
}
