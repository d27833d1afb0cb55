/*
 * Message contract for the response listing database maintenance operations as resources, each
 * with its id and state.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class GetDatabaseMaintenanceResponse
{
    protected GetDatabaseMaintenanceResponse() { }

    public GetDatabaseMaintenanceResponse(IReadOnlyList<DatabaseMaintenanceResource> databaseMaintenances)
    {
        DatabaseMaintenances = databaseMaintenances;
    }

    /// <summary>
    /// Required, and read-only to consumers through the list interface.
    /// </summary>
    [Required]
    public IReadOnlyList<DatabaseMaintenanceResource> DatabaseMaintenances { get; set; }
}
