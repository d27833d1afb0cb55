/*
 * Message contracts for reading one database maintenance operation by id. The response exposes
 * only its state, converted from the domain state value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class GetDatabaseMaintenanceByIdRequest : IRequest<GetDatabaseMaintenanceByIdRequest, GetDatabaseMaintenanceByIdResponse>, ISystemScoped
{
    protected GetDatabaseMaintenanceByIdRequest() { }
    public GetDatabaseMaintenanceByIdRequest(DatabaseMaintenanceId id)
    {
        Id = id;
    }

    [Required]
    public DatabaseMaintenanceId Id { get; set; }
}

[MessageContract]
public class GetDatabaseMaintenanceByIdResponse
{
    protected GetDatabaseMaintenanceByIdResponse() { }
    /// <summary>
    /// Converts the domain state through its ToString form into the case-insensitive message state.
    /// </summary>
    public GetDatabaseMaintenanceByIdResponse(Octopus.Core.Features.MaintenanceOperations.DatabaseMaintenanceState state)
    {
        State = new DatabaseMaintenanceState(state);
    }

    [Required]
    public DatabaseMaintenanceState State { get; set; }
}
