/*
 * Message contracts for cancelling a database maintenance operation by its id. The response
 * carries no data. DatabaseMaintenanceId wraps the id as a case-insensitive string value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class CancelDatabaseMaintenanceCommand : ICommand<CancelDatabaseMaintenanceCommand, CancelDatabaseMaintenanceResponse>, ISystemScoped
{
    protected CancelDatabaseMaintenanceCommand() { }
    public CancelDatabaseMaintenanceCommand(DatabaseMaintenanceId id)
    {
        Id = id;
    }

    [Required]
    public DatabaseMaintenanceId Id { get; set; }
}

[MessageContract]
public class CancelDatabaseMaintenanceResponse
{
    public CancelDatabaseMaintenanceResponse()
    {
    }
}

/// <summary>
/// Case-insensitive tiny type, so ids differing only in letter case are treated as the same id.
/// </summary>
public class DatabaseMaintenanceId : CaseInsensitiveStringTinyType
{
    public DatabaseMaintenanceId(string value) : base(value)
    {
    }
}
