using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

/// <summary>
/// Resource representing the maintenance operation
/// </summary>
[MessageContract]
[OctopusClientShouldNotImplementThis("Private resource only for Cloud system administrators.")]
public class DatabaseMaintenanceResource : CalvaDor.MessageContracts.Resource
{
    /// <summary>
    /// Parameterless constructor kept for deserialization.
    /// </summary>
    protected DatabaseMaintenanceResource()
    {
    }

    /// <summary>
    /// Converts the domain state enum into its string tiny type, so clients receive the state's
    /// name as text.
    /// </summary>
    public DatabaseMaintenanceResource(DatabaseMaintenanceId databaseMaintenanceId, Octopus.Core.Features.MaintenanceOperations.DatabaseMaintenanceState state)
    {
        DatabaseMaintenanceId = databaseMaintenanceId;
        // The type named here is the message-contract string type. The parameter is the domain
        // type of the same name in the parent namespace.
        State = new DatabaseMaintenanceState(state);
    }

    /// <summary>
    /// The unique identifier of an operation.
    /// </summary>
    [Required]
    public DatabaseMaintenanceId DatabaseMaintenanceId { get; set; }

    /// <summary>
    /// Current state of the maintenance operation.
    /// </summary>
    [Required]
    public DatabaseMaintenanceState State { get; set; }
}
