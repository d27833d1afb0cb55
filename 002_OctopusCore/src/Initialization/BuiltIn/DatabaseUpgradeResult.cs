namespace Octopus.Core.Initialization.BuiltIn;

/// <summary>
/// Skipped is not fatal: callers keep the process running even though the database may not be
/// ready.
/// </summary>
public enum DatabaseUpgradeResult
{
    /// <summary>
    /// The database did not need to be upgraded
    /// </summary>
    NotRequired,
    /// <summary>
    /// The database was upgraded
    /// </summary>
    Completed,
    /// <summary>
    /// Initialisation failed, but the process should not exit. 
    /// Potential causes of this are failing to obtain a lock on the initialisation of the DB due to server concurrency,
    /// or if a transient failure occured during upgrade
    /// The UI and other server services may not be responsive
    /// </summary>
    Skipped
}
