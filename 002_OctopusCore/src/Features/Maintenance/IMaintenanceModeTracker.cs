/*
 * Reads and changes the maintenance mode state. The synchronous read is marked obsolete in favour
 * of the ValueTask read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Maintenance;

public interface IMaintenanceModeTracker
{
    [Obsolete("Use the async method instead.")]
    bool IsInMaintenanceMode();
    ValueTask<bool> IsInMaintenanceModeAsync(CancellationToken cancellationToken);
    Task ChangeValue(bool value, CancellationToken cancellationToken);
}
