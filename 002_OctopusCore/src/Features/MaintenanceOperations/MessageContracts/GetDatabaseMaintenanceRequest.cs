/*
 * Message contract for a system-scoped request that lists database maintenance operations.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class GetDatabaseMaintenanceRequest : IRequest<GetDatabaseMaintenanceRequest, GetDatabaseMaintenanceResponse>, ISystemScoped
{
    /// <summary>
    /// Optional, so it may be left null.
    /// </summary>
    [Optional]
    public DatabaseMaintenanceState State { get; set; }
}
