using System.Threading;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation;

///<summary>
/// Usd by the <see cref="IDatabaseMaintenanceCancellationTokenFactory"/> to ensure that the cancellation tokens
/// respond to cancellation requests.
/// </summary>
public interface IDatabaseMaintenanceCancellationTokenSourceRepository
{
    /// <summary>
    /// Cancel the given database maintenance
    /// </summary>
    void Cancel(DatabaseMaintenanceId databaseMaintenanceId);

    /// <summary>
    /// Register a Cancellation of Source
    /// </summary>
    void Add(DatabaseMaintenanceId databaseMaintenanceId, CancellationTokenSource cancellationTokenSource);

    /// <summary>
    /// Remove a cancellation token
    /// </summary>
    void Remove(DatabaseMaintenanceId databaseMaintenanceId);
}
