using System.Threading;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation;

/// <summary>
/// Callers get a token that is tied to both the maintenance id and the caller's own token.
/// </summary>
public interface IDatabaseMaintenanceCancellationTokenFactory
{
    /// <summary>
    /// Create a new <see cref="CancellationToken"/> tied to the given operation guid.
    /// </summary>
    DatabaseMaintenanceCancellationToken Create(DatabaseMaintenanceId databaseMaintenanceId, CancellationToken cancellationToken);
}
