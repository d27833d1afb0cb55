/*
 * Caches the maintenance mode flag in memory. It is loaded lazily from the configuration store on
 * first read and then kept until ChangeValue overwrites it. A single-slot semaphore ensures that
 * concurrent first reads cause one store load, and it also serialises updates. Reads after the
 * first load skip the lock entirely.
 */
using Nito.AsyncEx;
using Octopus.Core.Extensions;
using Serilog;

namespace Octopus.Core.Features.Maintenance;

public class MaintenanceModeTracker : IMaintenanceModeTracker
{
    private readonly IMaintenanceConfigurationStore store;
    private readonly ILogger logger;
    private readonly SemaphoreSlim semaphore = new(1, 1);
    /// <summary>
    /// Null means the value has not been loaded from the store yet.
    /// </summary>
    private bool? isInMaintenanceMode;

    public MaintenanceModeTracker(IMaintenanceConfigurationStore store, ILogger logger)
    {
        this.store = store;
        this.logger = logger.ForContext<MaintenanceModeTracker>();
    }

    [Obsolete("Use the async method instead.")]
    public bool IsInMaintenanceMode()
    {
        // Blocks the caller until the async read completes.
        return this.IsInMaintenanceModeAsync().AsSync();
    }

    public async ValueTask<bool> IsInMaintenanceModeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Fast path: once the value is loaded, no lock is taken.
            if (isInMaintenanceMode.HasValue)
                return isInMaintenanceMode.Value;

            using (await semaphore.LockAsync(cancellationToken))
            {
                // Checked again under the lock, because another caller may have loaded the value
                // while this one waited.
                if (isInMaintenanceMode.HasValue)
                    return isInMaintenanceMode.Value;

                isInMaintenanceMode = await store.GetIsInMaintenanceMode(cancellationToken);
                return isInMaintenanceMode.Value;
            }
        }
        finally
        {
            // Runs on every call, including cache hits and a failed load; a failed first load logs
            // null.
            logger.Debug("IsInMaintenanceMode is currently {IsInMaintenanceMode}", isInMaintenanceMode);
        }
    }

    public async Task ChangeValue(bool value, CancellationToken cancellationToken)
    {
        using (await semaphore.LockAsync(cancellationToken))
        {
            // A null cache never equals the incoming bool, so a change before the first read still
            // sets the value. An equal value returns early and logs nothing.
            if (isInMaintenanceMode == value) return;
            isInMaintenanceMode = value;
        }

        // Logged after the lock is released, and only when the value actually changed.
        logger.Information("IsInMaintenanceMode has been changed to {IsInMaintenanceMode} in the {Class}", value, GetType().Name);
    }
}
