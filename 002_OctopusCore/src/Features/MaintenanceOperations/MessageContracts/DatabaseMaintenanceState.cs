using Octopus.Core.Features.MaintenanceOperations;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

/// <summary>
/// Case insensitive state value of a database maintenance operation.
/// </summary>
public class DatabaseMaintenanceState : CaseInsensitiveStringTinyType
{
    /// <summary>
    /// Wraps a raw state string, for example one sent by a client to filter a query.
    /// </summary>
    public DatabaseMaintenanceState(string value) : base(value)
    {
    }

    /// <summary>
    /// Uses the domain value's ToString name, so renaming a domain state changes the text clients
    /// see.
    /// </summary>
    public DatabaseMaintenanceState(Octopus.Core.Features.MaintenanceOperations.DatabaseMaintenanceState value) : this(value.ToString())
    {
    }
}
