namespace Octopus.Core.Features.MaintenanceOperations;

/// <summary>
/// States of database maintenance runs.
/// </summary>
public enum DatabaseMaintenanceState
{
    /// <summary>
    /// Maintenance operations were completed successfully
    /// </summary>
    Succeeded,

    /// <summary>
    /// Maintenance operations did not complete successfully
    /// </summary>
    Failed,

    /// <summary>
    /// Maintenance operations are in progress
    /// </summary>
    Running,

    /// <summary>
    /// Maintenance operations were cancelled by another app instance and are awaiting pickup
    /// </summary>
    Cancelled
}
